using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace Elsatra.Services;

public partial class ElsatraAIService
{
    // Executes a previously confirmed action.
    private async Task<object> ExecutePendingAsync(PendingAction p)
    {
        switch (p.Op)
        {
            case "MoveItem":
                // The single move passes "fail" as its conflict behaviour, while the bulk move
                // passes none.
                await _graph.MoveItemAsync(p.SourceItemId, p.DestinationFolderId, "fail");
                return new { success = true, operation = "move", item = p.SourceName, to = p.DestinationName };
            case "CopyItem":
                var coName = string.IsNullOrWhiteSpace(p.NewItemName) ? p.SourceName : p.NewItemName;
                // The single copy passes "rename", and falls back to the source name when no new
                // name was given.
                await _graph.CopyItemAsync(p.SourceItemId, p.DestinationFolderId, coName, "rename");
                return new { success = true, operation = "copy", item = p.SourceName, to = p.DestinationName };
            case "CreateFolder":
                var created = await _graph.CreateFolderForApiAsync(p.DestinationFolderId, p.NewItemName);
                return new { success = true, operation = "createFolder", created = p.NewItemName, newFolderId = created, parent = p.DestinationName };
            case "CreateFile":
                await _graph.CreateFileForApiAsync(p.DestinationFolderId, p.NewItemName);
                return new { success = true, operation = "createFile", created = p.NewItemName, parent = p.DestinationName };
            case "DeleteItem":
                await _graph.DeleteItemForApiAsync(p.SourceItemId);
                return new { success = true, operation = "delete", item = p.SourceName };
            case "RenameItem":
                await _graph.RenameItemAsync(p.SourceItemId, p.NewItemName);
                return new { success = true, operation = "rename", item = p.SourceName, to = p.NewItemName };
            case "DeleteItems":
                return await RunBulkAsync(p.Items, "delete", it => _graph.DeleteItemForApiAsync(it.Id));
            case "RenameItems":
                return await RunBulkAsync(p.Items, "rename", it => _graph.RenameItemAsync(it.Id, it.NewName));
            case "MoveItems":
                return await RunBulkAsync(p.Items, "move", it => _graph.MoveItemAsync(it.Id, p.DestinationFolderId));
            case "CopyItems":
                return await RunBulkAsync(p.Items, "copy", it => _graph.CopyItemAsync(it.Id, p.DestinationFolderId, it.Name));
            case "CreateFolders":
                return await RunBulkAsync(p.Items, "createFolder", it => _graph.CreateFolderForApiAsync(p.DestinationFolderId, it.Name));
            case "CreateFiles":
                return await RunBulkAsync(p.Items, "createFile", it => _graph.CreateFileForApiAsync(p.DestinationFolderId, it.Name));
            case "CreateDocument":
                // An empty payload means generation failed. AfterText, stripped of square
                // brackets, becomes the error shown.
                if (p.Payload == null || p.Payload.Length == 0)
                    return new { success = false, operation = "createDocument", error = (p.AfterText ?? "Couldn't generate the document.").Trim('[', ']') };
                // Without a content type, the file is written as generic binary.
                var (cdWebUrl, cdItemId, _) = await _graph.CreateFileWithContentAsync(p.DestinationFolderId, p.NewItemName, p.Payload, p.ContentType ?? "application/octet-stream");
                return new { success = true, operation = "createDocument", created = p.NewItemName, parent = p.DestinationName, webUrl = cdWebUrl, itemId = cdItemId };
            case "EditDocument":
                if (p.Payload == null || p.Payload.Length == 0)
                    return new { success = false, operation = "editDocument", error = (p.AfterText ?? "Couldn't generate the revised document.").Trim('[', ']') };
                var (edWebUrl, edItemId) = await _graph.UpdateFileContentAsync(p.SourceItemId, p.Payload, p.ContentType ?? "application/octet-stream");
                return new { success = true, operation = "editDocument", updated = p.NewItemName, webUrl = edWebUrl, itemId = edItemId, note = "Saved as a new version — the previous version is preserved in version history." };
            case "ArchiveItems":
            {
                // Create the archive folder first, then move every item into it — same bulk result
                // shape as MoveItems, but rooted under a newly-created folder.
                string archiveName = string.IsNullOrWhiteSpace(p.NewItemName) ? "Archive" : p.NewItemName;
                string archiveId;
                // A failed folder creation stops before any item is moved. If some moves fail
                // afterwards, the new folder stays with whatever did move.
                try { archiveId = await _graph.CreateFolderForApiAsync(p.DestinationFolderId, archiveName); }
                catch (Exception ex) { return new { success = false, operation = "archive", error = "Couldn't create the \"" + archiveName + "\" folder: " + FriendlyError(ex) }; }
                var aResult = await RunBulkAsync(p.Items, "archive", it => _graph.MoveItemAsync(it.Id, archiveId));
                // This result has no top-level success flag; the bulk outcome is nested under
                // 'result'.
                return new { archiveFolder = archiveName, archiveFolderId = archiveId, result = aResult };
            }
            case "RestoreFileVersion":
                await _graph.RestoreFileVersionForApiAsync(p.SourceItemId, p.NewItemName);
                return new { success = true, operation = "restoreVersion", item = p.SourceName };
            case "RestoreRecycleItem":
                await _recycle.RestoreForDriveAsync(p.DestinationFolderId, p.SourceItemId);
                return new { success = true, operation = "restoreRecycle", item = p.SourceName };
            case "ExecuteTransfer":
                return await ExecuteTransferAsync(p);
            default:
                return new { success = false, error = $"Unknown operation '{p.Op}'." };
        }
    }

