namespace Talroria.Contracts;

/// <summary>
/// Cuerpo de <c>POST /atom/{key}/work/line-done</c> — marcar (o des-marcar) una línea como hecha
/// durante el trabajo. La firma del técnico es el <c>WorkAtom</c> que el backend acuña dentro
/// (<i>work.line.done</i>); el cliente solo manda la intención y Talroria la traduce al ritual.
/// </summary>
public record WorkLineDoneRequest(
    Guid LineKey,
    bool Done = true,
    Guid? TechnicianId = null,
    string? IdempotencyKey = null);
