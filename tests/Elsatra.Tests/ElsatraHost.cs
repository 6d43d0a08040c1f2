/*
 * Runs start.sh once per test run as a child bash process, with HOME, the XDG data folder, the run
 * directory, the URL and the X display all pointed at a fresh temporary folder, and waits until
 * the program answers on /api/auth/status. Every test class in the "Elsatra" collection shares
 * this one host. Tests reach the program through Http and the JSON helpers, and reach the stub
 * server's /_stub controls through StubAsync. The active account is whatever earlier tests left
 * behind, so tests that need an account call SignInAsAsync first. All child output is appended to
 * host.log, which is quoted whenever start-up fails.
 */
using System.Diagnostics;
using System.Net.Http.Json;
using Newtonsoft.Json.Linq;
using Xunit;

namespace Elsatra.Tests;

/// <summary>
/// Starts the repository's start.sh (the stand-in server, then the program pointed at it) once for
/// the whole test run, in a home folder of its own, and talks to the program over HTTP.
/// </summary>
public sealed class ElsatraHost : IAsyncLifetime
{
    public static readonly string Root = FindRoot();
    /// <summary>
    /// Eight hex characters from a new GUID give each run its own temporary folder, which holds
    /// host.log, opened.log and the fake home.
    /// </summary>
    public readonly string RunDir = Path.Combine(Path.GetTempPath(), "elsatra-tests-" + Guid.NewGuid().ToString("N")[..8]);
    /// <summary>
    /// ELSATRA_TEST_PORT picks the port; when it is unset the program is told to listen on port
    /// 5050 of localhost.
    /// </summary>
    public static readonly string Url = "http://localhost:" + (Environment.GetEnvironmentVariable("ELSATRA_TEST_PORT") ?? "5050");
    /// <summary>The X display the program is given; the clipboard tests run their own Xvfb on it.</summary>
    public static readonly string Display = ":" + (Environment.GetEnvironmentVariable("ELSATRA_TEST_PORT") ?? "5050");
    /// <summary>
    /// Shared by every test; the relative paths the tests pass resolve against Url.
    /// </summary>
    public readonly HttpClient Http = new() { BaseAddress = new Uri(Url), Timeout = TimeSpan.FromSeconds(60) };
    /// <summary>
    /// The bash process running start.sh; it is null until StartAsync runs and is replaced by each
    /// later StartAsync.
    /// </summary>
    private Process? _process;

    public string Home => Path.Combine(RunDir, "home");

    /// <summary>
    /// xUnit calls this once, before the first test of the collection; the home folder has to exist
    /// before start.sh is given it as HOME.
    /// </summary>
    public async Task InitializeAsync()
    {
        Directory.CreateDirectory(Home);
        await StartAsync();
    }

    /// <summary>
    /// Extra arguments go to start.sh after its path. Readiness is polled every 250 ms, up to 240
    /// times (about 60 s), and the first success status returns. Refused connections while the
    /// server comes up are ignored.
    /// </summary>
    public async Task StartAsync(params string[] args)
    {
        var psi = new ProcessStartInfo("bash", new[] { Path.Combine(Root, "start.sh") }.Concat(args))
        {
            RedirectStandardOutput = true,
            RedirectStandardError = true,
            WorkingDirectory = Root,
        };
        // HOME and XDG_DATA_HOME send the program's per-user data into the run folder;
        // FavoritesAreWrittenToTheDataDirectory looks for it under .local/share.
        psi.Environment["HOME"] = Home;
        psi.Environment["XDG_DATA_HOME"] = Path.Combine(Home, ".local", "share");
        psi.Environment["ELSATRA_RUN_DIR"] = RunDir;
        psi.Environment["ELSATRA_NO_BUILD"] = "1";
        // In ASP.NET Core environment configuration a double underscore stands for the section
        // separator, so this sets the Kestrel:Url setting.
        psi.Environment["Kestrel__Url"] = Url;
        psi.Environment["DISPLAY"] = Display;
        psi.Environment.Remove("SUDO_USER");
        _process = Process.Start(psi)!;
        // Handlers are attached before the asynchronous reads begin, so no line is lost.
        _process.OutputDataReceived += (_, e) => Log(e.Data);
        _process.ErrorDataReceived += (_, e) => Log(e.Data);
        _process.BeginOutputReadLine();
        _process.BeginErrorReadLine();
        for (int i = 0; i < 240; i++)
        {
            try
            {
                if ((await Http.GetAsync("/api/auth/status")).IsSuccessStatusCode) return;
            }
            catch (HttpRequestException) { }
            // When start.sh has already died, this fails at once with the log instead of polling
            // out the full minute.
            if (_process.HasExited) throw new InvalidOperationException("start.sh exited: " + File.ReadAllText(LogPath));
            await Task.Delay(250);
        }
        throw new TimeoutException("Elsatra did not start: " + File.ReadAllText(LogPath));
    }

