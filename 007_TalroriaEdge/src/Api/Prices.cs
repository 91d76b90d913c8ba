/*
 * Records that carry a bulk price change request, with its scope, item codes and per-field
 * changes, and its result, with counts, per-field rows and unknown item codes.
 */
using System.Text.Json.Serialization;

namespace Talroria.Edge.Api;

/// <summary>
/// Preview is true unless the caller passes false.
/// </summary>
public sealed record BulkPriceSheetRequest(
    string Scope,
    string ScopeCode,
    List<string> ItemCodes,
    BulkPriceFieldChange SalesPrice,
    BulkPriceFieldChange PurchasePrice,
    BulkPriceFieldChange Mrp,
    string VatCode,
    bool Preview = true);

public sealed record BulkPriceFieldChange(string Mode, decimal Value);

/// <summary>
/// Old and New are held as strings, not decimals.
/// </summary>
public sealed record BulkPriceRowDto(string Code, string Name, string Field, string Old, string New, string Note);

/// <summary>
/// AuditId is nullable, so a result can have no audit entry.
/// </summary>
public sealed record BulkPriceSheetResultDto(
    bool Preview, int Items, int Changed, int Unchanged, int Skipped,
    string Currency, int Decimals, bool RowsTruncated,
    List<BulkPriceRowDto> Rows, Guid? AuditId, List<string> UnknownCodes);
