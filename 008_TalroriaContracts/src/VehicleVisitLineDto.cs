/*
 * Positional record for one numbered line of a document; Qty is always set, while rate, VAT,
 * total, revision and line key may be null.
 */
namespace Talroria.Contracts;

public record VehicleVisitLineDto(
    Guid DocId,
    string DocType,
    string DocNo,
    int LineNo,
    string ItemCode,
    string Description,
    string ItemType,
    decimal Qty,
    string Uom,
    decimal? Rate,
    decimal? VatAmt,
    decimal? LineTotal,
    int? RevisionNo,
    string Origin,
    Guid? LineKey,
    string Decision);
