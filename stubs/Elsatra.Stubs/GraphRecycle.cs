// Replacement for Microsoft Graph's drive item delete: the item and everything under it leave the
// drive and go, as one entry, to the recycle bin of the SharePoint site behind the drive (which
// SharePointRecycle.cs lists and restores).
using Microsoft.AspNetCore.Http;

namespace Elsatra.Stubs;

public static partial class Graph
{
    static partial void MapRecycle(WebApplication app, Tenant tenant)
    {
        // An If-Match header is ignored here; Graph answers 412 Precondition Failed when the given
        // eTag no longer matches the item.
        app.MapDelete(Prefix + "/drives/{driveId}/items/{itemId}", (HttpRequest req, string driveId, string itemId) =>
        {
            lock (tenant)
            {
                var user = tenant.UserFromRequest(req);
                if (user == null) return Unauthorized();
                var item = FindItem(tenant, user, driveId, itemId, out var drive);
                if (item == null || drive == null) return NotFound();
                if (item.ParentId == null) return Error(400, "invalidRequest", "The root of a drive cannot be deleted.");
                if (IsReadOnly(tenant, drive, item) || tenant.IsVisitor(user, drive)) return Error(403, "accessDenied", "Access denied.");

                var parentPath = tenant.PathOf(drive, drive.Items[item.ParentId!]);
                var entry = new RecycleEntry
                {
                    Id = Guid.NewGuid().ToString(), Item = item, DeletedBy = user.Id, Deleted = DateTimeOffset.UtcNow,
                    DirName = (Uri.UnescapeDataString(new Uri(drive.WebUrl).AbsolutePath) + (parentPath == "/" ? "" : parentPath)).TrimStart('/'),
                };
                var pending = new Stack<Item>(tenant.Children(drive, item));
                while (pending.Count > 0)
                {
                    var next = pending.Pop();
                    entry.Descendants.Add(next);
                    foreach (var c in tenant.Children(drive, next)) pending.Push(c);
                }
                drive.Items.Remove(item.Id);
                foreach (var d in entry.Descendants) drive.Items.Remove(d.Id);

                string siteUrl = tenant.SiteUrlOf(drive);
                if (!tenant.RecycleBins.TryGetValue(siteUrl, out var bin)) tenant.RecycleBins[siteUrl] = bin = new List<RecycleEntry>();
                bin.Add(entry);
                return Results.NoContent();
            }
        });
    }
}
