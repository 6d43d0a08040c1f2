/*
 * Drives the assistant's HTTP routes end to end through the shared host. Most tests sign in, post
 * a chat turn whose user line names a tool and its JSON arguments, and read the streamed reply.
 * StreamAsync posts a body and splits the response into data frames with Frames. Result finds the
 * "Name: result" line among the text frames and parses it, while Card decodes the base64 JSON
 * inside a bracketed draft frame. PathIdAsync resolves item ids by walking folder children by
 * name, so expected ids come from the running host. The settings test restarts the host with
 * changed environment variables and restores them in its finally block.
 */
using System.Net.Http.Headers;
using System.Net.Http.Json;
using System.Text;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using Xunit;

namespace Elsatra.Tests;

/// <summary>
/// The assistant's routes, against the gateway stand-in: a user line "tool:Name {args}" makes it
/// call that tool, and after the results it answers "Here is what I found." with one
/// "Name: result" line per tool.
/// </summary>
[Collection("Elsatra")]
public class AiTests(ElsatraHost host)
{
    [Fact]
    public async Task ChatSearchStreamsAStatusThenTextFromTheResultsThenDone()
    {
        await host.SignInAsAsync();
        // Turn wraps the text as a one-message user history; this tool line asks for
        // SearchWorkspace with the query "budget".
        var resp = await host.Http.PostAsync("/api/ai/chat", JsonContent.Create(Turn("tool:SearchWorkspace {\"query\":\"budget\"}")));
        Assert.Equal("text/event-stream", resp.Content.Headers.ContentType?.MediaType);
        // Frames keeps only the "data: " lines, so the first and last entries are the status and
        // done markers checked next.
        var frames = Frames(await resp.Content.ReadAsStringAsync());

        Assert.Equal("[STATUS: Searching your workspace for \"budget\"...]", frames[0]);
        Assert.Equal("[DONE]", frames[^1]);
        // Result ignores bracketed frames, joins the rest and parses the JSON that follows
        // "SearchWorkspace: ".
        var names = Result(frames, "SearchWorkspace")["results"]!.Select(r => (string)r["name"]!).ToList();
        Assert.Contains("budget-q3.txt", names);
        Assert.Contains("spring-campaign.txt", names); // found by its text, in a team site
    }

    [Fact]
    public async Task ReadToolsAnswerFromTheWorkspace()
    {
        await host.SignInAsAsync();
        // Ids are looked up by name one level at a time, starting from the "onedrive" root; the
        // notes id then serves as the root for the next lookup.
        string notes = await PathIdAsync("onedrive", "Notes");
        string docx = await PathIdAsync(notes, "roadmap.docx");
        // Library roots are addressed as "library:" plus the library name; here two levels are
        // walked below it.
        string pdf = await PathIdAsync("library:hr-docs", "Policies", "handbook.pdf");

        Assert.Contains("Ship the mobile app in March.", (string?)(await ToolResultAsync("ReadFileContent", new { fileId = docx }))["content"]);
        Assert.Contains("Expenses need a receipt.", (string?)(await ToolResultAsync("ReadFileContent", new { fileId = pdf }))["content"]);

        var listed = await ToolResultAsync("EnumerateFolder", new { folderId = notes });
        var roadmap = listed["items"]!.Single(i => (string?)i["name"] == "roadmap.docx");
        Assert.Equal(docx, (string?)roadmap["id"]);
        // Folder items carry an open link in the Word URI form, so only its prefix is fixed here.
        Assert.StartsWith("ms-word:ofe|u|https://", (string?)roadmap["openUrl"]);
        // With limit 1 the reported count is 1, although the folder holds more than one item.
        Assert.Equal(1, (int)(await ToolResultAsync("EnumerateFolder", new { folderId = notes, limit = 1 }))["count"]!);

        var ranked = await ToolResultAsync("RankFiles", new { scopeQuery = "budget", sortBy = "size", order = "desc" });
        var sizes = ranked["results"]!.Select(r => (long)r["fileSize"]!).ToList();
        // OrderDescending sorts a copy, so equality means the results already came back largest
        // first.
        Assert.Equal(sizes.OrderDescending(), sizes);
        Assert.Equal("budget-q3.txt", (string?)ranked["results"]![0]!["name"]);

        string welcome = await PathIdAsync("library:hr-docs", "Onboarding", "welcome.txt");
        var versions = (await ToolResultAsync("ListFileVersions", new { fileId = welcome }))["versions"]!;
        // Versions are listed newest first; index 1 is the older version, whose modifier is
        // checked next.
        Assert.Equal(new[] { "2.0", "1.0" }, versions.Select(v => (string)v["id"]!));
        Assert.Equal("Megan Bowen", (string?)versions[1]!["modifiedBy"]);

        // Organised and attended within 24 hours; the one in 30 hours is left out.
        var meetings = (await ToolResultAsync("GetUpcomingMeetings", new { }))["meetings"]!;
        Assert.Equal(new[] { "Budget review", "Launch sync" }, meetings.Select(m => (string)m["subject"]!));
        Assert.Equal("Megan Bowen", (string?)meetings[1]!["organizer"]);

        // A partial lowercase name still gives exactly one match.
        var person = (await ToolResultAsync("LookupPerson", new { name = "meg" }))["matches"]!.Single();
        Assert.Equal(("megan@contoso.example", "Marketing Manager"), ((string)person["email"]!, (string)person["jobTitle"]!));
    }

