/*
 * The release gate: this build is made for one Revit release, and runs only on the Revit API
 * whose major version is ReleaseInfo.ApiMajor.
 */
namespace Licensing
{
	internal static class Release
	{
		internal static bool Check(out string status)
		{
			int api = typeof(Autodesk.Revit.DB.Document).Assembly.GetName().Version.Major;
			bool ok = api == ReleaseInfo.ApiMajor;
			status = ok ? $"Door Framing {ReleaseInfo.DisplayVersion} for Revit {ReleaseInfo.Year}"
				: $"Door Framing {ReleaseInfo.DisplayVersion} is made for Revit {ReleaseInfo.Year} and cannot run on this Revit.";
			return ok;
		}
	}
}
