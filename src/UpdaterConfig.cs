namespace Galmerel.Updater;

internal static class UpdaterConfig
{
    /// <summary>
    /// UPDATER_BASE_URL, when set, points the updater at another patch server, such as one on this
    /// machine.
    /// </summary>
    public static readonly string BaseUrl = Environment.GetEnvironmentVariable("UPDATER_BASE_URL") ?? "https://patch.example/";

    /// <summary>
    /// Shares its name with LocalVersionFile. One is fetched relative to BaseUrl and the other
    /// lives in the install directory.
    /// </summary>
    public const string RemoteVersionFile = "updater_version.txt";

    public const string RemoteManifestFile = "updater_manifest.txt";

    public const string RemoteFilesPath = "files";

    public const string LocalVersionFile = "updater_version.txt";

    public const string PatcherExecutable = "Patcher.exe";

    /// <summary>
    /// Name without ".exe", as Process.GetProcessesByName expects.
    /// </summary>
    public const string PatcherProcessName = "Patcher";

    public const string PatcherRestartArg = "--no-update-check";

    public const string LogFile = "updater.log";
}
