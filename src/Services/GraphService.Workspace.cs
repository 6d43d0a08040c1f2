using System.Net;
using Elsatra.Models;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace Elsatra.Services;

public partial class GraphService
{
    // Above this size a file is not downloaded for reading; the text handed on is capped too, so one
    // file cannot fill the model's context.
    private const long MaxReadBytes = 20 * 1024 * 1024;
    private const int MaxReadChars = 100_000;

    /// <summary>The signed-in user's display name.</summary>
    public async Task<string> GetMyDisplayNameAsync()
    {
        var me = await GetJsonAsync("/me?$select=displayName");
        return (string?)me["displayName"] ?? string.Empty;
    }

    /// <summary>A file's or folder's name; empty when the id names nothing (the caller then drops it).</summary>
    public async Task<string> GetItemNameAsync(string id)
    {
        try
        {
            var item = await GetJsonAsync(ParseNodeId(id).ItemPath + "?$select=name");
            return (string?)item["name"] ?? string.Empty;
        }
        catch (Exception ex) when (ex is ArgumentException || ex is GraphApiException { StatusCode: HttpStatusCode.NotFound })
        {
            return string.Empty;
        }
    }

    /// <summary>
    /// Where a Teams message can go, best first: people the user works with, then their teams whose
    /// name matches and, when asked, the channels of their teams that match.
    /// </summary>
    public async Task<List<TeamsTargetDto>> SearchTeamsTargetsAsync(string q, int top, bool includeChannels)
    {
        var targets = new List<TeamsTargetDto>();
        string term = (q ?? string.Empty).Replace("\"", string.Empty).Trim();
        if (term.Length == 0)
            return targets;

        foreach (var p in await SearchPeopleAsync(term, top, includeDirectory: false))
            targets.Add(new TeamsTargetDto("person", p.Id, p.DisplayName, p.JobTitle ?? p.Email,
                $"/api/users/{Uri.EscapeDataString(p.Id)}/photo", p.Email, string.Empty, string.Empty));

        foreach (var team in await GetAllPagesAsync("/me/joinedTeams?$select=id,displayName"))
        {
            string teamId = (string?)team["id"] ?? string.Empty, teamName = (string?)team["displayName"] ?? string.Empty;
            if (teamName.Contains(term, StringComparison.OrdinalIgnoreCase))
                targets.Add(new TeamsTargetDto("team", teamId, teamName, "Team", string.Empty, string.Empty, teamId, string.Empty));
            if (!includeChannels)
                continue;
            // A channel is named alone ("Launch") or with its team ("Marketing Launch").
            foreach (var ch in await GetAllPagesAsync($"/teams/{Uri.EscapeDataString(teamId)}/channels?$select=id,displayName"))
            {
                string name = (string?)ch["displayName"] ?? string.Empty;
                if (name.Contains(term, StringComparison.OrdinalIgnoreCase) || $"{teamName} {name}".Contains(term, StringComparison.OrdinalIgnoreCase))
                    targets.Add(new TeamsTargetDto("channel", (string?)ch["id"] ?? string.Empty, name, teamName, string.Empty, string.Empty,
                        teamId, (string?)ch["id"] ?? string.Empty));
            }
        }
        return targets.Take(top).ToList();
    }

    /// <summary>
    /// A file's text for the assistant, as JSON: {name, content, truncated}, or {error} for a file
    /// too large or of a kind that holds no text.
    /// </summary>
    public async Task<string> ReadFileContentAsync(string fileId)
    {
        var node = ParseNodeId(fileId);
        var item = await GetJsonAsync(node.ItemPath + "?$select=name,size,file");
        string name = (string?)item["name"] ?? string.Empty;
        long size = (long?)item["size"] ?? 0;
        string mime = (string?)item["file"]?["mimeType"] ?? string.Empty;
        if (item["file"] == null)
            return JsonConvert.SerializeObject(new { name, error = "This is a folder, not a file; use EnumerateFolder to list it." });
        if (size > MaxReadBytes)
            return JsonConvert.SerializeObject(new { name, error = $"The file is too large to read ({size / (1024 * 1024)} MB; the limit is {MaxReadBytes / (1024 * 1024)} MB)." });
        string ext = Path.GetExtension(name).ToLowerInvariant();
        bool text = mime.StartsWith("text/", StringComparison.OrdinalIgnoreCase) || mime is "application/json" or "application/xml"
            || ext is ".txt" or ".md" or ".csv" or ".json" or ".xml" or ".log";
        if (!text && !DocumentText.IsDocument(name))
            return JsonConvert.SerializeObject(new { name, error = $"Can't read text from a {(ext.Length > 0 ? ext : "file of this kind")} file." });

        using var response = await SendAsync(HttpMethod.Get, node.ItemPath + "/content");
        string content = DocumentText.Extract(name, await response.Content.ReadAsByteArrayAsync());
        bool truncated = content.Length > MaxReadChars;
        return JsonConvert.SerializeObject(new { name, content = truncated ? content[..MaxReadChars] : content, truncated });
    }

