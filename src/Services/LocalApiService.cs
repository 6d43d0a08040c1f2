/*
 * Exposes the app's local HTTP API by mapping minimal-API routes onto AuthManager, GraphService
 * and the recycle-bin, permission, license and search services. RegisterEndpoints creates these
 * services once, and every request shares them. Each handler reads its input from the query
 * string, the route or a JSON body, checks the required fields and calls one service. It then
 * turns exceptions into JSON responses with a shared scheme: ArgumentException and bad JSON give
 * 400, Graph failures pass through GraphClientStatus, and sign-in faults become a 401 envelope.
 * The admin-consent redirect and its callback share one-time state tokens held in a static
 * dictionary. The cross-account copy route streams newline-delimited JSON progress events through
 * a channel that a separate writer task drains.
 */
using Elsatra.Models;          // NodeDto / TrailNodeDto / SearchResultDto / RecycleBinItemDto / FileVersionDto / PasteResult / PasteStatus / MetadataFieldDto / ContainerPermissions
using Microsoft.AspNetCore.Builder;   // WebApplication / Map* endpoint routing
using Microsoft.AspNetCore.Http;      // HttpRequest / HttpContext / Results / IResult
using Microsoft.AspNetCore.Http.Features;  // IHttpMaxRequestBodySizeFeature
using Microsoft.Extensions.DependencyInjection; // GetServices / GetRequiredService
using Microsoft.Extensions.Logging;   // ILogger / ILoggerFactory
using Microsoft.Identity.Client;      // MsalException / MsalClientException
using Newtonsoft.Json;        // JsonException
using Newtonsoft.Json.Linq;   // JObject / JArray
using System.Collections.Concurrent; // ConcurrentDictionary (admin-consent state tokens)
using System.Linq;            // Select / SelectMany / OrderByDescending (search aggregation)
using System.Net;             // WebUtility / HttpStatusCode
using System.IO;              // File.Exists / Directory.Exists / FileStream / Path
using System.Net.Http;        // HttpRequestException / HttpResponseMessage
using System.Threading.Channels; // Channel<T> (NDJSON /api/nodes/cross-copy progress)
using System.Threading.Tasks; // Task.WhenAll (parallel search aggregation)

namespace Elsatra.Services;

/// <summary>
/// Maps all local HTTP proxy endpoints to both AuthManager and GraphService.
/// </summary>
public static class LocalApiService
{
    // Where an organization admin is redirected to grant Elsatra tenant-wide access.
    // The callback lives on this local proxy (served from localhost) and shows a friendly
    // "all set" (or "needs admin again") page.
    private const string AdminConsentCallbackPath = "/api/auth/admin-consent/callback";

    // Pending admin-consent requests keyed by a one-time `state` token. A token is created when
    // the admin starts consent and removed when the Entra callback comes back, so it can't be
    // replayed or forged to show a fake "Organization approved" page.
    private static readonly ConcurrentDictionary<string, DateTime> AdminConsentStates = new();

    // The page the admin-consent callback shows: a success card, or the Entra error and what to try next.
    private static string AdminConsentResultHtml(bool ok, string tenant, string error, string errorDesc)
    {
        // HTML-encodes each value taken from the callback query string, with null treated as
        // empty. Tenant, error and description text therefore appear as literal text and cannot
        // add markup to the page.
        static string Enc(string s) => WebUtility.HtmlEncode(s ?? string.Empty);

        // Colour, title and badge all switch on the single ok flag. The callback passes true only
        // when admin_consent said True and the state token matched a pending one.
        string color = ok ? "#107C10" : "#C4314B";
        string title = ok ? "Your organization is connected" : "Consent was not completed";
        string badge = ok ? "&#10003;" : "&#33;";
        // The tenant clause is left out when tenant is blank, and the error paragraph is left out
        // when error is blank. errorDesc is therefore shown only next to a non-blank error code.
        string body = ok
            ? "<p>Elsatra has been approved for your organization"
              + (string.IsNullOrWhiteSpace(tenant) ? "" : " (tenant <code>" + Enc(tenant) + "</code>)")
              + ". Everyone in your tenant can now sign in to Elsatra without an individual approval prompt.</p><p>You can close this tab and return to Elsatra.</p>"
            : "<p>The administrator consent did not complete, so users may still be blocked with &ldquo;Need admin approval&rdquo;.</p>"
              + (string.IsNullOrWhiteSpace(error) ? "" : $"<p><strong>Error:</strong> <code>{Enc(error)}</code><br/>{Enc(errorDesc)}</p>")
              + "<p>Make sure you signed in with a Global Administrator account and try the link again.</p>";

        // The interpolated lines double their braces so the CSS blocks survive interpolation; the
        // plain concatenated lines use single braces because they are not interpolated. Only
        // color, badge, title and body vary; title and badge are fixed literals, and body carries
        // the already-encoded values.
        return "<!doctype html><html lang=\"en\"><head><meta charset=\"utf-8\">\r\n"
            + "<meta name=\"viewport\" content=\"width=device-width, initial-scale=1\">\r\n"
            + "<title>Elsatra — Organization Consent</title>\r\n"
            + "<style>\r\n"
            + "  body { margin:0; font-family:'Segoe UI',system-ui,sans-serif; background:#f3f2f1; color:#201f1e;\r\n"
            + "         display:flex; min-height:100vh; align-items:center; justify-content:center; }\r\n"
            + "  .card { background:#fff; max-width:520px; padding:40px; border-radius:14px;\r\n"
            + "           box-shadow:0 10px 40px rgba(0,0,0,.12); text-align:center; }\r\n"
            + $"  .badge {{ width:64px; height:64px; border-radius:50%; background:{color}; color:#fff;\r\n"
            + "            font-size:34px; line-height:64px; margin:0 auto 18px; }\r\n"
            + $"  h1 {{ font-size:22px; margin:0 0 12px; color:{color}; }}\r\n"
            + "  p { font-size:15px; line-height:1.55; margin:10px 0; color:#3b3a39; }\r\n"
            + "  code { background:#f3f2f1; padding:1px 6px; border-radius:5px; font-size:13px; }\r\n"
            + "</style></head>\r\n"
            + $"<body><div class=\"card\"><div class=\"badge\">{badge}</div><h1>{title}</h1>{body}</div></body></html>";
    }

