/*
 * Exercises the write endpoints (create, upload, paste, rename, version restore, metadata and
 * cross-account copy) against the stub server, each test working in a new, uniquely named folder
 * so tests and runs never see each other's files. Uploads send the raw file as the request body,
 * and results are read back through child listings and content downloads. A paste that copies
 * returns an operation id, which CopyOutcomeAsync polls. A cross-copy streams newline-delimited
 * JSON, and CrossCopyAsync keeps only its final line.
 */
using System.Text;
using Newtonsoft.Json.Linq;
using Xunit;

namespace Elsatra.Tests;

[Collection("Elsatra")]
public class GraphWriteTests(ElsatraHost host)
{
    /// <summary>
    /// For example, Unique("gw") gives "gw-" followed by eight hex characters.
    /// </summary>
    private static string Unique(string stem) => $"{stem}-{Guid.NewGuid().ToString("N")[..8]}";

    // Work goes into folders of the Marketing library, whose listing no other test pins down.
    private async Task<string> NewFolderAsync(string parentId = "library:mkt-docs")
    {
        // Returns the id of the new folder; any status other than 200 fails the calling test.
        var (status, body) = await host.SendJsonAsync(HttpMethod.Post, "/api/nodes/create", new { parentId, name = Unique("gw"), kind = "folder" });
        Assert.Equal(200, status);
        return (string)body["id"]!;
    }

    private async Task UploadAsync(string targetId, string name, HttpContent content)
    {
        // The target and the file name travel in the query string, and the body is the file
        // content itself.
        var resp = await host.Http.PostAsync($"/api/nodes/upload?targetId={Uri.EscapeDataString(targetId)}&name={Uri.EscapeDataString(name)}", content);
        Assert.True(resp.IsSuccessStatusCode, await resp.Content.ReadAsStringAsync());
    }

    private async Task<JArray> ChildrenAsync(string id) => (JArray)await host.GetJsonAsync("/api/nodes/children/" + Uri.EscapeDataString(id));

    private async Task<string> IdOfAsync(string parentId, string name) =>
        (string)(await ChildrenAsync(parentId)).Single(c => (string?)c["name"] == name)["id"]!;

    /// <summary>
    /// GetByteArrayAsync throws on a non-success status, which fails the test.
    /// </summary>
    private Task<byte[]> ContentAsync(string id) => host.Http.GetByteArrayAsync("/api/nodes/content?id=" + Uri.EscapeDataString(id));

    [Fact]
    public async Task UploadStreamsSmallAndLargeFilesThatReadBackTheSame()
    {
        await host.SignInAsAsync();
        string folder = await NewFolderAsync();
        // StringContent knows its length, so this upload goes out with a Content-Length header.
        await UploadAsync(folder, "note.txt", new StringContent("a small note"));
        // 5 MB with no length: spooled, then sent through an upload session in chunks.
        var big = new byte[5_000_000];
        // The fixed seed 7 makes the 5,000,000 bytes the same on every run.
        new Random(7).NextBytes(big);
        // StreamContent cannot compute a length for a stream that does not seek, so HttpClient
        // sends the body chunked.
        await UploadAsync(folder, "big.bin", new StreamContent(new NoLengthStream(big)));

        Assert.Equal("a small note", Encoding.UTF8.GetString(await ContentAsync(await IdOfAsync(folder, "note.txt"))));
        // Assert.Equal on byte arrays compares every byte.
        Assert.Equal(big, await ContentAsync(await IdOfAsync(folder, "big.bin")));
    }

    [Fact]
    public async Task CreateMakesFoldersAndEmptyFilesAndRefusesAClash()
    {
        await host.SignInAsAsync();
        string folder = await NewFolderAsync();
        // A folder made in the Marketing library gets an id starting with folder:mkt-docs~.
        Assert.StartsWith("folder:mkt-docs~", folder);
        var (status, _) = await host.SendJsonAsync(HttpMethod.Post, "/api/nodes/create", new { parentId = folder, name = "empty.txt", kind = "file" });
        Assert.Equal(200, status);
        var (sub, body) = await host.SendJsonAsync(HttpMethod.Post, "/api/nodes/create", new { parentId = folder, name = "Sub", kind = "folder" });
        Assert.Equal(200, sub);

        var children = await ChildrenAsync(folder);
        Assert.Equal(0, (long)children.Single(c => (string?)c["name"] == "empty.txt")["size"]!);
        // The id returned by create has to be the same id the listing shows.
        Assert.Equal((string)body["id"]!, (string)children.Single(c => (string?)c["name"] == "Sub")["id"]!);
        // Graph's 409 (nameAlreadyExists) reaches the caller as 400.
        var (clash, error) = await host.SendJsonAsync(HttpMethod.Post, "/api/nodes/create", new { parentId = folder, name = "EMPTY.txt", kind = "file" });
        Assert.Equal(400, clash);
        Assert.Contains("already exists", (string)error["error"]!);
    }

