using System.Collections.Concurrent;
using System.Net;
using System.Net.Http.Headers;
using System.Text;
using Elsatra.Models;
using Newtonsoft.Json.Linq;

namespace Elsatra.Services;

public partial class GraphService
{
    // Graph takes a file in one PUT up to this size; larger ones go through an upload session.
    private const long SimpleUploadLimit = 4L * 1024 * 1024;

    // Upload-session chunks must be multiples of 320 KiB.
    private const int UploadChunkSize = 10 * 320 * 1024;

    // Copies still followed by the front end: our operation id -> Graph's monitor URL.
    private readonly ConcurrentDictionary<string, string> _copyMonitors = new();

    public Task UploadFileForApiAsync(string targetId, string name, Stream content, long? length, string contentType) =>
        UploadAsync(ParseNodeId(targetId).ItemPath, name, content, length, contentType, "replace", null, null, CancellationToken.None);

    public Task RestoreFileVersionForApiAsync(string id, string versionId)
    {
        if (string.IsNullOrWhiteSpace(versionId))
            throw new ArgumentException("A version id is required.");
        return SendJsonAsync(HttpMethod.Post, $"{ParseNodeId(id).ItemPath}/versions/{Uri.EscapeDataString(versionId)}/restoreVersion");
    }

    public async Task<string> CreateFolderForApiAsync(string parentId, string name)
    {
        var created = await SendJsonAsync(HttpMethod.Post, ParseNodeId(parentId).ItemPath + "/children", new JObject
        {
            ["name"] = name,
            ["folder"] = new JObject(),
            ["@microsoft.graph.conflictBehavior"] = "fail",
        });
        return $"folder:{created["parentReference"]?["driveId"]}~{created["id"]}";
    }

    // An empty file; "fail" so an existing file of that name is not replaced by nothing.
    public Task CreateFileForApiAsync(string parentId, string name) =>
        UploadAsync(ParseNodeId(parentId).ItemPath, name, Stream.Null, 0, null, "fail", null, null, CancellationToken.None);

    public async Task<PasteResult> MoveItemAsync(string id, string destParentId, string? conflictBehavior = null)
    {
        var (driveId, folderId) = await ResolveFolderAsync(destParentId);
        await SendJsonAsync(new HttpMethod("PATCH"), ParseNodeId(id).ItemPath + ConflictQuery(conflictBehavior), new JObject
        {
            ["parentReference"] = new JObject { ["driveId"] = driveId, ["id"] = folderId },
        });
        return new PasteResult(true, string.Empty);
    }

    public async Task<PasteResult> CopyItemAsync(string id, string destParentId, string name, string? conflictBehavior = null)
    {
        var (driveId, folderId) = await ResolveFolderAsync(destParentId);
        var body = new JObject { ["parentReference"] = new JObject { ["driveId"] = driveId, ["id"] = folderId } };
        if (!string.IsNullOrWhiteSpace(name))
            body["name"] = name;
        // Graph answers 202 with a monitor URL in Location; the copy itself runs later.
        using var response = await SendAsync(HttpMethod.Post, ParseNodeId(id).ItemPath + "/copy" + ConflictQuery(conflictBehavior),
            new StringContent(body.ToString(), Encoding.UTF8, "application/json"));
        string monitor = response.Headers.Location?.ToString()
            ?? throw new GraphApiException(response.StatusCode, "Graph accepted the copy without a monitor URL.");
        string operationId = Guid.NewGuid().ToString("N");
        _copyMonitors[operationId] = monitor;
        return new PasteResult(false, operationId);
    }

    public async Task<PasteStatus> GetPasteStatusAsync(string operationId)
    {
        if (!_copyMonitors.TryGetValue(operationId, out var monitor))
            throw new ArgumentException($"Unknown operation '{operationId}'.");
        // The monitor URL is pre-authenticated: it takes no token.
        using var response = await _http.GetAsync(monitor);
        string text = await response.Content.ReadAsStringAsync();
        if (!response.IsSuccessStatusCode)
            throw new GraphApiException(response.StatusCode, text);
        var status = JObject.Parse(text);
        return new PasteStatus((string?)status["status"] ?? "inProgress", (double?)status["percentageComplete"],
            (string?)status["error"]?["message"]);
    }

    public async Task<(string Name, long Size, bool IsFolder)> GetItemMetaForAccountAsync(string accountId, string id)
    {
        var item = await SendJsonAsync(HttpMethod.Get, ParseNodeId(id).ItemPath + "?$select=name,size,folder", null, accountId);
        return ((string?)item["name"] ?? string.Empty, (long?)item["size"] ?? 0, item["folder"] != null);
    }

