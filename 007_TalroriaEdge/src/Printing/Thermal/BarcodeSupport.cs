using System.Linq;
using ZXing;
using ZXing.Common;

namespace Talroria.Edge.Printing.Thermal;

/// <summary>
/// The barcode symbologies the printers are driven with: Code 128, Code 39, EAN-13, EAN-8, UPC-A,
/// UPC-E, QR and Data Matrix. Code 128 is the default and carries plain ASCII values unchanged.
/// Bar widths are whole dots, so dense codes need a wide box or a high-resolution printer, and the
/// layout guards say so.
/// </summary>
public sealed record BarSpec(string Type, string Payload, int Modules, bool Is2D, int QuietModules);

public static class BarcodeSupport
{
    /// <summary>Normalises a barcode-type value. Null/empty means Code 128; an unsupported type throws.</summary>
    public static string NormalizeType(string? t)
    {
        // Hyphens, underscores and spaces are stripped after upper-casing, so "ean-13", "EAN_13"
        // and "Ean 13" all map to EAN13. A blank or whitespace-only value ends up empty and means
        // Code 128.
        string key = (t ?? "CODE128").Trim().ToUpperInvariant().Replace("-", "").Replace("_", "").Replace(" ", "");
        return key switch
        {
            "CODE128" or "128" or "" => "CODE128",
            "CODE39" or "39" => "CODE39",
            "EAN13" => "EAN13",
            "EAN8" => "EAN8",
            "UPCA" => "UPCA",
            "UPCE" => "UPCE",
            "QRCODE" or "QR" => "QR",
            "DMATRIX" or "DATAMATRIX" => "DATAMATRIX",
            _ => throw new ThermalEncodeException($"Barcode type '{t}' is not supported (use Code 128, Code 39, EAN-13, EAN-8, UPC-A, UPC-E, QR or Data Matrix)."),
        };
    }

    /// <summary>
    /// Any type not listed, including an unnormalised one, encodes as Code 128, so callers should
    /// pass NormalizeType output.
    /// </summary>
    public static BarcodeFormat Format(string type) => type switch
    {
        "CODE39" => BarcodeFormat.CODE_39,
        "EAN13" => BarcodeFormat.EAN_13,
        "EAN8" => BarcodeFormat.EAN_8,
        "UPCA" => BarcodeFormat.UPC_A,
        "UPCE" => BarcodeFormat.UPC_E,
        "QR" => BarcodeFormat.QR_CODE,
        "DATAMATRIX" => BarcodeFormat.DATA_MATRIX,
        _ => BarcodeFormat.CODE_128,
    };

    /// <summary>Weighted modulo-10 check digit of a digit string (the GS1 rule).</summary>
    public static int CheckDigit(string digits)
    {
        int sum = 0;
        for (int i = 0; i < digits.Length; i++)
        {
            // Weights alternate 3, 1 from the right. For "4006381333931" minus its last digit, the
            // sum is 89, giving a check digit of (10 - 9) % 10 = 1.
            int d = digits[digits.Length - 1 - i] - '0'; // rightmost data digit weighs 3
            sum += d * (i % 2 == 0 ? 3 : 1);
        }
        // The outer modulo turns a sum that is already a multiple of 10 into a check digit of 0
        // rather than 10.
        return (10 - sum % 10) % 10;
    }