    [Fact]
    public async Task ComposeEmailAndShareToTeamsOpenDraftCards()
    {
        await host.SignInAsAsync();
        string budget = await PathIdAsync("onedrive", "Projects", "Budget", "budget-q3.txt");
        // The body ends in a name placeholder, and the second attachment id names no existing
        // item.
        var email = await ToolAsync("ComposeEmail", new
        {
            toRecipients = new[] { "megan@contoso.example" }, subject = "Q3", body = "Here it is.\n\n[Your Name]",
            attachmentItemIds = new[] { budget, "file:adele-od~01NOSUCHITEM" },
        });
        Assert.Equal("[DONE]", email[^1]);
        var draft = Card(email, "COMPOSE_EMAIL");
        // The placeholder is replaced by the signed-in user's display name.
        Assert.Equal("Here it is.\n\nAdele Vance", (string?)draft["body"]);
        // The unknown attachment id is dropped rather than failing the draft, leaving only the
        // budget file.
        Assert.Equal(budget, (string?)draft["attachments"]!.Single()["id"]);
        Assert.Equal("budget-q3.txt", (string?)draft["attachments"]!.Single()["name"]);

        // A target name that matches a channel gives a channel target with its team and channel
        // ids.
        var channel = Card(await ToolAsync("ShareToTeams", new { message = "Launch is on", targetName = "Launch" }), "COMPOSE_TEAMS");
        Assert.Equal("Launch is on", (string?)channel["message"]);
        var target = channel["targets"]!.Single();
        Assert.Equal(("channel", "team-mkt", "19:launch@thread"), ((string)target["kind"]!, (string)target["teamId"]!, (string)target["channelId"]!));

        // A target name that matches a person gives a person target addressed by email.
        var person = Card(await ToolAsync("ShareToTeams", new { message = "hi", targetName = "Megan" }), "COMPOSE_TEAMS")["targets"]!.Single();
        Assert.Equal(("person", "megan@contoso.example"), ((string)person["kind"]!, (string)person["email"]!));

        // Signed out, the attachment lookup fails before anything has streamed: a 401 of its own.
        while (((JArray)await host.GetJsonAsync("/api/auth/accounts")).Count > 0)
            await host.SendJsonAsync(HttpMethod.Post, "/api/auth/logout");
        // PostAsync is used here instead of StreamAsync, because StreamAsync asserts a success
        // status.
        var signedOut = await host.Http.PostAsync("/api/ai/chat", JsonContent.Create(Turn("tool:ComposeEmail "
            + JsonConvert.SerializeObject(new { toRecipients = new[] { "megan@contoso.example" }, subject = "Q3", body = "b", attachmentItemIds = new[] { budget } }))));
        Assert.Equal(401, (int)signedOut.StatusCode);
    }

