/*
 * Stand-in for the maker's suite licence, which is not in this repository: it refuses.
 */
namespace TORNERA.Shared
{
	internal static class SuiteLicence
	{
		internal static bool Check(string product, out string status)
		{
			status = "No suite licence.";
			return false;
		}
	}
}
