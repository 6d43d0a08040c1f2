/*
 * Runs one agent turn as a stream of strings, looping model rounds over a shared message array.
 * Each round sends the whole array, reads server-sent lines, forwards text deltas at once, and
 * gathers tool-call fragments by index. Once the stream ends, the assistant's tool-call message is
 * appended and the calls are handled in index order. Draft and navigation tools end the turn.
 * Other tools either run at once, with their results appended so the next round can see them, or
 * are parked in _pending behind one confirmation card, which also ends the turn.
 */
using System.Net.Http;
using System.Runtime.CompilerServices;
using System.Text;
using System.Text.RegularExpressions;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace Elsatra.Services;

/// <summary>
/// Streams a Elsatra agent turn from the OpenAI-compatible chat endpoint.
/// Text deltas are forwarded as they arrive. Tool calls arrive incrementally
/// (index-keyed argument fragments that merge across chunks) and are handled
/// one by one once the round's stream ends:
///
/// - ComposeEmail / ShareToTeams don't send directly but emit an editable
///   draft card and end the turn; MapsAppView emits navigate frames.
/// - Mutating tools run at once when they need no confirmation, and their
///   result is fed back to the model for the next round.
/// - Mutations that need confirmation park behind a single card; the round's
///   unanswered calls get a deferred result in the parked action.
/// - Reads run at once and their result is fed back for the next round.
/// </summary>
public partial class ElsatraAIService
{
    /// <summary>
    /// Runs up to six model rounds over <paramref name="messages"/> and yields
    /// streamed text, status frames, draft cards, confirmation cards and
    /// [CHOICES: A;;B] clarifications. A finished turn yields "[DONE]".
    /// </summary>
    public async IAsyncEnumerable<string> StreamHandleMessageAsync(
        JArray messages,
        bool autonomousMode = true,
        [EnumeratorCancellation] CancellationToken ct = default)
    {
        // Caps the turn at six model requests; if every round still asks for tools, the loop runs
        // out and the final Done frame at the end is yielded.
        const int maxRounds = 6;

        for (var round = 0; round < maxRounds; round++)
        {
            // Fresh per-round state: the text streamed this round and the tool calls keyed by
            // their delta index, kept sorted so calls are later handled in index order.
            var assistantText = new StringBuilder();
            var toolCalls = new SortedDictionary<int, ToolCallBuilder>();
            HttpResponseMessage? response = null;
            Exception? sendError = null;

            // The exception is captured rather than handled in place because C# forbids yield
            // return inside a catch block of an iterator.
            try { response = await SendChatRequestAsync(messages, ct); }
            catch (Exception ex) { sendError = ex; }

            // Cancellation ends the stream silently, with no error frame and no Done frame.
            if (sendError is OperationCanceledException)
            {
                yield break;
            }
            // Any other send failure yields an error frame, and the break leads to the Done frame
            // after the loop.
            if (sendError is not null || response is null)
            {
                yield return Frame.Error($"AI request failed: {sendError?.Message ?? "no response"}");
                break;
            }

            // The response is disposed when this block ends, whether the stream was read fully or
            // left early.
            using (response)
            {
                // A non-success status reports its numeric code plus whatever body SafeReadAsync
                // returns, then ends the turn through the Done frame after the loop.
                if (!response.IsSuccessStatusCode)
                {
                    var detail = await SafeReadAsync(response);
                    yield return Frame.Error($"AI service returned {(int)response.StatusCode}. {detail}");
                    break;
                }

                await using var stream = await response.Content.ReadAsStreamAsync(ct);
                using var reader = new StreamReader(stream, Encoding.UTF8);
                var inDone = false;
                string? line;

                // Reads until the body ends or a "[DONE]" payload arrives, whichever comes first.
                while (!inDone && (line = await reader.ReadLineAsync(ct)) is not null)
                {
                    // Only server-sent "data:" lines carry chunks; blank lines and other fields
                    // are skipped.
                    if (line.Length == 0 || !line.StartsWith("data:", StringComparison.Ordinal))
                        continue;

                    // For the line "data: [DONE]" the payload is "[DONE]", which ends reading for
                    // this round.
                    var payload = line.Substring("data:".Length).Trim();
                    if (payload == "[DONE]")
                    {
                        inDone = true;
                        break;
                    }

                    JToken? delta;
                    try
                    {
                        // Only the first choice's delta is used; a chunk that fails to parse as
                        // JSON is skipped instead of ending the stream.
                        var choices = JObject.Parse(payload)["choices"] as JArray;
                        delta = choices is { Count: > 0 } ? choices[0]?["delta"] : null;
                    }
                    catch (JsonException) { continue; }
                    if (delta is null) continue;

                    // Chunks that only carry tool-call fragments have no content, so nothing is
                    // forwarded for them.
                    var text = delta["content"]?.ToString();

                    if (!string.IsNullOrEmpty(text))
                    {
                        assistantText.Append(text);
                        yield return text;
                    }

                    // Accumulated by delta index so fragments of the same call merge.
                    if (delta["tool_calls"] is JArray tcs)
                    {
                        foreach (var tc in tcs)
                            AccumulateToolCall(toolCalls, tc);
                    }
                }
            }

            if (toolCalls.Count == 0)
            {
                yield return Frame.Done;
                yield break;
            }

            // The assistant message with its tool calls goes in before any tool result, so each
            // result row that follows refers to a call id already in the history.
            messages.Add(AssistantToolCallMsg(assistantText.ToString(), toolCalls.Values));

            // parked ends the turn after this loop; answered records the call ids that already
            // have a result row.
            var parked = false;
            var answered = new HashSet<string>();

            foreach (var call in toolCalls.Values)
            {
                // A malformed argument string is treated as an empty object, so a draft card is
                // still shown with empty fields.
                if (call.Name == "ComposeEmail")
                {
                    JObject cArgs;
                    try { cArgs = JObject.Parse(call.Arguments.ToString()); }
                    catch { cArgs = new JObject(); }
                    // A missing or non-array recipient list gives an empty array, and blank
                    // entries are dropped.
                    var recipients = (cArgs["toRecipients"] as JArray)?
                        .Select(t => t.ToString()).Where(s => !string.IsNullOrWhiteSpace(s)).ToArray() ?? Array.Empty<string>();
                    var draftSubject = cArgs["subject"]?.ToString() ?? string.Empty;
                    var draftBody = cArgs["body"]?.ToString() ?? string.Empty;

                    try
                    {
                        // Fills sender placeholders case-insensitively, allowing spaces inside the
                        // brackets: "Thanks, [ Your Name ]" becomes "Thanks, " plus the display
                        // name. A failed lookup leaves the body unchanged.
                        var myName = await _graph.GetMyDisplayNameAsync();
                        if (!string.IsNullOrWhiteSpace(myName))
                        {
                            draftBody = Regex.Replace(draftBody, @"\[\s*(your name|name|sender)\s*\]", myName, RegexOptions.IgnoreCase);
                        }
                    }
                    catch { }

                    // Attachment ids whose looked-up name is blank are left off the card.
                    var attachmentItemIds = (cArgs["attachmentItemIds"] as JArray)?
                        .Select(t => t.ToString()).Where(s => !string.IsNullOrWhiteSpace(s)).ToArray() ?? Array.Empty<string>();
                    var attachments = new JArray();
                    foreach (var attachmentId in attachmentItemIds)
                    {
                        var attachmentName = await _graph.GetItemNameAsync(attachmentId);
                        if (!string.IsNullOrWhiteSpace(attachmentName))
                        {
                            var attachment = new JObject();
                            attachment ["id"]   = attachmentId;
                            attachment ["name"] = attachmentName;
                            attachments.Add(attachment);
                        }
                    }

                    // The draft card is followed by Done and the turn ends, so no tool result is
                    // added for this call and later calls of the round are not handled.
                    var emailDraft = new JObject();
                    emailDraft ["to"]          = new JArray(recipients);
                    emailDraft ["subject"]     = draftSubject;
                    emailDraft ["body"]        = draftBody;
                    emailDraft ["attachments"] = attachments;
                    yield return Frame.ComposeEmail(emailDraft);
                    yield return Frame.Done;
                    yield break;
                }
                // Builds a Teams draft the same way the email branch does, and likewise ends the
                // turn once the card is yielded.
                if (call.Name == "ShareToTeams")
                {
                    JObject stArgs;
                    try { stArgs = JObject.Parse(call.Arguments.ToString()); }
                    catch { stArgs = new JObject(); }
                    var draftBody = stArgs["message"]?.ToString() ?? string.Empty;
                    var targetName = (stArgs["targetName"]?.ToString() ?? string.Empty).Trim();
                    var attachmentItemIds = (stArgs["attachmentItemIds"] as JArray)?
                        .Select(t => t.ToString()).Where(s => !string.IsNullOrWhiteSpace(s)).ToArray() ?? Array.Empty<string>();

                    var attachments = new JArray();
                    foreach (var attachmentId in attachmentItemIds)
                    {
                        var attachmentName = await _graph.GetItemNameAsync(attachmentId);
                        if (!string.IsNullOrWhiteSpace(attachmentName))
                        {
                            var attachment = new JObject();
                            attachment ["id"]   = attachmentId;
                            attachment ["name"] = attachmentName;
                            attachments.Add(attachment);
                        }
                    }

                    var targets = new JArray();
                    // Looks up a recipient only when a target name was given; an empty name leaves
                    // the targets list empty.
                    if (targetName.Length > 0)
                    {
                        yield return Frame.Status($"Looking up {NoBrackets(targetName)}...");

                        List<GraphService.TeamsTargetDto> found;
                        try { found = await _graph.SearchTeamsTargetsAsync(targetName, 5, true); }
                        catch { found = new(); }

                        var top = found.FirstOrDefault();
                        // Only the first search result becomes a preselected target on the card.
                        if (top != null)
                        {
                            var target = new JObject();
                            target ["kind"]      = top.Kind;
                            target ["id"]        = top.Id;
                            target ["name"]      = top.Name;
                            target ["secondary"] = top.Secondary;
                            target ["photoUrl"]  = top.PhotoUrl;
                            target ["email"]     = top.Email;
                            target ["teamId"]    = top.TeamId;
                            target ["channelId"] = top.ChannelId;
                            targets.Add(target);
                        }
                    }

                    var teamsDraft = new JObject();
                    teamsDraft ["message"]     = draftBody;
                    teamsDraft ["attachments"] = attachments;
                    teamsDraft ["targets"]     = targets;
                    yield return Frame.ComposeTeams(teamsDraft);
                    yield return Frame.Done;
                    yield break;
                }

                if (call.Name == "MapsAppView")
                {
                    JObject mArgs;
                    try { mArgs = JObject.Parse(call.Arguments.ToString()); }
                    catch { mArgs = new JObject(); }
                    // A missing targetView falls back to "Explorer".
                    var targetView = mArgs["targetView"]?.ToString() ?? "Explorer";
                    var entityType = (mArgs["entityType"]?.ToString() ?? string.Empty).Trim();
                    var entityId = (mArgs["entityId"]?.ToString() ?? string.Empty).Trim();
                    var entityName = (mArgs["entityName"]?.ToString() ?? string.Empty).Trim();
                    var entityUrl = (mArgs["entityUrl"]?.ToString() ?? string.Empty).Trim();
                    // The tool result is recorded before any frames, so the history holds an
                    // answer for this call even though the turn ends here.
                    messages.Add(ToolMsg(call.Id, JsonConvert.SerializeObject(new
                    {
                        ok = true, targetView, entityType, entityName
                    })));

                    // With no entity type, navigates to the requested view; with a type and an id,
                    // navigates straight to that entity's view; with only a type and a name,
                    // searches for the entity.
                    if (string.IsNullOrWhiteSpace(entityType))
                    {
                        foreach (var frame in StreamNavigateResponse(targetView, string.Empty, entityId, entityName, entityUrl))
                        {
                            yield return frame;
                        }
                    }
                    else if (!string.IsNullOrWhiteSpace(entityId))
                    {
                        foreach (var frame in StreamNavigateResponse(
                            EntityViewName(entityType), entityType, entityId, entityName, entityUrl))
                        {
                            yield return frame;
                        }
                    }
                    else
                    {
                        var typeWord = entityType.ToLowerInvariant();
                        yield return Frame.Status($"Searching for the {typeWord} '{NoBrackets(entityName)}'...");

                        List<EntityMatch> resolved;
                        // Search failures count as an empty result.
                        try { resolved = await ResolveEntitiesAsync(entityType, entityName, ct, loose: false); }
                        catch { resolved = new(); }

                        // Retries once with the loose match when the first pass finds nothing.
                        if (resolved.Count == 0)
                        {
                            try { resolved = await ResolveEntitiesAsync(entityType, entityName, ct, loose: true); }
                            catch { resolved = new(); }
                        }

                        // One match navigates to it. None yields a not-found sentence. Several
                        // yield a question plus a choice list, for example matches "Alpha" and
                        // "Alpha v2" give "[CHOICES: Alpha;;Alpha v2]".
                        if (resolved.Count == 1)
                        {
                            var match = resolved[0];
                            foreach (var frame in StreamNavigateResponse(
                                EntityViewName(match.Type), match.Type, match.Id, match.Name, match.Url))
                            {
                                yield return frame;
                            }
                        }
                        else if (resolved.Count == 0)
                        {
                            yield return $"I couldn't find a {typeWord} named \"{NoBrackets(entityName)}\" in your workspace.";
                            yield return Frame.Done;
                        }
                        else
                        {
                            yield return $"There are {resolved.Count} {typeWord}s named \"{NoBrackets(entityName)}\". Which one would you like to open?";
                            yield return $"[CHOICES: {string.Join(";;", resolved.Select(m => m.Name))}]";
                            yield return Frame.Done;
                        }
                    }
                    // Every MapsAppView branch ends the turn here; later calls of the round are
                    // not handled.
                    yield break;
                }

                // True when the tool is neither destructive nor a document tool, or when
                // autonomous mode is on. With autonomousMode false, a tool for which
                // IsDestructiveTool returns true gives false and is parked.
                var nonDestructiveMutation = (!IsDestructiveTool(call.Name) && !IsDocumentTool(call.Name)) || autonomousMode;
                // Even in autonomous mode, a cross-account tool whose transfer will copy is held
                // back for confirmation.
                var copiesAcrossAccounts = nonDestructiveMutation && IsCrossAccountTool(call.Name) && TransferWillCopy(call);
                var runsImmediately = nonDestructiveMutation && !copiesAcrossAccounts;

                // --- Route A: execute immediately, result fed back in this round ---
                if (IsMutatingTool(call.Name) && runsImmediately)
                {
                    // The action runs with no card; a failure becomes a success=false result
                    // carrying FriendlyError's text, so the model sees it next round.
                    var action = BuildPendingAction(messages, call);

                    yield return Frame.Status(ConfirmStatus(action));

                    object outcome;
                    Exception? pendingError = null;
                    try { outcome = await ExecutePendingAsync(action); }
                    catch (Exception ex)
                    {
                        pendingError = ex;
                        outcome = new { success = false, error = FriendlyError(ex) };
                    }

                    // Cancellation stops the turn without adding a result row.
                    if (pendingError is OperationCanceledException)
                    {
                        yield break;
                    }

                    // The result is fed back and the loop moves on to the next call of this round.
                    messages.Add(ToolMsg(call.Id, JsonConvert.SerializeObject(outcome)));
                    answered.Add(call.Id);
                    continue;
                }

                // --- Route B: park the call behind one confirmation card ---
                if (!runsImmediately)
                {
                    // Parks the action under a fresh 32-character hex id ("N" format); the
                    // confirmation card carries that id.
                    var pending = BuildPendingAction(messages, call);

                    var id = Guid.NewGuid().ToString("N");
                    _pending[id] = pending;

                    var beforeText = string.Empty;

                    // Document tools get a before/after diff card instead of the generic
                    // confirmation card.
                    if (IsDocumentTool(call.Name))
                    {
                        beforeText = pending.BeforeText ?? string.Empty;

                        // For edits, the before text is read from the stored item when it can be;
                        // any read or parse failure keeps the pending action's own BeforeText.
                        if (call.Name == "EditDocument" && !string.IsNullOrEmpty(pending.SourceItemId))
                        {
                            try
                            {
                                var content = await _graph.ReadFileContentAsync(pending.SourceItemId);
                                beforeText = JObject.Parse(content)["content"]?.ToString() ?? string.Empty;
                            }
                            catch { }
                        }

                        var diff = new JObject();
                        diff ["confirmationId" ] = id;
                        // Any document tool other than EditDocument is shown as a create.
                        diff ["op"]              = call.Name == "EditDocument" ? "edit" : "create";
                        diff ["docType"]         = pending.DocType ?? "docx";
                        diff ["name"]            = NoBrackets(pending.NewItemName);
                        diff ["destinationName"] = NoBrackets(pending.DestinationName);
                        diff ["beforeText"]      = beforeText;
                        diff ["afterText"]       = pending.AfterText ?? string.Empty;
                        yield return Frame.DocDiff (diff);
                    }
                    else
                    {
                        // Turns the tool name into the card's verb; names not listed fall back to
                        // "Apply".
                        string actionType = call.Name switch
                        {
                            "MoveItem" or "MoveItems"   => "Move",
                            "CopyItem" or "CopyItems"   => "Copy",
                            "CreateFolder" or "CreateFolders" or "CreateFile" or "CreateFiles"  => "Create",
                            "DeleteItem" or "DeleteItems"  => "Delete",
                            "RenameItem" or "RenameItems"  => "Rename",
                            "ArchiveItems"    => "Archive",
                            "RestoreFileVersion" or "RestoreRecycleItem" => "Restore",
                            "ExecuteTransfer"   => "Transfer",
                            _                 => "Apply"
                        };

                        // Transfers show a file count: one item gives "1 file", three give "3
                        // files", and no item list gives "0 files". Bulk tools show "N items".
                        var actionSubject = call.Name switch
                        {
                            "CreateFolder" or "CreateFile" => pending.NewItemName,
                            "ExecuteTransfer" => $"{pending.Items?.Count ?? 0} file{(pending.Items?.Count == 1 ? "" : "s")}",
                            _ when IsBulkTool(call.Name)         => $"{pending.Items?.Count ?? 0} items",
                            _                => pending.SourceName
                        };

						var destinationSource = string.Empty;
						var destinationPath  = string.Empty;
						// Transfers skip the destination lookup, and a failed lookup leaves both
						// strings empty.
						if (call.Name != "ExecuteTransfer")
						{
							try { (destinationSource, destinationPath) = await _graph.DescribeFolderAsync(pending.DestinationFolderId); }
							catch { }
						}

						var cardPayload = new JObject();
						cardPayload ["confirmationId"]   = id;
						cardPayload ["actionType"]       = actionType;
						cardPayload ["targetItemName"]   = NoBrackets(actionSubject);
						cardPayload ["destinationName"]  = NoBrackets(pending.DestinationName);
						cardPayload ["destinationSource"] = destinationSource;
						cardPayload ["destinationPath"]  = NoBrackets(destinationPath);
						cardPayload ["summary"]          = NoBrackets(pending.Summary);

						yield return Frame.RequiresConfirmation(call.Name, cardPayload);
                    }

                    // Calls of this round still without a result get a deferred row in the parked action.
                    foreach (var rest in toolCalls.Values)
                    {
                        // Skips the parked call itself and calls already answered; the others get
                        // a deferred result in the parked action's messages, so its history has a
                        // row for each call of the round except the parked one.
                        if (rest.Id != call.Id && !answered.Contains(rest.Id))
                        {
                            pending.Messages.Add(ToolMsg(rest.Id, DeferredToolResult));
                            answered.Add(rest.Id);
                        }
                    }

                    // Leaving the loop here means no later call of this round runs before the user
                    // confirms.
                    parked = true;
                    break;
                }

                // --- Route C: read, run it now, result fed back in this round ---
                yield return Frame.Status (StatusFor(call));

                // Reads reach this point: calls that are not mutating and are allowed to run at
                // once.
                string result;
                Exception? execError = null;

                // A failure is reported to the model as {"error": message} rather than ending the
                // turn, unless it was a cancellation.
                try { result = await ExecuteToolAsync(call, ct); }
                catch (Exception ex)
                {
                    execError = ex;
                    result = JsonConvert.SerializeObject(new { error = ex.Message });
                }

                if (execError is OperationCanceledException)
                {
                    yield break;
                }

                // With a result recorded for every call, the next round resends the grown history
                // to the model.
                messages.Add(ToolMsg(call.Id, result));
                answered.Add(call.Id);
            }

            // A parked turn ends without Done; the confirmation card is the last frame.
            if (parked)
            {
                yield break;
            }
        }

        // Reached after a send or status error breaks the loop, or after the last round still
        // returned tool calls.
        yield return Frame.Done;
    }
}
