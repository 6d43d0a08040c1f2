using System.Collections.Concurrent;
using System.Diagnostics;
using System.Linq;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Cors.Infrastructure;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Http.Features;
using Microsoft.AspNetCore.Routing;
using Microsoft.AspNetCore.StaticFiles;
using Microsoft.Extensions.FileProviders;
using Microsoft.Extensions.Logging.Debug;
using Newtonsoft.Json;
using Velopack;
using Velopack.Sources;
using NuGet.Versioning;
using System.Net.Http.Headers;
using Microsoft.Win32;
using Elsatra.Services;
using static Elsatra.Services.TelemetryService;

namespace Elsatra;

public static class Program
{
    // ── Registry constants (mirrors setup.iss) ────────────────────────────────
    private const string RunKeyPath = @"Software\Microsoft\Windows\CurrentVersion\Run";
    private const string RunKeyName = "Elsatra";

    public static async Task<int> Main(string[] args)
    {
        // ── Velopack detection ────────────────────────────────────────────────
        // Must be the very first call. Velopack enters detection mode and fires
        // the appropriate lifecycle callbacks (OnAfterInstall, OnBeforeUninstall…)
        // then exits before app code runs. For normal launches it returns immediately.
        //
        // Lifecycle callbacks replicate every step performed by the Inno Setup script:
        //   Install  → regsvr32 /s ElsatraShellExt.dll  → HKCU Run key → restart Explorer
        //   Update   → before: stop IPC server → regsvr32 /s /u → restart Explorer
        //              after:  regsvr32 /s → HKCU Run key → restart Explorer
        //   Uninstall→ regsvr32 /s /u → schedule Explorer restart and data-folder removal
        VelopackApp.Build()
            .OnAfterInstallFastCallback(_ =>
            {
                try { RunRegsvr32(register: true); }       catch { }
                try { WriteAutoStartKey(); }                catch { }
                try { RestartExplorer(); }                  catch { }
            })
            .OnAfterUpdateFastCallback(_ =>
            {
                try { RunRegsvr32(register: true); }       catch { }
                try { WriteAutoStartKey(); }                catch { }
                try { RestartExplorer(); }                  catch { }
            })
            .OnBeforeUpdateFastCallback(_ =>
            {
                try { IpcService.StopServer(); }           catch { }
                try { RunRegsvr32(register: false); }      catch { }
                try { RestartExplorer(); }                 catch { }
            })
            .OnBeforeUninstallFastCallback(_ =>
            {
                try { RunRegsvr32(register: false); }      catch { }
                // Launch a detached cleanup bat before exiting so it can remove the data
                // folder once all Elsatra processes have fully terminated.
                try
                {
                    var batPath = Path.Combine(Path.GetTempPath(), "elsatra_cleanup.bat");
                    var batContent =
                        "@echo off\r\n" +
                        "timeout /t 8 /nobreak > nul\r\n" +
                        "taskkill /f /im explorer.exe > nul\r\n" +
                        "start explorer.exe\r\n" +
                        "timeout /t 2 /nobreak > nul\r\n" +
                        "rmdir /s /q \"%LocalAppData%\\Elsatra\"\r\n" +
                        "timeout /t 2 /nobreak > nul\r\n" +
                        "rmdir /s /q \"%LocalAppData%\\Elsatra\"\r\n" +
                        "del \"%~f0\"\r\n";
                    File.WriteAllText(batPath, batContent);
                    Process.Start(new ProcessStartInfo
                    {
                        FileName = batPath,
                        UseShellExecute = true,
                        CreateNoWindow = true,
                        WindowStyle = ProcessWindowStyle.Hidden,
                        WorkingDirectory = Path.GetTempPath()
                    });
                }
                catch { }
                Environment.Exit(0);
            })
            .Run();

        AppDomain.CurrentDomain.UnhandledException += (_, eArgs) =>
        {
            if (eArgs.ExceptionObject is Exception ex)
            {
                try
                {
                    TelemetryService.Current?.LogEventSync(Elsatra.Services.TelemetryEventType.Crash, ex.Message, ex.ToString());
                }
                catch { }
            }
        };

        TaskScheduler.UnobservedTaskException += (_, eArgs) =>
        {
            try
            {
                TelemetryService.Current?.LogEventSync(Elsatra.Services.TelemetryEventType.Crash, eArgs.Exception.Message, eArgs.Exception.ToString());
            }
            catch { }
            eArgs.SetObserved();
        };

        // Single-instance guard: only one Elsatra process may be active.
        bool isPrimaryInstance;
        var instanceMutex = new Mutex(true, "ElsatraSingleInstanceApp", out isPrimaryInstance);

        if (!isPrimaryInstance)
        {
            // A primary instance is already running.
            // Forward this invocation's args (if any) to it via named-pipe IPC,
            // then exit cleanly so Velopack's launcher does not see an error.
            if (args.Length > 0)
            {
                if (args[0].Equals("--about", StringComparison.OrdinalIgnoreCase))
                    Process.Start(new ProcessStartInfo { FileName = "https://portal.example", UseShellExecute = true });
                else
                    IpcService.SendCommand(args);
            }

            instanceMutex.Dispose();
            return 0;
        }

        if (string.IsNullOrEmpty(Environment.GetEnvironmentVariable("ASPNETCORE_ENVIRONMENT")))
        {
            Environment.SetEnvironmentVariable("ASPNETCORE_ENVIRONMENT", "Development");
        }

        ResourceManager.EnsureDataDirectory();
        ResourceManager.MigrateLegacyDataFiles();

        var telemetry = new TelemetryService();

        // Start local named-pipe IPC server for cross-process routing
        IpcService.StartServer();

        // -- Builder --------------------------------------------------------
        var builderOptions = new
        WebApplicationOptions
        {
            Args = args,
            ContentRootPath = AppContext.BaseDirectory
        };

        var builder = WebApplication.CreateBuilder(builderOptions);

        var authManager = new AuthManager(
            builder.Configuration["Auth:ClientId"],
            builder.Configuration["Auth:Authority"]);

        // Pre-load cached account synchronously before any Graph tool calls arrive.
        // MSAL's AcquireTokenSilent works without this, but awaiting here guarantees the
        // local index sync thread does NOT race with the UI's first token acquisition.
        try { await authManager.HasCachedAccountAsync(); } catch (Exception) { }

        builder.Logging.ClearProviders();
        builder.Logging.AddDebug();
#if RELEASE
        builder.Logging.SetMinimumLevel(LogLevel.Warning);
#else
        builder.Logging.SetMinimumLevel(LogLevel.Information);
#endif

        if (string.IsNullOrEmpty(Environment.GetEnvironmentVariable("ASPNETCORE_URLS")))
        {
            var kestrelUrl = builder.Configuration["Kestrel:Url"] ?? "http://localhost:5050";
            builder.WebHost.UseUrls(kestrelUrl);
        }

        // Register services for API endpoints
        builder.Services.AddSingleton(authManager);
        builder.Services.AddSingleton(telemetry);
        builder.Services.AddSingleton<ISearchProvider, GraphSearchProvider>();
        builder.Services.AddSingleton<ISearchProvider, LocalWindowsSearchProvider>();

        // Build optional CORS origins from config ------------------------------
        var extraOrigins = builder.Configuration.GetSection("Cors:Origins").Get<string[]>() ?? [];
        var corsOrigins = new[] { "https://app.elsatra.local", "http://localhost:5050", "http://localhost:5173" }
            .Concat(extraOrigins)
            .Distinct(StringComparer.OrdinalIgnoreCase)
            .ToArray();

        builder.Services.AddCors(o => o.AddPolicy("ElsatraFrontend", p =>
            p.WithOrigins(corsOrigins).AllowAnyHeader().AllowAnyMethod()));

        var app = builder.Build();

        // Private Network Access preflight support. -----------------------------
        // When the page is served from a secure context (https://app.elsatra.local)
        // and talks to loopback, Chrome/Edge always issue a CORS preflight that
        // includes "Access-Control-Request-Private-Network: true". The standard
        // CORS middleware responds 204 OK but no longer reliably decorates the
        // preflight with the PNA header on all browser versions — strict
        // enforcement then strips the visible response entirely and so the page
        // sees status 0 / "Failed to fetch". Emit the missing header ourselves so
        // preflights succeed and subsequent requests fall back to the
        // browser-auto-detection path.
        app.Use(async (ctx, next) =>
        {
            if (ctx.Request.Method == "OPTIONS"
                && ctx.Request.Headers.ContainsKey("Access-Control-Request-Private-Network"))
            {
                var origin = ctx.Request.Headers["Origin"].ToString();
                if (corsOrigins.Contains(origin, StringComparer.OrdinalIgnoreCase))
                    ctx.Response.Headers["Access-Control-Allow-Private-Network"] = "true";
            }
            await next();
        });

        // Serve frontend from wwwroot ------------------------------------------
        var wwwrootPath = Path.Combine(AppContext.BaseDirectory, "wwwroot");
        IFileProvider? wwwrootProvider = Directory.Exists(wwwrootPath) ? new PhysicalFileProvider(wwwrootPath) : null;
        if (wwwrootProvider is not null)
            app.UseStaticFiles(new StaticFileOptions { FileProvider = wwwrootProvider });

        app.UseCors("ElsatraFrontend");

        // ---- API endpoints (extracted to LocalApiService) -------------------
        LocalApiService.RegisterEndpoints(app, authManager);

        // SPA fallback
        if (wwwrootProvider is not null && File.Exists(Path.Combine(wwwrootPath, "index.html")))
            app.MapFallbackToFile("index.html", new StaticFileOptions { FileProvider = wwwrootProvider });

        // Background: check for, download and apply updates
        _ = new UpdateService().StartSilentUpdateLoopAsync(CancellationToken.None);

        try
        {
            await app.RunAsync();
        }
        finally
        {
            try { IpcService.StopServer(); }              catch { }
            try { instanceMutex.ReleaseMutex(); } catch { }
            instanceMutex.Dispose();
            try { telemetry.LogEventSync(TelemetryEventType.AppShutdown, "Application shutting down."); } catch { }
        }
        return 0;
    }