    public async Task<bool> DestNameExistsAsync(string? accountId, string destParentId, string name)
    {
        // Names in a drive folder are unique regardless of case.
        var children = await GetAllPagesAsync(ParseNodeId(destParentId).ItemPath + "/children?$select=name&$top=200", accountId);
        return children.Any(c => string.Equals((string?)c["name"], name, StringComparison.OrdinalIgnoreCase));
    }

    /// <summary>
    /// Downloads with the source account's token and uploads with the destination's, streaming the
    /// bytes through without holding the file.
    /// </summary>
    public async Task CrossTenantCopyFileAsync(string srcAccountId, string srcId, string? destAccountId, string destParentId, string name, long size,
        string conflictBehavior, Action<long> progress, CancellationToken ct)
    {
        string destPath = ParseNodeId(destParentId).ItemPath;
        using var download = await SendAsync(HttpMethod.Get, ParseNodeId(srcId).ItemPath + "/content", null, srcAccountId, ct);
        await using var source = await download.Content.ReadAsStreamAsync(ct);
        // Graph knows fail, replace and rename; a "skip" was settled before the copy, so here it fails.
        string behavior = conflictBehavior is "replace" or "rename" ? conflictBehavior : "fail";
        await UploadAsync(destPath, name, source, download.Content.Headers.ContentLength ?? size,
            download.Content.Headers.ContentType?.MediaType, behavior, destAccountId, progress, ct);
    }

    public Task RenameItemAsync(string id, string name) =>
        SendJsonAsync(new HttpMethod("PATCH"), ParseNodeId(id).ItemPath, new JObject { ["name"] = name });

    public async Task<List<MetadataFieldDto>> GetMetadataForApiAsync(string id)
    {
        var (listItem, siteId, columns) = await GetListItemAsync(ParseNodeId(id));
        var fields = listItem["fields"] as JObject ?? new JObject();
        var result = new List<MetadataFieldDto>();
        string? userListId = null;
        foreach (var col in columns)
        {
            if ((bool?)col["hidden"] == true)
                continue;
            string name = (string)col["name"]!;
            string type = ColumnType(col);
            bool multi = IsMultiSelect(col);
            object? value;
            if (type == "personOrGroup")
            {
                // Graph gives a person as {Name}LookupId, an id in the site's user information list
                // (an array of them for multi-person columns).
                var ids = fields[name + "LookupId"] is JArray a ? a.Select(x => (string)x!).ToList()
                    : fields[name + "LookupId"]?.Type is JTokenType.String or JTokenType.Integer ? new List<string> { (string)fields[name + "LookupId"]! }
                    : new List<string>();
                var people = new List<object>();
                foreach (var lookupId in ids)
                {
                    userListId ??= await GetUserInfoListIdAsync(siteId);
                    people.Add(await GetPersonAsync(siteId, userListId, lookupId));
                }
                value = multi ? people : people.FirstOrDefault();
            }
            else
                value = PlainValue(fields[name]);
            result.Add(new MetadataFieldDto(name, (string?)col["displayName"] ?? name, type,
                (bool?)col["required"] == true, (bool?)col["text"]?["allowMultipleLines"] == true, multi,
                (bool?)col["readOnly"] == true || col["calculated"] != null,
                (col["choice"]?["choices"] as JArray)?.Select(c => (string)c!).ToList(), value));
        }
        return result;
    }

