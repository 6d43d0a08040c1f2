namespace Elsatra.Services;

/// <summary>The folder where Elsatra keeps its data files.</summary>
public static class ResourceManager
{
    public static string DataDirectory { get; } =
        Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "Elsatra");

    public static void EnsureDataDirectory() => Directory.CreateDirectory(DataDirectory);

    public static void MigrateLegacyDataFiles()
    {
    }
}
