namespace Talroria.Contracts;

/// <summary>
/// Детали серийного номера (unit_serials).<br/>
/// <br/>
/// Represents detailed serial records and history data (unit_serials).
/// </summary>
public sealed class SerialUnitDto
{
    /// <summary>
    /// Первичный ключ (unit_id) в БД.<br/>
    /// <br/>
    /// Primary key (unit_id) of the serial unit row.
    /// </summary>
    public Guid Id { get; init; }

    /// <summary>
    /// Parent product UUID.<br/>
    /// <br/>
    /// Parent product ID (FK to ctl_items).
    /// </summary>
    public Guid ItemId { get; init; }

    /// <summary>
    /// Inventory serial string for identity.<br/>
    /// <br/>
    /// Inventory serial string for lookup.
    /// </summary>
    public string SerialNo { get; init; } = "";

    /// <summary>
    /// Company destination warehouse code where item resides.<br/>
    /// <br/>
    /// Current warehouse code string.
    /// </summary>
    public string? WarehouseCode { get; init; }

    /// <summary>
    /// Display name matching the warehouse.<br/>
    /// <br/>
    /// Current company warehouse name.
    /// </summary>
    public string? WarehouseName { get; init; }

    /// <summary>
    /// Rack coordinates/bin location inside warehouse.<br/>
    /// <br/>
    /// Current warehouse bin rack code.
    /// </summary>
    public string? RackCode { get; init; }

    /// <summary>
    /// Starting timestamp of warranty timeline.<br/>
    /// <br/>
    /// First date in ISO format matching warranty start dates.
    /// </summary>
    public string? WarrantyStart { get; init; }

    /// <summary>
    /// Lapsing timestamp of warranty timeline.<br/>
    /// <br/>
    /// Last valid warranty date in ISO format.
    /// </summary>
    public string? WarrantyEnd { get; init; }

    /// <summary>
    /// Boolean flag indicating if warranty has passed its end period.<br/>
    /// <br/>
    /// True if today's date is past the immediate warranty limit.
    /// </summary>
    public bool WarrantyExpired { get; init; }

    /// <summary>
    /// Computed active number of calendar days remaining on warranty.<br/>
    /// <br/>
    /// Active calendar days left before warranty expiry.
    /// </summary>
    public int? WarrantyDaysLeft { get; init; }

    /// <summary>
    /// Optional document number that assigned/moved the current unit.<br/>
    /// <br/>
    /// Current reference document number (e.g. sales inv voucher serial).
    /// </summary>
    public string? CurrentDocNo { get; init; }

    /// <summary>
    /// Voucher/Document classification string name.<br/>
    /// <br/>
    /// Category type for current assigned reference document.
    /// </summary>
    public string? CurrentDocType { get; init; }

    /// <summary>
    /// Transaction date string in ISO format.<br/>
    /// <br/>
    /// First date of the current document operation.
    /// </summary>
    public string? CurrentDocDate { get; init; }

    /// <summary>
    /// Tracks and stores specific serial hardware state.<br/>
    /// <br/>
    /// Current status classification of the physical unit.
    /// </summary>
    public string Status { get; init; } = "";

    /// <summary>
    /// System timestamp of last serial physical movement or updates.<br/>
    /// <br/>
    /// Audit datetime recording of the last update transaction.
    /// </summary>
    public DateTime UpdatedAt { get; init; }

    /// <summary>
    /// SKU reference matching parent item code.<br/>
    /// <br/>
    /// Inventory parent catalog code.
    /// </summary>
    public string ItemCode { get; init; } = "";

    /// <summary>
    /// Readable multi-language title matching parent item.<br/>
    /// <br/>
    /// Nested display label matching parent product master details.
    /// </summary>
    public string ItemName { get; init; } = "";
}

/// <summary>
/// Summary metrics for serial limits and states in product page.<br/>
/// <br/>
/// Aggregation metrics group representing active product limits and transitions.
/// </summary>
public record SerialSummaryDto(
    int Total,
    int InStock,
    int Sold,
    int InService,
    int Replaced,
    int ReturnedSupplier,
    int Scrapped,
    int ExpiredWarranty);
