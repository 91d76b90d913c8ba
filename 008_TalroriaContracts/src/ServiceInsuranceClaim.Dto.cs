namespace Talroria.Contracts;

/// <summary>
/// ServiceInsuranceClaim 通选详情（仅供 ViewJob 详情页使用）。
/// 金额字段已在后端按用户角色脱敏：Sales 看得到 Excess 但看不到 Insurer 金额。
/// AmountsHidden = true 时前端完全不展示金额列。
/// </summary>
public record ServiceInsuranceClaimDto(
    Guid Id,
    Guid JobId,
    string JobNo,
    Guid InsurerPartyId,
    string InsurerCode,
    string InsurerName,
    string? InsurerTrn,
    string? PolicyNo,
    string? ClaimNo,
    string? LpoNo,
    string? LpoDate,
    string? PoliceReportNo,
    string? AccidentDate,
    string Currency,
    decimal? ExcessAmount,
    string? ExcessVatMode,
    string? ExcessItemCode,
    string? ExcessTaxCode,
    decimal? ExcessNet,
    decimal? ExcessVat,
    decimal? ExcessRounding,
    decimal? ExcessGross,
    Guid? ExcessInvoiceId,
    string? ExcessInvoiceNo,
    string? ExcessInvoiceStatus,
    decimal? ExcessOutstanding,
    Guid? InsurerInvoiceId,
    string? InsurerInvoiceNo,
    string? InsurerInvoiceStatus,
    decimal? InsurerOutstanding,
    bool IsLocked,
    string? LockedReason,
    string? Notes,
    long RowVersion,
    bool AmountsHidden = false);
