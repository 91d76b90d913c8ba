namespace Talroria.Contracts;

/// <summary>このJobのClaim(保険案件).</summary>
public record JobHubInsuranceDto(
    Guid ClaimId,
    string? ClaimNo,
    string? InsurerName,
    decimal? InsurerShare,
    decimal? CustomerShare,
    decimal? ExcessGross,
    bool Locked);

/// <summary>チェックリストステップ.</summary>
public record JobHubChecklistStepDto(
    string Type,
    string State,
    Guid? ChecklistId,
    string? ChecklistNo,
    string? TemplateName,
    int? VersionNo,
    int ItemCount,
    int AnsweredCount,
    int AttentionCount,
    int PhotoCount,
    string? Outcome,
    string? CompletedAt,
    string? SkippedAt,
    string Tone);

/// <summary>チェックリストSection.</summary>
public record JobHubChecklistsDto(
    JobHubChecklistStepDto PreWork,
    JobHubChecklistStepDto Qc,
    JobHubChecklistStepDto Delivery);

/// <summary>改訂合計.</summary>
public record JobHubRevisionTotalDto(int RevisionNo, string? Label, decimal? Approved);
