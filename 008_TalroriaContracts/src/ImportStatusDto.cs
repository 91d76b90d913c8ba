/*
 * Data records for imports: each file's status lists the columns found, required columns missing
 * and ignored columns, and a versioned contract lists file specs with columns.
 */
namespace Talroria.Contracts;

public record ImportFileStatusDto(string File, string Entity, int Rows, IReadOnlyList<string> ColumnsFound,
    IReadOnlyList<string> RequiredMissing, IReadOnlyList<string> Ignored);

public record ImportContractDto(int Version, IReadOnlyList<ImportFileSpecDto> Files, IReadOnlyList<ImportReasonDto> Reasons);

public record ImportFileSpecDto(string File, string Entity, bool Required, IReadOnlyList<ImportColumnSpecDto> Columns);
