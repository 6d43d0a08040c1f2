// Replacement for Microsoft Graph v1.0, the writing endpoints Elsatra calls: uploads (one PUT, or an
// upload session fed in chunks), new folders, move and rename (PATCH), copy through a monitor URL,
// version restore, list item fields and the list's columns, a site's user information list, and
// invite. Each does the operation on the in-memory tenant, for the user whom the token names.
using System.Collections.Concurrent;
using System.Text.RegularExpressions;
using Microsoft.AspNetCore.Http;
using Newtonsoft.Json.Linq;

namespace Elsatra.Stubs;

public static partial class Graph
{
    sealed class UploadSession
    {
        public string UserId = "", DriveId = "", ParentId = "", Name = "", Conflict = "replace";
        public MemoryStream Data = new();
    }

    sealed class CopyJob
    {
        public string Status = "inProgress";
        public string? ResourceId, Error;
    }

    /// <summary>A drive item addressed by a Graph path: root or items/{id}, then :/{name}: and an action.</summary>
    readonly record struct Address(Drive Drive, Item Item, string? ChildName, string Action);

    static partial void MapWrite(WebApplication app, Tenant tenant)
    {
        var sessions = new ConcurrentDictionary<string, UploadSession>();
        var copies = new ConcurrentDictionary<string, CopyJob>();
        // A site's user information list: user ids, each one's lookup id its place + 1.
        var userLists = new Dictionary<string, List<string>>();

        List<string>? UserList(User u, string siteId)
        {
            var site = tenant.Sites.FirstOrDefault(s => s.Id == siteId);
            var personal = siteId.StartsWith("personal-") && tenant.Drives.TryGetValue(siteId["personal-".Length..], out var pd) ? pd : null;
            if (site == null ? personal == null || !tenant.CanReach(u, personal) : !site.Members.Contains(u.Id) && !site.Visitors.Contains(u.Id))
                return null;
            if (!userLists.TryGetValue(siteId, out var list))
                userLists[siteId] = list = site != null ? site.Members.Concat(site.Visitors).ToList() : new List<string> { personal!.OwnerId! };
            return list;
        }

        foreach (var pattern in new[] { Prefix + "/me/drive/{**rest}", Prefix + "/drives/{driveId}/{**rest}" })
        {
            app.MapPut(pattern, async (HttpRequest req, string rest) =>
            {
                // The whole body is read with no size cap; Graph limits a single-request upload
                // and expects an upload session for larger files.
                var bytes = await ReadBytesAsync(req);
                lock (tenant)
                {
                    var (u, a, error) = Locate(tenant, req, rest);
                    if (error != null) return error;
                    if (a.Action != "content") return NotFound();
                    if (a.ChildName == null)
                        return a.Item.IsFolder ? Error(400, "invalidRequest", "A folder has no content.") : PutFile(tenant, a.Drive, a.Drive.Items[a.Item.ParentId!], a.Item.Name, bytes, u!, "replace");
                    return PutFile(tenant, a.Drive, a.Item, a.ChildName, bytes, u!, ConflictOf(req, null, "replace"));
                }
            });

            app.MapPost(pattern, async (HttpRequest req, string rest) =>
            {
                var body = await BodyAsync(req);
                lock (tenant)
                {
                    var (u, a, error) = Locate(tenant, req, rest);
                    if (error != null) return error;
                    if (a.Action == "children" && a.ChildName == null)
                        return CreateFolder(tenant, a, u!, (string?)body["name"], ConflictOf(req, body, "fail"));
                    if (a.Action == "createUploadSession" && a.ChildName != null)
                    {
                        string conflict = ConflictOf(req, body["item"] as JObject, "replace");
                        var denied = CheckTarget(tenant, a.Drive, a.Item, a.ChildName, conflict, null, out _);
                        if (denied != null) return denied;
                        string id = Guid.NewGuid().ToString("N");
                        // Sessions are never expired here despite the expirationDateTime reported;
                        // one is removed only when its last chunk arrives, whereas Graph discards
                        // an unfinished session once it expires.
                        sessions[id] = new UploadSession { UserId = u!.Id, DriveId = a.Drive.Id, ParentId = a.Item.Id, Name = a.ChildName, Conflict = conflict };
                        return Json(new JObject
                        {
                            ["uploadUrl"] = $"{tenant.Origin}/_api/v2.0/uploadSession/{id}",
                            ["expirationDateTime"] = DateTime.UtcNow.AddHours(1).ToString("o"),
                            ["nextExpectedRanges"] = new JArray("0-"),
                        });
                    }
                    if (a.Action == "copy" && a.ChildName == null)
                        return StartCopy(tenant, a, u!, body, ConflictOf(req, null, "fail"), copies);
                    var restore = Regex.Match(a.Action, "^versions/([^/]+)/restoreVersion$");
                    if (restore.Success && a.ChildName == null)
                        return RestoreVersion(tenant, a, u!, restore.Groups[1].Value);
                    if (a.Action == "invite" && a.ChildName == null)
                    {
                        // Granting access puts the person in the site's user information list.
                        var list = UserList(u!, a.Drive.SiteId ?? "personal-" + a.Drive.Id);
                        var granted = new JArray();
                        // No invitation mail is sent, and sendInvitation, message and
                        // requireSignIn are ignored; only addresses of existing tenant users are
                        // accepted, while Graph can also invite outside addresses.
                        foreach (var r in body["recipients"] as JArray ?? new JArray())
                        {
                            var who = tenant.FindUser((string?)r["email"] ?? "");
                            if (who == null || list == null) return Error(400, "invalidRequest", $"Cannot invite '{r["email"]}'.");
                            if (!list.Contains(who.Id)) list.Add(who.Id);
                            granted.Add(new JObject { ["id"] = Tenant.NewId(), ["roles"] = body["roles"], ["grantedTo"] = IdentitySet(tenant, who.Id) });
                        }
                        return Json(new JObject { ["value"] = granted });
                    }
                    return NotFound();
                }
            });

            app.MapPatch(pattern, async (HttpRequest req, string rest) =>
            {
                var body = await BodyAsync(req);
                lock (tenant)
                {
                    // An If-Match header is not checked here, unlike Graph, which answers 412 when
                    // the eTag no longer matches.
                    var (u, a, error) = Locate(tenant, req, rest);
                    if (error != null) return error;
                    if (a.ChildName != null) return NotFound();
                    if (a.Action == "") return MoveOrRename(tenant, a, u!, body, ConflictOf(req, null, "fail"));
                    if (a.Action == "listItem/fields") return PatchFields(tenant, a, u!, body);
                    return NotFound();
                }
            });
        }

        // Upload-session chunks: pre-authenticated, so no token is read.
        app.MapPut("/_api/v2.0/uploadSession/{id}", async (HttpRequest req, string id) =>
        {
            if (!sessions.TryGetValue(id, out var s)) return Error(404, "itemNotFound", "The upload session does not exist.");
            var range = Regex.Match(req.Headers.ContentRange.ToString(), @"^bytes (\d+)-(\d+)/(\d+)$");
            var bytes = await ReadBytesAsync(req);
            lock (s)
            {
                // Any chunk length is accepted as long as it starts where the data ends; Graph
                // requires every chunk but the last to be a multiple of 320 KiB.
                if (!range.Success || long.Parse(range.Groups[1].Value) != s.Data.Length || long.Parse(range.Groups[2].Value) - long.Parse(range.Groups[1].Value) + 1 != bytes.Length)
                    return Error(416, "invalidRange", $"Expected a Content-Range starting at {s.Data.Length}.");
                s.Data.Write(bytes);
                if (s.Data.Length < long.Parse(range.Groups[3].Value))
                    return Json(new JObject { ["expirationDateTime"] = DateTime.UtcNow.AddHours(1).ToString("o"), ["nextExpectedRanges"] = new JArray($"{s.Data.Length}-") }, 202);
            }
            sessions.TryRemove(id, out _);
            lock (tenant)
            {
                var d = tenant.Drives[s.DriveId];
                if (!d.Items.TryGetValue(s.ParentId, out var parent)) return NotFound();
                return PutFile(tenant, d, parent, s.Name, s.Data.ToArray(), tenant.FindUser(s.UserId)!, s.Conflict);
            }
        });

        // The copy monitor: pre-authenticated as well.
        app.MapGet("/_api/v2.0/monitor/{id}", (string id) =>
        {
            if (!copies.TryGetValue(id, out var job)) return NotFound();
            // percentageComplete jumps from 0 to 100 here; Graph reports progress in between while
            // the copy runs.
            var o = new JObject { ["status"] = job.Status, ["percentageComplete"] = job.Status == "completed" ? 100.0 : 0.0 };
            if (job.ResourceId != null) o["resourceId"] = job.ResourceId;
            if (job.Error != null) o["error"] = new JObject { ["code"] = "generalException", ["message"] = job.Error };
            return Json(o, job.Status == "inProgress" ? 202 : 200);
        });

        app.MapGet(Prefix + "/drives/{driveId}/items/{itemId}/listItem", (HttpRequest req, string driveId, string itemId) =>
        {
            lock (tenant)
            {
                var u = tenant.UserFromRequest(req);
                if (u == null) return Unauthorized();
                var i = FindItem(tenant, u, driveId, itemId, out var d);
                if (i == null || i.ParentId == null) return NotFound();
                var item = ItemJson(tenant, d!, i);
                return Json(new JObject
                {
                    ["id"] = item["sharepointIds"]!["listItemId"],
                    ["parentReference"] = new JObject { ["id"] = d!.ListId, ["siteId"] = item["sharepointIds"]!["siteId"] },
                    ["sharepointIds"] = item["sharepointIds"],
                    ["fields"] = FieldsJson(item, i),
                });
            }
        });

        app.MapGet(Prefix + "/sites/{siteId}/lists", (HttpRequest req, string siteId) =>
        {
            lock (tenant)
            {
                var u = tenant.UserFromRequest(req);
                if (u == null) return Unauthorized();
                if (UserList(u, siteId) == null) return NotFound();
                var lists = new JArray(tenant.Drives.Values.Where(d => (d.SiteId ?? "personal-" + d.Id) == siteId).Select(d => new JObject
                {
                    ["id"] = d.ListId, ["name"] = d.Name, ["displayName"] = d.Name,
                }));
                // Graph lists system lists only when "system" is selected.
                if (req.Query["$select"].ToString().Split(',').Contains("system"))
                    lists.Add(new JObject
                    {
                        ["id"] = Tenant.StableGuid("users:" + siteId), ["name"] = "users", ["displayName"] = "User Information List",
                        ["system"] = new JObject(),
                    });
                return Json(new JObject { ["value"] = lists });
            }
        });

        app.MapGet(Prefix + "/sites/{siteId}/lists/{listId}/columns", (HttpRequest req, string siteId, string listId) =>
        {
            lock (tenant)
            {
                var u = tenant.UserFromRequest(req);
                if (u == null) return Unauthorized();
                if (UserList(u, siteId) == null) return NotFound();
                var d = tenant.Drives.Values.FirstOrDefault(d => d.ListId == listId && (d.SiteId ?? "personal-" + d.Id) == siteId);
                return d == null ? NotFound() : Json(new JObject { ["value"] = d.Columns });
            }
        });

        // The user information list's items: one per user of the site, with the $filter Elsatra sends.
        app.MapGet(Prefix + "/sites/{siteId}/lists/{listId}/items/{lookupId?}", (HttpRequest req, string siteId, string listId, string? lookupId) =>
        {
            lock (tenant)
            {
                var u = tenant.UserFromRequest(req);
                if (u == null) return Unauthorized();
                var list = UserList(u, siteId);
                if (list == null || listId != Tenant.StableGuid("users:" + siteId)) return NotFound();
                var items = list.Select((id, n) => (Lookup: (n + 1).ToString(), User: tenant.FindUser(id)!)).Select(x => new JObject
                {
                    ["id"] = x.Lookup,
                    ["fields"] = new JObject { ["id"] = x.Lookup, ["EMail"] = x.User.Mail, ["UserName"] = x.User.Mail, ["Title"] = x.User.DisplayName },
                }).ToList();
                if (lookupId != null)
                    return items.FirstOrDefault(i => (string?)i["id"] == lookupId) is { } one ? Json(one) : NotFound();
                // Only one fields/{name} eq '{value}' comparison is understood, compared
                // case-insensitively, and no Prefer: HonorNonIndexedQueriesWarningMayFailRandomly
                // header is needed; Graph accepts fuller OData filters and refuses a filter on an
                // unindexed column unless that header is sent.
                var filter = Regex.Match(req.Query["$filter"].ToString(), @"^fields/(\w+) eq '((?:[^']|'')*)'$");
                if (req.Query.ContainsKey("$filter") && !filter.Success)
                    return Error(400, "invalidRequest", "Unsupported $filter.");
                if (filter.Success)
                    items = items.Where(i => string.Equals((string?)i["fields"]![filter.Groups[1].Value], filter.Groups[2].Value.Replace("''", "'"), StringComparison.OrdinalIgnoreCase)).ToList();
                int top = int.TryParse(req.Query["$top"], out var t) ? t : 200;
                // Items past $top are cut off with no @odata.nextLink, where Graph pages on.
                return Json(new JObject { ["value"] = new JArray(items.Take(top)) });
            }
        });
    }

