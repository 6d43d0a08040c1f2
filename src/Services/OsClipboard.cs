namespace Elsatra.Services;

/// <summary>The files the user copied to the OS clipboard.</summary>
public static class OsClipboard
{
    public static List<string> ReadFileDropList() => throw new NotImplementedException();
    public static void Clear() => throw new NotImplementedException();
}