    /// <summary>
    /// Builds the shared services once and registers every route. The lambdas capture these
    /// instances, so they live as long as the app and are used by concurrent requests. Call this
    /// once at startup, before the app starts serving, because routes cannot be mapped twice.
    /// </summary>
    public static void RegisterEndpoints(WebApplication app, AuthManager authManager)
    {
        // Every service below takes the same AuthManager, so an account switch made through the
        // auth routes changes whose data all later calls see.
        var graphService = new GraphService(authManager);
        var recycleBin = new SharePointRecycleBinService(authManager);
        var containerPerms = new ContainerPermissionService(authManager);
        // The license service also receives the app configuration alongside the shared
        // AuthManager.
        var licenseService = new LicenseService(authManager, app.Configuration);
        // All registered ISearchProvider implementations are resolved here and queried together by
        // /api/search. The named logger groups their failure warnings under one category.
        IEnumerable<ISearchProvider> searchProviders = app.Services.GetServices<ISearchProvider>();
        Microsoft.Extensions.Logging.ILogger searchLogger = app.Services.GetRequiredService<ILoggerFactory>().CreateLogger("Elsatra.Search");

        // AI and speech routes are registered by their own classes, which reuse the instances
        // built above instead of creating new ones.
        AiEndpoints.Register(app, authManager, graphService, recycleBin, searchProviders, licenseService);
        SpeechEndpoints.Register(app);

        // ---- Auth ----
        app.MapGet("/api/auth/status", () =>
            Results.Ok(new { signedIn = authManager.IsSignedIn, email = authManager.UserEmail }));

        // Interactive sign-in whose response reports the resulting state. A user closing the
        // prompt returns 200 with cancelled=true rather than an error. The cancellation catch must
        // come before the general MsalException catch, which would otherwise take it and return
        // 401.
        app.MapPost("/api/auth/login", async () =>
        {
            try
            {
                await authManager.SignInAsync(true);
                return Results.Ok(new { signedIn = authManager.IsSignedIn, email = authManager.UserEmail });
            }
            catch (MsalClientException ex) when (ex.ErrorCode == "authentication_canceled")
            {
                return Results.Ok(new { cancelled = true });
            }
            catch (MsalException ex)
            {
                // Any other MSAL failure maps to 401 with its message; non-MSAL faults fall
                // through to 500.
                return Results.Json(new { error = ex.Message }, statusCode: 401);
            }
            catch (Exception ex)
            {
                return Results.Json(new { error = ex.Message }, statusCode: 500);
            }
        });

        // Reads IsSignedIn and UserEmail after sign-out completes, so the response reflects
        // whatever state AuthManager is left in rather than assuming a signed-out result.
        app.MapPost("/api/auth/logout", async () =>
        {
            try
            {
                await authManager.SignOutActiveAsync();
                return Results.Ok(new { signedIn = authManager.IsSignedIn, email = authManager.UserEmail });
            }
            catch (Exception ex)
            {
                return Results.Json(new { error = ex.Message }, statusCode: 500);
            }
        });

        // Returns the account list exactly as ListAccountsAsync produces it, serialized as JSON.
        app.MapGet("/api/auth/accounts", async () => Results.Ok(await authManager.ListAccountsAsync()));

        // After adding an account, returns status and the full account list together, so the
        // client can refresh its account picker in one round trip. Every value is read after
        // AddAccountAsync has finished, so the new account is included.
        app.MapPost("/api/auth/accounts/add", async () =>
        {
            try
            {
                await authManager.AddAccountAsync();
                bool signedIn = authManager.IsSignedIn;
                string email = authManager.UserEmail;
                List<AccountInfo> accounts = await authManager.ListAccountsAsync();
                return Results.Ok(new { signedIn, email, accounts });
            }
            catch (MsalClientException ex) when (ex.ErrorCode == "authentication_canceled")
            {
                return Results.Ok(new { cancelled = true });
            }
            catch (MsalException ex)
            {
                return Results.Json(new { error = ex.Message }, statusCode: 401);
            }
            catch (Exception ex)
            {
                return Results.Json(new { error = ex.Message }, statusCode: 500);
            }
        });

        // AccountId is bound from the JSON body, and null is passed on as an empty string. A false
        // result from SwitchAccountAsync becomes 404. Cancellation returns 200 with
        // cancelled=true, and every other failure, MSAL ones included, becomes 500.
        app.MapPost("/api/auth/switch", async (SwitchAccountRequest req) =>
        {
            try
            {
                if (!await authManager.SwitchAccountAsync(req.AccountId ?? string.Empty))
                    return Results.Json(new { error = "Unknown or unavailable account — please add it again." }, statusCode: 404);
                bool signedIn = authManager.IsSignedIn;
                string email = authManager.UserEmail;
                List<AccountInfo> accounts = await authManager.ListAccountsAsync();
                return Results.Ok(new { signedIn, email, accounts });
            }
            catch (MsalClientException ex) when (ex.ErrorCode == "authentication_canceled")
            {
                return Results.Ok(new { cancelled = true });
            }
            catch (Exception ex)
            {
                return Results.Json(new { error = ex.Message }, statusCode: 500);
            }
        });

        app.MapGet("/api/license/status", async () =>
        {
            // Projects the license status into a camelCase anonymous object; each field is passed
            // through unchanged.
            LicenseStatus status = await licenseService.GetStatusAsync();
            return Results.Ok(new
            {
                licensed = status.Licensed,
                seatStatus = status.SeatStatus,
                tier = status.Tier,
                features = status.Features,
                expiresUtc = status.ExpiresUtc,
                grace = status.Grace,
                tenantId = status.TenantId,
                userOid = status.UserOid,
            });
        });

        // ---- Organization-wide admin consent ----
        app.MapGet("/api/auth/admin-consent", (HttpRequest req) =>
        {
            // The tenant query value defaults to "organizations" when it is missing or blank;
            // otherwise it is trimmed and URL-escaped into the authority path.
            string tenantParam = req.Query["tenant"].ToString();
            string tenant = string.IsNullOrWhiteSpace(tenantParam) ? "organizations" : tenantParam.Trim();
            // The redirect URI is built from the incoming request's scheme and host, so the
            // callback returns to the same host and port this proxy was reached on. The URI must
            // match one registered for the client ID.
            string redirectUri = $"{req.Scheme}://{req.Host}{AdminConsentCallbackPath}";
            // The "N" format gives 32 hex digits with no hyphens, so the token needs no escaping
            // in the query. It is stored with its creation time before the redirect, and the
            // callback must present it back.
            string state = Guid.NewGuid().ToString("N");
            AdminConsentStates[state] = DateTime.UtcNow;
            return Results.Redirect(
                $"https://login.microsoftonline.com/{Uri.EscapeDataString(tenant)}/adminconsent"
                + $"?client_id={Uri.EscapeDataString(authManager.ClientId)}&redirect_uri={Uri.EscapeDataString(redirectUri)}&state={state}");
        });

        app.MapGet(AdminConsentCallbackPath, (HttpRequest req) =>
        {
            // admin_consent is compared to "True" ignoring case. A missing or different value
            // counts as not consented.
            bool consented = string.Equals(req.Query["admin_consent"].ToString(), "True", StringComparison.OrdinalIgnoreCase);
            string state = req.Query["state"].ToString();
            // TryRemove both checks and consumes the token in one step. A repeated callback with
            // the same state, or an empty or unknown state, shows the failure page even when
            // admin_consent says True.
            bool stateValid = !string.IsNullOrEmpty(state) && AdminConsentStates.TryRemove(state, out _);
            // These values are taken raw from the query string and encoded only when the page is
            // built.
            string tenant = req.Query["tenant"].ToString();
            string error = req.Query["error"].ToString();
            string errorDesc = req.Query["error_description"].ToString();
            return Results.Content(AdminConsentResultHtml(consented && stateValid, tenant, error, errorDesc), "text/html; charset=utf-8");
        });

        // ---- Favorites ----
        app.MapGet("/api/favorites", () =>
            Results.Content(FavoritesManager.ReadJson(authManager.AccountKey), "application/json"));

        // The body is read as a raw string and handed to FavoritesManager.WriteJson under the
        // active account key. A false result gives 400, and the message names a non-array body or
        // no sign-in as the causes.
        app.MapPut("/api/favorites", async (HttpRequest req) =>
        {
            using var reader = new StreamReader(req.Body);
            string json = await reader.ReadToEndAsync();
            return FavoritesManager.WriteJson(authManager.AccountKey, json)
                ? Results.Ok()
                : Results.Json(new { error = "Body must be a JSON array, and you must be signed in." }, statusCode: 400);
        });

        // ---- Search ----
        app.MapGet("/api/search", async (string? q) =>
        {
            // The query is trimmed first, so whitespace-only input returns an empty array without
            // calling any provider.
            string query = (q ?? string.Empty).Trim();
            if (query.Length == 0)
                return Results.Ok(Array.Empty<SearchResultDto>());
            // The signed-in email is the userId every provider receives.
            string userId = authManager.UserEmail;
            // All providers run concurrently. RunSearchProviderSafelyAsync never throws, so
            // Task.WhenAll always yields one array per provider, and a failed provider contributes
            // an empty one.
            var perProvider = await Task.WhenAll(searchProviders.Select(p => RunSearchProviderSafelyAsync(p, query, userId, searchLogger)));
            // Merged hits put file-name matches first, because a descending sort on a bool orders
            // true before false; within each group the newest come first. A null LastModified
            // sorts as MinValue, so undated hits go last in their group. For the query "budget",
            // Budget.xlsx edited last month comes before notes.docx edited today.
            return Results.Ok(perProvider
                .SelectMany(set => set)
                .OrderByDescending(r => r.FileName.Contains(query, StringComparison.OrdinalIgnoreCase))
                .ThenByDescending(r => r.LastModified ?? DateTimeOffset.MinValue)
                .ToList());
        });

        // ---- Open locally ----
        app.MapPost("/api/open", async (HttpRequest req) =>
        {
            // The target path is accepted under either the filePath or the FilePath property name.
            string? filePath;
            try
            {
                using var reader = new StreamReader(req.Body);
                // Parse errors raise a JsonException subtype, which the catch below turns into 400
                // before any path checks run.
                var body = JObject.Parse(await reader.ReadToEndAsync());
                filePath = (body["filePath"] ?? body["FilePath"])?.ToString();
            }
            catch (JsonException)
            {
                return Results.Json(new { error = "Malformed JSON body." }, statusCode: 400);
            }

            if (string.IsNullOrWhiteSpace(filePath))
                return Results.Json(new { error = "filePath is required." }, statusCode: 400);

            // Office protocol schemes and http/https bypass the existence check and go straight to
            // the launcher. Any other string must name an existing file or directory, or the route
            // returns 404.
            bool isUri = filePath.StartsWith("ms-word:", StringComparison.OrdinalIgnoreCase)
                || filePath.StartsWith("ms-excel:", StringComparison.OrdinalIgnoreCase)
                || filePath.StartsWith("ms-powerpoint:", StringComparison.OrdinalIgnoreCase)
                || filePath.StartsWith("http:", StringComparison.OrdinalIgnoreCase)
                || filePath.StartsWith("https:", StringComparison.OrdinalIgnoreCase);
            if (!isUri && !File.Exists(filePath) && !Directory.Exists(filePath))
                return Results.Json(new { error = "File not found or unsupported target." }, statusCode: 404);

            try
            {
                // Any failure from ForegroundLaunch is returned as 500 with its message.
                ForegroundLaunch.Launch(filePath);
                return Results.Ok();
            }
            catch (Exception ex)
            {
                return Results.Json(new { error = ex.Message }, statusCode: 500);
            }
        });

        // ---- Recycle bin ----
        app.MapGet("/api/recyclebin/{sourceId}", async (string sourceId) =>
        {
            try
            {
                // The catch order matters: the sign-in filter matches an HttpRequestException
                // carrying 401 before the Forbidden filter is tried, and only the remaining faults
                // reach the 500 catch-all.
                return Results.Ok(await recycleBin.GetRecycleBinAsync(sourceId));
            }
            catch (Exception ex) when (IsSignInRequired(ex))
            {
                return SignInRequiredResult(ex);
            }
            catch (HttpRequestException ex) when (ex.StatusCode == HttpStatusCode.Forbidden)
            {
                return Results.Json(new { error = "Access denied reading the recycle bin (the signed-in user may lack rights here)." }, statusCode: 403);
            }
            catch (Exception ex)
            {
                return Results.Json(new { error = ex.Message }, statusCode: 500);
            }
        });

        app.MapPost("/api/recyclebin/{sourceId}/{itemId}/restore", async (string sourceId, string itemId) =>
        {
            try
            {
                // Restore returns 204 on success and uses the same exception ladder as the listing
                // route, with its own 403 wording.
                await recycleBin.RestoreAsync(sourceId, itemId);
                return Results.NoContent();
            }
            catch (Exception ex) when (IsSignInRequired(ex))
            {
                return SignInRequiredResult(ex);
            }
            catch (HttpRequestException ex) when (ex.StatusCode == HttpStatusCode.Forbidden)
            {
                return Results.Json(new { error = "Restore denied (the signed-in user may lack write rights here)." }, statusCode: 403);
            }
            catch (Exception ex)
            {
                return Results.Json(new { error = ex.Message }, statusCode: 500);
            }
        });

        // ---- Nodes ----
        app.MapGet("/api/nodes/trail", async (string? nodeId) =>
        {
            // nodeId comes from the query string, and a blank value is rejected before any Graph
            // call.
            if (string.IsNullOrWhiteSpace(nodeId))
                return Results.Json(new { error = "nodeId is required." }, statusCode: 400);
            // The catch order matters here and in the routes below. ArgumentException is matched
            // first as a caller error, and the sign-in filter must come before the catch-all,
            // which would otherwise return a 500 instead of the 401 envelope.
            try
            {
                return Results.Ok(await graphService.BuildFolderTrailAsync(nodeId));
            }
            catch (ArgumentException ex)
            {
                return Results.Json(new { error = ex.Message }, statusCode: 400);
            }
            catch (Exception ex) when (IsSignInRequired(ex))
            {
                return SignInRequiredResult(ex);
            }
            catch (Exception ex)
            {
                return Results.Json(new { error = ex.Message }, statusCode: 500);
            }
        });

        app.MapGet("/api/nodes/root", async () =>
        {
            try
            {
                // Root nodes need no input, so only sign-in and general failures are mapped.
                return Results.Ok(await graphService.GetRootNodesForApiAsync());
            }
            catch (Exception ex) when (IsSignInRequired(ex))
            {
                return SignInRequiredResult(ex);
            }
            catch (Exception ex)
            {
                return Results.Json(new { error = ex.Message }, statusCode: 500);
            }
        });

        app.MapGet("/api/nodes/children/{id}", async (string id) =>
        {
            try
            {
                // An invalid id that the service rejects with ArgumentException becomes 400.
                return Results.Ok(await graphService.GetChildrenForApiAsync(id));
            }
            catch (ArgumentException ex)
            {
                return Results.Json(new { error = ex.Message }, statusCode: 400);
            }
            catch (Exception ex) when (IsSignInRequired(ex))
            {
                return SignInRequiredResult(ex);
            }
            catch (Exception ex)
            {
                return Results.Json(new { error = ex.Message }, statusCode: 500);
            }
        });

        app.MapGet("/api/nodes/permissions/{id}", async (string id) =>
        {
            try
            {
                // Any failure other than a sign-in fault returns 200 with
                // ContainerPermissions.Permissive. A failed lookup therefore never blocks the UI,
                // and only a missing sign-in surfaces as an error.
                return Results.Ok(await containerPerms.GetAsync(id));
            }
            catch (Exception ex) when (IsSignInRequired(ex))
            {
                return SignInRequiredResult(ex);
            }
            catch (Exception)
            {
                return Results.Ok(ContainerPermissions.Permissive);
            }
        });

        app.MapGet("/api/nodes/content", async (string id) =>
        {
            // The upstream response is declared outside the try so the streaming callback can use
            // it after all exception mapping is done.
            HttpResponseMessage upstream;
            try
            {
                upstream = await graphService.OpenContentResponseForApiAsync(id);
            }
            catch (ArgumentException ex)
            {
                return Results.Json(new { error = ex.Message }, statusCode: 400);
            }
            catch (GraphApiException ex)
            {
                // Graph statuses are relayed through GraphClientStatus: 404 stays 404, and 409
                // becomes 400.
                return Results.Json(new { error = ex.Message }, statusCode: GraphClientStatus(ex.StatusCode));
            }
            catch (Exception ex) when (IsSignInRequired(ex))
            {
                return SignInRequiredResult(ex);
            }
            catch (Exception ex)
            {
                return Results.Json(new { error = ex.Message }, statusCode: 500);
            }

            // The upstream content type is copied, falling back to application/octet-stream when
            // the upstream sends none.
            string contentType = upstream.Content.Headers.ContentType?.ToString() ?? "application/octet-stream";
            // The copy runs inside the stream callback, after the response headers have been
            // committed, so a failure there cannot change the status code. The finally block
            // disposes the upstream response whether the copy finishes or throws.
            return Results.Stream(async output =>
            {
                try
                {
                    await using var src = await upstream.Content.ReadAsStreamAsync();
                    await src.CopyToAsync(output);
                }
                finally
                {
                    upstream.Dispose();
                }
            }, contentType);
        });

        app.MapGet("/api/nodes/preview", async (string id) =>
        {
            try
            {
                // Wraps the preview URL in a {url} object so the client always gets JSON.
                return Results.Ok(new { url = await graphService.GetPreviewUrlAsync(id) });
            }
            catch (ArgumentException ex)
            {
                return Results.Json(new { error = ex.Message }, statusCode: 400);
            }
            catch (GraphApiException ex)
            {
                return Results.Json(new { error = ex.Message }, statusCode: GraphClientStatus(ex.StatusCode));
            }
            catch (Exception ex) when (IsSignInRequired(ex))
            {
                return SignInRequiredResult(ex);
            }
            catch (Exception ex)
            {
                return Results.Json(new { error = ex.Message }, statusCode: 500);
            }
        });

        app.MapPost("/api/nodes/upload", async (HttpRequest req) =>
        {
            // Removes the server's request body size limit for this request only, so large uploads
            // are not rejected. This is skipped when the feature is absent or read-only, which it
            // becomes once the body has started being read.
            var sizeFeature = req.HttpContext.Features.Get<IHttpMaxRequestBodySizeFeature>();
            if (sizeFeature != null && !sizeFeature.IsReadOnly)
                sizeFeature.MaxRequestBodySize = null;
            try
            {
                // targetId and name come from the query string because the request body is the raw
                // file content.
                string targetId = req.Query["targetId"].ToString();
                string name = req.Query["name"].ToString();
                if (string.IsNullOrWhiteSpace(targetId))
                    return Results.Json(new { error = "targetId is required." }, statusCode: 400);
                if (string.IsNullOrWhiteSpace(name))
                    return Results.Json(new { error = "name is required." }, statusCode: 400);
                // The request stream is passed through unbuffered with its declared length and
                // content type. ContentLength may be null when the client sends no length.
                await graphService.UploadFileForApiAsync(targetId, name, req.Body, req.ContentLength, req.ContentType);
                return Results.Ok();
            }
            catch (ArgumentException ex)
            {
                return Results.Json(new { error = ex.Message }, statusCode: 400);
            }
            catch (GraphApiException ex)
            {
                return Results.Json(new { error = ex.Message }, statusCode: GraphClientStatus(ex.StatusCode));
            }
            catch (Exception ex) when (IsSignInRequired(ex))
            {
                return SignInRequiredResult(ex);
            }
            catch (Exception ex)
            {
                return Results.Json(new { error = ex.Message }, statusCode: 500);
            }
        });

        // ---- OS clipboard ----
        app.MapGet("/api/nodes/clipboard", () =>
        {
            try
            {
                // Each clipboard path gets a display name taken after trailing slashes are
                // trimmed, so a folder path such as C:\Docs\ yields "Docs" instead of an empty
                // name. isFolder is a live Directory.Exists check made at read time.
                var files = OsClipboard.ReadFileDropList()
                    .Select(p => new { path = p, name = Path.GetFileName(p.TrimEnd('\\', '/')), isFolder = Directory.Exists(p) })
                    .ToArray();
                return Results.Json(new { files });
            }
            catch (Exception)
            {
                // Any clipboard read failure returns 200 with an empty list, so the UI simply
                // shows nothing to paste.
                return Results.Json(new { files = Array.Empty<object>() });
            }
        });

        app.MapPost("/api/nodes/upload-local", async (HttpRequest req) =>
        {
            // As in the streamed upload, the body size limit is lifted for this request when the
            // server allows it.
            var sizeFeature = req.HttpContext.Features.Get<IHttpMaxRequestBodySizeFeature>();
            if (sizeFeature != null && !sizeFeature.IsReadOnly)
                sizeFeature.MaxRequestBodySize = null;

            string targetId = req.Query["targetId"].ToString();
            if (string.IsNullOrWhiteSpace(targetId))
                return Results.Json(new { error = "targetId is required." }, statusCode: 400);

            // Only paths that still exist as files are kept, so folders and vanished entries drop
            // out. An empty result returns zero counts rather than an error.
            List<string> paths = OsClipboard.ReadFileDropList().Where(File.Exists).ToList();
            if (paths.Count == 0)
                return Results.Json(new { uploaded = 0, failed = 0, firstError = (string?)null });

            // Files are uploaded one after another. Per-file failures are counted and only the
            // first message is kept. A sign-in fault returns 401 at once and stops the loop, and
            // files already uploaded stay in place.
            int uploaded = 0;
            int failed = 0;
            string? firstError = null;
            foreach (string path in paths)
            {
                try
                {
                    // FileShare.Read lets other processes keep reading the file during the upload.
                    // The length comes from the opened stream, and the content type is always
                    // application/octet-stream.
                    await using var fs = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.Read);
                    await graphService.UploadFileForApiAsync(targetId, Path.GetFileName(path), fs, fs.Length, "application/octet-stream");
                    uploaded++;
                }
                catch (Exception ex) when (IsSignInRequired(ex))
                {
                    return SignInRequiredResult(ex);
                }
                catch (GraphApiException ex)
                {
                    failed++;
                    // ??= keeps only the first failure's message, so the reply describes the
                    // earliest error.
                    firstError ??= ex.Message;
                }
                catch (Exception ex)
                {
                    failed++;
                    firstError ??= ex.Message;
                }
            }
            return Results.Json(new { uploaded, failed, firstError });
        });

