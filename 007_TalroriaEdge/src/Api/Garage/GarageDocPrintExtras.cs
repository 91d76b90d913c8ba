/*
 * Checks the driver and next-service fields of a submit request and turns them into a JSON object
 * of job-sheet extras. Build returns either the extras or an error message, never both. It returns
 * null extras when nothing was supplied.
 */
using System.Text.Json;
using System.Text.Json.Nodes;
using Dapper;
using Npgsql;
using Talroria.Contracts;
using Talroria.Edge.Api;
using Talroria.Edge.Domain.Garage;
using Talroria.Edge.Security;

namespace Talroria.Edge.Api.Garage;

/// <summary>
/// The job-sheet extras written when the document goes out:
/// who is driving the car now, and when the car is to come back.
/// </summary>
public static class GarageDocPrintExtras
{
    /// <summary>Longest driver name accepted.</summary>
    public const int DriverNameMax = 80;

    public static (JsonObject extras, string error) Build(DocSubmitRequest req, DateOnly? documentDate)
    {
        var extras = new JsonObject();

        var driver = GarageDriver.Clean(req.DriverName, req.DriverMobile, "");
        // A driver error stops Build at once; name and mobile are written only when cleaning
        // returned them.
        if (driver.Error is not null) return (null, driver.Error);
        if (driver.Name is not null) extras["driverName"] = driver.Name;
        if (driver.Mobile is not null) extras["driverMobile"] = driver.Mobile;

        var date = (req.NextServiceDate ?? "").Trim();
        DateOnly? nextDate = null;
        if (date.Length > 0)
        {
            if (!DateOnly.TryParseExact(date, "yyyy-MM-dd", System.Globalization.CultureInfo.InvariantCulture,
                    System.Globalization.DateTimeStyles.None, out var parsed))
                return (null, "nextServiceDate must be a date written yyyy-MM-dd.");
            // With no document date, only the format is checked; a date on the document's own day
            // passes.
            if (documentDate is { } due && parsed < due)
                return (null, "The next service cannot be before the date of this document.");
            nextDate = parsed;
        }

        if (req.NextServiceKm is { } km)
        {
            if (km <= 0 || km > 9_999_999m) return (null, "nextServiceKm must be between 1 and 9,999,999.");
            // For example, an odometer of 45,000 with the next service at 40,000 is refused, while
            // 45,000 itself passes.
            if (req.OdometerKm is { } now && km < now)
                return (null, "The next service kilometres cannot be below the odometer on this document.");
        }

        // nextService holds only the parts that were given, such as just "km" when no date was
        // sent.
        if (nextDate is not null || req.NextServiceKm is not null)
        {
            var next = new JsonObject();
            if (nextDate is { } d) next["date"] = d.ToString("yyyy-MM-dd", System.Globalization.CultureInfo.InvariantCulture);
            if (req.NextServiceKm is { } k) next["km"] = k;
            extras["nextService"] = next;
        }

        return (extras.Count == 0 ? null : extras, null);
    }
}