    /// <summary>
    /// First sends SIGTERM to the direct children of the bash process so they can shut down, then
    /// kills the whole tree and waits. It then polls the status endpoint until a request throws, up
    /// to 40 times at 250 ms (about 10 s), so the port is free before a later StartAsync. After 40
    /// answered polls it returns without error.
    /// </summary>
    public async Task StopAsync()
    {
        if (_process is { HasExited: false })
        {
            // WaitForExit here waits only for pkill itself, not for the processes it signals.
            Process.Start("pkill", new[] { "-TERM", "-P", _process.Id.ToString() })!.WaitForExit();
            _process.Kill(entireProcessTree: true);
            await _process.WaitForExitAsync();
        }
        for (int i = 0; i < 40; i++)
        {
            try { await Http.GetAsync("/api/auth/status"); await Task.Delay(250); }
            catch (HttpRequestException) { return; }
        }
    }

    /// <summary>SIGTERM to the program alone, as when its user stops it; start.sh then stops the stand-in.</summary>
    public async Task StopProgramAsync()
    {
        // The -f pattern limits the signal to children whose command line matches Elsatra.dll, so
        // the stub server is not signalled directly. This neither kills the process tree nor polls
        // the port, and it needs StartAsync to have run.
        Process.Start("pkill", new[] { "-TERM", "-P", _process!.Id.ToString(), "-f", @"Elsatra\.dll" })!.WaitForExit();
        await _process.WaitForExitAsync();
    }

    public async Task DisposeAsync() => await StopAsync();

    private string LogPath => Path.Combine(RunDir, "host.log");

    private void Log(string? line)
    {
        // A null line marks the end of a stream.
        if (line == null) return;
        // Standard output and standard error events can arrive on different threads, so the lock
        // keeps their appends from interleaving.
        lock (this) File.AppendAllText(LogPath, line + "\n");
    }

    public const string Adele = "adele@contoso.example";
    public const string Pat = "pat@fabrikam.example";

    /// <summary>
    /// Makes the given test user the active account: switches to it when it is signed in already,
    /// else has the sign-in stand-in sign that user in next and adds the account.
    /// </summary>
    public async Task SignInAsAsync(string email = Adele)
    {
        // Any account already known is only switched to, and only when it is not active; a failed
        // switch fails the test through Assert.
        var accounts = (JArray)await GetJsonAsync("/api/auth/accounts");
        var known = accounts.FirstOrDefault(a => (string?)a["email"] == email);
        if (known != null)
        {
            if (!(bool)known["active"]!)
                Assert.Equal(200, (await SendJsonAsync(HttpMethod.Post, "/api/auth/switch", new { accountId = (string)known["id"]! })).Status);
            return;
        }
        // Tells the stub server which login to hand out on its next sign-in.
        await StubAsync(HttpMethod.Post, "/_stub/signin/next", new { login = email });
        // The first account goes through /api/auth/login; once any account exists, further ones go
        // through /api/auth/accounts/add.
        var (status, body) = await SendJsonAsync(HttpMethod.Post, accounts.Count == 0 ? "/api/auth/login" : "/api/auth/accounts/add");
        Assert.True(status == 200 && (string?)body["email"] == email, $"sign-in as {email}: {status} {body}");
    }

