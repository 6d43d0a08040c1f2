// Replacement for Microsoft Graph v1.0, people, calendar and teams: the user's calendar view (the
// tenant's events, timed relative to when the server started), the people they work with, the
// teams they joined and those teams' channels.
using Microsoft.AspNetCore.Http;
using Newtonsoft.Json.Linq;

namespace Elsatra.Stubs;

public static partial class Graph
{
    static partial void MapWorkspace(WebApplication app, Tenant tenant)
    {
        // Event times in tenants.json are hours from now; "now" is fixed once, at start.
        var epoch = DateTimeOffset.UtcNow;

        IResult AsUser(HttpRequest req, Func<User, IResult> handle)
        {
            lock (tenant)
            {
                var u = tenant.UserFromRequest(req);
                return u == null ? Unauthorized() : handle(u);
            }
        }

        JObject List(IEnumerable<JToken> entries) => new() { ["value"] = new JArray(entries) };
        // Times are always given in UTC; a Prefer: outlook.timezone header, which Graph honours
        // for start and end, is ignored.
        JObject DateTimeTimeZone(DateTimeOffset t) => new() { ["dateTime"] = t.UtcDateTime.ToString("yyyy-MM-ddTHH:mm:ss.fffffff"), ["timeZone"] = "UTC" };
        JObject Address(string mail) => new() { ["emailAddress"] = new JObject { ["name"] = tenant.FindUser(mail)?.DisplayName ?? mail, ["address"] = mail } };
        IEnumerable<User?> Participants(JToken e) =>
            new[] { tenant.FindUser((string)e["userId"]!) }.Concat(e["attendees"]?.Select(a => tenant.FindUser((string)a!)) ?? []);
        int Top(HttpRequest req, int fallback) => int.TryParse(req.Query["$top"], out int n) ? n : fallback;

        // Events the user organises or attends that overlap [startDateTime, endDateTime), by start.
        app.MapGet(Prefix + "/me/calendarView", (HttpRequest req) => AsUser(req, u =>
        {
            if (!DateTimeOffset.TryParse(req.Query["startDateTime"], out var from) || !DateTimeOffset.TryParse(req.Query["endDateTime"], out var to))
                return Error(400, "ErrorInvalidParameter", "This request requires a time window specified by the query string parameters StartDateTime and EndDateTime.");
            var events = tenant.Events.Select((e, n) =>
            {
                var organizer = tenant.FindUser((string)e["userId"]!)!;
                var attendees = e["attendees"]?.Select(a => (string)a!).ToList() ?? new();
                var start = epoch.AddHours((double)e["startInHours"]!);
                return (Organizer: organizer, Attendees: attendees, Start: start, End: start.AddMinutes((double)e["minutes"]!), Spec: e, N: n);
            })
            .Where(e => e.Organizer.Id == u.Id || e.Attendees.Contains(u.Mail, StringComparer.OrdinalIgnoreCase))
            .Where(e => e.Start < to && e.End > from)
            .OrderBy(e => e.Start)
            .Take(Top(req, 10))
            .Select(e => new JObject
            {
                ["id"] = Tenant.StableId("event" + e.N),
                ["subject"] = (string?)e.Spec["subject"],
                ["start"] = DateTimeTimeZone(e.Start),
                ["end"] = DateTimeTimeZone(e.End),
                ["location"] = new JObject { ["displayName"] = (string?)e.Spec["location"] ?? "" },
                ["organizer"] = Address(e.Organizer.Mail),
                ["attendees"] = new JArray(e.Attendees.Select(a =>
                {
                    var x = Address(a);
                    x["type"] = "required";
                    return x;
                })),
                ["isOnlineMeeting"] = false,
                ["webLink"] = $"{tenant.Origin}/owa/?itemid={Tenant.StableId("event" + e.N)}",
            });
            return Json(List(events));
        }));

        // The people a user works with: those of their organisation who share a site or a team with
        // them, or a meeting. $search matches word starts of the name or the address.
        app.MapGet(Prefix + "/me/people", (HttpRequest req) => AsUser(req, u =>
        {
            bool Together(User x) =>
                tenant.Sites.Any(s => s.Members.Contains(u.Id) && s.Members.Contains(x.Id))
                || tenant.Teams.Any(t => t.Members.Contains(u.Id) && t.Members.Contains(x.Id))
                || tenant.Events.Any(e => Participants(e).Contains(u) && Participants(e).Contains(x));
            string[] Words(string text) =>
                new string(text.Select(c => char.IsLetterOrDigit(c) ? char.ToLowerInvariant(c) : ' ').ToArray())
                    .Split(' ', StringSplitOptions.RemoveEmptyEntries);
            var terms = Words(req.Query["$search"].ToString());
            // People come in the tenant's user order, each with a fixed relevanceScore of 8.0;
            // Graph orders them by its own relevance ranking and scores each address.
            var people = tenant.Users
                .Where(x => x.Id != u.Id && x.TenantId == u.TenantId && Together(x))
                .Where(x => terms.All(t => Words(x.DisplayName + " " + x.Mail).Any(w => w.StartsWith(t, StringComparison.Ordinal))))
                .Take(Top(req, 10))
                .Select(x => new JObject
                {
                    ["id"] = x.Id, ["displayName"] = x.DisplayName, ["jobTitle"] = x.JobTitle, ["userPrincipalName"] = x.Mail,
                    ["scoredEmailAddresses"] = new JArray(new JObject { ["address"] = x.Mail, ["relevanceScore"] = 8.0 }),
                    ["personType"] = new JObject { ["class"] = "Person", ["subclass"] = "OrganizationUser" },
                });
            return Json(List(people));
        }));

        // description is always null here, where Graph returns the team's description.
        app.MapGet(Prefix + "/me/joinedTeams", (HttpRequest req) => AsUser(req, u =>
            Json(List(tenant.Teams.Where(t => t.Members.Contains(u.Id)).Select(t => new JObject
            {
                ["id"] = t.Id, ["displayName"] = t.DisplayName, ["description"] = null, ["tenantId"] = t.TenantId,
            })))));

        app.MapGet(Prefix + "/teams/{teamId}/channels", (HttpRequest req, string teamId) => AsUser(req, u =>
        {
            var team = tenant.Teams.FirstOrDefault(t => t.Id == teamId);
            if (team == null) return Error(404, "NotFound", $"No team found with Group Id {teamId}");
            if (!team.Members.Contains(u.Id)) return Error(403, "Forbidden", "The user is not a member of this team.");
            // membershipType is always standard here; Graph also reports private and shared
            // channels.
            return Json(List(team.Channels.Select(c => new JObject
            {
                ["id"] = c["id"]!.DeepClone(), ["displayName"] = c["displayName"]!.DeepClone(), ["membershipType"] = "standard",
            })));
        }));
    }
}