    /// <summary>
    /// Writes the given fields ({Name: value}); a person (an e-mail, or an object with email,
    /// userPrincipalName and displayName) is written as its user-list id, under {Name}LookupId.
    /// </summary>
    public async Task UpdateMetadataForApiAsync(string id, JObject body)
    {
        var node = ParseNodeId(id);
        if (node.Kind is not ("file" or "folder"))
            throw new ArgumentException("Only files and folders have metadata.");
        var (_, siteId, columns) = await GetListItemAsync(node);
        var patch = new JObject();
        string? userListId = null;
        foreach (var prop in body.Properties())
        {
            var col = columns.FirstOrDefault(c => (string?)c["name"] == prop.Name);
            bool multi = col != null && IsMultiSelect(col);
            if (col == null || ColumnType(col) != "personOrGroup")
            {
                // Unknown names go to Graph as they are, which names them in its error.
                if (multi)
                    patch[prop.Name + "@odata.type"] = "Collection(Edm.String)";
                patch[prop.Name] = prop.Value;
                continue;
            }
            var people = prop.Value is JArray arr ? arr.ToList() : prop.Value.Type == JTokenType.Null ? new List<JToken>() : new List<JToken> { prop.Value };
            var ids = new List<string>();
            foreach (var person in people)
            {
                userListId ??= await GetUserInfoListIdAsync(siteId);
                string? email = person is JObject o ? (string?)(o.GetValue("email", StringComparison.OrdinalIgnoreCase) ?? o.GetValue("mail", StringComparison.OrdinalIgnoreCase)) : (string?)person;
                string? upn = person is JObject p ? (string?)p.GetValue("userPrincipalName", StringComparison.OrdinalIgnoreCase) ?? email : email;
                string? displayName = person is JObject q ? (string?)q.GetValue("displayName", StringComparison.OrdinalIgnoreCase) : null;
                string? lookupId = await ResolveUserLookupIdAsync(siteId, userListId, email!, upn!, displayName!, node.DriveId, node.ItemId, true);
                if (lookupId != null)
                    ids.Add(lookupId);
            }
            // A person no path could find is dropped from the PATCH rather than clearing the field.
            if (people.Count > 0 && ids.Count == 0)
                continue;
            if (multi)
            {
                patch[prop.Name + "LookupId@odata.type"] = "Collection(Edm.String)";
                patch[prop.Name + "LookupId"] = new JArray(ids);
            }
            else
                patch[prop.Name + "LookupId"] = ids.Count == 0 ? null : ids[0];
        }
        if (patch.Count > 0)
            await SendJsonAsync(new HttpMethod("PATCH"), $"/drives/{node.DriveId}/items/{node.ItemId}/listItem/fields", patch);
    }

    /// <summary>
    /// Streams {name} into the folder at parentPath: one PUT when small, else an upload session fed
    /// chunk by chunk. Progress gets the bytes sent so far.
    /// </summary>
    private async Task UploadAsync(string parentPath, string name, Stream content, long? length, string? contentType,
        string conflictBehavior, string? accountId, Action<long>? progress, CancellationToken ct)
    {
        if (length == null)
        {
            // A session needs the total up front: a body of unknown length is spooled to a temporary file first.
            await using var spool = new FileStream(Path.GetTempFileName(), FileMode.Open, FileAccess.ReadWrite, FileShare.None, 81920, FileOptions.DeleteOnClose);
            await content.CopyToAsync(spool, ct);
            spool.Position = 0;
            await UploadAsync(parentPath, name, spool, spool.Length, contentType, conflictBehavior, accountId, progress, ct);
            return;
        }

        string itemPath = $"{parentPath}:/{Uri.EscapeDataString(name)}:";
        long total = length.Value;
        if (total <= SimpleUploadLimit)
        {
            var body = new StreamContent(progress == null ? content : new ProgressStream(content, progress));
            body.Headers.ContentLength = total;
            if (!string.IsNullOrEmpty(contentType) && MediaTypeHeaderValue.TryParse(contentType, out var mediaType))
                body.Headers.ContentType = mediaType;
            using var _ = await SendAsync(HttpMethod.Put, $"{itemPath}/content{ConflictQuery(conflictBehavior)}", body, accountId, ct);
            return;
        }

        var session = await SendJsonAsync(HttpMethod.Post, $"{itemPath}/createUploadSession", new JObject
        {
            ["item"] = new JObject { ["@microsoft.graph.conflictBehavior"] = conflictBehavior },
        }, accountId);
        string uploadUrl = (string)session["uploadUrl"]!;
        var buffer = new byte[UploadChunkSize];
        long sent = 0;
        while (sent < total)
        {
            int n = 0;
            while (n < buffer.Length && sent + n < total)
            {
                int read = await content.ReadAsync(buffer.AsMemory(n, (int)Math.Min(buffer.Length - n, total - sent - n)), ct);
                if (read == 0)
                    break;
                n += read;
            }
            if (n == 0)
                throw new IOException($"The upload of '{name}' ended after {sent} of {total} bytes.");
            // The upload URL is pre-authenticated: no token goes with the chunks.
            using var chunk = new HttpRequestMessage(HttpMethod.Put, uploadUrl) { Content = new ByteArrayContent(buffer, 0, n) };
            chunk.Content.Headers.ContentRange = new ContentRangeHeaderValue(sent, sent + n - 1, total);
            using var response = await _http.SendAsync(chunk, ct);
            if (!response.IsSuccessStatusCode)
                throw new GraphApiException(response.StatusCode, await response.Content.ReadAsStringAsync(ct));
            sent += n;
            progress?.Invoke(sent);
        }
    }

    private static string ConflictQuery(string? conflictBehavior) =>
        string.IsNullOrEmpty(conflictBehavior) ? string.Empty : "?@microsoft.graph.conflictBehavior=" + Uri.EscapeDataString(conflictBehavior);