    /// <summary>The signed-in user and the addressed item, or the error to answer.</summary>
    static (User? User, Address Address, IResult? Error) Locate(Tenant t, HttpRequest req, string rest)
    {
        var u = t.UserFromRequest(req);
        if (u == null) return (null, default, Unauthorized());
        var drive = FindDrive(t, u, (string?)req.RouteValues["driveId"] ?? u.DriveId);
        if (drive == null) return (u, default, NotFound());
        Item? item;
        if (rest.StartsWith("root"))
        {
            item = drive.Root;
            rest = rest[4..];
        }
        else if (rest.StartsWith("items/"))
        {
            int end = rest.IndexOfAny(new[] { '/', ':' }, 6);
            string id = end < 0 ? rest[6..] : rest[6..end];
            rest = end < 0 ? "" : rest[end..];
            item = id == "root" ? drive.Root : drive.Items.GetValueOrDefault(id);
        }
        else return (u, default, NotFound());
        if (item == null) return (u, default, NotFound());
        string? child = null;
        if (rest.StartsWith(":/"))
        {
            int end = rest.IndexOf(':', 2);
            child = end < 0 ? rest[2..] : rest[2..end];
            rest = end < 0 ? "" : rest[(end + 1)..];
            if (child.Length == 0 || child.Contains('/')) return (u, default, Error(400, "invalidRequest", "Only a name directly under the item is supported."));
        }
        // A visitor may read (and copy out of) a site, but not change it.
        if (t.IsVisitor(u, drive) && rest.Trim('/') != "copy") return (u, default, Error(403, "accessDenied", "Access denied."));
        return (u, new Address(drive, item, child, rest.Trim('/')), null);
    }

