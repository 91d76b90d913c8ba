namespace Talroria.Contracts;

/// <summary>DTO for a year-end closing document.</summary>
public record YearEndDocDto(Guid DocId, string DocNo, string BranchCode, string BranchName, string Status, decimal Total, decimal NetResult);
