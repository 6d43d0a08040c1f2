/*
 * Builds the static function-tool catalog that this part of ElsatraAIService exposes. The catalog
 * is a JArray of 30 entries, each made by FunctionTool from three things: a tool name, a
 * description written for the model, and a JSON-Schema-style parameter object. Next to it sit two
 * other values: a pre-serialized JSON reply saying an action was not executed because another
 * action in the same batch awaits confirmation, and a case-insensitive set of words for file
 * kinds. All three are static readonly and built once during type initialization, so nothing has
 * to be called first before they are read. The tool descriptions refer to each other by name to
 * steer a workflow: SearchWorkspace ids feed ReadFileContent, MoveItem and ComposeEmail, and
 * TransferToAccount's transferId feeds ExecuteTransfer.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Net.Http;
using Elsatra.Models;
using Microsoft.Identity.Client;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace Elsatra.Services
{
    public partial class ElsatraAIService
    {
        /// <summary>
        /// Json.NET serializes an anonymous object once, so this string is a JSON object holding a
        /// boolean success set to true and a message. The message says the action did not run and
        /// asks for it to be issued again after the pending action resolves, using one bulk call.
        /// It names six bulk tools, and each matches an entry in Tools below. Renaming any of those
        /// tools would leave this text pointing at a name the catalog no longer has.
        /// </summary>
        private static readonly string DeferredToolResult = JsonConvert.SerializeObject(new
        {
            success = true,
            message = "Not executed. Another action in this batch is awaiting the user's confirmation. Do NOT assume this ran. If still needed after the pending action resolves, issue it again — and when several items are involved, use ONE bulk call (CreateFolders / CreateFiles / DeleteItems / RenameItems / MoveItems / CopyItems) instead of many."
        });

        /// <summary>
        /// Case-insensitive set of words that name kinds of files and documents: generic nouns,
        /// Office product names, and formats such as pdf. StringComparer.OrdinalIgnoreCase compares
        /// ordinally while ignoring case, so 'PDF', 'Pdf' and 'pdf' all match the one entry and no
        /// culture rules apply. Plurals are separate entries: 'files' and 'documents' are listed,
        /// but 'folders', 'directories' and 'images' are not. Those plurals therefore do not match.
        /// </summary>
        private static readonly HashSet<string> _typeStopwords = new HashSet<string>(StringComparer.OrdinalIgnoreCase) {
            "file", "files", "document", "documents", "doc", "docs",
            "folder", "directory",
            "presentation", "presentations", "deck", "slides", "slide", "powerpoint", "ppt",
            "sheet", "spreadsheet", "workbook", "excel",
            "word", "pdf", "image", "photo", "picture"
        };

        /// <summary>
        /// Static readonly fixes only the reference; the JArray itself stays mutable, so any code
        /// that adds, removes or edits entries changes the catalog for every user of the class.
        /// Each schema's property names are the argument names the model is told to send. Renaming
        /// one changes what arrives with the call; sourceItemId, for example, is shared by six
        /// tools. GetUpcomingMeetings has no required key and MapsAppView has an empty required
        /// array, so all of their arguments are optional. In CreateDocument and EditDocument,
        /// content is typed as string, object or array so it can hold docx Markdown or the xlsx and
        /// pptx objects.
        /// </summary>
        public static readonly JArray Tools = new JArray {
            FunctionTool("SearchWorkspace",
                "Find files and folders across the user's local PC, OneDrive, SharePoint, and Teams. Returns each hit's stable id (pass to ReadFileContent / MoveItem / CopyItem), name, source, last-modified time, and size. Identical copies are DEDUPLICATED server-side (most-recent kept; duplicateCount/otherSources note the rest).\nCRITICAL — KEEP THE QUERY SHORT: pass only the 1-3 most distinctive keywords (Microsoft Graph ANDs the terms, so every extra word EXCLUDES results). 'sales deck' → query 'sales deck'; 'the Q4 budget spreadsheet' → query 'Q4 budget'. Do NOT pad with synonyms or descriptive words. If a search returns nothing, retry with FEWER / broader terms (e.g. just 'budget'). OPTIONAL FILTERS narrow the keyword matches: fileType (e.g. 'xlsx' or 'docx,csv'), modifiedAfter/modifiedBefore (ISO dates), minSizeBytes/maxSizeBytes — use them when the user names a type/date/size ('budget spreadsheets' → query 'budget', fileType 'xlsx'). Filters apply only to the keyword matches; they do NOT scan or rank the whole workspace.",
                new JObject {
                    ["type"] = "object",
                    ["properties"] = new JObject {
                        ["query"]        = new JObject { ["type"] = "string",  ["description"] = "1-3 distinctive keywords only, e.g. 'Q4 budget'. Fewer words = more matches." },
                        ["fileType"]     = new JObject { ["type"] = "string",  ["description"] = "Restrict to file extension(s), comma-separated, no dots — e.g. 'docx' or 'xlsx,csv'. Omit for any type." },
                        ["modifiedAfter"]= new JObject { ["type"] = "string",  ["description"] = "Keep files modified on/after this date (ISO 8601, e.g. '2025-01-01')." },
                        ["modifiedBefore"]= new JObject{ ["type"] = "string",  ["description"] = "Keep files modified on/before this date (ISO 8601)." },
                        ["minSizeBytes"] = new JObject { ["type"] = "integer", ["description"] = "Keep files at least this many bytes." },
                        ["maxSizeBytes"] = new JObject { ["type"] = "integer", ["description"] = "Keep files at most this many bytes." }
                    },
                    ["required"] = new JArray { "query" }
                }),

            FunctionTool("GetUpcomingMeetings",
                "Fetch the signed-in user's calendar events for the next 24 hours (subject, time, location, organizer, attendees). Use before briefing the user on their schedule.",
                new JObject { ["type"] = "object", ["properties"] = new JObject() }),

            FunctionTool("ReadFileContent",
                "Read the actual TEXT CONTENT of a file so you can summarize, extract data from, or answer questions about it. Supports text/CSV/JSON and Word/PowerPoint/Excel. Call this whenever the user wants the contents of a file — do NOT say you cannot read files. Pass the file id from SearchWorkspace.",
                new JObject {
                    ["type"] = "object",
                    ["properties"] = new JObject {
                        ["fileId"]   = new JObject { ["type"] = "string", ["description"] = "The exact file id returned by SearchWorkspace (e.g. 'file:{driveId}~{itemId}')." },
                        ["fileName"] = new JObject { ["type"] = "string", ["description"] = "The file's display name, shown to the user while extracting (e.g. 'Q4_Budget.xlsx')." }
                    },
                    ["required"] = new JArray { "fileId" }
                }),

            FunctionTool("RankFiles",
                "Rank files by size or modified-date to answer SUPERLATIVES — 'largest'/'biggest', 'smallest', 'newest'/'most recent', 'oldest'. Ranks within a SCOPE you must provide via scopeQuery (a keyword or folder name); the whole workspace cannot be ranked, so if the user gives no topic/folder, ask which to rank within rather than guessing.",
                new JObject {
                    ["type"] = "object",
                    ["properties"] = new JObject {
                        ["sortBy"]     = new JObject { ["type"] = "string",  ["enum"] = new JArray { "size", "lastModifiedDateTime" }, ["description"] = "'size' for largest/smallest, 'lastModifiedDateTime' for newest/oldest." },
                        ["order"]      = new JObject { ["type"] = "string",  ["enum"] = new JArray { "asc", "desc" }, ["description"] = "'desc' for largest/newest first, 'asc' for smallest/oldest first." },
                        ["limit"]      = new JObject { ["type"] = "integer", ["description"] = "How many to return (default 5, max 25)." },
                        ["scopeQuery"] = new JObject { ["type"] = "string",  ["description"] = "Keyword or folder name bounding the ranking pool, e.g. 'budget'. Required in practice." }
                    },
                    ["required"] = new JArray { "sortBy" }
                }),

            FunctionTool("EnumerateFolder",
                "List the immediate contents (files and subfolders) INSIDE a specific folder. Use this when the user wants to look inside / explore a folder you have an id for. Pass the folder's id (from a SearchWorkspace result's `id` or `folderId`, starting with 'folder:').",
                new JObject {
                    ["type"] = "object",
                    ["properties"] = new JObject {
                        ["folderId"] = new JObject { ["type"] = "string",  ["description"] = "The folder's node id, e.g. 'folder:{driveId}~{itemId}'. Use one a tool returned." },
                        ["limit"]    = new JObject { ["type"] = "integer", ["description"] = "Max children to return (default 20, max 100)." }
                    },
                    ["required"] = new JArray { "folderId" }
                }),

            FunctionTool("MoveItem",
                "Move a file or folder into a destination folder. DESTRUCTIVE — the host pauses for explicit user confirmation before it runs. Use ids/names from SearchWorkspace or EnumerateFolder results.",
                new JObject {
                    ["type"] = "object",
                    ["properties"] = new JObject {
                        ["sourceItemId"]         = new JObject { ["type"] = "string", ["description"] = "Item id to move (file:… or folder:…)." },
                        ["sourceName"]           = new JObject { ["type"] = "string", ["description"] = "Display name of the item (for the confirmation modal)." },
                        ["destinationFolderId"]  = new JObject { ["type"] = "string", ["description"] = "Destination folder id (folder:… / library:… / onedrive)." },
                        ["destinationName"]      = new JObject { ["type"] = "string", ["description"] = "Destination folder's display name." }
                    },
                    ["required"] = new JArray { "sourceItemId", "destinationFolderId" }
                }),

            FunctionTool("CopyItem",
                "Copy a file or folder into a destination folder. The host pauses for explicit user confirmation before it runs. Use ids/names from SearchWorkspace or EnumerateFolder results.",
                new JObject {
                    ["type"] = "object",
                    ["properties"] = new JObject {
                        ["sourceItemId"]         = new JObject { ["type"] = "string", ["description"] = "Item id to copy (file:… or folder:…)." },
                        ["sourceName"]           = new JObject { ["type"] = "string", ["description"] = "Display name of the item (for the confirmation modal)." },
                        ["destinationFolderId"]  = new JObject { ["type"] = "string", ["description"] = "Destination folder id." },
                        ["destinationName"]      = new JObject { ["type"] = "string", ["description"] = "Destination folder's display name." },
                        ["newItemName"]          = new JObject { ["type"] = "string", ["description"] = "Optional name for the copy (defaults to the source name)." }
                    },
                    ["required"] = new JArray { "sourceItemId", "destinationFolderId" }
                }),

            FunctionTool("CreateFolder",
                "Create a new (empty) folder inside a destination folder. The host pauses for explicit user confirmation before it runs.",
                new JObject {
                    ["type"] = "object",
                    ["properties"] = new JObject {
                        ["destinationFolderId"]  = new JObject { ["type"] = "string", ["description"] = "Parent folder id to create inside (folder:… / library:… / onedrive)." },
                        ["destinationName"]      = new JObject { ["type"] = "string", ["description"] = "Parent folder's display name (for the confirmation modal)." },
                        ["newItemName"]          = new JObject { ["type"] = "string", ["description"] = "Name for the new folder." }
                    },
                    ["required"] = new JArray { "destinationFolderId", "newItemName" }
                }),

            FunctionTool("CreateFile",
                "Create a new (empty) file inside a destination folder — e.g. 'create a doc called Notes in Vendors'. The host pauses for explicit user confirmation before it runs. Include the file extension in newItemName when the user implies a type (e.g. 'Notes.docx', 'Budget.xlsx').",
                new JObject {
                    ["type"] = "object",
                    ["properties"] = new JObject {
                        ["destinationFolderId"]  = new JObject { ["type"] = "string", ["description"] = "Parent folder id to create inside (folder:… / library:… / onedrive)." },
                        ["destinationName"]      = new JObject { ["type"] = "string", ["description"] = "Parent folder's display name (for the confirmation modal)." },
                        ["newItemName"]          = new JObject { ["type"] = "string", ["description"] = "Name for the new file, with extension when known (e.g. 'Notes.docx')." }
                    },
                    ["required"] = new JArray { "destinationFolderId", "newItemName" }
                }),

            FunctionTool("CreateFolders",
                "BULK create MANY folders at once inside ONE destination — e.g. 'create 50 folders CAS-1001 to CAS-1050'. YOU compute EVERY folder name (expand ranges/sequences yourself) and pass them ALL in `names`. ALWAYS use this when more than one folder is requested — NEVER emit multiple CreateFolder calls. If a name already exists it's reported as a per-item failure without aborting the rest.",
                new JObject {
                    ["type"] = "object",
                    ["properties"] = new JObject {
                        ["destinationFolderId"] = new JObject { ["type"] = "string", ["description"] = "Parent folder id to create inside (folder:… / library:… / onedrive)." },
                        ["destinationName"]     = new JObject { ["type"] = "string", ["description"] = "Parent folder's display name (for status text)." },
                        ["names"]               = new JObject { ["type"] = "array",  ["description"] = "Every folder name to create, fully expanded (e.g. ['CAS-1001','CAS-1002', …]).", ["items"] = new JObject { ["type"] = "string" } }
                    },
                    ["required"] = new JArray { "destinationFolderId", "names" }
                }),

            FunctionTool("CreateFiles",
                "BULK create MANY files at once inside ONE destination. YOU compute EVERY file name (include extensions, e.g. 'Invoice_001.docx') and pass them ALL in `names`. ALWAYS use this when more than one file is requested — NEVER emit multiple CreateFile calls.",
                new JObject {
                    ["type"] = "object",
                    ["properties"] = new JObject {
                        ["destinationFolderId"] = new JObject { ["type"] = "string", ["description"] = "Parent folder id to create inside (folder:… / library:… / onedrive)." },
                        ["destinationName"]     = new JObject { ["type"] = "string", ["description"] = "Parent folder's display name (for status text)." },
                        ["names"]               = new JObject { ["type"] = "array",  ["description"] = "Every file name to create, with extensions (e.g. ['Notes.docx','Budget.xlsx']).", ["items"] = new JObject { ["type"] = "string" } }
                    },
                    ["required"] = new JArray { "destinationFolderId", "names" }
                }),

            FunctionTool("CreateDocument",
                "Create a POPULATED Office document with REAL content you author — Word (.docx), Excel (.xlsx), or PowerPoint (.pptx). Use THIS (never CreateFile) whenever the user wants a document that actually contains something: a draft, letter, contract/NDA, report, meeting notes, a table/budget, or a slide deck. YOU write the full, professional content — do not produce a stub or placeholder. The host shows the user a before/after preview to approve before it is saved, so be thorough. The `content` shape depends on docType (see its description).",
                new JObject {
                    ["type"] = "object",
                    ["properties"] = new JObject {
                        ["destinationFolderId"]  = new JObject { ["type"] = "string", ["description"] = "Parent folder id to create inside (folder:… / library:… / onedrive). Use the current scope/folder when the user says 'here'." },
                        ["destinationName"]      = new JObject { ["type"] = "string", ["description"] = "Parent folder's display name (for the preview)." },
                        ["newItemName"]          = new JObject { ["type"] = "string", ["description"] = "File name. The extension is optional — it's set from docType (e.g. 'Mutual NDA' → 'Mutual NDA.docx')." },
                        ["docType"]              = new JObject { ["type"] = "string", ["enum"] = new JArray { "docx", "xlsx", "pptx" }, ["description"] = "docx = Word prose document, xlsx = Excel spreadsheet, pptx = PowerPoint deck." },
                        ["title"]                = new JObject { ["type"] = "string", ["description"] = "Optional document/heading title shown at the top (docx) or used as a sheet/first-slide name." },
                        ["content"] = new JObject {
                            ["type"] = new JArray { "string", "object", "array" },
                            ["description"] =
                                "REQUIRED. The document body, shaped by docType:\n" +
                                "• docx → a Markdown string. Use '# H1', '## H2', '### H3', '- bullet', and blank lines between paragraphs.\n" +
                                "• xlsx → an object {\"sheets\":[{\"name\":\"Sheet1\",\"rows\":[[\"Header A\",\"Header B\"],[\"v1\",\"v2\"]]}]}. Row 0 is the header.\n" +
                                "• pptx → an object {\"slides\":[{\"title\":\"Slide title\",\"bullets\":[\"point 1\",\"point 2\"]}]}."
                        }
                    },
                    ["required"] = new JArray { "destinationFolderId", "docType", "content" }
                }),

            FunctionTool("EditDocument",
                "REWRITE an existing Office document's content (e.g. 'in the NDA, change clause 7 and add two clauses', 'update the budget sheet', 'add a slide'). REQUIRED WORKFLOW: first call ReadFileContent on the file to get its current text, then produce the COMPLETE revised document (the full new content, not just the changed part — keep everything the user didn't ask to change) and pass it in `content`. The host shows a before/after diff to approve, then saves it as a NEW VERSION (the old version is kept). docType must match the file's real type. Use the fileId from SearchWorkspace / EnumerateFolder / a prior CreateDocument result.",
                new JObject {
                    ["type"] = "object",
                    ["properties"] = new JObject {
                        ["fileId"]   = new JObject { ["type"] = "string", ["description"] = "The file's node id (file:{driveId}~{itemId})." },
                        ["name"]     = new JObject { ["type"] = "string", ["description"] = "The file's display name (for the preview), e.g. 'Mutual NDA.docx'." },
                        ["docType"]  = new JObject { ["type"] = "string", ["enum"] = new JArray { "docx", "xlsx", "pptx" }, ["description"] = "Must match the existing file's type." },
                        ["content"]  = new JObject {
                            ["type"] = new JArray { "string", "object", "array" },
                            ["description"] =
                                "REQUIRED. The COMPLETE revised body (same shape as CreateDocument by docType):\n" +
                                "• docx → full Markdown of the whole document with the edits applied.\n" +
                                "• xlsx → {\"sheets\":[{\"name\":...,\"rows\":[[...]]}]} with all rows.\n" +
                                "• pptx → {\"slides\":[{\"title\":...,\"bullets\":[...]}]} with all slides."
                        }
                    },
                    ["required"] = new JArray { "fileId", "docType", "content" }
                }),

            FunctionTool("DeleteItem",
                "Delete a SINGLE file or folder (it goes to the recycle bin). DESTRUCTIVE — the host pauses for explicit user confirmation before it runs. Use the id/name from SearchWorkspace or EnumerateFolder. If more than one item matches the name, do NOT call this — ask which one first.",
                new JObject {
                    ["type"] = "object",
                    ["properties"] = new JObject {
                        ["sourceItemId"] = new JObject { ["type"] = "string", ["description"] = "Item id to delete (file:… or folder:…)." },
                        ["sourceName"]   = new JObject { ["type"] = "string", ["description"] = "Display name of the item (for the confirmation modal)." }
                    },
                    ["required"] = new JArray { "sourceItemId" }
                }),

            FunctionTool("RenameItem",
                "Rename a SINGLE file or folder. The host pauses for explicit user confirmation before it runs. Use the id from SearchWorkspace or EnumerateFolder. Keep the file extension unless the user clearly wants it changed.",
                new JObject {
                    ["type"] = "object",
                    ["properties"] = new JObject {
                        ["sourceItemId"] = new JObject { ["type"] = "string", ["description"] = "Item id to rename (file:… or folder:…)." },
                        ["sourceName"]   = new JObject { ["type"] = "string", ["description"] = "Current display name (for the confirmation modal)." },
                        ["newItemName"]  = new JObject { ["type"] = "string", ["description"] = "The new name (include the extension for files)." }
                    },
                    ["required"] = new JArray { "sourceItemId", "newItemName" }
                }),

            FunctionTool("DeleteItems",
                "BULK delete MANY files/folders at once (each goes to the recycle bin) — e.g. 'delete all PDFs in this folder'. DESTRUCTIVE — the host pauses for ONE explicit confirmation covering the whole batch. First gather the items' ids with SearchWorkspace / EnumerateFolder, then pass them all in `items`.",
                new JObject {
                    ["type"] = "object",
                    ["properties"] = new JObject {
                        ["items"] = new JObject { ["type"] = "array", ["description"] = "The items to delete.", ["items"] = new JObject { ["type"] = "object",
                            ["properties"] = new JObject {
                                ["id"]   = new JObject { ["type"] = "string", ["description"] = "Item id (file:… or folder:…)." },
                                ["name"] = new JObject { ["type"] = "string", ["description"] = "Display name." }
                            }, ["required"] = new JArray { "id" } } }
                    },
                    ["required"] = new JArray { "items" }
                }),

            FunctionTool("RenameItems",
                "BULK rename MANY files/folders at once — e.g. 'rename these to Invoice_001, Invoice_002…' or 'prefix everything with 2025_'. YOU compute each item's final newName (apply the user's pattern). The host pauses for ONE confirmation. Gather ids first, then pass {id, name, newName} for each.",
                new JObject {
                    ["type"] = "object",
                    ["properties"] = new JObject {
                        ["items"] = new JObject { ["type"] = "array", ["description"] = "Each item with its computed new name.", ["items"] = new JObject { ["type"] = "object",
                            ["properties"] = new JObject {
                                ["id"]      = new JObject { ["type"] = "string", ["description"] = "Item id." },
                                ["name"]    = new JObject { ["type"] = "string", ["description"] = "Current display name." },
                                ["newName"] = new JObject { ["type"] = "string", ["description"] = "The new name (include extension for files)." }
                            }, ["required"] = new JArray { "id", "newName" } } }
                    },
                    ["required"] = new JArray { "items" }
                }),

            FunctionTool("MoveItems",
                "BULK move MANY files/folders into ONE destination folder. The host pauses for ONE confirmation. Gather the items' ids and the destination folder id first, then call this.",
                new JObject {
                    ["type"] = "object",
                    ["properties"] = new JObject {
                        ["items"] = new JObject { ["type"] = "array", ["description"] = "The items to move.", ["items"] = new JObject { ["type"] = "object",
                            ["properties"] = new JObject { ["id"] = new JObject { ["type"] = "string", ["description"] = "Item id." }, ["name"] = new JObject { ["type"] = "string", ["description"] = "Display name." } },
                            ["required"] = new JArray { "id" } } },
                        ["destinationFolderId"]  = new JObject { ["type"] = "string", ["description"] = "Destination folder id (folder:… / library:… / onedrive)." },
                        ["destinationName"]      = new JObject { ["type"] = "string", ["description"] = "Destination folder's display name." }
                    },
                    ["required"] = new JArray { "items", "destinationFolderId" }
                }),

            FunctionTool("CopyItems",
                "BULK copy MANY files/folders into ONE destination folder. The host pauses for ONE confirmation. Gather the items' ids and the destination folder id first, then call this.",
                new JObject {
                    ["type"] = "object",
                    ["properties"] = new JObject {
                        ["items"] = new JObject { ["type"] = "array", ["description"] = "The items to copy.", ["items"] = new JObject { ["type"] = "object",
                            ["properties"] = new JObject { ["id"] = new JObject { ["type"] = "string", ["description"] = "Item id." }, ["name"] = new JObject { ["type"] = "string", ["description"] = "Display name." } },
                            ["required"] = new JArray { "id" } } },
                        ["destinationFolderId"]  = new JObject { ["type"] = "string", ["description"] = "Destination folder id." },
                        ["destinationName"]      = new JObject { ["type"] = "string", ["description"] = "Destination folder's display name." }
                    },
                    ["required"] = new JArray { "items", "destinationFolderId" }
                }),

            FunctionTool("TransferToAccount",
                "PLANNER (read-only) for sending FILES to the user's OTHER signed-in Microsoft 365 account (a DIFFERENT tenant) — e.g. 'send these to my Elsatra account', 'copy the NDA to the Test folder on my other account'. Resolves the named destination account + a destination folder in THAT account, flags any folders (which can't go cross-account), and reports name collisions. It does NOT transfer anything — call it to gather facts, converse with the user (which account/folder? replace or skip duplicates?), then call ExecuteTransfer. First SearchWorkspace to get the source file ids in the CURRENT account.",
                new JObject {
                    ["type"] = "object",
                    ["properties"] = new JObject {
                        ["items"] = new JObject { ["type"] = "array", ["description"] = "The source items the user wants to send (from SearchWorkspace). Folders are reported back as unsupported.", ["items"] = new JObject { ["type"] = "object",
                            ["properties"] = new JObject { ["id"] = new JObject { ["type"] = "string", ["description"] = "Item id (file:… / folder:…)." }, ["name"] = new JObject { ["type"] = "string", ["description"] = "Display name." } },
                            ["required"] = new JArray { "id" } } },
                        ["destinationAccount"]    = new JObject { ["type"] = "string", ["description"] = "Which account to send to — a name, email, or org the user said (e.g. 'Elsatra', 'evnolix'). Leave blank to get the list of other accounts." },
                        ["destinationFolderHint"] = new JObject { ["type"] = "string", ["description"] = "The destination folder NAME the user named (e.g. 'Test'). Blank → the planner returns the OneDrive root as a fallback option." },
                        ["destinationFolderId"]   = new JObject { ["type"] = "string", ["description"] = "An already-chosen destination folder id (e.g. after the user picked one from a CHOICES list, or the OneDrive root). Pass this on a re-plan to skip the folder search." }
                    },
                    ["required"] = new JArray { "items" }
                }),

            FunctionTool("ExecuteTransfer",
                "Performs the cross-account COPY that TransferToAccount resolved. Pass ONLY the opaque transferId from the planner's `execute` block — the host already holds the resolved files + destination, so you never pass file/account/folder ids here. The host ALWAYS shows a confirm card first (even in Autonomous Mode) because it crosses a tenant boundary. Files are COPIED, never moved — the originals stay in the current account.",
                new JObject {
                    ["type"] = "object",
                    ["properties"] = new JObject {
                        ["transferId"]        = new JObject { ["type"] = "string", ["description"] = "The opaque transferId from TransferToAccount's `execute` block. Pass it verbatim." },
                        ["conflictBehavior"]  = new JObject { ["type"] = "string", ["description"] = "'skip' (default — don't overwrite existing same-name files) or 'replace' (overwrite). Set from the user's Replace/Skip answer when the planner reported conflicts." }
                    },
                    ["required"] = new JArray { "transferId" }
                }),

            FunctionTool("ArchiveItems",
                "Smart sort & archive: create an \"Archive\" (or named) subfolder INSIDE a folder and batch-move matching items into it in ONE confirmed action — e.g. 'move all invoices older than 30 days to an Archive folder'. First EnumerateFolder the target folder, evaluate its contents against the user's condition (age, type, name pattern) YOURSELF, then pass the matching items here. The host pauses for ONE confirmation.",
                new JObject {
                    ["type"] = "object",
                    ["properties"] = new JObject {
                        ["destinationFolderId"]  = new JObject { ["type"] = "string", ["description"] = "The PARENT folder id the Archive subfolder is created in (the current scoped folder)." },
                        ["destinationName"]      = new JObject { ["type"] = "string", ["description"] = "The parent folder's display name (for the confirmation modal)." },
                        ["newItemName"]          = new JObject { ["type"] = "string", ["description"] = "Name for the new subfolder (default 'Archive')." },
                        ["items"]                = new JObject { ["type"] = "array", ["description"] = "The matched items to move into the new subfolder.", ["items"] = new JObject {
                            ["type"] = "object",
                            ["properties"] = new JObject { ["id"] = new JObject { ["type"] = "string", ["description"] = "Item id." }, ["name"] = new JObject { ["type"] = "string", ["description"] = "Display name." } },
                            ["required"] = new JArray { "id" } } }
                    },
                    ["required"] = new JArray { "destinationFolderId", "items" }
                }),

            FunctionTool("ListFileVersions",
                "List the version history of a file (id + timestamp + author + size per version, newest first). Call this FIRST when the user wants to restore a file to an earlier version, so you can match their timeframe (e.g. 'the version from June 12th', 'last Tuesday's version') to the right versionId — then call RestoreFileVersion. Does not change anything.",
                new JObject {
                    ["type"] = "object",
                    ["properties"] = new JObject {
                        ["fileId"]   = new JObject { ["type"] = "string", ["description"] = "The file's node id (file:{driveId}~{itemId})." },
                        ["fileName"] = new JObject { ["type"] = "string", ["description"] = "The file's display name (for status)." }
                    },
                    ["required"] = new JArray { "fileId" }
                }),

            FunctionTool("RestoreFileVersion",
                "Restore a file to one of its earlier versions (found via ListFileVersions). The host pauses for explicit confirmation, showing the exact timestamp being restored — so pass versionLabel as a human-readable timestamp of the chosen version.",
                new JObject {
                    ["type"] = "object",
                    ["properties"] = new JObject {
                        ["sourceItemId"] = new JObject { ["type"] = "string", ["description"] = "The file's node id (file:{driveId}~{itemId})." },
                        ["sourceName"]   = new JObject { ["type"] = "string", ["description"] = "The file's display name." },
                        ["versionId"]    = new JObject { ["type"] = "string", ["description"] = "The versionId to restore (from ListFileVersions)." },
                        ["versionLabel"] = new JObject { ["type"] = "string", ["description"] = "Human-readable timestamp of that version, e.g. 'Jun 12, 2025 3:14 PM' — shown in the confirmation." }
                    },
                    ["required"] = new JArray { "sourceItemId", "versionId" }
                }),

            FunctionTool("SearchRecycleBin",
                "Search the recycle bin for items that were DELETED from the current folder — e.g. 'find the deleted budget file from this folder'. Pass the scoped driveId, the current folder's name (to filter to items whose original location was this folder), and optionally a query to match the file name. Returns each match's recycle-bin id, name, original location, deletion date/author, and size. Does not change anything — to bring one back, then call RestoreRecycleItem.",
                new JObject {
                    ["type"] = "object",
                    ["properties"] = new JObject {
                        ["driveId"]    = new JObject { ["type"] = "string", ["description"] = "The scoped session's driveId (from the session boundary)." },
                        ["folderName"] = new JObject { ["type"] = "string", ["description"] = "The current folder's name, to filter to items originally in this folder (e.g. 'Vendors')." },
                        ["query"]      = new JObject { ["type"] = "string", ["description"] = "Optional text to match against the deleted item's name (e.g. 'budget')." }
                    },
                    ["required"] = new JArray { "driveId" }
                }),

            FunctionTool("RestoreRecycleItem",
                "Restore ONE deleted item (found via SearchRecycleBin) from the recycle bin back to its original location. The host pauses for explicit confirmation. Pass the recycle-bin item id and the scoped driveId.",
                new JObject {
                    ["type"] = "object",
                    ["properties"] = new JObject {
                        ["sourceItemId"]        = new JObject { ["type"] = "string", ["description"] = "The recycle-bin item's id (from SearchRecycleBin)." },
                        ["sourceName"]          = new JObject { ["type"] = "string", ["description"] = "The deleted item's display name (for the confirmation)." },
                        ["destinationFolderId"] = new JObject { ["type"] = "string", ["description"] = "The scoped session's driveId (carries the recycle-bin location)." }
                    },
                    ["required"] = new JArray { "sourceItemId", "destinationFolderId" }
                }),

            FunctionTool("LookupPerson",
                "Resolve a person's email address from a name or partial name (e.g. 'Jordan', 'Sarah Chen'). Call this BEFORE ComposeEmail whenever the user names a recipient instead of giving a full email address. Returns a list of matching people (name, email, jobTitle), best matches first. If exactly one matches, use its email; if several match, ask the user which one; if none, ask for the address.",
                new JObject {
                    ["type"] = "object",
                    ["properties"] = new JObject {
                        ["name"] = new JObject { ["type"] = "string", ["description"] = "The person's name or partial name to resolve (e.g. 'Jordan', 'sarah')." }
                    },
                    ["required"] = new JArray { "name" }
                }),

            FunctionTool("ComposeEmail",
                "Open an in-app email composer in the chat for the user when they ask to email / send / draft / write to someone. This does NOT send and does NOT touch Outlook — it renders an editable draft (recipients, subject, body, attachment chips) inside Elsatra that the user tweaks and then sends with one click. Write a polished, professional corporate message in body using SIMPLE MARKDOWN — real line breaks / blank lines between paragraphs, **bold** for emphasis, and '- ' bullet lists where helpful (no HTML, no headings); the composer renders it as formatted rich text. If the email concerns specific file(s), FIRST locate them with SearchWorkspace and pass their ids in attachmentItemIds so they ride along as attachments. After calling this, the composer appears immediately, so do NOT also write a prose reply or a [SUGGESTED_ACTIONS] tag in the same turn.",
                new JObject {
                    ["type"] = "object",
                    ["properties"] = new JObject {
                        ["toRecipients"] = new JObject { ["type"] = "array", ["items"] = new JObject { ["type"] = "string" }, ["description"] = "Recipient email addresses (may be empty if the user hasn't named one yet)." },
                        ["subject"]      = new JObject { ["type"] = "string", ["description"] = "The email subject line." },
                        ["body"]         = new JObject { ["type"] = "string", ["description"] = "The email body as PLAIN TEXT with real line breaks. Professional corporate tone. No HTML, no markdown." },
                        ["attachmentItemIds"] = new JObject { ["type"] = "array", ["items"] = new JObject { ["type"] = "string" }, ["description"] = "Optional file node ids (file:{driveId}~{itemId}) to attach, from SearchWorkspace results." }
                    },
                    ["required"] = new JArray { "subject", "body" }
                }),

            FunctionTool("ShareToTeams",
                "Open an in-app Microsoft Teams composer in the chat when the user asks to message / ping / DM someone on Teams, post to a Teams channel, or SHARE a file via Teams. This does NOT send — it renders an editable Teams-style draft (a destination picker for a person or a channel, the message text, and file chips) that the user picks a recipient for and sends with one click. Write a concise, friendly chat message in PLAIN TEXT in `message` (Teams chat is casual — short, no formal email salutations/sign-offs, no markdown, no HTML). If the user is sharing file(s), FIRST locate them with SearchWorkspace and pass their ids in attachmentItemIds so they ride along as shared file cards. If the user NAMES who/where to send (e.g. 'message Jordan', 'post in the Marketing channel'), pass that name in targetName — the host resolves it and pre-fills the destination in the composer (the user can still change it). Don't call LookupPerson for Teams; ShareToTeams handles resolution. After calling this, the composer appears immediately — do NOT also write a prose reply or a [SUGGESTED_ACTIONS] tag in the same turn.",
                new JObject {
                    ["type"] = "object",
                    ["properties"] = new JObject {
                        ["message"]           = new JObject { ["type"] = "string", ["description"] = "The chat/channel message as PLAIN TEXT. Casual, concise Teams tone. No HTML, no markdown." },
                        ["targetName"]        = new JObject { ["type"] = "string", ["description"] = "Optional: the person or channel name the user named (e.g. 'Jordan', 'Marketing channel'). The host resolves + pre-fills it." },
                        ["attachmentItemIds"] = new JObject { ["type"] = "array", ["items"] = new JObject { ["type"] = "string" }, ["description"] = "Optional file node ids (file:{driveId}~{itemId}) to share, from SearchWorkspace results." }
                    },
                    ["required"] = new JArray { "message" }
                }),

            FunctionTool("MapsAppView",
                "Navigate the Elsatra application UI for the user — switch the active view, or open a specific workspace asset (a File, Folder, SharePoint Site, or Document Library). Call this ONLY when the user explicitly commands you to open / view / go to / take them to a view or an asset (e.g. 'open Capstan_Sales.pptx', 'open the Vendors folder', 'go to the HR site', 'take me to settings'). To open an ASSET you do NOT need to search or disambiguate first: set entityType to its kind and entityName to the exact name the user said, and the HOST resolves it deterministically — it strictly filters by type AND name, then opens it if exactly one matches (a File opens in the Office preview; a Folder/Site/Library opens in the Explorer), shows a picker if several match, or reports if none. Pass entityId ONLY when you already hold one specific id (e.g. the user just clicked a disambiguation button) — the host opens it directly, no re-resolution. For a plain view with no asset (Chat/Dashboard/Settings) pass just targetView. The screen switches immediately, so do NOT add prose or a [SUGGESTED_ACTIONS]/[CHOICES] tag in the same turn.",
                new JObject {
                    ["type"] = "object",
                    ["properties"] = new JObject {
                        ["targetView"] = new JObject {
                            ["type"] = "string",
                            ["enum"] = new JArray { "Explorer", "Chat", "Dashboard", "Settings", "OfficePreview" },
                            ["description"] = "The app view. For an asset you can omit this (the host picks: File→OfficePreview, Folder/Site/Library→Explorer). Use it directly for a non-asset view like Chat/Dashboard/Settings."
                        },
                        ["entityType"] = new JObject {
                            ["type"] = "string",
                            ["enum"] = new JArray { "File", "Folder", "Site", "Library" },
                            ["description"] = "The kind of asset to open. Set this (with entityName) whenever the user opens a specific item."
                        },
                        ["entityName"] = new JObject {
                            ["type"] = "string",
                            ["description"] = "The exact asset name the user said (file name with extension, folder name, site name, or library name). The host resolves + disambiguates it."
                        },
                        ["entityId"] = new JObject {
                            ["type"] = "string",
                            ["description"] = "A specific already-resolved node id (e.g. the value from a disambiguation button the user clicked). The host opens it directly, no re-resolution. Omit on a first open-by-name."
                        }
                    },
                    ["required"] = new JArray()
                })
        };
    }
}
