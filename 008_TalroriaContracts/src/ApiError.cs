namespace Talroria.Contracts;

/// <summary>
/// 全 API 共通エラー体。
/// 402 plan_required 時は Feature / UpgradeUrl も必須。
/// </summary>
public record ApiError(
    string Code,
    string Message,
    string? Feature = null,
    string? UpgradeUrl = null);
