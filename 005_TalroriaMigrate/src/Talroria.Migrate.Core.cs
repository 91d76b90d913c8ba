/*
 * Defines what a source system must supply: an adapter describes the source and opens a session
 * over its database. The session then does the inspection, reporting, planning and proof reading
 * that the run needs. Replay planning is the only asynchronous step, and it works through an
 * IReplayHost supplied by the caller.
 */
namespace Talroria.Migrate;

/// <summary>Everything a source portal has to provide.</summary>
public interface ISourceAdapter {
  SourceDescriptor Descriptor { get; }

  IReadOnlyList<string> ExpandScope(IEnumerable<string> scope);

  /// <summary>Describes an exception from opening or reading the database as an operator message.</summary>
  string DescribeError(Exception ex);

  /// <summary>Opens the portal's database.</summary>
  ISourceSession Open(SourceConnection connection);
}

/// <summary>A session over one portal's database.</summary>
public interface ISourceSession : IDisposable {
  string Name { get; }
  string Describe();

  InspectResult Inspect(CancellationToken ct);

  CleanReportResult CleanReport(DateTime? from, DateTime? to, CancellationToken ct);

  MasterPlan PlanMasters();

  Task<ReplayPlan> PlanReplayAsync(ReplayRequest request, IReplayHost host, CancellationToken ct);

  ProofSource ReadProof(DateTime? from, DateTime? to);

  /// <summary>
  /// This is nullable, so callers must handle a session that has no archive.
  /// </summary>
  ArchiveSource? Archive { get; }
}

public enum Disposition { Clean, Rejected, Skipped, Ready = Clean, NeedsReview = Rejected, Cancelled = Skipped, Empty = Skipped }

public enum LedgerRole { Other, Customer, Supplier, TaxControl, CashBank, PdcReceivable, PdcPayable, DiscountAllowed, DiscountReceived, Vat = TaxControl, CashOrBank = CashBank }

public enum FieldKind { Text, Secret, Flag, Choice, File, Folder }
