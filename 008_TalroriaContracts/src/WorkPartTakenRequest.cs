namespace Talroria.Contracts;

/// <summary>
/// Cuerpo de <c>POST /atom/{key}/work/part-taken</c> — el técnico confirma haber retirado la
/// pieza física del lugar indicado (<c>PendingPartAtom.retirar1.pickUpLocation</c>). Un
/// <c>ConfirmationAtom</c> (modede 7, ver §21.10) se acuña colgado de ese puerto — no es una
/// uniafirmabilidad del WO en sí mismo (el <c>wo</c> es referencial inout=false); el atom del
/// trabajo identifica al técnico. El mismo formato lo usará la Etapa 5 para la entrega.
/// </summary>
public record WorkPartTakenRequest(
    Guid LineKey,
    bool Taken = true,
    Guid? TechnicianId = null,
    string? Note = null,
    string? IdempotencyKey = null);