    // Runs a single-item action against every selected item, collecting successes and failures.
    private static async Task<object> RunBulkAsync(IReadOnlyList<BulkItem> items, string op, Func<BulkItem, Task> action)
    {
        // Null or empty input returns a failure without calling the action.
        if (items == null || items.Count == 0)
            return new { success = false, operation = op, error = "No items were supplied for this operation." };

        var succeeded = new List<string>();
        var failed    = new List<object>();
        foreach (var item in items)
        {
            // Items run one at a time. A failure is recorded and the loop continues, and items
            // already done are not undone.
            try { await action(item); succeeded.Add(item.Name); }
            catch (Exception ex) { failed.Add(new { name = item.Name, error = FriendlyError(ex) }); }
        }
        // success is true only when no item failed, so a partial run reports false with both lists
        // filled.
        return new
        {
            success = failed.Count == 0,
            operation = op,
            total = items.Count,
            succeeded = succeeded.Count,
            succeededNames = succeeded,
            failed = failed.Count,
            failures = failed
        };
    }

    // Cross-account transfer. Copies each source file from its own account into the destination
    // account, so the COPY lands in the destination account — the source is never moved or deleted.
    //
    // Runs a transfer plan prepared earlier by PlanTransferAsync and held entirely in host memory
    // (_transferPlans), so the raw Graph item ids are NEVER passed through the model.
    private async Task<object> ExecuteTransferAsync(PendingAction p)
    {
        var planId = p.SourceItemId;
        // TryRemove makes every plan single-use: a second ExecuteTransfer for the same id finds
        // nothing and gets the "no longer available" reply. The plan is removed before any check
        // below, so a plan rejected for size or a missing destination is gone too and has to be
        // planned again.
        if (string.IsNullOrEmpty(planId) || !_transferPlans.TryRemove(planId, out var plan) || plan == null)
            return new { success = false, operation = "transfer", error = "This transfer is no longer available. Please ask Elsatra to set it up again." };

        var items = plan.Files;
        if (items.Count == 0)
            return new { success = false, operation = "transfer", error = "No files were supplied to transfer." };
        // The 50-file cap is checked only after the plan has already been removed.
        if (items.Count > 50)
            return new { success = false, operation = "transfer", error = $"You can transfer up to 50 files at once (this selection has {items.Count})." };

        string sourceAccountId = string.IsNullOrEmpty(plan.SourceAccountId) ? _auth.ActiveAccountId : plan.SourceAccountId;
        if (string.IsNullOrEmpty(sourceAccountId))
            return new { success = false, operation = "transfer", error = "Couldn't determine the source account." };
        if (string.IsNullOrEmpty(plan.DestAccountId) || string.IsNullOrEmpty(plan.DestFolderId))
            return new { success = false, operation = "transfer", error = "The destination account or folder wasn't resolved." };

        var destAccountId = plan.DestAccountId;
        var destFolderId  = plan.DestFolderId;
        // Anything but the exact lowercase "replace", including null or "Replace", means skip.
        // Existing files are kept by default.
        var behavior = p.ConflictBehavior == "replace" ? "replace" : "skip";

        var copied  = new List<string>();
        var skipped = new List<string>();                       // dest already has the name — left untouched
        var failed  = new List<object>();
        long batchBytes = 0;

        foreach (var f in items)
        {
            try
            {
                var (name, size, isFolder) = await _graph.GetItemMetaForAccountAsync(sourceAccountId, f.Id);
                var fileName = NonEmpty(f.Name, name);

                if (isFolder) { failed.Add(new { name = fileName, error = "Folders can't be copied across accounts." }); continue; }
                // 262144000 is 250 × 1024 × 1024, the per-file cap named in the error text.
                if (size > 262144000L) { failed.Add(new { name = fileName, error = "Over the 250 MB per-file limit." }); continue; }
                // batchBytes grows only after a successful copy, so skipped and failed files use
                // none of the 1 GB budget. For example, five 200 MB files total 1,048,576,000
                // bytes and fit, a sixth 200 MB file would exceed 1,073,741,824 and is reported as
                // failed, and a later 20 MB file still fits.
                if (batchBytes + size > 1073741824L) { failed.Add(new { name = fileName, error = "Would exceed the 1 GB total limit." }); continue; }

                // Per-file check: if the destination folder already has this exact name, never
                // overwrite it — count it as skipped and move on. The model isn't asked; this is
                // a deterministic COPY operation by definition.
                bool exists = behavior != "replace";   // 'replace' = always overwrite, no rename/skip
                // With "replace" the existence lookup is never made, and every file goes straight
                // to the copy. With "skip" the destination is checked again at run time for each
                // file, so a name that appeared after planning is still skipped.
                if (exists)
                    exists = await _graph.DestNameExistsAsync(destAccountId, destFolderId, fileName);
                if (exists) { skipped.Add(fileName); continue; }

                // Progress reports are discarded and the copy cannot be cancelled.
                await _graph.CrossTenantCopyFileAsync(sourceAccountId, f.Id, destAccountId, destFolderId, fileName, size, behavior, _ => { }, CancellationToken.None);
                batchBytes += size;
                copied.Add(fileName);
            }
            catch (Exception ex) { failed.Add(new { name = f.Name, error = FriendlyError(ex) }); }
        }

        // Relay-ready summary.
        string summary;
        if (copied.Count > 0 && skipped.Count == 0 && failed.Count == 0)
            summary = copied.Count == 1
                ? $"Copied \"{copied[0]}\" to {plan.DestLabel}. The original stays in this account."
                : $"Copied {copied.Count} files to {plan.DestLabel}. The originals stay in this account.";
        else if (copied.Count == 0 && skipped.Count > 0 && failed.Count == 0)
            summary = skipped.Count == 1
                ? $"Nothing copied — \"{skipped[0]}\" already exists in {plan.DestLabel}, so it was skipped."
                : $"Nothing copied — {skipped.Count} files already exist in {plan.DestLabel}, so they were skipped.";
        else
        {
            // Every file ends in exactly one of the three lists and the plan holds at least one
            // file, so parts is never empty here.
            var parts = new List<string>();
            if (copied.Count > 0)  parts.Add($"{copied.Count} copied");
            if (skipped.Count > 0) parts.Add($"{skipped.Count} skipped (already existed)");
            if (failed.Count > 0)  parts.Add($"{failed.Count} failed");
            summary = string.Join(", ", parts) + " — destination " + plan.DestLabel + ".";
        }

        // success ignores skips: a run where every file was skipped still reports success = true
        // with copied = 0.
        return new
        {
            success = failed.Count == 0,
            operation = "transfer",
            destination = plan.DestLabel,
            copied = copied.Count,
            copiedNames = copied,
            skipped = skipped.Count,
            skippedNames = skipped,
            failed = failed.Count,
            failures = failed,
            summary = summary,
            note = "Cross-account transfers COPY (never move) — the originals remain in the source account. Relay the `summary` to the user as-is; do not claim a skipped file was copied."
        };
    }

