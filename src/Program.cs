/*
 * Updates the files of an install folder from a patch server, moving forward only by an integer
 * version. RunAsync reads the remote version and compares it with the local version file. It then
 * fetches a tab-separated manifest through UpdateManifest.Parse and queues each entry whose local
 * file differs in size or SHA-256. Every queued file is downloaded and verified into a .new file
 * beside its target before anything is replaced, so a failed download leaves the installed files
 * as they were. Only then is the running patcher stopped, the .new files moved over the originals,
 * the new version recorded and the patcher restarted.
 */
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Net.Http;
using System.Security.Cryptography;

namespace Galmerel.Updater;

internal static class Program
{
    [STAThread]
    private static int Main(string[] args)
    {
        try
        {
            // Blocks on the async flow; any exception that escapes it is logged and becomes exit
            // code 2, while every handled path returns 0.
            return RunAsync(args).GetAwaiter().GetResult();
        }
        catch (Exception ex)
        {
            TryLog(ex);
            return 2;
        }
    }

    /// <summary>
    /// Verifies remote content, and only applies it when a verified download is
    /// queued.
    /// </summary>
    private static async Task<int> RunAsync(string[] args)
    {
        // Null when no valid --pid argument is given; the patcher is then still found by process
        // name before the swap.
        int? patcherPid = TryParsePid(args);
        string baseDir = AppContext.BaseDirectory;
        using HttpClient http = new() { Timeout = TimeSpan.FromSeconds(30) };
        http.DefaultRequestHeaders.UserAgent.ParseAdd("GalmerelUpdater/1.0");

        // The trailing slash matters for the relative Uri constructor: without it the last segment
        // of the base path would be replaced rather than extended by the file names below.
        string normalizedBase = UpdaterConfig.BaseUrl.EndsWith('/') ? UpdaterConfig.BaseUrl : UpdaterConfig.BaseUrl + "/";
        Uri baseUri = new(normalizedBase);

        int remoteVersion;
        // An unreachable server or a non-numeric version file ends the run quietly with 0, so an
        // offline start is not a failure; later network errors are not caught here and end in exit
        // code 2.
        try
        {
            string versionText = await http.GetStringAsync(new Uri(baseUri, UpdaterConfig.RemoteVersionFile)).ConfigureAwait(false);
            remoteVersion = int.Parse(versionText.Trim(), CultureInfo.InvariantCulture);
        }
        catch (Exception ex)
        {
            TryLog(ex);
            return 0;
        }

        int localVersion = ReadLocalVersion(baseDir);
        // Forward-only: equal or older remote skips re-apply.
        if (remoteVersion <= localVersion)
        {
            return 0;
        }

        // With local 5 and remote 6 the run reaches this point; a malformed manifest line throws
        // FormatException from Parse before any file is touched.
        string remoteText = await http.GetStringAsync(new Uri(baseUri, UpdaterConfig.RemoteManifestFile)).ConfigureAwait(false);
        List<UpdateEntry> manifest = UpdateManifest.Parse(remoteText);

        List<UpdateEntry> queue = new();
        // Only entries whose local file is missing or differs in size or hash are queued; matching
        // files are never downloaded.
        foreach (UpdateEntry entry in manifest)
        {
            string localPath = ResolveLocal(baseDir, entry.Path);
            if (!FileMatches(localPath, entry.Size, entry.Sha256))
            {
                queue.Add(entry);
            }
        }

        // All files already match, so the version is recorded without stopping or restarting the
        // patcher.
        if (queue.Count == 0)
        {
            WriteLocalVersion(baseDir, remoteVersion);
            return 0;
        }

        // Download to .new beside each file.
        foreach (UpdateEntry entry in queue)
        {
            string localPath = ResolveLocal(baseDir, entry.Path);
            string tempPath = localPath + ".new";
            string? dir = Path.GetDirectoryName(localPath);
            if (!string.IsNullOrEmpty(dir))
            {
                Directory.CreateDirectory(dir);
            }

            // Throws after a second failed verification; files already downloaded stay as .new
            // files and nothing is swapped.
            await DownloadVerifiedAsync(http, baseUri, entry, tempPath).ConfigureAwait(false);
        }

        // The patcher is stopped only after all downloads are verified, so it keeps running during
        // the slow part.
        await WaitForPatcherExitAsync(patcherPid).ConfigureAwait(false);

        foreach (UpdateEntry entry in queue)
        {
            string localPath = ResolveLocal(baseDir, entry.Path);
            string tempPath = localPath + ".new";
            // overwrite: true replaces the existing file, which the patcher may have held open
            // until it was stopped above.
            File.Move(tempPath, localPath, overwrite: true);
        }

        // Written only after every move succeeded, so a run that throws during the swap still sees
        // the old version and retries next time.
        WriteLocalVersion(baseDir, remoteVersion);
        StartPatcher(baseDir);
        return 0;
    }

