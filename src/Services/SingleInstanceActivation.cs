using System;
using System.IO;
using System.IO.Pipes;
using System.Threading;

namespace JalraVex.Services;

/// <summary>
/// Ensures only ONE JalraVex instance owns the UI. A jalravex-port link
/// activation can be delivered by several registrations, and each activation
/// launches a process, so without this a single click could spawn multiple
/// windows. The first process owns a named mutex; later activations hand
/// their port link to it over a named pipe and exit.
/// </summary>
public static class SingleInstanceActivation
{
    /// <summary>
    /// The "Local\" prefix scopes the mutex to the current session, so each logged-in user gets
    /// their own primary instance.
    /// </summary>
    private const string MutexName = "Local\\JalraVex.Primary";
    // Named per user, like the session-scoped mutex, so another user's instance neither holds the
    // name nor receives this user's links.
    private static readonly string PipeName = "JalraVex.Activation.v1." + Environment.UserName;
    private static Mutex? _mutex;

    /// <summary>Try to become the primary UI process. False = another one is already running.</summary>
    public static bool TryBecomePrimary()
    {
        try
        {
            // Requesting initial ownership makes creation and the ownership check atomic. The
            // field keeps the mutex referenced for the life of the process.
            _mutex = new Mutex(true, MutexName, out var first);
            return first;
        }
        catch
        {
            // If the mutex cannot be created, this process acts as primary. That can mean two
            // windows, but the app never fails to start.
            return true; // never block startup on a mutex failure
        }
    }

    /// <summary>Hand an activation URL to the already-running primary instance.</summary>
    public static bool SendToPrimary(string url, int timeoutMs = 3000)
    {
        try
        {
            using var client = new NamedPipeClientStream(".", PipeName, PipeDirection.Out);
            // Connect throws TimeoutException when no primary is listening within timeoutMs. The
            // catch below turns that into false.
            client.Connect(timeoutMs);
            // AutoFlush pushes the line through the pipe before the using blocks dispose the
            // stream.
            using var w = new StreamWriter(client) { AutoFlush = true };
            w.WriteLine(url);
            return true;
        }
        catch
        {
            return false; // no primary found / pipe busy — caller falls back to processing locally
        }
    }

    /// <summary>
    /// Background listener in the primary instance. One url per connection,
    /// connections are serviced serially (activation is a rare, single-user event).
    /// </summary>
    public static void StartListener(Action<string> onUrl)
    {
        var t = new Thread(() =>
        {
            while (true)
            {
                try
                {
                    // maxNumberOfServerInstances is 1, so a second client waits or times out while
                    // one connection is being handled. A new server instance is created for each
                    // connection.
                    using var server = new NamedPipeServerStream(PipeName, PipeDirection.In,
                        1, PipeTransmissionMode.Byte, PipeOptions.None);
                    server.WaitForConnection();
                    using var r = new StreamReader(server);
                    var line = r.ReadLine();
                    // onUrl runs on this background thread, not the UI thread. Only the first line
                    // of each connection is read.
                    if (!string.IsNullOrWhiteSpace(line)) onUrl(line);
                }
                catch (Exception ex)
                {
                    FtxLog.Warn("[activation] listener error: " + ex.Message);
                    // The pause keeps a failure that repeats from spinning the loop and flooding
                    // the log.
                    Thread.Sleep(500);
                }
            }
        }) { IsBackground = true, Name = "ftx-activation" };
        t.Start();
    }

    /// <summary>The jalravex-port link among the startup args, or null.</summary>
    public static string? FindActivationUrl(string[] args)
    {
        foreach (var a in args)
        {
            // The scheme match ignores case, and the first matching argument wins.
            if (a.StartsWith("jalravex-port://", StringComparison.OrdinalIgnoreCase)) return a;
        }
        return null;
    }
}
