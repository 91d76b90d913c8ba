/*
 * Rebuilds the hash input of the seeded CHK-T04 template version from its stored rows and compares
 * ChecklistContentHash.Compute against the hash the database holds. Sections and items are read in
 * sort order and items grouped under their section, so the lists passed to Compute follow the
 * stored layout.
 */
using Dapper;
using Microsoft.Extensions.DependencyInjection;
using Npgsql;
using Talroria.Edge.Data.Garage;
using Xunit;

namespace Talroria.Edge.Tests.Garage;

/// <summary>
/// The checklist content hash, against the QC template the start seeds (ApplyGarageSeed): the hash the
/// seed stored is the one the content gives again, spacing does not change it, a changed item text does.
/// </summary>
public sealed class ChecklistContentHashTests(EdgeFixture fixture) : IClassFixture<EdgeFixture>
{
    /// <summary>
    /// Settable properties let Dapper fill each row from the column aliases in the item query.
    /// </summary>
    private sealed class ItemRow
    {
        public Guid SectionId { get; set; }
        public string Text { get; set; } = "";
        public string? TextAr { get; set; }
        public string AnswerType { get; set; } = "";
        public bool PhotosAllowed { get; set; }
        public string? Hint { get; set; }
        public string? HintAr { get; set; }
        public string? NumberUnit { get; set; }
    }

    [Fact]
    public async Task Seeded_hash_is_stable_for_the_same_content_and_changes_with_it()
    {
        await using var conn = await fixture.Services.GetRequiredService<NpgsqlDataSource>().OpenConnectionAsync();
        var v = await conn.QueryFirstAsync<(Guid Id, string Name, string? NameAr, string Hash)>(
            """
            SELECT v.id, v.name, v.name_ar, v.content_hash FROM garage_checklist_template_version v
            JOIN garage_checklist_template t ON t.id = v.garage_checklist_template_id
            WHERE t.code = 'CHK-T04' AND v.version_no = 1 LIMIT 1
            """);
        var sections = (await conn.QueryAsync<(Guid Id, string Name, string? NameAr)>(
            "SELECT id, name, name_ar FROM garage_checklist_template_section WHERE garage_checklist_template_version_id = @Id ORDER BY sort",
            new { v.Id })).ToList();
        var items = (await conn.QueryAsync<ItemRow>(
            """
            SELECT garage_checklist_template_section_id AS SectionId, text AS Text, text_ar AS TextAr, answer_type AS AnswerType,
                   photos_allowed AS PhotosAllowed, hint AS Hint, hint_ar AS HintAr, number_unit AS NumberUnit
            FROM garage_checklist_template_item WHERE garage_checklist_template_version_id = @Id ORDER BY sort
            """, new { v.Id })).ToList();
        // The first item of the first section is the one whose text the last check alters.
        var first = items.First(i => i.SectionId == sections[0].Id);

        // Swaps in firstText only for that item, matched by reference, and passes the version's
        // NameAr and every other field exactly as read.
        string Hash(string name, string firstText) => ChecklistContentHash.Compute(name, v.NameAr,
            sections.Select(s => new ChecklistHashSection(s.Name, s.NameAr, items.Where(i => i.SectionId == s.Id)
                .Select(i => new ChecklistHashItem(ReferenceEquals(i, first) ? firstText : i.Text, i.TextAr, i.AnswerType,
                    i.PhotosAllowed, i.Hint, i.HintAr, i.NumberUnit)).ToList())).ToList());

        Assert.Equal(v.Hash, Hash(v.Name, first.Text));
        // Leading, trailing and widened inner spaces in the name give the same hash, so Compute is
        // expected to collapse whitespace before hashing.
        Assert.Equal(v.Hash, Hash("  " + v.Name.Replace(" ", "   ") + " ", first.Text));
        // Appending words to one item's text must change the hash.
        Assert.NotEqual(v.Hash, Hash(v.Name, first.Text + " and torque"));
    }
}