    /// <summary>
    /// Validates/normalises the value for the chosen symbology and fixes its module count - shared
    /// by drawing, the on-screen emulation and the listing, so they all agree on the bar pattern.
    /// Throws <see cref="ThermalEncodeException"/> when the value cannot be printed (wrong charset,
    /// digit count, or a bad check digit the customer should see rather than have silently replaced).
    /// </summary>
    public static BarSpec Prepare(string type, string value)
    {
        string t = NormalizeType(type);
        string v = (value ?? "").Trim();
        if (v.Length == 0)
            throw new ThermalEncodeException($"The {Label(t)} barcode has no value to print.");

        string payload = v;
        switch (t)
        {
            case "EAN13":
                payload = Digits(t, v, 12, 13);
                break;
            case "EAN8":
                payload = Digits(t, v, 7, 8);
                break;
            case "UPCA":
                payload = Digits(t, v, 11, 12);
                break;
            case "UPCE":
                payload = Digits(t, v, 7, 8);
                break;
            case "CODE39":
                // Code 39 is upper-case only; reject anything the scanners cannot read.
                if (v.ToUpperInvariant().Any(c => !(char.IsAsciiLetterUpper(c) || char.IsAsciiDigit(c) || " -.$/+%".Contains(c))))
                    throw new ThermalEncodeException(
                        $"Code 39 can only print capital letters, digits and - . $ / + % space; '{v}' has other characters.");
                // Lower-case input is accepted and printed in capitals, since the character test
                // above also checks the upper-cased value.
                payload = v.ToUpperInvariant();
                break;
            case "CODE128":
                // Code 128 here takes printable ASCII only; other scripts and symbols need a QR code.
                if (v.Any(c => c < 32 || c > 126))
                    throw new ThermalEncodeException(
                        $"Code 128 here prints plain ASCII only; '{v}' has other characters. Use a QR code for Arabic or symbols.");
                break;
        }

        bool is2d = t == "QR" || t == "DATAMATRIX";
        return new BarSpec(t, payload, ModuleCount(t, payload), is2d, QuietModules(t));
    }

    public static string Label(string t) => t switch
    {
        "CODE128" => "Code 128",
        "CODE39" => "Code 39",
        "EAN13" => "EAN-13",
        "EAN8" => "EAN-8",
        "UPCA" => "UPC-A",
        "UPCE" => "UPC-E",
        "QR" => "QR",
        _ => "Data Matrix",
    };

    private static string Digits(string t, string v, int withoutCheck, int withCheck)
    {
        // Only the two lengths are accepted, with or without the check digit; any other length or
        // any non-digit throws before the check-digit test.
        if (!v.All(char.IsAsciiDigit) || (v.Length != withoutCheck && v.Length != withCheck))
            throw new ThermalEncodeException(
                $"{Label(t)} needs {withoutCheck} or {withCheck} digits; '{v}' has {(v.All(char.IsAsciiDigit) ? v.Length + " digits" : "other characters")}.");
        if (v.Length == withCheck)
        {
            // A UPC-E check digit is that of the UPC-A number the value expands to.
            int cd = CheckDigit(t == "UPCE" ? ZXing.OneD.UPCEReader.convertUPCEtoUPCA(v.Substring(0, withoutCheck)) : v.Substring(0, withoutCheck));
            if (v[withoutCheck] - '0' != cd)
                throw new ThermalEncodeException(
                    $"{Label(t)} '{v}' has a wrong check digit (it should end in {cd}).");
        }
        // The check digit is always stripped, even when valid, so a value given with and without
        // it yields the same payload.
        return v.Substring(0, withoutCheck); // the symbol's renderer adds the check digit itself
    }

    /// <summary>Quiet zone in modules each side. Retailers scan from a distance, so the 1D codes
    /// carry the standard's 10-module zones; the 2D codes just need enough to isolate the symbol.</summary>
    public static int QuietModules(string t) => t switch
    {
        "QR" => 4,
        "DATAMATRIX" => 2,
        _ => 10,
    };

