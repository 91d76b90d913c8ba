using System.Globalization;
using System.Text.Json.Nodes;
using Talroria.Contracts;

namespace Talroria.Edge.Api.Garage;

/// <summary>
/// What a submitted document carries for its print: the driver who brought the car and the next
/// service, by date and by kilometres.
/// </summary>
public static class GarageDocPrintExtras
{
    /// <summary>The longest driver name kept.</summary>
    public const int DriverNameMax = 80;

    /// <summary>The extras to keep on the document, or why the request is refused.</summary>
    public static (JsonObject? Document, string? Error) Build(DocSubmitRequest req, DateOnly? documentDate)
    {
        var doc = new JsonObject();

        // A driver error refuses the whole request before the next-service fields are read.
        var (name, mobile, error) = GarageDriver.Clean(req.DriverName, req.DriverMobile);
        if (error is not null) return (null, error);
        if (name is not null) doc["driverName"] = name;
        if (mobile is not null) doc["driverMobile"] = mobile;

        var dateText = (req.NextServiceDate ?? "").Trim();
        DateOnly? nextServiceDate = null;
        if (dateText.Length > 0)
        {
            if (!DateOnly.TryParseExact(dateText, "yyyy-MM-dd", CultureInfo.InvariantCulture, DateTimeStyles.None, out var d))
                return (null, "nextServiceDate must be a date written yyyy-MM-dd.");
            // With no document date, any next-service date is allowed; the same day as the
            // document is allowed.
            if (documentDate is { } doc0 && d < doc0)
                return (null, "The next service cannot be before the date of this document.");
            nextServiceDate = d;
        }

        decimal? nextServiceKm = req.NextServiceKm;
        if (nextServiceKm is { } km)
        {
            // Zero is refused, so a service at 0 km cannot be recorded; an odometer equal to the
            // next service is allowed.
            if (km is <= 0m or > 9999999m) return (null, "nextServiceKm must be between 1 and 9,999,999.");
            if (req.OdometerKm is { } odo && km < odo) return (null, "The next service kilometres cannot be below the odometer on this document.");
        }

        if (nextServiceDate is not null || nextServiceKm is not null)
        {
            var next = new JsonObject();
            if (nextServiceDate is { } d) next["date"] = d.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture);
            if (nextServiceKm is { } nextKm) next["km"] = nextKm;
            doc["nextService"] = next;
        }

        // Null, not an empty object, when there is nothing to keep.
        return (doc.Count == 0 ? null : doc, null);
    }
}
