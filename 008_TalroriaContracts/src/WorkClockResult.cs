namespace Talroria.Contracts;

/// <summary>
/// Resultado de un <c>POST /atom/{key}/work/clock</c>.
/// <para>
/// <b>State</b>: <c>"In"</c> si tras el evento la persona está fichada; <c>"Out"</c> si ha
/// quedado sin fichaje abierto (o está on-call-off).
/// </para>
/// <para>
/// <b>WorkflowMoved/WorkflowState</b>: la única movida de estado de la Etapa 3 — el primer
/// fichaje del día en <c>st-created</c> mueve el WO a <c>st-in-progress</c> (cerrado
/// contraejemplo 6: la ausencia no rompe nada). Los demás fichajes no mueven (el enum ya está
/// en <c>st-in-progress</c>; Petri lo rechaza como conexión inexistente y se registra igual).
/// </para>
/// <para>
/// <b>Warnings</b>: cruces (appendix §21.8) y el aviso de "fichaje de otro" — cuando el token
/// que clocó no es el del titular nominal, queda en el log y el Ledger.
/// </para>
/// </summary>
public record WorkClockResult(
    string State,
    string At,
    bool WorkflowMoved,
    string WorkflowState,
    List<string> Warnings);
