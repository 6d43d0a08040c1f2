/*
 * Each test first signs a user in on the shared host, because the file routes and the assistant
 * act for whoever is signed in. It then makes its own uniquely named folder and files through the
 * node routes, so tests in the Elsatra collection keep apart. ToolAsync wraps a tool name and its
 * JSON arguments as the single user line of a chat history, and StreamAsync posts it and returns
 * the streamed data frames. Results are checked by listing children, reading content or reading
 * versions. Actions that need approval stop at a card or a document diff, and the test sends its
 * confirmationId to the confirm route, which streams the outcome.
 */
using System.Net.Http.Json;
using System.Text;
using DocumentFormat.OpenXml.Packaging;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using Xunit;

namespace Elsatra.Tests;

/// <summary>
/// Changes made through the assistant: the gateway stand-in calls the tool named on the user's
/// line, and the effect is then read back through the file endpoints.
/// </summary>
[Collection("Elsatra")]
public class AiChangeTests(ElsatraHost host)
{
    [Fact]
    public async Task DeleteWaitsForConfirmationDeclineKeepsApproveDeletesAndIdIsSingleUse()
    {
        await host.SignInAsAsync();
        string folder = await NewFolderAsync();
        string file = await UploadAsync(folder, "gone.txt", "bye");
        var args = new { sourceItemId = file, sourceName = "gone.txt" };

        // With approval required, the stream stops at a REQUIRES_CONFIRMATION card and sends no
        // [DONE]; the delete waits until the card's id is resolved.
        var frames = await ToolAsync("DeleteItem", args);
        var card = Card(frames, "DeleteItem");
        Assert.Equal("Delete", (string?)card["actionType"]);
        Assert.DoesNotContain("[DONE]", frames);
        // Declining ends the stream with [DONE] and leaves gone.txt in place.
        var declined = await ConfirmAsync((string)card["confirmationId"]!, false);
        Assert.Equal("[DONE]", declined[^1]);
        Assert.Contains("gone.txt", await NamesAsync(folder));

        // A fresh DeleteItem call yields a fresh card id. Approving it streams a STATUS frame
        // naming the file before [DONE].
        string id = (string)Card(await ToolAsync("DeleteItem", args), "DeleteItem")["confirmationId"]!;
        var approved = await ConfirmAsync(id, true);
        Assert.Contains("[STATUS: Deleting \"gone.txt\"...]", approved);
        Assert.Equal("[DONE]", approved[^1]);
        Assert.DoesNotContain("gone.txt", await NamesAsync(folder));

        // Resolving the already used id streams only the error and [DONE], so the delete is not
        // run a second time.
        Assert.Equal(new[] { "[ERROR: This confirmation has expired or was already resolved.]", "[DONE]" }, await ConfirmAsync(id, true));
    }

    [Fact]
    public async Task FolderAndFileToolsRunAtOnceAndChangeTheFolder()
    {
        await host.SignInAsAsync();
        string folder = await NewFolderAsync(), sub = await NewFolderAsync(folder, "sub");
        string a = await UploadAsync(folder, "a.txt", "a"), b = await UploadAsync(folder, "b.txt", "b"), c = await UploadAsync(folder, "c.txt", "c");

        // These tools run without a card. Each reply must start with a STATUS frame and end with
        // [DONE], and on failure the message lists every frame.
        foreach (var (tool, args) in new (string, object)[]
        {
            ("CreateFolder", new { destinationFolderId = folder, newItemName = "Made" }),
            ("CreateFile", new { destinationFolderId = folder, newItemName = "empty.docx" }),
            ("CreateFolders", new { destinationFolderId = folder, names = new[] { "F1", "F2", "F3" } }),
            ("CreateFiles", new { destinationFolderId = folder, names = new[] { "n1.docx", "n2.xlsx" } }),
            ("RenameItem", new { sourceItemId = a, sourceName = "a.txt", newItemName = "a2.txt" }),
            ("CopyItem", new { sourceItemId = b, sourceName = "b.txt", destinationFolderId = sub }),
            ("MoveItem", new { sourceItemId = c, sourceName = "c.txt", destinationFolderId = sub }),
        })
        {
            var frames = await ToolAsync(tool, args);
            Assert.True(frames.Count > 1 && frames[0].StartsWith("[STATUS: ") && frames[^1] == "[DONE]", tool + ": " + string.Join(" | ", frames));
        }
        // a.txt was renamed to a2.txt, c.txt moved to sub, and b.txt was copied, so it stays. The
        // new items are Made, empty.docx, F1 to F3, n1.docx and n2.xlsx. NamesAsync sorts without
        // case, which puts F1 after empty.docx and Made after F3.
        Assert.Equal(new[] { "a2.txt", "b.txt", "empty.docx", "F1", "F2", "F3", "Made", "n1.docx", "n2.xlsx", "sub" }, await NamesAsync(folder));
        await EventuallyAsync(sub, "b.txt", "c.txt"); // a copy runs a moment after Graph accepts it
    }

