using System;
using System.Collections.Generic;

namespace Talroria.Edge.Domain.Garage;

/// <summary>
/// El reloj de una técnica agregado desde sus trabajos: en qué estado está
/// (<see cref="In"/> trabajando, <see cref="OnBreak"/> en break o
/// <see cref="Out"/> afuera), y qué segmentos de trabajo ha acumulado.
///
/// Es una proyección calculada al leer — no se persiste en ningún lado.
/// </summary>
public sealed record TechnicianClock(
    Guid            TechnicianId,
    string          State,
    Guid?           JobId,
    Guid?           LineKey,
    DateTimeOffset? SessionStart,
    DateTimeOffset? BreakStart,
    DateTimeOffset? LastOut,
    IReadOnlyList<WorkSegment> Segments,
    // El detalle de cada jornada y break, partiéndolos en cada job que los
    // acumuló; acá se ve el break suelto y la hora exacta de cada rango.
    IReadOnlyList<WorkSession> Sessions)
{
    /// <summary>
    /// State is a plain string, so these constants are the values it is compared against; Running
    /// matches them exactly, and any other string, including a different casing, counts as not
    /// running.
    /// </summary>
    public const string In      = "IN";
    /// <summary>
    /// La técnica está en break. No es un IN (no acumula tiempo de trabajo
    /// todavía) ni un OUT (sigue en el taller con el job abierto).
    /// </summary>
    public const string OnBreak = "BREAK";
    /// <summary>
    /// Among the three states, only Out makes Running false. A clock left open with an IN and no
    /// OUT therefore still reads as running.
    /// </summary>
    public const string Out     = "OUT";

    /// <summary>
    /// Si la técnica está en plena jornada o en un break. Sirve para
    /// distinguir "todavía trabajando" de "terminó" en un reloj que
    /// quedó abierto (un IN sin OUT).
    /// </summary>
    public bool Running => State is In or OnBreak;
}