        app.MapPost("/api/nodes/clipboard/clear", () =>
        {
            try
            {
                // Clearing always ends in 200; any clipboard exception is swallowed.
                OsClipboard.Clear();
            }
            catch (Exception)
            {
            }
            return Results.Ok();
        });

        // ---- Versions ----
        app.MapGet("/api/files/{id}/versions", async (string id) =>
        {
            try
            {
                // Versions of the file are listed; an id the service rejects with
                // ArgumentException becomes 400.
                return Results.Ok(await graphService.GetFileVersionsForApiAsync(id));
            }
            catch (ArgumentException ex)
            {
                return Results.Json(new { error = ex.Message }, statusCode: 400);
            }
            catch (Exception ex) when (IsSignInRequired(ex))
            {
                return SignInRequiredResult(ex);
            }
            catch (Exception ex)
            {
                return Results.Json(new { error = ex.Message }, statusCode: 500);
            }
        });

        app.MapPost("/api/files/{id}/versions/{versionId}/restore", async (string id, string versionId) =>
        {
            try
            {
                // A successful restore returns 204 with no body.
                await graphService.RestoreFileVersionForApiAsync(id, versionId);
                return Results.NoContent();
            }
            catch (ArgumentException ex)
            {
                return Results.Json(new { error = ex.Message }, statusCode: 400);
            }
            catch (Exception ex) when (IsSignInRequired(ex))
            {
                return SignInRequiredResult(ex);
            }
            catch (Exception ex)
            {
                return Results.Json(new { error = ex.Message }, statusCode: 500);
            }
        });

