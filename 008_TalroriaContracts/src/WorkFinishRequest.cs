namespace Talroria.Contracts;

/// <summary>
/// Una línea de resultado por avería en el cuadre final.
/// <para>
/// <b>Outcome</b>: <c>Resolved</c> (resuelta aquí → acoge su <c>ResolutionAtom</c>>),
/// <c>Derived</c> (se deriva a avería nueva), <c>Pending</c> (queda pendiente — volverá a la
/// cola comprimida).
/// </para>
/// </summary>
public record WorkFinishLine(
    Guid LineKey,
    string Outcome);

/// <summary>
/// Cuerpo de <c>POST /atom/{key}/work/finish</c>: el cuadre del parte — el resultado de
/// trabajo de cada línea y, si procede, la operación completa marcada.
/// </summary>
public record WorkFinishRequest(
    List<WorkFinishLine>? Lines = null,
    string? Note = null,
    string? IdempotencyKey = null);
