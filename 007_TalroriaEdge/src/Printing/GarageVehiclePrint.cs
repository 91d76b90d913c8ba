/*
 * The "vehicle" block of a garage document's print payload: which document types carry it, the empty
 * block (every field present, blank) and the designer's sample values. The field names are the
 * vehicle.* entries of TemplateDictionary.
 */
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
}
