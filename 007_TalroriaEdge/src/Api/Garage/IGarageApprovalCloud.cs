/*
 * Abstracts the approval-link operations against the cloud; each one reports its outcome as a
 * CloudResult, typed when it carries data, and Blocked defaults to null unless an implementation
 * overrides it.
 */
namespace Talroria.Edge.Api.Garage;

/// <summary>
/// The cloud side of customer approval links: publishing, revoking, pulling answers,
/// acknowledging them and listing the links still open.
/// </summary>
public interface IGarageApprovalCloud
{
    bool Available { get; }

    Task<CloudResult> PublishAsync(CloudLinkPublish request, CancellationToken ct);
    Task<CloudResult> RevokeAsync(string codeHash, CancellationToken ct);
    /// <summary>
    /// Fetches answers positioned by after, at most limit of them, with the page wrapped in a typed
    /// result.
    /// </summary>
    Task<CloudResult<CloudPullResponse>> PullAsync(string after, int limit, CancellationToken ct);
    Task<CloudResult> AckAsync(string answerId, CloudAck ack, CancellationToken ct);
    Task<CloudResult<List<CloudOpenLink>>> ListOpenAsync(CancellationToken ct);

    /// <summary>Why the cloud cannot be used, or null when nothing blocks it.</summary>
    string? Blocked => null;
}
