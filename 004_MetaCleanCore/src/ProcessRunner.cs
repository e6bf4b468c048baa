using System.ComponentModel;
using System.Diagnostics;
using System.Text;

namespace MetaClean.Core;

/// <summary>
/// Starts a program directly (no shell) with an argument list, feeds or closes its standard input,
/// reads standard output as bytes and standard error as text at the same time, and kills the whole
/// process tree on timeout, cancellation or output beyond the cap. A non-zero exit code is returned,
/// not thrown.
/// </summary>
public sealed class ProcessRunner(int maxOutputBytes = 256 * 1024 * 1024) : IProcessRunner
{
    public async Task<ProcessResult> RunAsync(string executable, IReadOnlyList<string> arguments, TimeSpan timeout, CancellationToken ct,
        IReadOnlyDictionary<string, string?>? environment = null, byte[]? input = null)
    {
        ct.ThrowIfCancellationRequested();
        var info = new ProcessStartInfo(executable)
        {
            UseShellExecute = false,
            CreateNoWindow = true,
            RedirectStandardInput = true,
            RedirectStandardOutput = true,
            RedirectStandardError = true,
            StandardErrorEncoding = new UTF8Encoding(false)
        };
        foreach (var argument in arguments) info.ArgumentList.Add(argument);
        // A null value removes the variable from the child's environment.
        if (environment is not null)
            foreach (var (key, value) in environment)
                if (value is null) info.Environment.Remove(key); else info.Environment[key] = value;
        using var process = new Process { StartInfo = info };
        try { process.Start(); }
        catch (Exception error) when (error is Win32Exception or InvalidOperationException)
        {
            throw new MetadataException($"Could not start {Path.GetFileName(executable)}: {error.Message}", error);
        }
        var name = Path.GetFileName(executable);
        var overflow = false;
        using var timer = new CancellationTokenSource(timeout);
        using var stop = CancellationTokenSource.CreateLinkedTokenSource(ct, timer.Token);
        using (stop.Token.Register(() => Kill(process)))
        {
            var feed = Task.Run(async () =>
            {
                // A program that exits or closes its input early makes the write fail; its exit
                // code and output still tell what happened.
                try
                {
                    if (input is not null) await process.StandardInput.BaseStream.WriteAsync(input);
                    process.StandardInput.Close();
                }
                catch (IOException) { }
                catch (ObjectDisposedException) { }
            });
            var output = Task.Run(async () =>
            {
                using var buffer = new MemoryStream();
                var chunk = new byte[81920];
                int read;
                while ((read = await process.StandardOutput.BaseStream.ReadAsync(chunk)) > 0)
                {
                    if (buffer.Length + read > maxOutputBytes)
                    {
                        overflow = true;
                        Kill(process);
                        break;
                    }
                    buffer.Write(chunk, 0, read);
                }
                return buffer.ToArray();
            });
            var error = process.StandardError.ReadToEndAsync();
            // A grandchild left running after the kill can hold the pipes open, so the stop token
            // also ends the wait for them.
            try { await Task.WhenAll(feed, output, error).WaitAsync(stop.Token); }
            catch (OperationCanceledException) when (stop.IsCancellationRequested) { }
            await process.WaitForExitAsync();
            ct.ThrowIfCancellationRequested();
            if (timer.IsCancellationRequested)
                throw new MetadataException($"{name} did not finish within {timeout.TotalSeconds:0} seconds");
            if (overflow)
                throw new MetadataException($"{name} produced more than {maxOutputBytes} bytes of output");
            return new ProcessResult(process.ExitCode, await output, await error);
        }
    }

    private static void Kill(Process process)
    {
        try { process.Kill(entireProcessTree: true); }
        catch (InvalidOperationException) { }
        catch (Win32Exception) { }
    }
}
