/*
 * Tests the till's label and receipt printing and the cashier PIN by calling ThermalPrintService,
 * GarageThermalLayout, PrintFormatPolicy and PosPinGuard directly. Only the cashier-token test
 * also goes through the fixture's HTTP client. The shared EdgeFixture supplies the PostgreSQL data
 * source and the JWT keys. Database tests insert their own company or user rows under random
 * suffixed codes, so reruns and other tests on the same fixture each get fresh rows. Label jobs
 * are encoded and then fed back through Preview, so one round trip checks pages, copies, size and
 * drawn dots.
 */
using System.Net;
using System.Net.Http.Headers;
using System.Text.Json;
using Dapper;
using Microsoft.AspNetCore.Http;
using Microsoft.Extensions.DependencyInjection;
using Npgsql;
using Talroria.Edge.Api;
using Talroria.Edge.Auth;
using Talroria.Edge.Printing;
using Talroria.Edge.Printing.Thermal;
using Xunit;

namespace Talroria.Edge.Tests.Pos;

/// <summary>
/// The till's raw print lane and cashier PIN through the Edge's own code: label jobs encode to
/// TSPL/ZPL and read back as the printed labels, the printer fleet is stored per company, the
/// receipt-roll templates print as ESC/POS, and the cashier PIN locks and signs the pick.
/// </summary>
public sealed class PosTests(EdgeFixture fixture) : IClassFixture<EdgeFixture>
{
    /// <summary>
    /// Resolved from the fixture's container on each use, and each test opens and disposes its own
    /// connection from it.
    /// </summary>
    private NpgsqlDataSource Db => fixture.Services.GetRequiredService<NpgsqlDataSource>();

    /// <summary>
    /// A 50 x 30 mm label profile that writes to a file. The type argument picks the printer
    /// language, and passing ESCPOS reuses the same shape as a receipt printer.
    /// </summary>
    private static PrinterProfile Labeller(string type) => new()
    {
        Id = "L1", Name = "Shelf labels", Type = type, Connection = "FILE", FilePath = "labels.prn",
        LabelWidthMm = 50, LabelHeightMm = 30, Use = "LABEL",
    };

    [Theory]
    [InlineData("TSPL", "PRINT 1,3")]
    [InlineData("ZPL", "^PQ3")]
    public void Label_job_encodes_and_reads_back_as_the_printed_labels(string type, string copiesCommand)
    {
        var profile = Labeller(type);
        var plan = ThermalPrintService.TestLabelPlan(profile);

        // Two jobs of the same plan with 3 and 1 copies. The preview must give one page per job
        // and keep the copy counts in job order.
        var encoded = ThermalPrintService.EncodeLabels(profile, [new LabelJob(plan, 3), new LabelJob(plan, 1)]);
        var preview = ThermalPrintService.Preview(profile, encoded);

        Assert.Equal(2, preview.Pages.Count);
        Assert.Equal([3, 1], preview.Pages.Select(p => p.Copies));
        // 50 x 30 mm at 203 dpi.
        Assert.Equal((400, 240), (preview.Pages[0].WidthPx, preview.Pages[0].HeightPx));
        // At 203 dpi, 50 mm is 50 / 25.4 × 203 ≈ 399.6 dots, rounded to 400, and 30 mm is ≈ 239.8,
        // rounded to 240. The listing must show the first job's count of 3 in the language's own
        // copies command: PRINT 1,3 for TSPL and ^PQ3 for ZPL.
        Assert.Contains(copiesCommand, preview.Listing);
        // The picture carries the printed dots (the name, the rule and the barcode), not a blank label.
        var png = Convert.FromBase64String(preview.Pages[0].PngBase64);
        // 0x89 is the first byte of the PNG signature, a cheap check that the base64 holds a PNG
        // before SkiaSharp decodes it.
        Assert.Equal(0x89, png[0]);
        using var bmp = SkiaSharp.SKBitmap.Decode(png);
        // Counts every pixel whose red channel is below 128. More than 500 dark pixels out of the
        // 400 × 240 = 96,000 on the page means something was actually drawn.
        Assert.True(Enumerable.Range(0, bmp.Height).Sum(y => Enumerable.Range(0, bmp.Width).Count(x => bmp.GetPixel(x, y).Red < 128)) > 500);
    }

