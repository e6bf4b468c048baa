using System.Diagnostics;
using System.IO;
using System.IO.Pipes;
using System.Text.Json;

namespace MetaClean.Windows;

/// <summary>Keeps MetaClean to one copy at a time, handing selections over a private pipe.
///
/// <para>The pipe is named for the interactive session, not the machine, and only the current
/// user may connect to it, so one signed-in user's copy does not accept files from anyone else
/// who is signed in at the same time.</para></summary>
public sealed class SingleInstance : IDisposable
{
    readonly Mutex _mutex;
    readonly string _pipeName;

    // A selection is at most a few thousand paths, well under this. The cap is what stops
    // a sender from pushing an unbounded message at our pipe and exhausting memory.
    const int MaxMessageBytes = 4 * 1024 * 1024;

    /// <summary>Whether this copy won the single-instance race.</summary>
    public bool IsFirst { get; }

    readonly CancellationTokenSource _stop = new();

    /// <summary>Create the instance.</summary>
    public SingleInstance(string? name = null)
    {
        // A blank variable falls back to the shared default name, just as if it were unset.
        name ??= Environment.GetEnvironmentVariable("METACLEAN_INSTANCE_NAME") is { Length: > 0 } scoped
            ? scoped : "MetaClean";
        _pipeName = PipeName(name);
        // Local\ scopes the mutex to the session. The initial-owner flag plus 'first' tell whether
        // this copy created it.
        _mutex = new Mutex(true, $@"Local\{name}.SingleInstance", out bool first);
        IsFirst = first;
    }

    /// <summary>The session-scoped rendezvous name.
    ///
    /// <para>Explicitly scoped copies are deliberate permission for a test instance to have its own
    /// rendezvous. A blank environment value is treated as unset so shell activation cannot silently
    /// lose its safe per-session default.</para></summary>
    static string PipeName(string name)
        => $"{name}.Open.{Process.GetCurrentProcess().SessionId.ToString()}";

    /// <summary>The first copy listens here and hands each connection on to be read.</summary>
    public void Listen(Action<string[]> received)
    {
        if (!IsFirst) throw new InvalidOperationException("Only the first copy listens");
        _ = Task.Run(async () =>
        {
            while (!_stop.IsCancellationRequested)
            {
                // A fresh server instance is made for each connection while earlier handlers may
                // still hold theirs, so the loop can accept the next sender straight away. Each
                // handler disposes its own.
                var server = new NamedPipeServerStream(
                    _pipeName, PipeDirection.InOut, maxNumberOfServerInstances: NamedPipeServerStream.MaxAllowedServerInstances,
                    PipeTransmissionMode.Byte, PipeOptions.Asynchronous | PipeOptions.CurrentUserOnly);
                // Cancelling in Dispose ends the loop here. The unconnected server is disposed
                // because no handler will take it.
                try { await server.WaitForConnectionAsync(_stop.Token).ConfigureAwait(false); }
                catch (OperationCanceledException) { await server.DisposeAsync(); return; }
                // This is not awaited, so a slow sender cannot hold up the accept loop.
                _ = TakeAsync(server, received);
            }
        });
    }

    /// <summary>
    /// Reads one message, hands it on, then acknowledges it.
    /// </summary>
    private async Task TakeAsync(NamedPipeServerStream server, Action<string[]> received)
    {
        await using (server)
        {
            try
            {
                // Linking to _stop means shutdown also aborts a read in progress. The 10-second
                // ceiling stops a silent sender from pinning a handler forever.
                using var limit = CancellationTokenSource.CreateLinkedTokenSource(_stop.Token);
                limit.CancelAfter(TimeSpan.FromSeconds(10));
                var header = new byte[4];
                await server.ReadExactlyAsync(header, limit.Token);
                // The frame is a 4-byte length in native byte order, then the JSON body, matching
                // what Send writes on the same machine.
                int length = BitConverter.ToInt32(header);
                // Negative or oversized lengths are dropped before any allocation. For example, a
                // length of 0x7FFFFFFF is rejected rather than allocated.
                if (length is < 0 or > MaxMessageBytes) return;
                var message = new byte[length];
                await server.ReadExactlyAsync(message, limit.Token);
                if (Decode(message) is not { } paths) return;
                // A fault in the receiver is swallowed, so the sender still gets its
                // acknowledgement.
                try { received(paths); } catch { }
                // The single byte 1 is the acknowledgement that Send waits for. Without it, the
                // sender retries and then starts its own copy.
                await server.WriteAsync(new byte[] { 1 }, limit.Token);
                await server.FlushAsync(limit.Token);
            }
            catch (Exception error) when (error is IOException or OperationCanceledException or ObjectDisposedException) { }
        }
    }

