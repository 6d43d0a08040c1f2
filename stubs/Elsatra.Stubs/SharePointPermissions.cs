// Replacement for SharePoint REST, effective permissions: what the token's user may do in a library
// (web/lists(guid'...')/EffectiveBasePermissions) or a folder (web/GetFolderByServerRelativeUrl(
// '...')/ListItemAllFields/EffectiveBasePermissions), from the tenant: full rights in a drive the
// user reaches, read-only (no add, edit or delete) in and under a library's readOnlyFolders.
using System.Text.RegularExpressions;
using Microsoft.AspNetCore.Http;
using Newtonsoft.Json.Linq;

namespace Elsatra.Stubs;

public static partial class SharePoint
{
    static partial void MapPermissions(WebApplication app, Tenant tenant)
    {
        // SPBasePermissions as SharePoint sends them: Full Control, and Read (ViewListItems,
        // OpenItems, ... without AddListItems 2, EditListItems 4, DeleteListItems 8).
        var full = new JObject { ["High"] = "2147483647", ["Low"] = "4294967295" };
        var read = new JObject { ["High"] = "176", ["Low"] = "138612833" };

        IResult Fail(int status, string code, string message) => Results.Content(new JObject
        {
            ["odata.error"] = new JObject { ["code"] = code, ["message"] = new JObject { ["lang"] = "en-US", ["value"] = message } },
        }.ToString(Newtonsoft.Json.Formatting.None), "application/json", null, status);

        app.MapGet("/{kind}/{site}/_api/web/{**rest:regex(EffectiveBasePermissions$)}", (HttpRequest req, string kind, string site) =>
        {
            var claims = Tokens.Read(req.Headers.Authorization.ToString());
            if ((string?)claims?["aud"] is not { } aud || aud.TrimEnd('/') != tenant.Origin)
                return Fail(401, "-2147024891, System.UnauthorizedAccessException", "The token is not for this SharePoint host.");
            string siteUrl = $"{tenant.Origin}/{kind}/{site}";
            string rest = req.Path.Value![(req.Path.Value!.IndexOf("/_api/web/", StringComparison.Ordinal) + "/_api/web/".Length)..];
            lock (tenant)
            {
                var u = tenant.UserFromRequest(req);
                if (u == null)
                    return Fail(401, "-2147024891, System.UnauthorizedAccessException", "Access denied.");
                var drives = tenant.Drives.Values.Where(d => tenant.SiteUrlOf(d) == siteUrl).ToList();

                var list = Regex.Match(rest, @"^lists\(guid'([0-9a-fA-F-]+)'\)/EffectiveBasePermissions$");
                if (list.Success)
                {
                    var d = drives.FirstOrDefault(x => string.Equals(x.ListId, list.Groups[1].Value, StringComparison.OrdinalIgnoreCase));
                    if (d == null)
                        return Fail(404, "-1, System.ArgumentException", "List does not exist.");
                    return tenant.CanReach(u, d) ? Graph.Json(tenant.IsVisitor(u, d) ? read : full) : Fail(403, "-2147024891, System.UnauthorizedAccessException", "Access denied.");
                }

                var folder = Regex.Match(rest, @"^GetFolderByServerRelativeUrl\('(.*)'\)/ListItemAllFields/EffectiveBasePermissions$");
                if (!folder.Success)
                    return Fail(400, "-1, Microsoft.SharePoint.Client.InvalidClientQueryException", "Unsupported request.");
                string path = folder.Groups[1].Value.Replace("''", "'").TrimEnd('/');
                foreach (var d in drives)
                {
                    string libPath = Uri.UnescapeDataString(new Uri(d.WebUrl).AbsolutePath);
                    if (!path.StartsWith(libPath + "/", StringComparison.OrdinalIgnoreCase) && !path.Equals(libPath, StringComparison.OrdinalIgnoreCase))
                        continue;
                    if (!tenant.CanReach(u, d))
                        return Fail(403, "-2147024891, System.UnauthorizedAccessException", "Access denied.");
                    // Walk the folder names down from the library's root.
                    string rel = path[libPath.Length..].Trim('/');
                    var item = d.Root;
                    foreach (var name in rel.Split('/', StringSplitOptions.RemoveEmptyEntries))
                    {
                        item = tenant.Children(d, item).FirstOrDefault(c => c.IsFolder && string.Equals(c.Name, name, StringComparison.OrdinalIgnoreCase));
                        if (item == null)
                            return Fail(404, "-2147024894, System.IO.FileNotFoundException", "File Not Found.");
                    }
                    bool readOnly = tenant.IsVisitor(u, d) || Graph.IsReadOnly(tenant, d, item);
                    return Graph.Json(readOnly ? read : full);
                }
                return Fail(404, "-2147024894, System.IO.FileNotFoundException", "File Not Found.");
            }
        });
    }
}
