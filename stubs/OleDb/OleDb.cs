// Stand-in for the Windows Search index behind OLE DB (System.Data.OleDb with Search.CollatorDSO),
// which exists on Windows only. It holds only the members LocalWindowsSearchProvider calls, and runs
// the Windows Search SQL it is given over the files under the query's SCOPE='file:...' folder.
// The index service counts as stopped (Open fails) while the file named by ELSATRA_SEARCH_INDEX_OFF exists.
using System.IO.Enumeration;

namespace System.Data.OleDb;

public class OleDbException : Exception
{
    public OleDbException(string message) : base(message) { }
}

public sealed class OleDbConnection : IDisposable
{
    public OleDbConnection(string connectionString) => ConnectionString = connectionString;

    public string ConnectionString { get; }
    internal bool IsOpen { get; private set; }

    /// <summary>
    /// The connection string is never read here, while the real Open uses it to load the provider
    /// it names and fails when that cannot be done.
    /// </summary>
    public void Open()
    {
        var off = Environment.GetEnvironmentVariable("ELSATRA_SEARCH_INDEX_OFF");
        if (!string.IsNullOrEmpty(off) && File.Exists(off))
            throw new OleDbException("The search index is not available.");
        IsOpen = true;
    }

    public void Dispose() => IsOpen = false;
}

public sealed class OleDbCommand : IDisposable
{
    public OleDbCommand(string commandText, OleDbConnection connection)
    {
        CommandText = commandText;
        Connection = connection;
    }

    public string CommandText { get; }
    public OleDbConnection Connection { get; }

    public OleDbDataReader ExecuteReader()
    {
        if (!Connection.IsOpen)
            throw new InvalidOperationException("ExecuteReader requires an open connection.");
        var query = SearchSql.Parse(CommandText);
        return new OleDbDataReader(query.Columns, SearchIndex.Run(query));
    }

    public void Dispose() { }
}

public sealed class OleDbDataReader : IDisposable
{
    private readonly List<string> _columns;
    private readonly List<IndexItem> _rows;
    private int _pos = -1;

    internal OleDbDataReader(List<string> columns, List<IndexItem> rows)
    {
        _columns = columns;
        _rows = rows;
    }

    public bool Read() => ++_pos < _rows.Count;

    // Only the selected columns can be read, as with a real reader.
    public object this[string name] =>
        _columns.Contains(name, StringComparer.OrdinalIgnoreCase)
            ? _rows[_pos].Get(name)
            : throw new IndexOutOfRangeException(name);

    public void Dispose() { }
}

/// <summary>One file or folder as the index presents it.</summary>
internal sealed class IndexItem(FileSystemInfo info)
{
    public FileSystemInfo Info { get; } = info;
    public bool IsFolder => Info is DirectoryInfo;

    /// <summary>
    /// Only these six columns exist here, and System.Kind is "folder" or nothing; the real index
    /// holds many more properties and gives files a kind too, such as document or picture.
    /// </summary>
    public object Get(string column) => column.ToLowerInvariant() switch
    {
        "system.itemnamedisplay" => Info.Name,
        "system.itemurl" => "file:" + Info.FullName.Replace('\\', '/'),
        // The index shows paths the Windows way, so filters on '\' see folder boundaries.
        "system.itempathdisplay" => Info.FullName.Replace('/', '\\'),
        "system.datemodified" => Info.LastWriteTimeUtc,
        "system.size" => Info is FileInfo f ? f.Length : DBNull.Value,
        "system.kind" => IsFolder ? "folder" : DBNull.Value,
        _ => throw new OleDbException("Unknown column " + column),
    };
}

/// <summary>Parsed form of: SELECT [TOP n] cols FROM SystemIndex [WHERE cond] [ORDER BY col [ASC|DESC], ...].</summary>
internal sealed record SearchQuery(int? Top, List<string> Columns, SqlNode? Where, List<(string Column, bool Desc)> OrderBy);

