using System.Net.Http.Headers;
using System.Text;
using Elsatra.Models;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace Elsatra.Services;

/// <summary>
/// The in-app assistant: one model works across the workspace by calling the app's own
/// services as tools (file search across every source, ranking, meetings), with the chat
/// completion streamed back.
/// </summary>
public partial class ElsatraAIService
{
    // Searches every provider and returns the merged, de-duplicated results as JSON for the model.
    private async Task<string> ExecuteGraphSearchAsync(string query, SearchFilters filters, CancellationToken ct)
    {
        // A blank query returns an empty list without calling any provider. This shape has no
        // count field.
        if (string.IsNullOrWhiteSpace(query)) return JsonConvert.SerializeObject(new { results = Array.Empty<object>() });

        var userId = _auth.UserEmail;

        // Issue the NL query as-is. SharePoint Search understands natural language, so the
        // user's own phrasing ("folder name 2013", "repairs August 2025") is the real query.
        // Additionally, when it carries words, also run a stripped "subject" variant
        // ("folder name 2013" -> "2013") so the actual named thing is retrieved accurately.
        // Both run in parallel and are merged below.
        var subject = BuildSearchQuery(query);
        // Skips the second search when stripping changes nothing but case. "Report.pdf" still runs
        // twice, because the subject is normalised to "report".
        var queries = string.Equals(subject, query, StringComparison.OrdinalIgnoreCase)
            ? new[] { query }
            : new[] { query, subject };

        // One call per provider per query: 3 providers and 2 queries make 6 calls. A failing call
        // counts as no results, so one broken source never fails the whole search.
        var lists = await Task.WhenAll(_searchProviders.SelectMany(p =>
            queries.Select(async q => { try { return (await p.SearchAsync(q, userId)).ToArray(); } catch { return Array.Empty<SearchResultDto>(); } })));
        var merged = lists.SelectMany(s => s).ToList();
        // Filters run before de-duplication, so the copy kept for each file is always one that
        // passed the filters.
        var filtered = ApplyFilters(merged, filters);

        // Collapse identical copies of the same file across clouds. The SAME file — put there
        // via Elsatra sync or drag & drop — resolves to a *different* Graph item id on each
        // source, so id-dedupe can't catch it. Group by lower-cased file name + size: the
        // real size is the strongest "identical" check. Genuinely different versions
        // (proposal_v1 vs proposal_final) differ in name/size and stay separate. Keep the
        // most recently edited copy; remember the other clouds as "also in …" badges.
        var ranked = filtered
            .GroupBy(r => r.FileName.ToLowerInvariant() + "|" + (r.FileSize ?? -1))
            .Select(g =>
            {
                // Copies with no LastModified sort last, so a dated copy always wins over an
                // undated one; among equal dates the first one returned is kept.
                var ordered = g.OrderByDescending(r => r.LastModified ?? DateTimeOffset.MinValue).ToList();
                var top = ordered[0];
                // Distinct means two older copies in the same source give one badge, while
                // duplicateCount still counts every copy: three copies, two of them older ones in
                // OneDrive, give duplicateCount 2 and alsoIn ["OneDrive"].
                var others = ordered.Skip(1).Select(r => r.Source.ToString()).Distinct().ToArray();
                // Groups whose file name contains the full original query come first, then newer
                // ones, capped at 15.
                return (top, duplicateCount: ordered.Count - 1, otherSources: others);
            })
            .OrderByDescending(x => x.top.FileName.Contains(query, StringComparison.OrdinalIgnoreCase))
            .ThenByDescending(x => x.top.LastModified ?? DateTimeOffset.MinValue)
            .Take(15)
            .ToArray();

        // Emit CONCRETE identifiers (Graph item id, real web url, a browsable path) for
        // every result, so the model never has to guess them.
        var results = ranked.Select(x => new
        {
            id = string.IsNullOrEmpty(x.top.NodeId) ? x.top.Id : x.top.NodeId,
            name = x.top.FileName,
            source = x.top.Source.ToString(),
            isFolder = x.top.IsFolder,
            filePath = x.top.FilePath,                   // real web url / display path
            lastModified = x.top.LastModified,
            fileSize = x.top.FileSize,
            // The folder containing this result — what the user can browse.
            // parentFolderId is the real Graph id.
            parentFolderId = string.IsNullOrEmpty(x.top.ParentFolderId) ? null : x.top.ParentFolderId,
            parentFolderName = string.IsNullOrEmpty(x.top.ParentFolderName) ? null : x.top.ParentFolderName,
            // Set when the same file exists in more than one source — lets the model tell
            // the user it spans clouds instead of presenting a duplicate as ambiguity.
            duplicateCount = x.duplicateCount,
            alsoIn = x.duplicateCount > 0 ? x.otherSources : null
        }).ToArray();
        // The count is taken after the cap, so it is at most 15.
        return JsonConvert.SerializeObject(new { count = results.Length, results });
    }

