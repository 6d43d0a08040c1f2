// The stand-in's in-memory tenant: users, their OneDrives, SharePoint sites and libraries, teams
// and calendar events, loaded from stubs/data (tenants.json, and drives/<driveId>/ as folders of
// files). Every handler locks the Tenant while it reads or changes it.
using System.Security.Cryptography;
using System.Text;
using Microsoft.AspNetCore.Http;
using Newtonsoft.Json.Linq;

namespace Elsatra.Stubs;

public sealed class User
{
    public string Id = "";
    public string TenantId = "";
    public string DisplayName = "";
    public string Mail = "";
    public string JobTitle = "";
    public string DriveId = "";
    public string? Photo;
}

public sealed class Site
{
    public string Id = "";
    public string TenantId = "";
    public string Name = "";
    public string DisplayName = "";
    public string Type = "site";
    public string WebUrl = "";
    public List<string> Members = new();
    /// <summary>Read-only visitors: they see the site's libraries but change nothing there.</summary>
    public List<string> Visitors = new();
    public List<string> DriveIds = new();
}

public sealed class Drive
{
    public string Id = "";
    public string Name = "";
    public string DriveType = "personal";
    public string? OwnerId;
    public string? SiteId;
    public string ListId = "";
    public string WebUrl = "";
    public List<string> ReadOnlyFolders = new();
    public JArray Columns = new();
    public Item Root = null!;
    public Dictionary<string, Item> Items = new();
}

public sealed class ItemVersion
{
    public string Id = "";
    public byte[] Content = Array.Empty<byte>();
    public DateTimeOffset Modified;
    public string ModifiedBy = "";
}

public sealed class Item
{
    public string Id = "";
    public string DriveId = "";
    public string? ParentId;
    public string Name = "";
    public bool IsFolder;
    public byte[] Content = Array.Empty<byte>();
    public DateTimeOffset Created;
    public DateTimeOffset Modified;
    public string CreatedBy = "";
    public string ModifiedBy = "";
    public List<ItemVersion> Versions = new();
    public JObject Fields = new();
}

public sealed class RecycleEntry
{
    public string Id = "";
    public Item Item = null!;
    public List<Item> Descendants = new();
    public string DeletedBy = "";
    public DateTimeOffset Deleted;
    /// <summary>The folder it was deleted from, server-relative without the leading slash (SharePoint's DirName).</summary>
    public string DirName = "";
}

public sealed class Team
{
    public string Id = "";
    public string TenantId = "";
    public string DisplayName = "";
    public List<string> Members = new();
    public JArray Channels = new();
}

public sealed class Tenant
{
    public string Origin = "";
    public List<User> Users = new();
    public List<Site> Sites = new();
    public Dictionary<string, Drive> Drives = new();
    public List<Team> Teams = new();
    public JArray Events = new();
    public string DataDir = "";

    /// <summary>Recycle bins, keyed by the site URL (a personal drive is a site of its own).</summary>
    public Dictionary<string, List<RecycleEntry>> RecycleBins = new();