    // ---- TransferToAccount planning (HOST-side) --------------------------------------------
    // Resolves the destination ACCOUNT among the other signed-in accounts, resolves the destination
    // FOLDER by name (or falls back to the OneDrive root), checks for name conflicts, and stores
    // the resolved plan in host memory. The model only ever gets the plan status + counts —
    // the stored plan itself never leaves the host.
    private async Task<string> PlanTransferAsync(ToolCallBuilder call, CancellationToken ct)
    {
        JObject a;
        // Unparsable arguments are treated as empty, so the call ends in the "No source files"
        // qualifier instead of throwing.
        try { a = JObject.Parse(call.Arguments.ToString()); } catch { a = new JObject(); }

        string Str(string key) => a[key]?.ToString() ?? string.Empty;

        var srcFiles = new List<(string id, string name)>();   // (folder:/file:-prefixed id, name)
        var rejectedFolders = new List<string>();

        if (a["items"] is JArray jitems)
        {
            foreach (var it in jitems.OfType<JObject>())
            {
                var iid = it["id"]?.ToString() ?? string.Empty;
                var iName = it["name"]?.ToString() ?? "an item";
                if (iid.StartsWith("folder:", StringComparison.Ordinal))
                {
                    // Folders can't be copied across accounts; they are reported back and skipped.
                    rejectedFolders.Add(iName);
                    continue;
                }
                // Ids with neither prefix are dropped without being reported. Kept ids retain
                // their "file:" prefix all the way into the stored plan.
                if (iid.StartsWith("file:", StringComparison.Ordinal)) srcFiles.Add((iid, iName));
            }
        }

        // ---- Resolve destination ACCOUNT ----
        List<AccountInfo> sourceAccts;
        try { sourceAccts = await _auth.ListAccountsAsync(); } catch { sourceAccts = new List<AccountInfo>(); }
        // The candidates are the OTHER signed-in accounts; accountCandidates carries {id,label} only.
        var others = sourceAccts.Where(x => !x.Active).ToList();
        var hint = Str("destinationAccount").Trim();

        // Resolve an exact account id (from the CHOICES picker) first, then fall back to
        // a free-text hint matched against any account label the user typed.
        List<AccountInfo> acceptedAccounts = others.Any(x => x.Id == hint)
            ? others.Where(x => x.Id == hint).ToList()
            : string.IsNullOrWhiteSpace(hint)
                ? others
                : others.Where(x => DescribeAccount(x).Contains(hint, StringComparison.OrdinalIgnoreCase)
                                    || x.Email.Contains(hint, StringComparison.OrdinalIgnoreCase)).ToList();
        // A hint that matches no account falls back to all other accounts. With a single other
        // account, a mistyped hint still resolves to it.
        if (acceptedAccounts.Count == 0) acceptedAccounts = others;

        string resolvedAccountId = null, resolvedAccountLabel = null;
        object matchedAccount = null;
        object[] accountCandidates = null;
        // Exactly one candidate resolves the account. Zero leaves an empty candidate array, which
        // the qualifier reports as "no other signed-in account".
        if (acceptedAccounts.Count == 1)
        {
            resolvedAccountId    = acceptedAccounts[0].Id;
            resolvedAccountLabel = DescribeAccount(acceptedAccounts[0]);
            matchedAccount       = new { id = resolvedAccountId, label = resolvedAccountLabel };
        }
        else
        {
            accountCandidates = acceptedAccounts.Select(x => (object)new { id = x.Id, label = DescribeAccount(x) }).ToArray();
        }

        // ---- Resolve the destination FOLDER in the chosen account ----
        string resolvedFolderId = null, resolvedFolderName = null, rootId = null;
        object matchedFolder = null;
        object[] folderCandidates = null;
        object oneDriveRoot = null;
        object[] conflicts = null;                  // CHOICES for replace vs skip
        var conflictNames = new List<string>();     // names that already exist in the destination → skip by default
        bool folderRequested = false, folderRequestedButUnfound = false;

        if (resolvedAccountId != null)
        {
            string explicitFolderId = Str("destinationFolderId");
            var folderHint = Str("destinationFolderHint");
            folderRequested = !string.IsNullOrWhiteSpace(explicitFolderId) || !string.IsNullOrWhiteSpace(folderHint);

            (string Root, string Display, List<(string Id, string Name, string Path)> Folders) f;
            // A failed search leaves no root and no folders. A named folder then counts as
            // unfound, and an unnamed one leaves the destination unresolved.
            try { f = await _graph.FindFoldersInAccountAsync(resolvedAccountId, folderHint); }
            catch { f = (string.Empty, string.Empty, new List<(string, string, string)>()); }

            rootId = string.IsNullOrEmpty(f.Root) ? null : f.Root;
            if (rootId != null) oneDriveRoot = new { id = rootId, name = "OneDrive (root)" };

            string matchedPath = null;

            // An explicit id skips the search results entirely. The folder hint then serves only
            // as its display name.
            if (!string.IsNullOrWhiteSpace(explicitFolderId))
            {
                // The model has already named an exact folder id — use it directly.
                resolvedFolderId = explicitFolderId;
                resolvedFolderName = NonEmpty(folderHint, "the selected folder");
                matchedPath = string.Empty;
            }
            else
            {
                if (f.Folders.Count == 1)
                {
                    resolvedFolderId   = f.Folders[0].Id;
                    resolvedFolderName = f.Folders[0].Name;
                    matchedPath        = f.Folders[0].Path;
                }
                else if (f.Folders.Count > 1)
                {
                    folderCandidates = f.Folders.Select(x => (object)new { id = x.Id, label = x.Name, path = x.Path }).ToArray();
                }
                else if (!folderRequested && rootId != null)
                {
                    // No folder was named at all → default to the recipient root.
                    resolvedFolderId   = rootId;
                    resolvedFolderName = "OneDrive (root)";
                    matchedPath        = string.Empty;
                }
                else if (folderRequested) folderRequestedButUnfound = true;
            }
            if (resolvedFolderId != null) matchedFolder = new { id = resolvedFolderId, label = resolvedFolderName, path = matchedPath };

            // Detect name conflicts in the destination (scoped to the resolved/root folder).
            string checkFolderId = resolvedFolderId ?? rootId;
            if (checkFolderId != null && srcFiles.Count > 0)
            {
                var conf = new List<object>();
                foreach (var sf in srcFiles)
                {
                    var nm = sf.name;
                    try
                    {
                        if (await _graph.DestNameExistsAsync(resolvedAccountId, checkFolderId, nm))
                        {
                            conf.Add(new { name = nm });
                            conflictNames.Add(nm);
                        }
                    }
                    catch { /* best effort — proceed */ }
                }
                if (conf.Count > 0) conflicts = conf.ToArray();
            }
        }

        // ---- Store the plan in HOST memory once the destination account and folder are known,
        //      files are present and no folder choice is pending. ----
        bool accountResolved = resolvedAccountId != null;
        bool hasConflicts    = conflicts != null;
        bool hasRejected     = rejectedFolders.Count > 0;
        string destFolderId  = resolvedFolderId ?? rootId;
        string destLabelFinal = resolvedFolderName ?? "OneDrive (root)";

        // 'ready' needs a resolved folder, not the root fallback, and no conflicts. This is why it
        // can be false while a plan is still stored below.
        bool ready = accountResolved && resolvedFolderId != null && !hasConflicts && srcFiles.Count > 0;

        // The plan is stored under a looser test than 'ready'. Pending conflicts or a named folder
        // that wasn't found still store a plan, and the latter falls back to rootId. Only
        // an unresolved account, no files, no root, or several candidate folders leave nothing
        // stored.
        if (accountResolved && destFolderId != null && srcFiles.Count > 0 && (folderCandidates == null))
        {
            // Resolve → prepare → confirm, with no dead ends: once the destination is KNOWN, always
            // register the plan — even while a choice is still pending (conflicts, etc.). We
            // only skip storing when we genuinely don't know where the files go. The pending choice
            // itself is surfaced through the reply's 'qualifier' (the model asks via CHOICES), so
            // answering a question never silently drops the transfer.
            var transferId = Guid.NewGuid().ToString("N");   // host memory
            // The source account is the one active at planning time. ExecuteTransferAsync uses the
            // active account at run time only when this is empty.
            _transferPlans[transferId] = new TransferPlan(
                _auth.ActiveAccountId ?? string.Empty,
                srcFiles.Select(f => new BulkItem(f.id, f.name, string.Empty)).ToList(),
                resolvedAccountId,
                destFolderId,
                resolvedAccountLabel + " · " + destLabelFinal,
                conflictNames);
            // Only the newest plan is tracked for TransferWillCopy. Earlier plans stay in
            // _transferPlans until executed.
            _latestTransferId = transferId;
        }

        // qualifier: a speakable status string for the relay + the QUESTION the user must answer when
        // the plan isn't ready yet. The model surfaces it with a [CHOICES] tag so the user gets
        // overlay buttons instead of a wall of text.
        string qualifier;
        if (srcFiles.Count == 0 && hasRejected)
            qualifier = "Every selected item is a FOLDER — folders can't be copied across accounts. Tell the user and stop (offer to copy specific files instead).";
        else if (srcFiles.Count == 0)
            qualifier = "No source files were provided. Ask the user which file(s) to send (SearchWorkspace first).";
        else if (!accountResolved)
            qualifier = accountCandidates != null && accountCandidates.Length > 0
                ? "Ask the user WHICH account to send to via a [CHOICES] tag (each option id = the account id from accountCandidates), then re-call TransferToAccount with destinationAccount = the chosen id."
                : "There is no other signed-in account to send to. Tell the user they need to add a second account first.";
        else if (folderCandidates != null && folderCandidates.Length > 0)
            qualifier = "Several folders match that name — ask the user WHICH one via a [CHOICES] tag (each option id = the folder id from folderCandidates), then re-call TransferToAccount with destinationFolderId = the chosen id.";
        else if (folderRequestedButUnfound)
            qualifier = "The folder the user named wasn't found in the destination account. Say so in ONE short sentence and END with this EXACT tag so they get buttons: [CHOICES: Use the OneDrive root||use-root||Copy to the destination account's OneDrive root;;Pick a different folder||other-folder||Name a different destination folder] — do NOT list these as prose. If they pick 'use-root' (or already said OneDrive), call ExecuteTransfer with NO arguments (the host already holds this transfer, targeting the root). If 'other-folder', ask which folder.";
        else if (hasConflicts)
            qualifier = "Some files already exist in the destination (see conflicts). You MUST end your reply with this EXACT tag as the FINAL line so the user gets clickable buttons: [CHOICES: Replace existing||replace||Overwrite the existing file(s);;Skip those||skip||Keep the existing file(s)] — keep your prose to ONE short sentence and do NOT list the options as bullets/text (without the tag NO buttons appear). After the user picks, call ExecuteTransfer with conflictBehavior = the chosen word ('replace' or 'skip') and NO other arguments.";
        else
            qualifier = "READY — call ExecuteTransfer NOW with NO arguments (do NOT re-plan, do NOT pass any ids, do NOT ask again). The host already holds this exact transfer and shows the confirm card. These are FILES and will copy fine.";

        return JsonConvert.SerializeObject(new
        {
            ok = true,
            ready = ready,
            source = srcFiles.Select(f => new { id = f.id, name = f.name }).ToArray(),
            rejectedFolders = rejectedFolders,
            matchedAccount = matchedAccount,
            accountCandidates = accountCandidates,
            matchedFolder = matchedFolder,
            folderCandidates = folderCandidates,
            oneDriveRoot = oneDriveRoot,
            conflicts = conflicts,
            qualifier = qualifier,
            note = hasRejected
                ? $"Cross-account transfers COPY files (never move). {rejectedFolders.Count} selected folder(s) were excluded — only the files will transfer."
                : "Cross-account transfers COPY files (never move) — the originals stay in this account."
        });
    }