    /// <summary>The drive id and item id of a destination folder node (a root is looked up).</summary>
    private async Task<(string DriveId, string ItemId)> ResolveFolderAsync(string nodeId)
    {
        var node = ParseNodeId(nodeId);
        if (node.Kind == "folder")
            return (node.DriveId, node.ItemId);
        var item = await GetJsonAsync(node.ItemPath + "?$select=id,parentReference");
        return ((string?)item["parentReference"]?["driveId"] ?? node.DriveId, (string)item["id"]!);
    }

    /// <summary>The item's list item with its fields, its site id, and the list's column definitions.</summary>
    private async Task<(JObject ListItem, string SiteId, List<JObject> Columns)> GetListItemAsync(NodeRef node)
    {
        var listItem = await GetJsonAsync(node.ItemPath + "/listItem?$expand=fields");
        string siteId = (string?)listItem["parentReference"]?["siteId"] ?? throw new GraphApiException(HttpStatusCode.NotFound, "The item has no site.");
        string listId = (string?)listItem["sharepointIds"]?["listId"] ?? throw new GraphApiException(HttpStatusCode.NotFound, "The item has no list.");
        var columns = await GetJsonAsync($"/sites/{siteId}/lists/{listId}/columns");
        return (listItem, siteId, (columns["value"] as JArray ?? new JArray()).OfType<JObject>().ToList());
    }

    // The user information list is a hidden system list; selecting "system" makes Graph list it.
    private async Task<string> GetUserInfoListIdAsync(string siteId)
    {
        var lists = await GetJsonAsync($"/sites/{siteId}/lists?$select=id,displayName,system");
        return (string?)(lists["value"] as JArray ?? new JArray()).FirstOrDefault(l => (string?)l["displayName"] == "User Information List")?["id"]
            ?? throw new GraphApiException(HttpStatusCode.NotFound, "The site has no user information list.");
    }

    private async Task<object> GetPersonAsync(string siteId, string userListId, string lookupId)
    {
        try
        {
            var item = await GetJsonAsync($"/sites/{siteId}/lists/{userListId}/items/{lookupId}?$expand=fields($select=EMail,UserName,Title)");
            return new { lookupId, displayName = (string?)item["fields"]?["Title"], email = (string?)item["fields"]?["EMail"] };
        }
        catch (GraphApiException)
        {
            // Someone since removed from the site still shows, by id.
            return new { lookupId, displayName = (string?)null, email = (string?)null };
        }
    }

    private static readonly string[] ColumnFacets = { "choice", "number", "currency", "dateTime", "boolean", "personOrGroup", "lookup", "hyperlinkOrPicture", "calculated", "term" };

    // A column's type is the facet it carries; multi-line text is "note".
    private static string ColumnType(JObject col) =>
        col["text"] != null ? ((bool?)col["text"]!["allowMultipleLines"] == true ? "note" : "text")
        : ColumnFacets.FirstOrDefault(f => col[f] != null) ?? "text";

    private static bool IsMultiSelect(JObject col) =>
        (bool?)col["personOrGroup"]?["allowMultipleSelection"] == true || (bool?)col["lookup"]?["allowMultipleValues"] == true
        || (string?)col["choice"]?["displayAs"] == "checkBoxes";

    // The front end's JSON is written by System.Text.Json, so values leave as plain objects.
    private static object? PlainValue(JToken? token) => token switch
    {
        null => null,
        JArray a => a.Select(PlainValue).ToList(),
        JObject o => o.Properties().ToDictionary(p => p.Name, p => PlainValue(p.Value)),
        JValue v => v.Value,
        _ => null,
    };

    /// <summary>Reports the bytes read through it, as an upload sends them.</summary>
    private sealed class ProgressStream(Stream inner, Action<long> progress) : Stream
    {
        private long _done;
        public override bool CanRead => true;
        public override bool CanSeek => false;
        public override bool CanWrite => false;
        public override long Length => inner.Length;
        public override long Position { get => _done; set => throw new NotSupportedException(); }
        public override void Flush() { }
        public override int Read(byte[] buffer, int offset, int count) => Report(inner.Read(buffer, offset, count));
        public override async ValueTask<int> ReadAsync(Memory<byte> buffer, CancellationToken ct = default) => Report(await inner.ReadAsync(buffer, ct));
        public override long Seek(long offset, SeekOrigin origin) => throw new NotSupportedException();
        public override void SetLength(long value) => throw new NotSupportedException();
        public override void Write(byte[] buffer, int offset, int count) => throw new NotSupportedException();

        private int Report(int read)
        {
            _done += read;
            if (read > 0)
                progress(_done);
            return read;
        }
    }
}
