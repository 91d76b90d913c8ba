/*
 * Declares immutable data records with value equality and no behaviour, covering VAT previews,
 * amortization run results and asset purchase details.
 */
using System;
using System.Collections.Generic;

namespace Talroria.Contracts
{
    /// <summary>
    /// Gross, Vat and Net are separate values, and nothing here checks that they add up.
    /// </summary>
    public record AdvanceVatPreviewDto(string TaxCode, decimal Rate, decimal Gross, decimal Vat, decimal Net);

    public record AmortizationSkippedDto(Guid LineId, string ScheduleNo, string PeriodLabel, string PeriodDate, string Reason);

    /// <summary>
    /// PostedCount and PostedAmount are stored apart from Rows, so nothing keeps them equal to its
    /// count or sum.
    /// </summary>
    public record AmortizationAutoRunResult(
        string AsOf,
        int PostedCount,
        decimal PostedAmount,
        List<AmortizationPostedDto> Rows,
        List<AmortizationSkippedDto> Skipped);

    /// <summary>
    /// Every parameter defaults to null, so a block can be built with any subset of fields.
    /// </summary>
    public record AssetPurchaseBlock(
        string? Name = null,
        string? NameAr = null,
        string? Code = null,
        string? CategoryCode = null,
        int? LifeMonths = null,
        string? Method = null,
        decimal? ResidualValue = null,
        decimal? RbRate = null,
        string? DepStartDate = null,
        string? Location = null,
        string? SerialNo = null,
        string? CostCenterCode = null,
        bool? CapitalizeVat = null,
        int? Quantity = null);
}