    // A tool that crosses account boundaries and COPIES (never moves/deletes the source).
    private static bool IsCrossAccountTool(string name) => name == "ExecuteTransfer";

    // Whether the staged ExecuteTransfer would actually COPY something (vs. a pure all-skips
    // no-op, which copies nothing). Read from the host-held plan of the latest
    // PlanTransferAsync — deterministic, reads nothing from the model but the conflict choice.
    private bool TransferWillCopy(ToolCallBuilder call)
    {
        // TryGetValue, not TryRemove: this check must leave the plan in place for
        // ExecuteTransferAsync to consume.
        if (_latestTransferId == null || !_transferPlans.TryGetValue(_latestTransferId, out var plan) || plan == null)
            return false;
        string behavior;
        // A missing key, a non-"replace" value or unparsable arguments all give "skip", matching
        // the default in ExecuteTransferAsync.
        try { behavior = (string)JObject.Parse(call.Arguments.ToString())["conflictBehavior"] == "replace" ? "replace" : "skip"; }
        catch { behavior = "skip"; }
        if (behavior == "replace") return plan.Files.Count > 0;
        // This compares against the conflicts recorded at planning time, without case. For
        // example, with three files that all conflicted and "skip", it returns false because
        // nothing would be copied.
        return plan.Files.Any(f => !plan.Conflicts.Contains(f.Name, StringComparer.OrdinalIgnoreCase));
    }

