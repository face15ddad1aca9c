/*
 * Reads the running assembly's version (0.0.0 when it has none) and formats it as
 * major.minor.build, dropping the revision.
 */
using System.Reflection;

namespace GarlaRia.Services;

public static class AppInfo
{
    public static Version Version => Assembly.GetExecutingAssembly().GetName().Version ?? new Version(0, 0, 0);
    public static string VersionText => $"{Version.Major}.{Version.Minor}.{Version.Build}";
}