    [Fact]
    public async Task BulkToolsReportPartialFailureAndArchiveMovesIntoANewFolder()
    {
        await host.SignInAsAsync();
        string folder = await NewFolderAsync(), sub = await NewFolderAsync(folder, "sub");
        string x = await UploadAsync(folder, "x.txt", "x"), y = await UploadAsync(folder, "y.txt", "y"), z = await UploadAsync(folder, "z.txt", "z");
        // Keeps x's id up to and including its first '~' and appends an item id that does not
        // exist, so the ghost points into the same drive but finds nothing.
        string ghost = x[..(x.IndexOf('~') + 1)] + "01NOSUCHITEM";

        var renamed = await ToolAsync("RenameItems", new { items = new object[]
        {
            new { id = x, name = "x.txt", newName = "x2.txt" }, new { id = ghost, name = "ghost.txt", newName = "g.txt" },
        } });
        // Text joins the frames that are not bracketed, here the tool's JSON summary: one rename
        // succeeded and one failure is named ghost.txt.
        string said = Text(renamed);
        Assert.Contains("\"succeeded\":1", said);
        Assert.Contains("\"failures\":[{\"name\":\"ghost.txt\"", said);
        // x2.txt is copied and y.txt moved into sub. The copy may land after the call returns,
        // hence the polling.
        await ToolAsync("CopyItems", new { destinationFolderId = sub, items = new[] { new { id = x, name = "x2.txt" } } });
        await ToolAsync("MoveItems", new { destinationFolderId = sub, items = new[] { new { id = y, name = "y.txt" } } });
        await EventuallyAsync(sub, "x2.txt", "y.txt");

        // Before this the folder holds x2.txt, z.txt and sub, since y.txt moved away. Archiving
        // x2.txt and z.txt into a new Old folder leaves just Old and sub.
        var archived = await ToolAsync("ArchiveItems", new { destinationFolderId = folder, newItemName = "Old", items = new[]
        {
            new { id = x, name = "x2.txt" }, new { id = z, name = "z.txt" },
        } });
        Assert.Equal("[DONE]", archived[^1]);
        Assert.Equal(new[] { "Old", "sub" }, await NamesAsync(folder));
        string old = await ChildIdAsync(folder, "Old");
        Assert.Equal(new[] { "x2.txt", "z.txt" }, await NamesAsync(old));

        // A delete runs without a card in autonomous mode; the missing item fails alone.
        var deleted = await ToolAsync("DeleteItems", new { items = new[] { new { id = z, name = "z.txt" }, new { id = ghost, name = "ghost.txt" } } }, autonomous: true);
        Assert.DoesNotContain(deleted, f => f.StartsWith("[REQUIRES_CONFIRMATION"));
        Assert.Contains("\"failed\":1", Text(deleted));
        // Old held x2.txt and z.txt; z.txt is deleted, and the ghost is the one failure counted.
        Assert.Equal(new[] { "x2.txt" }, await NamesAsync(old));
    }

