/*
 * The raw print lane behind PrintersApi: the company's saved printer fleet (app_setting
 * "print.printers"), a template laid out as a print plan, the plan encoded for the printer
 * (ESC/POS receipts through EscPosEncoder; TSPL and ZPL labels rasterised on the LabelCanvas
 * media grid and sent as one bitmap per label), and a preview read back from the very bytes
 * that would be sent (CommandEmulator).
 */
using System.Text;
using System.Text.Json;
using Dapper;
using Npgsql;
using SkiaSharp;
using Talroria.Edge.Printing;
using Talroria.Edge.Printing.Thermal;

namespace Talroria.Edge.Api;

internal static class ThermalPrintService
{
    /// <summary>How many bytes of the stream the preview shows as hex.</summary>
    const int PreviewHexBytes = 2048;

    /// <summary>How many characters of the stream the preview shows as text.</summary>
    const int PreviewTextChars = 8000;

    /// <summary>How many emulated pages the preview draws as pictures.</summary>
    const int PreviewPages = 20;

    // -- Fleet -----------------------------------------------------------------------

    /// <summary>The company's saved fleet; an empty fleet when none is saved or the stored value cannot be read.</summary>
    public static async Task<PrinterSettings> LoadAsync(NpgsqlConnection conn, Guid companyId, CancellationToken ct)
    {
        var json = await conn.ExecuteScalarAsync<string?>(new CommandDefinition(
            "SELECT value::text FROM app_setting WHERE company_id = @CompanyId AND key = @Key AND NOT is_deleted",
            new { CompanyId = companyId, Key = PrinterSettings.SettingKey }, cancellationToken: ct));
        if (string.IsNullOrWhiteSpace(json)) return new PrinterSettings();
        try { return JsonSerializer.Deserialize<PrinterSettings>(json, PrinterSettings.Json) ?? new PrinterSettings(); }
        catch (JsonException) { return new PrinterSettings(); }
    }

    /// <summary>Stores the whole fleet (already validated by the caller) under the settings key.</summary>
    public static Task SaveAsync(NpgsqlConnection conn, Guid companyId, Guid userId, PrinterSettings settings, CancellationToken ct)
    {
        // Names and ids are trimmed so the stored fleet matches what Find compares against.
        var clean = settings with
        {
            Profiles = settings.Profiles.Select(p => p with { Id = p.Id.Trim(), Name = p.Name.Trim() }).ToList(),
            DefaultReceiptId = settings.DefaultReceiptId?.Trim() ?? "",
            DefaultLabelId = settings.DefaultLabelId?.Trim() ?? "",
        };
        return conn.ExecuteAsync(new CommandDefinition("""
            INSERT INTO app_setting (company_id, key, value, created_by, updated_by)
            VALUES (@CompanyId, @Key, @Value::jsonb, @UserId, @UserId)
            ON CONFLICT (company_id, key) DO UPDATE
            SET value = EXCLUDED.value, is_deleted = false, updated_at = now(), updated_by = EXCLUDED.updated_by
            """, new
        {
            CompanyId = companyId,
            Key = PrinterSettings.SettingKey,
            Value = JsonSerializer.Serialize(clean, PrinterSettings.Json),
            UserId = userId,
        }, cancellationToken: ct));
    }

    // -- Plans -----------------------------------------------------------------------

    /// <summary>Lays a saved template out against a document's data and lowers the trace to a print plan.</summary>
    public static async Task<PrintPlan> PlanAsync(string layoutJson, TemplateData data, CancellationToken ct)
    {
        using var doc = JsonDocument.Parse(layoutJson);
        var trace = await TemplatePdf.TraceAsync(doc.RootElement, data, ct);
        return PrintPlan.FromTrace(trace);
    }

