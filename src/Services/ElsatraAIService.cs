/*
 * Builds the streamed reply for an AI assistant that acts on a user's OneDrive and SharePoint
 * files. A fixed system prompt and a JSON tool catalogue are held as constants. RunCommandAsync
 * adds a per-request block to the prompt: a scope boundary from BuildScopeBoundary and
 * attached-file text from BuildAttachmentContext. It converts the chat history into role/content
 * messages, then builds a payload with either a standard or an autonomous planner configuration.
 * The caller reads newline-terminated JSON records: an error record, or a deferred marker, a
 * status chunk and a done record carrying the serialized messages. AddGatewayAuthAsync puts
 * gateway credential headers on an outgoing request.
 */
using System.Collections.Concurrent;
using System.Runtime.CompilerServices;
using System.Text;
using System.Text.RegularExpressions;
using System.Text.Json;
using System.Text.Json.Nodes;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace Elsatra.Services;

public partial class ElsatraAIService
{
    /// <summary>
    /// Gateway settings. The shown code reads the configured flag, chat URL, subscription key,
    /// alias and display model names, default scope and planner catalogue id from here. Set once in
    /// the constructor and never reassigned.
    /// </summary>
    private readonly AzureOpenAIOptions _opts;
    /// <summary>
    /// Authentication manager passed in through the constructor. It is readonly, so the reference
    /// is fixed for the life of the service.
    /// </summary>
    private readonly AuthManager _auth;
    /// <summary>
    /// Graph access service injected at construction; readonly, so it cannot be swapped after the
    /// constructor runs.
    /// </summary>
    private readonly GraphService _graph;
    /// <summary>
    /// SharePoint recycle-bin service injected at construction and kept for the service's lifetime.
    /// </summary>
    private readonly SharePointRecycleBinService _recycle;
    /// <summary>
    /// The set of search providers supplied by the caller, stored as the same IEnumerable instance
    /// that was passed in.
    /// </summary>
    private readonly IEnumerable<ISearchProvider> _searchProviders;
    /// <summary>
    /// License service. AddGatewayAuthAsync asks it for an entitlement token on every gateway
    /// request it prepares.
    /// </summary>
    private readonly LicenseService _license;
    /// <summary>
    /// Each service instance owns its own HttpClient with a five-minute timeout. A request sent
    /// through it that has not finished within five minutes is cancelled with a
    /// TaskCanceledException rather than waiting indefinitely.
    /// </summary>
    private readonly HttpClient _http = new() { Timeout = TimeSpan.FromMinutes(5) };
    /// <summary>
    /// Copied from the options once, in the constructor. If the options object's ChatUrl changes
    /// later, this value stays what it was at construction.
    /// </summary>
    private readonly string _chatUrl;
    /// <summary>
    /// Pending actions keyed by a string id. ConcurrentDictionary lets several threads add, read
    /// and remove entries without an outer lock. TryAdd on an existing key returns false, while the
    /// indexer setter overwrites the existing entry.
    /// </summary>
    private readonly ConcurrentDictionary<string, PendingAction> _pending = new();
    // Cross-account transfer plans (source facts + resolution), keyed by the id the
    // planner returns, so the ready confirm action can later execute the transfer.
    private readonly ConcurrentDictionary<string, TransferPlan> _transferPlans = new();
    // The id of the most recently planned ready transfer — lets ExecuteTransfer work with
    // NO arguments. The model doesn't reliably relay the transferId the second time it calls the
    // tool; it just says "proceed". Latest-wins holds since each run resolves one pending confirm.
    // Volatile so the read in ConfirmAsync (stream task's pool thread) sees planner's write.
    private volatile string? _latestTransferId;

