namespace Talroria.Edge.Api.Garage;

// Record types serve as `AsParameters` request models for the three remaining
// GET endpoints.

/// <summary>
/// Query parameters for the job-register screen: date window plus multi-select
/// facets and the free-text search box. Absent values arrive as `null`.
/// `Waiting` is the cycle-time lens filter. `View` is the register layout
/// selector.
/// </summary>
internal sealed record JobRegisterQuery(
	string? From = null,
	string? To = null,
	string? Status = null,
	string? Payer = null,
	string? Branch = null,
	string? Party = null,
	string? Advisor = null,
	string? Q = null,
	string? Waiting = null,
	string? View = null,
	// Operational replay: last-sync moment as ISO-8601.
	// null/empty = live reads.
	string? AsOf = null);

/// <summary>
/// Query parameters for the in-garage screen: multi-select facets and the free-
/// text search box (no date window).
/// </summary>
internal sealed record InGarageQuery(
	string? Status = null,
	string? Payer = null,
	string? Branch = null,
	string? Q = null,
	// Operational replay — see `JobRegisterQuery.AsOf`.
	string? AsOf = null);

/// <summary>
/// Query parameters for the gate-exception screen: date window, the payment
/// override filter and the branch facet, plus the free-text search box.
/// </summary>
internal sealed record GatePassQuery(
	string? From = null,
	string? To = null,
	string? Override = null,
	string? Branch = null,
	string? Q = null,
	// Operational replay — see `JobRegisterQuery.AsOf`.
	string? AsOf = null);
