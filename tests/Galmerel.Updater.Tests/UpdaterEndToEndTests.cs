/*
 * Runs the built updater end to end in a separate process. xUnit creates a new instance for every
 * test, so each test gets its own temporary install folder and its own HttpListener on a loopback
 * port. ServeUpdate fills the canned answers that ServeAsync returns per request path, and
 * ServeAsync records every requested path in order. RunUpdater starts the updater under dotnet
 * with the pid of a long sleep process and the server address. The tests then check the exit code,
 * the requests made, the installed files, and whether that process was stopped and Patcher.exe was
 * started again.
 */
using System.Diagnostics;
using System.Globalization;
using System.Net;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Text;

namespace Galmerel.Updater.Tests;

/// <summary>
/// Runs the built updater as its own process from a fresh install folder, as the patch program
/// starts it, against a patch server on 127.0.0.1.
/// </summary>
public sealed class UpdaterEndToEndTests : IDisposable
{
    private static readonly byte[] Notes = Encoding.UTF8.GetBytes("Patch notes for version 2.\n");
    private static readonly byte[] Items = Encoding.UTF8.GetBytes("sword=10\n");

    /// <summary>
    /// The folder has a unique random name, and Dispose deletes it recursively.
    /// </summary>
    private readonly string installDir = Directory.CreateTempSubdirectory("updater-").FullName;
    private readonly HttpListener listener = new();
    // Each path's answers in turn; the last one repeats.
    private readonly Dictionary<string, byte[][]> answers = new();
    private readonly List<string> requests = new();
    /// <summary>
    /// FreePort gets this port by binding port 0 and reading back the port the OS assigned.
    /// </summary>
    private readonly string baseUrl = $"http://127.0.0.1:{FreePort()}/";
    // Stands for the running patch program whose pid the updater gets.
    private readonly Process patchProgram = Process.Start("sleep", "600");

    public UpdaterEndToEndTests()
    {
        // The dll, runtimeconfig and deps files are what `dotnet <dll>` in RunUpdater needs to run
        // the updater from the install folder.
        foreach (string name in new[] { "Galmerel.Updater.dll", "Galmerel.Updater.runtimeconfig.json", "Galmerel.Updater.deps.json", "Patcher.exe" })
        {
            File.Copy(Path.Combine(AppContext.BaseDirectory, name), Path.Combine(installDir, name));
        }

        File.WriteAllText(Path.Combine(installDir, "updater_version.txt"), "1");
        listener.Prefixes.Add(baseUrl);
        listener.Start();
        // The loop is not awaited. It ends when Dispose closes the listener.
        _ = ServeAsync();
    }

    public void Dispose()
    {
        // Closing the listener makes the pending GetContextAsync throw, which stops ServeAsync.
        listener.Close();
        if (!patchProgram.HasExited)
        {
            patchProgram.Kill();
        }

        patchProgram.Dispose();
        Directory.Delete(installDir, recursive: true);
    }

    [Fact]
    public void NewerVersionFetchesOnlyDifferingFilesThenStopsSwapsAndRestartsThePatcher()
    {
        File.WriteAllText(Path.Combine(installDir, "notes.txt"), "old notes");
        File.WriteAllText(Path.Combine(installDir, "same.txt"), "same");
        ServeUpdate(2, ("notes.txt", Notes), ("data/items.txt", Items), ("same.txt", Encoding.UTF8.GetBytes("same")));

        Assert.Equal(0, RunUpdater(baseUrl));

        // same.txt already matches, so it is never fetched. Files come after the version and the
        // manifest, in manifest order.
        Assert.Equal(new[] { "updater_version.txt", "updater_manifest.txt", "files/notes.txt", "files/data/items.txt" }, requests);
        Assert.True(patchProgram.WaitForExit(5000));
        Assert.Equal(Notes, File.ReadAllBytes(Path.Combine(installDir, "notes.txt")));
        Assert.Equal(Items, File.ReadAllBytes(Path.Combine(installDir, "data", "items.txt")));
        // No staged ".new" file may remain anywhere after the swap.
        Assert.Empty(Directory.GetFiles(installDir, "*.new", SearchOption.AllDirectories));
        Assert.Equal("2", ReadInstalled("updater_version.txt"));
        string runs = Path.Combine(installDir, "patcher_runs.txt");
        // Polls for up to 100 × 100 ms, which is 10 seconds, for the restarted patcher to record
        // its arguments.
        for (int i = 0; i < 100 && !File.Exists(runs); i++)
        {
            Thread.Sleep(100);
        }

        Assert.Equal("--no-update-check\n", File.ReadAllText(runs));
    }

