namespace Elsatra.Services;

public partial class GraphService
{
    /// <summary>
    /// Deletes a file or folder; Graph moves it to its site's recycle bin. Only file and folder
    /// nodes can be deleted: a OneDrive, site or library root is refused as a bad id.
    /// </summary>
    public async Task DeleteItemForApiAsync(string id)
    {
        var node = ParseNodeId(id);
        if (node.Kind != "file" && node.Kind != "folder")
            throw new ArgumentException($"'{id}' is not a file or folder; only those can be deleted.");
        using var _ = await SendAsync(HttpMethod.Delete, node.ItemPath);
    }
}
