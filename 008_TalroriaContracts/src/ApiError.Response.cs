namespace Talroria.Contracts;

/// <summary>API Error response.</summary>
public record ApiError(
    string Code,
    string Message,
    string? Feature = null,
    string? UpgradeUrl = null);
