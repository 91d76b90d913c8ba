using System.Net.Http.Json;
using System.Text;
using System.Text.Json;
using System.Text.RegularExpressions;
using Dapper;
using Microsoft.Extensions.DependencyInjection;
using Npgsql;
using Talroria.Edge.Printing;
using Xunit;

namespace Talroria.Edge.Tests.Printing;

/// <summary>
/// Arabic in the Edge's PDFs: a posted invoice printed through docs/{id}/pdf draws its Arabic labels
/// with the Arabic font the build puts in Printing/fonts, embedded in the file.
/// </summary>
public sealed class ArabicPdfTests(EdgeFixture fixture) : IClassFixture<EdgeFixture>
{
    private static async Task<JsonElement> OkAsync(HttpResponseMessage r)
    {
        var text = await r.Content.ReadAsStringAsync();
        Assert.True(r.IsSuccessStatusCode, $"{(int)r.StatusCode} {r.RequestMessage?.RequestUri}: {text}");
        return JsonDocument.Parse(text).RootElement.Clone();
    }

    [Fact]
    public async Task Invoice_pdf_draws_its_arabic_labels_with_the_embedded_arabic_font()
    {
        using var http = await fixture.CreateSignedInClientAsync();
        await using (var c = await fixture.Services.GetRequiredService<NpgsqlDataSource>().OpenConnectionAsync())
            await c.ExecuteAsync("UPDATE company SET name = 'Arabic Print Trading', trn = '100234567890003'");
        await OkAsync(await http.PostAsJsonAsync("/api/v1/warehouses", new { code = "MAIN", name = "Main store" }));
        var item = await OkAsync(await http.PostAsJsonAsync("/api/v1/items", new { name = "Print widget", baseUom = "PCS", vatCode = "SR5" }));
        await OkAsync(await http.PostAsJsonAsync("/api/v1/parties", new { code = "CUST1", name = "First customer", kind = "CUSTOMER" }));
        var sale = await OkAsync(await http.PostAsJsonAsync("/api/v1/docs/SI/submit", new
        {
            partyCode = "CUST1", warehouseCode = "MAIN",
            lines = new[] { new { itemCode = item.GetProperty("code").GetString(), qty = 2, rate = 50 } },
        }));

        var r = await http.GetAsync($"/api/v1/docs/{sale.GetProperty("docId").GetGuid()}/pdf");
        Assert.True(r.IsSuccessStatusCode, await r.Content.ReadAsStringAsync());
        var bytes = await r.Content.ReadAsByteArrayAsync();
        var pdf = Encoding.Latin1.GetString(bytes);
        Assert.Contains("/BaseFont /NotoSansArabic", pdf);
        Assert.Contains("فاتورة ضريبية", ArabicRuns(pdf));
    }

    /// <summary>The text of the PDF's Arabic-font runs, read back through the font's character map (logical order, base letters).</summary>
    private static string ArabicRuns(string pdf)
    {
        var font = new TrueTypeFont(File.ReadAllBytes(Path.Combine(AppContext.BaseDirectory, "Printing", "fonts", "NotoSansArabic-Regular.ttf")));
        var chars = new Dictionary<ushort, char>();
        foreach (var (from, to) in new[] { (0x20, 0x7E), (0x0600, 0x06FF), (0xFB50, 0xFDFF), (0xFE70, 0xFEFF) })
            for (var cp = from; cp <= to; cp++)
                if (font.GlyphId((uint)cp) is var gid and not 0) chars.TryAdd(gid, (char)cp);
        var runs = Regex.Matches(pdf, @"BT /F2 [^<]*<([0-9A-F]+)> Tj ET").Select(m =>
        {
            var hex = m.Groups[1].Value;
            var visual = Enumerable.Range(0, hex.Length / 4).Select(i => chars.GetValueOrDefault(Convert.ToUInt16(hex.Substring(i * 4, 4), 16), '?'));
            return new string(visual.Reverse().ToArray()).Normalize(NormalizationForm.FormKC);
        });
        return string.Join("\n", runs);
    }
}
