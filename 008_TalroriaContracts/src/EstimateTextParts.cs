namespace Talroria.Contracts;

// Written from their callers (GarageEstimateTextApi); EstimateTextDto in EstimateTextDto.cs carries them.

/// <summary>One of the customer's contacts offered for the estimate's attention line.</summary>
public sealed record EstimateTextContactDto(Guid Id, string Name, string? Role, string? Mobile, bool IsPrimary);

/// <summary>The company-wide estimate text defaults: the texts and which signature panels print.</summary>
public sealed record EstimateTextSettingsDto(
    string? Introduction,
    string? ScopeOfWork,
    string? Terms,
    bool ShowStamp = true,
    bool ShowSignature = true,
    bool ShowCustomerSignature = true);
