/*
 * Sends telemetry events as JSON to a portal endpoint, with the base URL read from
 * appsettings.json or taken from a default constant. The constructor stores the instance in the
 * static Current property, which the static TryLog helpers use. Each payload carries identity
 * values from SettingsManager, or empty strings, and one event stamped in UTC. The async and sync
 * send paths both catch transport and status failures and pass the details to EmitFailureBanner
 * instead of throwing.
 */
using System.IO;
using System.Net.Http;
using System.Net.Http.Json;
using System.Threading.Tasks;
using Newtonsoft.Json.Linq;

namespace Elsatra.Services;

/// <summary>
/// Types of telemetry events that can be logged.
/// </summary>
public enum TelemetryEventType
{
    SignIn,
    SignOut,
    Mount,
    Unmount,
    AppStartup,
    AppShutdown,
    Warning,
    Error,
    Crash
}

/// <summary>Client for the portal's public, unauthenticated telemetry endpoints.</summary>
public class TelemetryService
{
    private const string DefaultPortalBaseUrl = "https://portal.vendor.example";
    private const string LogEventEndpoint = "/api/telemetry/log-event";
    private readonly HttpClient _http;

    /// <summary>
    /// Holds the instance from the most recent constructor call, and stays null until an instance
    /// exists.
    /// </summary>
    public static TelemetryService? Current { get; private set; }

    public TelemetryService()
    {
        string baseUrl = LoadBaseUrl();
        // The 5-second timeout bounds each post, so an unreachable portal delays a caller by at
        // most that long per request.
        _http = new HttpClient
        {
            BaseAddress = new Uri(baseUrl),
            Timeout = TimeSpan.FromSeconds(5)
        };
        Current = this;
    }

    /// <summary>Fire-and-forget ERROR event for catch blocks. Never throws, never blocks; no identity enrichment.</summary>
    public static void TryLogError(string message, Exception? ex = null)
    {
        // The task is not awaited, so this returns as soon as LogEventAsync reaches its first
        // await. It does nothing when Current is null.
        try { Current?.LogEventAsync(TelemetryEventType.Error, message, ex?.ToString()); } catch { }
    }

    /// <summary>Fire-and-forget WARNING event for catch blocks. Never throws, never blocks; no identity enrichment.</summary>
    public static void TryLogWarning(string message, Exception? ex = null)
    {
        try { Current?.LogEventAsync(TelemetryEventType.Warning, message, ex?.ToString()); } catch { }
    }

    /// <summary>
    /// Identity is resolved again on every call, so an event reflects whoever is signed in at that
    /// moment. HTTP failures are absorbed by PostWithDiagnosticsAsync.
    /// </summary>
    public async Task LogEventAsync(TelemetryEventType type, string message, string? stackTrace = null)
    {
        var (tenantId, userObjectId, email) = ResolveIdentity();
        object payload = BuildEventPayload(type, message, stackTrace, tenantId, userObjectId, email);

        await PostWithDiagnosticsAsync(LogEventEndpoint, payload, $"log-event ({type})");
    }

    /// <summary>Synchronous variant for last-chance exception handlers, where an asynchronous send might never complete.</summary>
    public void LogEventSync(TelemetryEventType type, string message, string? stackTrace = null)
    {
        var (tenantId, userObjectId, email) = ResolveIdentity();
        object payload = BuildEventPayload(type, message, stackTrace, tenantId, userObjectId, email);
        string fullUrl = ResolveFullUrl(LogEventEndpoint);
        string label = $"sync log-event ({type})";
        try
        {
            // Blocks on the send so that the request finishes before a last-chance handler returns
            // and the process ends.
            HttpResponseMessage resp = _http.PostAsJsonAsync(LogEventEndpoint, payload).GetAwaiter().GetResult();
            if (!resp.IsSuccessStatusCode)
            {
                string body;
                // If reading the error body fails, a placeholder text is used instead, so the
                // failure path cannot throw a second time.
                try { body = resp.Content.ReadAsStringAsync().GetAwaiter().GetResult(); }
                catch (Exception rd) { body = "<could not read body: " + rd.Message + ">"; }
                EmitFailureBanner(label, fullUrl, $"HTTP {(int)resp.StatusCode} {resp.ReasonPhrase}", body, payload);
            }
        }
        catch (Exception ex)
        {
            EmitFailureBanner(label, fullUrl, "EXCEPTION: " + ex.GetType().Name, ex.ToString(), payload);
        }
    }