    [Fact]
    public void EqualRemoteVersionChangesNothing()
    {
        ServeUpdate(1, ("notes.txt", Notes));

        Assert.Equal(0, RunUpdater(baseUrl));

        // With remote version 1 equal to the installed 1, the updater must stop after the version
        // request.
        Assert.Equal(new[] { "updater_version.txt" }, requests);
        AssertNothingApplied();
    }

    [Theory]
    [InlineData("two", true)]
    [InlineData("2", false)]
    public void BadRemoteVersionOrNoServerIsLoggedAsNoUpdate(string version, bool serverAnswers)
    {
        // "two" is not a number. In the no-server case this answer goes unused, because the
        // updater is pointed at a fresh port with nothing listening. Both cases must still exit
        // with 0 and write updater.log.
        answers["updater_version.txt"] = new[] { Encoding.UTF8.GetBytes(version) };

        Assert.Equal(0, RunUpdater(serverAnswers ? baseUrl : $"http://127.0.0.1:{FreePort()}/"));

        Assert.True(File.Exists(Path.Combine(installDir, "updater.log")));
        AssertNothingApplied();
    }

    [Fact]
    public void MatchingFilesOnlyRecordTheVersion()
    {
        File.WriteAllBytes(Path.Combine(installDir, "notes.txt"), Notes);
        ServeUpdate(2, ("notes.txt", Notes));

        Assert.Equal(0, RunUpdater(baseUrl));

        // The manifest is read, but nothing is downloaded or swapped. Only the version file
        // changes, and the patch program keeps running.
        Assert.Equal(new[] { "updater_version.txt", "updater_manifest.txt" }, requests);
        Assert.Equal("2", ReadInstalled("updater_version.txt"));
        Assert.False(patchProgram.HasExited);
        Assert.False(File.Exists(Path.Combine(installDir, "patcher_runs.txt")));
    }

    [Fact]
    public void DownloadThatNeverMatchesFailsWithoutTouchingTheInstall()
    {
        File.WriteAllText(Path.Combine(installDir, "notes.txt"), "old notes");
        ServeUpdate(2, ("notes.txt", Notes));
        // A single turn repeats on every request, so every download of notes.txt returns the wrong
        // bytes.
        answers["files/notes.txt"] = new[] { Encoding.UTF8.GetBytes("truncated") };

        Assert.Equal(2, RunUpdater(baseUrl));

        // Exactly two requests means one retry before the run gives up with exit code 2.
        Assert.Equal(2, requests.Count(r => r == "files/notes.txt"));
        Assert.Equal("old notes", ReadInstalled("notes.txt"));
        Assert.False(File.Exists(Path.Combine(installDir, "notes.txt.new")));
        Assert.Contains("notes.txt", ReadInstalled("updater.log"));
        AssertNothingApplied();
    }

    [Fact]
    public void RootedManifestPathFailsWithoutWritingOutsideTheInstall()
    {
        string outside = Path.Combine(Path.GetTempPath(), Path.GetRandomFileName());
        // The manifest path is absolute. ServeUpdate registers it under "files/" plus that path.
        ServeUpdate(2, (outside, Notes));

        Assert.Equal(2, RunUpdater(baseUrl));

        Assert.False(File.Exists(outside) || File.Exists(outside + ".new"));
        AssertNothingApplied();
    }

