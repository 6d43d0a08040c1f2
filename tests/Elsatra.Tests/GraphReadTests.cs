/*
 * Reads the stub server's fixed data through the program's node, file, user and search endpoints
 * and compares it with fixed names and ids and with the bytes of files under stubs/data.
 * ChildrenAsync lists one node, IdOf picks a child's id by its name, and PathIdAsync chains the
 * two from a root id to walk the tree by name. These tests assume the listings they read keep the
 * shape the stub data gives them, because other tests write only into fresh folders.
 */
using Newtonsoft.Json.Linq;
using Xunit;

namespace Elsatra.Tests;

[Collection("Elsatra")]
public class GraphReadTests(ElsatraHost host)
{
    /// <summary>
    /// Ids contain ':' and '~', so they are escaped before going into the path.
    /// </summary>
    private async Task<JArray> ChildrenAsync(string id) =>
        (JArray)await host.GetJsonAsync("/api/nodes/children/" + Uri.EscapeDataString(id));

    /// <summary>
    /// First throws when no child has that name, and takes the earliest child when names repeat.
    /// </summary>
    private static string IdOf(JArray nodes, string name) => (string)nodes.First(n => (string?)n["name"] == name)["id"]!;

    private static string[] Names(JToken nodes) => nodes.Select(n => (string)n["name"]!).ToArray();

    /// <summary>
    /// For example, PathIdAsync("onedrive", "Projects", "Budget") lists onedrive, takes the id of
    /// Projects, lists that, and returns the id of Budget.
    /// </summary>
    private async Task<string> PathIdAsync(string root, params string[] names)
    {
        string id = root;
        foreach (var name in names)
            id = IdOf(await ChildrenAsync(id), name);
        return id;
    }

    [Fact]
    public async Task RootListsOneDriveAndTheSitesOfTheUser()
    {
        // With no argument, this signs in the first test user.
        await host.SignInAsAsync();
        var roots = (JArray)await host.GetJsonAsync("/api/nodes/root");
        // Assert.Equal compares the sequences in order, so OneDrive has to come first and then the
        // two sites in this order; the marketing site is reported with the type team.
        Assert.Equal(new[] { "onedrive", "site:site-hr", "site:site-mkt" }, roots.Select(r => (string)r["id"]!));
        Assert.Equal(new[] { "onedrive", "site", "team" }, roots.Select(r => (string)r["type"]!));

        await host.SignInAsAsync(ElsatraHost.Pat);
        // The second test user has no sites, so only OneDrive is listed.
        Assert.Equal(new[] { "onedrive" }, ((JArray)await host.GetJsonAsync("/api/nodes/root")).Select(r => (string)r["id"]!));
    }

    [Fact]
    public async Task ChildrenOfOneDriveSiteAndFolder()
    {
        await host.SignInAsAsync();
        var onedrive = await ChildrenAsync("onedrive");
        Assert.Equal(new[] { "Notes", "Projects" }, Names(onedrive));
        // A folder id holds the drive id after "folder:" and the item id after the tilde.
        Assert.StartsWith("folder:adele-od~", IdOf(onedrive, "Projects"));
        // Two, matching the Budget folder and costs.csv that the Projects listing shows below.
        Assert.Equal(2, (int)onedrive.First(n => (string?)n["name"] == "Projects")["itemCount"]!);

        var libraries = await ChildrenAsync("site:site-hr");
        Assert.Equal("library:hr-docs", (string)libraries.Single()["id"]!);
        Assert.Equal("library", (string)libraries.Single()["type"]!);

        var projects = await ChildrenAsync(IdOf(onedrive, "Projects"));
        Assert.Equal(new[] { "Budget", "costs.csv" }, Names(projects));
        var costs = projects.First(n => (string?)n["name"] == "costs.csv");
        Assert.Equal("file", (string)costs["type"]!);
        // The size is compared with the real file in the stub data, so editing that file does not
        // break the test.
        Assert.Equal(new FileInfo(Path.Combine(ElsatraHost.Root, "stubs/data/drives/adele-od/Projects/costs.csv")).Length, (long)costs["size"]!);
        Assert.EndsWith("/Projects/costs.csv", (string)costs["webDavUrl"]!);
    }

    [Fact]
    public async Task TrailRunsFromTheRootToTheNode()
    {
        await host.SignInAsAsync();
        string budget = await PathIdAsync("onedrive", "Projects", "Budget");
        // The trail runs from the OneDrive root down to the node itself, so the first and last ids
        // are known in advance.
        var trail = await host.GetJsonAsync("/api/nodes/trail?nodeId=" + Uri.EscapeDataString(budget));
        Assert.Equal(new[] { "OneDrive", "Projects", "Budget" }, Names(trail));
        Assert.Equal(new[] { "onedrive", budget }, new[] { (string)trail[0]!["id"]!, (string)trail[2]!["id"]! });

        string policies = await PathIdAsync("library:hr-docs", "Policies");
        trail = await host.GetJsonAsync("/api/nodes/trail?nodeId=" + Uri.EscapeDataString(policies));
        // For a library item the trail starts at the site, then passes through the library before
        // reaching the folder.
        Assert.Equal(new[] { "site:site-hr", "library:hr-docs", policies }, trail.Select(n => (string)n["id"]!));
        Assert.Equal("Human Resources", (string)trail[0]!["name"]!);
    }

