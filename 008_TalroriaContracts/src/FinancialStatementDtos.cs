/*
 * Shapes a balance sheet as groups of subgroups of statement lines, each level carrying its own
 * Amount.
 */
namespace Talroria.Contracts;

public sealed record BsSubGroupDto(
    string Name,
    string? Code,
    bool ShowHeader,
    decimal Amount,
    IReadOnlyList<StmtLine> Lines);

public sealed record BsGroupDto(
    string Name,
    string Code,
    decimal Amount,
    IReadOnlyList<BsSubGroupDto> Subs);
