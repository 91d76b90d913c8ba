/*
 * Describes a migration plan as a list of steps. Skip steps carry skipped source records with
 * their problem and reasons. Note steps carry one text line.
 */
using Talroria.Contracts;
namespace Talroria.Migrate;

public sealed record MasterPlan(IReadOnlyList<MasterStep> Steps);

public abstract partial record MasterStep;

public sealed record SkipStep(
    string SourceTable,
    string EntityType,
    IReadOnlyList<SkippedRecord> Records,
    string ProblemKind,
    string Why,
    string MapMessage,
    string? SayLine) : MasterStep;

public sealed record NoteStep(string Line) : MasterStep;