    [Fact]
    public void DownloadCorruptOnceIsRetriedAndApplied()
    {
        ServeUpdate(2, ("notes.txt", Notes));
        // Both bodies are 27 bytes, so only the hash tells them apart. The first request gets
        // version 3 text and the second gets the real notes.
        answers["files/notes.txt"] = new[] { Encoding.UTF8.GetBytes("Patch notes for version 3.\n"), Notes };

        Assert.Equal(0, RunUpdater(baseUrl));

        Assert.Equal(Notes, File.ReadAllBytes(Path.Combine(installDir, "notes.txt")));
        Assert.Equal("2", ReadInstalled("updater_version.txt"));
    }

    private static int FreePort()
    {
        using TcpListener probe = new(IPAddress.Loopback, 0);
        probe.Start();
        return ((IPEndPoint)probe.LocalEndpoint).Port;
    }

    private void ServeUpdate(int version, params (string Path, byte[] Content)[] files)
    {
        answers["updater_version.txt"] = new[] { Encoding.UTF8.GetBytes(version.ToString(CultureInfo.InvariantCulture) + "\n") };
        StringBuilder manifest = new("# test manifest\n");
        foreach ((string path, byte[] content) in files)
        {
            // Each entry has the format Parse expects: path, byte count and lowercase SHA-256 hex,
            // joined by tabs.
            manifest.Append(CultureInfo.InvariantCulture, $"{path}\t{content.Length}\t{Convert.ToHexStringLower(SHA256.HashData(content))}\n");
            answers["files/" + path] = new[] { content };
        }

        answers["updater_manifest.txt"] = new[] { Encoding.UTF8.GetBytes(manifest.ToString()) };
    }

    private async Task ServeAsync()
    {
        while (listener.IsListening)
        {
            HttpListenerContext context;
            try
            {
                context = await listener.GetContextAsync();
            }
            catch (Exception)
            {
                return;
            }

            // The leading slash is stripped so the path matches the keys in answers.
            string path = context.Request.Url!.AbsolutePath.TrimStart('/');
            int seen;
            lock (requests)
            {
                // The count is taken before adding, so the n-th request for a path (0-based) gets
                // turns[min(n, last)]. With two turns, the third request gets index 1.
                seen = requests.Count(r => r == path);
                requests.Add(path);
            }

            if (answers.TryGetValue(path, out byte[][]? turns))
            {
                byte[] body = turns[Math.Min(seen, turns.Length - 1)];
                context.Response.ContentLength64 = body.Length;
                await context.Response.OutputStream.WriteAsync(body);
            }
            else
            {
                // Paths with no answer get a 404 with an empty body.
                context.Response.StatusCode = 404;
            }

            context.Response.Close();
        }
    }

    private int RunUpdater(string url)
    {
        ProcessStartInfo info = new("dotnet") { WorkingDirectory = installDir };
        info.ArgumentList.Add(Path.Combine(installDir, "Galmerel.Updater.dll"));
        info.ArgumentList.Add("--pid");
        info.ArgumentList.Add(patchProgram.Id.ToString(CultureInfo.InvariantCulture));
        info.Environment["UPDATER_BASE_URL"] = url;
        using Process updater = Process.Start(info)!;
        // A run that takes longer than 60 seconds fails the test.
        Assert.True(updater.WaitForExit(60000));
        return updater.ExitCode;
    }

    private string ReadInstalled(string name)
    {
        return File.ReadAllText(Path.Combine(installDir, name));
    }

    /// <summary>
    /// The installed version is still 1, the patch program was not stopped, and Patcher.exe never
    /// ran.
    /// </summary>
    private void AssertNothingApplied()
    {
        Assert.Equal("1", ReadInstalled("updater_version.txt"));
        Assert.False(patchProgram.HasExited);
        Assert.False(File.Exists(Path.Combine(installDir, "patcher_runs.txt")));
    }
}