    [Fact]
    public void A_receipt_printer_is_refused_a_label_job()
    {
        // Only the type differs from the passing label profile, so the refusal comes from the
        // printer type alone.
        var receipt = Labeller("ESCPOS");
        var ex = Assert.Throws<ThermalEncodeException>(() =>
            ThermalPrintService.EncodeLabels(receipt, [new LabelJob(ThermalPrintService.TestLabelPlan(receipt))]));
        Assert.Contains("not a TSPL or ZPL label printer", ex.Message);
    }

    [Fact]
    public async Task Printer_fleet_is_stored_per_company()
    {
        await using var conn = await Db.OpenConnectionAsync();
        // Six hex characters from a new GUID give each run fresh company codes in the shared
        // database.
        var company = await conn.ExecuteScalarAsync<Guid>(
            "INSERT INTO company (code, name) VALUES (@code, 'Fleet Co') RETURNING id", new { code = "PF" + Guid.NewGuid().ToString("N")[..6] });
        var other = await conn.ExecuteScalarAsync<Guid>(
            "INSERT INTO company (code, name) VALUES (@code, 'Other Co') RETURNING id", new { code = "PF" + Guid.NewGuid().ToString("N")[..6] });
        // The stored profile's id carries surrounding spaces while DefaultLabelId does not. The
        // label Find after loading still resolves it.
        var fleet = new PrinterSettings { Profiles = [Labeller("TSPL") with { Id = " L1 " }], DefaultLabelId = "L1" };

        await ThermalPrintService.SaveAsync(conn, company, Guid.NewGuid(), fleet, default);

        var loaded = await ThermalPrintService.LoadAsync(conn, company, default);
        // With a null id, label: true yields the saved label profile and label: false yields
        // nothing, because the fleet holds only a label printer.
        Assert.Equal("Shelf labels", loaded.Find(null, label: true)?.Name);
        Assert.Null(loaded.Find(null, label: false));
        // The second company loads an empty fleet, so saved profiles belong only to the company
        // they were saved under.
        Assert.Empty((await ThermalPrintService.LoadAsync(conn, other, default)).Profiles);
    }

    [Fact]
    public void Roll_templates_lay_out_each_document_and_print_as_escpos()
    {
        var seeded = GarageThermalLayout.Seeded().ToList();
        Assert.Contains(seeded, s => s.Name.EndsWith("Thermal 80 mm", StringComparison.Ordinal));
        Assert.Contains(seeded, s => s.Name.EndsWith("Thermal 58 mm", StringComparison.Ordinal));
        // PaperOf must map every seeded name to roll80 or roll58 according to its width suffix.
        Assert.All(seeded, s => Assert.Equal("roll" + (s.Name.EndsWith("80 mm") ? "80" : "58"), PrintFormatPolicy.PaperOf(s.Name)));

        var invoice = seeded.First(s => s.Profile.DocType == "SI" && s.Name.EndsWith("80 mm", StringComparison.Ordinal));
        using var payload = JsonDocument.Parse("""{ "doc": { "docNo": "SI-2026-0077", "grandTotal": 52.5, "decimals": 2 } }""");
        // The test method is synchronous, so the async plan is waited on with
        // GetAwaiter().GetResult(). The plan reads the doc fields from the JSON payload.
        var plan = ThermalPrintService.PlanAsync(invoice.Layout, TemplateData.FromJson(payload.RootElement), default).GetAwaiter().GetResult();
        var receipt = ThermalPrintService.EncodeReceipt(new PrinterProfile { Name = "Till", Type = "ESCPOS", Connection = "NONE" }, plan, openDrawer: false);

        Assert.Equal(80, plan.WidthMm);
        // Finding the document number as ASCII in the raw bytes shows the payload text reached the
        // ESC/POS output of the 80 mm plan.
        Assert.Contains("SI-2026-0077", System.Text.Encoding.ASCII.GetString(receipt.Bytes));
    }