    /// <summary>The encoded pattern (true = bar) from ZXing at one pixel per module, no renderer
    /// margin - the margin is ours to add so every codec shares the same quiet-zone rule.</summary>
    private static BitMatrix Encode(string t, string payload)
    {
        var hints = new Dictionary<EncodeHintType, object>
        {
            [EncodeHintType.MARGIN] = 0,
        };
        // QR uses error-correction level M, and the 2D codes encode as UTF-8, which is how they
        // carry the non-ASCII text Code 128 rejects.
        if (t == "QR") hints[EncodeHintType.ERROR_CORRECTION] = ZXing.QrCode.Internal.ErrorCorrectionLevel.M;
        if (t == "QR" || t == "DATAMATRIX") hints[EncodeHintType.CHARACTER_SET] = "UTF-8";

        var writer = new ZXing.MultiFormatWriter();
        bool is2d = t == "QR" || t == "DATAMATRIX";
        // A width and height of 0 ask the writer for its minimum size, so each module is one pixel
        // and Width is the module count.
        try { return writer.encode(payload, Format(t), 0, is2d ? 0 : 0, hints); }
        catch (Exception ex) when (ex is not ThermalEncodeException)
        {
            // Writer failures such as an oversize payload are rewrapped so that callers only ever
            // see ThermalEncodeException.
            throw new ThermalEncodeException($"The {Label(t)} barcode cannot encode '{payload}': {ex.Message}");
        }
    }

    /// <summary>Symbol size in modules (width = height for QR/Data Matrix).</summary>
    public static int ModuleCount(string t, string payload) => Encode(t, payload).Width;

    /// <summary>The pattern as a [x, y] true=bar grid (ZXing's native top-left orientation; the
    /// drawers flip Y for the bottom-origin coordinate systems they paint into).</summary>
    public static bool[,] Modules(string t, string payload)
    {
        var m = Encode(t, payload);
        var grid = new bool[m.Width, m.Height];
        for (int y = 0; y < m.Height; y++)
            for (int x = 0; x < m.Width; x++)
                grid[x, y] = m[x, y];
        return grid;
    }

    /// <summary>Minimum bar width in dots for reliable scanning: the profile's minimum X-dimension
    /// at the printer's resolution, rounded up and at least one dot.</summary>
    public static int MinBarDots(PrinterProfile p)
        => Math.Max(1, (int)Math.Ceiling(p.MinXDimMm * p.Dpi / 25.4 - 0.05));

    /// <summary>
    /// Fits a [bar pattern] into a widthDots x heightDots box: module width = floor(span /
    /// (modules + 2 quiet zones, plus 4 for 1D codes)), capped at 10 dots; 2D codes fit the shorter
    /// side to stay square. Returns the module width, and enforces the module-width floor against
    /// the printer's minimum bar (clear error when strict, warning otherwise).
    /// </summary>
    public static int ModuleDots(BarSpec s, int boxWDots, int boxHDots, PrinterProfile p, List<string> warnings)
    {
        // For 1D codes, 4 extra modules are reserved beyond the two quiet zones. For example, 68 +
        // 20 + 4 = 92 modules.
        int totalModules = s.Modules + 2 * s.QuietModules + (s.Is2D ? 0 : 4);
        int span = s.Is2D ? Math.Min(boxWDots, boxHDots) : boxWDots;
        // Integer division floors the width. For example, 400 dots / 92 modules gives 4 dots per
        // module; the cap at 10 keeps small symbols from growing too large.
        int widthDots = Math.Min(10, span / totalModules);
        int minDots = MinBarDots(p);
        string what = Label(s.Type) + " '" + (s.Payload.Length > 24 ? s.Payload.Substring(0, 24) + "..." : s.Payload) + "'";
        // A zero width means the symbol cannot fit at all, and this throws even when the profile
        // is not strict.
        if (widthDots < 1)
            throw new ThermalEncodeException($"{what} needs {totalModules} dots across (symbol and quiet zone) but its box is only {span} dots wide. Widen the barcode on the label or use a shorter value.");
        if (widthDots < minDots)
        {
            string msg = $"{what} would print with {widthDots}-dot bars ({widthDots * 25.4 / p.Dpi:0.00} mm); " +
                         $"the minimum for reliable scanning is {minDots} dots ({p.MinXDimMm:0.00} mm). Widen the barcode box or shorten the value.";
            if (p.StrictBarcodes) throw new ThermalEncodeException(msg);
            warnings.Add(msg);
        }
        return widthDots;
    }
}
