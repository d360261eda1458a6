using System.Diagnostics;
using System.IO.Pipes;
using System.Windows;
using Poodle.Core.Logging;

namespace Poodle.App.Services;

/// <summary>
/// One running Poodle per sign-in session, talking over a named pipe. A second start of the same
/// build asks the running one to show itself and then quits; a start of a different build (another
/// folder, such as a newly installed version) asks the running one to exit and takes its place, so
/// the build the user just opened is the one they get.
/// </summary>
public static class SingleInstance
{
    private const string Show = "show";
    private const string Replace = "replace";
    private const string Exiting = "exit";

    /// <summary>Named after the instance mutex, per session like the mutex, so two signed-in users
    /// each keep their own Poodle.</summary>
    private static readonly string PipeName = $"{App.InstanceName}.{Process.GetCurrentProcess().SessionId}";

    /// <summary>
    /// Runs before the instance mutex is taken. A running Poodle from another folder answers with
    /// its process id and exits; this waits for it, so the mutex is free by the time App asks.
    /// </summary>
    public static void ReplaceOtherBuilds()
    {
        // Without the mutex nobody is running, and a pipe connect would only spend its timeout.
        if (!Mutex.TryOpenExisting(App.InstanceName, out var mutex)) return;
        mutex.Dispose();

        var reply = Send($"{Replace}\t{Environment.ProcessPath}");
        if (reply is null || !reply.StartsWith(Exiting + " ", StringComparison.Ordinal)
            || !int.TryParse(reply[(Exiting.Length + 1)..], out var pid)) return;
        try
        {
            using var other = Process.GetProcessById(pid);
            // The other build stops its servers first, which it gives six seconds.
            if (!other.WaitForExit(TimeSpan.FromSeconds(15)))
                PoodleLog.Warn("The other Poodle build did not exit in time.");
        }
        catch (ArgumentException)
        {
            // Already gone.
        }
    }

    /// <summary>True when a running Poodle took the request to show itself.</summary>
    public static bool SignalExisting() => Send(Show) is not null;

    /// <summary>
    /// Answers the requests of later starts until disposed. Both actions run on the dispatcher of
    /// the caller, the UI thread.
    /// </summary>
    public static IDisposable Listen(Action show, Action exit)
    {
        var dispatcher = Application.Current.Dispatcher;
        var stop = new CancellationTokenSource();
        _ = Task.Run(() => ServeAsync(request =>
        {
            // A replace request from this same build is the start that will signal "show" next.
            if (!request.StartsWith(Replace + "\t", StringComparison.Ordinal))
            {
                dispatcher.BeginInvoke(show);
                return Show;
            }
            var sender = request[(Replace.Length + 1)..];
            if (string.Equals(sender, Environment.ProcessPath, StringComparison.OrdinalIgnoreCase)) return Replace;
            PoodleLog.Info("Another Poodle build is starting; this one exits for it: " + sender);
            dispatcher.BeginInvoke(exit);
            return $"{Exiting} {Environment.ProcessId}";
        }, stop.Token));
        return new Listener(stop);
    }

    private static async Task ServeAsync(Func<string, string> answer, CancellationToken token)
    {
        while (!token.IsCancellationRequested)
        {
            try
            {
                await using var pipe = new NamedPipeServerStream(PipeName, PipeDirection.InOut, 1,
                    PipeTransmissionMode.Byte, PipeOptions.Asynchronous | PipeOptions.CurrentUserOnly);
                await pipe.WaitForConnectionAsync(token).ConfigureAwait(false);
                using var reader = new StreamReader(pipe, leaveOpen: true);
                await using var writer = new StreamWriter(pipe, leaveOpen: true) { AutoFlush = true };
                var request = await reader.ReadLineAsync(token).ConfigureAwait(false) ?? string.Empty;
                await writer.WriteLineAsync(answer(request)).ConfigureAwait(false);
            }
            catch (OperationCanceledException)
            {
                return;
            }
            catch (Exception ex)
            {
                // A client that hangs up mid-request must not end the listening.
                PoodleLog.Warn("Single-instance request failed: " + ex.Message);
                await Task.Delay(500, CancellationToken.None).ConfigureAwait(false);
            }
        }
    }

    /// <summary>Sends one line and returns the answer, or null when nobody answered in time.</summary>
    private static string? Send(string request)
    {
        try
        {
            using var pipe = new NamedPipeClientStream(".", PipeName, PipeDirection.InOut, PipeOptions.CurrentUserOnly);
            pipe.Connect(2000);
            using var writer = new StreamWriter(pipe, leaveOpen: true) { AutoFlush = true };
            writer.WriteLine(request);
            using var reader = new StreamReader(pipe, leaveOpen: true);
            // Pipes have no read timeout, and a hung instance must not hang this start too.
            var reply = reader.ReadLineAsync();
            return reply.Wait(TimeSpan.FromSeconds(3)) ? reply.Result : null;
        }
        catch (Exception ex) when (ex is TimeoutException or IOException or UnauthorizedAccessException)
        {
            return null;
        }
    }

    private sealed class Listener(CancellationTokenSource stop) : IDisposable
    {
        public void Dispose() => stop.Cancel();
    }
}