    // ---- Entity resolution against Elsatra's own sources -----------------------

    /// <summary>Resolve a named folder/file/site/library to REAL ids before acting on it,
    /// so the model never invents an id. Strict by default (substring);
    /// <paramref name="loose"/> adds a distinctive-token match as a fallback.</summary>
    private async Task<List<EntityMatch>> ResolveEntitiesAsync(string entityType, string name, CancellationToken ct, bool loose = false)
    {
        var target = (name ?? string.Empty).Trim();
        if (target.Length == 0) return new List<EntityMatch>();
        var type = string.IsNullOrWhiteSpace(entityType) ? "Folder" : entityType.Trim();
        var nq = NormalizeForMatch(target);

        // Strict: the normalised name contains the normalised target. Loose: every
        // distinctive word of the target appears in the name.
        bool Matches(string candidate)
        {
            var nc = NormalizeForMatch(candidate);
            // Without this guard an empty normalised target would be contained in every name and
            // match everything.
            if (nc.Length == 0 || nq.Length == 0) return false;
            if (nc.Contains(nq, StringComparison.Ordinal)) return true;
            if (!loose) return false;
            // words.Length > 0 is needed because All() on an empty set is true and would match
            // every candidate.
            var words = BuildSearchQuery(target).Split(' ', StringSplitOptions.RemoveEmptyEntries);
            return words.Length > 0 && words.All(w => nc.Contains(w, StringComparison.Ordinal));
        }

        if (type.Equals("File", StringComparison.OrdinalIgnoreCase) || type.Equals("Folder", StringComparison.OrdinalIgnoreCase))
        {
            var wantFolder = type.Equals("Folder", StringComparison.OrdinalIgnoreCase);
            var userId = _auth.UserEmail;
            // Search with human words, not machine ids: a title-format id never matches a
            // PATH query (SharePoint tokenises it at every dash), so a path-format title
            // would come back EMPTY.
            var searchQuery = BuildSearchQuery(target);
            // Results are de-duplicated by NodeId, or Id when NodeId is empty. Items with neither
            // share the empty key, and the filter below drops them.
            var results = (await Task.WhenAll(_searchProviders.Select(async p => { try { return (await p.SearchAsync(searchQuery, userId)).ToArray(); } catch { return Array.Empty<SearchResultDto>(); } })))
                .SelectMany(s => s)
                .Where(r => wantFolder ? r.IsFolder : !r.IsFolder)
                .Where(r => Matches(r.FileName))
                .GroupBy(r => (string.IsNullOrEmpty(r.NodeId) ? r.Id : r.NodeId) ?? string.Empty)
                .Select(g => g.First())
                .Select(r => ToMatch(r))
                .Where(m => !string.IsNullOrEmpty(m.Id))
                .ToList();

            return results;
        }

        if (type.Equals("Site", StringComparison.OrdinalIgnoreCase))
        {
            List<NodeDto> roots;
            // If the root lookup fails, the result is no matches rather than an exception.
            try { roots = await _graph.GetRootNodesForApiAsync(); } catch { roots = new(); }
            return roots
                .Where(n => Matches(n.Name))
                .GroupBy(n => n.Id)
                .Select(g => g.First())
                .Select(n => new EntityMatch("Site", n.Id, n.Name, n.Type, "SharePoint", n.WebUrl ?? string.Empty)).ToList();
        }

        if (type.Equals("Library", StringComparison.OrdinalIgnoreCase))
        {
            List<NodeDto> roots;
            try { roots = await _graph.GetRootNodesForApiAsync(); } catch { roots = new(); }
            // Collect libraries across the relevant sites (bounded), then filter by name.
            var sites = roots.Where(n => n.Type is "site" or "team" or "hub").Take(25).ToList();
            var matches = new List<EntityMatch>();
            // Each site costs one sequential children call. The cap of 25 sites bounds the wait.
            foreach (var site in sites)
            {
                List<NodeDto> libs;
                // A site whose children can't be read is skipped, and the other sites still count.
                try { libs = await _graph.GetChildrenForApiAsync(site.Id); } catch { continue; }
                foreach (var l in libs.Where(l => Matches(l.Name)))
                    matches.Add(new EntityMatch("Library", l.Id, l.Name, site.Name, "SharePoint", l.WebUrl ?? string.Empty));
            }
            // A library reached through more than one site is kept once, under the first site
            // found.
            return matches.GroupBy(m => m.Id).Select(g => g.First()).ToList();
        }

        return new List<EntityMatch>();
    }

