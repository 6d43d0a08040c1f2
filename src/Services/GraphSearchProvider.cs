using System.IO;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Text;
using Elsatra.Models;
using Microsoft.Extensions.Logging;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace Elsatra.Services;

/// <summary>
/// Cloud search over the signed-in OneDrive + SharePoint + Teams libraries
/// via Microsoft Graph search/query. Every abnormal path - no session, non-2xx
/// status, malformed body, network/timeout error - resolves to an empty
/// enumerable; the provider never throws.
/// </summary>
public class GraphSearchProvider : ISearchProvider
{
    private static readonly string SearchQueryUrl = GraphService.GraphBase + "/search/query";
    private const int MaxResults = 50;

    private readonly AuthManager _authManager;
    /// <summary>
    /// A 10-second timeout throws inside SearchAsync, so a slow service returns no results.
    /// </summary>
    private readonly HttpClient _http = new() { Timeout = TimeSpan.FromSeconds(10) };
    private readonly ILogger<GraphSearchProvider> _logger;

    public GraphSearchProvider(AuthManager authManager, ILogger<GraphSearchProvider> logger)
    {
        _authManager = authManager;
        _logger = logger;
    }

    public async Task<IEnumerable<SearchResultDto>> SearchAsync(string query, string userId)
    {
        // A null, empty or whitespace-only query returns nothing and does not request a token or
        // call the network.
        var trimmed = (query ?? string.Empty).Trim();
        if (trimmed.Length == 0)
        {
            return Enumerable.Empty<SearchResultDto>();
        }

        try
        {
            // If there is no session, this throws and the catch below returns empty.
            var accessToken = await _authManager.GetAccessTokenAsync();

            // The wildcard suffix gives partial-word matching.
            var queryString = trimmed + "*";

            var body = new JObject
            {
                ["requests"] = new JArray
                {
                    new JObject
                    {
                        // Only driveItem hits (files and folders) are requested.
                        ["entityTypes"] = new JArray { "driveItem" },
                        ["query"] = new JObject { ["queryString"] = queryString },
                        ["from"] = 0,
                        ["size"] = MaxResults
                    }
                }
            };

            using var request = new HttpRequestMessage(HttpMethod.Post, SearchQueryUrl);
            request.Headers.Authorization = new AuthenticationHeaderValue("Bearer", accessToken);
            request.Content = new StringContent(body.ToString(), Encoding.UTF8, "application/json");

            using var response = await _http.SendAsync(request);
            // Any non-2xx status, for example 401 or 429, throws here and ends as a logged warning
            // with no results.
            response.EnsureSuccessStatusCode();

            var json = await response.Content.ReadAsStringAsync();
            var root = JObject.Parse(json);
            // ParseResults runs inside the try, so anything it throws also becomes an empty
            // result.
            return ParseResults(root);
        }
        catch (Exception ex)
        {
            _logger.LogWarning(ex, "Microsoft Graph search failed; returning no cloud results.");
            return Enumerable.Empty<SearchResultDto>();
        }
    }

    /// <summary>
    /// Walks value[0].hitsContainers[0].hits[].resource and maps each DriveItem
    /// into a SearchResultDto. Malformed or unexpected shapes yield fewer (or
    /// zero) results rather than throwing.
    /// </summary>
    private static IEnumerable<SearchResultDto> ParseResults(JObject root)
    {
        var results = new List<SearchResultDto>();

        // Only the first response and its first hits container are read. A missing key gives null.
        // An empty array indexed with [0] throws, which the catch in SearchAsync absorbs.
        var hits = root["value"]?[0]?["hitsContainers"]?[0]?["hits"] as JArray;
        if (hits is null)
        {
            return results;
        }

        foreach (var hit in hits)
        {
            if (hit["resource"] is not JObject resource)
            {
                continue;
            }

            var webUrl = resource["webUrl"]?.ToString() ?? string.Empty;
            var isFolder = IsFolderResource(resource);

            var driveId = resource["parentReference"]?["driveId"]?.ToString();
            var itemId = resource["id"]?.ToString();
            // Example: a folder with driveId "d1" and id "i9" gives "folder:d1~i9". It is empty if
            // either id is missing.
            var nodeId = string.IsNullOrEmpty(driveId) || string.IsNullOrEmpty(itemId)
                ? string.Empty
                : $"{(isFolder ? "folder" : "file")}:{driveId}~{itemId}";

            // The hit's own parent: for a folder hit this is the folder that
            // *contains* it, which is exactly where opening the result should
            // land (the folder itself is the hit's `name`/`filePath`).
            var parentRef = resource["parentReference"];
            var parentDriveId = parentRef?["driveId"]?.ToString();
            var parentItemId = parentRef?["id"]?.ToString();
            // Uses the same "folder:{driveId}~{id}" form as NodeId, so it can be matched against a
            // folder hit's NodeId.
            var parentFolderId = !string.IsNullOrEmpty(parentDriveId) && !string.IsNullOrEmpty(parentItemId)
                ? $"folder:{parentDriveId}~{parentItemId}"
                : string.Empty;

            results.Add(new SearchResultDto
            {
                Id = itemId ?? webUrl,
                FileName = resource["name"]?.ToString() ?? string.Empty,
                FilePath = webUrl,
                Source = ClassifySource(resource, webUrl),
                IsFolder = isFolder,
                NodeId = nodeId,
                LastModified = ParseDate(resource["lastModifiedDateTime"]),
                FileSize = ParseSize(resource["size"]),
                ParentFolderId = parentFolderId,
                ParentFolderName = FolderNameFromPath(resource["parentReference"]?["path"]?.ToString())
            });
        }

        return results;
    }

