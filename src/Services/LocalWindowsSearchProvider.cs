using System.Data.OleDb;
using Elsatra.Models;
using Microsoft.Extensions.Logging;

namespace Elsatra.Services;

/// <summary>
/// Local <see cref="ISearchProvider"/> backed by the Windows Search index through the
/// OLE DB Search adapter (<c>Provider=Search.CollatorDSO</c>).
///
/// The query string is interpolated into SQL, so single quotes are escaped before building the statement.
/// </summary>
public class LocalWindowsSearchProvider : ISearchProvider
{
    private const string ConnectionString = "Provider=Search.CollatorDSO;Extended Properties=\"Application=Windows\"";
    private const int MaxResults = 10;

    private static readonly string[] NoisyExtensions =
    {
        ".js", ".json", ".dll", ".sys", ".ini", ".tmp", ".cache"
    };

    private readonly ILogger<LocalWindowsSearchProvider> _logger;

    public LocalWindowsSearchProvider(ILogger<LocalWindowsSearchProvider> logger)
    {
        _logger = logger;
    }

    /// <inheritdoc />
    public Task<IEnumerable<SearchResultDto>> SearchAsync(string query, string userId)
    {
        // A null or whitespace-only query returns no results without opening a connection to the
        // index.
        var trimmed = (query ?? string.Empty).Trim();
        if (trimmed.Length == 0)
        {
            return Task.FromResult(Enumerable.Empty<SearchResultDto>());
        }

        // The OLE DB calls are synchronous, so the query runs on a thread-pool thread instead of
        // blocking the caller.
        return Task.Run(() => QueryIndex(trimmed));
    }

    private IEnumerable<SearchResultDto> QueryIndex(string query)
    {
        // Escape single quotes for embedding into the SQL string literal.
        var escapedQuery = query.Replace("'", "''");

        // Always use the user profile directory as the search scope (file: URL form, backslashes as forward slashes).
        var userPath = Environment.GetFolderPath(Environment.SpecialFolder.UserProfile)
            .Replace('\\', '/')
            .Replace("'", "''");

        // Each extension becomes a suffix filter, e.g. ".js" adds " AND System.ItemNameDisplay NOT
        // LIKE '%.js'", so "app.js" is dropped but "app.jsx" is kept.
        var extensionFilters = string.Concat(
            NoisyExtensions.Select(ext => $" AND System.ItemNameDisplay NOT LIKE '%{ext}'"));

        // Skip items under dot-prefixed (hidden) folders.
        const string hiddenPathFilter = @" AND System.ItemPathDisplay NOT LIKE '%\.%'";

        // TOP is applied after ORDER BY, so the result is the newest MaxResults matches, not the
        // first ones found.
        var sql =
            $"SELECT TOP {MaxResults} " +
            "System.ItemNameDisplay, System.ItemUrl, System.DateModified, System.Size, System.Kind " +
            "FROM SystemIndex " +
            $"WHERE SCOPE = 'file:{userPath}' " +
            // LIKE catches CamelCase/substring matches; FREETEXT catches word tokenization.
            $"AND (System.ItemNameDisplay LIKE '%{escapedQuery}%' OR FREETEXT('{escapedQuery}'))" +
            extensionFilters +
            hiddenPathFilter + " " +
            "ORDER BY System.DateModified DESC";

        var results = new List<SearchResultDto>();

        try
        {
            using var connection = new OleDbConnection(ConnectionString);
            connection.Open();

            using var command = new OleDbCommand(sql, connection);
            using var reader = command.ExecuteReader();

            while (reader.Read())
            {
                // A DBNull or non-string column becomes an empty string, so the DTO never receives
                // null here.
                var name = reader["System.ItemNameDisplay"] as string ?? string.Empty;
                var itemUrl = reader["System.ItemUrl"] as string ?? string.Empty;

                results.Add(new SearchResultDto
                {
                    Id = itemUrl, // file: URL
                    FileName = name,
                    FilePath = ItemUrlToPath(itemUrl),
                    Source = SearchSource.Local,
                    IsFolder = KindIsFolder(reader["System.Kind"]),
                    LastModified = ReadDate(reader["System.DateModified"]),
                    FileSize = ReadSize(reader["System.Size"]),
                });
            }
        }
        catch (Exception ex) when (ex is OleDbException
                                 || ex is System.Runtime.InteropServices.COMException
                                 || ex is InvalidOperationException)
        {
            // The Windows Search service can be disabled, still building its index, or deny access.
            // Log and degrade to empty local results rather than failing the whole search endpoint.
            _logger.LogWarning(ex, "Windows Search index query failed (indexer unavailable or access denied); returning no local results.");
            return Enumerable.Empty<SearchResultDto>();
        }
        catch (Exception ex)
        {
            // Any other failure is also logged and turned into empty results, so this method does
            // not throw for the caller.
            _logger.LogWarning(ex, "Unexpected error querying the Windows Search index.");
            return Enumerable.Empty<SearchResultDto>();
        }

        return results;
    }

    /// <summary>Converts a <c>file:C:/path</c> URL to a native path.</summary>
    private static string ItemUrlToPath(string itemUrl)
    {
        if (string.IsNullOrEmpty(itemUrl))
        {
            return string.Empty;
        }

        // The "file:" prefix is dropped and the slashes become the system's separator; a URL without
        // the prefix only has its slashes turned.
        var path = itemUrl.StartsWith("file:", StringComparison.OrdinalIgnoreCase)
            ? itemUrl.Substring("file:".Length)
            : itemUrl;

        return path.Replace('/', Path.DirectorySeparatorChar);
    }

    /// <summary>
    /// Kind is folder when it equals "folder" or, for a multi-valued property, any of its values is "folder".
    /// </summary>
    private static bool KindIsFolder(object? value)
    {
        if (value is null || value is DBNull)
        {
            return false;
        }

        // Checked before IEnumerable because a string is itself enumerable and would otherwise be
        // compared one character at a time.
        if (value is string single)
        {
            return string.Equals(single, "folder", StringComparison.OrdinalIgnoreCase);
        }

        if (value is System.Collections.IEnumerable enumerable)
        {
            foreach (var item in enumerable)
            {
                if (string.Equals(item?.ToString(), "folder", StringComparison.OrdinalIgnoreCase))
                {
                    return true;
                }
            }
        }

        return false;
    }

    /// <summary>Reads a System.DateModified value (UTC DateTime) from the indexer.</summary>
    private static DateTimeOffset? ReadDate(object? value)
    {
        if (value is DateTime dt)
        {
            // The value is marked as UTC so the offset is zero, e.g. 10:00 stays 10:00+00:00
            // instead of taking the local offset.
            return new DateTimeOffset(DateTime.SpecifyKind(dt, DateTimeKind.Utc));
        }

        return null;
    }

    /// <summary>Reads a System.Size value from the indexer.</summary>
    private static long? ReadSize(object? value)
    {
        if (value is null || value is DBNull)
        {
            return null;
        }

        try
        {
            // Size may arrive as any numeric type; a value that cannot become a long yields null
            // rather than dropping the row.
            return Convert.ToInt64(value, System.Globalization.CultureInfo.InvariantCulture);
        }
        catch
        {
            return null;
        }
    }
}
