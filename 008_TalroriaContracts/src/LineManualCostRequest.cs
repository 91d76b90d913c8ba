/*
 * Carries a line's manual cost in a request, and returns it paired with its line key.
 */
using System;

namespace Talroria.Contracts;

public record LineManualCostRequest(decimal? ManualCost);

public record LineManualCostDto(Guid LineKey, decimal? ManualCost);
