namespace Talroria.Contracts;

/// <summary>
/// The trailing members default to zero or null, so eight-argument construction still compiles.
/// Readers must handle null unclassified lines and a null period span.
/// </summary>
public record VatWorksheetDto(
    string Period,
    List<VatBoxDto> Outputs,
    List<VatBoxDto> Inputs,
    decimal TotalOutputVat,
    decimal TotalInputVat,
    decimal NetPayable,
    bool Filed,
    DateTime? FiledAt,
    // The taxable sales that no VAT code covered, excluded from the boxes
    // (so never charged VAT). Zero with no lines when everything carries an owner.
    decimal UnclassifiedTaxable = 0m,
    List<VatUnclassifiedLineDto>? UnclassifiedLines = null,
    // The period's actual span (ISO yyyy-MM-dd) and its kind.
    string? PeriodStart = null, string? PeriodEnd = null, string? PeriodKind = null,
    // The FTA VAT 201 form built from the same rows.
    Vat201FormDto? Form = null);
