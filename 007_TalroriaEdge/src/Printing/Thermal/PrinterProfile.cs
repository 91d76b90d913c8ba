using System.Text.Json.Serialization;

namespace Talroria.Edge.Printing.Thermal;

/// <summary>
/// One printer attached to this computer. Sizes are in millimetres and resolution in dpi; only the
/// ESC/POS printer thinks in terms of characters.
///
/// A raw printer (<see cref="IsRaw"/>) needs a connection - a Windows printer, a network address or a
/// file. A Windows print driver printer is driven through the driver.
/// </summary>
public sealed record PrinterProfile
{
    /// <summary>The printer's stable id - the name a print request names it by.</summary>
    public string Id { get; init; } = "";

    /// <summary>What the printer is called.</summary>
    public string Name { get; init; } = "";

    /// <summary>How the command stream is phrased: WINDOWS_DRIVER, ESCPOS, TSPL, ZPL or PDF.</summary>
    public string Type { get; init; } = "WINDOWS_DRIVER";

    /// <summary>Where a raw printer is written: WINDOWS_PRINTER, NETWORK, FILE or NONE.</summary>
    public string Connection { get; init; } = "WINDOWS_PRINTER";

    /// <summary>The printer's name as Windows knows it. Used when Connection is WINDOWS_PRINTER.</summary>
    public string WindowsPrinter { get; init; } = "";

    /// <summary>The network address. Used when Connection is NETWORK.</summary>
    public string Host { get; init; } = "";

    /// <summary>The port the printer accepts raw TCP printing on. Printers normally use 9100.</summary>
    public int Port { get; init; } = 9100;

    /// <summary>The file the command stream is written to. Used when Connection is FILE.</summary>
    public string FilePath { get; init; } = "";

    /// <summary>The print resolution in dots per inch - 203 for a 4-inch label printer, 203 or 300 for receipt.</summary>
    public int Dpi { get; init; } = 203;

    /// <summary>The width of the printable area in millimetres - 58 or 80 for a receipt printer.</summary>
    public int PaperWidthMm { get; init; } = 80;

    /// <summary>The code page the ESC/POS printer's English text is sent in: CP437, CP858 or CP1252.</summary>
    public string CodePage { get; init; } = "CP437";

    /// <summary>Whether a receipt printer cuts the paper after the receipt.</summary>
    public bool Cut { get; init; } = true;

    /// <summary>Whether a receipt printer opens the cash drawer after the receipt - a drawer plugged into the printer's kick port.</summary>
    public bool OpenDrawer { get; init; }

    /// <summary>The label width in millimetres - 100 for the standard 4x6 inch shipping label.</summary>
    public double LabelWidthMm { get; init; } = 40;

    /// <summary>The label height in millimetres - 150 for the standard 4x6 inch shipping label.</summary>
    public double LabelHeightMm { get; init; } = 25;

    /// <summary>How the labels in the roll are separated: GAP, MARK or CONTINUOUS - the printer needs to know where one label ends and the next begins.</summary>
    public string Media { get; init; } = "GAP";

    /// <summary>The gap or black mark between two labels in the roll, in millimetres. Ignored for continuous media.</summary>
    public double GapMm { get; init; } = 2;

    /// <summary>The horizontal shift of the printed label on the paper in millimetres, so one layout fits every printer.</summary>
    public double OffsetXMm { get; init; }

    /// <summary>The vertical shift of the printed label on the paper in millimetres.</summary>
    public double OffsetYMm { get; init; }

    /// <summary>How dark the printer burns the label: a printer's own darkness scale, 0 (lightest) to 15 (darkest).</summary>
    public int Darkness { get; init; } = 8;

    /// <summary>How fast the label moves under the head in inches per second: 1 to 14.</summary>
    public int Speed { get; init; } = 4;

    /// <summary>The rotation of the printed label in degrees: 0, 90, 180 or 270.</summary>
    public int Rotation { get; init; }

    /// <summary>Whether the printed label is mirrored - required when the printer burns into the back of the label.</summary>
    public bool Mirror { get; init; }

    /// <summary>The thinnest bar a barcode is printed with, in millimetres. 0.254 is a standard minimum 10-mil X dimension.</summary>
    public double MinXDimMm { get; init; } = 0.25;

    /// <summary>Whether a barcode that will not fit its space is refused rather than squeezed.</summary>
    public bool StrictBarcodes { get; init; }

    /// <summary>What the printer is used for: RECEIPT, LABEL or BOTH.</summary>
    public string Use { get; init; } = "BOTH";

    /// <summary>True when the command stream is written to the printer rather than to a print driver.</summary>
    [JsonIgnore]
    public bool IsRaw => PrinterTypes.IsRaw(Type);

