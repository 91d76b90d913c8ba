namespace Talroria.Contracts;

/// <summary>
/// Eine Eröffnungs-Datei als Zelltafel ({column: value}) samt Summen.
/// </summary>
public record OpeningFileDto(
    string Kind,
    IReadOnlyList<string> Columns,
    IReadOnlyList<IReadOnlyDictionary<string, string>> Rows,
    OpeningTotalsDto Totals);
