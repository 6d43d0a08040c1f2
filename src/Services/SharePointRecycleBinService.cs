/*
 * Finds the SharePoint site behind a source node or drive id through Graph, then lists or restores
 * that site's recycle bin with SharePoint REST. Each public method first resolves a site URL with
 * SiteUrlOfSourceAsync or SiteUrlOfDriveAsync, then passes it to ReadAsync or RestoreInSiteAsync.
 * Graph calls carry the user's Graph access token, while SharePoint calls carry a token issued for
 * the site's own host. Both kinds of request go through SendAsync, which disposes the request and
 * turns a failed status into an HttpRequestException.
 */
using System.Net.Http.Headers;
using Elsatra.Models;
using Newtonsoft.Json.Linq;

namespace Elsatra.Services;

/// <summary>Reads and restores a SharePoint site's recycle bin through SharePoint REST.</summary>
public class SharePointRecycleBinService
{
    private readonly AuthManager _auth;
    /// <summary>
    /// One client per service instance, with HttpClient's default 100-second timeout.
    /// </summary>
    private readonly HttpClient _http = new();

    public SharePointRecycleBinService(AuthManager auth)
    {
        _auth = auth;
    }

    public async Task<List<RecycleBinItemDto>> GetRecycleBinAsync(string sourceId) =>
        await ReadAsync(await SiteUrlOfSourceAsync(sourceId));

    public async Task<List<RecycleBinItemDto>> GetRecycleBinForDriveAsync(string driveId) =>
        await ReadAsync(await SiteUrlOfDriveAsync(driveId));

    public async Task RestoreAsync(string sourceId, string itemId) =>
        await RestoreInSiteAsync(await SiteUrlOfSourceAsync(sourceId), itemId);

    public async Task RestoreForDriveAsync(string driveId, string itemId) =>
        await RestoreInSiteAsync(await SiteUrlOfDriveAsync(driveId), itemId);

    // The assistant passes its scope's drive id; a node id is taken there as well.
    private Task<string> SiteUrlOfDriveAsync(string driveId) =>
        driveId == "onedrive" || driveId.Contains(':') ? SiteUrlOfSourceAsync(driveId) : SiteUrlOfRootAsync($"/drives/{driveId}/root");

    // The recycle bin belongs to the SharePoint site behind the node: the site itself, or the
    // site (a OneDrive's personal site) that holds the node's drive.
    private async Task<string> SiteUrlOfSourceAsync(string sourceId)
    {
        // A "site" node yields its webUrl directly; "onedrive" means the signed-in user's own
        // drive; any other kind is read through its DriveId.
        var node = GraphService.ParseNodeId(sourceId);
        if (node.Kind == "site")
        {
            var site = await GetGraphAsync($"/sites/{node.SiteId}?$select=webUrl");
            return (string?)site["webUrl"] ?? throw new InvalidOperationException($"Site '{node.SiteId}' has no web URL.");
        }
        // A drive root's sharepointIds.siteUrl names the owning site, so one Graph call covers
        // both libraries and personal OneDrives.
        return await SiteUrlOfRootAsync(node.Kind == "onedrive" ? "/me/drive/root" : $"/drives/{node.DriveId}/root");
    }

    private async Task<string> SiteUrlOfRootAsync(string rootPath)
    {
        var root = await GetGraphAsync(rootPath + "?$select=sharepointIds");
        // A root without sharepointIds or siteUrl throws rather than returning an empty URL.
        return (string?)root["sharepointIds"]?["siteUrl"]
            ?? throw new InvalidOperationException("The drive has no SharePoint site behind it.");
    }

    private async Task<List<RecycleBinItemDto>> ReadAsync(string siteUrl)
    {
        // With odata=nometadata the answer is a flat {"value":[...]}; a missing value yields an
        // empty list.
        var body = await SendAsync(await SharePointRequestAsync(HttpMethod.Get, siteUrl, "/_api/web/RecycleBin"));
        return ((JArray?)body["value"] ?? new JArray()).Select(x => new RecycleBinItemDto
        {
            Id = (string?)x["Id"] ?? string.Empty,
            Name = (string?)x["LeafName"] ?? string.Empty,
            OriginalLocation = (string?)x["DirName"] ?? string.Empty,
            DeletedDateTime = (DateTimeOffset?)x["DeletedDate"],
            DeletedBy = (string?)x["DeletedByName"] ?? string.Empty,
            // SharePoint sends Int64 values as JSON strings.
            Size = long.TryParse((string?)x["Size"], out long size) ? size : null,
        }).ToList();
    }

    private async Task RestoreInSiteAsync(string siteUrl, string itemId)
    {
        // Quotes are doubled for the OData string literal, then percent-escaped, so a'b is sent as
        // a%27%27b.
        string id = Uri.EscapeDataString(itemId.Replace("'", "''"));
        await SendAsync(await SharePointRequestAsync(HttpMethod.Post, siteUrl, $"/_api/web/RecycleBin('{id}')/restore"));
    }

    private async Task<JObject> GetGraphAsync(string path)
    {
        var req = new HttpRequestMessage(HttpMethod.Get, GraphService.GraphBase + path);
        // The Graph token here differs from the host-specific token SharePointRequestAsync asks
        // for.
        req.Headers.Authorization = new AuthenticationHeaderValue("Bearer", await _auth.GetAccessTokenAsync());
        return await SendAsync(req);
    }

    // SharePoint wants a token for its own host, not Graph's.
    private async Task<HttpRequestMessage> SharePointRequestAsync(HttpMethod method, string siteUrl, string path)
    {
        string host = new Uri(siteUrl).GetLeftPart(UriPartial.Authority);
        // The path starts with '/', so trimming avoids a double slash.
        var req = new HttpRequestMessage(method, siteUrl.TrimEnd('/') + path);
        req.Headers.Authorization = new AuthenticationHeaderValue("Bearer", await _auth.GetSharePointTokenAsync(host));
        req.Headers.Accept.ParseAdd("application/json;odata=nometadata");
        return req;
    }

    // A failure keeps its status code (the endpoints answer 403 for Forbidden, 401 asks to sign
    // in) and carries the service's own message.
    private async Task<JObject> SendAsync(HttpRequestMessage req)
    {
        // The request is disposed here, so each HttpRequestMessage can be sent only once.
        using (req)
        using (var resp = await _http.SendAsync(req))
        {
            string text = await resp.Content.ReadAsStringAsync();
            if (!resp.IsSuccessStatusCode)
                throw new HttpRequestException($"{ErrorMessage(text, resp.ReasonPhrase)} ({(int)resp.StatusCode})", null, resp.StatusCode);
            // An empty success body, such as a restore answer, gives an empty object instead of a
            // parse error.
            return text.Length == 0 ? new JObject() : JObject.Parse(text);
        }
    }

    // SharePoint's error shape is {"odata.error":{"message":{"value"}}}, Graph's {"error":{"message"}}.
    private static string ErrorMessage(string body, string? reason)
    {
        // A blank body falls back to the reason phrase, then to "No answer".
        if (string.IsNullOrWhiteSpace(body)) return reason ?? "No answer";
        try
        {
            var o = JObject.Parse(body);
            // If neither error shape matches, the raw body becomes the message.
            return (string?)o["odata.error"]?["message"]?["value"] ?? (string?)o["error"]?["message"] ?? body;
        }
        catch (Newtonsoft.Json.JsonException)
        {
            // A body that is not JSON, such as an HTML error page, is used as it stands.
            return body;
        }
    }
}
