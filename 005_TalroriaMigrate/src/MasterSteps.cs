using Talroria.Contracts;

namespace Talroria.Migrate;

/// <summary>One lookup: the path to query, the keys to read and the
/// property that holds the code.
/// </summary>
public sealed record MasterLookup(string Path, string[] Keys, string CodeProp);

/// <summary>One polymorphic phase step.</summary>
public abstract partial record MasterStep {
}

/// <summary>Create of the records of one source table, with optional
/// adoption on conflict and an optional retry without trn.
/// </summary>
public sealed record EnsureStep(string Label, string SourceTable, string EntityType, MasterLookup Existing, System.Collections.Generic.IReadOnlyList<MasterRecord> Records, bool RetryWithoutTrn = false, bool AdoptOnConflict = false) : MasterStep;

/// <summary>Codes that must be found through the lookup.</summary>
public sealed record RequireCodesStep(MasterLookup Lookup, System.Collections.Generic.IReadOnlyList<string> Codes, string ProblemKind, string ProblemText, string Done, System.Func<int, string> Summary) : MasterStep;

/// <summary>One code looked up and, if missing, created once from the
/// payload, with the Created/Failed progress line.
/// </summary>
public sealed record EnsureOnceStep(MasterLookup Lookup, string Code, string CreatePath, object Payload, string CreatedLine, string FailedLine, string ProblemKind, string ProblemName, string ProblemAction) : MasterStep;

/// <summary>Master-data record that was skipped.</summary>
public sealed record SkippedRecord(string SourceId, string Name, string Hash);