    private static bool IsDocumentTool(string name) => name == "CreateDocument" || name == "EditDocument";

    // Maps a requested document type to its file extension.
    private static string ExtForDocType(string docType) => docType switch
    {
        "xlsx" or "excel" or "spreadsheet" => "xlsx",
        "pptx" or "powerpoint" or "presentation" or "ppt" => "pptx",
        _ => "docx"
    };
    /// <summary>
    /// If the name already ends with the target extension it is kept. Otherwise one known Office
    /// extension is swapped out and the target one appended. For example, "Report.docx" as xlsx
    /// becomes "Report.xlsx", while "notes.txt" becomes "notes.txt.docx".
    /// </summary>
    private static string EnsureExtension(string name, string docType)
    {
        // An unrecognised docType falls back to docx.
        var ext = ExtForDocType(docType);
        if (name.EndsWith("." + ext, StringComparison.OrdinalIgnoreCase)) return name;
        foreach (var known in new[] { ".docx", ".xlsx", ".pptx" })
            if (name.EndsWith(known, StringComparison.OrdinalIgnoreCase)) { name = name[..^known.Length]; break; }
        return name + "." + ext;
    }

    /// <summary>
    /// Only deletes count as destructive. ArchiveItems moves items but is not listed here.
    /// </summary>
    private static bool IsDestructiveTool(string name) => name == "DeleteItem" || name == "DeleteItems";