    static async Task<byte[]> ReadBytesAsync(HttpRequest req)
    {
        using var ms = new MemoryStream();
        await req.Body.CopyToAsync(ms);
        return ms.ToArray();
    }

    static string ConflictOf(HttpRequest req, JObject? body, string fallback) =>
        (string?)body?["@microsoft.graph.conflictBehavior"] ?? req.Query["@microsoft.graph.conflictBehavior"].FirstOrDefault() ?? fallback;

    internal static bool IsReadOnly(Tenant t, Drive d, Item i)
    {
        string path = t.PathOf(d, i);
        return d.ReadOnlyFolders.Any(f => path == "/" + f || path.StartsWith("/" + f + "/"));
    }

    static Item? ChildNamed(Tenant t, Drive d, Item parent, string name) =>
        t.Children(d, parent).FirstOrDefault(c => string.Equals(c.Name, name, StringComparison.OrdinalIgnoreCase));

    /// <summary>
    /// Checks that {name} may be written under parent with the given conflict behaviour (ignoring
    /// the item itself); on "rename" gives the free name to use.
    /// </summary>
    static IResult? CheckTarget(Tenant t, Drive d, Item parent, string name, string conflict, Item? self, out string finalName)
    {
        finalName = name;
        if (!parent.IsFolder) return Error(400, "invalidRequest", "The parent is not a folder.");
        if (IsReadOnly(t, d, parent)) return Error(403, "accessDenied", "Access denied.");
        if (string.IsNullOrWhiteSpace(name)) return Error(400, "invalidRequest", "A name is required.");
        var clash = ChildNamed(t, d, parent, name);
        if (clash == null || clash == self || conflict == "replace") return null;
        if (conflict != "rename") return Error(409, "nameAlreadyExists", $"The specified item name '{name}' already exists.");
        string stem = Path.GetFileNameWithoutExtension(name), ext = Path.GetExtension(name);
        for (int n = 1; ChildNamed(t, d, parent, finalName) != null; n++)
            finalName = $"{stem} {n}{ext}";
        return null;
    }

