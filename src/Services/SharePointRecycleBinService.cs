using Elsatra.Models;

namespace Elsatra.Services;

/// <summary>Reads and restores a SharePoint site's recycle bin through SharePoint REST.</summary>
public class SharePointRecycleBinService
{
    private readonly AuthManager _auth;

    public SharePointRecycleBinService(AuthManager auth)
    {
        _auth = auth;
    }

    public Task<List<RecycleBinItemDto>> GetRecycleBinAsync(string sourceId) => throw new NotImplementedException();
    public Task<List<RecycleBinItemDto>> GetRecycleBinForDriveAsync(string driveId) => throw new NotImplementedException();
    public Task RestoreAsync(string sourceId, string itemId) => throw new NotImplementedException();
    public Task RestoreForDriveAsync(string driveId, string itemId) => throw new NotImplementedException();
}
