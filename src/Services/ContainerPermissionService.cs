/*
 * Decides whether the current user may add, edit and delete inside a drive container. It turns a
 * container id into a Graph item lookup, then into a SharePoint EffectiveBasePermissions call.
 * GetAsync answers from a per-container cache for five minutes and otherwise calls ResolveAsync.
 * ResolveAsync fetches webDavUrl and sharepointIds with a Graph token, then queries the site's
 * REST API with a second token scoped to the site's host. Invalidate drops one entry so the next
 * GetAsync reads fresh, and failure paths end in ContainerPermissions.Permissive instead of
 * throwing.
 */
using System;
using System.Collections.Concurrent;
using System.Net;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Threading.Tasks;
using Newtonsoft.Json.Linq;

namespace Elsatra.Services
{
    // Answers "can the current user add/edit/delete in this container" from SharePoint's effective
    // permissions for that container.
    //   folder:   webDavUrl            → effective permission at exactly that folder
    //   library:  sharepointIds.listId → list/library root permission
    //   onedrive:                      → no container concept; always permissive
    public class ContainerPermissionService
    {
        private static readonly string GraphBase = GraphService.GraphBase;
        private static readonly TimeSpan CacheTtl = TimeSpan.FromMinutes(5);

        private readonly AuthManager _auth;
        /// <summary>
        /// One client per service instance, reused for both the Graph and the SharePoint requests.
        /// </summary>
        private readonly HttpClient _http = new HttpClient();
        // Keyed by containerId — constant across a whole listing (the container is the parent, not the
        // item), so one cache entry covers every row until the 5-minute expiry.
        private readonly ConcurrentDictionary<string, CacheEntry> _cache = new ConcurrentDictionary<string, CacheEntry>();

        private readonly record struct CacheEntry(DateTimeOffset Stamp, ContainerPermissions Perms);

        public ContainerPermissionService(AuthManager auth)
        {
            _auth = auth;
        }

        // Anything other than a positively-read container (transient Graph/SharePoint failure, an
        // unfamiliar site layout, a shape this code doesn't recognise) resolves to permissive.
        public async Task<ContainerPermissions> GetAsync(string containerId)
        {
            // Stale entries are not removed here; they fail the age test and are overwritten
            // below. Concurrent misses for the same id may each resolve, and the later write wins.
            if (_cache.TryGetValue(containerId, out CacheEntry cached) && DateTimeOffset.UtcNow - cached.Stamp < CacheTtl)
                return cached.Perms;

            ContainerPermissions perms = await ResolveAsync(containerId);
            // Permissive results from failures are cached too, so a transient error keeps
            // answering permissive until the entry expires or is invalidated.
            _cache[containerId] = new CacheEntry(DateTimeOffset.UtcNow, perms);
            return perms;
        }

        // Called after a create, delete, or rename somewhere under this container.
        public void Invalidate(string containerId) => _cache.TryRemove(containerId, out _);