    [Fact]
    public async Task MapsAppViewOpensTheOneMatchAndAsksBetweenTwo()
    {
        await host.SignInAsAsync();
        var one = await ToolAsync("MapsAppView", new { entityType = "File", entityName = "roadmap" });
        // The NAVIGATE frame holds JSON between the "[NAVIGATE: " prefix and the closing bracket;
        // the range slices it out.
        string nav = one.Single(f => f.StartsWith("[NAVIGATE: "));
        var target = JObject.Parse(nav["[NAVIGATE: ".Length..^1]);
        Assert.Equal("OfficePreview", (string?)target["targetView"]);
        Assert.Equal(await PathIdAsync("onedrive", "Notes", "roadmap.docx"), (string?)target["entityId"]);
        Assert.Equal("[DONE]", one[^1]);

        // Files that only mention "budget" in their text are hits of the search, not of the name.
        var named = await ToolAsync("MapsAppView", new { entityType = "File", entityName = "budget" });
        Assert.Equal(await PathIdAsync("onedrive", "Projects", "Budget", "budget-q3.txt"),
            (string?)JObject.Parse(named.Single(f => f.StartsWith("[NAVIGATE: "))["[NAVIGATE: ".Length..^1])["entityId"]);

        // Two files share this name, so the reply offers a CHOICES frame naming both and does not
        // navigate.
        var two = await ToolAsync("MapsAppView", new { entityType = "File", entityName = "offsite agenda" });
        // two[^2..] takes the last two frames, the choices and the done marker.
        Assert.Equal(new[] { "[CHOICES: offsite-agenda.txt;;offsite-agenda.txt]", "[DONE]" }, two[^2..]);
        Assert.DoesNotContain(two, f => f.StartsWith("[NAVIGATE"));
    }

    [Fact]
    public async Task CommandDefersTheTurnAndHandleRunsIt()
    {
        await host.SignInAsAsync();
        // The command route answers in newline-delimited JSON objects instead of server-sent
        // events.
        var resp = await host.Http.PostAsync("/api/ai/command", JsonContent.Create(Turn("tool:SearchWorkspace {\"query\":\"leave\"}")));
        Assert.Equal("application/x-ndjson", resp.Content.Headers.ContentType?.MediaType);
        var lines = (await resp.Content.ReadAsStringAsync()).Split('\n', StringSplitOptions.RemoveEmptyEntries).Select(JObject.Parse).ToList();
        Assert.Equal(new[] { "deferred", "chat_chunk", "done" }, lines.Select(l => (string)l["type"]!));
        // The done line carries the deferred flag and, as a JSON string, the message list needed
        // to run the turn later.
        Assert.True((bool)lines[2]["deferred"]!);

        var messages = JArray.Parse((string)lines[2]["deferredPayloadJson"]!);
        // The messages are sent inside a JObject, so StreamAsync posts its text as it stands
        // rather than going through JsonContent.
        var frames = await StreamAsync("/api/ai/handle", new JObject { ["messages"] = messages });
        Assert.StartsWith("[STATUS: Searching your workspace", frames[0]);
        Assert.Contains(Result(frames, "SearchWorkspace")["results"]!, r => (string?)r["name"] == "leave-policy.txt");
        Assert.Equal("[DONE]", frames[^1]);
    }

    [Fact]
    public async Task EmailRewriteAndReviseAnswerFromTheGateway()
    {
        // Rewrite and revise work without a sign-in; the gateway echoes each field with a "You
        // said: " prefix.
        var (_, rewritten) = await host.SendJsonAsync(HttpMethod.Post, "/api/ai/email/rewrite", new { body = "The report is late.", tone = "friendly" });
        Assert.Equal("You said: The report is late.", (string?)rewritten["body"]);
        var (_, revised) = await host.SendJsonAsync(HttpMethod.Post, "/api/ai/email/revise", new { subject = "Report", body = "It is late.", instruction = "shorter" });
        Assert.Equal(("You said: Report", "You said: It is late."), ((string)revised["subject"]!, (string)revised["body"]!));
    }

