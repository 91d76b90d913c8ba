/*
 * Declares immutable record types for exports: a per-row entry, an export summary that holds its
 * rows with totals and text content, and a backup file descriptor.
 */
using System.Collections.Generic;

namespace Talroria.Contracts;

/// <summary>
/// Box is nullable, so a row may carry no box value.
/// </summary>
public record FafRowDto(
    string Date,
    string DocNo,
    string DocType,
    string PartyName,
    string PartyTrn,
    string Direction,
    short? Box,
    string TaxCode,
    string Emirate,
    decimal Taxable,
    decimal Vat);

public record FafExportDto(
    string Period,
    string FileName,
    int RowCount,
    decimal TotalTaxable,
    decimal TotalVat,
    string Content,
    List<FafRowDto> Rows)
{
    /// <summary>
    /// These optional members are set only through object initializers; unset counts stay 0 and
    /// unset amounts stay 0m.
    /// </summary>
    public string? Layout { get; init; }
    public List<string>? Unknowns { get; init; }
    public int PurchaseCount { get; init; }
    public int SupplyCount { get; init; }
    public int GlCount { get; init; }
    public int SupplierCount { get; init; }
    public int CustomerCount { get; init; }
    public decimal PurchaseVat { get; init; }
    public decimal SupplyVat { get; init; }
    public decimal GlDebit { get; init; }
    public decimal GlCredit { get; init; }
}

public record BackupExportDto(
    string FileName,
    string CreatedAt,
    int TableCount,
    string Content);
