using System.Net.Http.Headers;
using System.Text;
using Elsatra.Models;
using Newtonsoft.Json.Linq;

namespace Elsatra.Services;

public partial class GraphService
{
    public record TeamsTargetDto(string Kind, string Id, string Name, string Secondary, string PhotoUrl, string Email, string TeamId, string ChannelId);

    private readonly AuthManager _authManager;
    private readonly HttpClient _http = new();

    public GraphService(AuthManager authManager)
    {
        _authManager = authManager;
    }

    /// <summary>Microsoft Graph's base URL, from the Graph:BaseUrl setting.</summary>
    public static string GraphBase { get; } = LoadGraphBase();

    private static string LoadGraphBase()
    {
        var config = new Microsoft.Extensions.Configuration.ConfigurationBuilder()
            .AddJsonFile(Path.Combine(AppContext.BaseDirectory, "appsettings.json"), optional: true)
            .AddEnvironmentVariables()
            .Build();
        var url = config["Graph:BaseUrl"];
        return string.IsNullOrWhiteSpace(url) ? "https://graph.microsoft.com/v1.0" : url.TrimEnd('/');
    }

    /// <summary>
    /// A node id of the explorer: "onedrive", "site:{siteId}", "library:{driveId}",
    /// "folder:{driveId}~{itemId}" or "file:{driveId}~{itemId}".
    /// </summary>
    internal readonly record struct NodeRef(string Kind, string DriveId, string ItemId, string SiteId)
    {
        /// <summary>The Graph path of the drive item behind the node.</summary>
        public string ItemPath => Kind switch
        {
            "onedrive" => "/me/drive/root",
            "library" => $"/drives/{DriveId}/root",
            "folder" or "file" => $"/drives/{DriveId}/items/{ItemId}",
            _ => throw new ArgumentException($"'{Kind}:{SiteId}' is a site, not a drive item."),
        };
    }

    internal static NodeRef ParseNodeId(string id)
    {
        if (id == "onedrive")
            return new NodeRef("onedrive", string.Empty, "root", string.Empty);
        int colon = (id ?? string.Empty).IndexOf(':');
        string kind = colon > 0 ? id![..colon] : string.Empty;
        string rest = colon > 0 ? id![(colon + 1)..] : string.Empty;
        if (rest.Length > 0)
        {
            if (kind == "site")
                return new NodeRef(kind, string.Empty, string.Empty, rest);
            if (kind == "library" && !rest.Contains('~'))
                return new NodeRef(kind, rest, "root", string.Empty);
            int sep = rest.IndexOf('~');
            if ((kind == "folder" || kind == "file") && sep > 0 && sep < rest.Length - 1)
                return new NodeRef(kind, rest[..sep], rest[(sep + 1)..], string.Empty);
        }
        throw new ArgumentException($"Unknown node id '{id}'.");
    }

    /// <summary>
    /// Sends one Graph request with the active account's token, or the given account's. A
    /// non-success answer becomes a GraphApiException.
    /// </summary>
    private async Task<HttpResponseMessage> SendAsync(HttpMethod method, string path, HttpContent? content = null,
        string? accountId = null, CancellationToken ct = default)
    {
        string token = accountId == null
            ? await _authManager.GetAccessTokenAsync()
            : await _authManager.GetAccessTokenForAccountAsync(accountId);
        using var request = new HttpRequestMessage(method, path.StartsWith("https://", StringComparison.OrdinalIgnoreCase) ? path : GraphBase + path)
        {
            Content = content,
        };
        request.Headers.Authorization = new AuthenticationHeaderValue("Bearer", token);
        // Graph answers a directory $search only with this header.
        if (path.Contains("$search=", StringComparison.Ordinal))
            request.Headers.Add("ConsistencyLevel", "eventual");
        var response = await _http.SendAsync(request, HttpCompletionOption.ResponseHeadersRead, ct);
        if (response.IsSuccessStatusCode)
            return response;
        string body = await response.Content.ReadAsStringAsync(ct);
        response.Dispose();
        throw new GraphApiException(response.StatusCode, body);
    }

    private async Task<JObject> SendJsonAsync(HttpMethod method, string path, JObject? body = null, string? accountId = null)
    {
        using var response = await SendAsync(method, path,
            body == null ? null : new StringContent(body.ToString(), Encoding.UTF8, "application/json"), accountId);
        string text = await response.Content.ReadAsStringAsync();
        return text.Length == 0 ? new JObject() : JObject.Parse(text);
    }

    private Task<JObject> GetJsonAsync(string path) => SendJsonAsync(HttpMethod.Get, path);