    /// <summary>
    /// Normalises a name for matching/display: strips a TRAILING short file extension ONLY
    /// (so a title-format part number — whose trailing segment is too long/punctuated to be
    /// an extension — is preserved intact), converts -/_ to spaces, lowercases and
    /// collapses whitespace.
    /// </summary>
    private static string NormalizeForMatch(string s)
    {
        if (string.IsNullOrWhiteSpace(s)) return string.Empty;
        var t = s.Trim().ToLowerInvariant();
        // Remove a trailing extension: ".xlsx"/".pdf"/".png" = 1–8 alphanumeric chars after
        // the last dot.
        var dot = t.LastIndexOf('.');
        // dot > 0 leaves a name that only starts with a dot, such as ".env", whole.
        if (dot > 0)
        {
            var ext = t[(dot + 1)..];
            // Any 1–8 letter/digit tail counts as an extension, so "budget.v2" becomes "budget". A
            // tail like "3x7-q" has a dash and is kept.
            if (ext.Length is >= 1 and <= 8 && ext.All(char.IsLetterOrDigit))
                t = t[..dot];
        }
        // Convert separators to spaces and collapse whitespace.
        t = new string(t.Select(c => (c == '-' || c == '_') ? ' ' : c).ToArray());
        // Only space characters are collapsed; tabs stay in. "My_File--Name.pdf" becomes "my file
        // name".
        return string.Join(' ', t.Split(' ', StringSplitOptions.RemoveEmptyEntries));
    }

    /// <summary>
    /// Turns the user's (possibly messy) target phrase into the best Microsoft Search query.
    /// Crucially, REMOVES the entity-type words ("folder", "equipment", "repairs", "order"…):
    /// they don't appear in the actual item name, so leaving them in makes the query miss the
    /// exact item. Keeps the distinctive words, which is what the search engine matches against.
    /// </summary>
    private static string BuildSearchQuery(string target)
    {
        var norm = NormalizeForMatch(target);
        // When normalisation leaves nothing, the trimmed original is returned, so the query is
        // never emptied here.
        if (norm.Length == 0) return target.Trim();
        var words = norm.Split(' ', StringSplitOptions.RemoveEmptyEntries)
            .Where(t => !_typeStopwords.Contains(t)).ToArray();
        // If every word is in _typeStopwords, the whole normalised phrase is used so the search
        // still has terms.
        if (words.Length == 0) return norm;          // nothing distinctive — fall back to all terms
        return string.Join(' ', words);
    }