    static void RemoveTree(Drive d, Item i)
    {
        foreach (var c in d.Items.Values.Where(c => c.ParentId == i.Id).ToList())
            RemoveTree(d, c);
        d.Items.Remove(i.Id);
    }

    static bool IsWithin(Drive d, Item i, Item ancestor)
    {
        for (Item? cur = i; cur != null; cur = cur.ParentId == null ? null : d.Items[cur.ParentId])
            if (cur == ancestor) return true;
        return false;
    }

    /// <summary>Writes a file by name: a new file, or a new version of the one there.</summary>
    static IResult PutFile(Tenant t, Drive d, Item parent, string name, byte[] content, User u, string conflict)
    {
        var denied = CheckTarget(t, d, parent, name, conflict, null, out name);
        if (denied != null) return denied;
        var now = DateTimeOffset.UtcNow;
        var item = ChildNamed(t, d, parent, name);
        if (item is { IsFolder: true }) return Error(409, "nameAlreadyExists", $"A folder named '{name}' already exists.");
        bool created = item == null;
        if (item == null)
        {
            item = new Item { Id = Tenant.NewId(), DriveId = d.Id, ParentId = parent.Id, Name = name, Created = now, CreatedBy = u.Id };
            d.Items[item.Id] = item;
        }
        item.Content = content;
        item.Modified = now;
        item.ModifiedBy = u.Id;
        item.Versions.Add(new ItemVersion { Id = $"{item.Versions.Count + 1}.0", Content = content, Modified = now, ModifiedBy = u.Id });
        return Json(ItemJson(t, d, item), created ? 201 : 200);
    }

