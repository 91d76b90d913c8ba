namespace Talroria.Edge.Printing.Thermal;

/// <summary>What a printer should be treated as when a job is sent to it</summary>
public static class PrinterTypes
{
    /// <summary>Installed OS print queue; jobs print through the driver.</summary>
    public const string WindowsDriver = "WINDOWS_DRIVER";
    /// <summary>Raw ESC/POS over the connection (receipt and kitchen printers)</summary>
    public const string EscPos = "ESCPOS";
    /// <summary>Raw TSPL over the connection (TSC / SNBC thermal label printers)</summary>
    public const string Tspl = "TSPL";
    /// <summary>Raw ZPL II over the connection (Zebra label printers)</summary>
    public const string Zpl = "ZPL";
    /// <summary>Output as PDF instead of a physical printer</summary>
    public const string Pdf = "PDF";

    /// <summary>Types that speak the printer's own command language over a raw connection.</summary>
    public static bool IsRaw(string type) => type is EscPos or Tspl or Zpl;

    public static readonly string[] All = { WindowsDriver, EscPos, Tspl, Zpl, Pdf };
}

/// <summary>How the agent reaches the printer</summary>
public static class PrinterConnections
{
    /// <summary>Named installed print queue.</summary>
    public const string WindowsPrinter = "WINDOWS_PRINTER";
    /// <summary>Raw TCP to the printer's address and port (9100 is the standard port)</summary>
    public const string Network = "NETWORK";
    /// <summary>A device file, COM port, or UNC share</summary>
    public const string File = "FILE";
    /// <summary>No connection</summary>
    public const string None = "NONE";

    public static readonly string[] All = { WindowsPrinter, Network, File, None };
}
