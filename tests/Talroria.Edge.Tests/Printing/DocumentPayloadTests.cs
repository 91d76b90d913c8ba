using System.Text;
using Dapper;
using Microsoft.Extensions.DependencyInjection;
using Npgsql;
using Talroria.Edge.Printing;
using Xunit;

namespace Talroria.Edge.Tests.Printing;

/// <summary>
/// A submitted sales invoice through the document payload builder (TemplatePayload.BuildAsync) and the
/// garage document print path (GarageDocPrint.RenderDocumentAsync): the PDF holds its number and total.
/// </summary>
public sealed class DocumentPayloadTests(EdgeFixture fixture) : IClassFixture<EdgeFixture>
{
    private NpgsqlDataSource Db => fixture.Services.GetRequiredService<NpgsqlDataSource>();

    [Fact]
    public async Task A_submitted_invoice_prints_its_number_and_total()
    {
        await using var conn = await Db.OpenConnectionAsync();
        var company = await conn.ExecuteScalarAsync<Guid>(
            "INSERT INTO company (code, name, trn) VALUES (@code, 'Print Co', '100000000000003') RETURNING id",
            new { code = "PR" + Guid.NewGuid().ToString("N")[..6] });
        var party = await conn.ExecuteScalarAsync<Guid>(
            "INSERT INTO party (company_id, kind, code, name) VALUES (@company, 'CUSTOMER', 'C100', 'Noor Trading') RETURNING id", new { company });
        var doc = await conn.ExecuteScalarAsync<Guid>("""
            INSERT INTO doc (company_id, doc_type, doc_no, doc_date, party_id, status, currency, subtotal, taxable, vat_total, grand_total, extra)
            VALUES (@company, 'SI', 'SI-2026-0077', '2026-03-02', @party, 'SUBMITTED', 'AED', 1000, 1000, 50, 1050, '{}') RETURNING id
            """, new { company, party });
        await conn.ExecuteAsync("""
            INSERT INTO doc_line (doc_id, line_no, description, qty, rate, vat_amt, line_total)
            VALUES (@doc, 1, 'Brake pads', 4, 150, 30, 630), (@doc, 2, 'Labour', 2, 200, 20, 420)
            """, new { doc });

        var data = await TemplatePayload.BuildAsync(conn, company, doc, CancellationToken.None, includeImages: true);
        Assert.NotNull(data);
        Assert.Equal(new[] { "Brake pads", "Labour" }, data!.Lines.Select(l => (string)l["description"]!).ToArray());
        Assert.Equal(1050m, data.Resolve("totals.grandTotal"));

        // Prices hidden from the user: every amount blank. Another company's document reads as missing.
        var masked = await TemplatePayload.BuildAsync(conn, company, doc, CancellationToken.None, maskAmounts: true);
        Assert.Equal((null, null, "Labour"), (masked!.Resolve("totals.grandTotal"), masked.Lines[1]["rate"], masked.Lines[1]["description"]));
        Assert.Null(await TemplatePayload.BuildAsync(conn, Guid.NewGuid(), doc, CancellationToken.None));

        var pdf = await GarageDocPrint.RenderDocumentAsync(conn, company, doc, "SI", new GarageDocPrint.Request(), null, false, CancellationToken.None);

        var text = Encoding.Latin1.GetString(pdf!);
        Assert.StartsWith("%PDF-", text);
        Assert.Contains("SI-2026-0077", text);
        Assert.Contains("1,050.00", text);
    }
}
