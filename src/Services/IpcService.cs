/*
 * Hands a second launch's arguments to the running instance. SendCommand makes paths absolute,
 * serializes the array as JSON and writes it to a local named pipe. ServeAsync, started once by
 * StartServer on a background task, reads each message whole and passes the first argument that is
 * a URL or an existing path to ForegroundLaunch.Launch. StopServer ends the loop by cancelling the
 * shared token source.
 */
using System.IO.Pipes;
using Newtonsoft.Json;

namespace Elsatra.Services;

/// <summary>Forwards a second instance's arguments to the running one over a named pipe.</summary>
public static class IpcService
{
    private const string PipeName = "ElsatraIpc";
    private static CancellationTokenSource? _cts;

    public static void StartServer()
    {
        // A repeat call while the loop runs is ignored; once StopServer clears the source, a new
        // loop can start.
        if (_cts != null) return;
        _cts = new CancellationTokenSource();
        var token = _cts.Token;
        _ = Task.Run(() => ServeAsync(token));
    }

    public static void StopServer()
    {
        _cts?.Cancel();
        _cts = null;
    }

    public static void SendCommand(string[] args)
    {
        // Paths are made absolute here: the running instance has another working directory.
        var forwarded = args.Select(a => IsUrl(a) || a.StartsWith('-') ? a : Path.GetFullPath(a)).ToArray();
        try
        {
            using var client = new NamedPipeClientStream(".", PipeName, PipeDirection.Out);
            // Waits at most 5000 ms; a timeout or pipe error is swallowed below, and the command
            // is dropped.
            client.Connect(5000);
            using var writer = new StreamWriter(client);
            // Disposing the writer flushes and closes the pipe, which ends the server's
            // ReadToEndAsync.
            writer.Write(JsonConvert.SerializeObject(forwarded));
        }
        catch (TimeoutException) { }
        catch (IOException) { }
    }

    private static async Task ServeAsync(CancellationToken token)
    {
        while (!token.IsCancellationRequested)
        {
            try
            {
                // One instance per iteration: each client is served, then the pipe is disposed and
                // recreated.
                await using var server = new NamedPipeServerStream(PipeName, PipeDirection.In, 1,
                    PipeTransmissionMode.Byte, PipeOptions.Asynchronous);
                await server.WaitForConnectionAsync(token);
                using var reader = new StreamReader(server);
                var args = JsonConvert.DeserializeObject<string[]>(await reader.ReadToEndAsync(token));
                HandleCommand(args ?? Array.Empty<string>());
            }
            catch (OperationCanceledException) { return; }
            catch (Exception)
            {
                // One bad message or failed launch must not stop the server; avoid a hot loop.
                try { await Task.Delay(200, token); } catch (OperationCanceledException) { return; }
            }
        }
    }

    /// <summary>Opens the path or URL the arguments name, as /api/open does.</summary>
    private static void HandleCommand(string[] args)
    {
        // Flags and missing paths are skipped; only the first match opens.
        var target = args.FirstOrDefault(a => IsUrl(a) || File.Exists(a) || Directory.Exists(a));
        if (target != null)
            ForegroundLaunch.Launch(target);
    }

    private static bool IsUrl(string s) =>
        s.StartsWith("http:", StringComparison.OrdinalIgnoreCase)
        || s.StartsWith("https:", StringComparison.OrdinalIgnoreCase)
        || s.StartsWith("ms-word:", StringComparison.OrdinalIgnoreCase)
        || s.StartsWith("ms-excel:", StringComparison.OrdinalIgnoreCase)
        || s.StartsWith("ms-powerpoint:", StringComparison.OrdinalIgnoreCase);
}
