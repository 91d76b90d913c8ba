namespace Talroria.Contracts;

/// <summary>
/// Cuerpo de <c>POST /atom/{key}/work/manual-time</c> — tiempo manual con motivo (p. ej. el
/// desplazamiento). <b>From/To</b> en ISO 8601 con offset; <b>Reason</b> obligatorio. Un
/// <c>ConfirmationAtom</c> modede 7 insertado con fecha el día del trabajo, pasando por
/// <c>/insert</c>.
/// </summary>
public record WorkManualTimeRequest(
    Guid TechnicianId,
    Guid? LineKey,
    string From,
    string To,
    string Reason,
    string? IdempotencyKey = null);
