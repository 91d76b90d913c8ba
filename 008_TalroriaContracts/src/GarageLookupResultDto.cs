using System.Collections.Generic;

namespace Talroria.Contracts;

/// <summary>Result of GET garage-lookup?q=&branch= — every car in a branch matching a "SAR 4159" /
/// 4159 / rea lookup. IDOR-safe: AmountsHidden comes from garage-settings, never the request, and
/// client rows ship amounts only to garage.view_outstanding holders.</summary>
public record GarageLookupResultDto(string Query, string? ParsedPlateDisplay,
                                    IReadOnlyList<GarageLookupHitDto> Hits, bool Truncated, bool AmountsHidden);
