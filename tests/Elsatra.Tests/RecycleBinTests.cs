using Newtonsoft.Json.Linq;
using Xunit;

namespace Elsatra.Tests;

[Collection("Elsatra")]
public class RecycleBinTests(ElsatraHost host)
{
    private async Task<JToken?> ChildNamedAsync(string parentId, string name) =>
        ((JArray)await host.GetJsonAsync("/api/nodes/children/" + Uri.EscapeDataString(parentId)))
            .FirstOrDefault(c => (string?)c["name"] == name);

    [Fact]
    public async Task DeletedFileIsListedWithItsOriginAndRestoredToItsFolder()
    {
        await host.SignInAsAsync(ElsatraHost.Adele);
        string folderId = (string)(await ChildNamedAsync("library:hr-docs", "Onboarding"))!["id"]!;
        string name = $"recycle-{Guid.NewGuid():N}.txt";
        var upload = await host.Http.PostAsync($"/api/nodes/upload?targetId={Uri.EscapeDataString(folderId)}&name={name}",
            new StringContent("thirteen byte"));
        Assert.True(upload.IsSuccessStatusCode, await upload.Content.ReadAsStringAsync());
        string fileId = (string)(await ChildNamedAsync(folderId, name))!["id"]!;

        var (status, body) = await host.SendJsonAsync(HttpMethod.Delete, "/api/nodes/" + Uri.EscapeDataString(fileId));
        Assert.True(status == 204, $"{status} {body}");
        Assert.Null(await ChildNamedAsync(folderId, name));

        var bin = (JArray)await host.GetJsonAsync("/api/recyclebin/library:hr-docs");
        var entry = bin.Single(e => (string?)e["name"] == name);
        Assert.EndsWith("/Documents/Onboarding", (string)entry["originalLocation"]!);
        Assert.Equal("Adele Vance", (string?)entry["deletedBy"]);
        Assert.Equal(13, (long)entry["size"]!);
        Assert.NotNull((DateTime?)entry["deletedDateTime"]);

        (status, body) = await host.SendJsonAsync(HttpMethod.Post, $"/api/recyclebin/library:hr-docs/{entry["id"]}/restore");
        Assert.True(status == 204, $"{status} {body}");
        Assert.NotNull(await ChildNamedAsync(folderId, name));
        Assert.DoesNotContain((JArray)await host.GetJsonAsync("/api/recyclebin/library:hr-docs"), e => (string?)e["name"] == name);
    }

    [Fact]
    public async Task UnknownItemsAndRootsAreRefusedWithAnError()
    {
        await host.SignInAsAsync(ElsatraHost.Adele);
        var (status, body) = await host.SendJsonAsync(HttpMethod.Post, $"/api/recyclebin/onedrive/{Guid.NewGuid()}/restore");
        Assert.Equal(500, status);
        Assert.Contains("expected range", (string?)body["error"]);

        // A library root is not a deletable item; an item id the drive does not hold is Graph's 404.
        (status, _) = await host.SendJsonAsync(HttpMethod.Delete, "/api/nodes/library:hr-docs");
        Assert.Equal(400, status);
        (status, _) = await host.SendJsonAsync(HttpMethod.Delete, "/api/nodes/" + Uri.EscapeDataString("file:hr-docs~01NOSUCHITEM"));
        Assert.Equal(404, status);
    }

    [Fact]
    public async Task RecycleBinOfASiteTheUserIsNotAMemberOfIsForbidden()
    {
        await host.SignInAsAsync(ElsatraHost.Pat);
        var (status, body) = await host.SendJsonAsync(HttpMethod.Get, "/api/recyclebin/library:hr-docs");
        Assert.True(status == 403, $"{status} {body}");
        (status, _) = await host.SendJsonAsync(HttpMethod.Post, $"/api/recyclebin/library:hr-docs/{Guid.NewGuid()}/restore");
        Assert.Equal(403, status);
    }
}
