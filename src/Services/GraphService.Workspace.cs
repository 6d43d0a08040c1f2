using Elsatra.Models;
using Newtonsoft.Json.Linq;

namespace Elsatra.Services;

public partial class GraphService
{
    public Task<string> GetMyDisplayNameAsync() => throw new NotImplementedException();
    public Task<string> GetItemNameAsync(string id) => throw new NotImplementedException();
    public Task<List<TeamsTargetDto>> SearchTeamsTargetsAsync(string q, int top, bool includeChannels) => throw new NotImplementedException();
    public Task<string> ReadFileContentAsync(string fileId) => throw new NotImplementedException();
    public Task<(string Source, string Path)> DescribeFolderAsync(string folderId) => throw new NotImplementedException();
    public Task<List<PersonDto>> SearchPeopleAsync(string name, int top, bool includeDirectory) => throw new NotImplementedException();
    public Task<string> EnumerateFolderAsync(string folderId, int limit) => throw new NotImplementedException();
    public Task<string> GetUpcomingMeetingsAsync() => throw new NotImplementedException();
}
