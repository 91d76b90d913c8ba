/*
 * Cancellation is checked first, so an inactive or cancelled-status job is Cancelled even when
 * invoiced. Otherwise an invoice or an out-of-garage vehicle means Closed, and the remaining
 * in-garage, uninvoiced jobs stay Open.
 */
namespace Talroria.Edge.Domain.Garage.Import;

/// <summary>One legacy job maps onto one app lifecycle state.</summary>
public static class LegacyJobState
{
    public const string Closed = "CLOSED";
    public const string Open = "OPEN";
    public const string Cancelled = "CANCELLED";

    public static string Classify(bool isActive, bool isInGarage, bool hasInvoice, string oldStatus)
    {
        if (!isActive || LegacyStatusMap.Canonical(oldStatus) == "cancelled")
            return Cancelled;
        if (hasInvoice || !isInGarage)
            return Closed;
        return Open;
    }
}