    // ── Installer action helpers ─────────────────────────────────────────────

    /// <summary>
    /// Calls regsvr32.exe to (un)register the ElsatraShellExt COM Explorer extension.
    /// regsvr32 itself writes/removes HKCU\Software\Classes\… and calls
    /// DllRegisterServer / DllUnregisterServer, so we don't need to duplicate those
    /// registry writes. No elevation required because our COM CLSID is in HKCU.
    /// </summary>
    private static void RunRegsvr32(bool register)
    {
        var dllPath = Path.Combine(AppContext.BaseDirectory, "ElsatraShellExt.dll");
        if (!File.Exists(dllPath)) return; // not installed in this deployment yet

        var args = register
            ? $"/s \"{dllPath}\""
            : $"/s /u \"{dllPath}\"";

        using var proc = Process.Start(new ProcessStartInfo
        {
            FileName               = "regsvr32.exe",
            Arguments              = args,
            UseShellExecute        = false,
            CreateNoWindow         = true,
        });
        proc?.WaitForExit(15_000);
    }

    /// <summary>
    /// Terminates explorer.exe and relaunches it so the Shell picks up
    /// the updated COM extension registration / unregistration.
    /// </summary>
    private static void RestartExplorer()
    {
        try
        {
            using var proc = Process.Start(new ProcessStartInfo
            {
                FileName        = "taskkill.exe",
                Arguments       = "/f /im explorer.exe",
                UseShellExecute = false,
                CreateNoWindow  = true,
            });
            proc?.WaitForExit(5_000);

            Thread.Sleep(1_000);

            Process.Start(new ProcessStartInfo
            {
                FileName        = "explorer.exe",
                UseShellExecute = false,
                CreateNoWindow  = true,
            });
        }
        catch { /* best-effort */ }
    }

    /// <summary>
    /// Writes the HKCU Run key so Elsatra auto-starts on next login.
    /// </summary>
    private static void WriteAutoStartKey()
    {
        try
        {
            var exePath = Path.Combine(AppContext.BaseDirectory, "Elsatra.exe");
            using var key = Registry.CurrentUser.CreateSubKey(RunKeyPath, writable: true);
            key?.SetValue(RunKeyName, $"\"{exePath}\"");
        }
        catch { /* non-critical */ }
    }
}

public class UpdateService
{
    private const string UpdateFeedUrl = "https://updates.example/installers-staging";
    public async Task StartSilentUpdateLoopAsync(CancellationToken token)
    {
        while (!token.IsCancellationRequested)
        {
            try
            {
                var mgr = new UpdateManager(UpdateFeedUrl);
                if (mgr.IsInstalled)
                {
                    var newVersion = await mgr.CheckForUpdatesAsync();
                    if (newVersion != null)
                    {
                        await mgr.DownloadUpdatesAsync(newVersion);
                        mgr.ApplyUpdatesAndRestart(newVersion);
                    }
                }
            }
            catch { /* swallow update errors silently */ }

            await Task.Delay(TimeSpan.FromHours(4), token);
        }
    }
}