    /// <summary>
    /// Downloads one entry from the files folder and checks both size and hash, trying twice before
    /// throwing InvalidDataException with the expected and actual values.
    /// </summary>
    private static async Task DownloadVerifiedAsync(HttpClient http, Uri baseUri, UpdateEntry entry, string destPath)
    {
        // Backslashes in manifest paths become URL separators, so bin\x.dll maps to
        // files/bin/x.dll.
        string relativeUrl = UpdaterConfig.RemoteFilesPath + "/" + entry.Path.Replace('\\', '/');
        Uri uri = new(baseUri, relativeUrl);

        for (int attempt = 1; attempt <= 2; attempt++)
        {
            await DownloadToFileAsync(http, uri, destPath).ConfigureAwait(false);
            long actualSize = new FileInfo(destPath).Length;
            string actualHash = ComputeSha256(destPath);
            if (actualSize == entry.Size && string.Equals(actualHash, entry.Sha256, StringComparison.OrdinalIgnoreCase))
            {
                return;
            }

            // The bad file is removed before the retry or the throw; a failed delete is ignored.
            try { File.Delete(destPath); } catch { }
            if (attempt == 2)
            {
                throw new InvalidDataException(
                    $"hash/size mismatch for '{entry.Path}' after retry " +
                    $"(expected size={entry.Size} sha256={entry.Sha256}, got size={actualSize} sha256={actualHash})");
            }
        }
    }

    /// <summary>
    /// Streams the body straight to disk with ResponseHeadersRead instead of buffering it, and
    /// throws on a non-success status; FileMode.Create truncates any earlier attempt.
    /// </summary>
    private static async Task DownloadToFileAsync(HttpClient http, Uri uri, string destPath)
    {
        using HttpResponseMessage response = await http.GetAsync(uri, HttpCompletionOption.ResponseHeadersRead).ConfigureAwait(false);
        response.EnsureSuccessStatusCode();
        await using Stream src = await response.Content.ReadAsStreamAsync().ConfigureAwait(false);
        await using FileStream dst = new(destPath, FileMode.Create, FileAccess.Write, FileShare.None);
        await src.CopyToAsync(dst).ConfigureAwait(false);
    }

    private static bool FileMatches(string path, long expectedSize, string expectedSha256)
    {
        FileInfo info = new(path);
        // The size check avoids hashing a file that cannot match.
        if (!info.Exists || info.Length != expectedSize)
        {
            return false;
        }

        return string.Equals(ComputeSha256(path), expectedSha256, StringComparison.OrdinalIgnoreCase);
    }

    private static string ComputeSha256(string path)
    {
        using FileStream fs = File.OpenRead(path);
        byte[] hash = SHA256.HashData(fs);
        // Lowercase hex of 64 characters, the same form UpdateManifest stores; the comparisons
        // ignore case anyway.
        return Convert.ToHexString(hash).ToLowerInvariant();
    }

