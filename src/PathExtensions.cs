/*
 * Builds per-user folder paths under the roaming application data folder, with a company, product
 * and version segment, plus a Logs subfolder beneath it.
 */
using System.Reflection;

namespace ProjectBuilding.Infrastructure;

public sealed class PathExtensions
{
    internal static string CompanyName => "Jalmenex";
    internal static string ProductName => "Alta";
    /// <summary>
    /// Empty when the entry assembly or its version is unavailable. Path.Combine then skips that
    /// segment.
    /// </summary>
    internal static string ProductVersion => Assembly.GetEntryAssembly()?.GetName().Version?.ToString() ?? string.Empty;

    internal static string UserAppDataPath
    {
        get
        {
            // The Create option makes the folder if it does not exist yet.
            var folder = Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData, Environment.SpecialFolderOption.Create);
            return Path.Combine(folder, CompanyName, ProductName, ProductVersion);
        }
    }

    internal static string LogsPath => Path.Combine(UserAppDataPath, "Logs");
}