    [Fact]
    public async Task Cashier_pin_locks_the_username_after_five_misses()
    {
        await using var conn = await Db.OpenConnectionAsync();
        // An eight-character random suffix keeps the username unique across runs.
        var username = "cash" + Guid.NewGuid().ToString("N")[..8];
        await conn.ExecuteAsync(
            "INSERT INTO app_user (username, full_name, password_hash, pos_pin_hash) VALUES (@u, 'Till One', @h, @p)",
            new { u = username, h = PasswordHasher.SeedPlaceholder, p = PasswordHasher.Hash("4321", 1024, 1, 1) });

        // The lookup is given the upper-cased username and still finds the user and reports it
        // unlocked.
        var (user, locked) = await PosPinGuard.LoadAsync(conn, username.ToUpperInvariant(), default);
        Assert.False(locked);
        // The PIN padded with spaces still verifies, while a different PIN does not.
        Assert.True(PosPinGuard.VerifyPin(user!, " 4321 "));
        Assert.False(PosPinGuard.VerifyPin(user!, "1234"));

        // MaxMisses minus one misses leave the username unlocked. The next miss reaches the limit
        // and the load reports it locked.
        for (var i = 0; i < PosPinGuard.MaxMisses - 1; i++) await PosPinGuard.RecordMissAsync(conn, user, username, default);
        Assert.False((await PosPinGuard.LoadAsync(conn, username, default)).Locked);
        await PosPinGuard.RecordMissAsync(conn, user, username, default);
        Assert.True((await PosPinGuard.LoadAsync(conn, username, default)).Locked);
        // LockedAnswer is the HTTP result a locked cashier gets: 429 Too Many Requests.
        Assert.Equal(StatusCodes.Status429TooManyRequests, ((IStatusCodeHttpResult)PosPinGuard.LockedAnswer()).StatusCode);

        // A right PIN once the lock has passed clears the tally.
        await conn.ExecuteAsync("UPDATE app_setting SET value = value || jsonb_build_object('lockedUntil', now() - interval '1 minute') WHERE key = @k",
            new { k = "pos.pin-lock." + username });
        // With lockedUntil moved a minute into the past in the JSON setting, the guard treats the
        // username as unlocked again.
        Assert.False((await PosPinGuard.LoadAsync(conn, username, default)).Locked);
        await PosPinGuard.RecordHitAsync(conn, user!, default);
        await PosPinGuard.RecordMissAsync(conn, user, username, default);
        // A hit followed by one miss leaves the stored count at 1 rather than MaxMisses + 1, which
        // shows the hit reset the tally.
        Assert.Equal(1, await conn.ExecuteScalarAsync<int>("SELECT (value->>'misses')::int FROM app_setting WHERE key = @k", new { k = "pos.pin-lock." + username }));
    }

    [Fact]
    public async Task Cashier_token_signs_the_pick_for_one_session_and_is_no_sign_in()
    {
        var keys = fixture.Services.GetRequiredService<JwtKeys>();
        var session = Guid.NewGuid();
        // The token is bound to both the username and the session id.
        var token = PosPinGuard.IssueCashierToken(keys, "till1", session);

        // A different case of the same username is accepted. Another user, another session or a
        // token with an extra character are all rejected.
        Assert.True(PosPinGuard.ValidCashierToken(keys, token, "TILL1", session));
        Assert.False(PosPinGuard.ValidCashierToken(keys, token, "till2", session));
        Assert.False(PosPinGuard.ValidCashierToken(keys, token, "till1", Guid.NewGuid()));
        Assert.False(PosPinGuard.ValidCashierToken(keys, token + "x", "till1", session));

        using var http = fixture.CreateClient();
        http.DefaultRequestHeaders.Authorization = new AuthenticationHeaderValue("Bearer", token);
        // Sent as a bearer token to the signed-in user endpoint, it gets 401, so the cashier token
        // cannot be used to sign in.
        Assert.Equal(HttpStatusCode.Unauthorized, (await http.GetAsync("/api/v1/auth/me")).StatusCode);
    }
}