        // ---- Create / paste / rename / delete ----
        app.MapPost("/api/nodes/create", async (HttpRequest req) =>
        {
            try
            {
                // kind must be exactly "folder" or "file", compared case-sensitively. A folder
                // returns its new id with the echoed name, and a file returns an empty 200.
                // Anything else, including a missing kind, returns 400, and a missing kind appears
                // empty in the message.
                using var reader = new StreamReader(req.Body);
                var body = JObject.Parse(await reader.ReadToEndAsync());
                string? parentId = body["parentId"]?.ToString();
                string? name = body["name"]?.ToString();
                string? kind = body["kind"]?.ToString();
                if (string.IsNullOrWhiteSpace(parentId))
                    return Results.Json(new { error = "parentId is required." }, statusCode: 400);
                if (string.IsNullOrWhiteSpace(name))
                    return Results.Json(new { error = "name is required." }, statusCode: 400);
                if (kind == "folder")
                    return Results.Json(new { id = await graphService.CreateFolderForApiAsync(parentId, name), name });
                if (kind == "file")
                {
                    await graphService.CreateFileForApiAsync(parentId, name);
                    return Results.Ok();
                }
                return Results.Json(new { error = "Unknown kind '" + kind + "'." }, statusCode: 400);
            }
            catch (ArgumentException ex)
            {
                return Results.Json(new { error = ex.Message }, statusCode: 400);
            }
            catch (JsonException ex)
            {
                return Results.Json(new { error = "Malformed JSON body: " + ex.Message }, statusCode: 400);
            }
            catch (GraphApiException ex)
            {
                return Results.Json(new { error = ex.Message }, statusCode: GraphClientStatus(ex.StatusCode));
            }
            catch (Exception ex) when (IsSignInRequired(ex))
            {
                return SignInRequiredResult(ex);
            }
            catch (Exception ex)
            {
                return Results.Json(new { error = ex.Message }, statusCode: 500);
            }
        });

