/*
 * Positional records carrying settings master lists and numbering-series create and update
 * payloads.
 */
using System.Collections.Generic;

namespace Talroria.Contracts
{
    /// <summary>
    /// The last three lists default to null rather than empty, so readers must handle a missing
    /// list.
    /// </summary>
    public record SettingsMastersDto(
        List<NumberingSeriesDto> NumberingSeries,
        List<FiscalYearDto> FiscalYears,
        List<PaymentTermDto> PaymentTerms,
        List<CostCenterDto> CostCenters,
        List<BankAccountDto> BankAccounts,
        List<BranchDto> Branches,
        List<AccountDto> Accounts,
        List<TerritoryDto>? Territories = null,
        List<JobCenterDto>? JobCenters = null,
        List<ProjectCenterDto>? ProjectCenters = null);

    /// <summary>
    /// Only DocType is required; omitted numbers take defaults such as Pad 5, NextNo 1 and StartNo
    /// 1.
    /// </summary>
    public record CreateNumberingSeriesRequest(
        string DocType,
        string? BranchCode = null,
        string? Prefix = null,
        short Pad = 5,
        long NextNo = 1,
        bool FiscalReset = true,
        string? Pattern = null,
        string? Suffix = null,
        long StartNo = 1,
        string? PeriodKind = null,
        string? Separator = null);

    /// <summary>
    /// Carries no DocType or BranchCode, and omitted fields arrive as defaults like Pad 5, not as
    /// absent.
    /// </summary>
    public record UpdateNumberingSeriesRequest(
        string? Prefix = null,
        short Pad = 5,
        long NextNo = 1,
        bool FiscalReset = true,
        string? Pattern = null,
        string? Suffix = null,
        long StartNo = 1,
        string? PeriodKind = null,
        string? Separator = null);
}