    /// <summary>The printer's resolution in dots per millimetre.</summary>
    [JsonIgnore]
    public double DotsPerMm => Dpi / 25.4;

    /// <summary>
    /// The problems that stop a test print or a save, in order. Empty when the printer is usable.
    /// </summary>
    public IReadOnlyList<string> Validate()
    {
        List<string> problems = new();
        if (string.IsNullOrWhiteSpace(Name))
            problems.Add("Give the printer a name.");
        if (!PrinterTypes.All.Contains(Type))
            problems.Add("Printer type must be Windows driver, ESC/POS, TSPL, ZPL or PDF.");
        if (!PrinterConnections.All.Contains(Connection))
            problems.Add("Connection must be a Windows printer, a network address, a file or none.");
        // A PDF printer is produced without a printer connection, so NONE is the only connection
        // it accepts.
        if (Type == "PDF" && Connection != "NONE")
            problems.Add("A PDF printer has no connection.");
        // A driver printer accepts WINDOWS_PRINTER or NONE. NETWORK and FILE are for raw command
        // streams only.
        if (Type == "WINDOWS_DRIVER"
            && Connection != "WINDOWS_PRINTER"
            && Connection != "NONE")
            problems.Add("A Windows-driver printer prints through the browser; choose Windows printer as its connection.");
        // A raw stream has to be written somewhere. ESC/POS, TSPL and ZPL therefore cannot use
        // NONE.
        if (IsRaw && Connection == "NONE")
            problems.Add("A raw printer (ESC/POS, TSPL, ZPL) needs a Windows printer, a network address or a file.");
        // The Windows printer name is required only for raw printers. A driver printer with a
        // WINDOWS_PRINTER connection may leave it blank.
        if (Connection == "WINDOWS_PRINTER" && IsRaw && string.IsNullOrWhiteSpace(WindowsPrinter))
            problems.Add("Choose the Windows printer name (the one shown in Windows Settings, Printers).");
        // Host and port are checked only for NETWORK connections, so a leftover host or port on
        // another connection never blocks a save.
        if (Connection == "NETWORK")
        {
            if (string.IsNullOrWhiteSpace(Host))
                problems.Add("Enter the printer's network address (for example 192.168.1.50).");
            if (Port is < 1 or > 65535)
                problems.Add("Port must be between 1 and 65535 (printers normally use 9100).");
        }
        if (Connection == "FILE" && string.IsNullOrWhiteSpace(FilePath))
            problems.Add("Enter the file the command stream is written to.");
        // Only these resolutions are accepted. Dot sizes come from DotsPerMm, so 203 dpi gives 203
        // / 25.4 ≈ 7.99 dots per mm.
        if (Dpi is not (152 or 200 or 203 or 300 or 600))
            problems.Add("Resolution must be 152, 200, 203, 300 or 600 dpi.");
        // The paper width is checked for every printer whatever its Use, so a label-only printer
        // still needs 58 or 80.
        if (PaperWidthMm != 58 && PaperWidthMm != 80)
            problems.Add("Receipt paper must be 58 mm or 80 mm.");
        if (CodePage is not ("CP437" or "CP858" or "CP1252"))
            problems.Add("Code page must be CP437, CP858 or CP1252.");
        // Label size is checked for every printer, receipt printers included. The 40 x 25 mm
        // defaults pass, and so does a 100 x 150 mm shipping label.
        if (LabelWidthMm is < 10 or > 300 || LabelHeightMm is < 10 or > 300)
            problems.Add("Label size must be between 10 and 300 mm.");
        if (Media is not ("GAP" or "MARK" or "CONTINUOUS"))
            problems.Add("Label media must be gap, black mark or continuous.");
        // The gap is range-checked even for CONTINUOUS media, where it is otherwise ignored.
        if (GapMm is < 0 or > 20)
            problems.Add("Gap must be between 0 and 20 mm.");
        // An offset may be negative. Any value from -20 to 20 mm in either direction passes.
        if (Math.Abs(OffsetXMm) > 20 || Math.Abs(OffsetYMm) > 20)
            problems.Add("Label offsets must be within 20 mm.");
        if (Darkness is < 0 or > 15)
            problems.Add("Darkness must be between 0 and 15.");
        if (Speed is < 1 or > 14)
            problems.Add("Speed must be between 1 and 14 inches per second.");
        if (Rotation is not (0 or 90 or 180 or 270))
            problems.Add("Rotation must be 0, 90, 180 or 270 degrees.");
        // The 0.25 mm default sits inside the 0.1 to 1 mm range.
        if (MinXDimMm is < 0.1 or > 1)
            problems.Add("Minimum bar width must be between 0.1 and 1 mm.");
        if (Use is not ("RECEIPT" or "LABEL" or "BOTH"))
            problems.Add("Use must be receipt, label or both.");
        return problems;
    }
}