    [Fact]
    public async Task RestoreToolsBringBackAVersionAndARecycledFile()
    {
        await host.SignInAsAsync();
        string folder = await NewFolderAsync();
        // A random name keeps this file's versions apart from anything else in the shared drive.
        string name = "v-" + Guid.NewGuid().ToString("N")[..8] + ".txt";
        string file = await UploadAsync(folder, name, "first");
        // Uploading the same name to the same folder writes a second version of the same item, so
        // file still names it.
        await UploadAsync(folder, name, "second");
        var versions = (JArray)await host.GetJsonAsync($"/api/files/{Uri.EscapeDataString(file)}/versions");
        string oldest = (string)versions[^1]["id"]!; // Graph lists the newest first
        await ToolAsync("RestoreFileVersion", new { sourceItemId = file, sourceName = name, versionId = oldest });
        // Restoring the oldest version brings back the first upload's text.
        Assert.Equal("first", Encoding.UTF8.GetString(await ContentAsync(file)));

        // The delete route answers 204 and the file then shows up in its library's recycle bin.
        Assert.Equal(204, (await host.SendJsonAsync(HttpMethod.Delete, $"/api/nodes/{Uri.EscapeDataString(file)}")).Status);
        // The drive id is the part of the file id from its sixth character up to the first '~'.
        // The bin is addressed as library: plus that id, and the restore is given the drive id as
        // its destination.
        string driveId = file[5..file.IndexOf('~')];
        var bin = (JArray)await host.GetJsonAsync("/api/recyclebin/" + Uri.EscapeDataString("library:" + driveId));
        string recycled = (string)bin.First(i => (string?)i["name"] == name)["id"]!;
        await ToolAsync("RestoreRecycleItem", new { sourceItemId = recycled, sourceName = name, destinationFolderId = driveId });
        Assert.Contains(name, await NamesAsync(folder));
    }

    [Fact]
    public async Task DocumentsShowADiffCardAndAreWrittenOnApproval()
    {
        await host.SignInAsAsync();
        string folder = await NewFolderAsync();
        // Each case pairs a document type with content of the shape it takes (Markdown for docx, a
        // sheets object for xlsx, a slides object for pptx) and with text that must appear once
        // rendered. For example, Ship **soon**. comes out as Ship soon.
        foreach (var (docType, content, expected) in new (string, object, string)[]
        {
            ("docx", "# Plan\n\nShip **soon**.\n- one\n- two", "Ship soon."),
            ("xlsx", new { sheets = new[] { new { name = "Budget", rows = new object[][] { new object[] { "Item", "Cost" }, new object[] { "Rent", 1200 } } } } }, "Rent"),
            ("pptx", new { slides = new[] { new { title = "Intro", bullets = new[] { "first point" } } } }, "first point"),
        })
        {
            // The reply stops at a DOC_DIFF card, and nothing is written until its confirmationId
            // is approved. The file is named newItemName plus the type's extension, such as
            // Doc.docx.
            var frames = await ToolAsync("CreateDocument", new { destinationFolderId = folder, destinationName = "Docs", newItemName = "Doc", docType, title = "Title", content });
            var diff = DocDiff(frames);
            Assert.Equal("create", (string?)diff["op"]);
            Assert.Equal("Doc." + docType, (string?)diff["name"]);
            Assert.Contains(expected, (string?)diff["afterText"]);
            Assert.Equal("[DONE]", (await ConfirmAsync((string)diff["confirmationId"]!, true))[^1]);
            // After approval the file is found in the folder by name, and its Open XML parts are
            // searched for the text.
            Assert.Contains(expected, OpenXmlText(docType, await ContentAsync(await ChildIdAsync(folder, "Doc." + docType))));
        }

        string doc = await ChildIdAsync(folder, "Doc.docx");
        // The edit's diff carries the current text as beforeText, so the change can be checked
        // before it is approved.
        var edit = DocDiff(await ToolAsync("EditDocument", new { fileId = doc, name = "Doc.docx", docType = "docx", content = "# Plan\n\nShip later." }));
        Assert.Equal("edit", (string?)edit["op"]);
        Assert.Contains("Ship soon.", (string?)edit["beforeText"]);
        await ConfirmAsync((string)edit["confirmationId"]!, true);
        Assert.Contains("Ship later.", OpenXmlText("docx", await ContentAsync(doc)));
        // Two versions: the one written by the create and the one written by the edit.
        Assert.Equal(2, ((JArray)await host.GetJsonAsync($"/api/files/{Uri.EscapeDataString(doc)}/versions")).Count);

        // Content of the wrong shape: the card says so, and approving it writes nothing.
        var bad = DocDiff(await ToolAsync("CreateDocument", new { destinationFolderId = folder, newItemName = "Bad", docType = "xlsx", content = "not a sheet" }));
        Assert.StartsWith("[Couldn't generate the document:", (string?)bad["afterText"]);
        await ConfirmAsync((string)bad["confirmationId"]!, true);
        Assert.DoesNotContain("Bad.xlsx", await NamesAsync(folder));
    }