    [Fact]
    public async Task PasteCopiesThroughTheMonitorAndMovesAtOnce()
    {
        await host.SignInAsAsync();
        string from = await NewFolderAsync(), to = await NewFolderAsync();
        await UploadAsync(from, "doc.txt", new StringContent("copy me"));
        string doc = await IdOfAsync(from, "doc.txt");

        var (_, copy) = await host.SendJsonAsync(HttpMethod.Post, "/api/nodes/paste", new { action = "copy", sourceNodeId = doc, destParentId = to });
        // A copy is not finished when paste returns; the response carries an operationId for the
        // status endpoint.
        Assert.False((bool)copy["completed"]!);
        Assert.Equal("completed", await CopyOutcomeAsync(copy));
        Assert.Equal("copy me", Encoding.UTF8.GetString(await ContentAsync(await IdOfAsync(to, "doc.txt"))));

        // Copying onto the same name: "fail" is refused at once, "rename" picks a free name.
        var (failed, _) = await host.SendJsonAsync(HttpMethod.Post, "/api/nodes/paste", new { action = "copy", sourceNodeId = doc, destParentId = to, conflictBehavior = "fail" });
        Assert.Equal(400, failed);
        var (_, renamed) = await host.SendJsonAsync(HttpMethod.Post, "/api/nodes/paste", new { action = "copy", sourceNodeId = doc, destParentId = to, conflictBehavior = "rename" });
        Assert.Equal("completed", await CopyOutcomeAsync(renamed));

        // The cut uses "rename" too. Trace: the folder to already holds doc.txt and doc 1.txt from
        // the two copies, so the moved file becomes doc 2.txt.
        var (moved, cut) = await host.SendJsonAsync(HttpMethod.Post, "/api/nodes/paste", new { action = "cut", sourceNodeId = doc, destParentId = to, conflictBehavior = "rename" });
        Assert.Equal(200, moved);
        // Unlike a copy, a move reports completed at once.
        Assert.True((bool)cut["completed"]!);
        Assert.Empty(await ChildrenAsync(from));
        // Under ordinal order a space (0x20) sorts before '.' (0x2E), so "doc 1.txt" and "doc
        // 2.txt" come before "doc.txt".
        Assert.Equal(new[] { "doc 1.txt", "doc 2.txt", "doc.txt" }, (await ChildrenAsync(to)).Select(c => (string)c["name"]!).Order(StringComparer.Ordinal));
        // An operation id that is not known gets 404.
        Assert.Equal(404, (await host.SendJsonAsync(HttpMethod.Get, "/api/nodes/paste-status/no-such-operation")).Status);
    }

    // Polls a copy's status until it is no longer in progress.
    private async Task<string> CopyOutcomeAsync(JToken paste)
    {
        // Polls every 100 ms and returns the first status that is not inProgress. After the 51st
        // read (i == 50), about 5 s, it returns inProgress itself, so the caller's assertion fails
        // instead of the loop running forever.
        for (int i = 0; ; i++)
        {
            // The operationId goes into the path without escaping.
            string status = (string)(await host.GetJsonAsync("/api/nodes/paste-status/" + paste["operationId"]))["status"]!;
            if (status != "inProgress" || i == 50)
                return status;
            await Task.Delay(100);
        }
    }