    /// <summary>A clean, parseable button label for one occurrence — "Place / Library / Folder".
    /// Pipes/semicolons/brackets are replaced so the choice button parses cleanly; the matched
    /// result card disambiguates exact duplicates.</summary>
    private static string ChoiceLabel(EntityMatch m)
    {
        // Falls back to "Source / Name" when there is no path; a URL path is turned into
        // its folder segments joined with " / ".
        var path = m.Path;
        if (string.IsNullOrWhiteSpace(path)) path = m.Source + " / " + m.Name;
        else if (path.StartsWith("http", StringComparison.OrdinalIgnoreCase))
        {
            // Only use the URL path part (not host). Unescape, drop the "sites" and library segments.
            try
            {
                // A malformed URL throws here. The catch below keeps the raw path.
                var u = new Uri(path);
                // AbsolutePath is escaped, so each segment is unescaped for display:
                // "/sites/Ops/Shared%20Documents/Plans" becomes "Ops / Plans".
                var segs = u.AbsolutePath.Split('/', StringSplitOptions.RemoveEmptyEntries)
                    .Select(Uri.UnescapeDataString).ToList();
                var cleaned = segs.Where(s => !s.Equals("sites", StringComparison.OrdinalIgnoreCase)
                    && !s.Equals("Shared Documents", StringComparison.OrdinalIgnoreCase)
                    && !s.Equals("Documents", StringComparison.OrdinalIgnoreCase)).ToList();
                // If every segment was removed, the full URL stays as the label.
                if (cleaned.Count > 0) path = string.Join(" / ", cleaned);
            }
            catch { /* keep as-is */ }
        }
        // Strict component delimiters for the client-side button parser.
        // A component containing ']' would truncate. Replace brackets with safe letters.
        return NoBrackets(path).Replace("|", "/").Replace(";", ",").Trim();
    }

    // ---- Rank files by a property (size / date) across the workspace --------

    private async Task<string> ExecuteRankFilesAsync(string sortBy, string order, int limit, string scopeQuery, CancellationToken ct)
    {
        try
        {
            var scope = (scopeQuery ?? string.Empty).Trim();
            // A ranking with no scope words would return EVERY file in the tenant — useless
            // and slow. Demand a keyword or folder name.
            if (scope.Length == 0)
                return JsonConvert.SerializeObject(new { error = "Ranking needs a scope — give a keyword or folder name to rank within. I can't rank your entire workspace." });
            // Any sortBy containing "size" ranks by size; every other value ranks by last
            // modified.
            var bySize = (sortBy ?? string.Empty).Contains("size", StringComparison.OrdinalIgnoreCase);
            // Any order other than "asc", including null, means descending.
            var ascending = string.Equals(order, "asc", StringComparison.OrdinalIgnoreCase);
            // limit 0 or less gives 5 and anything above 25 gives 25, so 40 returns 25.
            var take = limit <= 0 ? 5 : Math.Min(limit, 25);

            var userId = _auth.UserEmail;
            // Folders are excluded and cross-source twins collapse to their newest copy. At most
            // 50 distinct files enter the sort.
            var all = (await Task.WhenAll(_searchProviders.Select(async p => { try { return (await p.SearchAsync(scope, userId)).ToArray(); } catch { return Array.Empty<SearchResultDto>(); } })))
                .SelectMany(s => s)
                .Where(r => !r.IsFolder)
                .GroupBy(r => r.FileName.ToLowerInvariant() + "|" + (r.FileSize ?? -1))   // collapse cross-source twins
                .Select(g => g.OrderByDescending(r => r.LastModified ?? DateTimeOffset.MinValue).First())
                .Take(50).ToList();

            // A missing size sorts as 0 and a missing date as the earliest possible.
            IEnumerable<SearchResultDto> sorted = bySize
                ? (ascending ? all.OrderBy(r => r.FileSize ?? 0) : all.OrderByDescending(r => r.FileSize ?? 0))
                : (ascending ? all.OrderBy(r => r.LastModified ?? DateTimeOffset.MinValue) : all.OrderByDescending(r => r.LastModified ?? DateTimeOffset.MinValue));

            var occurrences = sorted.Take(take).Select(r => new
            {
                id = string.IsNullOrEmpty(r.NodeId) ? r.Id : r.NodeId,
                name = r.FileName,
                source = r.Source.ToString(),
                isFolder = false,
                filePath = r.FilePath,
                lastModified = r.LastModified,
                fileSize = r.FileSize,
                parentFolderId = string.IsNullOrEmpty(r.ParentFolderId) ? null : r.ParentFolderId,
                parentFolderName = string.IsNullOrEmpty(r.ParentFolderName) ? null : r.ParentFolderName
            }).ToArray();

            return JsonConvert.SerializeObject(new { sortBy = bySize ? "size" : "lastModifiedDateTime", order = ascending ? "asc" : "desc", scoped = scope, count = occurrences.Length, results = occurrences });
        }
        catch (Exception ex)
        {
            // Every failure is turned into an error JSON, so the model always gets a tool result
            // to read.
            return JsonConvert.SerializeObject(new { error = "Couldn't rank files: " + ex.Message });
        }
    }