    /// <summary>
    /// Personal-drive items map to OneDrive; otherwise the webUrl path
    /// (/personal/..., /teams/..., /sites/...) disambiguates. Plain /sites/
    /// items stay SharePoint - there's no other signal and that's the
    /// structurally-correct fallback for general document libraries.
    /// </summary>
    private static SearchSource ClassifySource(JObject resource, string webUrl)
    {
        var driveType = resource["parentReference"]?["driveType"]?.ToString();
        // driveType is checked first and overrides anything in the URL.
        if (string.Equals(driveType, "personal", StringComparison.OrdinalIgnoreCase))
        {
            return SearchSource.OneDrive;
        }

        var url = webUrl ?? string.Empty;
        // Order matters: a URL containing both /personal/ and /teams/ classifies as OneDrive.
        if (url.Contains("/personal/", StringComparison.OrdinalIgnoreCase))
        {
            return SearchSource.OneDrive;
        }

        if (url.Contains("/teams/", StringComparison.OrdinalIgnoreCase))
        {
            return SearchSource.Teams;
        }

        return SearchSource.SharePoint;
    }

    /// <summary>
    /// A DriveItem is a folder when it has a `folder` facet, or - when the
    /// facet is missing - when its name has no file extension. The extension
    /// check is the fallback only; facets are authoritative.
    /// </summary>
    private static bool IsFolderResource(JObject resource)
    {
        var folderFacet = resource["folder"];
        if (folderFacet is not null && folderFacet.Type != JTokenType.Null)
        {
            return true;
        }

        var name = resource["name"]?.ToString() ?? string.Empty;
        // Example without a facet: "Makefile" counts as a folder, and "Q3.v2" counts as a file. An
        // empty name is never a folder.
        return name.Length > 0 && !Path.HasExtension(name);
    }

    /// <summary>
    /// Parent path is a colon-delimited Graph path: /drives/{id}/root: or
    /// /drives/{id}/root:/Folder/Sub. Last non-empty segment is the folder
    /// name; a bare root (or null) yields the empty string.
    /// </summary>
    private static string FolderNameFromPath(string? path)
    {
        if (string.IsNullOrEmpty(path))
        {
            return string.Empty;
        }

        // Example: "/drives/d1/root:/My%20Docs" gives "My Docs". "/drives/d1/root:" trims to
        // "root", which gives empty.
        var lastSegment = path.Split('/').LastOrDefault() ?? string.Empty;
        lastSegment = lastSegment.TrimEnd(':');
        if (lastSegment.Length == 0 || lastSegment.Equals("root", StringComparison.OrdinalIgnoreCase))
        {
            return string.Empty;
        }

        try
        {
            return Uri.UnescapeDataString(lastSegment);
        }
        catch
        {
            return lastSegment;
        }
    }

    private static DateTimeOffset? ParseDate(JToken? token)
    {
        if (token is null || token.Type == JTokenType.Null)
        {
            return null;
        }

        try
        {
            // An unparsable date gives null, and the hit is kept.
            return token.ToObject<DateTimeOffset?>();
        }
        catch
        {
            return null;
        }
    }

    private static long? ParseSize(JToken? token)
    {
        if (token is null || token.Type == JTokenType.Null)
        {
            return null;
        }

        try
        {
            // A non-numeric size, or one outside the range of long, gives null instead of dropping
            // the hit.
            return token.ToObject<long?>();
        }
        catch
        {
            return null;
        }
    }
}
