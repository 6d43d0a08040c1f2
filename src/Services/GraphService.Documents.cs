using System.Net.Http.Headers;
using Elsatra.Models;
using Newtonsoft.Json.Linq;

namespace Elsatra.Services;

public partial class GraphService
{
    /// <summary>
    /// Uploads a new file with the given bytes into a folder; a name already taken there gets a
    /// numbered name instead of replacing the file.
    /// </summary>
    public async Task<(string WebUrl, string ItemId, string NodeId)> CreateFileWithContentAsync(string parentId, string name, byte[] content, string contentType)
    {
        var parent = ParseNodeId(parentId);
        var item = await PutContentAsync(
            $"{parent.ItemPath}:/{Uri.EscapeDataString(name)}:/content?@microsoft.graph.conflictBehavior=rename", content, contentType);
        string driveId = (string?)item["parentReference"]?["driveId"] ?? parent.DriveId;
        return ((string?)item["webUrl"] ?? string.Empty, (string)item["id"]!, $"file:{driveId}~{item["id"]}");
    }

    /// <summary>Replaces a file's content; Graph keeps the old content as an earlier version.</summary>
    public async Task<(string WebUrl, string ItemId)> UpdateFileContentAsync(string id, byte[] content, string contentType)
    {
        var node = ParseNodeId(id);
        if (node.Kind != "file")
            throw new ArgumentException($"'{id}' is not a file.");
        var item = await PutContentAsync($"{node.ItemPath}/content", content, contentType);
        return ((string?)item["webUrl"] ?? string.Empty, (string)item["id"]!);
    }

    private async Task<JObject> PutContentAsync(string path, byte[] content, string contentType)
    {
        var body = new ByteArrayContent(content);
        body.Headers.ContentType = MediaTypeHeaderValue.Parse(contentType);
        using var response = await SendAsync(HttpMethod.Put, path, body);
        return JObject.Parse(await response.Content.ReadAsStringAsync());
    }

    /// <summary>
    /// With another signed-in account's token: the node id of its OneDrive root, and the folders
    /// of that OneDrive whose name matches the hint (exact names first, else names containing it).
    /// </summary>
    public async Task<(string Root, string Display, List<(string Id, string Name, string Path)> Folders)> FindFoldersInAccountAsync(string accountId, string hint)
    {
        var root = await SendJsonAsync(HttpMethod.Get, "/me/drive/root", accountId: accountId);
        string driveId = (string)root["parentReference"]!["driveId"]!;
        string rootId = (string)root["id"]!;
        var folders = new List<(string Id, string Name, string Path)>();
        hint = (hint ?? string.Empty).Trim();
        if (hint.Length == 0)
            return ($"folder:{driveId}~{rootId}", "OneDrive", folders);

        // A breadth-first walk of the drive's folders.
        var queue = new Queue<(string Id, string Path)>();
        queue.Enqueue((rootId, string.Empty));
        while (queue.Count > 0)
        {
            var (folderId, folderPath) = queue.Dequeue();
            foreach (var child in await GetAllPagesAsync($"/drives/{driveId}/items/{folderId}/children?$select=id,name,folder", accountId))
            {
                if (child["folder"] == null) continue;
                string childName = (string)child["name"]!;
                string childPath = folderPath + "/" + childName;
                if (childName.Contains(hint, StringComparison.OrdinalIgnoreCase))
                    folders.Add(($"folder:{driveId}~{child["id"]}", childName, childPath));
                queue.Enqueue(((string)child["id"]!, childPath));
            }
        }
        var exact = folders.Where(f => string.Equals(f.Name, hint, StringComparison.OrdinalIgnoreCase)).ToList();
        return ($"folder:{driveId}~{rootId}", "OneDrive", exact.Count > 0 ? exact : folders);
    }
}