    public static Tenant Load(string dataDir, string origin)
    {
        var t = new Tenant { Origin = origin, DataDir = dataDir };
        var doc = JObject.Parse(File.ReadAllText(Path.Combine(dataDir, "tenants.json")));
        foreach (var x in doc["users"]!)
        {
            var u = new User
            {
                Id = (string)x["id"]!, TenantId = (string)x["tenantId"]!, DisplayName = (string)x["displayName"]!,
                Mail = (string)x["mail"]!, JobTitle = (string?)x["jobTitle"] ?? "", DriveId = (string)x["drive"]!,
                Photo = (string?)x["photo"],
            };
            t.Users.Add(u);
            // The personal site path takes only the part of the mail before '@'; SharePoint Online
            // names a OneDrive after the whole sign-in name, with '@' and '.' turned into '_'.
            t.LoadDrive(u.DriveId, "OneDrive", "personal", $"{origin}/personal/{u.Mail.Split('@')[0]}/Documents", x, ownerId: u.Id);
        }
        foreach (var x in doc["sites"] ?? new JArray())
        {
            var s = new Site
            {
                Id = (string)x["id"]!, TenantId = (string)x["tenantId"]!, Name = (string)x["name"]!,
                DisplayName = (string)x["displayName"]!, Type = (string?)x["type"] ?? "site",
                Members = x["members"]!.Select(m => (string)m!).ToList(),
                Visitors = x["visitors"]?.Select(m => (string)m!).ToList() ?? new(),
            };
            s.WebUrl = $"{origin}/{(s.Type == "team" ? "teams" : "sites")}/{s.Name}";
            foreach (var lib in x["libraries"]!)
            {
                string driveId = (string)lib["driveId"]!;
                string libName = (string)lib["name"]!;
                t.LoadDrive(driveId, libName, "documentLibrary", $"{s.WebUrl}/{Uri.EscapeDataString(libName)}", lib, siteId: s.Id);
                s.DriveIds.Add(driveId);
            }
            t.Sites.Add(s);
        }
        t.LoadEarlierVersions(doc["versions"]);
        foreach (var x in doc["teams"] ?? new JArray())
            t.Teams.Add(new Team
            {
                Id = (string)x["id"]!, TenantId = (string)x["tenantId"]!, DisplayName = (string)x["displayName"]!,
                Members = x["members"]!.Select(m => (string)m!).ToList(), Channels = (JArray)x["channels"]!,
            });
        t.Events = (JArray?)doc["events"] ?? new JArray();
        return t;
    }

    private void LoadDrive(string driveId, string name, string driveType, string webUrl, JToken spec, string? ownerId = null, string? siteId = null)
    {
        var d = new Drive
        {
            Id = driveId, Name = name, DriveType = driveType, OwnerId = ownerId, SiteId = siteId, WebUrl = webUrl,
            ListId = StableGuid("list:" + driveId),
            ReadOnlyFolders = spec["readOnlyFolders"]?.Select(f => (string)f!).ToList() ?? new(),
            Columns = (JArray?)spec["columns"] ?? new JArray(),
        };
        // Every drive root gets this same fixed time for both Created and Modified, while a real
        // drive root carries its own times.
        var when = new DateTimeOffset(2026, 1, 5, 9, 0, 0, TimeSpan.Zero);
        d.Root = new Item { Id = "root-" + driveId, DriveId = driveId, Name = "root", IsFolder = true, Created = when, Modified = when };
        d.Items[d.Root.Id] = d.Root;
        Drives[driveId] = d;
        var dir = Path.Combine(DataDir, "drives", driveId);
        if (Directory.Exists(dir)) LoadFolder(d, d.Root, dir, "", ownerId ?? "");
    }

    /// <summary>
    /// Earlier versions of some files ("versions" in tenants.json), a day apart before the current
    /// one; the versions are then numbered 1.0, 2.0, ... oldest first.
    /// </summary>
    private void LoadEarlierVersions(JToken? spec)
    {
        foreach (var x in spec ?? new JArray())
        {
            var d = Drives[(string)x["drive"]!];
            var item = d.Items.Values.First(i => PathOf(d, i) == (string)x["path"]!);
            var earlier = x["earlier"]!.ToList();
            item.Versions.InsertRange(0, earlier.Select((v, n) => new ItemVersion
            {
                Content = Encoding.UTF8.GetBytes((string)v["text"]!), ModifiedBy = (string)v["by"]!,
                Modified = item.Modified.AddDays(n - earlier.Count),
            }));
            for (int n = 0; n < item.Versions.Count; n++)
                item.Versions[n].Id = $"{n + 1}.0";
        }
    }

    private void LoadFolder(Drive d, Item parent, string dir, string rel, string owner)
    {
        foreach (var path in Directory.EnumerateFileSystemEntries(dir).Order(StringComparer.Ordinal))
        {
            string name = Path.GetFileName(path);
            string childRel = rel + "/" + name;
            var when = new DateTimeOffset(File.GetLastWriteTimeUtc(path), TimeSpan.Zero);
            var item = new Item
            {
                Id = StableId(d.Id + childRel), DriveId = d.Id, ParentId = parent.Id, Name = name,
                IsFolder = Directory.Exists(path), Created = when, Modified = when, CreatedBy = owner, ModifiedBy = owner,
            };
            d.Items[item.Id] = item;
            if (item.IsFolder)
                LoadFolder(d, item, path, childRel, owner);
            else
            {
                item.Content = File.ReadAllBytes(path);
                item.Versions.Add(new ItemVersion { Id = "1.0", Content = item.Content, Modified = when, ModifiedBy = owner });
            }
        }
    }