    [Fact]
    public async Task TransferPlansThenCopiesToTheOtherAccountSkippingNamesThere()
    {
        // The destination folder is made in the other account first, holding a same.txt that must
        // survive the transfer.
        await host.SignInAsAsync(ElsatraHost.Pat);
        string destName = "xfer-" + Guid.NewGuid().ToString("N")[..8];
        string dest = await NewFolderAsync("onedrive", destName);
        await UploadAsync(dest, "same.txt", "Pat's own");
        await host.SignInAsAsync(ElsatraHost.Adele);
        string folder = await NewFolderAsync();
        string same = await UploadAsync(folder, "same.txt", "Adele's"), fresh = await UploadAsync(folder, "fresh.txt", "new");

        // TransferToAccount only plans: it ends with [DONE] and reports same.txt as a conflict
        // before anything is copied.
        var plan = await ToolAsync("TransferToAccount", new
        {
            items = new[] { new { id = same, name = "same.txt" }, new { id = fresh, name = "fresh.txt" } },
            destinationAccount = "fabrikam", destinationFolderHint = destName,
        });
        Assert.Equal("[DONE]", plan[^1]);
        Assert.Contains("\"conflicts\":[{\"name\":\"same.txt\"}]", Text(plan));
        // ExecuteTransfer names no items, so it acts on the plan from the call before and must
        // follow it. With skip, it asks for approval on a Transfer card.
        var card = Card(await ToolAsync("ExecuteTransfer", new { conflictBehavior = "skip" }), "ExecuteTransfer");
        Assert.Equal("Transfer", (string?)card["actionType"]);
        var done = await ConfirmAsync((string)card["confirmationId"]!, true);
        // One file is copied, and the clashing one is skipped.
        Assert.Contains("\"copied\":1,\"copiedNames\":[\"fresh.txt\"],\"skipped\":1", Text(done));

        await host.SignInAsAsync(ElsatraHost.Pat);
        // In the destination account, same.txt keeps its own text.
        Assert.Equal(new[] { "fresh.txt", "same.txt" }, await NamesAsync(dest));
        Assert.Equal("Pat's own", Encoding.UTF8.GetString(await ContentAsync(await ChildIdAsync(dest, "same.txt"))));
        await host.SignInAsAsync(ElsatraHost.Adele);
        // The sending account keeps both files, since the transfer copies rather than moves.
        Assert.Equal(new[] { "fresh.txt", "same.txt" }, await NamesAsync(folder));
    }

    // ---- the assistant's routes ----

    private Task<List<string>> ToolAsync(string tool, object args, bool autonomous = false) =>
        StreamAsync("/api/ai/chat", new
        {
            history = new[] { new { role = "user", content = $"tool:{tool} {JsonConvert.SerializeObject(args)}" } },
            autonomousMode = autonomous,
        });

    /// <summary>
    /// Approving or declining streams the outcome; a given id can be resolved once.
    /// </summary>
    private Task<List<string>> ConfirmAsync(string confirmationId, bool approved) =>
        StreamAsync("/api/ai/confirm", new { confirmationId, approved });

    /// <summary>The strings the stream yielded, one per `data:` event.</summary>
    private async Task<List<string>> StreamAsync(string path, object body)
    {
        var resp = await host.Http.PostAsync(path, JsonContent.Create(body));
        string text = await resp.Content.ReadAsStringAsync();
        // A failed status fails the test and shows the body, before any frames are parsed.
        Assert.True(resp.IsSuccessStatusCode, $"{path} -> {(int)resp.StatusCode}: {text}");
        // Each payload after data: is a JSON string, so data: "[DONE]" gives [DONE]. Lines of any
        // other kind are dropped.
        return text.Split('\n').Where(l => l.StartsWith("data:")).Select(l => (string)JToken.Parse(l[5..])!).ToList();
    }

    /// <summary>
    /// Control frames start with '['; everything else is reply text, joined in order.
    /// </summary>
    private static string Text(List<string> frames) => string.Concat(frames.Where(f => !f.StartsWith('[')));

