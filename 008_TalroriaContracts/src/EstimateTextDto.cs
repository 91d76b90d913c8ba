namespace Talroria.Contracts;

/// <summary>One job's quotation text block.</summary>
public sealed record EstimateTextDto(
    Guid JobId, bool Saved, long? RowVersion,
    Guid? AttentionContactId, string? AttentionName, string? AttentionDesignation, string? AttentionPhone,
    string? Introduction, string? ScopeOfWork, string? Terms,
    bool ShowStamp, bool ShowSignature, bool ShowCustomerSignature,
    string? LockedWhy,
    IReadOnlyList<EstimateTextContactDto> Contacts,
    EstimateTextSettingsDto Defaults);