        app.MapPost("/api/nodes/paste", async (HttpRequest req) =>
        {
            try
            {
                using var reader = new StreamReader(req.Body);
                var body = JObject.Parse(await reader.ReadToEndAsync());
                // conflictBehavior is passed through unchecked, null included. name is used only
                // for copy, defaulting to empty.
                string? action = body["action"]?.ToString();
                string? sourceNodeId = body["sourceNodeId"]?.ToString();
                string? destParentId = body["destParentId"]?.ToString();
                string? name = body["name"]?.ToString();
                string? conflictBehavior = body["conflictBehavior"]?.ToString();
                if (string.IsNullOrWhiteSpace(sourceNodeId))
                    return Results.Json(new { error = "sourceNodeId is required." }, statusCode: 400);
                if (string.IsNullOrWhiteSpace(destParentId))
                    return Results.Json(new { error = "destParentId is required." }, statusCode: 400);

                PasteResult result;
                // "cut" moves and "copy" copies, compared case-sensitively. Any other action
                // returns 400 before Graph is called. The PasteResult is returned as-is.
                if (action == "cut")
                    result = await graphService.MoveItemAsync(sourceNodeId, destParentId, conflictBehavior);
                else if (action == "copy")
                    result = await graphService.CopyItemAsync(sourceNodeId, destParentId, name ?? string.Empty, conflictBehavior);
                else
                    return Results.Json(new { error = "Unknown action '" + action + "'." }, statusCode: 400);
                return Results.Ok(result);
            }
            catch (ArgumentException ex)
            {
                return Results.Json(new { error = ex.Message }, statusCode: 400);
            }
            catch (JsonException ex)
            {
                return Results.Json(new { error = "Malformed JSON body: " + ex.Message }, statusCode: 400);
            }
            catch (GraphApiException ex)
            {
                return Results.Json(new { error = ex.Message }, statusCode: GraphClientStatus(ex.StatusCode));
            }
            catch (Exception ex) when (IsSignInRequired(ex))
            {
                return SignInRequiredResult(ex);
            }
            catch (Exception ex)
            {
                return Results.Json(new { error = ex.Message }, statusCode: 500);
            }
        });

