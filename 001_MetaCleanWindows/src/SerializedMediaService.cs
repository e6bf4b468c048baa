using MetaClean.Core;

namespace MetaClean.Windows;

/// <summary>
/// Runs media work one file at a time.
///
/// <para>This sits on top of the media engine and merely waits its turn, so the result for any one
/// file is exactly what that file would produce alone, and cancellation still reaches the file that
/// is waiting or running.</para>
/// </summary>
internal sealed class SerializedMediaService(IMediaService inner) : IMediaService
{
    /// <summary>
    /// A count of one means at most one inner call runs at a time, across all four operations.
    /// </summary>
    readonly SemaphoreSlim _gate = new(1, 1);

    private async Task<T> Run<T>(Func<Task<T>> action, CancellationToken ct)
    {
        // Cancellation only applies while waiting for a turn. Once the gate is held, the work runs
        // with CancellationToken.None at the Task.Run level, and the inner call receives ct
        // itself.
        await _gate.WaitAsync(ct).ConfigureAwait(false);
        // Task.Run moves any synchronous part of the inner call off the caller's thread. The
        // finally block releases the gate even when the call throws.
        try { return await Task.Run(action, CancellationToken.None).ConfigureAwait(false); }
        finally { _gate.Release(); }
    }

    public Task<InspectionReport> InspectAsync(string path, CancellationToken ct)
        => Run(() => inner.InspectAsync(path, ct), ct);

    public Task<VerifiedCleanResult> CleanAsync(string path, CleaningOptions options,
        IProgress<ProcessingStage>? progress, CancellationToken ct)
        => Run(() => inner.CleanAsync(path, options, progress, ct), ct);

    public Task<string> ExportAsync(VerifiedCleanResult result, string destination, CancellationToken ct)
        => Run(() => inner.ExportAsync(result, destination, ct), ct);

    public async Task DiscardAsync(VerifiedCleanResult result)
    {
        // Cleanup goes through the gate too, so it never runs beside other media work.
        await _gate.WaitAsync().ConfigureAwait(false);
        // There is no token here, so a discard always waits for its turn and is never cancelled.
        try { await Task.Run(() => inner.DiscardAsync(result)).ConfigureAwait(false); }
        finally { _gate.Release(); }
    }
}