internal abstract record SqlNode;
internal sealed record AndNode(SqlNode Left, SqlNode Right) : SqlNode;
internal sealed record OrNode(SqlNode Left, SqlNode Right) : SqlNode;
internal sealed record NotNode(SqlNode Inner) : SqlNode;
internal sealed record ScopeNode(string Url) : SqlNode;
internal sealed record LikeNode(string Column, string Pattern) : SqlNode;
internal sealed record FreeTextNode(string Text) : SqlNode;

/// <summary>Recursive-descent parser for the subset of Windows Search SQL the provider writes.</summary>
internal sealed class SearchSql
{
    private readonly List<string> _tokens;
    private int _pos;

    private SearchSql(List<string> tokens) => _tokens = tokens;

    public static SearchQuery Parse(string sql)
    {
        var p = new SearchSql(Tokenize(sql));
        var q = p.ParseQuery();
        if (p._pos != p._tokens.Count)
            throw new OleDbException("Unexpected '" + p._tokens[p._pos] + "'");
        return q;
    }

    // Tokens: words (identifiers with dots, numbers, keywords), 'string' literals kept with their
    // quotes ('' inside is one quote), and the punctuation ( ) , =.
    private static List<string> Tokenize(string sql)
    {
        var tokens = new List<string>();
        int i = 0;
        while (i < sql.Length)
        {
            char c = sql[i];
            if (char.IsWhiteSpace(c)) { i++; continue; }
            if (c == '\'')
            {
                var sb = new System.Text.StringBuilder("'");
                i++;
                while (true)
                {
                    if (i >= sql.Length) throw new OleDbException("Unterminated string literal");
                    if (sql[i] == '\'')
                    {
                        if (i + 1 < sql.Length && sql[i + 1] == '\'') { sb.Append('\''); i += 2; continue; }
                        i++;
                        break;
                    }
                    sb.Append(sql[i++]);
                }
                tokens.Add(sb.ToString());
                continue;
            }
            if ("(),=".Contains(c)) { tokens.Add(c.ToString()); i++; continue; }
            int start = i;
            while (i < sql.Length && (char.IsLetterOrDigit(sql[i]) || sql[i] == '.' || sql[i] == '_')) i++;
            if (i == start) throw new OleDbException("Unexpected character '" + c + "'");
            tokens.Add(sql[start..i]);
        }
        return tokens;
    }

    private string Peek => _pos < _tokens.Count ? _tokens[_pos] : "";

    private bool Accept(string word)
    {
        if (!string.Equals(Peek, word, StringComparison.OrdinalIgnoreCase)) return false;
        _pos++;
        return true;
    }

    private void Expect(string word)
    {
        if (!Accept(word)) throw new OleDbException($"Expected {word} near '{Peek}'");
    }

    private string Name()
    {
        var t = Peek;
        if (t.Length == 0 || !char.IsLetter(t[0])) throw new OleDbException($"Expected a name near '{t}'");
        _pos++;
        return t;
    }

    private string Literal()
    {
        var t = Peek;
        if (!t.StartsWith('\'')) throw new OleDbException($"Expected a string near '{t}'");
        _pos++;
        return t[1..];
    }

    private SearchQuery ParseQuery()
    {
        Expect("SELECT");
        int? top = null;
        if (Accept("TOP"))
        {
            if (!int.TryParse(Peek, out var n) || n < 0) throw new OleDbException("TOP needs a number");
            top = n;
            _pos++;
        }
        var columns = new List<string> { Name() };
        while (Accept(",")) columns.Add(Name());
        Expect("FROM");
        if (!string.Equals(Name(), "SystemIndex", StringComparison.OrdinalIgnoreCase))
            throw new OleDbException("Only SystemIndex can be queried");
        SqlNode? where = Accept("WHERE") ? Or() : null;
        var order = new List<(string, bool)>();
        if (Accept("ORDER"))
        {
            Expect("BY");
            do
            {
                var col = Name();
                bool desc = Accept("DESC");
                if (!desc) Accept("ASC");
                order.Add((col, desc));
            } while (Accept(","));
        }
        return new SearchQuery(top, columns, where, order);
    }

