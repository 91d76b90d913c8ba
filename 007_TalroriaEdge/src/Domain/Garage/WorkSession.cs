using System;

namespace Talroria.Edge.Domain.Garage;

/// <summary>
/// Una sesión de trabajo: desde el clock-in de una técnica en un job hasta su
/// clock-out. "Separar trabajo de tiempo" significa atribuir este rango de
/// minutos al job sin afirmar que cada minuto haya sido productivo — eso es
/// mano de obra.
///
/// Un rango crudo (IN hoy, OUT al rato) sigue siendo válido y se muestra igual
/// que antes: <paramref name="IsManual"/> es false y nada cambia.
///
/// Cuando la técnica hizo un break en medio (plan → camino → break → break
/// over → termina), la misma presencia se parte en VARIOS rangos que comparten
/// el MISMO <paramref name="LineKey"/>: así el tiempo cruza los dos contadores
/// sin quedar contado dos veces. La sesión conserva la hora real de entrada y
/// salida; lo que las porciones reparten es la atribución al job.
///
/// <paramref name="IsManual"/> distingue un rango cargado a mano de uno
/// derivado del reloj.
/// </summary>
public sealed record WorkSession(
    Guid   TechnicianId,
    Guid   JobId,
    Guid?  LineKey,
    DateTimeOffset  Start,
    DateTimeOffset? End,
    bool   IsManual);