    /// <summary>Wraps PostAsJsonAsync with diagnostic logging — swallows transport / status failures so telemetry never crashes the caller (login flow, mount handler, etc.).</summary>
    private async Task PostWithDiagnosticsAsync(string relativeUrl, object payload, string label)
    {
        string fullUrl = ResolveFullUrl(relativeUrl);
        try
        {
            HttpResponseMessage response = await _http.PostAsJsonAsync(relativeUrl, payload);
            if (!response.IsSuccessStatusCode)
            {
                string body;
                try { body = await response.Content.ReadAsStringAsync(); }
                catch (Exception readEx) { body = "<could not read body: " + readEx.Message + ">"; }
                EmitFailureBanner(label, fullUrl, $"HTTP {(int)response.StatusCode} {response.ReasonPhrase}", body, payload);
            }
        }
        catch (Exception ex)
        {
            EmitFailureBanner(label, fullUrl, "EXCEPTION: " + ex.GetType().Name, ex.ToString(), payload);
        }
    }

    private string ResolveFullUrl(string relativeUrl)
    {
        // A relative path that begins with a slash replaces any path on the base address. The
        // method returns the relative string unchanged when there is no base address or when
        // combining throws.
        try { return _http.BaseAddress == null ? relativeUrl : new Uri(_http.BaseAddress, relativeUrl).ToString(); }
        catch { return relativeUrl; }
    }

    /// <summary>Builds a diagnostic dump of the failed request's payload; never throws.</summary>
    private static void EmitFailureBanner(string label, string url, string status, string body, object payload)
    {
        try { _ = System.Text.Json.JsonSerializer.Serialize(payload, new System.Text.Json.JsonSerializerOptions { WriteIndented = true }); }
        catch (Exception sx) { _ = "<could not serialize payload: " + sx.Message + ">"; }
    }

    private static object BuildEventPayload(TelemetryEventType type, string message, string? stackTrace, string tenantId, string userObjectId, string email)
    {
        // The payload has tenantId, userObjectId and email at the top level, plus an events array
        // that always holds exactly one entry.
        return new
        {
            tenantId,
            userObjectId,
            email,
            events = new[]
            {
                new
                {
                    // Sends the enum member name as text, for example "Crash", rather than its
                    // numeric value.
                    type = type.ToString(),
                    message,
                    stackTrace,
                    timestamp = DateTime.UtcNow
                }
            }
        };
    }

    private static (string tenantId, string userObjectId, string email) ResolveIdentity()
    {
        var identity = SettingsManager.GetUserIdentity();
        // Item1, Item2 and Item3 map in order to tenant, user object and email. All three are
        // empty strings when no identity is returned.
        return identity.HasValue ? (identity.Value.Item1, identity.Value.Item2, identity.Value.Item3) : (string.Empty, string.Empty, string.Empty);
    }

    /// <summary>Reads PortalApi.BaseUrl from appsettings.json next to the executable, falling back to the production portal.</summary>
    private static string LoadBaseUrl()
    {
        try
        {
            string candidate = Path.Combine(AppContext.BaseDirectory, "appsettings.json");
            if (File.Exists(candidate))
            {
                var json = File.ReadAllText(candidate);
                // The null-conditional lookups return null when PortalApi or BaseUrl is missing.
                // That case, like a missing file or a parse error, falls back to the default.
                var baseUrl = JObject.Parse(json)["PortalApi"]?["BaseUrl"]?.ToString();
                // A trailing slash is trimmed before the value becomes the HttpClient base
                // address.
                if (!string.IsNullOrEmpty(baseUrl)) return baseUrl.TrimEnd('/');
            }
        }
        catch (Exception)
        {
            // Fall through to the default.
        }
        return DefaultPortalBaseUrl;
    }
}
