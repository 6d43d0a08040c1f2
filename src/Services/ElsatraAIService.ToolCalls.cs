/*
 * Turns the model's tool calls into one of two outcomes. Calls that change files or accounts
 * become a PendingAction for the user to approve, with a readable prompt and, for document tools,
 * the generated file bytes. Read-only calls run at once and return a JSON or text string for the
 * model. Transfer approvals do not rely on the model's arguments: they read the plan stored in
 * _transferPlans under _latestTransferId. Search filters are parsed from the call's arguments and
 * can then be applied to a hydrated result list, falling back to no filtering whenever something
 * fails.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net.Http;
using System.Runtime.CompilerServices;
using System.Threading;
using System.Threading.Tasks;
using Elsatra.Models;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace Elsatra.Services
{
    public partial class ElsatraAIService
    {
        /// <summary>Builds the action the user is asked to approve from the arguments of the tool call the model made,
        /// with a plain-language description of what approving it will do.</summary>
        private PendingAction BuildPendingAction(JArray messages, ToolCallBuilder call)
        {
            // The local function Str captures args, so it can only be called after the parse below
            // assigns it. It returns an empty string for an absent key, which lets every field be
            // passed through NonEmpty to get a fallback.
            JObject args;
            string Str(string k) => args[k]?.ToString() ?? string.Empty;

            // Malformed arguments still produce an approval. With an empty object, every Str
            // lookup comes back empty and the defaults below apply.
            try { args = JObject.Parse(call.Arguments.ToString()); } catch { args = new JObject(); }

            var name = call.Name;

            // Document creation — the document is generated here so the approval panel shows what will be created.
            // If the builder throws, the action still goes through so the approval panel shows the failure.
            if (name == "CreateDocument")
            {
                // A blank docType falls back to docx. Lowercasing means "DOCX" and "docx" select
                // the same format.
                var format = NonEmpty(Str("docType"), "docx").ToLowerInvariant();
                var fileName = EnsureExtension(NonEmpty(Str("newItemName"), "Untitled"), format);
                var title = Str("title");
                var dest = Str("destinationFolderId");
                var destLabel = NonEmpty(Str("destinationName"), "the destination folder");
                var reason = $"Create the document \"{fileName}\" in \"{destLabel}\"?";
                try
                {
                    // A blank or whitespace title is passed as null rather than as an empty
                    // string.
                    var built = OfficeDocumentWriter.Build(format, args["content"], string.IsNullOrWhiteSpace(title) ? null : title);
                    return new PendingAction(messages, call.Id, name, string.Empty, fileName, dest, destLabel,
                        fileName, reason, null, built.Bytes, built.ContentType, format, string.Empty, built.Text);
                }
                catch (Exception ex)
                {
                    // The failure action carries no bytes and no content type. The error message
                    // goes in the text slot where built.Text would normally go.
                    var msg = "[Couldn't generate the document: " + ex.Message + "]";
                    return new PendingAction(messages, call.Id, name, string.Empty, fileName, dest, destLabel,
                        fileName, reason, null, null, null, format, string.Empty, msg);
                }
            }

            // Document editing — the model names the existing file by ID and supplies the revised content, which is
            // regenerated here so the approval panel shows the same revised document the approval applies.
            if (name == "EditDocument")
            {
                // The file id is passed through as given and is not checked for emptiness here.
                var editFileId = Str("fileId");
                var editFormat = NonEmpty(Str("docType"), "docx").ToLowerInvariant();
                var editName = NonEmpty(Str("name"), "the document");
                var editReason = "Apply your changes to \"" + editName + "\"?";
                try
                {
                    // Edits always pass a null title, unlike CreateDocument.
                    var built = OfficeDocumentWriter.Build(editFormat, args["content"], null);
                    return new PendingAction(messages, call.Id, name, editFileId, editName, string.Empty, string.Empty,
                        editName, editReason, null, built.Bytes, built.ContentType, editFormat, null, built.Text);
                }
                catch (Exception ex)
                {
                    var msg = "[Couldn't generate the revised document: " + ex.Message + "]";
                    return new PendingAction(messages, call.Id, name, editFileId, editName, string.Empty, string.Empty,
                        editName, editReason, null, null, null, editFormat, null, msg);
                }
            }

            // Transfer to another account — the plan is held server-side and looked up by the latest transfer id;
            // the model only chooses the conflict behaviour.
            if (name == "ExecuteTransfer")
            {
                // If no transfer has been planned, the id is empty, the lookup finds nothing and
                // plan stays null. Coalescing to empty keeps a null key out of the dictionary
                // lookup.
                var id = _latestTransferId ?? string.Empty;
                // Only the exact string "replace" selects replacement. A missing value, any other
                // value or a different casing all mean skip.
                var conflict = Str("conflictBehavior") == "replace" ? "replace" : "skip";
                _transferPlans.TryGetValue(id, out var plan);
                var destLabel = NonEmpty(plan?.DestLabel, "your other account");
                var files = plan?.Files ?? new List<BulkItem>();
                string reason;
                if (plan is null)
                {
                    reason = "This transfer is no longer available — ask Elsatra to set it up again.";
                }
                else
                {
                    var conflicts = plan.Conflicts.Count;
                    // With 5 planned files and 2 conflicts, replace copies 5 and skip copies 3.
                    var toCopy = conflict == "replace" ? files.Count : files.Count - conflicts;
                    // Finds the first file that will actually be copied. With skip, a file whose
                    // name is in Conflicts, compared case-insensitively, is passed over. The
                    // result is used only when exactly one file is copied.
                    var single = files.FirstOrDefault(f => conflict == "replace" || !plan.Conflicts.Contains(f.Name, StringComparer.OrdinalIgnoreCase));
                    // When toCopy is 1, files cannot be empty, so files[0] is a valid fallback if
                    // single is null or has an empty name.
                    var what = toCopy == 1 ? $"\"{NonEmpty(single?.Name, files[0].Name)}\"" : $"{toCopy} files";
                    // Zero conflicts match none of the guarded arms, so the default arm adds no
                    // clash sentence.
                    var clash = conflict switch
                    {
                        "replace" when conflicts == 1 => " 1 existing file will be replaced.",
                        "replace" when conflicts > 1 => $" {conflicts} existing files will be replaced.",
                        "skip" when conflicts == 1 => " 1 file already there will be skipped.",
                        "skip" when conflicts > 1 => $" {conflicts} files already there will be skipped.",
                        _ => string.Empty
                    };
                    reason = $"Copy {what} to {destLabel}?{clash} Files are copied (not moved) — the originals stay in this account.";
                }
                // The plan's file list travels as the bulk list, with no document payload. The
                // destination account and conflict choice are passed by name, and both are null or
                // default when the plan is missing.
                return new PendingAction(messages, call.Id, name, id, string.Empty, plan?.DestFolderId ?? string.Empty,
                    destLabel, string.Empty, reason, files, null, null, null, null, null,
                    DestAccountId: plan?.DestAccountId, ConflictBehavior: conflict);
            }

            // Every remaining tool reads the same source and destination fields. Tools that don't
            // use a field simply get an empty string or a fallback label.
            var sourceId = Str("sourceItemId");
            var sourceName = NonEmpty(Str("sourceName"), "this item");
            var destId = Str("destinationFolderId");
            var destName = NonEmpty(Str("destinationName"), "the destination folder");
            // RestoreFileVersion carries the version id where the other item actions carry the new name.
            var newItemName = name == "RestoreFileVersion" ? Str("versionId") : Str("newItemName");

            // Bulk stays null for single-item tools, and also when the expected argument is
            // missing or is not a JSON array.
            List<BulkItem>? bulk = null;
            // The create check runs first, so a name matched by both predicates reads "names"
            // rather than "items".
            if (IsBulkCreateTool(name) && args["names"] is JArray nameArr)
            {
                // Each created item's new name is the whole payload. Empty names are skipped.
                bulk = nameArr.Select(n => new BulkItem(string.Empty, (n?.ToString() ?? string.Empty).Trim(), string.Empty))
                    .Where(b => b.Name.Length > 0).ToList();
            }
            else if (IsBulkTool(name) && args["items"] is JArray itemArr)
            {
                // The model supplies the items themselves: a source id, its current name and — for RenameItems — the
                // new name. Empty source ids are skipped.
                bulk = itemArr.OfType<JObject>()
                    .Select(o => new BulkItem(
                        o["id"]?.ToString() ?? string.Empty,
                        NonEmpty(o["name"]?.ToString(), "an item"),
                        o["newName"]?.ToString() ?? string.Empty))
                    .Where(b => b.Id.Length > 0).ToList();
            }

            // The count is taken after the filtering above. If names ["a", " ", ""] arrive, the
            // prompt says 1 folder.
            var count = bulk?.Count ?? 0;
            string summary;
            // Each known tool gets its own prompt. Any other name falls through to the generic
            // "Apply this change?".
            switch (name)
            {
                case "MoveItem":              summary = $"Move \"{sourceName}\" to \"{destName}\"?"; break;
                case "CopyItem":              summary = $"Copy \"{sourceName}\" to \"{destName}\"?"; break;
                case "CreateFolder":          summary = $"Create a new folder \"{NonEmpty(newItemName, "Untitled")}\" in \"{destName}\"?"; break;
                case "CreateFile":            summary = $"Create a new file \"{NonEmpty(newItemName, "Untitled")}\" in \"{destName}\"?"; break;
                case "CreateFolders":         summary = $"Create these {count} folders in \"{destName}\" — {FormatNameList(bulk, b => b.Name)}?"; break;
                case "CreateFiles":           summary = $"Create these {count} files in \"{destName}\" — {FormatNameList(bulk, b => b.Name)}?"; break;
                case "DeleteItem":            summary = "Delete \"" + sourceName + "\"? It will be moved to the recycle bin."; break;
                case "RenameItem":            summary = $"Rename \"{sourceName}\" to \"{NonEmpty(newItemName, "a new name")}\"?"; break;
                case "DeleteItems":           summary = $"Delete these {count} items — {FormatNameList(bulk, b => b.Name)}? They will be moved to the recycle bin."; break;
                // Each entry shows the current name and the model-supplied new name side by side.
                case "RenameItems":           summary = $"Rename these {count} items — {FormatNameList(bulk, b => $"{b.Name} → {b.NewName}")}?"; break;
                case "MoveItems":             summary = $"Move these {count} items to \"{destName}\" — {FormatNameList(bulk, b => b.Name)}?"; break;
                case "CopyItems":             summary = $"Copy these {count} items to \"{destName}\" — {FormatNameList(bulk, b => b.Name)}?"; break;
                // For ArchiveItems, newItemName is the name of the folder to create, defaulting to
                // "Archive".
                case "ArchiveItems":          summary = $"Create the folder \"{NonEmpty(newItemName, "Archive")}\" in \"{destName}\" and move these {count} items into it — {FormatNameList(bulk, b => b.Name)}?"; break;
                // versionLabel is used only for display here; the version id itself travels in
                // newItemName.
                case "RestoreFileVersion":    summary = $"Restore \"{sourceName}\" to its version from {NonEmpty(Str("versionLabel"), "the selected time")}?"; break;
                case "RestoreRecycleItem":    summary = "Restore \"" + sourceName + "\" from the recycle bin to its original location?"; break;
                default:                      summary = "Apply this change?"; break;
            }

            // This path supplies bulk but no document bytes or transfer fields.
            return new PendingAction(messages, call.Id, name, sourceId, sourceName, destId, destName, newItemName, summary, bulk);
        }

        /// <summary>
        /// Runs a tool that needs no approval and returns its result as a string for the model.
        /// Validation failures and unknown tool names come back as a JSON error object rather than
        /// an exception.
        /// </summary>
        private async Task<string> ExecuteToolAsync(ToolCallBuilder call, CancellationToken ct)
        {
            switch (call.Name)
            {
                case "SearchWorkspace":
                {
                    // The query is trimmed. Filters come from the same arguments and are parsed
                    // best-effort.
                    var args = JObject.Parse(call.Arguments.ToString());
                    var query = (args["query"]?.ToString() ?? string.Empty).Trim();
                    var filters = ParseSearchFilters(args);
                    return await ExecuteGraphSearchAsync(query, filters, ct);
                }
                case "GetUpcomingMeetings":
                    // This call uses no tool arguments and does not receive the cancellation
                    // token.
                    return await ExecuteUpcomingMeetingsAsync();
                case "TransferToAccount":
                    // Planning a transfer takes the whole call, so it can read the arguments
                    // itself.
                    return await PlanTransferAsync(call, ct);
                case "ListFileVersions":
                {
                    var args = JObject.Parse(call.Arguments.ToString());
                    var fileId = (args["fileId"]?.ToString() ?? string.Empty).Trim();
                    // A blank id gets an error object without any call being made for versions.
                    if (string.IsNullOrWhiteSpace(fileId))
                        return JsonConvert.SerializeObject(new { error = "No fileId provided." });
                    try
                    {
                        // Only id, last-modified time, author and size are sent to the model, and
                        // any exception is turned into a FriendlyError message.
                        var versions = await _graph.GetFileVersionsForApiAsync(fileId);
                        return JsonConvert.SerializeObject(new
                        {
                            versions = versions.Select(v => new { id = v.Id, lastModified = v.LastModified, modifiedBy = v.ModifiedBy, size = v.Size })
                        });
                    }
                    catch (Exception ex) { return JsonConvert.SerializeObject(new { error = FriendlyError(ex) }); }
                }
                case "SearchRecycleBin":
                {
                    var args = JObject.Parse(call.Arguments.ToString());
                    var driveId = (args["driveId"]?.ToString() ?? string.Empty).Trim();
                    var folderName = (args["folderName"]?.ToString() ?? string.Empty).Trim();
                    var query = (args["query"]?.ToString() ?? string.Empty).Trim();
                    // A scope is required. The folder and query filters are optional and are
                    // skipped when empty.
                    if (driveId.Length == 0)
                        return JsonConvert.SerializeObject(new { error = "No driveId (scope) provided." });
                    try
                    {
                        // Pull the recycle-bin items for the scope, then filter them locally on the model's params.
                        var items = (await _recycle.GetRecycleBinForDriveAsync(driveId)).AsEnumerable();
                        // Filtering runs in memory on the fetched list. The folder name is a
                        // case-insensitive substring match on the original location, so "Docs"
                        // also matches a path containing "MyDocs".
                        if (folderName.Length > 0)
                            items = items.Where(i => i.OriginalLocation.Contains(folderName, StringComparison.OrdinalIgnoreCase));
                        // The query is likewise a case-insensitive substring match on the item
                        // name. When both are given, both must match.
                        if (query.Length > 0)
                            items = items.Where(i => i.Name.Contains(query, StringComparison.OrdinalIgnoreCase));

                        // At most 50 items are returned, counted after filtering. The deferred
                        // query runs while serializing, still inside the try.
                        return JsonConvert.SerializeObject(new
                        {
                            items = items.Take(50).Select(i => new
                            {
                                id = i.Id,
                                name = i.Name,
                                originalLocation = i.OriginalLocation,
                                deletedDateTime = i.DeletedDateTime,
                                deletedBy = i.DeletedBy,
                                size = i.Size
                            })
                        });
                    }
                    catch (Exception ex) { return JsonConvert.SerializeObject(new { error = FriendlyError(ex) }); }
                }
                case "LookupPerson":
                {
                    var args = JObject.Parse(call.Arguments.ToString());
                    var name = (args["name"]?.ToString() ?? string.Empty).Trim();
                    // A blank name returns an empty match list rather than an error.
                    if (string.IsNullOrWhiteSpace(name))
                        return JsonConvert.SerializeObject(new { matches = Array.Empty<object>() });
                    // Asks for at most 6 people, and only display name, email and job title are
                    // passed back.
                    var people = await _graph.SearchPeopleAsync(name, 6, true);
                    return JsonConvert.SerializeObject(new
                    {
                        matches = people.Select(p => new { displayName = p.DisplayName, email = p.Email, jobTitle = p.JobTitle })
                    });
                }
                case "ReadFileContent":
                {
                    var args = JObject.Parse(call.Arguments.ToString());
                    var fileId = args["fileId"]?.ToString() ?? string.Empty;
                    if (string.IsNullOrWhiteSpace(fileId))
                        return JsonConvert.SerializeObject(new { error = "No fileId provided." });
                    // The content string from the read is returned to the model unchanged.
                    return await _graph.ReadFileContentAsync(fileId);
                }
                case "RankFiles":
                {
                    var args = JObject.Parse(call.Arguments.ToString());
                    // Defaults: sort by size, descending, top 5, with no scope query.
                    var sortBy = args["sortBy"]?.ToString() ?? "size";
                    var order = args["order"]?.ToString() ?? "desc";
                    // A missing or non-numeric limit becomes 5. Any parseable integer is passed
                    // through unchanged.
                    var limit = int.TryParse(args["limit"]?.ToString(), out var l) ? l : 5;
                    var scopeQuery = args["scopeQuery"]?.ToString() ?? string.Empty;
                    return await ExecuteRankFilesAsync(sortBy, order, limit, scopeQuery, ct);
                }
                case "EnumerateFolder":
                {
                    var args = JObject.Parse(call.Arguments.ToString());
                    var folderId = args["folderId"]?.ToString() ?? string.Empty;
                    if (string.IsNullOrWhiteSpace(folderId))
                        return JsonConvert.SerializeObject(new { error = "No folderId provided." });
                    // The limit for folder enumeration defaults to 20 when missing or non-numeric.
                    var limit = int.TryParse(args["limit"]?.ToString(), out var l) ? l : 20;
                    return await _graph.EnumerateFolderAsync(folderId, limit);
                }
                default:
                    // The unknown name is echoed back in the error so the model can see which call
                    // was rejected.
                    return JsonConvert.SerializeObject(new { error = "Unknown tool '" + call.Name + "'." });
            }
        }

        /// <summary>Pull structured filters off a search tool call's arguments. Best effort: unparseable fields are just
        /// ignored, and if the arguments can't be read at all no filters are applied.</summary>
        private static SearchFilters ParseSearchFilters(JObject args)
        {
            try
            {
                // exts stays null when fileType is absent, which means there is no extension
                // filter.
                List<string> exts = null;
                var fileType = args["fileType"]?.ToString();
                if (!string.IsNullOrWhiteSpace(fileType))
                {
                    // Commas, spaces and semicolons all separate entries, and dots and case are
                    // normalised. "PDF, .docx;pdf" becomes ["pdf", "docx"].
                    exts = fileType.Split(new[] { ',', ' ', ';' }, StringSplitOptions.RemoveEmptyEntries)
                                   .Select(e => e.Trim().TrimStart('.').ToLowerInvariant()).Where(e => e.Length > 0).Distinct().ToList();
                    // An input made only of separators or dots yields no entries. It becomes null
                    // so it cannot filter every result out.
                    if (exts.Count == 0) exts = null;
                }
                // Dates that don't parse are left null, so only the readable bound applies.
                DateTimeOffset? modAfter = DateTimeOffset.TryParse(args["modifiedAfter"]?.ToString(), out var a) ? a : null;
                DateTimeOffset? modBefore = DateTimeOffset.TryParse(args["modifiedBefore"]?.ToString(), out var b) ? b : null;
                // Sizes that are negative or non-numeric are dropped rather than rejected.
                long? minSize = long.TryParse(args["minSizeBytes"]?.ToString(), out var s1) && s1 >= 0 ? s1 : null;
                long? maxSize = long.TryParse(args["maxSizeBytes"]?.ToString(), out var s2) && s2 >= 0 ? s2 : null;
                return new SearchFilters(exts, modAfter, modBefore, minSize, maxSize);
            }
            catch
            {
                // If anything throws, no filters are applied at all.
                return SearchFilters.None;
            }
        }

        /// <summary>Apply <paramref name="f"/> to <paramref name="items"/> (the already hydrated result list). Always
        /// best-effort: on any failure the unfiltered list is returned.</summary>
        private static List<SearchResultDto> ApplyFilters(List<SearchResultDto> items, SearchFilters f)
        {
            // With no active filter, the same list instance is returned untouched.
            if (!f.Any) return items;
            try
            {
                IEnumerable<SearchResultDto> q = items;
                // ExtensionOf gives a lowercase extension without the dot, matching how
                // ParseSearchFilters normalises the entries.
                if (f.Extensions is not null && f.Extensions.Count > 0)
                    q = q.Where(r => f.Extensions.Contains(ExtensionOf(r.FileName)));
                if (f.ModifiedAfter.HasValue)
                {
                    var after = f.ModifiedAfter.Value;
                    // A result with no LastModified is treated as the earliest possible time, so
                    // it fails any "after" bound.
                    q = q.Where(r => (r.LastModified ?? DateTimeOffset.MinValue) >= after);
                }
                if (f.ModifiedBefore.HasValue)
                {
                    var before = f.ModifiedBefore.Value;
                    // A missing LastModified is treated as the latest possible time here, so it
                    // fails any "before" bound as well.
                    q = q.Where(r => (r.LastModified ?? DateTimeOffset.MaxValue) <= before);
                }
                if (f.MinSizeBytes.HasValue)
                {
                    var min = f.MinSizeBytes.Value;
                    // A missing size counts as 0, so it fails any positive minimum but passes a
                    // minimum of 0.
                    q = q.Where(r => (r.FileSize ?? 0) >= min);
                }
                if (f.MaxSizeBytes.HasValue)
                {
                    var max = f.MaxSizeBytes.Value;
                    // A missing size counts as long.MaxValue, so it fails any maximum.
                    q = q.Where(r => (r.FileSize ?? long.MaxValue) <= max);
                }
                // Every active filter must hold, combined with AND. ToList forces evaluation
                // inside the try, so a failure while filtering is caught below.
                return q.ToList();
            }
            catch
            {
                return items;   // any parse/LINQ hiccup falls back to the unfiltered result rather than nothing
            }
        }

        /// <summary>The lowercase file extension of a name (no dot), or empty — the basis for the fileType filter.</summary>
        private static string ExtensionOf(string name)
        {
            // The last dot decides. "report.final.PDF" gives "pdf", while "README" and "archive."
            // both give an empty string.
            var dot = name.LastIndexOf('.');
            return dot < 0 ? string.Empty : name[(dot + 1)..].ToLowerInvariant();
        }
    }
}
