using System.Text.Json;
using System.Text.Json.Serialization;

namespace Talroria.Edge.Printing.Thermal;

/// <summary>
/// The printers tool's settings: the printers attached to this computer and which one prints the
/// receipt and which one prints the label unless a document names another.
///
/// Stored as JSON under one key.
/// </summary>
public sealed record PrinterSettings
{
    /// <summary>The settings key.</summary>
    public const string SettingKey = "print.printers";

    /// <summary>The serializer options (web defaults) the settings are read and written with.</summary>
    public static readonly JsonSerializerOptions Json = new(JsonSerializerDefaults.Web);

    /// <summary>The printers attached to this computer.</summary>
    public List<PrinterProfile> Profiles { get; init; } = new();

    /// <summary>The id of the printer that prints a transaction's receipt. Blank when there is no receipt printer.</summary>
    public string DefaultReceiptId { get; init; } = "";

    /// <summary>The id of the printer that prints a shipping label. Blank when there is no label printer.</summary>
    public string DefaultLabelId { get; init; } = "";

    /// <summary>The problems that stop a save, in order. Empty when every printer is usable.</summary>
    public IReadOnlyList<string> Validate()
    {
        List<string> problems = new();
        // Ids are compared ignoring case, so "Front" and "front" count as duplicates, matching how
        // Find looks them up.
        HashSet<string> ids = new(StringComparer.OrdinalIgnoreCase);
        foreach (PrinterProfile printer in Profiles)
        {
            // A blank id is never added to the set. A duplicate is reported only from its second
            // occurrence on, so the first printer with that id still counts as listed.
            if (string.IsNullOrWhiteSpace(printer.Id) || !ids.Add(printer.Id))
                problems.Add($"Printer '{printer.Name}' needs its own unique id.");
            // Each printer problem is prefixed with the printer's name, or with "Printer" when the
            // name is blank.
            foreach (string problem in printer.Validate())
                problems.Add($"{(string.IsNullOrWhiteSpace(printer.Name) ? "Printer" : printer.Name)}: {problem}");
        }

        // A blank default is allowed and means no printer of that kind. A non-blank default must
        // match a non-blank id, ignoring case.
        if (DefaultReceiptId is { Length: > 0 } && !ids.Contains(DefaultReceiptId))
            problems.Add("The default receipt printer is not in the list.");
        if (DefaultLabelId is { Length: > 0 } && !ids.Contains(DefaultLabelId))
            problems.Add("The default label printer is not in the list.");
        return problems;
    }

    /// <summary>The saved printer with this id, or the named default (<paramref name="label"/>).</summary>
    public PrinterProfile? Find(string? id, bool label)
    {
        // A blank id falls back to the label default when label is true, otherwise to the receipt
        // default.
        string key = string.IsNullOrWhiteSpace(id) ? label ? DefaultLabelId : DefaultReceiptId : id;
        // With no id and no default, there is no printer to find. With duplicate ids, the first
        // listed printer wins.
        return string.IsNullOrWhiteSpace(key)
            ? null
            : Profiles.FirstOrDefault(p => string.Equals(p.Id, key, StringComparison.OrdinalIgnoreCase));
    }
}
