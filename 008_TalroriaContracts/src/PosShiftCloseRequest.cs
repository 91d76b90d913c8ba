/*
 * Holds a counted cash amount, optionally with denominations and a date string.
 */
using System.Collections.Generic;

namespace Talroria.Contracts;

public record PosShiftCloseRequest(decimal CountedCash, List<PosDenominationDto>? Denominations = null, string? Date = null);
