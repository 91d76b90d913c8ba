namespace Talroria.Edge.Domain.Garage;

/// <summary>
/// One row on a job's timeline — either a document lifecycle step
/// (estimate issued, job order approved, …) or a cost line, merged and
/// ordered by time. The view renders this directly.
/// </summary>
/// <param name="At">When it happened.</param>
/// <param name="Kind">Machine kind, for styling: created, corrected,
///     voided, converted-from, approved, voucher-posted, cost.</param>
/// <param name="Text">Short headline — "Job order approved".</param>
/// <param name="Detail">The sentence — "E-red-0002 approved into J-red-0001
///     by the approving user. Movement ST-red-0002."</param>
/// <param name="Who">The actor.</param>
/// <param name="DocId">The document when the event is one (links through);
///     null for cost lines.</param>
/// <param name="DocType">estimate / service-order / job-order / approval /
///     sales-invoice / goods-delivery / service;
///     null for cost lines.</param>
/// <param name="DocNo">The document reference, e.g. "J-red-0001".</param>
/// <param name="Amount">A cost line's peso value; null for documents.</param>
/// <param name="IsCost">true for a charge line — the total adds these.</param>
/// <param name="Note">An optional line beneath.</param>
public sealed record JobTimelineEvent(
	DateTimeOffset	At,
	string			Kind,
	string			Text,
	string			Detail,
	string			Who,
	Guid?			DocId = null,
	string?			DocType = null,
	string?			DocNo = null,
	decimal?		Amount = null,
	bool			IsCost = false,
	string?			Note = null);