        private async Task<ContainerPermissions> ResolveAsync(string containerId)
        {
            try
            {
                if (string.Equals(containerId, "onedrive", StringComparison.OrdinalIgnoreCase))
                    return ContainerPermissions.Permissive; // OneDrive has no single container concept to check against

                string graphPath, graphToken;
                bool isLibraryRoot;
                // Prefix checks are ordinal and case-sensitive, unlike the case-insensitive
                // "onedrive" match above.
                if (containerId.StartsWith("library:", StringComparison.Ordinal))
                {
                    // Drive root, not a folder: resolved through the list's id below.
                    graphPath = $"/drives/{containerId.Substring("library:".Length)}/root?$select=webDavUrl,sharepointIds";
                    isLibraryRoot = true;
                }
                else if (containerId.StartsWith("folder:", StringComparison.Ordinal))
                {
                    string rest = containerId.Substring("folder:".Length);
                    // Only the first '~' splits, so "folder:d1~i9" becomes /drives/d1/items/i9,
                    // and any later '~' stays in the item id.
                    int sep = rest.IndexOf('~'); // separates the drive id from the item id
                    if (sep < 0) return ContainerPermissions.Permissive;
                    graphPath = $"/drives/{rest.Substring(0, sep)}/items/{rest.Substring(sep + 1)}?$select=webDavUrl,sharepointIds";
                    isLibraryRoot = false;
                }
                else
                {
                    return ContainerPermissions.Permissive;
                }

                // The Graph token is used only for this lookup; SharePoint REST needs its own
                // token below.
                graphToken = await _auth.GetAccessTokenAsync();
                JObject? item = await GetJsonAsync(GraphBase + graphPath, graphToken);
                string? siteUrl = item?["sharepointIds"]?["siteUrl"]?.ToString();
                if (string.IsNullOrEmpty(siteUrl)) return ContainerPermissions.Permissive;

                string sharePointHost = new Uri(siteUrl).GetLeftPart(UriPartial.Authority);
                string spToken = await _auth.GetSharePointTokenAsync(sharePointHost);

                string endpointUrl;
                if (isLibraryRoot)
                {
                    string? listId = item?["sharepointIds"]?["listId"]?.ToString();
                    if (string.IsNullOrEmpty(listId)) return ContainerPermissions.Permissive;
                    endpointUrl = $"{siteUrl.TrimEnd('/')}/_api/web/lists(guid'{listId}')/EffectiveBasePermissions";
                }
                else
                {
                    string? webDavUrl = item?["webDavUrl"]?.ToString();
                    if (string.IsNullOrEmpty(webDavUrl)) return ContainerPermissions.Permissive;
                    // A path such as "/sites/team/Shared%20Documents/A" becomes
                    // "/sites/team/Shared Documents/A" before EncodeServerRelativeUrl escapes it
                    // again.
                    string serverRelativeUrl = Uri.UnescapeDataString(new Uri(webDavUrl).AbsolutePath); // unescaped here, re-escaped below
                    endpointUrl = $"{siteUrl.TrimEnd('/')}/_api/web/GetFolderByServerRelativeUrl('{EncodeServerRelativeUrl(serverRelativeUrl)}')/ListItemAllFields/EffectiveBasePermissions";
                }

                // "Low" is read at the top level of the response, which depends on the nometadata
                // Accept header set in GetJsonAsync.
                JObject? perms = await GetJsonAsync(endpointUrl, spToken, sharePoint: true);
                if (perms == null) return ContainerPermissions.Permissive;

                // Numeric props may come back as plain strings and must be parsed as integers,
                // never double/float.
                long low = ParseLong(perms["Low"]);
                // The three bits are tested in order and passed positionally; for example Low = 6
                // gives false, true, true, and a missing Low gives three false values.
                return new ContainerPermissions(
                    (low & 2L) != 0,
                    (low & 4L) != 0,
                    (low & 8L) != 0
                );
            }
            catch
            {
                // Catches everything from token acquisition, Uri construction, HTTP and JSON
                // parsing alike.
                return ContainerPermissions.Permissive;
            }
        }

        // Returns null for any non-success status, including 403 and 404.
        private async Task<JObject?> GetJsonAsync(string url, string token, bool sharePoint = false)
        {
            using var req = new HttpRequestMessage(HttpMethod.Get, url);
            req.Headers.Authorization = new AuthenticationHeaderValue("Bearer", token);
            // Asks SharePoint for plain JSON without OData metadata wrappers; Graph requests skip
            // this header.
            if (sharePoint) req.Headers.Accept.ParseAdd("application/json;odata=nometadata");
            using var resp = await _http.SendAsync(req);
            if (!resp.IsSuccessStatusCode) return null;
            // A body that is not a JSON object throws here, and ResolveAsync turns that into
            // permissive.
            return JObject.Parse(await resp.Content.ReadAsStringAsync());
        }

        /// <summary>
        /// Missing, empty or non-integer values yield 0, which clears every permission bit rather
        /// than falling back to permissive.
        /// </summary>
        private static long ParseLong(JToken? t) => long.TryParse(t?.ToString(), out long n) ? n : 0;

        // Escapes each path segment separately so the separators survive; GetFolderByServerRelativeUrl
        // also needs single quotes doubled.
        private static string EncodeServerRelativeUrl(string serverRelativeUrl)
        {
            // The leading '/' yields an empty first segment, which the join restores, so the
            // result keeps its leading slash; "/a/Shared Documents" becomes
            // "/a/Shared%20Documents".
            string[] segments = serverRelativeUrl.Split('/');
            for (int i = 0; i < segments.Length; i++)
                segments[i] = Uri.EscapeDataString(segments[i].Replace("'", "''"));
            return string.Join('/', segments);
        }
    }
}
