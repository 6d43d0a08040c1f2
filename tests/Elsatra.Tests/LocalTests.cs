/*
 * Exercises the program's work on this machine inside the host's temporary home: local search,
 * opening files, the X clipboard, a second launch of the program and where favorites are stored.
 * Each test instance tags the files it writes, so search hits can be told apart from files left by
 * earlier tests. Opens are checked by polling opened.log in the run folder. The clipboard test
 * starts Xvfb on the display the program was given and fills the clipboard with xclip.
 */
using System.Diagnostics;
using Newtonsoft.Json.Linq;
using Xunit;

namespace Elsatra.Tests;

/// <summary>This computer: local search, open, the OS clipboard, a second start, the data directory.</summary>
[Collection("Elsatra")]
public class LocalTests(ElsatraHost host)
{
    /// <summary>
    /// xUnit creates a new class instance for every test, so each test gets its own tag.
    /// </summary>
    private readonly string _tag = "loc" + Guid.NewGuid().ToString("N")[..8];

    /// <summary>
    /// The folder is relative to the host's home and is created when missing. An existing file is
    /// overwritten, and the full path is returned.
    /// </summary>
    private string NewFile(string folder, string name, string text = "local test file")
    {
        var dir = Path.Combine(host.Home, folder);
        Directory.CreateDirectory(dir);
        var path = Path.Combine(dir, name);
        File.WriteAllText(path, text);
        return path;
    }

    /// <summary>The shell stand-in appends what it opens to this log; it runs after the call returns.</summary>
    private async Task AssertOpenedAsync(string target)
    {
        var log = Path.Combine(host.RunDir, "opened.log");
        // Waits up to 40 × 250 ms, about 10 s. The final assertion treats a missing log as empty,
        // so the failure message lists what was opened.
        for (int i = 0; i < 40 && !(File.Exists(log) && File.ReadAllLines(log).Contains(target)); i++)
            await Task.Delay(250);
        Assert.Contains(target, File.Exists(log) ? File.ReadAllLines(log) : []);
    }

    [Fact]
    public async Task SearchFindsHomeFilesByPartOfTheirNameButNotHiddenOrNoisyOnes()
    {
        // Only this file should be found: the second lies under a dot folder and the third has a
        // .json extension, and the assertion below expects both to be left out.
        var final = NewFile("Documents", $"report-{_tag}-final.txt");
        NewFile(Path.Combine(".cache", "sub"), $"report-{_tag}-cached.txt");
        NewFile("Documents", $"report-{_tag}.json");

        var hits = (JArray)await host.GetJsonAsync($"/api/search?q={_tag}");
        var local = hits.Where(h => (string?)h["source"] == "Local").ToList();
        // Hits from the cloud are filtered out by source.
        Assert.Equal([$"report-{_tag}-final.txt"], local.Select(h => (string?)h["fileName"]));
        // filePath carries the absolute path of the file on disk.
        Assert.Equal(final, (string?)local[0]["filePath"]);
    }

    [Fact]
    public async Task SearchStillAnswersWithCloudResultsWhenTheIndexIsDown()
    {
        await host.SignInAsAsync();
        NewFile("Documents", $"budget-{_tag}.txt");
        // While this file exists, the test expects no Local hits at all, yet cloud hits still have
        // to come back.
        var off = Path.Combine(host.RunDir, "search-index-off");
        File.WriteAllText(off, "");
        try
        {
            var hits = (JArray)await host.GetJsonAsync("/api/search?q=budget");
            Assert.Contains(hits, h => (string?)h["source"] != "Local" && ((string?)h["fileName"])!.Contains("budget"));
            Assert.DoesNotContain(hits, h => (string?)h["source"] == "Local");
        }
        finally
        {
            // Deleted even on failure, so later tests get local results again.
            File.Delete(off);
        }
    }

    [Fact]
    public async Task OpenHandsAnExistingFileToTheShellAndRefusesMissingOrEmptyTargets()
    {
        var path = NewFile("Documents", $"open-{_tag}.txt");
        Assert.Equal(200, (await host.SendJsonAsync(HttpMethod.Post, "/api/open", new { filePath = path })).Status);
        await AssertOpenedAsync(path);

        // A file that is missing gets 404, and an empty body gets 400.
        Assert.Equal(404, (await host.SendJsonAsync(HttpMethod.Post, "/api/open", new { filePath = path + ".gone" })).Status);
        Assert.Equal(400, (await host.SendJsonAsync(HttpMethod.Post, "/api/open", "")).Status);
    }

