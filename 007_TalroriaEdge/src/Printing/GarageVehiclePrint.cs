/*
 * The "vehicle" block of a garage document's print payload: which document types carry it, the empty
 * block (every field present, blank) and the designer's sample values. The field names are the
 * vehicle.* entries of TemplateDictionary.
 */
using System.Globalization;
using Dapper;
using Npgsql;
using Talroria.Contracts;

namespace Talroria.Edge.Printing;

public static class GarageVehiclePrint
{
    /// <summary>Document types printed with the car they are for: the job-card chain, the sales documents
    /// raised from it, and the receipts/payments that settle them.</summary>
    public static readonly string[] DocTypes = ["JC", "AWV", "JCE", "SQ", "SO", "PFI", "DN", "SI", "STI", "SR", "RV", "PV"];

    public static bool Carries(string? docType) =>
        docType is not null && DocTypes.Contains(docType, StringComparer.OrdinalIgnoreCase);

    static readonly string[] Fields =
        ["plate", "makeModel", "vin", "display", "km", "jobNo", "jobNos", "plates", "vins", "driver", "driverName", "driverMobile"];

    /// <summary>Every vehicle field, blank, so a template bound to one never meets a missing key.</summary>
    public static Dictionary<string, object?> Empty() =>
        Fields.ToDictionary(f => f, f => (object?)"", StringComparer.Ordinal);

    /// <summary>The designer preview's car.</summary>
    public static Dictionary<string, object?> Sample()
    {
        var v = Empty();
        v["plate"] = "DXB A 12345";
        v["makeModel"] = "Toyota Land Cruiser 2021 White";
        v["vin"] = "JTMHV05J604123456";
        v["display"] = "DXB A 12345 · Toyota Land Cruiser 2021";
        v["km"] = "48,250";
        v["jobNo"] = "JC-00023";
        v["jobNos"] = "JC-00023, JC-00027";
        v["plates"] = "DXB A 12345, DXB B 67890";
        v["vins"] = "JTMHV05J604123456, WDB9066331S123456";
        v["driver"] = "Ahmed Ali · 050 123 4567";
        v["driverName"] = "Ahmed Ali";
        v["driverMobile"] = "050 123 4567";
        return v;
    }

    /// <summary>The document's car as printed (its own vehicle, else its job card's): plate, make/model, VIN, display, km,
    /// driver and job number; null when the document names no car (another company's or a deleted document reads as none).</summary>
    public static async Task<DocVehicleDto?> DtoAsync(NpgsqlConnection conn, Guid companyId, Guid docId, CancellationToken ct)
    {
        var v = await conn.QuerySingleOrDefaultAsync<(Guid Id, string? Plate, string? Make, string? Model, int? Year, string? Colour, string? Vin, string? JobNo, bool OnCard, decimal? Km, string? DriverName, string? DriverMobile)?>(
            new CommandDefinition("""
                SELECT v.id, v.plate_display, v.make, v.model, v.model_year, v.colour, v.secondary_ref, j.doc_no, d.doc_type = 'JC',
                       (SELECT o.km FROM doc x, LATERAL (SELECT COALESCE(
                                  CASE WHEN jsonb_typeof(x.extra->'odometerKm') = 'number' THEN (x.extra->>'odometerKm')::numeric END,
                                  (SELECT r.reading_value FROM garage_vehicle_reading r
                                   WHERE r.doc_id = x.id AND r.reading_type = 'ODO_KM' AND NOT r.is_void AND NOT r.is_deleted
                                   ORDER BY r.read_at LIMIT 1)) AS km) o
                        WHERE x.id IN (d.id, j.id) AND o.km IS NOT NULL ORDER BY x.id <> d.id LIMIT 1),
                       COALESCE(NULLIF(btrim(j.extra->>'driverName'), ''), NULLIF(btrim(d.extra->>'driverName'), '')),
                       COALESCE(NULLIF(btrim(j.extra->>'driverMobile'), ''), NULLIF(btrim(d.extra->>'driverMobile'), ''))
                FROM doc d
                LEFT JOIN doc j ON j.id = CASE WHEN d.doc_type = 'JC' THEN d.id ELSE d.garage_job_id END AND NOT j.is_deleted
                JOIN garage_vehicle v ON v.id = COALESCE(d.garage_vehicle_id, j.garage_vehicle_id) AND NOT v.is_deleted
                WHERE d.id = @DocId AND d.company_id = @CompanyId AND NOT d.is_deleted
                """, new { DocId = docId, CompanyId = companyId }, cancellationToken: ct));
        if (v is not { } car) return null;
        var makeModel = string.Join(" ", new[] { car.Make, car.Model, car.Year?.ToString(CultureInfo.InvariantCulture), car.Colour }
            .Where(s => !string.IsNullOrWhiteSpace(s)).Select(s => s!.Trim()));
        var display = string.Join(" · ", new[] { car.Plate, makeModel }.Where(s => !string.IsNullOrWhiteSpace(s)));
        var driver = string.Join(" · ", new[] { car.DriverName, car.DriverMobile }.Where(s => s is not null));
        return new DocVehicleDto(car.Plate ?? "", makeModel, car.Vin ?? "", display,
            car.Km?.ToString("#,0.##", CultureInfo.InvariantCulture) ?? "", car.OnCard ? "" : car.JobNo ?? "",
            car.Id, car.Make, car.Model, car.Year, car.Km, driver, car.DriverName, car.DriverMobile, JobNos: car.JobNo, Plates: car.Plate, Vins: car.Vin);
    }

    /// <summary>The vehicle block of a document's payload: <see cref="Empty"/> filled from <see cref="DtoAsync"/>.</summary>
    public static async Task<Dictionary<string, object?>> BlockAsync(NpgsqlConnection conn, Guid companyId, Guid docId, CancellationToken ct)
    {
        var block = Empty();
        if (await DtoAsync(conn, companyId, docId, ct) is not { } car) return block;
        block["plate"] = car.Plate ?? "";
        block["makeModel"] = car.MakeModel ?? "";
        block["vin"] = car.Vin ?? "";
        block["display"] = car.Display ?? "";
        block["jobNo"] = car.JobNo ?? "";
        block["jobNos"] = car.JobNos ?? "";
        block["plates"] = car.Plate ?? "";
        block["vins"] = car.Vin ?? "";
        block["km"] = car.Km ?? "";
        block["driver"] = car.Driver ?? "";
        block["driverName"] = car.DriverName ?? "";
        block["driverMobile"] = car.DriverMobile ?? "";
        return block;
    }
}
