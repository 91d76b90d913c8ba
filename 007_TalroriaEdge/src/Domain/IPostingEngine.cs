using Npgsql;

namespace Talroria.Edge.Domain;

/// <summary>
/// What the routes ask of the posting engine: post, amend and cancel a document, bill a purchase's
/// charges, and settle provisionally costed sales.
/// </summary>
public interface IPostingEngine
{
    /// <summary>Posts a DRAFT document in its own transaction.</summary>
    Task<SubmitResult> SubmitAsync(Guid docId, Guid userId, CancellationToken ct = default);

    /// <summary>Posts a DRAFT document inside the caller's transaction.</summary>
    Task<SubmitResult> SubmitAsync(NpgsqlConnection conn, NpgsqlTransaction tx, Guid docId, Guid userId, CancellationToken ct = default);

    /// <summary>Re-posts an edited posted document inside the caller's transaction.</summary>
    Task<SubmitResult> AmendAsync(NpgsqlConnection conn, NpgsqlTransaction tx, Guid docId, Guid userId, CancellationToken ct = default);

    /// <summary>Cancels a posted document in its own transaction.</summary>
    Task CancelAsync(Guid docId, Guid userId, CancellationToken ct = default);

    /// <summary>Refuses a posting date that has no open year to land in.</summary>
    Task EnsurePostingDateAllowedAsync(NpgsqlConnection conn, NpgsqlTransaction tx, Guid docId, DateOnly date, CancellationToken ct = default);

    /// <summary>Bills the charges of a posted purchase invoice that have no bill yet.</summary>
    Task AddChargeBillsAsync(Guid parentDocId, Guid userId, string? newChargesJsonArray = null, CancellationToken ct = default);

    /// <summary>Settles the open provisional slices against the receipts on hand.</summary>
    Task<SettleSummary> SettleWaitingAsync(Guid companyId, Guid userId, Guid? itemId, bool dryRun, DateOnly? upTo,
        CancellationToken ct, IReadOnlyCollection<Guid>? branchIds = null);

    /// <summary>Finds sold lines settled beyond their quantity and undoes the excess settlements.</summary>
    Task<ConflictSummary> ResolveSettlementConflictsAsync(Guid companyId, Guid userId, bool dryRun,
        CancellationToken ct, IReadOnlyCollection<Guid>? branchIds = null);

    /// <summary>The scheduled settlement run; <paramref name="force"/> runs it whatever the schedule says.</summary>
    Task<AutoSettleResult> AutoSettleAsync(Guid companyId, DateTime now, bool force, CancellationToken ct);
}
