/*
 * Pairs a coded line's opening and closing amounts with an optional drill.
 */
namespace Talroria.Contracts;

public sealed record WcLineDto(
    string Name,
    string Code,
    decimal Opening,
    decimal Closing,
    StmtDrill? Drill);
