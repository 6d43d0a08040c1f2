namespace Elsatra.Services;

/// <summary>The folder where Elsatra keeps its data files.</summary>
public static class ResourceManager
{
    // Create: for a folder that does not exist yet (a fresh ~/.local/share) .NET answers an empty path.
    public static string DataDirectory { get; } =
        Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData, Environment.SpecialFolderOption.Create), "Elsatra");

    public static void EnsureDataDirectory() => Directory.CreateDirectory(DataDirectory);

    public static void MigrateLegacyDataFiles()
    {
    }
}