    private SqlNode Or()
    {
        var left = And();
        while (Accept("OR")) left = new OrNode(left, And());
        return left;
    }

    private SqlNode And()
    {
        var left = Unary();
        while (Accept("AND")) left = new AndNode(left, Unary());
        return left;
    }

    private SqlNode Unary()
    {
        if (Accept("NOT")) return new NotNode(Unary());
        if (Accept("("))
        {
            var inner = Or();
            Expect(")");
            return inner;
        }
        if (Accept("SCOPE"))
        {
            Expect("=");
            return new ScopeNode(Literal());
        }
        if (Accept("FREETEXT"))
        {
            Expect("(");
            var text = Literal();
            Expect(")");
            return new FreeTextNode(text);
        }
        var column = Name();
        bool not = Accept("NOT");
        Expect("LIKE");
        SqlNode like = new LikeNode(column, Literal());
        return not ? new NotNode(like) : like;
    }
}

/// <summary>Runs a parsed query over the files under its scope.</summary>
internal static class SearchIndex
{
    /// <summary>
    /// Content is searched only in files up to this size that hold no zero byte, while the real
    /// index reads content through filters for many formats, Office documents among them, and its
    /// FREETEXT also matches other forms of a word.
    /// </summary>
    private const long MaxContentBytes = 64 * 1024;

    public static List<IndexItem> Run(SearchQuery q)
    {
        var scopes = new List<string>();
        CollectScopes(q.Where, scopes);
        // Without a SCOPE, the real index searches everything it holds; here such a query is
        // refused.
        if (scopes.Count == 0) throw new OleDbException("A SCOPE is required");

        var items = new List<IndexItem>();
        foreach (var url in scopes)
        {
            // The folder is walked as it is on disk at query time, so files that the real index
            // has not crawled, or that lie outside its indexed locations, are found here too.
            var root = new DirectoryInfo(url.StartsWith("file:", StringComparison.OrdinalIgnoreCase) ? url[5..] : url);
            if (!root.Exists) continue;
            var options = new EnumerationOptions { RecurseSubdirectories = true, IgnoreInaccessible = true, AttributesToSkip = 0 };
            var walk = new FileSystemEnumerable<IndexItem>(root.FullName,
                (ref FileSystemEntry e) => new IndexItem(e.ToFileSystemInfo()), options)
            {
                ShouldRecursePredicate = (ref FileSystemEntry e) => !ExcludesSubtree(q.Where, e.ToFullPath()),
            };
            foreach (var item in walk)
                if (q.Where == null || Eval(q.Where, item)) items.Add(item);
        }

        IEnumerable<IndexItem> rows = items;
        if (q.OrderBy.Count > 0)
        {
            IOrderedEnumerable<IndexItem>? sorted = null;
            foreach (var (col, desc) in q.OrderBy)
            {
                Func<IndexItem, object?> key = i => i.Get(col) is var v && v is DBNull ? null : v;
                sorted = sorted == null
                    ? (desc ? rows.OrderByDescending(key, Comparer<object?>.Default) : rows.OrderBy(key, Comparer<object?>.Default))
                    : (desc ? sorted.ThenByDescending(key, Comparer<object?>.Default) : sorted.ThenBy(key, Comparer<object?>.Default));
            }
            rows = sorted!;
        }
        // TOP applies after ORDER BY.
        return (q.Top is int top ? rows.Take(top) : rows).ToList();
    }

    /// <summary>
    /// True when a top-level "AND ItemPathDisplay NOT LIKE '%...%'" drops this folder: every path below
    /// contains the folder's path, so it is dropped too and the walk need not go in (dot-folders).
    /// </summary>
    private static bool ExcludesSubtree(SqlNode? node, string folder) => node switch
    {
        AndNode a => ExcludesSubtree(a.Left, folder) || ExcludesSubtree(a.Right, folder),
        NotNode { Inner: LikeNode l } when l.Column.Equals("System.ItemPathDisplay", StringComparison.OrdinalIgnoreCase)
            && l.Pattern.Length > 1 && l.Pattern.StartsWith('%') && l.Pattern.EndsWith('%')
            => Like(folder.Replace('/', '\\'), l.Pattern),
        _ => false,
    };