    [Fact]
    public async Task RenameChangesTheName()
    {
        await host.SignInAsAsync();
        string folder = await NewFolderAsync();
        await UploadAsync(folder, "draft.txt", new StringContent("text"));
        var (status, _) = await host.SendJsonAsync(HttpMethod.Post, "/api/nodes/rename", new { nodeId = await IdOfAsync(folder, "draft.txt"), name = "final.txt" });
        Assert.Equal(200, status);
        // Single also checks that renaming left exactly one child behind.
        Assert.Equal("final.txt", (string)(await ChildrenAsync(folder)).Single()["name"]!);
    }

    [Fact]
    public async Task ASecondUploadIsAVersionAndRestoringTheFirstMakesItNewest()
    {
        await host.SignInAsAsync();
        string folder = await NewFolderAsync();
        await UploadAsync(folder, "plan.txt", new StringContent("first"));
        // A second upload under the same name adds a version to the same file instead of making a
        // new item.
        await UploadAsync(folder, "plan.txt", new StringContent("second"));
        string id = await IdOfAsync(folder, "plan.txt");
        var versions = (JArray)await host.GetJsonAsync($"/api/files/{Uri.EscapeDataString(id)}/versions");
        Assert.Equal(2, versions.Count);

        // Last is the oldest version. Restoring it returns 204 with no body.
        var (status, _) = await host.SendJsonAsync(HttpMethod.Post, $"/api/files/{Uri.EscapeDataString(id)}/versions/{versions.Last()["id"]}/restore");
        Assert.Equal(204, status);
        Assert.Equal("first", Encoding.UTF8.GetString(await ContentAsync(id)));
        // Restoring adds a third version instead of dropping the second.
        Assert.Equal(3, ((JArray)await host.GetJsonAsync($"/api/files/{Uri.EscapeDataString(id)}/versions")).Count);
    }

    [Fact]
    public async Task MetadataReadsColumnsAndWritesTextAndPersonFields()
    {
        await host.SignInAsAsync();
        string name = Unique("meta") + ".txt";
        // Uploaded straight into the HR library, whose items carry the Department and Reviewer
        // columns.
        await UploadAsync("library:hr-docs", name, new StringContent("hr file"));
        string url = $"/api/files/{Uri.EscapeDataString(await IdOfAsync("library:hr-docs", name))}/metadata";

        var fields = (JArray)await host.GetJsonAsync(url);
        Assert.Equal("text", (string)fields.Single(f => (string?)f["name"] == "Department")["fieldType"]!);
        Assert.Equal("personOrGroup", (string)fields.Single(f => (string?)f["name"] == "Reviewer")["fieldType"]!);

        // Field names as the columns spell them (a JSON serializer would camel-case them).
        var (status, _) = await host.SendJsonAsync(HttpMethod.Patch, url, new JObject
        {
            ["Department"] = "People Ops",
            ["Reviewer"] = new JObject { ["email"] = "megan@contoso.example", ["displayName"] = "Megan Bowen" },
        }.ToString());
        // A successful metadata update returns 204 with no body.
        Assert.Equal(204, status);
        fields = (JArray)await host.GetJsonAsync(url);
        Assert.Equal("People Ops", (string)fields.Single(f => (string?)f["name"] == "Department")["currentValue"]!);
        // A person field reads back as an object holding displayName and email.
        var reviewer = fields.Single(f => (string?)f["name"] == "Reviewer")["currentValue"]!;
        Assert.Equal("Megan Bowen", (string)reviewer["displayName"]!);
        Assert.Equal("megan@contoso.example", (string)reviewer["email"]!);

        // A column name that the library does not have gets 400.
        Assert.Equal(400, (await host.SendJsonAsync(HttpMethod.Patch, url, "{\"NoSuchColumn\": \"x\"}")).Status);
    }

