using System;
using System.Linq;
using System.Text.Json;
using System.Collections.Generic;

namespace Talroria.Edge.Domain.Garage;

// A single invoice's open balance with the party it is owed by.
public sealed record JobInvoiceBalance(Guid DocId, string DocNo, Guid? PartyId, decimal Outstanding);

// Per-invoice money facts read from the DOC ledger itself (AuthInvoice/DCNote via Doc.SourceKind +
// Doc.PartyId + Doc.DateTransaction), NOT parsed from FinLedger narrations/SourceDocNos: derived docs carry
// SourceType "GARAGE_JOB" with the BILLING quotation as SourceDocId, so a narration/source parse mis-buckets
// them — AND a second Garage job can reference the SAME invoice (JobInvoiceLink UNIQUE(DocId,JobOrderId),
// many links per doc), so the per-JOB classification is read through the link, never the doc:
//   - INSURER = an AuthInvoice/DCNote at least one of the requested job's links assigns to the Insurer
//     slot; CUSTOMER = an AuthInvoice/DCNote at least one of the job's links assigns to the Customer slot.
//     A JobInvoiceLink is a HARD FK (JobOrderId is NOT NULL, see mig/0002) — the row exists on every
//     authored path, so the foreign projection throws on a truly dangling link (a data-integrity bug)
//     instead of silently mis-bucketing the doc under the other slot.
//   - Outstanding = the doc's open FinLedger balance: the UNSETTLED portion — trace-own credits (+ header payment/advance allocations handled by the reader) reduce it. This single balance serves both
//     the per-slot money rows (chase who) and the per-DOC distinct-party MR dead-letter rule (a doc's party across ALL its links must not contradict its posted CLAIM).
//   - HasSettlement = the doc carries long-format CREDIT trace-own settlement rows (RECEIPT/NEFT/…,
//     DocId=AccountId and TraceDocId=doc) or negative CLAIM_FINAL reverseCash trace rows (+ header–payment/advance allocations, whose creating REFUND doc is NOT a credit note, so a payment pair surfaces here); adjustment NOTES and INTERNAL-offset trace docs are never payments.
//   - Date = the invoice's Doc.DateTransaction — the register's invoice column.
public sealed record JobInvoiceFact(Guid JobId, Guid DocId, string DocNo, Guid? PartyId, string Date, string Currency,
    decimal GrandTotal, decimal Taxable, decimal Vat, decimal Outstanding, bool HasSettlement, bool Stage = false);

// The carried FrappeSyncAdapter.Get() money snapshot subsumed: the company's job-tied Sales
// AuthInvoice/DCNote facts above (the register subset feed) + per-SLOT open balances (chase keeps its exact
// party-keyed per-slot figures).
public sealed record JobMoneyFacts(IReadOnlyList<JobInvoiceFact> Invoices, decimal CustomerOutstanding, decimal InsurerOutstanding);
