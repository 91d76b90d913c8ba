namespace Talroria.Migrate;

/// <summary>One log line.</summary>
public partial interface ILog
{
    void Info(string message);
}

/// <summary>Discards all lines.</summary>
public sealed class NullLog : ILog
{
    public static readonly NullLog Instance = new();
    public void Info(string message) { }
}

/// <summary>Writes to the console.</summary>
public sealed class ConsoleLog : ILog
{
    public void Info(string message) => Console.WriteLine(message);
}

/// <summary>Passes each line to a callback.</summary>
/// <param name="write">Callback per line.</param>
public sealed class DelegateLog(Action<string> write) : ILog
{
    public void Info(string message) => write(message);
}

/// <summary>Current phase and progress of a run.</summary>
public sealed record ProgressInfo(string Phase, int Done, int Total,
    int Created = 0, int Queued = 0, int Skipped = 0, int AlreadyDone = 0);

/// <summary>Pause and resume of a run.</summary>
public sealed class RunControl
{
    private volatile TaskCompletionSource<bool>? _gate;   // not completed = paused
    public bool IsPaused => _gate != null;

    /// <summary>
    /// Repeated Pause keeps the existing gate. Asynchronous continuations keep the waiters from
    /// running inline on the thread that calls Resume.
    /// </summary>
    public void Pause() => _gate ??= new(TaskCreationOptions.RunContinuationsAsynchronously);

    /// <summary>
    /// Clearing the gate before completing it lets later waiters pass straight through. When not
    /// paused this does nothing.
    /// </summary>
    public void Resume() => Interlocked.Exchange(ref _gate, null)?.TrySetResult(true);

    /// <summary>Waits until the run may continue; cancels the wait on cancel.</summary>
    public async Task WaitIfPausedAsync(CancellationToken ct)
    {
        // Read once into a local so a concurrent Resume cannot null the gate between the check and
        // the await.
        var g = _gate;
        if (g == null) return;
        // On cancel only this wait ends and throws; the shared gate stays open for other waiters.
        await g.Task.WaitAsync(ct);
    }
}
