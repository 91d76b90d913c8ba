namespace Talroria.Edge;

/// <summary>
/// Everything that changes per product, in one place.
/// </summary>
public static class ProductBrand
{
    /// <summary>The name users see.</summary>
    public const string Name = "Talroria Facility";

    /// <summary>Short product code.</summary>
    public const string Code = "TALRORIA-FACILITY";

    /// <summary>Where per-machine state lives.</summary>
    public const string DataFolder = "TalroriaFacility";

    /// <summary>The ERP's data folder.</summary>
    public const string ErpDataFolder = "Talroria";

    /// <summary>The Garage's data folder.</summary>
    public const string GarageDataFolder = "TalroriaGarage";

    /// <summary>The Sharp's data folder.</summary>
    public const string SharpDataFolder = "TalroriaSharp";

    /// <summary>Windows service name.</summary>
    public const string ServiceName = "TalroriaFacilityEdge";

    /// <summary>
    /// Shown in the Windows service list, while ServiceName is the key used to address the service.
    /// Only ServiceName has to stay fixed once installed, since changing it leaves the old
    /// registration behind under the previous name.
    /// </summary>
    public const string ServiceDisplayName = "Talroria Facility Edge";

    /// <summary>The bundled PostgreSQL's own service.</summary>
    public const string PostgresServiceName = "TalroriaFacilityPostgres";

    /// <summary>Default loopback port.</summary>
    public const int DefaultPort = 8743;

    /// <summary>The development port the Vite server runs on.</summary>
    public const int DevVitePort = 5176;

    /// <summary>Name of this product's Data Protection store.</summary>
    public const string DataProtectionName = "Talroria.Facility.Edge";

    /// <summary>Default database name on the bundled PostgreSQL.</summary>
    public const string DefaultDatabase = "talroria_facility";

    /// <summary>Prefix for catalogue ids.</summary>
    public const string CatalogueIdPrefix = "facility-";

    /// <summary>Environment variable that can override the edge URL.</summary>
    public const string EdgeUrlEnvVar = "TALRORIA_FACILITY_EDGE_URL";
}