    /// <summary>A test receipt on the profile's roll: the printer's own settings and a barcode.</summary>
    public static PrintPlan TestReceiptPlan(PrinterProfile p)
    {
        double w = p.PaperWidthMm;
        var items = new List<PlanItem>();
        double y = 2;
        void Line(string text, double sizePt = 9, bool bold = false)
        {
            items.Add(new PlanItem("text", 2, y, w - 4, 4, text, sizePt, bold));
            y += sizePt > 10 ? 8 : 5;
        }
        Line("Talroria test print", 14, bold: true);
        Line($"Printer: {p.Name}");
        Line($"Type: {p.Type}  Connection: {p.Connection}");
        Line($"Paper: {p.PaperWidthMm} mm  Code page: {p.CodePage}");
        Line($"Printed: {DateTime.Now:yyyy-MM-dd HH:mm:ss}");
        items.Add(new PlanItem("line", 2, y, w - 4, 0));
        y += 2;
        items.Add(new PlanItem("barcode", 4, y, w - 8, 12, "TEST-PRINT", BarType: "CODE128"));
        y += 14;
        return new PrintPlan { WidthMm = w, HeightMm = y + 2, Items = items };
    }

    /// <summary>
    /// A test label the size of the profile's label, in template terms (for a 90 or 270 degree
    /// profile the design's width is the label's height).
    /// </summary>
    public static PrintPlan TestLabelPlan(PrinterProfile p)
    {
        bool rotated = p.Rotation is 90 or 270;
        double w = rotated ? p.LabelHeightMm : p.LabelWidthMm;
        double h = rotated ? p.LabelWidthMm : p.LabelHeightMm;
        var items = new List<PlanItem>
        {
            new("text", 1.5, 1.5, w - 3, h * 0.2, p.Name, 9, true),
            new("text", 1.5, 1.5 + h * 0.22, w - 3, h * 0.16, $"{p.Type} {p.Dpi} dpi {p.LabelWidthMm:0.#} x {p.LabelHeightMm:0.#} mm", 6),
            new("line", 1.5, h * 0.45, w - 3, 0),
            new("barcode", 1.5, h * 0.5, w - 3, h * 0.42, "TEST", BarType: "CODE128"),
        };
        return new PrintPlan { WidthMm = w, HeightMm = h, Items = items };
    }

    // -- Encoding --------------------------------------------------------------------

    /// <summary>A receipt as ESC/POS; a null <paramref name="openDrawer"/> takes the profile's setting.</summary>
    public static EncodeResult EncodeReceipt(PrinterProfile profile, PrintPlan plan, bool? openDrawer)
    {
        if (profile.Type != PrinterTypes.EscPos)
            throw new ThermalEncodeException($"'{profile.Name}' is not an ESC/POS receipt printer.");
        return EscPosEncoder.Encode(plan, profile, openDrawer);
    }

    /// <summary>One job of labels for a TSPL or ZPL printer: each label is rasterised and sent with its copy count.</summary>
    public static EncodeResult EncodeLabels(PrinterProfile profile, IReadOnlyList<LabelJob> jobs)
    {
        if (profile.Type is not (PrinterTypes.Tspl or PrinterTypes.Zpl))
            throw new ThermalEncodeException($"'{profile.Name}' is not a TSPL or ZPL label printer.");
        if (jobs.Count == 0) throw new ThermalEncodeException("There are no labels to print.");

        var warnings = new List<string>();
        var o = new MemoryStream();
        bool tspl = profile.Type == PrinterTypes.Tspl;
        if (tspl) TsplSetup(o, profile);
        foreach (var job in jobs)
        {
            var label = Rasterise(job.Plan, profile, warnings);
            int copies = Math.Max(1, job.Copies);
            if (tspl) TsplLabel(o, label, copies);
            else ZplLabel(o, profile, label, copies);
        }
        return new EncodeResult(o.ToArray(), warnings.Distinct().ToList());
    }

