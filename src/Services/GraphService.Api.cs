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

    public Task<List<TrailNodeDto>> BuildFolderTrailAsync(string nodeId) => throw new NotImplementedException();
    public Task<List<NodeDto>> GetRootNodesForApiAsync() => throw new NotImplementedException();
    public Task<List<NodeDto>> GetChildrenForApiAsync(string id) => throw new NotImplementedException();
    public Task<HttpResponseMessage> OpenContentResponseForApiAsync(string id) => throw new NotImplementedException();
    public Task<string> GetPreviewUrlAsync(string id) => throw new NotImplementedException();
    public Task<List<FileVersionDto>> GetFileVersionsForApiAsync(string id) => throw new NotImplementedException();
    public Task<(byte[] Bytes, string ContentType)?> GetUserPhotoAsync(string id) => throw new NotImplementedException();
    public Task<List<PersonDto>> SearchUsersAsync(string q) => throw new NotImplementedException();
}
