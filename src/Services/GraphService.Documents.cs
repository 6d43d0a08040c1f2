using Elsatra.Models;
using Newtonsoft.Json.Linq;

namespace Elsatra.Services;

public partial class GraphService
{
    public Task<(string WebUrl, string ItemId, string NodeId)> CreateFileWithContentAsync(string parentId, string name, byte[] content, string contentType) => throw new NotImplementedException();
    public Task<(string WebUrl, string ItemId)> UpdateFileContentAsync(string id, byte[] content, string contentType) => throw new NotImplementedException();
    public Task<(string Root, string Display, List<(string Id, string Name, string Path)> Folders)> FindFoldersInAccountAsync(string accountId, string hint) => throw new NotImplementedException();
}
