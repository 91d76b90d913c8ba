/*
 * Records carrying advance-payment data: a list result pairs a summary of customer, supplier and
 * net totals with rows taken from ledger entries, while a separate request record carries the
 * fields for posting an advance.
 */
using System;
using System.Collections.Generic;

namespace Talroria.Contracts;

public record AdvanceSummaryDto(decimal CustomerAdvance, decimal SupplierAdvance, decimal NetAdvance, int Count);
public record AdvanceRowDto(Guid GlEntryId, Guid DocId, string DocNo, string Type, string Kind, string Date, string PartyCode, string PartyName, decimal Debit, decimal Credit, decimal Amount, string Narration);
public record AdvanceListDto(AdvanceSummaryDto Summary, List<AdvanceRowDto> Rows);
/// <summary>
/// Only Kind must be supplied; every other field defaults to null, and Amount defaults to zero.
/// </summary>
public record AdvancePostRequest(
    string Kind, string? PartyCode = null, Guid? PartyId = null, decimal Amount = 0,
    string? Mode = null, string? ModeCode = null, string? Ref = null, string? Date = null,
    string? BankAccountCode = null, string? CostCenterCode = null, string? JobCenterCode = null,
    string? ProjectCenterCode = null, string? TaxCode = null, string? Notes = null, string? BranchCode = null);