    [Fact]
    public async Task CopiedFilesAreListedUploadedAndCleared()
    {
        // Xvfb is run on the same display the program was started with.
        using var xvfb = Process.Start("Xvfb", [ElsatraHost.Display, "-nolisten", "tcp"])!;
        try
        {
            var a = NewFile("Clip", $"clip-{_tag}-a.txt");
            var b = NewFile("Clip", $"clip {_tag} b.txt"); // a space: %20 in the uri-list
            await CopyToClipboardAsync(a, b);

            var files = (JArray)(await host.GetJsonAsync("/api/nodes/clipboard"))["files"]!;
            // Both paths have to come back in clipboard order, with the %20 turned back into a
            // space.
            Assert.Equal([a, b], files.Select(f => (string?)f["path"]));

            await host.SignInAsAsync();
            var (status, folder) = await host.SendJsonAsync(HttpMethod.Post, "/api/nodes/create",
                new { parentId = "library:mkt-docs", name = $"clip-{_tag}", kind = "folder" }); // a listing no test pins down
            Assert.Equal(200, status);
            string folderId = (string)folder["id"]!;
            // With no body, the local files on the clipboard are uploaded into the target folder.
            var (upStatus, up) = await host.SendJsonAsync(HttpMethod.Post, $"/api/nodes/upload-local?targetId={Uri.EscapeDataString(folderId)}");
            Assert.Equal(200, upStatus);
            Assert.Equal(2, (int)up["uploaded"]!);
            var children = (JArray)await host.GetJsonAsync($"/api/nodes/children/{Uri.EscapeDataString(folderId)}");
            // Both lists are sorted, so only the set of names matters.
            Assert.Equal(new[] { Path.GetFileName(a), Path.GetFileName(b) }.Order(), children.Select(c => (string?)c["name"]).Order());

            // After clearing, the clipboard has to list no files.
            Assert.Equal(200, (await host.SendJsonAsync(HttpMethod.Post, "/api/nodes/clipboard/clear")).Status);
            Assert.Empty((JArray)(await host.GetJsonAsync("/api/nodes/clipboard"))["files"]!);
        }
        finally
        {
            Process.Start("kill", [xvfb.Id.ToString()])!.WaitForExit(); // SIGTERM: Xvfb removes its lock
            // Waits for Xvfb to exit, so the display is free before any later use.
            xvfb.WaitForExit();
        }
    }

    /// <summary>Puts the files on the X clipboard as a file manager's copy does (text/uri-list).</summary>
    private static async Task CopyToClipboardAsync(params string[] paths)
    {
        for (int i = 0; i < 40; i++)
        {
            var psi = new ProcessStartInfo("xclip", ["-selection", "clipboard", "-i", "-t", "text/uri-list"])
            {
                RedirectStandardInput = true,
            };
            psi.Environment["DISPLAY"] = ElsatraHost.Display;
            using var xclip = Process.Start(psi)!;
            try
            {
                xclip.StandardInput.Write(string.Concat(paths.Select(p => new Uri(p).AbsoluteUri + "\r\n")));
                // Closing standard input marks the end of the list for xclip.
                xclip.StandardInput.Close();
            }
            catch (IOException) { } // xclip left before reading: no display yet
            await xclip.WaitForExitAsync();
            // A zero exit code means xclip reached the display and took the data.
            if (xclip.ExitCode == 0) return;
            await Task.Delay(250); // Xvfb still starting
        }
        throw new InvalidOperationException("xclip could not reach Xvfb on " + ElsatraHost.Display);
    }

    [Fact]
    public async Task SecondStartHandsItsPathToTheRunningInstanceAndExits()
    {
        var path = NewFile("Documents", $"second-{_tag}.txt");
        // Runs the built program directly with a file path while the host's instance is still
        // running on the same URL.
        var psi = new ProcessStartInfo("dotnet", [Path.Combine(ElsatraHost.Root, "src/bin/Debug/net10.0/Elsatra.dll"), path])
        {
            WorkingDirectory = host.Home,
            RedirectStandardOutput = true,
        };
        psi.Environment["HOME"] = host.Home;
        psi.Environment["XDG_DATA_HOME"] = Path.Combine(host.Home, ".local", "share");
        // stubs/bin is searched first on PATH, and ELSATRA_SHELL_LOG names the same opened.log
        // that AssertOpenedAsync reads.
        psi.Environment["PATH"] = Path.Combine(ElsatraHost.Root, "stubs", "bin") + ":" + Environment.GetEnvironmentVariable("PATH");
        psi.Environment["ELSATRA_SHELL_LOG"] = Path.Combine(host.RunDir, "opened.log");
        psi.Environment["Kestrel__Url"] = ElsatraHost.Url;
        using var second = Process.Start(psi)!;
        try
        {
            // The second start has to exit within 30 s with code 0.
            Assert.True(second.WaitForExit(30_000), "the second start did not exit");
            Assert.Equal(0, second.ExitCode);
        }
        finally
        {
            // If it is still running, it is killed so it does not outlive the test.
            if (!second.HasExited) second.Kill();
        }
        // The path has to show up in opened.log, whichever process opened it.
        await AssertOpenedAsync(path);
    }

    [Fact]
    public async Task FavoritesAreWrittenToTheDataDirectory()
    {
        await host.SignInAsAsync();
        // Sent as a JSON array of one object whose id is this test's tag.
        var (status, _) = await host.SendJsonAsync(HttpMethod.Put, "/api/favorites", new[] { new { id = _tag } });
        Assert.Equal(200, status);
        // XDG_DATA_HOME is the host's home/.local/share, so the program's data folder is found
        // there; at least one favorites-*.json file has to contain the tag.
        var dataDir = Path.Combine(host.Home, ".local", "share", "Elsatra");
        Assert.Contains(Directory.GetFiles(dataDir, "favorites-*.json"), f => File.ReadAllText(f).Contains(_tag));
    }
}