    /// <summary>Person-field resolution notes, kept in the log.</summary>
    private void WritePersonDiag(string message) => System.Diagnostics.Debug.WriteLine("[person] " + message);

    /// <summary>
    /// The explorer's path to a node: its root (OneDrive, or the site and its library), then each
    /// folder down to the node itself.
    /// </summary>
    public async Task<List<TrailNodeDto>> BuildFolderTrailAsync(string nodeId)
    {
        var node = ParseNodeId(nodeId);
        if (node.Kind == "onedrive")
            return new List<TrailNodeDto> { new("onedrive", "OneDrive") };
        if (node.Kind == "site")
            return new List<TrailNodeDto> { await GetSiteTrailNodeAsync(node.SiteId) };

        // Up the parent chain to the drive's root, one request per folder.
        const string select = "?$select=id,name,root,folder,parentReference";
        var trail = new List<TrailNodeDto>();
        var item = await GetJsonAsync(node.ItemPath + select);
        while (item["root"] == null)
        {
            string kind = item["folder"] != null ? "folder" : "file";
            trail.Insert(0, new TrailNodeDto($"{kind}:{node.DriveId}~{item["id"]}", (string?)item["name"] ?? string.Empty));
            item = await GetJsonAsync($"/drives/{node.DriveId}/items/{item["parentReference"]?["id"]}{select}");
        }

        var rootRef = item["parentReference"];
        if ((string?)rootRef?["driveType"] == "personal")
        {
            trail.Insert(0, new TrailNodeDto("onedrive", "OneDrive"));
            return trail;
        }
        var drive = await GetJsonAsync($"/drives/{node.DriveId}?$select=id,name");
        trail.Insert(0, new TrailNodeDto($"library:{node.DriveId}", (string?)drive["name"] ?? string.Empty));
        // A library's root names its site (the same id the site has in the root list).
        string? siteId = (string?)rootRef?["siteId"];
        if (!string.IsNullOrEmpty(siteId))
            trail.Insert(0, await GetSiteTrailNodeAsync(siteId));
        return trail;
    }

    private async Task<TrailNodeDto> GetSiteTrailNodeAsync(string siteId)
    {
        var site = await GetJsonAsync($"/sites/{siteId}?$select=id,displayName,name");
        return new TrailNodeDto($"site:{siteId}", (string?)site["displayName"] ?? (string?)site["name"] ?? siteId);
    }

    /// <summary>The explorer's roots: the user's OneDrive, then the SharePoint sites they follow or can reach.</summary>
    public async Task<List<NodeDto>> GetRootNodesForApiAsync()
    {
        var roots = new List<NodeDto> { new("onedrive", "OneDrive", "onedrive") };
        foreach (var path in new[] { "/me/followedSites", "/sites?search=*" })
        {
            foreach (var site in await GetAllPagesAsync(path + (path.Contains('?') ? "&" : "?") + "$select=id,displayName,name,webUrl"))
            {
                string id = $"site:{site["id"]}";
                if (roots.Any(r => r.Id == id))
                    continue; // followed and found both
                string webUrl = (string?)site["webUrl"] ?? string.Empty;
                // Graph's site has no kind of its own; a team's site lives under /teams/.
                string type = webUrl.Contains("/teams/", StringComparison.OrdinalIgnoreCase) ? "team" : "site";
                roots.Add(new NodeDto(id, (string?)site["displayName"] ?? (string?)site["name"] ?? string.Empty, type, WebUrl: webUrl));
            }
        }
        return roots;
    }

    /// <summary>A site's document libraries, or the folders and files in a drive folder.</summary>
    public async Task<List<NodeDto>> GetChildrenForApiAsync(string id)
    {
        var node = ParseNodeId(id);
        if (node.Kind == "site")
        {
            var drives = await GetAllPagesAsync($"/sites/{node.SiteId}/drives?$select=id,name,driveType,webUrl,lastModifiedDateTime");
            return drives
                .Where(d => (string?)d["driveType"] == "documentLibrary")
                .Select(d => new NodeDto($"library:{d["id"]}", (string?)d["name"] ?? string.Empty, "library",
                    DateModified: IsoDate(d["lastModifiedDateTime"]), WebUrl: (string?)d["webUrl"]))
                .ToList();
        }

        var items = await GetAllPagesAsync(node.ItemPath
            + "/children?$select=id,name,size,lastModifiedDateTime,webUrl,webDavUrl,folder,file,parentReference");
        return items.Select(i =>
        {
            bool isFolder = i["folder"] != null;
            string kind = isFolder ? "folder" : "file";
            // The OneDrive node carries no drive id; each child's parent reference does.
            string driveId = (string?)i["parentReference"]?["driveId"] ?? node.DriveId;
            return new NodeDto($"{kind}:{driveId}~{i["id"]}", (string?)i["name"] ?? string.Empty, kind,
                DateModified: IsoDate(i["lastModifiedDateTime"]), Size: (long?)i["size"],
                ItemCount: isFolder ? (int?)i["folder"]?["childCount"] : null,
                WebUrl: (string?)i["webUrl"], WebDavUrl: (string?)i["webDavUrl"]);
        }).ToList();
    }