    private static bool IsBulkTool(string name) =>
        name == "DeleteItems" || name == "RenameItems" || name == "CreateFiles" || name == "MoveItems"
        || name == "CopyItems" || name == "ArchiveItems" || name == "CreateFolders";

    private static bool IsBulkCreateTool(string name) => name == "CreateFolders" || name == "CreateFiles";

    // Human-readable description of a pending action, shown on the confirm screen.
    private static string ConfirmStatus(PendingAction p) => p.Op switch
    {
        "MoveItem"       => $"Moving \"{p.SourceName}\" to \"{p.DestinationName}\"...",
        "CopyItem"       => $"Copying \"{p.SourceName}\" to \"{p.DestinationName}\"...",
        "CreateFolder"   => $"Creating folder \"{p.NewItemName}\"...",
        "CreateFile"     => $"Creating file \"{p.NewItemName}\"...",
        "DeleteItem"     => $"Deleting \"{p.SourceName}\"...",
        "RenameItem"     => $"Renaming \"{p.SourceName}\" to \"{p.NewItemName}\"...",
        "DeleteItems"    => $"Deleting {p.Items?.Count ?? 0} items...",
        "RenameItems"    => $"Renaming {p.Items?.Count ?? 0} items...",
        "MoveItems"      => $"Moving {p.Items?.Count ?? 0} items to \"{p.DestinationName}\"...",
        "CopyItems"      => $"Copying {p.Items?.Count ?? 0} items to \"{p.DestinationName}\"...",
        "CreateFolders"  => $"Creating {p.Items?.Count ?? 0} folders in \"{p.DestinationName}\"...",
        "CreateFiles"    => $"Creating {p.Items?.Count ?? 0} files in \"{p.DestinationName}\"...",
        "CreateDocument" => $"Creating document \"{p.NewItemName}\"...",
        "EditDocument"   => $"Updating document \"{p.NewItemName}\"...",
        "ArchiveItems"   => $"Archiving {p.Items?.Count ?? 0} items into \"{NonEmpty(p.NewItemName, "Archive")}\"...",
        "RestoreFileVersion" => $"Restoring \"{p.SourceName}\" to a previous version...",
        "RestoreRecycleItem" => $"Restoring \"{p.SourceName}\" from the recycle bin...",
        "ExecuteTransfer" => $"Copying {p.Items?.Count ?? 0} file{((p.Items?.Count ?? 0) == 1 ? "" : "s")} to {p.DestinationName}...",
        _                => "Applying change..."
    };