    // ---- Meetings — the user's calendar -------------------------------------

    private async Task<string> ExecuteUpcomingMeetingsAsync()
    {
        // The calendar JSON is passed through unchanged.
        return await _graph.GetUpcomingMeetingsAsync();
    }

    // ---- The streaming function-calling request ------------------------------

    private async Task<HttpResponseMessage> SendChatRequestAsync(JArray messages, CancellationToken ct)
    {
        // Deployment (model) goes in the REQUEST BODY (`"model": "<deployment>"`) —
        // NOT in the URL. The URL is just the clean chat completions route.
        var body = new JObject
        {
            ["model"] = _opts.DeploymentName,
            ["messages"] = messages,
            ["tools"] = Tools,
            ["tool_choice"] = "auto",
            // Lower temperature for deterministic tool-calling / JSON-only outputs.
            ["temperature"] = 0.2,
            // Stream the completion (SSE) so the chat panel gets REAL token-by-token progress.
            ["stream"] = true
        };

        // Auth headers for the endpoint are added by AddGatewayAuthAsync.
        var req = new HttpRequestMessage(HttpMethod.Post, _chatUrl)
        {
            Content = new StringContent(body.ToString(), Encoding.UTF8, "application/json")
        };
        await AddGatewayAuthAsync(req);
        // Asks for server-sent events, matching "stream": true in the body.
        req.Headers.Accept.ParseAdd("text/event-stream");

        // ResponseHeadersRead returns as soon as headers arrive, so the body can be read token by
        // token. The caller owns the response and must dispose it.
        return await _http.SendAsync(req, HttpCompletionOption.ResponseHeadersRead, ct);
    }

    // ---- Email tone rewriting (model-powered feature on the email composer) ---

    /// <summary>
    /// Rewrites a draft email body in the requested tone. Markdown in → markdown out.
    /// Returns the ORIGINAL body on any failure so the composer never gets wiped out.
    /// </summary>
    public async Task<string> RewriteEmailBodyAsync(string body, string tone)
    {
        // Returns early when unconfigured or the body is blank. A null body comes back as an empty
        // string.
        if (!_opts.IsConfigured || string.IsNullOrWhiteSpace(body)) return body ?? string.Empty;

        // A null tone falls to the default arm. Any other unknown tone text is inserted verbatim
        // into the instruction.
        var instruction = tone?.Trim().ToLowerInvariant() switch
        {
            "professional" => "Rewrite the email body below in a polished, professional corporate tone.",
            "friendly"     => "Rewrite the email body below in a warm, friendly — but still professional — tone.",
            "shorter"      => "Rewrite the email body below to be noticeably shorter and more concise, keeping the key points.",
            "longer"       => "Expand the email body below with a little more helpful detail, keeping it professional.",
            _              => "Rewrite the email body below to be more " + tone + "."
        };

        var system = instruction + " Use simple markdown for structure: **bold** for emphasis/labels, and lines starting with '- ' for bullet points where they aid readability. No HTML. " +
                     "Preserve the original meaning, recipient, and any specifics. " +
                     "Return ONLY the rewritten body — no preamble, no surrounding quotes, no subject line.";

        // Not streamed, so the whole reply arrives as one JSON document.
        var payload = new JObject
        {
            ["model"] = _opts.DeploymentName,
            ["messages"] = new JArray { Msg("system", system), Msg("user", body) },
            ["temperature"] = 0.4,
            ["stream"] = false
        };

        try
        {
            using var req = new HttpRequestMessage(HttpMethod.Post, _chatUrl);
            req.Content = new StringContent(payload.ToString(), Encoding.UTF8, "application/json");
            await AddGatewayAuthAsync(req);
            using var resp = await _http.SendAsync(req);
            // A non-success status returns the untouched draft.
            if (!resp.IsSuccessStatusCode) return body;
            var json = JObject.Parse(await resp.Content.ReadAsStringAsync());
            // A missing choices/message/content path yields null. An unparsable reply throws into
            // the catch. Both return the original body.
            var content = json["choices"]?[0]?["message"]?["content"]?.ToString();
            // Whitespace around the model's reply is trimmed.
            return string.IsNullOrWhiteSpace(content) ? body : content.Trim();
        }
        catch { return body; }
    }
}