    /// <summary>Graph's answer to a file's /content, unread, for the caller to stream on.</summary>
    public Task<HttpResponseMessage> OpenContentResponseForApiAsync(string id) =>
        SendAsync(HttpMethod.Get, ParseNodeId(id).ItemPath + "/content");

    /// <summary>A short-lived URL that shows the file in a browser frame.</summary>
    public async Task<string> GetPreviewUrlAsync(string id)
    {
        var preview = await SendJsonAsync(HttpMethod.Post, ParseNodeId(id).ItemPath + "/preview", new JObject());
        return (string?)preview["getUrl"] ?? string.Empty;
    }

    /// <summary>A file's versions, newest first as Graph lists them.</summary>
    public async Task<List<FileVersionDto>> GetFileVersionsForApiAsync(string id)
    {
        var versions = await GetAllPagesAsync(ParseNodeId(id).ItemPath + "/versions");
        return versions.Select(v => new FileVersionDto(
            (string?)v["id"] ?? string.Empty,
            IsoDate(v["lastModifiedDateTime"]) ?? string.Empty,
            (string?)v["lastModifiedBy"]?["user"]?["displayName"] ?? string.Empty,
            (string?)v["lastModifiedBy"]?["user"]?["id"] ?? string.Empty,
            (long?)v["size"],
            (string?)v["@microsoft.graph.downloadUrl"] ?? string.Empty)).ToList();
    }

    /// <summary>A user's photo, or null when they have none.</summary>
    public async Task<(byte[] Bytes, string ContentType)?> GetUserPhotoAsync(string id)
    {
        try
        {
            using var response = await SendAsync(HttpMethod.Get, $"/users/{Uri.EscapeDataString(id)}/photo/$value");
            byte[] bytes = await response.Content.ReadAsByteArrayAsync();
            return (bytes, response.Content.Headers.ContentType?.MediaType ?? "image/jpeg");
        }
        catch (GraphApiException ex) when (ex.StatusCode == System.Net.HttpStatusCode.NotFound)
        {
            return null;
        }
    }

    /// <summary>Directory users whose name or mail has a word starting with the query.</summary>
    public async Task<List<PersonDto>> SearchUsersAsync(string q)
    {
        // A quote would end the $search term early.
        string term = q.Replace("\"", string.Empty).Replace("\\", string.Empty).Trim();
        if (term.Length == 0)
            return new List<PersonDto>();
        string search = Uri.EscapeDataString($"\"displayName:{term}\" OR \"mail:{term}\"");
        var users = await GetJsonAsync($"/users?$search={search}&$select=id,displayName,mail,userPrincipalName,jobTitle&$top=25");
        return (users["value"] as JArray ?? new JArray()).Select(u => new PersonDto(
            (string?)u["id"] ?? string.Empty,
            (string?)u["displayName"] ?? string.Empty,
            (string?)u["mail"] ?? (string?)u["userPrincipalName"] ?? string.Empty,
            (string?)u["userPrincipalName"] ?? string.Empty,
            (string?)u["jobTitle"])).ToList();
    }

    /// <summary>Every entry of a Graph collection, following @odata.nextLink across pages.</summary>
    private async Task<List<JObject>> GetAllPagesAsync(string path, string? accountId = null)
    {
        var all = new List<JObject>();
        for (string? next = path; next != null; )
        {
            var page = await SendJsonAsync(HttpMethod.Get, next, accountId: accountId);
            all.AddRange((page["value"] as JArray ?? new JArray()).OfType<JObject>());
            next = (string?)page["@odata.nextLink"];
        }
        return all;
    }

    // Newtonsoft reads Graph's ISO 8601 timestamps as dates; they go back out as ISO 8601 in UTC.
    private static string? IsoDate(JToken? t) => t == null || t.Type == JTokenType.Null
        ? null
        : t.Type == JTokenType.Date ? ((DateTime)t).ToUniversalTime().ToString("o") : (string?)t;
}