    /// <summary>Hand paths to the running copy. Returns false if it never answered, so
    /// the caller can start its own rather than silently losing the request.</summary>
    public bool Send(IReadOnlyList<string> paths, TimeSpan timeout)
    {
        var sent = Stopwatch.StartNew();
        var body = Encode(paths);
        var message = new byte[4 + body.Length];
        // This writes body.Length into the first 4 bytes. For example, a 20-byte body gives the
        // frame 14 00 00 00 followed by the body on little-endian hardware.
        BitConverter.TryWriteBytes(message.AsSpan(), body.Length);
        body.CopyTo(message, 4);
        while (sent.Elapsed < timeout)
        {
            try
            {
                using var client = new NamedPipeClientStream(".", _pipeName,
                    PipeDirection.InOut, PipeOptions.CurrentUserOnly);
                // Each attempt waits at most a second, and never less than 1 ms. For example, with
                // 300 ms left it waits 300.
                client.Connect(Math.Max(1, (int)Math.Min(1000, (timeout - sent.Elapsed).TotalMilliseconds)));
                client.Write(message, 0, message.Length);
                client.Flush();
                // This call can already have spent most of its budget waiting for Connect. The
                // accepted reply gets its own short ceiling, but a timeout is reported even if the
                // inner task later completes successfully.
                var reply = Task.Run(() => client.ReadByte());
                // The reply wait can exceed the overall timeout, so Send may run up to about 12
                // seconds past its budget.
                if (reply.Wait(TimeSpan.FromSeconds(12)) && reply.Result == 1) return true;
            }
            catch (Exception error) when (error is TimeoutException or IOException or UnauthorizedAccessException
                or AggregateException) { }
            // This pause spaces out retries while the first copy is between servers or still
            // starting.
            Thread.Sleep(100);
        }
        return false;
    }

    /// <summary>Encode the path list used by the pipe.</summary>
    public static byte[] Encode(IReadOnlyList<string> paths) => JsonSerializer.SerializeToUtf8Bytes(paths);

    /// <summary>Decode a pipe message; null when it is not a path list.</summary>
    public static string[]? Decode(byte[] message)
    {
        // Blank entries are dropped. A JSON null decodes to null, and any other parse failure also
        // gives null.
        try { return JsonSerializer.Deserialize<string[]>(message)?.Where(path => !string.IsNullOrWhiteSpace(path)).ToArray(); }
        catch (JsonException) { return null; }
    }

    /// <summary>The launch arguments that name an existing file or folder by a fully qualified
    /// path, each once.</summary>
    public static string[] FilesFromArguments(IEnumerable<string> arguments) =>
        arguments
            .Select(argument =>
            {
                try
                {
                    // Relative paths are refused because they would resolve against this process's
                    // directory rather than the launcher's.
                    if (string.IsNullOrWhiteSpace(argument) || !Path.IsPathFullyQualified(argument)) return null;
                    // GetFullPath normalises dot segments so that duplicates compare equal;
                    // Distinct then ignores case.
                    string path = Path.GetFullPath(argument);
                    return File.Exists(path) || Directory.Exists(path) ? path : null;
                }
                catch (Exception error) when (error is ArgumentException or NotSupportedException
                    or PathTooLongException or IOException or UnauthorizedAccessException) { return null; }
            })
            .Where(path => path is not null)
            .Cast<string>()
            .Distinct(StringComparer.OrdinalIgnoreCase)
            .ToArray();

    /// <summary>Dispose this value.</summary>
    public void Dispose()
    {
        // Cancelling first stops the listener before the token source is disposed beneath it.
        _stop.Cancel();
        if (IsFirst)
        {
            // ReleaseMutex throws if this thread does not own the mutex; disposing it is still fine.
            try { _mutex.ReleaseMutex(); } catch (ApplicationException) { }
        }
        _mutex.Dispose();
        _stop.Dispose();
    }
}
