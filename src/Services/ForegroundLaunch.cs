using System.Diagnostics;
using System.Runtime.InteropServices;

namespace Elsatra.Services;

/// <summary>
/// Launches an app while relaxing Windows' foreground-stealing restrictions so
/// the new window is brought to the front instead of just flashing the taskbar.
/// </summary>
internal static class ForegroundLaunch
{
    private const int ASFW_ANY = -1;
    private const uint SPI_SETFOREGROUNDLOCKTIMEOUT = 0x2001;
    private const uint SPIF_SENDCHANGE = 0x2;

    [DllImport("user32.dll", SetLastError = true)]
    private static extern bool AllowSetForegroundWindow(int dwProcessId);

    [DllImport("user32.dll", SetLastError = true)]
    private static extern bool SystemParametersInfo(uint uiAction, uint uiParam, nuint pvParam, uint fWinIni);

    public static void Launch(string target)
    {
        try
        {
            // Passing zero as pvParam sets the foreground lock timeout to 0 ms, and
            // SPIF_SENDCHANGE broadcasts the change.
            SystemParametersInfo(SPI_SETFOREGROUNDLOCKTIMEOUT, 0, UIntPtr.Zero, SPIF_SENDCHANGE);
            // ASFW_ANY (-1) lets any process, including the one started next, take the foreground.
            AllowSetForegroundWindow(ASFW_ANY);
        }
        catch
        {
            // Best-effort only; the OS may ignore the timeout change but the
            // process still starts, it just won't always be focused.
        }

        // Shell execute lets target be a document, URL or shortcut opened by its handler.
        // Exceptions here are not caught.
        Process.Start(new ProcessStartInfo
        {
            FileName = target,
            UseShellExecute = true
        });
    }
}