    private static JObject Card(List<string> frames, string tool)
    {
        string prefix = $"[REQUIRES_CONFIRMATION: {tool}, ";
        string? card = frames.LastOrDefault(f => f.StartsWith(prefix));
        Assert.True(card != null, "no card in: " + string.Join(" | ", frames));
        // Strips the prefix and the closing ']' and parses the rest. For example,
        // [REQUIRES_CONFIRMATION: DeleteItem, {...}] gives the {...} object; when there are
        // several such frames, the last one is used.
        return JObject.Parse(card![prefix.Length..^1]);
    }

    private static JObject DocDiff(List<string> frames)
    {
        string? diff = frames.LastOrDefault(f => f.StartsWith("[DOC_DIFF: "));
        Assert.True(diff != null, "no DOC_DIFF in: " + string.Join(" | ", frames));
        // The diff payload is Base64-encoded JSON between the prefix and the closing ']'.
        return JObject.Parse(Encoding.UTF8.GetString(Convert.FromBase64String(diff!["[DOC_DIFF: ".Length..^1])));
    }

    private static string OpenXmlText(string docType, byte[] bytes)
    {
        using var ms = new MemoryStream(bytes);
        using OpenXmlPackage doc = docType switch
        {
            "docx" => WordprocessingDocument.Open(ms, false),
            "xlsx" => SpreadsheetDocument.Open(ms, false),
            _ => PresentationDocument.Open(ms, false),
        };
        // The text of every part is joined, because a value may sit outside the main part, such as
        // a spreadsheet's strings in the shared-strings part.
        return string.Join("\n", doc.GetAllParts().Select(p => p.RootElement?.InnerText ?? ""));
    }

    // ---- the file endpoints ----

    private async Task<string> NewFolderAsync(string parentId = "onedrive", string? name = null)
    {
        // With no name given, the folder is named ai- plus eight random hex digits, so repeated
        // runs do not collide.
        var (status, body) = await host.SendJsonAsync(HttpMethod.Post, "/api/nodes/create",
            new { parentId, name = name ?? "ai-" + Guid.NewGuid().ToString("N")[..8], kind = "folder" });
        Assert.True(status == 200, $"create folder: {status} {body}");
        return (string)body["id"]!;
    }

    private async Task<string> UploadAsync(string folderId, string name, string text)
    {
        var resp = await host.Http.PostAsync($"/api/nodes/upload?targetId={Uri.EscapeDataString(folderId)}&name={Uri.EscapeDataString(name)}",
            new ByteArrayContent(Encoding.UTF8.GetBytes(text)));
        Assert.True(resp.IsSuccessStatusCode, $"upload {name}: {await resp.Content.ReadAsStringAsync()}");
        // The upload response is not used for the id: the folder is listed and the child with that
        // name is taken.
        return await ChildIdAsync(folderId, name);
    }

    private async Task<JArray> ChildrenAsync(string folderId) =>
        (JArray)await host.GetJsonAsync("/api/nodes/children/" + Uri.EscapeDataString(folderId));

    /// <summary>
    /// Sorted without regard to case, so assertions do not depend on the order in which the server
    /// lists children.
    /// </summary>
    private async Task<string[]> NamesAsync(string folderId) =>
        (await ChildrenAsync(folderId)).Select(c => (string)c["name"]!).Order(StringComparer.OrdinalIgnoreCase).ToArray();

    private async Task EventuallyAsync(string folderId, params string[] names)
    {
        // Polls up to 40 times, 100 ms apart (about four seconds), for a copy that lands late. If
        // it never matches, the final assertion reports the names actually found.
        for (int i = 0; i < 40 && !(await NamesAsync(folderId)).SequenceEqual(names); i++)
            await Task.Delay(100);
        Assert.Equal(names, await NamesAsync(folderId));
    }

    /// <summary>
    /// First throws when no child has that name.
    /// </summary>
    private async Task<string> ChildIdAsync(string folderId, string name) =>
        (string)(await ChildrenAsync(folderId)).First(c => (string?)c["name"] == name)["id"]!;

    private async Task<byte[]> ContentAsync(string fileId)
    {
        var resp = await host.Http.GetAsync("/api/nodes/content?id=" + Uri.EscapeDataString(fileId));
        Assert.True(resp.IsSuccessStatusCode, $"content: {(int)resp.StatusCode}");
        return await resp.Content.ReadAsByteArrayAsync();
    }
}