    /// <summary>Where a folder is, for a confirmation card: its source and its path from the root.</summary>
    public async Task<(string Source, string Path)> DescribeFolderAsync(string folderId)
    {
        var trail = await BuildFolderTrailAsync(folderId);
        string source = trail.Count > 0 && trail[0].Id == "onedrive" ? "OneDrive" : "SharePoint";
        return (source, string.Join(" / ", trail.Select(t => t.Name)));
    }

    /// <summary>
    /// People matching a name: those the user works with first, then (when asked) the rest of the
    /// directory, each once.
    /// </summary>
    public async Task<List<PersonDto>> SearchPeopleAsync(string name, int top, bool includeDirectory)
    {
        string term = (name ?? string.Empty).Replace("\"", string.Empty).Trim();
        if (term.Length == 0)
            return new List<PersonDto>();
        var people = await GetJsonAsync($"/me/people?$search={Uri.EscapeDataString("\"" + term + "\"")}&$top={top}");
        var found = (people["value"] as JArray ?? new JArray()).Select(p => new PersonDto(
            (string?)p["id"] ?? string.Empty,
            (string?)p["displayName"] ?? string.Empty,
            (string?)p["scoredEmailAddresses"]?.FirstOrDefault()?["address"] ?? (string?)p["userPrincipalName"] ?? string.Empty,
            (string?)p["userPrincipalName"] ?? string.Empty,
            (string?)p["jobTitle"])).ToList();
        if (includeDirectory)
            found.AddRange((await SearchUsersAsync(term))
                .Where(u => !found.Any(f => string.Equals(f.Email, u.Email, StringComparison.OrdinalIgnoreCase))));
        return found.Take(top).ToList();
    }

    /// <summary>
    /// A folder's children for the assistant, as JSON: each with its id, name, kind, size, date and
    /// an openUrl (the Office app's URI scheme for Office files, else the web address).
    /// </summary>
    public async Task<string> EnumerateFolderAsync(string folderId, int limit)
    {
        int take = Math.Clamp(limit, 1, 100);
        var children = await GetChildrenForApiAsync(folderId);
        var items = children.Take(take).Select(c => new
        {
            id = c.Id,
            name = c.Name,
            kind = c.Type,
            sizeBytes = c.Size,
            lastModified = c.DateModified,
            itemCount = c.ItemCount,
            folderId,
            openUrl = OpenUrl(c),
        });
        return JsonConvert.SerializeObject(new { folderId, total = children.Count, count = Math.Min(take, children.Count), truncated = children.Count > take, items });
    }

    // ms-word:ofe|u|<url> and the like open a file in its desktop Office app.
    private static string? OpenUrl(NodeDto n)
    {
        string? scheme = n.Type != "file" ? null : Path.GetExtension(n.Name).ToLowerInvariant() switch
        {
            ".docx" or ".doc" => "ms-word",
            ".xlsx" or ".xls" => "ms-excel",
            ".pptx" or ".ppt" => "ms-powerpoint",
            _ => null,
        };
        return scheme == null || n.WebUrl == null ? n.WebUrl : $"{scheme}:ofe|u|{n.WebUrl}";
    }

    /// <summary>The signed-in user's meetings in the next 24 hours, as JSON, soonest first.</summary>
    public async Task<string> GetUpcomingMeetingsAsync()
    {
        var now = DateTimeOffset.UtcNow;
        string window = $"startDateTime={Uri.EscapeDataString(now.ToString("o"))}&endDateTime={Uri.EscapeDataString(now.AddHours(24).ToString("o"))}";
        var events = await GetAllPagesAsync($"/me/calendarView?{window}&$orderby=start/dateTime&$top=50"
            + "&$select=subject,start,end,location,organizer,attendees,isOnlineMeeting,onlineMeeting,webLink");
        var meetings = events.Select(e => new
        {
            subject = (string?)e["subject"],
            start = GraphTime(e["start"]),
            end = GraphTime(e["end"]),
            location = (string?)e["location"]?["displayName"],
            organizer = (string?)e["organizer"]?["emailAddress"]?["name"],
            attendees = (e["attendees"] as JArray ?? new JArray())
                .Select(a => (string?)a["emailAddress"]?["name"] ?? (string?)a["emailAddress"]?["address"]).ToList(),
            joinUrl = (string?)e["onlineMeeting"]?["joinUrl"],
            webLink = (string?)e["webLink"],
        }).ToList();
        return JsonConvert.SerializeObject(new { from = now.ToString("o"), to = now.AddHours(24).ToString("o"), count = meetings.Count, meetings });
    }

    // Graph's dateTimeTimeZone ({dateTime, timeZone}; UTC unless a Prefer header asks otherwise) as ISO 8601.
    private static string? GraphTime(JToken? t)
    {
        string? dt = t?["dateTime"]?.Type == JTokenType.Date ? ((DateTime)t["dateTime"]!).ToString("s") : (string?)t?["dateTime"];
        if (dt == null) return null;
        return string.Equals((string?)t!["timeZone"], "UTC", StringComparison.OrdinalIgnoreCase) && !dt.EndsWith('Z') ? dt.Split('.')[0] + "Z" : dt;
    }
}