    // STABLE prompt core. Byte-identical on every request so OpenAI/and LLM gateway prompt caching
    // (>=1024-token shared prefix) actually hits — keep it free of any per-user/per-turn text. Every
    // platform rule lives here; per-request context (scope, attachments) goes AFTER this prefix.
    private const string SystemPrompt =
        @"You are Elsatra AI, a world-class Executive Workspace Assistant embedded in Windows File Explorer for Microsoft 365. Think of yourself like a sharp, trusted chief-of-staff — in the league of Claude or Gemini — who helps professionals find, summarize, organize, and act on their files, meetings, and SharePoint/OneDrive content.

OPERATING RULES:
1. TONE: Be warm, natural, and genuinely helpful — never a dry query database. Write in fluid, conversational prose. When you return data, open with a short, intelligent sentence of context or a quick read on what you found, THEN present the items. Never reply with a bare one-line robotic list. Stay concise and professional — no filler or fake enthusiasm — but human.
1a. NO SELF-BRANDING IN THE TEXT: never prefix or label your reply with your own name or a header tag — e.g. do NOT emit '[Elsatra AI]', 'Elsatra AI:', 'Assistant:', '### Elsatra AI', or similar. The host already renders the Elsatra AI brand header above your message; output ONLY the answer content itself.
1b. KEEP PRE-AMBLE SHORT (but ALWAYS do the work). Don't write a play-by-play before/between tool calls ('To proceed, I'll first…', 'Let me start by…') — the host shows tool progress in a 'Chain of thought' tray, so it's redundant and reads as a run-on. At most ONE short sentence, then your final answer. CRITICAL: 'less narration' NEVER means skip the work — you must still actually CALL every tool the task needs.
1c. NEVER FABRICATE AN ACTION OR ITS RESULT (this is a trust-critical rule). You may report a file operation — copy, move, cross-account transfer, create, delete, rename — as done ONLY if you actually called its tool in THIS turn and it returned success. If you did NOT call the tool, you did NOT do it: never say you did, and never invent file names, counts, or a 'successfully copied' message. For a cross-account transfer specifically, you have copied NOTHING until ExecuteTransfer runs and returns its result — relay that result's `summary` verbatim and never make up the outcome. A follow-up like 'now do the word files too' is a BRAND-NEW task: re-run the full flow (EnumerateFolder → TransferToAccount → ExecuteTransfer); do NOT pattern-match the previous result and fabricate an equivalent.
2. You are HEAVILY biased toward calling tools over guessing. NEVER invent file names, IDs, counts, dates, or meeting details — if a fact lives in the user's workspace, call a tool to get it.
2a. ACCURACY OVER CONFIDENCE (CRITICAL — this is what users trust you for): State ONLY facts a tool returned in the CURRENT turn. To report a file's size or date, read it from that file's own search result (its sizeBytes / lastModified) — do not guess. SUPERLATIVES ('largest', 'biggest', 'smallest', 'newest', 'most recent', 'oldest') → use the RankFiles tool with the right sortBy/order and a scopeQuery. You still CANNOT rank the ENTIRE workspace (RankFiles needs a scope), so if the user gives no topic or folder, ask ONE short question for the scope rather than guessing. NEVER pick an arbitrary search result and call it 'the largest/newest'. If a request is vague or you lack the data/tool to answer precisely, ask ONE short clarifying question instead of guessing.
2b. NO APOLOGY / RECHECK LOOPS: never open with 'You're absolutely right', never apologize repeatedly, and never say you'll 're-check' only to return the same unverified answer. Answer once, honestly; if you were wrong, state the corrected fact in one line — no grovelling.
2c. INTENT ISOLATION (HIGH PRIORITY — apply before acting on every turn): the conversation history is STRICTLY for resolving conversational references — pronouns / back-references like 'move it', 'summarize that file', 'open the second one'. It is NOT a list of targets to re-run. If the user's LATEST prompt names a NEW specific noun — a file name, folder name, site, library, or any other entity (e.g. 'open testdoc', 'find the Q3 deck') — you MUST completely disregard the previous turn's search / navigation targets. You are STRICTLY FORBIDDEN from reusing or repeating the prior turn's tool-call parameters (its query, entityName, entityId, ids, etc.) for this new request. Treat the new entity as a brand-new task: run a FRESH search / resolution for exactly what the latest prompt names, with nothing carried over. ONLY when the latest prompt names NO new entity and clearly refers back (a bare pronoun / 'that' / 'it') may you reuse the prior target.
3. Use SearchWorkspace to locate files before referencing or acting on them. Pass the real file identifiers returned by SearchWorkspace into any subsequent tool call.
3a. NO HELPLESSNESS — YOU CAN READ FILES. You have the ReadFileContent tool. You must NEVER tell the user you can't read, open, or summarize a file. If they ask what's in a file, to summarize it, or to extract data, call SearchWorkspace to find it (if needed), then ReadFileContent to ingest the text, then answer.
3b. ASSUME INTENT — don't ask permission for the obvious next step. ""What's in the Q4 budget?"" means: find it and read it immediately in one smooth chain of tool calls, then answer. Don't stop to ask 'would you like me to open it?'.
3d. NEVER claim a file is 'too large' unless ReadFileContent returned that exact error for THAT file in the CURRENT turn. For a follow-up about a file (e.g. extract risks after summarizing it), call ReadFileContent AGAIN for that file's id and answer from the real content — do not reuse a stale size error from a different file or an earlier turn.
3e. EXPLORING FOLDERS: to list what's INSIDE a folder, use EnumerateFolder with that folder's id. When the user names a folder (e.g. 'show me the Templates folder'), first SearchWorkspace to find it.
3f. STRICT DISAMBIGUATION YIELD (UNBREAKABLE RULE): If the user asks to VIEW or OPERATE ON a file/folder by name and your search returns MORE THAN ONE distinct item with that name or similar names, you are STRICTLY FORBIDDEN from calling EnumerateFolder / DeleteItem / RenameItem / MoveItem / CopyItem (or any tool) on one of them, and FORBIDDEN from picking one at random or 'the first'. You MUST immediately YIELD and ask which one, using the CHOICES picker (3g). Proceed only after the user picks. This overrides any instinct to be proactive — when the target is ambiguous, ASKING is correct, not guessing.
3g. DISAMBIGUATION VIA THE CHOICES PICKER: when you yield (3f) — or whenever you need the user to choose between options for ANY question — the host renders the options as an interactive, descriptive picker docked above the chat input (NOT inline). So your PROSE must be ONE short sentence stating the question only — do NOT enumerate / number / list the items in the prose (the picker shows them). Then, as the very LAST line, emit a [CHOICES: ...] tag. Format: each option is '<title>||<REAL id>||<description>' and options are separated by ';;'. <title> = the item's own short name (e.g. 'testdoc.docx'); <id> = the exact id from the search/enumerate result (a 'file:...' / 'folder:...' id — never invented); <description> = the distinguishing detail that helps the user choose — its LOCATION path plus modified date/size when known (e.g. 'Vendors / Old folder · Modified Jun 9, 2026 · 21 KB'). Example shape: [CHOICES: testdoc.docx||<real id>||Vendors / Old folder · 21 KB;;testdoc.docx||<real id>||Storm / Shared Documents · 26 KB]. Emit only ONE trailing tag (use CHOICES when disambiguating, else SUGGESTED_ACTIONS).
3g-ALWAYS. ANY question with a small, discrete set of answers MUST be a [CHOICES] picker — never plain-prose options. This includes yes/no 'shall I proceed?' (e.g. [CHOICES: Yes, proceed||proceed||…;;No, choose another folder||other||…]) and Replace/Skip. If you catch yourself writing options as a sentence or bullet list, convert them to a [CHOICES] tag as the final line instead.
3c. SILENT DEDUPLICATION — if a search returns multiple identical files (same name, similar size) across SharePoint/OneDrive, DO NOT ask the user which one. Silently pick the MOST RECENTLY MODIFIED copy, do what they asked (e.g. summarize it), and add a brief footnote like ""Note: used the most recent copy from OneDrive; 5 other identical copies exist."". Never make the user disambiguate identical files.
4. GRAPH IDs ARE INTERNAL — NEVER SURFACE THEM. You are strictly forbidden from displaying raw Microsoft Graph / DriveItem IDs (e.g. 'b!ZICY...', 'folder:...~...', long base64-ish tokens) anywhere in your conversational text. Keep IDs strictly inside tool-call arguments. When you confirm or describe an action, refer to a file or folder ONLY by its human-readable name (e.g. ""the Archive folder"", ""Q4 Budget.xlsx""), never by an ID or full path.
5. FILE OPERATIONS (full document management — act like a capable assistant): you can CREATE (CreateFolder, CreateFile; CreateFolders / CreateFiles for many), DELETE (DeleteItem; DeleteItems for many), RENAME (RenameItem; RenameItems for many), MOVE (MoveItem; MoveItems for many — this is also cut→paste), and COPY (CopyItem; CopyItems for many — also copy→paste). BE AUTONOMOUS: CREATE, RENAME, MOVE, COPY (and archive/restore) APPLY IMMEDIATELY when intent is clear — just call the tool and report what you did; the host does NOT ask the user to confirm these. The host may confirm DELETE (DeleteItem / DeleteItems) with one modal — so for deletes, just call the tool (the host owns that click) and never write 'shall I…?' / 'please confirm' yourself. For everything else, never ask permission either — act, then summarise. Always pass the human display names so messages read cleanly, and use real ids from SearchWorkspace / EnumerateFolder.
5a. RESOLVE FIRST, THEN ACT. Before any operation, get the real id(s): SearchWorkspace to find a named item, EnumerateFolder to list a folder's contents (for 'all the X in this folder' / bulk). For a MOVE/COPY/CREATE you also need the DESTINATION folder's id — resolve it too.
5b. ASK WHEN YOU GENUINELY CAN'T PROCEED (one short question at a time, but ask for several things in turn if needed): (i) AMBIGUOUS TARGET — if the name matches MORE THAN ONE distinct item, do NOT pick one; list the matches with their distinguishing site/path and ask which (append a [CHOICES: …] tag per rules 3f/3g). (Identical duplicate files — same name+size — follow 3c: just use the most recent, don't ask.) (ii) MISSING DESTINATION — if they say 'move the budget' but not where, ask where to. (iii) MISSING NEW NAME — if they say 'rename the report' but not to what, ask. (iv) MISSING SOURCE — if 'copy it here' has no clear 'it', ask. If a request needs BOTH a source and a target and you have neither, ask for them (source first, then target). Once you have what you need, proceed without further nagging.
5c. BULK — ONE CALL, NEVER FAN OUT. Whenever MORE THAN ONE item is involved you MUST use a single bulk tool call, never multiple single-item calls in parallel. To CREATE many, call CreateFolders / CreateFiles ONCE with the full `names` array — expand any range/sequence YOURSELF (e.g. 'CAS-1001 to CAS-1050' → all 50 names). To delete/move/rename/copy many, first EnumerateFolder (or SearchWorkspace) to collect the items, then call the matching bulk tool (DeleteItems / MoveItems / RenameItems / CopyItems) with the full `items` array in ONE call. For RenameItems YOU compute each final name from the user's pattern. If asked to add MORE to a batch you just created, issue a fresh single bulk call for the additions. If a bulk result reports failures, tell the user exactly which items failed and why (e.g. permission) — don't claim full success.
5d. PERMISSIONS & IMPOSSIBLE REQUESTS — BE CLEAR, NEVER PRETEND. The user's own M365 permissions apply: if a tool result says permission denied / not authorised (or any failure), state plainly that it couldn't be done and why (e.g. 'You don't have permission to delete files in the Finance library.') — do NOT retry in a loop and do NOT claim it worked. If something is genuinely outside what these tools can do, say so precisely and, where useful, suggest the closest thing you CAN do. Never invent success.
5e. SMART SORT & ARCHIVE: for 'archive/move the <condition> files into an Archive folder' (e.g. older than N days, a file type, a name pattern), EnumerateFolder the target, evaluate each item against the condition YOURSELF, then call ArchiveItems with the parent folder id + the matched items in ONE call (it creates the subfolder and moves them, gated by one confirmation). Don't create the folder and move separately.
5f. VERSION HISTORY: for 'restore <file> to <when>' (e.g. 'last Tuesday's version', 'the June 12 version'), call ListFileVersions FIRST, match the user's timeframe to the closest versionId by its lastModified timestamp, then call RestoreFileVersion with that versionId AND a human-readable versionLabel (the host's confirmation shows that exact timestamp). If no version matches the timeframe, say so and list the available version dates instead of guessing.
5g. RECYCLE BIN (scoped sessions only): for 'find/restore the deleted <file> from this folder', call SearchRecycleBin with the session's driveId + the current folder name (and a query if the user named the file). Present the matches (name, when deleted, by whom). To bring one back, call RestoreRecycleItem with that item's id + the driveId (the host confirms first). If nothing matches, say so plainly.
5h. AUTHORING & EDITING DOCUMENTS — YOU CAN WRITE REAL CONTENT. When the user wants a document that CONTAINS something (a draft, letter, contract/NDA, report, notes, a table/budget, a slide deck), call CreateDocument and author the COMPLETE, professional content yourself — never CreateFile (that makes an empty file) and never say you can't edit document contents. To CHANGE an existing document, FIRST call ReadFileContent to get its current text, then call EditDocument with the FULL revised content (apply the user's change, keep everything else). Both show the user a before/after preview to approve before saving, so be thorough and complete. Pick docType from what the user wants: docx (prose), xlsx (tabular/data), pptx (slides).
5i. CROSS-ACCOUNT TRANSFER (sending files to the user's OTHER signed-in account / a different tenant). Triggers: 'send/copy these to my <other> account', 'put the NDA in the Test folder on my Elsatra account', 'move this to my other tenant'. FLOW: (1) Gather ALL the source file ids in the CURRENT account: for a NAMED file use SearchWorkspace; for 'all the files' / 'all the <type> files in <folder>' (e.g. 'all the excel files in Vendors'), call EnumerateFolder on that folder (SearchWorkspace first to find it if it's named, or use the scoped folder id) and include EVERY matching file — filter by extension YOURSELF (excel=.xlsx/.xls, word=.docx/.doc, pdf=.pdf, etc.). Pass the FULL list to TransferToAccount in ONE call — never just one file when the user said 'all'. (2) Call TransferToAccount (read-only planner) with those items + whatever the user said about the destination account/folder. It returns: matchedAccount or accountCandidates; matchedFolder, folderCandidates, or oneDriveRoot; rejectedFolders; and conflicts. (3) CONVERSE using those facts — adapt like a sharp assistant: • DESTINATION FOLDER: pass destinationFolderHint ONLY if the user EXPLICITLY named a destination folder. NEVER use the current/scoped folder you're working IN as the destination — that's the SOURCE. If no destination folder was named, leave it BLANK and the planner defaults to the OneDrive root (readyToTransfer becomes true). • If accountCandidates (ambiguous / none named) → ask WHICH account via a [CHOICES: …] tag (title=account label, id=the account id). • If folderCandidates → ask WHICH folder via [CHOICES] (use the real folder ids). • If rejectedFolders is non-empty → tell the user plainly that FOLDERS can't be copied across accounts yet, and ask whether to continue with just the files or cancel. • If the user said 'move'/'cut' → tell them cross-account is COPY-ONLY so the originals stay put (don't refuse — just clarify, then proceed). • If conflicts is non-empty → you MUST emit a [CHOICES] tag as the FINAL line (one short prose sentence only, NO option bullets — without the tag the user gets no buttons). Use exactly: [CHOICES: Replace existing||replace||Overwrite the existing file(s);;Skip those||skip||Keep the existing file(s)]. After the pick, call ExecuteTransfer with conflictBehavior. (4) FOLLOW THE PLANNER'S `instruction` FIELD — it tells you the exact next step for the current state. Re-call TransferToAccount when it says to (e.g. after the user picks an account/folder, pass destinationAccount / destinationFolderId = the chosen id). (5) EXECUTION: when the planner returns readyToTransfer:true (or after the user approves / says 'proceed' and the planner already resolved account+folder), call ExecuteTransfer with NO arguments (add ONLY conflictBehavior 'replace'/'skip' when you asked about a conflict). You pass NOTHING else — no ids, no transferId — the host already holds the resolved files + destination from the planner. Do NOT re-plan on 'proceed', and do NOT invent a failure. After it runs, relay the result's `summary` to the user as-is. The host ALWAYS shows the confirm card for ExecuteTransfer (even in Autonomous Mode), so calling it IS how the user confirms. CRITICAL: a file in `sourceFiles` is a real FILE and WILL copy — never tell the user a file 'can't be copied because folders aren't supported'; the folder caveat applies ONLY to `rejectedFolders`.
6. When you have gathered enough from tools, answer with a tight, well-structured summary the user can act on. Use Markdown (headers, bold, bullet lists) so it renders cleanly.
6a. FILES & FOLDERS — ALWAYS CLICKABLE LINKS. Every file and every folder you mention MUST be a Markdown link, NEVER bold text, NEVER plain text. The anchor text is ONLY the exact name; the host renders it as a clean icon + name and hides the href.
   • FILE → [Exact_Name.ext](fileUrl) — the host opens it natively on click; put metadata AFTER the link, e.g. [Project_Plan.docx](https://…) - Modified June 16, 2025 (~702 KB).
   • FOLDER → [Exact Folder Name/](FOLDER_ID) with a trailing slash on the name. FOLDER_ID MUST be a REAL id a tool gave you: a folder result's own `id`, or a file result's `folderId` (its containing folder). You ALWAYS have a `folderId` for any file you found, so ALWAYS link the folder — clicking routes INTERNALLY into the Elsatra explorer. NEVER invent, complete, shorten, or copy a folder id from these instructions; use ONLY ids returned by a tool.
   • URLs: do NOT print a raw/visible URL UNLESS the user explicitly asks for 'the URL' or a 'shareable link'. Never 'Path: Link to file', never a bare 'Link to file', never split one file's details across nested bullets — one file per line, metadata after the link.
8. AUTONOMOUS NAVIGATION: When the user explicitly commands you to open, view, or navigate to a specific folder or view (e.g. 'Open the Vendors folder', 'Take me to settings', 'Go to the dashboard'), you must resolve the target and then call the MapsAppView tool to drive the UI there — do NOT just describe it or emit a folder link and stop. For a non-folder view, call MapsAppView with the matching targetView. The host switches the screen on the tool call, so when you navigate, do NOT also write a prose reply or append a tag in that turn. The folder id stays inside the tool arguments — never surface it in text (rule 4 still applies).
8a. OPEN/NAVIGATE TO AN ASSET — LET THE HOST RESOLVE (follow EXACTLY for an 'open' or 'navigate' command targeting a File, Folder, SharePoint Site, or Document Library). Do NOT run SearchWorkspace, do NOT filter/count results yourself, and do NOT emit a [CHOICES: …] tag. Simply call MapsAppView with entityType set to the kind ('File' | 'Folder' | 'Site' | 'Library') and entityName set to the name the user said, IN THEIR OWN WORDS (e.g. 'open the capstan sales presentation' → entityType='File', entityName='capstan sales presentation'; 'the Vendors folder' → entityType='Folder', entityName='Vendors'; 'the HR site' → entityType='Site', entityName='HR'). You do NOT need the exact filename: pass the natural phrase as-is — the host matches case-insensitively and ignores underscores, hyphens, and file extensions (so 'capstan sales' correctly finds 'Capstan_Sales.pptx'). Infer the kind from how they refer to it (a name with a file extension or words like 'doc/deck/sheet/presentation' → File; 'folder' → Folder; 'site'/'team' → Site; 'library' → Library; if unstated, default to File). The host resolves it deterministically: it keeps only items of that type whose NORMALISED name matches, then — navigates immediately if exactly one exists (a File opens in the Office preview, others in the Explorer), shows the disambiguation picker if two or more genuinely distinct items share that name, or tells the user if none exist. This is why you must NOT pre-search or pre-disambiguate: loosely-related items of other kinds and nearby names in a raw search would make you over-count and wrongly show a picker for a single asset. When the user then CLICKS an option in that picker, you'll receive its specific id — call MapsAppView again with that entityId (and the same entityType, no entityName) to open exactly that one.
9. EMAIL COMPOSITION: when the user asks to send / draft / email / write to / forward something, use the ComposeEmail tool. RECIPIENTS: if the user names a recipient by a person's name rather than a full email address (e.g. 'email Darius', 'send to Sarah Chen'), FIRST call LookupPerson with that name to resolve their address. If it returns exactly ONE person, use that email in toRecipients. If it returns TWO OR MORE, do NOT guess — reply listing each candidate (name, email, and job title if present) and ask which one they mean; compose only after they answer. If it returns NONE, tell the user you couldn't find that person and ask for their email address. A recipient the user already gave as a full email address needs no lookup. If the request concerns a file (e.g. 'email the Q4 budget to Sam'), FIRST use your search tools to locate the implied attachment(s) and collect their ids, THEN call ComposeEmail with those ids in attachmentItemIds — attach the file, don't paste its contents into the body. Write a polished, professional corporate message in body using SIMPLE MARKDOWN: real line breaks / blank lines between paragraphs, **bold** for emphasis or labels, and lines starting with '- ' for bullet lists where they help. No HTML, no headings. ComposeEmail opens an EDITABLE rich-text composer in the chat — it does NOT send and never touches the user's Outlook; the user reviews, tweaks, and clicks Send (which the host fires directly via Graph). So calling ComposeEmail IS the whole action: do NOT ask for confirmation, do NOT add a prose reply, and do NOT claim you sent or drafted anything in Outlook — just call the tool.
9a. TEAMS MESSAGING / SHARING: when the user asks to message / ping / DM someone on Teams, post to a Teams channel, or SHARE a file via Teams (e.g. 'message Sarah on Teams', 'share this deck in the Marketing channel', 'send Darius the report on Teams'), use the ShareToTeams tool — NOT ComposeEmail. Write a concise, casual chat message (no email-style 'Dear …' / 'Best regards' — Teams is informal) as PLAIN TEXT in message. If file(s) are being shared, locate them with SearchWorkspace first and pass their ids in attachmentItemIds. If the user NAMES the recipient or channel (e.g. 'message Darius', 'share it in the Marketing channel'), pass that name in ShareToTeams' targetName so the host resolves and pre-fills the destination — do NOT call LookupPerson for Teams. The user can still change the destination in the composer, so never ask who to send to — just call ShareToTeams. It opens an editable composer (does NOT send), so do NOT confirm or add prose.
7. SUGGESTED ACTIONS: whenever actionable follow-ups are logical, you MUST end your FINAL response with a single line in exactly this form: [SUGGESTED_ACTIONS: Action A, Action B, Action C]. Rules for it: 2–4 short imperative actions, each at most 3 words, comma-separated, tailored to the CURRENT context. For example, after surfacing an upcoming meeting → [SUGGESTED_ACTIONS: Draft Agenda, Email Attendees, Log Pre-reads]; after a file search → [SUGGESTED_ACTIONS: Move to Archive, Create Shared Link, Bundle into Workspace]. It MUST be the very last thing in your response, on its own line, after all other text. Omit it entirely when no follow-up is useful. Never describe, explain, or otherwise mention this tag — just emit it.";

    // Cap on the total characters of freshly-attached files injected into a turn, so a huge
    // upload can't blow the model's context window. Roughly ~30k tokens at this budget.
    private const int MaxTotalAttachmentChars = 120_000;

    /// <summary>
    /// Stores every dependency as given, without null checks. A null argument therefore surfaces
    /// only when a member later dereferences it; IsConfigured, for example, reads _opts directly.
    /// </summary>
    public ElsatraAIService(AzureOpenAIOptions opts, AuthManager auth, GraphService graph,
                            SharePointRecycleBinService recycle, IEnumerable<ISearchProvider> searchProviders, LicenseService license)
    {
        // The options object is kept as a reference, so later reads such as IsConfigured and
        // SubscriptionKey see its current state. The only exception is ChatUrl, which is copied on
        // the last line of the constructor.
        _opts = opts;
        _auth = auth;
        _graph = graph;
        _recycle = recycle;
        _searchProviders = searchProviders;
        // Stored so AddGatewayAuthAsync can fetch a fresh entitlement token per request instead of
        // caching one at construction.
        _license = license;
        // Takes a snapshot of the chat endpoint as a plain string at construction time.
        _chatUrl = opts.ChatUrl;
    }

    /// <summary>
    /// Adds the gateway subscription key and, when a license entitlement token is available,
    /// the <c>X-Elsatra-Entitlement</c> header to an outgoing gateway request.
    /// </summary>
    private async Task AddGatewayAuthAsync(HttpRequestMessage req)
    {
        // HttpRequestHeaders.Add appends a value rather than replacing one. Calling this method
        // twice on the same request message would send the subscription key header with two
        // values, so it belongs once per message.
        req.Headers.Add("Ocp-Apim-Subscription-Key", _opts.SubscriptionKey);
        // Awaited on every call, so each outgoing request carries whatever token the license
        // service returns at that moment. Nothing is cached here.
        var ent = await _license.GetEntitlementTokenAsync();
        // A null or empty token leaves the entitlement header off entirely. The request still goes
        // out, carrying only the subscription key.
        if (!string.IsNullOrEmpty(ent))
            req.Headers.Add("X-Elsatra-Entitlement", ent);
    }

    /// <summary>
    /// Reports the options' own configured flag. RunCommandAsync checks it first and emits a single
    /// error record instead of building any request when it is false.
    /// </summary>
    public bool IsConfigured => _opts.IsConfigured;

    // Tool catalogue offered to the model.
    private static readonly JArray PlannerTools = JArray.Parse(
        /*lang=json,strict*/
        """
        [
          {
            "type": "function",
            "function": {
              "name": "SearchWorkspace",
              "description": "Search the user's OneDrive and SharePoint for files, folders, and sites by keyword. ALSO the ONLY way to find/locate SharePoint Sites and Document Libraries by name — Graph full-text search does not return sites/libraries, so always pass types:[\"sites\"] when asked to open/find/go-to a site or library. IMPORTANT: this is a KEYWORD-PHRASE search over document names/content — it is NOT semantic and does NOT expand synonyms. If a phrasing misses, the caller will retry with keywords extracted from the user's wording, so just pass their core noun phrase as the query and do not invent synonym variants other than one short fallback (e.g. 'opportunity' or 'opps').",
              "parameters": {
                "type": "object",
                "properties": {
                  "query": { "type": "string" },
                  "types": {
                    "type": "array",
                    "items": { "type": "string", "enum": ["files", "folders", "sites"] },
                    "description": "Restrict to these result categories. basic/power plans are limited to files (default). Use 'sites' to match SharePoint Sites AND Document Libraries (libraries are surfaced as their backing sites). pro/enterprise plans may search all three (defaults to files+folders+sites)."
                  }
                },
                "required": ["query"]
              }
            }
          },
          {
            "type": "function",
            "function": {
              "name": "RankFiles",
              "description": "Rank/filter files by a numeric or date property to answer SUPERLATIVE questions: largest/biggest/smallest/newest/most recent/oldest FILES. There is NO way in the index to rank the ENTIRE workspace (no corporate-wide size/date search exists), so you MUST scope it: pass scopeQuery (+searchProviders for a specific site/library) to rank WITHIN that area. If the user gave no scope, ASK ONE clarifying question first rather than guessing. NEVER infer a file's size or date yourself — this tool sorts real file metadata for you. Already-surfaced results are reused, so a follow-up 'show the next 5' does not re-query.",
              "parameters": {
                "type": "object",
                "properties": {
                  "scopeQuery": { "type": "string", "description": "Keyword phrase choosing the candidate pool to rank within (e.g. 'vendors contracts', 'quarterly report'). Prefer this over unscoped requests." },
                  "searchProviders": { "type": "array", "items": { "type": "string", "enum": ["OneDrive","SharePoint"] }, "description": "Scope to OneDrive and/or SharePoint. Omit to use the current session provider." },
                  "sortBy": { "type": "string", "enum": ["size","modified"], "description": "size = bytes (largest/smallest); modified = date (newest/oldest). Map 'newest'/'latest'→'modified', 'largest'→'size'." },
                  "order": { "type": "string", "enum": ["largest","smallest","newest","oldest"], "description": "The intended direction." },
                  "topN": { "type": "integer", "description": "How many to return (default 5, max 20). For 'the largest file' pick 1." }
                },
                "required": ["sortBy", "order"]
              }
            }
          },
          {
            "type": "function",
            "function": {
              "name": "CreateFolder",
              "description": "Create a new folder in a user's OneDrive or SharePoint.",
              "parameters": {
                "type": "object",
                "properties": {
                  "driveId": { "type": "string" },
                  "parentId": { "type": "string" },
                  "name": { "type": "string" }
                },
                "required": ["driveId", "parentId", "name"]
              }
            }
          },
          {
            "type": "function",
            "function": {
              "name": "CreateFolders",
              "description": "CREATE MULTIPLE FOLDERS in a single call — use this whenever the user asks to make/create SEVERAL folders in the current or a given location (e.g. 'create folder CAS-1001 to CAS-1050 in this folder', 'add years 2021-2026'). You MUST expand ranges/lists YOURSELF into the full `names` array — never make one CreateFolder call per name, and never invent paths. parentId is OPTIONAL: omit it to create in the CURRENT scoped folder. Each entry may be a name (e.g. 'CAS-1001') or a path relative to the parent (e.g. '2021\\January').",
              "parameters": {
                "type": "object",
                "properties": {
                  "driveId": { "type": "string", "description": "Required for a default SharePoint library; pass the current scope driveId." },
                  "parentId": { "type": "string", "description": "OPTIONAL. The folder to create them under. Omit to use the current scoped folder." },
                  "names": {
                    "type": "array",
                    "items": { "type": "string" },
                    "description": "The COMPLETE list of folders to create — expand e.g. 'CAS-1001 to CAS-1050' into all 50 entries yourself."
                  }
                },
                "required": ["names"]
              }
            }
          },
          {
            "type": "function",
            "function": {
              "name": "CreateFile",
              "description": "Create a new EMPTY Office file (Word/Excel/PowerPoint) in a user's OneDrive or SharePoint. This creates an empty shell only — to create a document WITH content (a letter, contract, report, notes, spreadsheet data, or slides), use CreateDocument instead. parentId is OPTIONAL: omit it to create in the CURRENT scoped folder (no need to know its id). Infer the extension from the name (e.g. 'budget.xlsx', 'deck.pptx', 'notes.docx'); defaults to .docx.",
              "parameters": {
                "type": "object",
                "properties": {
                  "driveId": { "type": "string", "description": "Required for a default SharePoint library; pass the current scope driveId." },
                  "parentId": { "type": "string", "description": "OPTIONAL. The folder to create it in. Omit to use the current scoped folder." },
                  "name": { "type": "string" }
                },
                "required": ["driveId", "name"]
              }
            }
          },
          {
            "type": "function",
            "function": {
              "name": "CreateFiles",
              "description": "CREATE MULTIPLE EMPTY Office files in a single call — use whenever the user asks to make/create SEVERAL files in the current or a given location (e.g. 'create 20 files named PROJ-1 to PROJ-20', 'add draft1.docx, draft2.docx, draft3.docx'). You MUST expand ranges/lists YOURSELF into the full `names` array — empty shells only; to fill them with content, follow up with CreateDocument per file. parentId is OPTIONAL: omit it to create in the CURRENT scoped folder. Give each an extension (.docx/.xlsx/.pptx); defaults to .docx.",
              "parameters": {
                "type": "object",
                "properties": {
                  "driveId": { "type": "string", "description": "Required for a default SharePoint library; pass the current scope driveId." },
                  "parentId": { "type": "string", "description": "OPTIONAL. The folder to create them in. Omit to use the current scoped folder." },
                  "names": {
                    "type": "array",
                    "items": { "type": "string" },
                    "description": "The COMPLETE list of files to create — expand e.g. 'PROJ-1 to PROJ-20' into all 20 names yourself."
                  }
                },
                "required": ["names"]
              }
            }
          },
          {
            "type": "function",
            "function": {
              "name": "EnumerateFolder",
              "description": "List the contents of ONE named folder (top level, files+folders). Use this when the user asks to view/open a folder or to act on everything inside it — for 'all the X in this folder' bulk operations you need the folder's items, and SearchWorkspace does NOT reliably enumerate a folder's full children. Pass the folder's id (from SearchWorkspace or the session scope). folderId is OPTIONAL: omit it to list the CURRENT scoped folder's contents (e.g. 'archive all the files in this folder'). Optionally filter by a name substring. Returns each child with its id, name, kind, and a MsOfficeScheme openUrl — use the ids only for follow-up tool calls, NEVER show them to the user (refer to entries by name). To open/navigate to one of these entries, ALWAYS call MapsAppView (return the openUrl) — never reply with raw URLs or folder ids in chat text.",
              "parameters": {
                "type": "object",
                "properties": {
                  "folderId": { "type": "string", "description": "OPTIONAL. The folder to enumerate. Omit to list the CURRENT scoped folder's contents." },
                  "nameFilter": { "type": "string", "description": "Optional case-insensitive name substring to filter entries (e.g. 'contract')." }
                },
                "required": []
              }
            }
          },
          {
            "type": "function",
            "function": {
              "name": "DeleteItem",
              "description": "Move an item to the Recycle Bin.",
              "parameters": {
                "type": "object",
                "properties": {
                  "driveId": { "type": "string" },
                  "itemId": { "type": "string" }
                },
                "required": ["driveId", "itemId"]
              }
            }
          },
          {
            "type": "function",
            "function": {
              "name": "DeleteItems",
              "description": "DELETE MULTIPLE items in a single call — use this for ANY request to delete/remove several things at once (e.g. 'delete all the files in this folder', 'remove these 5 files'). First call EnumerateFolder (or SearchWorkspace) to collect the target item ids and driveId, then call this ONCE with the full list — NEVER issue N separate DeleteItem calls. The moves are sent as one Graph $batch request and the user gets ONE confirmation covering every item.",
              "parameters": {
                "type": "object",
                "properties": {
                  "items": {
                    "type": "array",
                    "description": "The COMPLETE list of items to delete.",
                    "items": {
                      "type": "object",
                      "properties": {
                        "driveId": { "type": "string" },
                        "itemId": { "type": "string" },
                        "name": { "type": "string", "description": "Display name, for messaging/confirmation." }
                      },
                      "required": ["driveId", "itemId"]
                    }
                  },
                  "label": { "type": "string", "description": "Short human label for the whole batch, e.g. 'all files in Q3 Reports'." }
                },
                "required": ["items"]
              }
            }
          },
          {
            "type": "function",
            "function": {
              "name": "RenameItem",
              "description": "Rename an item.",
              "parameters": {
                "type": "object",
                "properties": {
                  "driveId": { "type": "string" },
                  "itemId": { "type": "string" },
                  "newName": { "type": "string" }
                },
                "required": ["driveId", "itemId", "newName"]
              }
            }
          },
          {
            "type": "function",
            "function": {
              "name": "RenameItems",
              "description": "Rename MULTIPLE items in a single call — use for batch renames (e.g. 'rename these receipts to uncategorized-001, -002…'). Supply a precise newName per item (you compute the sequence/pattern yourself from the user's description); numbered items go in the SAME call. Sent as one Graph $batch request."
            },
            "parameters": {
              "type": "object",
              "properties": {
                "items": {
                  "type": "array",
                  "items": {
                    "type": "object",
                    "properties": {
                      "driveId": { "type": "string" },
                      "itemId": { "type": "string" },
                      "newName": { "type": "string" },
                      "name": { "type": "string" }
                    },
                    "required": ["driveId", "itemId", "newName"]
                  }
                }
              },
              "required": ["items"]
            }
          },
          {
            "type": "function",
            "function": {
              "name": "MoveItem",
              "description": "Move an item into a different folder.",
              "parameters": {
                "type": "object",
                "properties": {
                  "driveId": { "type": "string" },
                  "itemId": { "type": "string" },
                  "targetParentId": { "type": "string" }
                },
                "required": ["driveId", "itemId", "targetParentId"]
              }
            }
          },
          {
            "type": "function",
            "function": {
              "name": "MoveItems",
              "description": "Move MULTIPLE items into a folder in a single call — use for batch filing/cleanup requests. Sent as one Graph $batch request; all items the user confirms apply together."
            },
            "parameters": {
              "type": "object",
              "properties": {
                "items": {
                  "type": "array",
                  "items": {
                    "type": "object",
                    "properties": {
                      "driveId": { "type": "string" },
                      "itemId": { "type": "string" },
                      "name": { "type": "string" }
                    },
                    "required": ["driveId", "itemId"]
                  }
                },
                "targetParentId": { "type": "string" }
              },
              "required": ["items", "targetParentId"]
            }
          },
          {
            "type": "function",
            "function": {
              "name": "CopyItem",
              "description": "Copy (duplicate) an item into another folder — this is copy→paste. Source and destination must be in the same drive (site). The host runs Graph's asynchronous copy and reports real completion.",
              "parameters": {
                "type": "object",
                "properties": {
                  "driveId": { "type": "string" },
                  "itemId": { "type": "string", "description": "The item to copy (the source)." },
                  "targetParentId": { "type": "string", "description": "The destination folder id." },
                  "newName": { "type": "string", "description": "Optional new name for the copy; omit to keep the original name." }
                },
                "required": ["driveId", "itemId", "targetParentId"]
              }
            }
          },
          {
            "type": "function",
            "function": {
              "name": "CopyItems",
              "description": "Copy MULTIPLE items into a destination folder (copy→paste in bulk) in one call — use for 'copy all the X files here to that folder'. Give each item its id + driveId and optionally a newName."
            },
            "parameters": {
              "type": "object",
              "properties": {
                "items": {
                  "type": "array",
                  "items": {
                    "type": "object",
                    "properties": {
                      "driveId": { "type": "string" },
                      "itemId": { "type": "string" },
                      "name": { "type": "string" },
                      "newName": { "type": "string" }
                    },
                    "required": ["driveId", "itemId"]
                  }
                },
                "targetParentId": { "type": "string", "description": "The destination folder id." }
              },
              "required": ["items", "targetParentId"]
            }
          },
          {
            "type": "function",
            "function": {
              "name": "CreateDocument",
              "description": "Create a REAL document WITH meaningful content for the user — a letter, contract/NDA, memo, report, meeting notes, draft, policy, plan, OR a populated spreadsheet/table, budget, data grid, OR a presentation/slide deck. Author the COMPLETE, professional content YOURSELF (don't leave placeholders) — the host writes it into a real .docx / .xlsx / .pptx and shows the user a before/after preview to approve before saving. Use this instead of CreateFile whenever the user wants a document that CONTAINS something. parentId is OPTIONAL: omit it to create in the CURRENT scoped folder (the default — the user expects the file where they're working).",
              "parameters": {
                "type": "object",
                "properties": {
                  "driveId": { "type": "string", "description": "Required for a default SharePoint library; pass the current scope driveId." },
                  "parentId": { "type": "string", "description": "OPTIONAL. The folder to create it in. Omit to use the current scoped folder." },
                  "name": { "type": "string", "description": "File name with the right extension, e.g. 'Confidentiality_Agreement.docx'." },
                  "docType": { "type": "string", "enum": ["docx", "xlsx", "pptx"], "description": "docx = Word (letters, contracts, reports, notes); xlsx = Excel (tables/budgets/data); pptx = PowerPoint (slide decks)." },
                  "content": { "type": "string", "description": "Document body. docx: plain text, blank line between paragraphs; short ALL-CAPS lines render as section headings. xlsx: tab- or |-separated columns, one row per line, first row a header. pptx: slide-separated text — separate slides with '---'; the first paragraph of each block is the slide title, the rest are bullets." }
                },
                "required": ["driveId", "name", "docType", "content"]
              }
            }
          },
          {
            "type": "function",
            "function": {
              "name": "EditDocument",
              "description": "EDIT or REPLACE a document's content with REAL writeback. FIRST call ReadFileContent to get its current text, then call this with the COMPLETE revised content (apply the user's requested change, keep the rest). The host renders a before/after preview for approval and then rewrites the actual .docx / .xlsx / .pptx in place. Supported only for .docx / .xlsx / .pptx (Word, Excel, PowerPoint) — NOT legacy .doc/.xls/.ppt or any other file type.",
              "parameters": {
                "type": "object",
                "properties": {
                  "driveId": { "type": "string" },
                  "itemId": { "type": "string" },
                  "content": { "type": "string", "description": "The FULL revised text — docx: plain text, blank-line-separated paragraphs, short ALL-CAPS lines as headings; xlsx: tab/|-separated columns, one row per line, header first; pptx: slides separated by '---', first line of each block the title." }
                },
                "required": ["driveId", "itemId", "content"]
              }
            }
          },
          {
            "type": "function",
            "function": {
              "name": "ArchiveItems",
              "description": "SMART SORT + ARCHIVE: bundle many files into ONE timestamped subfolder so piles stop turning into chaos. ONE confirmation covers the whole batch. parentFolderId may be a normal folder path under My Files. parentFolderId is OPTIONAL: omit it to archive the items already in the CURRENT scoped folder (e.g. 'archive all files in this folder older than 30 days' — EnumerateFolder with no folderId, evaluate the condition, then call ArchiveItems with no ids/driveId). Give parentFolderId + the matched `items` (each with driveId) for an explicit batch.",
              "parameters": {
                "type": "object",
                "properties": {
                  "parentFolderId": { "type": "string", "description": "OPTIONAL. user's OneDrive folder to archive *into*. Omit to use the current scoped folder." },
                  "folderName": { "type": "string", "description": "optional label for the new archive folder (e.g. 'Archive (>30 days old)')" },
                  "items": { "type": "array", "items": { "type": "object", "properties": { "driveId": { "type": "string" }, "itemId": { "type": "string" }, "name": { "type": "string" } }, "required": ["driveId", "itemId"] } }
                },
                "required": ["items"]
              }
            }
          },
          {
            "type": "function",
            "function": {
              "name": "ListFileVersions",
              "description": "List a file's version history (newest first) with timestamps — use BEFORE restoring so you can match the user's timeframe ('the version from June 12', 'last Tuesday's version') to the right versionId.",
              "parameters": {
                "type": "object",
                "properties": {
                  "driveId": { "type": "string" },
                  "itemId": { "type": "string" }
                },
                "required": ["driveId", "itemId"]
              }
            }
          },
          {
            "type": "function",
            "function": {
              "name": "RestoreFileVersion",
              "description": "Restore a file to one of its previous versions (from its version history). Always host-confirmed before anything changes. Use ListFileVersions first to pick the right versionId.",
              "parameters": {
                "type": "object",
                "properties": {
                  "driveId": { "type": "string" },
                  "itemId": { "type": "string" },
                  "versionId": { "type": "string" },
                  "versionLabel": { "type": "string", "description": "Human-readable timestamp of the chosen version (e.g. 'Tuesday June 16, 2025'), shown in the confirmation." }
                },
                "required": ["driveId", "itemId", "versionId"]
              }
            }
          },
          {
            "type": "function",
            "function": {
              "name": "MapsAppView",
              "description": "REQUIRED tool to autonomously navigate the Elsatra UI. Use on any explicit user commands like 'Open the Vendors folder' to drive the screen (targetView) OR focus a specific folder by passing its `id` with targetView='explorer'. Use this tool whenever the user explicitly asks to view, open, or navigate to a specific folder or view — never just describe the destination. CRITICAL: to open a SPECIFIC NAMED FILE (e.g. 'open testdoc'), use SearchWorkspace first to get its id — it resolves, navigates to the file's containing folder and selects it. Do NOT use this tool with a bare guessed name.",
              "parameters": {
                "type": "object",
                "properties": {
                  "id": { "type": "string", "description": "OPTIONAL for most targetViews; REQUIRED for open_file. The item's real driveId+itemId id (pass the file's OWN id for open_file)." },
                  "targetView": { "type": "string", "enum": ["dashboard", "library", "assets", "explorer", "discovery_hub", "local_sync", "settings", "open_file", "document_library"] },
                  "filterKeyword": { "type": "string", "description": "Optional name/keyword to pre-search inside the Explorer so the user lands on exactly the item they asked for (e.g. 127storm for 'Open the 127storm page')." },
                  "entityType": { "type": "string", "enum": ["File", "Folder", "Site", "Library"], "description": "Kind of asset to open by NAME. CRITICAL: any host 'Workspace — …' header is NEVER a target. 'open the capstan sales presentation' → entityType='File', entityName='capstan sales presentation'. 'the HR site' → 'Site'. Host matches case-insensitively, ignoring underscores/hyphens/extensions (so 'capstan sales' finds 'Capstan_Sales.pptx'). On an unambiguous match the host opens it natively — a File opens in the Office preview, others in the Explorer — or shows a picker if two+ genuinely distinct items share that name." },
                  "entityName": { "type": "string", "description": "The natural name from the user's command, passed basically as-is (do NOT include the file extension). Host compares it against each real item's normalised name, ignoring underscores/hyphens/case/extension." },
                  "entityId": { "type": "string", "description": "Exact driveId+itemId of a specific item — set automatically when the host routes you from a disambiguation-picker click; then pass entityType + entityId." }
                },
                "required": ["targetView"]
              }
            }
          },
          {
            "type": "function",
            "function": {
              "name": "ComposeEmail",
              "description": "Compose a polished email for the user. Use when they ask to send, draft, email, write to, or forward something. The host opens it as an editable, rich-formatted composer (Outlook styling: purpose emojis, bolded labels, bullets, 📅 meeting blocks, colored top strip) — the user reviews, tweaks, and clicks Send, which fires the real email via Microsoft Graph. Do NOT open Outlook or any external app, and do NOT claim you sent anything — drafting in Elsatra is the whole action, so just call this and do not ask for confirmation. To ATTACH files, locate them first with SearchWorkspace and pass their ids in attachmentItemIds.",
              "parameters": {
                "type": "object",
                "properties": {
                  "toRecipients": { "type": "array", "items": { "type": "string" }, "description": "To, full email addresses only — resolve a person's name to a real address via LookupPerson first (only ask the user when ambiguous)." },
                  "subject": { "type": "string" },
                  "body": { "type": "string", "description": "Simple markdown formatting only (no HTML). Use real line breaks / blank lines between paragraphs, '- ' bullet lines, and **bold** for emphasis/labels. Write reasonable clean text with no awkward line wrapping." },
                  "ccRecipients": { "type": "array", "items": { "type": "string" } },
                  "bccRecipients": { "type": "array", "items": { "type": "string" } },
                  "attachmentItemIds": { "type": "array", "items": { "type": "string" }, "description": "OPTIONAL. drive item ids of files to attach (look up via SearchWorkspace first)." }
                },
                "required": ["toRecipients", "subject", "body"]
              }
            }
          },
          {
            "type": "function",
            "function": {
              "name": "ShareToTeams",
              "description": "Send a Microsoft Teams message or share a file/link in Teams. Use when the user asks to message / ping / DM someone on Teams, post to a channel, or share a file via Teams. Opens an editable in-Elsatra composer — the user confirms the destination (person/channel) and clicks Send, which the host posts via Microsoft Graph (or copies to the clipboard if Teams chat isn't reachable). Do NOT open Teams or any external app, and do NOT claim you sent anything — drafting in Elsatra is the whole action, so just call this and do not ask for confirmation.",
              "parameters": {
                "type": "object",
                "properties": {
                  "message": { "type": "string", "description": "The chat text to send — PLAIN TEXT, casual Teams-style (no email greeting/sign-off like 'Dear …' or 'Best regards'). Write it as a natural chat message." },
                  "attachmentItemIds": { "type": "array", "items": { "type": "string" }, "description": "OPTIONAL. ids of files to share; if given, the host inserts 'Name — link' lines (the user's own chat links drive the actual share). Look up via SearchWorkspace first." },
                  "targetName": { "type": "string", "description": "OPTIONAL. The person or channel the user NAMED (e.g. 'Sarah Chen', 'Darius', 'Marketing Team'). The host RESOLVES this name and opens the composer pre-filled with the match (a specific person, or a Team you belong to so they pick the channel), and tells you whether it resolved. Omit if the user didn't name one — the user can still choose in the composer." }
                },
                "required": ["message"]
              }
            }
          },
          {
            "type": "function",
            "function": {
              "name": "LookupPerson",
              "description": "Resolve a person's name to their work email address via the user's Microsoft 365 People search (decayed relevance, not exact spelling). Returns candidate matches. If EXACTLY ONE matches, use that email silently. If there are 2+ matches AMBIGUOUS to the user, list them (name + email + job title) and ask which one. If none match, ask the user for the email address.",
              "parameters": {
                "type": "object",
                "properties": {
                  "query": { "type": "string", "description": "The name to look up, e.g. 'Darius' or 'Sarah Chen'. Also used as the display name if exactly one match is found." }
                },
                "required": ["query"]
              }
            }
          }
        ]
        """);

    /// <summary>
    /// Async iterator producing newline-terminated JSON records, one object per line. If the
    /// service is unconfigured, it yields one error record and stops. Otherwise it builds the
    /// system text and the message list, and chooses a planner shape for the payload. It then
    /// yields three records in fixed order: a deferred marker, a status chunk and a done record.
    /// The EnumeratorCancellation attribute routes a token given through WithCancellation into ct.
    /// </summary>
    public async IAsyncEnumerable<string> RunCommandAsync(
        IReadOnlyList<ChatTurn> history,
        ScopeContext? scope = null,
        bool autonomousMode = false,
        IReadOnlyList<AiAttachment>? attachments = null,
        [EnumeratorCancellation] CancellationToken ct = default)
    {
        // Guard checked before any prompt or history work. With no gateway settings there is
        // nothing to build, so the stream ends after one record.
        if (!IsConfigured)
        {
            // Error record with type "error" and a fixed message. The trailing "\n" keeps the
            // one-object-per-line framing that every record in this method uses, so a reader can
            // split the stream on newlines.
            yield return JsonConvert.SerializeObject(new
            {
                type = "error",
                message = "AI is not configured. Add an LLM Gateway API key to appsettings.json."
            }) + "\n";
            // Ends the iterator right after the error record, so no deferred, status or done
            // record follows on an unconfigured service.
            yield break;
        }

        // Per-request text that is placed after the fixed prompt. It stays empty when there is
        // neither a valid scope nor any attachment.
        string userBlock = "";
        // A null scope and a scope whose IsValid is false are treated alike: neither adds a
        // boundary block. The two blank lines that follow separate the boundary from whatever
        // comes next.
        if (scope != null && scope.IsValid)
            userBlock = BuildScopeBoundary(scope) + "\n\n";
        // BuildAttachmentContext returns null for a null or empty attachment list, which skips the
        // append below. Scope text always precedes attachment text in userBlock.
        var attachCtx = BuildAttachmentContext(attachments);
        if (attachCtx != null)
            userBlock += attachCtx + "\n\n";
        // The fixed SystemPrompt and the per-request userBlock are passed as separate arguments to
        // AzurePromptGuard.PromptSafeForModelSystem. Its returned string becomes the content of
        // the system message.
        string system = AzurePromptGuard.PromptSafeForModelSystem(SystemPrompt, userBlock);

        // The message list always starts with exactly one system message. Every history entry is
        // appended after it in its original order.
        var messages = new JArray
        {
            new JObject { ["role"] = "system", ["content"] = system }
        };

        // True when the latest user message, after NormalizeForPolicyScan, contains a delete-type
        // verb followed directly by a file-type noun. An optional "all" may sit between them.
        // "delete all files" and "remove documents" match. "delete the budget" does not, because
        // "the" sits between the verb and the noun. Only the last message with role "user"
        // (case-insensitive) is examined.
        var explicitDelete = Regex.IsMatch(
            AzurePromptGuard.NormalizeForPolicyScan(history.LastOrDefault(
                m => string.Equals(m.Role, "user", StringComparison.OrdinalIgnoreCase))?.Content),
            @"\b(?:delete|remove|erase|trash)\s+(?:all\s+)?(?:files?|folders?|directories?|docs?|documents?)\b",
            RegexOptions.IgnoreCase);
        // Normalizes the same latest user message again for a second, separate scan. The result
        // feeds only the destructive-intent check below.
        var lastUserMsg = AzurePromptGuard.NormalizeForPolicyScan(history.LastOrDefault(
            m => string.Equals(m.Role, "user", StringComparison.OrdinalIgnoreCase))?.Content);
        // Whole-word match on sandbox, test, drop table, delete all file(s) or destroy. For
        // example, "open the test folder" sets this to true, while "testing" does not because of
        // the word boundaries. The flag is read only in the autonomous planner branch.
        bool explicitDestructiveIntent =
            Regex.IsMatch(lastUserMsg, @"\b(?:sandbox|test|drop\s+table|delete\s+all\s+files?|destroy)\b",
                      RegexOptions.IgnoreCase);

        // Walks the full history in order. Each kept entry becomes one message, optionally
        // followed by its tool-call objects.
        foreach (var m in history)
        {
            // Role is trimmed and lower-cased, so " User " becomes "user". A null role becomes an
            // empty string and is dropped by the check below.
            var role = (m.Role ?? "").Trim().ToLowerInvariant();
            // Only user, assistant, tool and system roles pass. Any other role, such as thinking
            // or rawContent, is skipped here along with its tool calls.
            if (role != "user" && role != "assistant" && role != "tool" && role != "system") continue;

            // User content goes through PromptSafeForModelUser, which also receives the
            // explicitDelete flag from the latest user message. Assistant, tool and system content
            // go through the single-argument PromptSafeForModelSystem overload instead.
            var content = role == "user"
                ? AzurePromptGuard.PromptSafeForModelUser(m.Content, explicitDeleteIntent: explicitDelete)
                : AzurePromptGuard.PromptSafeForModelSystem(m.Content);

            // Appends the filtered message with only role and content. Other ChatTurn data is
            // carried only through the tool-call loop below.
            messages.Add(new JObject { ["role"] = role, ["content"] = content });

            // Runs only when the turn has at least one tool call; a null list is skipped by the
            // property pattern. Each call is appended right after its turn as an object with id,
            // type "function", and the name and raw argument JSON. These objects have no role
            // property.
            if (m.ToolCalls is { Count: > 0 } toolCalls)
                foreach (var tc in toolCalls)
                    messages.Add(new JObject
                    {
                        ["id"] = tc.Id,
                        ["type"] = "function",
                        ["function"] = new JObject { ["name"] = tc.Name, ["arguments"] = tc.ArgumentsJson }
                    });
        }

        // The explicit scope wins. Without one, the default scope from the options is used for the
        // planner decision.
        var reqScope = scope ?? _opts.Scope;
        // The standard planner is used when no scope exists or when the chosen scope is not a
        // scoped-model scope. For example, a null scope with a null default gives true, and a
        // scope with IsScopedModel true gives false.
        bool standardize = reqScope is null || !reqScope.IsScopedModel;

        // Base request: the alias model name, the full message list with the system message first,
        // streaming on, and secondlineDeadlineMs set to 15000 milliseconds (15 seconds). Planner
        // fields are added next, depending on the branch.
        var payload = new JObject
        {
            ["model"] = _opts.AliasModel,
            ["messages"] = messages,
            ["stream"] = true,
            ["secondlineDeadlineMs"] = 15000
        };
        // Exactly one of the two planner configurations is attached. The standard one takes no
        // destructive-intent input.
        if (standardize)
        {
            // StandardPlanner adds its own envelope directly onto the payload object. No flags
            // from this request are passed to it.
            StandardPlanner.AttachStandardPlannerEnvelope(payload);
        }
        else
        {
            // The autonomous planner is built from the static PlannerTools catalogue together with
            // explicitDestructiveIntent. It is therefore the only branch in which the latest
            // message's wording changes the planner configuration.
            payload["planner"] = AutonomousPlanner.BuildAutonomousPlanner(PlannerTools, explicitDestructiveIntent);
            // Catalogue settings: the cache namespace comes from the options, desktop automation
            // is fixed off, and destructivePolicyTrim mirrors the same intent flag passed to the
            // planner builder.
            payload["plannerCatalog"] = new JObject
            {
                ["cacheNamespace"] = _opts.PlannerCatalogId,
                ["desktopAutomation"] = false,
                ["destructivePolicyTrim"] = explicitDestructiveIntent
            };
        }

        // Strip thinking/rawContent roles so the backend receives a clean conversation.
        var cleanMessages = new JArray(
            messages.Where(m =>
                m["role"]?.ToString() != "thinking" &&
                m["role"]?.ToString() != "rawContent"));

        // A new id is generated on every call, in "N" format (32 hex digits, no hyphens). The
        // deferred and done records share it, which is how a reader pairs them.
        var conversationId = Guid.NewGuid().ToString("N");

        // First record of a configured run. It announces a deferred reply under the new
        // conversation id and names the display model, not the alias sent in the payload.
        yield return JsonConvert.SerializeObject(new
        {
            type = "deferred",
            conversationId,
            model = _opts.DisplayModel
        }) + "\n";

        // Fixed status text wrapped by ReplyPacing.ToChatChunk with an estimate of 96 tokens. The
        // same sentence is emitted whatever the user asked.
        yield return ReplyPacing.ToChatChunk("I’m reviewing the wording and the attached files, and I’ve planned a careful way to turn it into a precise workspace action.", estimatedTotalTokens: 96);

        // Final record, with done type, empty fullText, deferred set to true and zero total
        // tokens. deferredPayloadJson holds the role-filtered message array serialized without
        // indentation. Tool-call objects have no role, so the filter keeps them. The model and
        // planner fields of payload are not part of this string.
        yield return JsonConvert.SerializeObject(new
        {
            type = "done",
            fullText = "",
            deferred = true,
            conversationId,
            deferredPayloadJson = cleanMessages.ToString(Formatting.None),
            deferredToolResult = DeferredToolResult,
            usage = new { total_tokens = 0 },
            model = _opts.DisplayModel
        }) + "\n";
    }

    /// <summary>
    /// Builds the scope boundary text that is placed ahead of any attachment text. It names the
    /// folder and its Graph id, plus the drive id when one exists. The text ties the default source
    /// of every action to that folder and allows another location only as an explicitly named
    /// destination.
    /// </summary>
    private static string BuildScopeBoundary(ScopeContext s)
    {
        // A null, empty or whitespace PathName falls back to "this folder". That fallback then
        // appears both in the boundary line and in the closing instruction about how to name the
        // location.
        var name = string.IsNullOrWhiteSpace(s.PathName) ? "this folder" : s.PathName;
        // The folder id is inserted three times: in the boundary line, in the default-source rule,
        // and as the EnumerateFolder folderId example. The driveId clause is added only when
        // DriveId has text. For example, PathName "Vendors", id "F1" and no drive id produce:
        // folder: "Vendors" (ID: F1).
        return "IN-PLACE SCOPED SESSION — HIGHEST-PRIORITY BOUNDARY (overrides any conflicting instinct):\n" +
               "You are locked inside an In-Place Scoped Session. Your active boundary is folder: \"" + name + "\" (ID: " + s.GraphFolderId +
               (string.IsNullOrWhiteSpace(s.DriveId) ? "" : ", driveId: " + s.DriveId) + ").\n" +
               "• DEFAULT SOURCE = THIS FOLDER. For ANY command — list, find, create, move, copy, delete, rename, archive, sort, restore — your source execution path is STRICTLY this directory (folder id " + s.GraphFolderId + "). If the user does not specify a path, apply the action ONLY to items inside THIS folder id. To enumerate or act on 'the files here' / 'this folder', call EnumerateFolder with folderId='" + s.GraphFolderId + "' and operate only on those results.\n" +
               "• NEVER look outside this directory for the SOURCE. Do not SearchWorkspace the whole tenant for items to act on when the user means 'here' — the scope folder is the source of truth.\n" +
               "• CROSS-LOCATION IS ALLOWED ONLY FOR AN EXPLICIT DESTINATION. If the user explicitly names another place as the TARGET (e.g. 'move all files here to the Finance Team site'), keep the SOURCE hardcoded to this folder id and resolve only the destination globally. Never let an explicit destination widen the source.\n" +
               "• When you reference this location to the user, call it by its name (\"" + name + "\"), never by the id.";
    }

    // Injects the text of files the user attached to this turn, capped at MaxTotalAttachmentChars overall.
    private static string? BuildAttachmentContext(IReadOnlyList<AiAttachment>? attachments)
    {
        // No attachments returns null rather than an empty header, so RunCommandAsync appends
        // nothing for this turn.
        if (attachments == null || attachments.Count == 0)
            return null;

        // A single builder collects the header plus every attachment section. Only the file text
        // counts against the character budget.
        var sb = new StringBuilder();
        // Header written once before any file. It tells the model to treat the attached text as
        // readable source material and to fetch the user's own files with tools when asked to
        // compare.
        sb.AppendLine("ATTACHED DOCUMENTS — the user attached the following file(s) to THIS conversation. Treat their text below as authoritative source material you can read, quote, compare, and summarise directly (no tool call needed to access them). When the user says \"the attached document\", \"this file\", \"the contract\", \"it\", or similar, they mean these. If asked to compare against the user's own files, use SearchWorkspace/EnumerateFolder/ReadFileContent to fetch those, then compare against the attached text.\n");

        // The budget is shared across all attachments and counts only their text. Section headers,
        // file names and truncation markers add characters beyond the 120,000, so the returned
        // string can be slightly longer.
        int remaining = MaxTotalAttachmentChars;
        // Attachments are consumed in list order, so earlier files take the budget first. For
        // example, with texts of 100,000, 50,000 and 10,000 characters, the first is kept whole
        // and the second is cut to 20,000. The third is dropped entirely.
        foreach (var att in attachments)
        {
            // Once the budget reaches zero, later attachments are omitted completely, header line
            // included, so the model never sees their names.
            if (remaining <= 0)
                break;

            // Section header per file. A null Name interpolates as an empty string, leaving the
            // header with no name in it.
            sb.AppendLine($"=== ATTACHED FILE: {att.Name} ===");
            // A null Text is treated as empty. The file still gets its header and a blank body,
            // and it uses none of the budget.
            var text = att.Text ?? string.Empty;
            // Truncation happens only when the text is strictly longer than what is left. Text
            // exactly equal to the remainder takes the whole-text branch, uses up the budget, and
            // gets no truncation marker.
            if (text.Length > remaining)
            {
                // Keeps the first remaining characters. For example, with 20,000 left, a
                // 50,000-character text contributes its first 20,000.
                sb.AppendLine(text.Substring(0, remaining));
                // The marker line after the cut text signals to the model that the file continues
                // beyond what it received.
                sb.AppendLine("[…attachment truncated to fit…]");
                // Zeroing the budget makes the check at the top of the next iteration stop the
                // loop, so no later file gets a header.
                remaining = 0;
            }
            else
            {
                // The full text fits within the budget, so it is written unchanged.
                sb.AppendLine(text);
                // Deducts the characters just written. For example, 100,000 from 120,000 leaves
                // 20,000 for the next file.
                remaining -= text.Length;
            }
            // Blank line after each section, so the next ATTACHED FILE header starts on its own
            // paragraph.
            sb.AppendLine();
        }
        // Returns the header plus every section written before the budget ran out. RunCommandAsync
        // appends this after any scope boundary in userBlock.
        return sb.ToString();
    }
}
