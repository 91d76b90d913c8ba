namespace Talroria.Contracts;

// VAT filing-period configuration. The company files monthly, quarterly or
// bimonthly. `QuarterStagger` picks which of the staggered quarter-groups
// the quarters use; `Periods` is the option list with each option's date span.

/// <summary>Body for updating the VAT period settings.</summary>
public record VatPeriodSettingsRequest(string? FilingFrequency, short? QuarterStagger);

/// <summary>One selectable VAT period plus its inclusive date span.</summary>
public record VatPeriodOptionDto(
    string Label,
    string Kind,
    string Start,
    string End,
    string Display,
    bool Filed);

/// <summary>The effective settings, the option list, and the current period.</summary>
public record VatPeriodSettingsDto(
    string FilingFrequency,
    short QuarterStagger,
    string StaggerLabel,
    string CurrentPeriod,
    List<VatPeriodOptionDto> Periods);
