namespace Talroria.Edge.Domain.Garage;

// Why a blocked car is blocked, from the first words of its block note.
// Notes without a known prefix are OTHER.
public static class GarageHoldReasons
{
    public const string Parts = "PARTS";
    public const string Customer = "CUSTOMER";
    public const string Insurer = "INSURER";
    public const string Other = "OTHER";

    public const string PartsText = "Waiting for parts";
    public const string CustomerText = "Waiting for customer approval";
    public const string InsurerText = "Waiting for insurer";

    public static string CodeOf(string? note)
    {
        // A null note is read as empty, so it falls through to OTHER.
        var n = note?.Trim() ?? "";
        // Matching is a case-insensitive prefix, so text after the standard phrase is allowed; the
        // parts check runs first, then customer, then insurer.
        if (n.StartsWith(PartsText, StringComparison.OrdinalIgnoreCase)) return Parts;
        if (n.StartsWith(CustomerText, StringComparison.OrdinalIgnoreCase)) return Customer;
        if (n.StartsWith(InsurerText, StringComparison.OrdinalIgnoreCase)) return Insurer;
        return Other;
    }
}
