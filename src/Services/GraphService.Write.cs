using Elsatra.Models;
using Newtonsoft.Json.Linq;

namespace Elsatra.Services;

public partial class GraphService
{
    public Task UploadFileForApiAsync(string targetId, string name, Stream content, long? length, string contentType) => throw new NotImplementedException();
    public Task RestoreFileVersionForApiAsync(string id, string versionId) => throw new NotImplementedException();
    public Task<string> CreateFolderForApiAsync(string parentId, string name) => throw new NotImplementedException();
    public Task CreateFileForApiAsync(string parentId, string name) => throw new NotImplementedException();
    public Task<PasteResult> MoveItemAsync(string id, string destParentId, string? conflictBehavior = null) => throw new NotImplementedException();
    public Task<PasteResult> CopyItemAsync(string id, string destParentId, string name, string? conflictBehavior = null) => throw new NotImplementedException();
    public Task<PasteStatus> GetPasteStatusAsync(string operationId) => throw new NotImplementedException();
    public Task<(string Name, long Size, bool IsFolder)> GetItemMetaForAccountAsync(string accountId, string id) => throw new NotImplementedException();
    public Task<bool> DestNameExistsAsync(string? accountId, string destParentId, string name) => throw new NotImplementedException();
    public Task CrossTenantCopyFileAsync(string srcAccountId, string srcId, string? destAccountId, string destParentId, string name, long size,
        string conflictBehavior, Action<long> progress, CancellationToken ct) => throw new NotImplementedException();
    public Task RenameItemAsync(string id, string name) => throw new NotImplementedException();
    public Task<List<MetadataFieldDto>> GetMetadataForApiAsync(string id) => throw new NotImplementedException();
    public Task UpdateMetadataForApiAsync(string id, JObject body) => throw new NotImplementedException();
}
