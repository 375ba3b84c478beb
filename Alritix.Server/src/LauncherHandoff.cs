/*
 * Turns a server's reported client version into a running launcher. TryReadRequiredVersion pulls a
 * dotted version out of a server message, and TryStart cuts it to major.minor and starts the
 * launcher with --protocol and --connect arguments. FindLauncher looks in three places in order:
 * the ALRITIX_LAUNCHER environment variable, a path recorded under the local data folder's
 * launcher-cache, and an executable beside the running program. Every public method reports
 * failure by returning false rather than throwing, and TryStart also gives a readable error.
 */
[assembly: System.Runtime.CompilerServices.InternalsVisibleTo("Alritix.Tests")]

namespace Alritix;

// Hands the required protocol version and server address to the launcher.
internal static class LauncherHandoff
{
    private const string LauncherEnvironment = "ALRITIX_LAUNCHER";

    /// <summary>
    /// Only the major and minor parts are passed on, so "1.4.2" becomes protocol "1.4".
    /// Version.TryParse rejects a single number such as "1", so a one-part version fails here with
    /// an error.
    /// </summary>
    public static bool TryStart(string serverVersion, string host, int port, out string error)
    {
        error = "";
        if (!Version.TryParse(serverVersion, out var server))
        {
            error = "Server reported an invalid client version: " + serverVersion + ".";
            return false;
        }

        string protocol = $"{server.Major}.{server.Minor}";
        string? launcher = FindLauncher();
        if (launcher is null)
        {
            error = "This server requires client " + protocol + ", but the Alritix launcher was not found.";
            return false;
        }

        // A failing Process.Start, such as a launcher file removed after the check, is caught and
        // turned into the error text. The started process is neither awaited nor kept.
        try
        {
            System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo
            {
                FileName = launcher,
                UseShellExecute = false,
                ArgumentList = { "--protocol", protocol, "--connect", FormatAddress(host, port) }
            });
            return true;
        }
        catch (Exception ex)
        {
            error = "Could not start the Alritix launcher: " + ex.Message;
            return false;
        }
    }

    /// <summary>
    /// Matches "server is running v" case-insensitively, then takes the run of digits and dots
    /// after it. For "...server is running v1.20.3." the text "1.20.3." is read and the trailing
    /// dot trimmed to "1.20.3". When the result does not parse, version still holds the extracted
    /// text even though false is returned.
    /// </summary>
    public static bool TryReadRequiredVersion(string message, out string version)
    {
        version = "";
        if (string.IsNullOrEmpty(message))
        {
            return false;
        }

        int toIndex = message.IndexOf("server is running v", StringComparison.OrdinalIgnoreCase);
        if (toIndex < 0)
        {
            return false;
        }

        toIndex += "server is running v".Length;
        int end = toIndex;
        while (end < message.Length && (char.IsDigit(message[end]) || message[end] == '.'))
        {
            end++;
        }
        version = message[toIndex..end].TrimEnd('.');
        return Version.TryParse(version, out _);
    }

    // Prefer the installed launcher path so the game works from any folder.
    // The sibling executable remains as a portable fallback.
    private static string? FindLauncher()
    {
        // An existing file named by the environment variable takes priority over every other
        // location.
        string? overridePath = Environment.GetEnvironmentVariable(LauncherEnvironment);
        if (IsLauncher(overridePath))
        {
            return Path.GetFullPath(overridePath!);
        }

        string cacheDir = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "Alritix");
        string pathFile = Path.Combine(cacheDir, "launcher-cache", "launcher.path");
        // A missing or unreadable cache file is ignored, so the search falls through to the
        // sibling executable.
        try
        {
            if (File.Exists(pathFile))
            {
                string recorded = File.ReadAllText(pathFile).Trim();
                if (IsLauncher(recorded))
                {
                    return Path.GetFullPath(recorded);
                }
            }
        }
        catch
        {
        }

        string sibling = Path.Combine(AppContext.BaseDirectory,
            OperatingSystem.IsWindows() ? "Alritix.Launcher.exe" : "Alritix.Launcher");
        return IsLauncher(sibling) ? sibling : null;
    }

    /// <summary>
    /// On Windows a candidate must also end in .exe, while other systems accept any existing file.
    /// </summary>
    private static bool IsLauncher(string? path) =>
        !string.IsNullOrWhiteSpace(path) && File.Exists(path) &&
        (!OperatingSystem.IsWindows() || Path.GetExtension(path).Equals(".exe", StringComparison.OrdinalIgnoreCase));

    /// <summary>
    /// A host containing a colon is treated as an IPv6 literal and bracketed, so host ::1 with port
    /// 25565 gives [::1]:25565.
    /// </summary>
    private static string FormatAddress(string host, int port) =>
        host.Contains(':') ? $"[{host}]:{port}" : $"{host}:{port}";
}
