/*
 * Integration tests drive the running host through its HTTP API as signed-in users. They upload a
 * file, delete it, find it in the library's recycle bin with its origin, size and deleter, and
 * restore it. They also check that bad deletes, bad restores and a visitor's bin access are
 * refused with the expected status codes. Each test signs in first, since every call depends on
 * the host's current user, and finds nodes by name through ChildNamedAsync.
 */
using Newtonsoft.Json.Linq;
using Xunit;

namespace Elsatra.Tests;

[Collection("Elsatra")]
public class RecycleBinTests(ElsatraHost host)
{
    /// <summary>
    /// Lists the parent's children and returns the first whose name matches exactly, or null when
    /// none does, so tests can assert absence as well as fetch ids; the parent id is escaped
    /// because ids such as library:hr-docs contain a colon.
    /// </summary>
    private async Task<JToken?> ChildNamedAsync(string parentId, string name) =>
        ((JArray)await host.GetJsonAsync("/api/nodes/children/" + Uri.EscapeDataString(parentId)))
            .FirstOrDefault(c => (string?)c["name"] == name);

    [Fact]
    public async Task DeletedFileIsListedWithItsOriginAndRestoredToItsFolder()
    {
        await host.SignInAsAsync(ElsatraHost.Adele);
        string folderId = (string)(await ChildNamedAsync("library:hr-docs", "Onboarding"))!["id"]!;
        // A fresh GUID name keeps repeated runs from colliding with earlier uploads or bin
        // entries, which the Single lookup below relies on.
        string name = $"recycle-{Guid.NewGuid():N}.txt";
        // The body "thirteen byte" is 13 ASCII characters, the size the bin entry is later checked
        // against.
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
    public async Task UnknownItemsRootsAndReadOnlyFilesAreRefused()
    {
        await host.SignInAsAsync(ElsatraHost.Adele);
        // A random GUID names no item in the bin, so this restore must fail.
        var (status, body) = await host.SendJsonAsync(HttpMethod.Post, $"/api/recyclebin/library:hr-docs/{Guid.NewGuid()}/restore");
        // An error answer, not a crash.
        Assert.Equal(500, status);
        Assert.False(string.IsNullOrEmpty((string?)body["error"]));

        // A library root is no deletable item; an item the drive does not hold is Graph's 404,
        // one in a read-only folder Graph's 403.
        Assert.Equal(400, (await host.SendJsonAsync(HttpMethod.Delete, "/api/nodes/library:hr-docs")).Status);
        Assert.Equal(404, (await host.SendJsonAsync(HttpMethod.Delete, "/api/nodes/" + Uri.EscapeDataString("file:hr-docs~01NOSUCHITEM"))).Status);
        string policies = (string)(await ChildNamedAsync("library:hr-docs", "Policies"))!["id"]!;
        string policy = (string)(await ChildNamedAsync(policies, "leave-policy.txt"))!["id"]!;
        Assert.Equal(403, (await host.SendJsonAsync(HttpMethod.Delete, "/api/nodes/" + Uri.EscapeDataString(policy))).Status);
        // The refused delete must leave the file in its folder.
        Assert.NotNull(await ChildNamedAsync(policies, "leave-policy.txt"));
    }

    [Fact]
    public async Task VisitorOfTheSiteIsRefusedItsRecycleBin()
    {
        // Megan only visits the HR site: Graph shows her its library, SharePoint refuses her its bin.
        await host.SignInAsAsync("megan@contoso.example");
        Assert.Equal(403, (await host.SendJsonAsync(HttpMethod.Get, "/api/recyclebin/library:hr-docs")).Status);
        Assert.Equal(403, (await host.SendJsonAsync(HttpMethod.Post, $"/api/recyclebin/library:hr-docs/{Guid.NewGuid()}/restore")).Status);
    }
}
