using System.Diagnostics;
using System.Runtime.InteropServices;

namespace Elsatra.Services;

/// <summary>The files the user copied to the OS clipboard.</summary>
public static class OsClipboard
{
    private const uint CF_HDROP = 15;

    [DllImport("user32.dll", SetLastError = true)]
    private static extern bool OpenClipboard(IntPtr hWndNewOwner);

    [DllImport("user32.dll", SetLastError = true)]
    private static extern bool CloseClipboard();

    [DllImport("user32.dll", SetLastError = true)]
    private static extern bool EmptyClipboard();

    [DllImport("user32.dll", SetLastError = true)]
    private static extern IntPtr GetClipboardData(uint uFormat);

    [DllImport("shell32.dll", CharSet = CharSet.Unicode)]
    private static extern uint DragQueryFile(IntPtr hDrop, uint iFile, char[]? lpszFile, uint cch);

    public static List<string> ReadFileDropList() =>
        OperatingSystem.IsWindows() ? ReadWindowsDropList() : ReadUriList();

    public static void Clear()
    {
        if (OperatingSystem.IsWindows())
        {
            if (!OpenClipboard(IntPtr.Zero)) throw new InvalidOperationException("The clipboard is in use.");
            try { EmptyClipboard(); }
            finally { CloseClipboard(); }
            return;
        }

        // Owning the clipboard with an empty uri-list leaves no files on it. xclip stays in the
        // background as the owner, so only its input is redirected (nothing to wait for on output).
        using var p = Process.Start(new ProcessStartInfo("xclip", "-selection clipboard -i -t text/uri-list")
        {
            UseShellExecute = false,
            RedirectStandardInput = true,
        }) ?? throw new InvalidOperationException("xclip did not start.");
        p.StandardInput.Close();
        p.WaitForExit(5000);
    }

    private static List<string> ReadWindowsDropList()
    {
        var paths = new List<string>();
        if (!OpenClipboard(IntPtr.Zero)) return paths;
        try
        {
            IntPtr hDrop = GetClipboardData(CF_HDROP);
            if (hDrop == IntPtr.Zero) return paths;
            // 0xFFFFFFFF asks for the number of files; then each name by index.
            uint count = DragQueryFile(hDrop, 0xFFFFFFFF, null, 0);
            for (uint i = 0; i < count; i++)
            {
                uint len = DragQueryFile(hDrop, i, null, 0);
                var buf = new char[len + 1];
                DragQueryFile(hDrop, i, buf, len + 1);
                paths.Add(new string(buf, 0, (int)len));
            }
        }
        finally
        {
            CloseClipboard();
        }
        return paths;
    }

    /// <summary>The X11 clipboard's text/uri-list (what file managers put there on copy), file URIs as paths.</summary>
    private static List<string> ReadUriList()
    {
        var paths = new List<string>();
        using var p = Process.Start(new ProcessStartInfo("xclip", "-selection clipboard -o -t text/uri-list")
        {
            UseShellExecute = false,
            RedirectStandardOutput = true,
            RedirectStandardError = true,
        });
        if (p == null) return paths;
        var stdout = p.StandardOutput.ReadToEndAsync();
        _ = p.StandardError.ReadToEndAsync();
        if (!p.WaitForExit(5000))
        {
            try { p.Kill(); } catch { }
            return paths;
        }
        // A failed read (no display, nothing copied, no uri-list on offer) means no files.
        if (p.ExitCode != 0) return paths;

        foreach (var raw in stdout.Result.Split('\n'))
        {
            var line = raw.Trim();
            if (line.Length == 0 || line.StartsWith('#')) continue; // comments are allowed in uri-lists
            if (Uri.TryCreate(line, UriKind.Absolute, out var uri) && uri.IsFile)
                paths.Add(uri.LocalPath);
        }
        return paths;
    }
}
