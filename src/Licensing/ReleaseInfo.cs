/*
 * Compile-time release constants, gathered in one static class for other code to read.
 */
namespace Licensing
{
	internal static class ReleaseInfo
	{
		internal const string Year = "2026";

		internal const int ApiMajor = 26;

		internal const string DisplayVersion = "1.00";

		internal const long ReleaseSequence = 2026120501L;
	}
}