    static IResult CreateFolder(Tenant t, Address a, User u, string? name, string conflict)
    {
        var denied = CheckTarget(t, a.Drive, a.Item, name ?? "", conflict, null, out var finalName);
        if (denied != null) return denied;
        if (ChildNamed(t, a.Drive, a.Item, finalName) is { } old) RemoveTree(a.Drive, old);
        var now = DateTimeOffset.UtcNow;
        var folder = new Item { Id = Tenant.NewId(), DriveId = a.Drive.Id, ParentId = a.Item.Id, Name = finalName, IsFolder = true, Created = now, Modified = now, CreatedBy = u.Id, ModifiedBy = u.Id };
        a.Drive.Items[folder.Id] = folder;
        return Json(ItemJson(t, a.Drive, folder), 201);
    }

    static IResult MoveOrRename(Tenant t, Address a, User u, JObject body, string conflict)
    {
        var i = a.Item;
        if (i.ParentId == null) return Error(400, "invalidRequest", "The root cannot be moved or renamed.");
        if (IsReadOnly(t, a.Drive, i)) return Error(403, "accessDenied", "Access denied.");
        var parent = a.Drive.Items[i.ParentId];
        if (body["parentReference"] is JObject pr)
        {
            if ((string?)pr["driveId"] is { } driveId && driveId != a.Drive.Id)
                return Error(400, "invalidRequest", "Items cannot be moved between drives.");
            string destId = (string?)pr["id"] ?? "root";
            var dest = destId == "root" ? a.Drive.Root : a.Drive.Items.GetValueOrDefault(destId);
            if (dest == null) return NotFound();
            if (IsWithin(a.Drive, dest, i)) return Error(400, "invalidRequest", "A folder cannot be moved into itself.");
            parent = dest;
        }
        string name = (string?)body["name"] ?? i.Name;
        var denied = CheckTarget(t, a.Drive, parent, name, conflict, i, out name);
        if (denied != null) return denied;
        if (ChildNamed(t, a.Drive, parent, name) is { } old && old != i) RemoveTree(a.Drive, old);
        i.ParentId = parent.Id;
        i.Name = name;
        i.Modified = DateTimeOffset.UtcNow;
        i.ModifiedBy = u.Id;
        return Json(ItemJson(t, a.Drive, i));
    }

    static IResult StartCopy(Tenant t, Address a, User u, JObject body, string conflict, ConcurrentDictionary<string, CopyJob> copies)
    {
        if (a.Item.ParentId == null) return Error(400, "invalidRequest", "The root cannot be copied.");
        var pr = body["parentReference"] as JObject;
        var destDrive = pr == null ? a.Drive : FindDrive(t, u, (string?)pr["driveId"] ?? a.Drive.Id);
        string destId = (string?)pr?["id"] ?? a.Item.ParentId;
        var dest = destDrive == null ? null : destId == "root" ? destDrive.Root : destDrive.Items.GetValueOrDefault(destId);
        if (dest == null) return NotFound();
        if (destDrive == a.Drive && IsWithin(a.Drive, dest, a.Item)) return Error(400, "invalidRequest", "A folder cannot be copied into itself.");
        string name = (string?)body["name"] ?? a.Item.Name;
        var denied = CheckTarget(t, destDrive!, dest, name, conflict, null, out _);
        if (denied != null) return denied;

        // Graph queues the copy and answers at once; it runs a moment later, followed through the monitor.
        string id = Guid.NewGuid().ToString("N");
        var job = copies[id] = new CopyJob();
        _ = Task.Run(async () =>
        {
            // The copy always takes about 300 ms here, whatever its size.
            await Task.Delay(300);
            lock (t)
            {
                string finalName = name;
                if (!a.Drive.Items.ContainsKey(a.Item.Id) || !destDrive!.Items.ContainsKey(dest.Id)
                    || CheckTarget(t, destDrive, dest, name, conflict, null, out finalName) != null)
                {
                    job.Error = $"Copying '{name}' failed: the source or the destination is gone, or the name is taken.";
                    job.Status = "failed";
                    return;
                }
                if (ChildNamed(t, destDrive, dest, finalName) is { } old) RemoveTree(destDrive, old);
                job.ResourceId = CopyTree(a.Drive, a.Item, destDrive, dest.Id, finalName, u.Id).Id;
                job.Status = "completed";
            }
        });
        return Results.Accepted($"{t.Origin}/_api/v2.0/monitor/{id}");
    }

