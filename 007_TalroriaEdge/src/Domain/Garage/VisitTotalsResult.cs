using System.Text.Json;
using System.Collections.Generic;

namespace Talroria.Edge.Domain.Garage;

// The set of Sales AuthInvoice/DCNote docs the visit's job invoke links reference = what the job bills (the
// chain that re-points JobInvoiceLink onto repaired vouchers, and UNDOES on rollback, unchanged). Draft excluded (chatter-only non-posted work);
// invoked → returned, so api.crm.service_get's invoked drafts show on the List chatter.
// Money is the LEDGER — per-doc posted totals via the SHARED doc-money resolver (AuthInvoice = grand −
// ROUND_OFF, base), Outstanding = the doc's OPEN FinLedger balance — the unsettled portion, net of trace-own credits + header payment/advance allocations. Currency is ONLY
// a FIELD now (the FIRST invoice's currency); every figure is BASE and HasForeignCurrency detects mixing.
// Unsigned base-signed addend: the NORMAL row average. Applied with a TYPE SIGN — invoices −, credit notes +
// (the surfaces own this rule; base_total itself is zero-signed). Totals ride the LAST write's revision.
public sealed record VisitTotalsResult(decimal Invoiced, decimal Outstanding, bool HasForeignCurrency);
/// <summary>
/// Status is kept as a plain string, and every amount here is in base currency while Currency only
/// labels it, so totals from mixed-currency visits must not be re-converted using this field.
/// </summary>
public sealed record VisitInvoice(string Status, string Currency, decimal GrandTotal, decimal Outstanding);
