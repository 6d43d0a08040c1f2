namespace Elsatra.Services;

/// <summary>The folder where Elsatra keeps its data files.</summary>
public static class ResourceManager
{
    // Create: for a folder that does not exist yet (a fresh ~/.local/share) .NET answers an empty path.
    public static string DataDirectory { get; } =
        Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData, Environment.SpecialFolderOption.Create), "Elsatra");

    /// <summary>The data files this program keeps; earlier builds wrote them beside the executable.</summary>
    private static readonly string[] DataFilePatterns = { "favorites-*.json", "msal-cache.bin", "active-account.txt" };

    public static void EnsureDataDirectory() => Directory.CreateDirectory(DataDirectory);

    public static void MigrateLegacyDataFiles()
    {
        var legacyDir = AppContext.BaseDirectory;
        if (Path.GetFullPath(legacyDir).TrimEnd(Path.DirectorySeparatorChar)
            == Path.GetFullPath(DataDirectory).TrimEnd(Path.DirectorySeparatorChar))
            return;

        foreach (var pattern in DataFilePatterns)
        {
            foreach (var source in Directory.EnumerateFiles(legacyDir, pattern))
            {
                var dest = Path.Combine(DataDirectory, Path.GetFileName(source));
                // A file already in the data directory is newer than the legacy one: keep it.
                if (File.Exists(dest)) continue;
                try { File.Move(source, dest); }
                catch (IOException) { }
                catch (UnauthorizedAccessException) { }
            }
        }
    }
}