    /// <summary>
    /// Stops the patcher first by the given pid, then every process with the patcher's name,
    /// waiting for each to exit; kill and wait failures are ignored so the swap still goes ahead.
    /// </summary>
    private static async Task WaitForPatcherExitAsync(int? pid)
    {
        if (pid is > 0)
        {
            try
            {
                using Process proc = Process.GetProcessById(pid.Value);
                try
                {
                    if (!proc.HasExited)
                    {
                        proc.Kill(entireProcessTree: false);
                    }
                }
                catch
                {
                    // Best effort.
                }

                try
                {
                    await proc.WaitForExitAsync().ConfigureAwait(false);
                }
                catch
                {
                    // Best effort.
                }
            }
            catch (ArgumentException)
            {
                // Process already exited.
            }
        }

        // This sweep also catches a patcher that was started without passing its pid, or a second
        // instance.
        foreach (Process proc in Process.GetProcessesByName(UpdaterConfig.PatcherProcessName))
        {
            using Process p = proc;
            try
            {
                if (!p.HasExited)
                {
                    p.Kill(entireProcessTree: false);
                }
            }
            catch
            {
                // Best effort.
            }

            try
            {
                await p.WaitForExitAsync().ConfigureAwait(false);
            }
            catch
            {
                // Best effort.
            }
        }

        // Give Windows time to release file handles after Patcher.exe exits.
        await Task.Delay(250).ConfigureAwait(false);
    }

    /// <summary>
    /// Restarts the patcher from the install folder with the restart argument; a missing executable
    /// or a failed start is only logged, the version having already been written.
    /// </summary>
    private static void StartPatcher(string baseDir)
    {
        string patcherPath = Path.Combine(baseDir, UpdaterConfig.PatcherExecutable);
        if (!File.Exists(patcherPath))
        {
            TryLog(new FileNotFoundException("Patcher.exe missing after swap", patcherPath));
            return;
        }

        try
        {
            ProcessStartInfo info = new()
            {
                FileName = patcherPath,
                Arguments = UpdaterConfig.PatcherRestartArg,
                WorkingDirectory = baseDir,
                UseShellExecute = false,
            };

            Process.Start(info);
        }
        catch (Exception ex)
        {
            TryLog(ex);
        }
    }

    private static int ReadLocalVersion(string baseDir)
    {
        string path = Path.Combine(baseDir, UpdaterConfig.LocalVersionFile);
        if (!File.Exists(path))
        {
            return 0;
        }

        string text = File.ReadAllText(path).Trim();
        // A missing, unparsable or negative local version reads as 0, so any remote version of 1
        // or more starts a check.
        return int.TryParse(text, NumberStyles.Integer, CultureInfo.InvariantCulture, out int value) && value >= 0
            ? value
            : 0;
    }

    private static void WriteLocalVersion(string baseDir, int version)
    {
        string path = Path.Combine(baseDir, UpdaterConfig.LocalVersionFile);
        File.WriteAllText(path, version.ToString(CultureInfo.InvariantCulture));
    }

    /// <summary>
    /// Maps a manifest path with either separator to a full path under baseDir.
    /// </summary>
    private static string ResolveLocal(string baseDir, string relativePath)
    {
        string normalized = relativePath.Replace('/', Path.DirectorySeparatorChar);
        string fullPath = Path.GetFullPath(Path.Combine(baseDir, normalized));
        // A rooted manifest path makes Combine drop baseDir, so the result has to be kept inside the
        // install folder. The throw reaches Main as exit code 2 before any file is written.
        if (!fullPath.StartsWith(Path.GetFullPath(baseDir), StringComparison.Ordinal))
        {
            throw new InvalidDataException($"manifest path '{relativePath}' leaves the install folder");
        }

        return fullPath;
    }

    private static int? TryParsePid(string[] args)
    {
        // Stops one short of the end so args[i + 1] exists; --pid 1234 returns 1234, while a
        // trailing --pid or --pid 0 is passed over and the scan goes on.
        for (int i = 0; i < args.Length - 1; i++)
        {
            if (args[i] == "--pid" && int.TryParse(args[i + 1], NumberStyles.Integer, CultureInfo.InvariantCulture, out int pid) && pid > 0)
            {
                return pid;
            }
        }

        return null;
    }

    private static void TryLog(Exception ex)
    {
        try
        {
            string path = Path.Combine(AppContext.BaseDirectory, UpdaterConfig.LogFile);
            // Appends the local time in sortable form and the full exception text, stack trace
            // included.
            File.AppendAllText(path, $"[{DateTime.Now:s}] {ex}{Environment.NewLine}");
        }
        catch
        {
            // Logging is best effort.
        }
    }
}
