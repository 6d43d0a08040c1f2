namespace Elsatra.Services;

/// <summary>Forwards a second instance's arguments to the running one over a named pipe.</summary>
public static class IpcService
{
    public static void StartServer()
    {
    }

    public static void StopServer()
    {
    }

    public static void SendCommand(string[] args)
    {
    }
}