    static Item CopyTree(Drive from, Item src, Drive to, string parentId, string name, string userId)
    {
        var now = DateTimeOffset.UtcNow;
        var copy = new Item
        {
            Id = Tenant.NewId(), DriveId = to.Id, ParentId = parentId, Name = name, IsFolder = src.IsFolder, Content = src.Content,
            Created = now, Modified = now, CreatedBy = userId, ModifiedBy = userId,
        };
        // Only the current version travels with a copy.
        if (!copy.IsFolder) copy.Versions.Add(new ItemVersion { Id = "1.0", Content = src.Content, Modified = now, ModifiedBy = userId });
        var children = from.Items.Values.Where(c => c.ParentId == src.Id).ToList();
        to.Items[copy.Id] = copy;
        foreach (var c in children)
            CopyTree(from, c, to, copy.Id, c.Name, userId);
        return copy;
    }

    /// <summary>A restored version's content becomes the newest version.</summary>
    static IResult RestoreVersion(Tenant t, Address a, User u, string versionId)
    {
        var i = a.Item;
        var v = i.Versions.FirstOrDefault(x => x.Id == versionId);
        if (i.IsFolder || v == null) return NotFound();
        if (IsReadOnly(t, a.Drive, i)) return Error(403, "accessDenied", "Access denied.");
        var now = DateTimeOffset.UtcNow;
        i.Content = v.Content;
        i.Modified = now;
        i.ModifiedBy = u.Id;
        i.Versions.Add(new ItemVersion { Id = $"{i.Versions.Count + 1}.0", Content = v.Content, Modified = now, ModifiedBy = u.Id });
        return Results.NoContent();
    }

    static JObject FieldsJson(JObject item, Item i)
    {
        var fields = new JObject
        {
            ["id"] = item["sharepointIds"]!["listItemId"],
            ["FileLeafRef"] = i.Name,
            ["Created"] = item["createdDateTime"],
            ["Modified"] = item["lastModifiedDateTime"],
        };
        fields.Merge(i.Fields);
        return fields;
    }

    /// <summary>
    /// Sets list fields: a column by its name, a person column as {Name}LookupId; annotations
    /// ("...@odata.type") are accepted; unknown and read-only columns are refused.
    /// </summary>
    static IResult PatchFields(Tenant t, Address a, User u, JObject body)
    {
        var i = a.Item;
        if (i.ParentId == null) return NotFound();
        if (IsReadOnly(t, a.Drive, i)) return Error(403, "accessDenied", "Access denied.");
        var columns = a.Drive.Columns.OfType<JObject>().ToList();
        foreach (var p in body.Properties().Where(p => !p.Name.Contains('@')))
        {
            var col = columns.FirstOrDefault(c => (string?)c["name"] == p.Name && c["personOrGroup"] == null)
                ?? columns.FirstOrDefault(c => (string?)c["name"] + "LookupId" == p.Name && c["personOrGroup"] != null);
            if (col == null) return Error(400, "invalidRequest", $"Field '{p.Name}' is not recognized");
            if ((bool?)col["readOnly"] == true) return Error(400, "invalidRequest", $"Field '{p.Name}' is read-only");
        }
        foreach (var p in body.Properties().Where(p => !p.Name.Contains('@')))
        {
            if (p.Value.Type == JTokenType.Null) i.Fields.Remove(p.Name);
            else i.Fields[p.Name] = p.Value.DeepClone();
        }
        i.Modified = DateTimeOffset.UtcNow;
        i.ModifiedBy = u.Id;
        return Json(FieldsJson(ItemJson(t, a.Drive, i), i));
    }
}