    private static void CollectScopes(SqlNode? node, List<string> scopes)
    {
        switch (node)
        {
            case ScopeNode s: scopes.Add(s.Url); break;
            case AndNode a: CollectScopes(a.Left, scopes); CollectScopes(a.Right, scopes); break;
            case OrNode o: CollectScopes(o.Left, scopes); CollectScopes(o.Right, scopes); break;
            case NotNode n: CollectScopes(n.Inner, scopes); break;
        }
    }

    private static bool Eval(SqlNode node, IndexItem item) => node switch
    {
        // The cheap side of an AND runs first so file contents are read only for items that pass
        // the name and path filters.
        AndNode a => ReadsContent(a.Left) && !ReadsContent(a.Right)
            ? Eval(a.Right, item) && Eval(a.Left, item)
            : Eval(a.Left, item) && Eval(a.Right, item),
        OrNode o => Eval(o.Left, item) || Eval(o.Right, item),
        NotNode n => !Eval(n.Inner, item),
        ScopeNode s => IsUnder(item.Info.FullName, s.Url),
        LikeNode l => Like(item.Get(l.Column) as string ?? "", l.Pattern),
        FreeTextNode f => FreeText(f.Text, item),
        _ => false,
    };

    private static bool ReadsContent(SqlNode node) => node switch
    {
        FreeTextNode => true,
        AndNode a => ReadsContent(a.Left) || ReadsContent(a.Right),
        OrNode o => ReadsContent(o.Left) || ReadsContent(o.Right),
        NotNode n => ReadsContent(n.Inner),
        _ => false,
    };

    private static bool IsUnder(string path, string scopeUrl)
    {
        var root = (scopeUrl.StartsWith("file:", StringComparison.OrdinalIgnoreCase) ? scopeUrl[5..] : scopeUrl)
            .Replace('\\', '/').TrimEnd('/') + "/";
        return path.Replace('\\', '/').StartsWith(root, StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>SQL LIKE, case-insensitive: % is any run of characters, _ any one; no escape character.</summary>
    private static bool Like(string value, string pattern)
    {
        // dp[j]: pattern[..i] matches value[..j].
        var dp = new bool[value.Length + 1];
        dp[0] = true;
        // Square brackets count as plain characters here, while Windows Search LIKE reads [abc]
        // and [^abc] as one character in, or not in, a set.
        foreach (char p in pattern)
        {
            var next = new bool[value.Length + 1];
            if (p == '%')
            {
                bool any = false;
                for (int j = 0; j <= value.Length; j++) next[j] = any |= dp[j];
            }
            else
            {
                for (int j = 1; j <= value.Length; j++)
                    next[j] = dp[j - 1] && (p == '_' || char.ToLowerInvariant(p) == char.ToLowerInvariant(value[j - 1]));
            }
            dp = next;
        }
        return dp[value.Length];
    }

    /// <summary>True when any word of the text is a word of the item's name or of a small text file's content.</summary>
    private static bool FreeText(string text, IndexItem item)
    {
        var wanted = Words(text);
        if (wanted.Count == 0) return false;
        if (Words(item.Info.Name).Overlaps(wanted)) return true;
        if (item.Info is not FileInfo f || f.Length > MaxContentBytes) return false;
        try
        {
            var bytes = File.ReadAllBytes(f.FullName);
            if (Array.IndexOf(bytes, (byte)0) >= 0) return false; // not text
            return Words(System.Text.Encoding.UTF8.GetString(bytes)).Overlaps(wanted);
        }
        catch (IOException) { return false; }
        catch (UnauthorizedAccessException) { return false; }
    }

    private static HashSet<string> Words(string text)
    {
        var words = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        int start = -1;
        for (int i = 0; i <= text.Length; i++)
        {
            bool letter = i < text.Length && char.IsLetterOrDigit(text[i]);
            if (letter && start < 0) start = i;
            else if (!letter && start >= 0) { words.Add(text[start..i]); start = -1; }
        }
        return words;
    }
}