    [Fact]
    public async Task AnUploadedAttachmentsTextRidesWithTheChatUntilDeleted()
    {
        // The upload reuses a document from the host's data directory, so that file's byte length
        // is the expected size.
        string path = Path.Combine(ElsatraHost.Root, "stubs/data/drives/adele-od/Notes/roadmap.docx");
        using var form = new MultipartFormDataContent();
        var file = new ByteArrayContent(await File.ReadAllBytesAsync(path));
        file.Headers.ContentType = new MediaTypeHeaderValue("application/vnd.openxmlformats-officedocument.wordprocessingml.document");
        form.Add(file, "file", "roadmap.docx");
        var resp = await host.Http.PostAsync("/api/ai/attachments", form);
        var att = JObject.Parse(await resp.Content.ReadAsStringAsync());
        Assert.Equal(("roadmap.docx", new FileInfo(path).Length), ((string)att["name"]!, (long)att["sizeBytes"]!));

        // Sends a chat turn that carries the attachment id, then fetches the last request the
        // gateway received and joins its system messages.
        async Task<string> SentAsync()
        {
            await StreamAsync("/api/ai/chat", new { history = new[] { new { role = "user", content = "what is planned?" } }, attachmentIds = new[] { (string)att["id"]! } });
            var sent = await host.StubAsync(HttpMethod.Get, "/_stub/openai/last");
            return string.Join("\n", sent["messages"]!.Where(m => (string?)m["role"] == "system").Select(m => (string)m["content"]!));
        }
        // While the file is attached, its extracted text is sent under a header line naming it.
        Assert.Contains("=== ATTACHED FILE: roadmap.docx ===\nProduct roadmap 2026\nShip the mobile app in March.", await SentAsync());

        // Deleting answers 204, and the next turn no longer mentions the file.
        Assert.Equal(204, (await host.SendJsonAsync(HttpMethod.Delete, "/api/ai/attachments/" + att["id"])).Status);
        Assert.DoesNotContain("roadmap.docx", await SentAsync());
    }

    [Fact]
    public async Task WithoutSettingsTheAssistantSaysSoAndARefusedKeyIsReportedOrFallsBack()
    {
        // The finally block restarts with both variables removed, so later tests in the collection
        // see the normal settings.
        try
        {
            // Whitespace counts as missing (an empty value would unset the variable instead).
            await RestartWithAsync("AzureOpenAI__ChatUrl", " ");
            // The missing setting comes back as an error frame followed by DONE, not as a failing
            // status, since StreamAsync asserts success.
            Assert.Equal(new[] { "[ERROR: The Elsatra AI service is not configured (missing AzureOpenAI settings).]", "[DONE]" },
                await StreamAsync("/api/ai/chat", Turn("hello")));
            var command = await host.Http.PostAsync("/api/ai/command", JsonContent.Create(Turn("hello")));
            // The command route reports the same condition as a single line of type "error".
            Assert.Equal("error", (string?)JObject.Parse((await command.Content.ReadAsStringAsync()).Trim())["type"]);

            // RestartWithAsync removes the URL variable again, so only the key is wrong now.
            await RestartWithAsync("AzureOpenAI__SubscriptionKey", "not-the-key");
            var refused = await StreamAsync("/api/ai/chat", Turn("hello"));
            Assert.StartsWith("[ERROR: AI service returned 401. Access denied due to invalid subscription key", refused[0]);
            Assert.Equal("[DONE]", refused[^1]);
            // When the gateway refuses, rewrite and revise return the input unchanged instead of
            // failing.
            var (_, rewritten) = await host.SendJsonAsync(HttpMethod.Post, "/api/ai/email/rewrite", new { body = "Keep me.", tone = "shorter" });
            Assert.Equal("Keep me.", (string?)rewritten["body"]);
            var (_, revised) = await host.SendJsonAsync(HttpMethod.Post, "/api/ai/email/revise", new { subject = "S", body = "Keep me.", instruction = "shorter" });
            Assert.Equal(("S", "Keep me."), ((string)revised["subject"]!, (string)revised["body"]!));
        }
        finally
        {
            await RestartWithAsync(null, null);
        }
    }

