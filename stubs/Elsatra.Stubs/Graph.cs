// Replacement for Microsoft Graph v1.0 (the endpoints Elsatra calls only), over the in-memory
// tenant, for the user whom the bearer token names. Its routes are split over Graph*.cs (reading;
// writing; deleting; people, calendar and teams); this file holds what they share: the item
// JSON, the lookups and the error shape.
using Microsoft.AspNetCore.Http;
using Newtonsoft.Json.Linq;

namespace Elsatra.Stubs;

public static partial class Graph
{
    public const string Prefix = "/v1.0";

    public static void Map(WebApplication app, Tenant tenant)
    {
        MapRead(app, tenant);
        MapWrite(app, tenant);
        MapWorkspace(app, tenant);
        MapRecycle(app, tenant);
    }

    static partial void MapRead(WebApplication app, Tenant tenant);
    static partial void MapWrite(WebApplication app, Tenant tenant);
    static partial void MapWorkspace(WebApplication app, Tenant tenant);
    static partial void MapRecycle(WebApplication app, Tenant tenant);

    public static IResult Json(JToken body, int status = 200) =>
        Results.Content(body.ToString(Newtonsoft.Json.Formatting.None), "application/json", null, status);

    public static IResult Error(int status, string code, string message) =>
        Json(new JObject { ["error"] = new JObject { ["code"] = code, ["message"] = message } }, status);

    public static IResult Unauthorized() => Error(401, "InvalidAuthenticationToken", "Access token is empty or invalid.");

    public static IResult NotFound() => Error(404, "itemNotFound", "The resource could not be found.");

    public static async Task<JObject> BodyAsync(HttpRequest req)
    {
        using var reader = new StreamReader(req.Body);
        string text = await reader.ReadToEndAsync();
        return string.IsNullOrWhiteSpace(text) ? new JObject() : JObject.Parse(text);
    }

    /// <summary>The drive, when the user may reach it.</summary>
    public static Drive? FindDrive(Tenant t, User u, string driveId) =>
        t.Drives.TryGetValue(driveId, out var d) && t.CanReach(u, d) ? d : null;

    /// <summary>An item of a reachable drive; "root" names the drive's root.</summary>
    public static Item? FindItem(Tenant t, User u, string driveId, string itemId, out Drive? drive)
    {
        drive = FindDrive(t, u, driveId);
        if (drive == null) return null;
        if (itemId == "root") return drive.Root;
        return drive.Items.TryGetValue(itemId, out var i) ? i : null;
    }

    public static string MimeType(string name) => Path.GetExtension(name).ToLowerInvariant() switch
    {
        ".txt" or ".md" => "text/plain",
        ".csv" => "text/csv",
        ".json" => "application/json",
        ".pdf" => "application/pdf",
        ".png" => "image/png",
        ".docx" => "application/vnd.openxmlformats-officedocument.wordprocessingml.document",
        ".xlsx" => "application/vnd.openxmlformats-officedocument.spreadsheetml.sheet",
        ".pptx" => "application/vnd.openxmlformats-officedocument.presentationml.presentation",
        _ => "application/octet-stream",
    };

    public static JObject IdentitySet(Tenant t, string userId)
    {
        var u = t.FindUser(userId);
        return new JObject { ["user"] = new JObject { ["id"] = userId, ["displayName"] = u?.DisplayName ?? "", ["email"] = u?.Mail ?? "" } };
    }

    /// <summary>A file's size, or a folder's: all the files under it, as Graph counts it.</summary>
    public static long TreeSize(Tenant t, Drive d, Item i) =>
        i.IsFolder ? t.Children(d, i).Sum(c => TreeSize(t, d, c)) : i.Content.Length;

    /// <summary>A driveItem in Graph's shape.</summary>
    public static JObject ItemJson(Tenant t, Drive d, Item i)
    {
        string path = t.PathOf(d, i);
        string webUrl = d.WebUrl + (i.ParentId == null ? "" : string.Join("/", path.Split('/').Select(Uri.EscapeDataString)));
        var o = new JObject
        {
            ["id"] = i.Id,
            ["name"] = i.ParentId == null ? "root" : i.Name,
            ["size"] = TreeSize(t, d, i),
            ["createdDateTime"] = i.Created.UtcDateTime.ToString("o"),
            ["lastModifiedDateTime"] = i.Modified.UtcDateTime.ToString("o"),
            ["webUrl"] = webUrl,
            ["webDavUrl"] = webUrl,
            ["createdBy"] = IdentitySet(t, i.CreatedBy),
            ["lastModifiedBy"] = IdentitySet(t, i.ModifiedBy),
        };
        if (i.ParentId != null)
        {
            var parent = d.Items[i.ParentId];
            string parentPath = t.PathOf(d, parent);
            o["parentReference"] = new JObject
            {
                ["driveId"] = d.Id,
                ["driveType"] = d.DriveType,
                ["id"] = parent.Id,
                ["path"] = $"/drives/{d.Id}/root:" + (parentPath == "/" ? "" : string.Join("/", parentPath.Split('/').Select(Uri.EscapeDataString))),
            };
        }
        else
        {
            o["root"] = new JObject();
            o["parentReference"] = new JObject { ["driveId"] = d.Id, ["driveType"] = d.DriveType };
        }
        // The site that holds a library (the id of the site resource).
        if (d.SiteId != null)
            ((JObject)o["parentReference"]!)["siteId"] = d.SiteId;
        if (i.IsFolder)
            o["folder"] = new JObject { ["childCount"] = t.Children(d, i).Count() };
        else
            o["file"] = new JObject { ["mimeType"] = MimeType(i.Name) };
        // This siteId for a drive without a site is a made-up "personal-" plus the drive id,
        // unlike Graph, which gives the real site's identifier.
        o["sharepointIds"] = new JObject
        {
            ["siteId"] = d.SiteId ?? "personal-" + d.Id,
            ["siteUrl"] = t.SiteUrlOf(d),
            ["listId"] = d.ListId,
            ["listItemId"] = i.ParentId == null ? null : (d.Items.Keys.ToList().IndexOf(i.Id) + 1).ToString(),
        };
        return o;
    }
}