    /// <summary>The label drawn on the media grid (printer dots, rotation and offsets applied).</summary>
    static MonoBitmap Rasterise(PrintPlan plan, PrinterProfile p, List<string> warnings)
    {
        var canvas = new LabelCanvas(plan, p, warnings);
        var page = new MonoBitmap(canvas.MediaW, canvas.MediaH);
        foreach (var it in plan.Items)
        {
            switch (it.Kind)
            {
                case "text" when !string.IsNullOrWhiteSpace(it.Text):
                {
                    var (mask, media) = canvas.Graphic(it, canvas.TextRoom(it));
                    page.Blit(mask, media.X, media.Y);
                    break;
                }
                case "image" when it.Bitmap is not null:
                {
                    var (mask, media) = canvas.ImageBitmap(it);
                    page.Blit(mask, media.X, media.Y);
                    break;
                }
                case "barcode" when !string.IsNullOrWhiteSpace(it.Text):
                    try
                    {
                        var place = canvas.PlaceBarcode(it);
                        page.Blit(Symbol(place, canvas.Rot), place.Media.X, place.Media.Y);
                    }
                    catch (Exception ex) when (ex is ArgumentException or InvalidOperationException or FormatException)
                    {
                        warnings.Add($"The barcode '{LabelCanvas.Short(it.Text)}' could not be drawn: {ex.Message}");
                    }
                    break;
                case "line":
                {
                    // A rule is drawn at least 2 dots thick along its length.
                    var design = canvas.DesignRect(it) with { H = Math.Max(2, canvas.D(Math.Max(it.H, 0.25))) };
                    var media = canvas.ToMedia(design);
                    page.FillRect(media.X, media.Y, media.W, media.H, true);
                    break;
                }
            }
        }
        return page;
    }

    /// <summary>A placed barcode's dots, turned with the label.</summary>
    static MonoBitmap Symbol(LabelCanvas.BarPlace place, int rot)
    {
        var m = BarcodeSupport.Modules(place.Spec.Type, place.Spec.Payload);
        MonoBitmap bmp;
        if (place.Spec.Is2D)
            bmp = TsplEncoder.MatrixBitmap(m, place.Module);
        else
        {
            int modules = m.GetLength(0);
            bmp = new MonoBitmap(modules * place.Module, place.BarHeight);
            for (int x = 0; x < modules; x++)
                if (m[x, 0]) bmp.FillRect(x * place.Module, 0, place.Module, place.BarHeight, true);
        }
        return bmp.Rotate(rot / 90);
    }

    static void Ascii(Stream o, string s) => o.Write(Encoding.ASCII.GetBytes(s));

    static string Mm(double v) => v.ToString("0.##", System.Globalization.CultureInfo.InvariantCulture);

    static void TsplSetup(Stream o, PrinterProfile p)
    {
        Ascii(o, $"SIZE {Mm(p.LabelWidthMm)} mm,{Mm(p.LabelHeightMm)} mm\r\n");
        Ascii(o, p.Media switch
        {
            "MARK" => $"BLINE {Mm(p.GapMm)} mm,0 mm\r\n",
            "CONTINUOUS" => "GAP 0 mm,0 mm\r\n",
            _ => $"GAP {Mm(p.GapMm)} mm,0 mm\r\n",
        });
        Ascii(o, $"SPEED {p.Speed}\r\n");
        Ascii(o, $"DENSITY {p.Darkness}\r\n");
        Ascii(o, $"DIRECTION 0,{(p.Mirror ? 1 : 0)}\r\n");
        Ascii(o, "REFERENCE 0,0\r\n");
    }

    /// <summary>CLS, the label as one BITMAP (TSPL: a 0 bit is a dark dot) and PRINT with the copy count.</summary>
    static void TsplLabel(Stream o, MonoBitmap label, int copies)
    {
        Ascii(o, "CLS\r\n");
        Ascii(o, $"BITMAP 0,0,{label.RowBytes},{label.Height},0,");
        var inverted = new byte[label.Data.Length];
        for (int i = 0; i < inverted.Length; i++) inverted[i] = (byte)~label.Data[i];
        o.Write(inverted);
        Ascii(o, "\r\n");
        Ascii(o, $"PRINT 1,{copies}\r\n");
    }