    [Fact]
    public async Task CrossCopyBringsFilesFromTheOtherAccountAndReportsConflicts()
    {
        await host.SignInAsAsync(ElsatraHost.Pat);
        // Passing "onedrive" as the parent puts the source folder in the second test user's
        // OneDrive.
        string source = await NewFolderAsync("onedrive");
        await UploadAsync(source, "a.txt", new StringContent("from pat"));
        await UploadAsync(source, "b.txt", new StringContent("also from pat"));
        // Each item is sent as an id and name pair.
        var items = (await ChildrenAsync(source)).Select(c => new { id = (string)c["id"]!, name = (string)c["name"]! }).ToArray();
        // The second account's id tells cross-copy which signed-in account to read the files from.
        string patId = (string)((JArray)await host.GetJsonAsync("/api/auth/accounts")).Single(a => (string?)a["email"] == ElsatraHost.Pat)["id"]!;

        await host.SignInAsAsync(ElsatraHost.Adele);
        string dest = await NewFolderAsync();
        // Copies the second account's files into a Marketing folder of the first account, which is
        // active by then.
        var done = await CrossCopyAsync(new { sourceAccountId = patId, destParentId = dest, items });
        Assert.Equal(2, (int)done["copied"]!);
        Assert.Equal("from pat", Encoding.UTF8.GetString(await ContentAsync(await IdOfAsync(dest, "a.txt"))));

        // The same two names already exist in dest, so with "fail" nothing is copied and both
        // names come back as conflicts, in the order the items were sent.
        done = await CrossCopyAsync(new { sourceAccountId = patId, destParentId = dest, items, conflictBehavior = "fail" });
        Assert.Equal(0, (int)done["copied"]!);
        Assert.Equal(new[] { "a.txt", "b.txt" }, done["conflicts"]!.Select(c => (string)c["name"]!));
    }

    private async Task<JToken> CrossCopyAsync(object body)
    {
        // The response has to be newline-delimited JSON. Splitting on '\n' and dropping empty
        // entries removes the trailing newline, each remaining line is parsed, and the last one
        // has to have the type "done". Earlier lines are not checked.
        var resp = await host.Http.PostAsync("/api/nodes/cross-copy", System.Net.Http.Json.JsonContent.Create(body));
        Assert.Equal("application/x-ndjson", resp.Content.Headers.ContentType?.MediaType);
        var lines = (await resp.Content.ReadAsStringAsync()).Split('\n', StringSplitOptions.RemoveEmptyEntries).Select(JToken.Parse).ToList();
        Assert.Equal("done", (string)lines.Last()["type"]!);
        return lines.Last();
    }

    [Fact]
    public async Task ErrorsReachTheCallerAs400Or404()
    {
        await host.SignInAsAsync();
        // An upload with no name gets 400.
        Assert.Equal(400, (int)(await host.Http.PostAsync("/api/nodes/upload?targetId=onedrive", new StringContent("x"))).StatusCode);
        // A paste with no destination, whose source is a root, gets 400.
        Assert.Equal(400, (await host.SendJsonAsync(HttpMethod.Post, "/api/nodes/paste", new { action = "copy", sourceNodeId = "onedrive" })).Status);
        // A rename with no new name gets 400.
        Assert.Equal(400, (await host.SendJsonAsync(HttpMethod.Post, "/api/nodes/rename", new { nodeId = "file:adele-od~x" })).Status);
        // Creating directly under a site gets 400; folders are made in libraries or in folders.
        Assert.Equal(400, (await host.SendJsonAsync(HttpMethod.Post, "/api/nodes/create", new { parentId = "site:site-hr", name = "x", kind = "folder" })).Status);

        string folder = await NewFolderAsync();
        await UploadAsync(folder, "one.txt", new StringContent("1"));
        await UploadAsync(folder, "two.txt", new StringContent("2"));
        // Renaming onto a name that is already taken gets 400.
        var (clash, _) = await host.SendJsonAsync(HttpMethod.Post, "/api/nodes/rename", new { nodeId = await IdOfAsync(folder, "two.txt"), name = "one.txt" });
        Assert.Equal(400, clash);

        // A well-formed id of an item that does not exist gets 404, both for rename and for paste.
        Assert.Equal(404, (await host.SendJsonAsync(HttpMethod.Post, "/api/nodes/rename", new { nodeId = "file:adele-od~01MISSING", name = "x.txt" })).Status);
        Assert.Equal(404, (await host.SendJsonAsync(HttpMethod.Post, "/api/nodes/paste",
            new { action = "copy", sourceNodeId = "file:adele-od~01MISSING", destParentId = folder })).Status);
    }

    /// <summary>A body whose length is not known up front, so it goes out chunked.</summary>
    private sealed class NoLengthStream(byte[] data) : MemoryStream(data)
    {
        /// <summary>
        /// Only seeking is switched off; reads still come from the MemoryStream's data.
        /// </summary>
        public override bool CanSeek => false;
    }
}
