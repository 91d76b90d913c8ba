using System.Collections.Generic;

namespace Talroria.Contracts;

/// <summary>
/// The Today board — every Technician's clock for the day.
/// </summary>
public record WorkBoardDto(string Date, List<WorkClockDto> Technicians, string AsAt);
