using System;
using System.Collections.Generic;

namespace Talroria.Contracts;

/// <summary>
/// Completes a POS sale: a shift, its lines and payments, with the point-of-sale
/// terminal's extras and the cashier's promo context (customer / coupons /
/// override approver) and line events.
/// </summary>
public record PosSaleRequest(
    Guid ShiftId,
    List<PosSaleLine> Lines,
    List<PosPayment> Payments,
    string? ClientRef = null,
    string? Terminal = null,
    string? Date = null,                      // the sale date
    string? PartyCode = null,                 // the sale's customer code
    string? CustomerName = null,              // the customer's name
    List<string>? Coupons = null,             // typed coupon codes
    string? PromoAt = null,                   // a fixed evaluation clock for promos/coupons
    string? ApproverUsername = null,          // override authorship — the manager
    string? ApproverPin = null,               // the approver's pin
    List<PosLineEventDto>? LineEvents = null,
    PosSaleExtras? Extras = null);            // the terminal's sale extras