    /// <summary>
    /// The id is "01" plus the first 22 hex digits of the key's SHA-1, so a file keeps its id
    /// across loads; Graph item ids for OneDrive and SharePoint are not derived from paths.
    /// </summary>
    public static string StableId(string key) =>
        "01" + Convert.ToHexString(SHA1.HashData(Encoding.UTF8.GetBytes(key)))[..22];

    public static string StableGuid(string key) =>
        new Guid(MD5.HashData(Encoding.UTF8.GetBytes(key))).ToString();

    public static string NewId() => "01" + Guid.NewGuid().ToString("N")[..22].ToUpperInvariant();

    /// <summary>The user whom the request's bearer token names, or null.</summary>
    public User? UserFromRequest(HttpRequest req)
    {
        var claims = Tokens.Read(req.Headers.Authorization.ToString());
        string? oid = (string?)claims?["oid"];
        return oid == null ? null : Users.FirstOrDefault(u => u.Id == oid);
    }

    public User? FindUser(string idOrMail) =>
        Users.FirstOrDefault(u => u.Id == idOrMail || string.Equals(u.Mail, idOrMail, StringComparison.OrdinalIgnoreCase));

    /// <summary>The drives a user may reach: their own OneDrive and the libraries of their sites.</summary>
    public bool CanReach(User u, Drive d) =>
        d.OwnerId == u.Id || (d.SiteId != null && Sites.Any(s => s.Id == d.SiteId && (s.Members.Contains(u.Id) || s.Visitors.Contains(u.Id))));

    public bool IsVisitor(User u, Drive d) => d.SiteId != null && Sites.Any(s => s.Id == d.SiteId && s.Visitors.Contains(u.Id));

    public IEnumerable<Item> Children(Drive d, Item parent) =>
        d.Items.Values.Where(i => i.ParentId == parent.Id).OrderBy(i => i.Name, StringComparer.OrdinalIgnoreCase);

    /// <summary>The SharePoint site URL behind a drive: its site's, or the personal site of a OneDrive.</summary>
    public string SiteUrlOf(Drive d) =>
        d.SiteId != null ? Sites.First(s => s.Id == d.SiteId).WebUrl : d.WebUrl[..d.WebUrl.LastIndexOf('/')];

    public string PathOf(Drive d, Item item)
    {
        var parts = new List<string>();
        for (var cur = item; cur.ParentId != null; cur = d.Items[cur.ParentId])
            parts.Insert(0, cur.Name);
        return "/" + string.Join("/", parts);
    }
}

/// <summary>Unsigned JWTs (alg none), as the sign-in stand-in issues them.</summary>
public static class Tokens
{
    public static string Make(JObject claims) =>
        B64(new JObject { ["alg"] = "none", ["typ"] = "JWT" }.ToString(Newtonsoft.Json.Formatting.None)) + "."
        + B64(claims.ToString(Newtonsoft.Json.Formatting.None)) + ".";

    /// <summary>
    /// Only the middle segment is decoded and parsed, and no signature, issuer, audience or expiry
    /// is checked here, whereas APIs of the Microsoft identity platform refuse a token that fails
    /// those checks.
    /// </summary>
    public static JObject? Read(string? bearer)
    {
        if (string.IsNullOrEmpty(bearer)) return null;
        string token = bearer.StartsWith("Bearer ", StringComparison.OrdinalIgnoreCase) ? bearer[7..].Trim() : bearer.Trim();
        var parts = token.Split('.');
        if (parts.Length < 2) return null;
        try { return JObject.Parse(Encoding.UTF8.GetString(Unb64(parts[1]))); }
        catch { return null; }
    }

    public static string B64(string s) => B64(Encoding.UTF8.GetBytes(s));
    public static string B64(byte[] b) => Convert.ToBase64String(b).TrimEnd('=').Replace('+', '-').Replace('/', '_');

    public static byte[] Unb64(string s)
    {
        s = s.Replace('-', '+').Replace('_', '/');
        return Convert.FromBase64String(s.PadRight(s.Length + (4 - s.Length % 4) % 4, '='));
    }
}