    [Fact]
    public async Task ContentReturnsTheFileBytesAndPreviewAUrl()
    {
        await host.SignInAsAsync();
        string costs = await PathIdAsync("onedrive", "Projects", "costs.csv");
        var content = await host.Http.GetAsync("/api/nodes/content?id=" + Uri.EscapeDataString(costs));
        Assert.Equal("text/csv", content.Content.Headers.ContentType?.MediaType);
        // The body has to equal the stub file byte for byte.
        Assert.Equal(File.ReadAllBytes(Path.Combine(ElsatraHost.Root, "stubs/data/drives/adele-od/Projects/costs.csv")),
            await content.Content.ReadAsByteArrayAsync());

        var preview = await host.GetJsonAsync("/api/nodes/preview?id=" + Uri.EscapeDataString(costs));
        // The preview is a JSON object whose url has to be an absolute https address.
        Assert.True(Uri.TryCreate((string?)preview["url"], UriKind.Absolute, out var url) && url.Scheme == "https", preview.ToString());
    }

    [Fact]
    public async Task VersionsListNewestFirstWithWhoChangedThem()
    {
        await host.SignInAsAsync();
        string welcome = await PathIdAsync("library:hr-docs", "Onboarding", "welcome.txt");
        // Newest first, so the last entry is version "1.0" and the first entry has the later
        // lastModified.
        var versions = await host.GetJsonAsync($"/api/files/{Uri.EscapeDataString(welcome)}/versions");
        Assert.True(versions.Count() >= 2);
        var oldest = versions.Last();
        Assert.Equal("1.0", (string)oldest["id"]!);
        Assert.Equal("Megan Bowen", (string)oldest["modifiedBy"]!);
        Assert.True(DateTimeOffset.Parse((string)versions.First()["lastModified"]!) > DateTimeOffset.Parse((string)oldest["lastModified"]!));
    }

    [Fact]
    public async Task PermissionsOfALibraryAndOfAReadOnlyFolder()
    {
        await host.SignInAsAsync();
        var library = await host.GetJsonAsync("/api/nodes/permissions/" + Uri.EscapeDataString("library:hr-docs"));
        // The library allows adding, editing and deleting, while the Policies folder inside it
        // allows none of the three.
        Assert.Equal(new[] { true, true, true }, new[] { (bool)library["canAddItems"]!, (bool)library["canEditItems"]!, (bool)library["canDeleteItems"]! });

        string policies = await PathIdAsync("library:hr-docs", "Policies");
        var folder = await host.GetJsonAsync("/api/nodes/permissions/" + Uri.EscapeDataString(policies));
        Assert.Equal(new[] { false, false, false }, new[] { (bool)folder["canAddItems"]!, (bool)folder["canEditItems"]!, (bool)folder["canDeleteItems"]! });
    }

    [Fact]
    public async Task PhotoIsAnImageOrNotFound()
    {
        await host.SignInAsAsync();
        // The first user id has a photo in the stub data, whose bytes must come back as PNG; the
        // second has none and gets 404.
        var adele = await host.Http.GetAsync("/api/users/a11ce000-0000-4000-8000-000000000001/photo");
        Assert.Equal("image/png", adele.Content.Headers.ContentType?.MediaType);
        Assert.Equal(File.ReadAllBytes(Path.Combine(ElsatraHost.Root, "stubs/data/photos/adele.png")), await adele.Content.ReadAsByteArrayAsync());

        var megan = await host.Http.GetAsync("/api/users/a11ce000-0000-4000-8000-000000000002/photo");
        Assert.Equal(404, (int)megan.StatusCode);
    }

    [Fact]
    public async Task UserSearchFindsByPartOfTheNameWithinTheOrganisation()
    {
        await host.SignInAsAsync();
        // "bow" is only part of a name and still finds exactly one user, while a search for the
        // second test user's name finds no one.
        var found = await host.GetJsonAsync("/api/users/search?q=bow");
        Assert.Equal("megan@contoso.example", (string)found.Single()["email"]!);
        Assert.Empty(await host.GetJsonAsync("/api/users/search?q=pat"));
    }

    [Fact]
    public async Task SearchFindsFilesByPartOfTheirNameInOneDriveAndASite()
    {
        await host.SignInAsAsync();
        // First picks the named hit among what may be several matches for "budg".
        var budget = (await host.GetJsonAsync("/api/search?q=budg")).First(r => (string?)r["fileName"] == "budget-q3.txt");
        Assert.Equal("OneDrive", (string)budget["source"]!);
        // The nodeId of a search hit has to equal the id reached by walking the tree.
        Assert.Equal(await PathIdAsync("onedrive", "Projects", "Budget", "budget-q3.txt"), (string)budget["nodeId"]!);

        var leave = (await host.GetJsonAsync("/api/search?q=leave")).First(r => (string?)r["fileName"] == "leave-policy.txt");
        Assert.Equal("SharePoint", (string)leave["source"]!);
        Assert.Equal("Policies", (string)leave["parentFolderName"]!);
    }

    [Fact]
    public async Task MalformedIdIs400AndMissingItemIs404()
    {
        await host.SignInAsAsync();
        // A 400 comes from an unknown prefix, from a folder id with nothing after the drive, and
        // from asking for a site's content; the 404 paths use well-formed ids of items that do not
        // exist.
        foreach (var path in new[] { "/api/nodes/children/bogus", "/api/nodes/trail?nodeId=folder:adele-od", "/api/nodes/content?id=site:site-hr" })
            Assert.Equal(400, (int)(await host.Http.GetAsync(path)).StatusCode);
        foreach (var path in new[] { "/api/nodes/content?id=file:adele-od~01MISSING", "/api/nodes/preview?id=file:adele-od~01MISSING" })
            Assert.Equal(404, (int)(await host.Http.GetAsync(path)).StatusCode);
    }
}
