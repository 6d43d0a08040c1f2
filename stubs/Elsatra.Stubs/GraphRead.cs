// Replacement for Microsoft Graph v1.0, reading: the signed-in user (/me), drives and their items
// (metadata, children, content, preview, versions), the sites a user reaches and their libraries,
// directory users (search, photos) and search/query over every drive the user reaches.
using System.Text;
using Microsoft.AspNetCore.Http;
using Newtonsoft.Json.Linq;

namespace Elsatra.Stubs;

public static partial class Graph
{
    static partial void MapRead(WebApplication app, Tenant tenant)
    {
        // Every handler runs for the token's user, under the tenant's lock.
        IResult AsUser(HttpRequest req, Func<User, IResult> handle)
        {
            lock (tenant)
            {
                var u = tenant.UserFromRequest(req);
                return u == null ? Unauthorized() : handle(u);
            }
        }

        // OData $select: only the named properties, of the object or of each entry of "value".
        IResult Selected(JObject body, HttpRequest req)
        {
            string select = req.Query["$select"].ToString();
            if (select.Length == 0) return Json(body);
            var keep = select.Split(',').Select(s => s.Trim()).ToHashSet(StringComparer.OrdinalIgnoreCase);
            JObject Pick(JObject o) => new(o.Properties().Where(p => keep.Contains(p.Name)));
            return Json(body["value"] is JArray list
                ? new JObject { ["value"] = new JArray(list.OfType<JObject>().Select(Pick)) }
                : Pick(body));
        }

        JObject List(IEnumerable<JObject> entries) => new() { ["value"] = new JArray(entries) };

        // userPrincipalName is copied from mail here, whereas Graph returns the directory's own
        // user principal name, which need not equal the mail address.
        JObject UserJson(User u) => new()
        {
            ["id"] = u.Id, ["displayName"] = u.DisplayName, ["mail"] = u.Mail,
            ["userPrincipalName"] = u.Mail, ["jobTitle"] = u.JobTitle,
        };

        JObject SiteJson(Site s) => new()
        {
            ["id"] = s.Id, ["name"] = s.Name, ["displayName"] = s.DisplayName, ["webUrl"] = s.WebUrl,
            ["siteCollection"] = new JObject { ["hostname"] = new Uri(s.WebUrl).Host },
        };

        JObject DriveJson(Drive d) => new()
        {
            ["id"] = d.Id, ["name"] = d.Name, ["driveType"] = d.DriveType, ["webUrl"] = d.WebUrl,
            ["createdDateTime"] = d.Root.Created.UtcDateTime.ToString("o"),
            ["lastModifiedDateTime"] = d.Items.Values.Max(i => i.Modified).UtcDateTime.ToString("o"),
        };

        // Visitors count as reaching a site, so /me/followedSites lists every site the user is a
        // member or visitor of, while Graph lists only the sites the user has chosen to follow.
        IEnumerable<Site> SitesOf(User u) => tenant.Sites.Where(s => s.Members.Contains(u.Id) || s.Visitors.Contains(u.Id));

        // Words of a name or text, for word-prefix matching as Graph's search does.
        string[] Words(string text) =>
            new string(text.Select(c => char.IsLetterOrDigit(c) ? char.ToLowerInvariant(c) : ' ').ToArray())
                .Split(' ', StringSplitOptions.RemoveEmptyEntries);

        app.MapGet(Prefix + "/me", (HttpRequest req) => AsUser(req, u => Selected(UserJson(u), req)));

        // An item reached through the user's OneDrive root, a drive's root or a drive and item id.
        void MapItem(string verb, string suffix, Func<HttpRequest, Drive, Item, IResult> handle)
        {
            foreach (var pattern in new[] { "/me/drive/root", "/drives/{driveId}/root", "/drives/{driveId}/items/{itemId}" })
                app.MapMethods(Prefix + pattern + suffix, new[] { verb }, (HttpRequest req) => AsUser(req, u =>
                {
                    string driveId = req.RouteValues["driveId"] as string ?? u.DriveId;
                    var item = FindItem(tenant, u, driveId, req.RouteValues["itemId"] as string ?? "root", out var d);
                    return item == null ? NotFound() : handle(req, d!, item);
                }));
        }

        MapItem("GET", "", (req, d, i) => Selected(ItemJson(tenant, d, i), req));
        // All children come back in one response here; Graph pages a large folder and links the
        // next page with @odata.nextLink.
        MapItem("GET", "/children", (req, d, i) =>
            Selected(List(tenant.Children(d, i).Select(c => ItemJson(tenant, d, c))), req));
        // The bytes are sent in the response itself; Graph answers this request with 302 Found and
        // a redirect to a pre-authenticated download URL.
        MapItem("GET", "/content", (req, d, i) => i.IsFolder
            ? Error(400, "invalidRequest", "A folder has no content.")
            : Results.Bytes(i.Content, MimeType(i.Name)));
        MapItem("POST", "/preview", (req, d, i) => i.IsFolder
            ? Error(400, "invalidRequest", "Only files can be previewed.")
            : Json(new JObject { ["getUrl"] = $"{tenant.SiteUrlOf(d)}/_layouts/15/embed.aspx?UniqueId={i.Id}&action=embedview" }));
        MapItem("GET", "/versions", (req, d, i) => Selected(List(Enumerable.Reverse(i.Versions).Select(v => new JObject
        {
            ["id"] = v.Id,
            ["lastModifiedDateTime"] = v.Modified.UtcDateTime.ToString("o"),
            ["lastModifiedBy"] = IdentitySet(tenant, v.ModifiedBy),
            ["size"] = v.Content.Length,
        })), req));

        app.MapGet(Prefix + "/drives/{driveId}", (HttpRequest req, string driveId) => AsUser(req, u =>
            FindDrive(tenant, u, driveId) is { } d ? Selected(DriveJson(d), req) : NotFound()));

        // A member follows their sites, as SharePoint has them do on joining.
        app.MapGet(Prefix + "/me/followedSites", (HttpRequest req) => AsUser(req, u =>
            Selected(List(SitesOf(u).Select(SiteJson)), req)));

        // Site search, trimmed to the sites the user reaches; "*" finds them all.
        app.MapGet(Prefix + "/sites", (HttpRequest req) => AsUser(req, u =>
        {
            string q = req.Query["search"].ToString().Trim('*', ' ', '"');
            return Selected(List(SitesOf(u)
                .Where(s => s.Name.Contains(q, StringComparison.OrdinalIgnoreCase) || s.DisplayName.Contains(q, StringComparison.OrdinalIgnoreCase))
                .Select(SiteJson)), req);
        }));

        app.MapGet(Prefix + "/sites/{siteId}", (HttpRequest req, string siteId) => AsUser(req, u =>
            SitesOf(u).FirstOrDefault(s => s.Id == siteId) is { } s ? Selected(SiteJson(s), req) : NotFound()));

        app.MapGet(Prefix + "/sites/{siteId}/drives", (HttpRequest req, string siteId) => AsUser(req, u =>
            SitesOf(u).FirstOrDefault(s => s.Id == siteId) is { } s
                ? Selected(List(s.DriveIds.Select(id => DriveJson(tenant.Drives[id]))), req)
                : NotFound()));

        // Directory users of the caller's own organisation; $search matches word prefixes of the
        // named properties ("displayName:meg" OR "mail:meg"), as Graph's directory search does.
        app.MapGet(Prefix + "/users", (HttpRequest req) => AsUser(req, u =>
        {
            var users = tenant.Users.Where(x => x.TenantId == u.TenantId);
            string search = req.Query["$search"].ToString();
            if (search.Length > 0)
            {
                if (req.Headers["ConsistencyLevel"].ToString() != "eventual")
                    return Error(400, "Request_UnsupportedQuery",
                        "Request with $search query parameter only works through MSGraph with a special request header: 'ConsistencyLevel: eventual'");
                var clauses = System.Text.RegularExpressions.Regex.Matches(search, "\"(\\w+):([^\"]*)\"")
                    .Select(m => (Property: m.Groups[1].Value, Words: Words(m.Groups[2].Value))).ToList();
                bool Matches(User x, (string Property, string[] Words) c)
                {
                    string field = c.Property switch
                    {
                        "displayName" => x.DisplayName,
                        "mail" or "userPrincipalName" => x.Mail,
                        "jobTitle" => x.JobTitle,
                        _ => string.Empty,
                    };
                    var have = Words(field);
                    return c.Words.Length > 0 && c.Words.All(w => have.Any(h => h.StartsWith(w, StringComparison.Ordinal)));
                }
                users = search.Contains(" AND ", StringComparison.Ordinal)
                    ? users.Where(x => clauses.All(c => Matches(x, c)))
                    : users.Where(x => clauses.Any(c => Matches(x, c)));
            }
            // Only the first $top users are returned, with no @odata.nextLink; Graph pages on
            // through the rest.
            int top = int.TryParse(req.Query["$top"], out int n) ? n : 100;
            return Selected(List(users.Take(top).Select(UserJson)), req);
        }));

        app.MapGet(Prefix + "/users/{id}/photo/$value", (HttpRequest req, string id) => AsUser(req, u =>
        {
            var who = tenant.FindUser(id);
            if (who == null || who.TenantId != u.TenantId)
                return Error(404, "Request_ResourceNotFound", $"Resource '{id}' does not exist.");
            string? path = who.Photo == null ? null : Path.Combine(tenant.DataDir, "photos", who.Photo);
            return path != null && File.Exists(path)
                ? Results.Bytes(File.ReadAllBytes(path), MimeType(path))
                : Error(404, "ImageNotFound", "Exception of type 'Microsoft.Fast.Profile.Core.Exception.ImageNotFoundException' was thrown.");
        }));

        // search/query for driveItems: every term (KQL's default AND) must match a word of the
        // item's name or, for text files, of its content; "term*" matches a word's start.
        app.MapPost(Prefix + "/search/query", async (HttpRequest req) =>
        {
            var request = (await BodyAsync(req))["requests"]?[0];
            string queryString = (string?)request?["query"]?["queryString"] ?? string.Empty;
            int from = (int?)request?["from"] ?? 0, size = (int?)request?["size"] ?? 25;
            bool driveItems = request?["entityTypes"]?.Any(e => (string?)e == "driveItem") == true;
            // Only AND is dropped, so OR becomes a term every hit must contain, unlike KQL, where
            // OR joins alternatives.
            var terms = queryString.Split(' ', StringSplitOptions.RemoveEmptyEntries)
                .Where(t => t != "AND").Select(t => t.Trim('"').ToLowerInvariant()).Where(t => t.Length > 0).ToList();
            return AsUser(req, u =>
            {
                bool Hit(Item i)
                {
                    var words = Words(i.Name);
                    if (!i.IsFolder && (MimeType(i.Name).StartsWith("text/") || MimeType(i.Name) == "application/json"))
                        words = words.Concat(Words(Encoding.UTF8.GetString(i.Content))).ToArray();
                    return terms.All(t => t.EndsWith('*')
                        ? words.Any(w => w.StartsWith(t.TrimEnd('*'), StringComparison.Ordinal))
                        : words.Contains(t));
                }
                // Hits are ordered newest-modified first here; Graph ranks them by relevance.
                var hits = !driveItems || terms.Count == 0
                    ? new List<(Drive D, Item I)>()
                    : tenant.Drives.Values.Where(d => tenant.CanReach(u, d))
                        .SelectMany(d => d.Items.Values.Where(i => i.ParentId != null && Hit(i)).Select(i => (D: d, I: i)))
                        .OrderByDescending(h => h.I.Modified).ToList();
                var container = new JObject { ["total"] = hits.Count, ["moreResultsAvailable"] = from + size < hits.Count };
                if (hits.Count > 0)
                    container["hits"] = new JArray(hits.Skip(from).Take(size).Select((h, n) =>
                    {
                        var resource = ItemJson(tenant, h.D, h.I);
                        resource.AddFirst(new JProperty("@odata.type", "#microsoft.graph.driveItem"));
                        // summary is always empty here; Graph fills it with a snippet of the
                        // matched text.
                        return new JObject { ["hitId"] = h.I.Id, ["rank"] = from + n + 1, ["summary"] = string.Empty, ["resource"] = resource };
                    }));
                return Json(new JObject
                {
                    ["value"] = new JArray(new JObject
                    {
                        ["searchTerms"] = new JArray(terms.Select(t => t.TrimEnd('*'))),
                        ["hitsContainers"] = new JArray(container),
                    }),
                });
            });
        });
    }
}
