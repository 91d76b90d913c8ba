/*
 * The receipt-roll templates the template seeding (TemplatesApi.7) stores next to the page
 * templates: every document profile laid out by ThermalLayout on an 80 mm and a 58 mm roll, named
 * "<title> · Thermal 80 mm" / "… · Thermal 58 mm" — the names PrintFormatPolicy.PaperOf and
 * TemplatesApi.IsRollTemplate recognise when a document is printed on a roll.
 */
namespace Talroria.Edge.Printing;

internal static class GarageThermalLayout
{
    /// <summary>The two roll widths: 72 mm printable on 80 mm paper, 48 mm on 58 mm paper.</summary>
    internal static readonly IReadOnlyList<PaperFormat> Rolls =
    [
        new("roll80", "Thermal 80 mm", PaperClass.Thermal, FormatStyle.Standard, 80, 297, 4, 72, 0, 0, 0, 8, 8, 11),
        new("roll58", "Thermal 58 mm", PaperClass.Thermal, FormatStyle.Standard, 58, 297, 5, 48, 0, 0, 0, 7, 7, 10),
    ];

    /// <summary>Every document profile on each roll, with its template name and layout JSON.</summary>
    public static IEnumerable<(DocProfile Profile, string Name, string Layout)> Seeded()
    {
        foreach (var profile in DocProfiles.All)
            foreach (var roll in Rolls)
                yield return (profile, TemplateFactory.NameFor(profile, roll), ThermalLayout.Build(profile, roll));
    }
}