        app.MapGet("/api/nodes/paste-status/{operationId}", async (string operationId) =>
        {
            try
            {
                // The operation id is passed straight to the service to look up the paste's
                // current state.
                return Results.Ok(await graphService.GetPasteStatusAsync(operationId));
            }
            catch (ArgumentException ex)
            {
                // ArgumentException maps to 404 here rather than 400, so an unrecognized operation
                // id is reported as not found. Because this route has no sign-in filter, sign-in
                // faults end up as 500.
                return Results.Json(new { error = ex.Message }, statusCode: 404);
            }
            catch (GraphApiException ex)
            {
                return Results.Json(new { error = ex.Message }, statusCode: GraphClientStatus(ex.StatusCode));
            }
            catch (Exception ex)
            {
                return Results.Json(new { error = ex.Message }, statusCode: 500);
            }
        });

        // Copies files from another signed-in account into the active one, streaming NDJSON progress events.
        app.MapPost("/api/nodes/cross-copy", async (HttpContext ctx) =>
        {
            // Batch limits: at most 50 files; 250 MiB per file (262,144,000 bytes); 1 GiB in total
            // (1,073,741,824 bytes). Progress events are throttled to one per 524,288 bytes of
            // batch progress.
            const int MaxFiles = 50;
            const long MaxFileBytes = 250L * 1024 * 1024;
            const long MaxBatchBytes = 1024L * 1024 * 1024;
            const long ProgressStepBytes = 512 * 1024;

            // RequestAborted fires when the client disconnects. It stops the writer, ends the copy
            // loop before the next file, and is passed into each file copy.
            var ct = ctx.RequestAborted;
            var requested = new List<(string Id, string Name)>();
            string? sourceAccountId;
            string? destParentId;
            string conflictBehavior;
            try
            {
                using var reader = new StreamReader(ctx.Request.Body);
                var body = JObject.Parse(await reader.ReadToEndAsync());
                sourceAccountId = body["sourceAccountId"]?.ToString();
                destParentId = body["destParentId"]?.ToString();
                // Any value other than exactly "replace" becomes "fail", so a missing or
                // misspelled setting takes the non-overwriting path.
                conflictBehavior = body["conflictBehavior"]?.ToString() == "replace" ? "replace" : "fail";
                // Items without an id are dropped silently. A missing name becomes "file", so the
                // metadata-name fallback below applies only when a name was sent but is blank.
                if (body["items"] is JArray items)
                {
                    foreach (var item in items)
                    {
                        string? id = item["id"]?.ToString();
                        if (!string.IsNullOrWhiteSpace(id))
                            requested.Add((id, item["name"]?.ToString() ?? "file"));
                    }
                }
            }
            catch (Exception ex)
            {
                // Any parse failure gives 400, not just JSON errors. A normal status response
                // still works here because nothing has been written yet.
                ctx.Response.StatusCode = 400;
                await ctx.Response.WriteAsJsonAsync(new { error = "Malformed request body: " + ex.Message });
                return;
            }

            // Required fields are checked after parsing. An items list whose entries all lacked an
            // id counts as empty.
            if (string.IsNullOrWhiteSpace(sourceAccountId) || string.IsNullOrWhiteSpace(destParentId) || requested.Count == 0)
            {
                ctx.Response.StatusCode = 400;
                await ctx.Response.WriteAsJsonAsync(new { error = "sourceAccountId, destParentId and a non-empty items[] are required." });
                return;
            }

            // From here on the response stays 200, and every outcome is reported as an event,
            // because the status cannot change once the first line is flushed.
            ctx.Response.ContentType = "application/x-ndjson";
            ctx.Response.Headers["Cache-Control"] = "no-cache";
            // The unbounded channel decouples the copy loop and its progress callbacks from the
            // response writer, so Emit never blocks. TryWrite on an unbounded channel fails only
            // after the writer is completed.
            var channel = Channel.CreateUnbounded<object>();
            void Emit(object evt) => channel.Writer.TryWrite(evt);

            // The writer serializes each event with System.Text.Json as one line and flushes after
            // every line, so the client sees progress as it happens. Cancellation ends the loop
            // quietly.
            var writerTask = Task.Run(async () =>
            {
                try
                {
                    await foreach (var evt in channel.Reader.ReadAllAsync(ct))
                    {
                        string line = System.Text.Json.JsonSerializer.Serialize(evt) + "\n";
                        await ctx.Response.WriteAsync(line, ct);
                        await ctx.Response.Body.FlushAsync(ct);
                    }
                }
                catch (OperationCanceledException)
                {
                }
            });

            try
            {
                // The first phase resolves metadata for every requested item through the source
                // account. Folders are counted as skipped and never copied.
                var files = new List<(string Id, string Name, long Size)>();
                int skippedFolders = 0;
                try
                {
                    foreach (var (id, name) in requested)
                    {
                        var (metaName, size, isFolder) = await graphService.GetItemMetaForAccountAsync(sourceAccountId, id);
                        if (isFolder)
                            skippedFolders++;
                        else
                            files.Add((id, string.IsNullOrWhiteSpace(name) ? metaName : name, size));
                    }
                }
                catch (Exception ex)
                {
                    // Any metadata failure aborts the whole batch with one done event. That event
                    // reports failed as the number of requested items, including items already
                    // resolved.
                    Emit(new { type = "done", copied = 0, skipped = skippedFolders, failed = requested.Count, firstError = FriendlyExceptionMessage(ex) });
                    return;
                }

                // A selection made only of folders ends with a done event rather than an error.
                if (files.Count == 0)
                {
                    Emit(new { type = "done", copied = 0, skipped = skippedFolders, failed = 0, firstError = (string?)null });
                    return;
                }
                // Limits are checked in order: count, then per-file size, then batch total. Each
                // violation emits a single error event and ends the route without a done event;
                // selecting 51 files reports "you selected 51".
                if (files.Count > MaxFiles)
                {
                    Emit(new { type = "error", message = $"You can copy up to {MaxFiles} files across accounts at once (you selected {files.Count})." });
                    return;
                }
                // FirstOrDefault on a value tuple returns the default tuple, whose Id is null,
                // when no file is oversized; that is why Id is tested for null.
                var oversized = files.FirstOrDefault(x => x.Size > MaxFileBytes);
                if (oversized.Id != null)
                {
                    Emit(new { type = "error", message = "“" + oversized.Name + "” is larger than the 250 MB per-file limit for cross-account copies." });
                    return;
                }
                // The total can fail even when every file passes the per-file check. Five files of
                // 240 MiB make 1,200 MiB, which is over the 1,024 MiB limit.
                long batchBytesTotal = files.Sum(x => x.Size);
                if (batchBytesTotal > MaxBatchBytes)
                {
                    Emit(new { type = "error", message = "This selection is over the 1 GB total limit for a cross-account copy. Copy fewer files at a time." });
                    return;
                }

                // The validated event gives the client the file count, total bytes and skipped
                // folders before any copy starts.
                Emit(new { type = "validated", count = files.Count, totalBytes = batchBytesTotal, skipped = skippedFolders });

                long batchDone = 0;
                int copied = 0;
                int failed = 0;
                string? firstError = null;
                long lastEmit = 0;
                var conflicts = new List<object>();
                for (int i = 0; i < files.Count; i++)
                {
                    // Cancellation is checked only between files; a copy already in progress
                    // watches ct on its own.
                    if (ct.IsCancellationRequested)
                        break;
                    var f = files[i];
                    // baseDone and idx are captured per iteration, so the progress callback
                    // reports against this file's starting offset and index.
                    long baseDone = batchDone;
                    int idx = i;

                    // In fail mode, name clashes are found before copying. If the existence check
                    // fails, the file is treated as having no clash. A clashing file goes into
                    // conflicts, counts as neither copied nor failed, and its size is still added
                    // to batchDone so batch progress can reach the total.
                    if (conflictBehavior == "fail")
                    {
                        bool exists;
                        try
                        {
                            exists = await graphService.DestNameExistsAsync(null, destParentId, f.Name);
                        }
                        catch
                        {
                            exists = false;
                        }
                        if (exists)
                        {
                            conflicts.Add(new { id = f.Id, name = f.Name });
                            batchDone = baseDone + f.Size;
                            continue;
                        }
                    }

                    // An opening progress event at fileDone 0 marks the file as started before any
                    // bytes move.
                    Emit(new { type = "progress", index = idx, name = f.Name, size = f.Size, fileDone = 0L, batchDone, batchTotal = batchBytesTotal });
                    // The callback emits when batch progress has moved at least 512 KiB past the
                    // last emitted event, or when the file reports complete. lastEmit is shared
                    // across files and counts batch-wide bytes. With baseDone and lastEmit both 0,
                    // callbacks at 300 KiB and 600 KiB emit only once, at 600 KiB.
                    var progress = new Action<long>(fileDone =>
                    {
                        long done = baseDone + fileDone;
                        if (done - lastEmit >= ProgressStepBytes || fileDone >= f.Size)
                        {
                            lastEmit = done;
                            Emit(new { type = "progress", index = idx, name = f.Name, size = f.Size, fileDone, batchDone = done, batchTotal = batchBytesTotal });
                        }
                    });
                    try
                    {
                        // The copy receives the resolved size, the normalized conflict behaviour,
                        // the progress callback and the abort token.
                        await graphService.CrossTenantCopyFileAsync(sourceAccountId, f.Id, null, destParentId, f.Name, f.Size, conflictBehavior, progress, ct);
                        batchDone = baseDone + f.Size;
                        copied++;
                        Emit(new { type = "file-done", index = idx, name = f.Name, batchDone, batchTotal = batchBytesTotal });
                    }
                    catch (Exception ex)
                    {
                        // A failure is counted and its friendly message is kept if it is the
                        // first. batchDone still moves past the file so later progress stays
                        // aligned. A cancellation during a copy lands here and is reported as
                        // "Copy cancelled."
                        failed++;
                        firstError ??= FriendlyExceptionMessage(ex);
                        batchDone = baseDone + f.Size;
                    }
                }

                // The final done event carries the counts and the conflict list. After a cancel
                // the loop breaks and this event is still queued, though the writer may already
                // have stopped.
                Emit(new { type = "done", copied, skipped = skippedFolders, failed, firstError, conflicts });
            }
            finally
            {
                // Completing the writer lets ReadAllAsync finish after draining the queued events.
                // Awaiting the writer ensures every line is written before the handler returns and
                // the response ends. This sits in finally so it also runs on every early return
                // above.
                channel.Writer.Complete();
                try
                {
                    await writerTask;
                }
                catch
                {
                }
            }
        });