    // Tools that go through the two-step confirm path (model proposes -> UI confirms -> we execute).
    private static bool IsMutatingTool(string name)
    {
        // ExecuteTransfer is listed so a cross-account copy also waits for the user's
        // confirmation.
        return name == "MoveItem" || name == "CopyItem" || name == "CreateFolder" ||
               name == "ArchiveItems" || name == "EditDocument" || name == "CreateFile" || name == "DeleteItem" || name == "RenameItem" ||
               name == "DeleteItems" || name == "RenameItems" || name == "CreateFiles" ||
               name == "MoveItems" || name == "CopyItems" || name == "CreateFolders" ||
               name == "RestoreFileVersion" || name == "RestoreRecycleItem" ||
               name == "CreateDocument" || name == "ExecuteTransfer";
    }

    // ---------- Helpers ----------

    // Translate a Graph exception into the plain-English reason a destructive action failed for.
    private static string FriendlyError(Exception ex)
    {
        // Only GraphApiException statuses are mapped. Each reason is a lowercase clause meant to
        // follow text such as the "Couldn't create the folder: " prefix in ArchiveItems. Any other
        // exception passes its own message through.
        if (ex is GraphApiException g)
            return (int)g.StatusCode switch
            {
                403 => "you don't have permission to do this on that item",
                401 => "your session isn't authorised for this action",
                404 => "the item no longer exists",
                409 => "a name conflict (an item with that name already exists there)",
                423 => "the item is locked / checked out",
                _   => ex.Message
            };
        return ex.Message;
    }
}
