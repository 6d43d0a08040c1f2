namespace Elsatra.Services;

/// <summary>
/// Per-account favorites persistence: favorites-{accountKey}.json in the data
/// directory holds a JSON array. Local-only and best effort -
/// unexpected IO errors resolve to an empty list / failure, never an exception.
/// </summary>
public static class FavoritesManager
{
    /// <summary>
    /// One lock shared by every account, so no read or write of any favorites file overlaps another
    /// within this process.
    /// </summary>
    private static readonly object _gate = new();

    private static string? FilePathFor(string accountKey)
    {
        // A blank or whitespace-only key maps to no file: reads give "[]" and writes give false.
        if (string.IsNullOrWhiteSpace(accountKey))
        {
            return null;
        }

        // Keep the key filesystem-safe even if the client passes something odd.
        var safeKey = new string(accountKey
            .Select(c => char.IsLetterOrDigit(c) || c == '-' || c == '.' ? c : '_')
            .ToArray());

        // Example: key "a/b c" becomes favorites-a_b_c.json.
        return Path.Combine(ResourceManager.DataDirectory, $"favorites-{safeKey}.json");
    }

    /// <summary>Returns the stored JSON array, or "[]" when missing or unreadable.</summary>
    public static string ReadJson(string accountKey)
    {
        var path = FilePathFor(accountKey);
        if (path is null)
        {
            return "[]";
        }

        try
        {
            lock (_gate)
            {
                if (!File.Exists(path))
                {
                    return "[]";
                }

                var text = File.ReadAllText(path);
                // Valid JSON that is not an array, such as an object or a number, counts as no
                // favorites.
                return Newtonsoft.Json.Linq.JToken.Parse(text) is Newtonsoft.Json.Linq.JArray ? text : "[]";
            }
        }
        catch
        {
            return "[]";
        }
    }

    /// <summary>Validates <paramref name="json"/> is an array, then persists it.</summary>
    public static bool WriteJson(string accountKey, string json)
    {
        var path = FilePathFor(accountKey);
        if (path is null)
        {
            return false;
        }

        Newtonsoft.Json.Linq.JArray parsed;
        try
        {
            // Parsing happens before the lock and the disk write. JArray.Parse throws on malformed
            // or non-array JSON, so such input never replaces the stored list.
            parsed = Newtonsoft.Json.Linq.JArray.Parse(json);
        }
        catch
        {
            return false;
        }

        try
        {
            lock (_gate)
            {
                ResourceManager.EnsureDataDirectory();
                // The parsed array is written back out, so the file always holds an indented array
                // whatever formatting the caller sent.
                File.WriteAllText(path, parsed.ToString(Newtonsoft.Json.Formatting.Indented));
            }

            return true;
        }
        catch
        {
            return false;
        }
    }
}