        app.MapPost("/api/nodes/rename", async (HttpRequest req) =>
        {
            try
            {
                using var reader = new StreamReader(req.Body);
                var body = JObject.Parse(await reader.ReadToEndAsync());
                // Both fields are required, and blank values are rejected before the rename call.
                string? nodeId = body["nodeId"]?.ToString();
                string? name = body["name"]?.ToString();
                if (string.IsNullOrWhiteSpace(nodeId))
                    return Results.Json(new { error = "nodeId is required." }, statusCode: 400);
                if (string.IsNullOrWhiteSpace(name))
                    return Results.Json(new { error = "name is required." }, statusCode: 400);
                await graphService.RenameItemAsync(nodeId, name);
                return Results.Ok();
            }
            catch (ArgumentException ex)
            {
                return Results.Json(new { error = ex.Message }, statusCode: 400);
            }
            catch (JsonException ex)
            {
                return Results.Json(new { error = "Malformed JSON body: " + ex.Message }, statusCode: 400);
            }
            catch (GraphApiException ex)
            {
                return Results.Json(new { error = ex.Message }, statusCode: GraphClientStatus(ex.StatusCode));
            }
            catch (Exception ex) when (IsSignInRequired(ex))
            {
                return SignInRequiredResult(ex);
            }
            catch (Exception ex)
            {
                return Results.Json(new { error = ex.Message }, statusCode: 500);
            }
        });