    /// <summary>One ^XA..^XZ format: the label as a ^GF graphic field with the copy count in ^PQ.</summary>
    static void ZplLabel(Stream o, PrinterProfile p, MonoBitmap label, int copies)
    {
        var sb = new StringBuilder();
        sb.Append("^XA");
        sb.Append(p.Media switch { "MARK" => "^MNM", "CONTINUOUS" => "^MNN", _ => "^MNY" });
        sb.Append($"^PW{label.Width}^LL{label.Height}^LH0,0");
        sb.Append(p.Mirror ? "^PMY" : "^PMN");
        sb.Append($"^PR{Math.Clamp(p.Speed, 2, 14)}");
        sb.Append($"^MD{Math.Clamp(p.Darkness * 2 - 15, -30, 30)}");
        sb.Append($"^FO0,0^GFA,{label.Data.Length},{label.Data.Length},{label.RowBytes},");
        sb.Append(Convert.ToHexString(label.Data));
        sb.Append("^FS");
        sb.Append($"^PQ{copies}");
        sb.Append("^XZ\r\n");
        Ascii(o, sb.ToString());
    }

    // -- Preview ---------------------------------------------------------------------

    /// <summary>What the printer would make of the bytes: hex, text, the command listing and the pages as pictures.</summary>
    public static PrintPreviewDto Preview(PrinterProfile profile, EncodeResult encoded)
    {
        var bytes = encoded.Bytes ?? Array.Empty<byte>();
        var hexTruncated = bytes.Length > PreviewHexBytes;
        var hex = Convert.ToHexString(bytes, 0, Math.Min(bytes.Length, PreviewHexBytes));

        var text = new StringBuilder();
        foreach (var b in bytes)
        {
            if (text.Length >= PreviewTextChars) break;
            text.Append(b is 10 or 13 || (b >= 32 && b < 127) ? (char)b : '.');
        }

        var listing = new List<string>();
        var notes = new List<string>();
        var pages = new List<PreviewPageDto>();
        try
        {
            var emu = CommandEmulator.Run(profile.Type, bytes, profile);
            listing.AddRange(emu.Listing);
            notes.AddRange(emu.Notes);
            foreach (var page in emu.Pages.Take(PreviewPages))
                pages.Add(new PreviewPageDto(Png(page.Image), page.Image.Width, page.Image.Height, page.Copies));
            if (emu.Pages.Count > PreviewPages)
                notes.Add($"The preview shows the first {PreviewPages} of {emu.Pages.Count} labels.");
        }
        catch (ThermalEncodeException ex) { notes.Add(ex.Message); }
        catch (Exception ex) when (ex is FormatException or IndexOutOfRangeException or ArgumentException)
        {
            notes.Add("The command stream could not be read back for the preview.");
        }

        return new PrintPreviewDto(profile.Type, bytes.Length, hex, hexTruncated, text.ToString(),
            listing, notes, encoded.Warnings ?? Array.Empty<string>(), pages);
    }

    /// <summary>A one-bit page as a black-on-white PNG, base64.</summary>
    static string Png(MonoBitmap bmp)
    {
        using var sk = new SKBitmap(new SKImageInfo(bmp.Width, bmp.Height, SKColorType.Gray8, SKAlphaType.Opaque));
        int stride = sk.RowBytes;
        var px = new byte[stride * bmp.Height];
        for (int y = 0; y < bmp.Height; y++)
            for (int x = 0; x < bmp.Width; x++)
                px[y * stride + x] = bmp[x, y] ? (byte)0 : (byte)255;
        System.Runtime.InteropServices.Marshal.Copy(px, 0, sk.GetPixels(), px.Length);
        using var data = sk.Encode(SKEncodedImageFormat.Png, 100);
        return Convert.ToBase64String(data.ToArray());
    }
}

/// <summary>
/// The printers installed in Windows, for the printer dropdown. The Edge has no Windows spooler
/// off Windows (RawPrintTransport refuses WINDOWS_PRINTER there too), so the list is empty.
/// </summary>
internal static class WindowsSpooler
{
    public static IReadOnlyList<string> InstalledPrinters()
    {
        if (!OperatingSystem.IsWindows()) return Array.Empty<string>();
        // The spooler keeps one registry key per installed printer.
        using var key = Microsoft.Win32.Registry.LocalMachine.OpenSubKey(@"SYSTEM\CurrentControlSet\Control\Print\Printers");
        return key?.GetSubKeyNames().OrderBy(n => n, StringComparer.OrdinalIgnoreCase).ToList() ?? (IReadOnlyList<string>)Array.Empty<string>();
    }
}
