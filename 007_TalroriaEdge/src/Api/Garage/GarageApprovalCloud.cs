using System.Collections.Concurrent;
using System.Net.Http.Json;
using System.Text.Json.Serialization;

namespace Talroria.Edge.Api.Garage;

/// <summary>Outcome + everything needed to log/report it without throwing.</summary>
public class CloudResult
{
    public CloudFailure Failure { get; init; } = CloudFailure.None;

    /// <summary>Stable machine code when the hub gave one (never a message — logging it cannot leak a secret).</summary>
    public string? Code { get; init; }

    public string? Message { get; init; }

    /// <summary>
    /// Ok is derived solely from Failure, so a Success with a null Message or Code is still Ok.
    /// </summary>
    public bool Ok => Failure == CloudFailure.None;

    public static CloudResult Success() => new();

    public static CloudResult Transient(string message, string? code = null) => new() { Failure = CloudFailure.Transient, Message = message, Code = code };

    /// <summary>The hub refused and will always refuse this: the caller must surface it and drop the answer — never re-queue it.</summary>
    public static CloudResult Permanent(string message, string? code = null) => new() { Failure = CloudFailure.Permanent, Message = message, Code = code };
}

/// <summary>A <see cref="CloudResult"/> carrying a value.</summary>
public sealed class CloudResult<T> : CloudResult
{
    public T? Value { get; init; }

    public static CloudResult<T> Success(T value) => new() { Value = value };

    /// <summary>
    /// The new static hides the base factory so a typed call site gets a CloudResult&lt;T&gt; back
    /// instead of the untyped base.
    /// </summary>
    public static new CloudResult<T> Transient(string message, string? code = null) => new() { Failure = CloudFailure.Transient, Message = message, Code = code };

    public static new CloudResult<T> Permanent(string message, string? code = null) => new() { Failure = CloudFailure.Permanent, Message = message, Code = code };

    /// <summary>
    /// Copies only the failure fields, so Value stays default; it is meant for passing on a result
    /// that is not Ok under another value type.
    /// </summary>
    public static CloudResult<T> From(CloudResult failed) => new() { Failure = failed.Failure, Code = failed.Code, Message = failed.Message };
}

/// <summary>
/// The gate's client to the Cloud Garage hub (the relay/answer rendezvous — never the LAN data path).
/// Implementations must not throw: every caller outcome must be one this interface reports.
/// </summary>
public interface IGarageApprovalCloud
{
    /// <summary>True once linked. The poller idles until then.</summary>
    bool Available { get; }

    /// <summary>
    /// Why Cloud mirroring is currently refused, or null when it is allowed.
    /// </summary>
    public string? Blocked => null;

    /// <summary>POST /api/garage/link/publish — mirror the arm's relay-code hash (never the code).</summary>
    Task<CloudResult> PublishAsync(CloudLinkPublish request, CancellationToken ct);

    /// <summary>DELETE /api/garage/link/{codeHash}.</summary>
    Task<CloudResult> RevokeAsync(string codeHash, CancellationToken ct);

    /// <summary>GET /api/garage/pull — answers for our published links past the cursor.</summary>
    Task<CloudResult<CloudPullResponse>> PullAsync(string after, int limit, CancellationToken ct);

    /// <summary>POST /api/garage/link/{answerId}/ack — only after the answer is durable locally.</summary>
    Task<CloudResult> AckAsync(string answerId, CloudAck ack, CancellationToken ct);

    /// <summary>
    /// GET /api/garage/open — the hub's list of our links still awaiting an answer
    /// (metadata only, never a code or its hash).
    /// </summary>
    Task<CloudResult<List<CloudOpenLink>>> ListOpenAsync(CancellationToken ct);
}

/// <summary>
/// In-process "work queued" signal so the outbox poller wakes immediately instead of
/// waiting out its idle interval. A single-permit semaphore: a second kick while one is waiting is
/// a no-op — the queue is drained per round, so no work is missed by coalescing.
/// </summary>
internal static class GarageCloudApprovalSignal
{
    /// <summary>
    /// Starts at zero permits with a ceiling of one, so any number of kicks before a wait collapses
    /// into a single wake. A waiter with no kick pending sleeps until the timeout.
    /// </summary>
    private static readonly SemaphoreSlim Gate = new(0, 1);

    public static void Kick()
    {
        // Release on a full semaphore throws SemaphoreFullException rather than stacking a second
        // permit. Swallowing it is what makes Kick safe to call from any enqueue path.
        try { Gate.Release(); }
        catch (SemaphoreFullException) { } // already kicked: the pending round will see the new work
    }

    /// <summary>
    /// Returns true when woken by a kick and false when the timeout elapses, and consumes the
    /// permit either way it is taken. Cancellation surfaces as OperationCanceledException, not
    /// false.
    /// </summary>
    public static Task<bool> WaitAsync(TimeSpan timeout, CancellationToken ct) => Gate.WaitAsync(timeout, ct);
}
