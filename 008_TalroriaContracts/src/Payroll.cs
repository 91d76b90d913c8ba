/*
 * Positional records carry payroll requests and results: generating a period, acting on a run, the
 * action's outcome, and a run's export with rows and blocking gaps.
 */
namespace Talroria.Contracts;

public record GeneratePayrollRequest(string Period, string? BranchCode = null);
public record PayrollActionRequest(string? Date = null, string? BankAccountCode = null, string? Notes = null);
public record PayrollActionResult(Guid RunId, string Status, Guid? DocId, string? DocNo);
public record WpsExportDto(Guid RunId, string Period, string FileName, int RowCount, decimal TotalNet, string Content,
    List<PayslipDto> Rows, IReadOnlyList<string> BlockingGaps, bool BankReady);
