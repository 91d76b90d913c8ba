using System.Collections.Generic;
using System.Linq;

namespace Talroria.Edge.Domain.Garage;

/// <summary>
/// Rendering options for the daily-digest PDF: which language(s) and which
/// sections to include. <see cref="Default"/> is English with the full report.
/// </summary>
/// <param name="Lang">"en" | "ar" | "both".</param>
/// <param name="Sections">Which <see cref="GarageDailyDigest.SectionKeys"/> to include.</param>
/// <param name="LogoDataUri">Optional letterhead logo as a base64 data: URL.</param>
public sealed record DigestRenderOptions(
    string Lang,
    IReadOnlyCollection<string> Sections,
    string? LogoDataUri = null)
{
    public static DigestRenderOptions Default { get; } = new(
        Lang: "en",
        Sections: GarageDailyDigest.SectionKeys);

    /// <summary>
    /// Section names must match exactly, since lookup is case-sensitive.
    /// </summary>
    public bool Has(string section) => Sections.Contains(section);
    /// <summary>
    /// Any Lang other than "ar" enables English, so "both" and unrecognised values still render
    /// English and a document never ends up with no language.
    /// </summary>
    public bool English => Lang != "ar";
    /// <summary>
    /// "both" enables Arabic alongside English.
    /// </summary>
    public bool Arabic => Lang == "ar" || Lang == "both";
}
