namespace MetaClean.Windows;

/// <summary>
/// Delays a user close until an asynchronous cleanup has completed.
/// </summary>
public sealed class WindowCloseCoordinator
{
    private readonly Action<Func<Task>> _schedule;
    private readonly Func<Task> _cleanup;
    private readonly Action _resumeClose;
    private readonly Action<Exception> _reportError;
    private readonly TimeSpan _cleanupTimeout;
    private bool _started;
    private bool _finished;

    /// <summary>
    /// Creates a close coordinator.
    /// </summary>
    /// <param name="schedule">Starts the asynchronous cleanup outside the cancelable close event.</param>
    /// <param name="cleanup">Performs the work that must complete before the window closes.</param>
    /// <param name="resumeClose">Retries the close once cleanup has returned.</param>
    /// <param name="reportError">Receives any unexpected cleanup exception.</param>
    /// <param name="cleanupTimeout">Optional maximum time to wait for cleanup; defaults to eight seconds.</param>
    public WindowCloseCoordinator(
        Action<Func<Task>> schedule,
        Func<Task> cleanup,
        Action resumeClose,
        Action<Exception> reportError,
        TimeSpan? cleanupTimeout = null)
    {
        _schedule = schedule;
        _cleanup = cleanup;
        _resumeClose = resumeClose;
        _reportError = reportError;
        _cleanupTimeout = cleanupTimeout ?? TimeSpan.FromSeconds(8);
    }

    /// <summary>
    /// Handles the close event and reports whether this cycle should be canceled.
    /// </summary>
    public bool ShouldCancelClose()
    {
        // The retried close after cleanup must go through.
        if (_finished)
            return false;

        // Repeated close requests during cleanup are swallowed without starting cleanup again.
        if (_started)
            return true;

        _started = true;
        _schedule(FinishAsync);
        return true;
    }

    private async Task FinishAsync()
    {
        try
        {
            // WaitAsync stops waiting after the timeout but does not stop the cleanup itself.
            await _cleanup().WaitAsync(_cleanupTimeout);
        }
        catch (Exception error)
        {
            _reportError(error);
        }
        finally
        {
            // Set before resuming so the retried close sees it and is not canceled again; runs on
            // failure or timeout too.
            _finished = true;
            _resumeClose();
        }
    }
}