        app.MapDelete("/api/nodes/{id}", async (string id) =>
        {
            try
            {
                // Returns 204 on success; Graph errors are relayed through GraphClientStatus.
                await graphService.DeleteItemForApiAsync(id);
                return Results.NoContent();
            }
            catch (ArgumentException ex)
            {
                return Results.Json(new { error = ex.Message }, statusCode: 400);
            }
            catch (GraphApiException ex)
            {
                return Results.Json(new { error = ex.Message }, statusCode: GraphClientStatus(ex.StatusCode));
            }
            catch (Exception ex) when (IsSignInRequired(ex))
            {
                return SignInRequiredResult(ex);
            }
            catch (Exception ex)
            {
                return Results.Json(new { error = ex.Message }, statusCode: 500);
            }
        });

        // ---- People ----
        app.MapGet("/api/users/{id}/photo", async (string id) =>
        {
            try
            {
                // A user with no photo yields null and becomes 404. Otherwise the bytes are
                // returned with the content type the service reported.
                var photo = await graphService.GetUserPhotoAsync(id);
                if (!photo.HasValue)
                    return Results.NotFound();
                var (bytes, contentType) = photo.Value;
                return Results.File(bytes, contentType);
            }
            catch (Exception ex) when (IsSignInRequired(ex))
            {
                return SignInRequiredResult(ex);
            }
            catch (Exception ex)
            {
                return Results.Json(new { error = ex.Message }, statusCode: 500);
            }
        });

        app.MapGet("/api/users/search", async (string? q) =>
        {
            try
            {
                // A blank or missing query returns an empty list without a Graph call.
                if (string.IsNullOrWhiteSpace(q))
                    return Results.Ok(Array.Empty<PersonDto>());
                return Results.Ok(await graphService.SearchUsersAsync(q));
            }
            catch (Exception ex) when (IsSignInRequired(ex))
            {
                return SignInRequiredResult(ex);
            }
            catch (Exception ex)
            {
                return Results.Json(new { error = ex.Message }, statusCode: 500);
            }
        });

        // ---- Metadata ----
        app.MapGet("/api/files/{id}/metadata", async (string id) =>
        {
            try
            {
                // Returns the file's metadata fields as the service builds them; an invalid id
                // becomes 400.
                return Results.Ok(await graphService.GetMetadataForApiAsync(id));
            }
            catch (ArgumentException ex)
            {
                return Results.Json(new { error = ex.Message }, statusCode: 400);
            }
            catch (Exception ex) when (IsSignInRequired(ex))
            {
                return SignInRequiredResult(ex);
            }
            catch (Exception ex)
            {
                return Results.Json(new { error = ex.Message }, statusCode: 500);
            }
        });

        app.MapPatch("/api/files/{id}/metadata", async (string id, HttpRequest req) =>
        {
            try
            {
                using var reader = new StreamReader(req.Body);
                // The whole parsed object is handed to the service. Field validation happens there
                // and surfaces as ArgumentException, which becomes 400.
                var body = JObject.Parse(await reader.ReadToEndAsync());
                await graphService.UpdateMetadataForApiAsync(id, body);
                return Results.NoContent();
            }
            catch (ArgumentException ex)
            {
                return Results.Json(new { error = ex.Message }, statusCode: 400);
            }
            catch (JsonException ex)
            {
                return Results.Json(new { error = "Malformed JSON body: " + ex.Message }, statusCode: 400);
            }
            catch (GraphApiException ex)
            {
                return Results.Json(new { error = ex.Message }, statusCode: GraphClientStatus(ex.StatusCode));
            }
            catch (Exception ex) when (IsSignInRequired(ex))
            {
                return SignInRequiredResult(ex);
            }
            catch (Exception ex)
            {
                return Results.Json(new { error = ex.Message }, statusCode: 500);
            }
        });
    }

    // HTTP status to relay a failing Microsoft Graph call with: 403 and 404 are passed through,
    // other caller 4xx become 400, and anything else becomes 500 so it can never collide with
    // the sign-in 401.
    private static int GraphClientStatus(System.Net.HttpStatusCode graphStatus)
    {
        // Examples: 403 gives 403; 401, 409 and 429 give 400; 302 and 503 give 500.
        int code = (int)graphStatus;
        if (code is 403 or 404) return code;       // caller-meaningful 4xx, passed through
        if (code is >= 400 and < 500) return 400;  // other caller 4xx (409/410/412 ...) -> "bad request"
        return 500; // anything unexpected (redirects, 5xx, etc.)
    }

    /// <summary>
    /// Cancellation gets a fixed text; every other exception, Graph ones included, contributes its
    /// own Message.
    /// </summary>
    internal static string FriendlyExceptionMessage(Exception ex) => ex switch
    {
        OperationCanceledException => "Copy cancelled.",
        GraphApiException ge => ge.Message,
        _ => ex.Message,
    };

    /// <summary>Runs one search provider, isolating failures (e.g. a source the user hasn't consented to) so the aggregated search still returns the other providers' hits.</summary>
    private static async Task<Elsatra.Models.SearchResultDto[]> RunSearchProviderSafelyAsync(ISearchProvider provider, string query, string userId, Microsoft.Extensions.Logging.ILogger logger)
    {
        try
        {
            // Materializing inside the try means a lazily evaluated result that throws while
            // enumerated is still caught. An existing array is reused without copying.
            var results = await provider.SearchAsync(query, userId);
            return results as Elsatra.Models.SearchResultDto[] ?? results.ToArray();
        }
        catch (Exception ex)
        {
            // The failure is logged with the provider's type name and the query, then the provider
            // contributes no hits.
            logger.LogWarning(ex, "Search provider {Provider} failed for query \"{Query}\"", provider.GetType().Name, query);
            return [];
        }
    }

    /// <summary>
    /// True only for the "you are not signed in" faults a caller can act on by calling
    /// /api/auth/login: an MSAL UI-required error, a "not signed in" state error, or a 401
    /// from the upstream service.
    /// </summary>
    internal static bool IsSignInRequired(Exception ex) => ex switch
    {
        Microsoft.Identity.Client.MsalUiRequiredException => true,
        InvalidOperationException ioe when ioe.Message.Contains("signed") => true,
        HttpRequestException hre when hre.StatusCode == HttpStatusCode.Unauthorized => true,
        _ => false,
    };

    /// <summary>
    /// Shapes a sign-in-required 401 for the frontend as an {error, kind} JSON envelope, where
    /// kind names the exception type that triggered it.
    /// </summary>
    internal static IResult SignInRequiredResult(Exception ex) => Results.Json(
        new { error = "Sign-in required", kind = ex.GetType().Name }, statusCode: 401);
}
