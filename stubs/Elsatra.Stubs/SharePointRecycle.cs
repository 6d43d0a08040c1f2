// Replacement for SharePoint REST's site recycle bin (web/RecycleBin: list, restore) over the
// in-memory tenant: the entries Graph's delete (GraphRecycle.cs) put into the bin of the site at
// the request's path, for the user the bearer token names, who must be a member of that site.
using Microsoft.AspNetCore.Http;
using Newtonsoft.Json.Linq;

namespace Elsatra.Stubs;

public static partial class SharePoint
{
    static partial void MapRecycleBin(WebApplication app, Tenant tenant)
    {
        // Every site URL is two segments deep: /sites/{name}, /teams/{name} or /personal/{name}.
        app.MapGet("/{kind}/{name}/_api/web/RecycleBin", (HttpRequest req, string kind, string name) =>
        {
            lock (tenant)
            {
                var denied = OpenBin(tenant, req, kind, name, out var bin);
                if (denied != null) return denied;
                return Graph.Json(new JObject { ["value"] = new JArray(bin!.Select(e => EntryJson(tenant, e))) });
            }
        });

        app.MapPost("/{kind}/{name}/_api/web/RecycleBin('{id}')/restore", (HttpRequest req, string kind, string name, string id) =>
        {
            lock (tenant)
            {
                var denied = OpenBin(tenant, req, kind, name, out var bin);
                if (denied != null) return denied;
                var entry = bin!.FirstOrDefault(e => string.Equals(e.Id, id, StringComparison.OrdinalIgnoreCase));
                if (entry == null)
                    return BinError(404, "-2147024809, System.ArgumentException", "Value does not fall within the expected range.");
                var drive = tenant.Drives[entry.Item.DriveId];
                // A parent deleted since then is gone: the item comes back at the library's root.
                if (entry.Item.ParentId == null || !drive.Items.ContainsKey(entry.Item.ParentId))
                    entry.Item.ParentId = drive.Root.Id;
                var parent = drive.Items[entry.Item.ParentId];
                if (tenant.Children(drive, parent).Any(c => string.Equals(c.Name, entry.Item.Name, StringComparison.OrdinalIgnoreCase)))
                    return BinError(400, "-2130575257, Microsoft.SharePoint.SPException",
                        $"A file or folder with the name '{entry.Item.Name}' already exists at the original location.");
                drive.Items[entry.Item.Id] = entry.Item;
                foreach (var d in entry.Descendants) drive.Items[d.Id] = d;
                bin.Remove(entry);
                return Results.Ok(new { });
            }
        });
    }

    /// <summary>The recycle bin of the site at /{kind}/{name}, or the error answer when there is none or the user may not open it.</summary>
    private static IResult? OpenBin(Tenant tenant, HttpRequest req, string kind, string name, out List<RecycleEntry>? bin)
    {
        bin = null;
        var user = tenant.UserFromRequest(req);
        // The token must be one for this SharePoint host, not Graph's.
        string? aud = (string?)Tokens.Read(req.Headers.Authorization.ToString())?["aud"];
        if (user == null || aud?.TrimEnd('/') != tenant.Origin)
            return BinError(401, "-2147024891, System.UnauthorizedAccessException", "Access denied.");
        string sitePath = $"/{kind}/{name}";
        var drives = tenant.Drives.Values
            .Where(d => string.Equals(new Uri(tenant.SiteUrlOf(d)).AbsolutePath, sitePath, StringComparison.OrdinalIgnoreCase)).ToList();
        if (drives.Count == 0) return BinError(404, "-2147024894, System.IO.FileNotFoundException", "File Not Found.");
        // Visitors have no right to the site's recycle bin.
        if (!drives.Any(d => tenant.CanReach(user, d) && !tenant.IsVisitor(user, d)))
            return BinError(403, "-2147024891, System.UnauthorizedAccessException", "Access denied. You do not have permission to perform this action or access this resource.");
        string siteUrl = tenant.SiteUrlOf(drives[0]);
        if (!tenant.RecycleBins.TryGetValue(siteUrl, out bin)) tenant.RecycleBins[siteUrl] = bin = new List<RecycleEntry>();
        return null;
    }

    private static JObject EntryJson(Tenant tenant, RecycleEntry e)
    {
        var by = tenant.FindUser(e.DeletedBy);
        long size = e.Item.IsFolder ? e.Descendants.Where(d => !d.IsFolder).Sum(d => (long)d.Content.Length) : e.Item.Content.Length;
        return new JObject
        {
            ["Id"] = e.Id,
            ["LeafName"] = e.Item.Name,
            ["DirName"] = e.DirName,
            ["DeletedDate"] = e.Deleted.UtcDateTime.ToString("yyyy-MM-ddTHH:mm:ssZ"),
            ["DeletedByName"] = by?.DisplayName ?? "",
            ["DeletedByEmail"] = by?.Mail ?? "",
            // SharePoint writes Int64 values as strings; ItemType 1 is a file, 5 a folder.
            ["Size"] = size.ToString(),
            ["ItemType"] = e.Item.IsFolder ? 5 : 1,
        };
    }

    /// <summary>SharePoint's error shape (odata=nometadata).</summary>
    private static IResult BinError(int status, string code, string message) =>
        Graph.Json(new JObject { ["odata.error"] = new JObject { ["code"] = code, ["message"] = new JObject { ["lang"] = "en-US", ["value"] = message } } }, status);
}