    /// <summary>A call straight to the stand-in server (its test controls under /_stub).</summary>
    public async Task<JToken> StubAsync(HttpMethod method, string path, object? body = null)
    {
        // A new client is made for each call, with a handler that accepts whatever certificate the
        // stub server presents over https.
        using var http = new HttpClient(new HttpClientHandler
        {
            ServerCertificateCustomValidationCallback = HttpClientHandler.DangerousAcceptAnyServerCertificateValidator,
        });
        var req = new HttpRequestMessage(method, StubUrl + path);
        if (body != null) req.Content = JsonContent.Create(body);
        var resp = await http.SendAsync(req);
        string text = await resp.Content.ReadAsStringAsync();
        Assert.True(resp.IsSuccessStatusCode, $"{method} {path} -> {(int)resp.StatusCode}: {text}");
        // An empty body comes back as JSON null, so callers always get a JToken.
        return text.Length == 0 ? JValue.CreateNull() : JToken.Parse(text);
    }

    /// <summary>
    /// ELSATRA_STUB_URL overrides the default of https on port 7443 of localhost.
    /// </summary>
    public static readonly string StubUrl = Environment.GetEnvironmentVariable("ELSATRA_STUB_URL") ?? "https://localhost:7443";

    /// <summary>
    /// Fails the test on any non-success status, and throws when the body is not JSON.
    /// </summary>
    public async Task<JToken> GetJsonAsync(string path)
    {
        var resp = await Http.GetAsync(path);
        string text = await resp.Content.ReadAsStringAsync();
        Assert.True(resp.IsSuccessStatusCode, $"GET {path} -> {(int)resp.StatusCode}: {text}");
        return JToken.Parse(text);
    }

    /// <summary>
    /// Unlike GetJsonAsync, this asserts nothing, so tests can check error statuses. A string body
    /// is sent verbatim as text content, which keeps property names exactly as written and allows
    /// malformed bodies. Any other object is serialised by JsonContent with its web defaults.
    /// </summary>
    public async Task<(int Status, JToken Body)> SendJsonAsync(HttpMethod method, string path, object? body = null)
    {
        var req = new HttpRequestMessage(method, path);
        if (body != null)
            req.Content = body is string s ? new StringContent(s) : JsonContent.Create(body);
        var resp = await Http.SendAsync(req);
        string text = await resp.Content.ReadAsStringAsync();
        // For example, an empty 204 body gives JSON null, and a plain-text error message comes
        // back as a string JValue.
        return ((int)resp.StatusCode, text.Length == 0 ? JValue.CreateNull() : ParseOrString(text));
    }

    private static JToken ParseOrString(string text)
    {
        try { return JToken.Parse(text); }
        catch (Newtonsoft.Json.JsonException) { return new JValue(text); }
    }

    /// <summary>
    /// Walks up from the test assembly's output folder to the first ancestor that holds start.sh.
    /// It throws when it reaches the file-system root without finding one.
    /// </summary>
    private static string FindRoot()
    {
        var dir = new DirectoryInfo(AppContext.BaseDirectory);
        while (dir != null && !File.Exists(Path.Combine(dir.FullName, "start.sh")))
            dir = dir.Parent;
        return dir?.FullName ?? throw new InvalidOperationException("start.sh not found above " + AppContext.BaseDirectory);
    }
}

/// <summary>Every test class shares the one running program (only one instance may run at a time).</summary>
[CollectionDefinition("Elsatra")]
public sealed class ElsatraCollection : ICollectionFixture<ElsatraHost>
{
}
