using System;
using System.Collections.Generic;

namespace Talroria.Contracts;

/// <summary>One cart line on a POS promotion evaluation — code, qty, unit rate.</summary>
public record PosPromoCartLine(string ItemCode, decimal Qty, decimal Rate);

/// <summary>
/// A POS promotion evaluation request — the cart (and the sale's customer, coupons,
/// a fixed clock, and the open shift) for the evaluator.
/// </summary>
public record PosEvaluateRequest(
    List<PosPromoCartLine> Lines,
    string? PartyCode = null,
    List<string>? Coupons = null,
    Guid? ShiftId = null,
    string? At = null);