    // ---- helpers ----

    private async Task RestartWithAsync(string? name, string? value)
    {
        // The host is stopped before the variables change, so that the next start reads the new
        // values.
        await host.StopAsync();
        foreach (var key in new[] { "AzureOpenAI__ChatUrl", "AzureOpenAI__SubscriptionKey" })
            Environment.SetEnvironmentVariable(key, key == name ? value : null);
        await host.StartAsync();
    }

    private static object Turn(string content) => new { history = new[] { new { role = "user", content } } };

    /// <summary>
    /// Serializes the argument object after the tool name, giving the "tool:Name {args}" line that
    /// makes the gateway call the tool.
    /// </summary>
    private Task<List<string>> ToolAsync(string tool, object args) =>
        StreamAsync("/api/ai/chat", Turn($"tool:{tool} {JsonConvert.SerializeObject(args)}"));

    private async Task<JToken> ToolResultAsync(string tool, object args) => Result(await ToolAsync(tool, args), tool);

    /// <summary>The strings the stream yielded, one per `data:` event.</summary>
    private async Task<List<string>> StreamAsync(string path, object body)
    {
        // A JToken body is posted as its own JSON text; any other object is serialized by
        // JsonContent.Create.
        var resp = await host.Http.PostAsync(path, body is JToken json
            ? new StringContent(json.ToString(), Encoding.UTF8, "application/json")
            : JsonContent.Create(body));
        string text = await resp.Content.ReadAsStringAsync();
        // The body goes into the failure message, so a failing route shows its error text.
        Assert.True(resp.IsSuccessStatusCode, $"{path} -> {(int)resp.StatusCode}: {text}");
        return Frames(text);
    }

    private static List<string> Frames(string stream) =>
        stream.Split('\n').Where(l => l.StartsWith("data: ")).Select(l => (string)JToken.Parse(l[6..])!).ToList();

    /// <summary>The tool's result, as the gateway stand-in repeats it in its answer text.</summary>
    private static JToken Result(List<string> frames, string tool)
    {
        // Bracketed frames are markers and cards; the other frames are text chunks that may split
        // a line, so they are joined before splitting on newlines.
        string text = string.Concat(frames.Where(f => !f.StartsWith('[')));
        string line = text.Split('\n').FirstOrDefault(l => l.StartsWith(tool + ": ")) ?? throw new Xunit.Sdk.XunitException("no result in: " + text);
        // Skips the tool name plus ": ", for example 17 characters for "SearchWorkspace: ".
        return JToken.Parse(line[(tool.Length + 2)..]);
    }

    private static JObject Card(List<string> frames, string kind)
    {
        string frame = frames.Single(f => f.StartsWith($"[{kind}: "));
        // kind.Length + 3 skips "[", the kind and ": "; ^1 drops the closing bracket before base64
        // decoding.
        return JObject.Parse(Encoding.UTF8.GetString(Convert.FromBase64String(frame[(kind.Length + 3)..^1])));
    }

    private async Task<string> PathIdAsync(string root, params string[] names)
    {
        string id = root;
        // Each step lists the current id's children and takes the first with that exact name, so
        // First throws if none matches; the id is escaped because ids contain characters such as
        // ":" and "~".
        foreach (var name in names)
            id = (string)((JArray)await host.GetJsonAsync("/api/nodes/children/" + Uri.EscapeDataString(id))).First(n => (string?)n["name"] == name)["id"]!;
        return id;
    }
}
