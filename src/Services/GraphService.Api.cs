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

    private Task<JObject> GetJsonAsync(string path) => throw new NotImplementedException();
    private void WritePersonDiag(string message) { }

    public Task<List<TrailNodeDto>> BuildFolderTrailAsync(string nodeId) => throw new NotImplementedException();
    public Task<List<NodeDto>> GetRootNodesForApiAsync() => throw new NotImplementedException();
    public Task<List<NodeDto>> GetChildrenForApiAsync(string id) => throw new NotImplementedException();
    public Task<HttpResponseMessage> OpenContentResponseForApiAsync(string id) => throw new NotImplementedException();
    public Task<string> GetPreviewUrlAsync(string id) => throw new NotImplementedException();
    public Task UploadFileForApiAsync(string targetId, string name, Stream content, long? length, string contentType) => throw new NotImplementedException();
    public Task<List<FileVersionDto>> GetFileVersionsForApiAsync(string id) => throw new NotImplementedException();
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
    public Task DeleteItemForApiAsync(string id) => throw new NotImplementedException();
    public Task<(byte[] Bytes, string ContentType)?> GetUserPhotoAsync(string id) => throw new NotImplementedException();
    public Task<List<PersonDto>> SearchUsersAsync(string q) => throw new NotImplementedException();
    public Task<List<MetadataFieldDto>> GetMetadataForApiAsync(string id) => throw new NotImplementedException();
    public Task UpdateMetadataForApiAsync(string id, JObject body) => throw new NotImplementedException();
    public Task<string> GetMyDisplayNameAsync() => throw new NotImplementedException();
    public Task<string> GetItemNameAsync(string id) => throw new NotImplementedException();
    public Task<List<TeamsTargetDto>> SearchTeamsTargetsAsync(string q, int top, bool includeChannels) => throw new NotImplementedException();
    public Task<string> ReadFileContentAsync(string fileId) => throw new NotImplementedException();
    public Task<(string Source, string Path)> DescribeFolderAsync(string folderId) => throw new NotImplementedException();
    public Task<List<PersonDto>> SearchPeopleAsync(string name, int top, bool includeDirectory) => throw new NotImplementedException();
    public Task<string> EnumerateFolderAsync(string folderId, int limit) => throw new NotImplementedException();
    public Task<string> GetUpcomingMeetingsAsync() => throw new NotImplementedException();
    public Task<(string WebUrl, string ItemId, string NodeId)> CreateFileWithContentAsync(string parentId, string name, byte[] content, string contentType) => throw new NotImplementedException();
    public Task<(string WebUrl, string ItemId)> UpdateFileContentAsync(string id, byte[] content, string contentType) => throw new NotImplementedException();
    public Task<(string Root, string Display, List<(string Id, string Name, string Path)> Folders)> FindFoldersInAccountAsync(string accountId, string hint) => throw new NotImplementedException();
}
