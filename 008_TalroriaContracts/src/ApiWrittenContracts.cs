namespace Talroria.Contracts;

// Request and reply shapes the Edge Api handlers use and no file declared; each is written from its
// only caller with the members that caller reads (the Update* twins in this folder give the order).

/// <summary>POST /warehouses (WarehousesApi.CreateWarehouseAsync); UpdateWarehouseRequest plus Code.</summary>
public record CreateWarehouseRequest(
    string Code, string Name, string Type = "MAIN",
    string? NameAr = null, string? BranchCode = null,
    bool AllowNegative = false, bool RackEnabled = false, bool DefaultForBranch = false);

/// <summary>POST /tax-codes (TaxCodesApi).</summary>
public record CreateTaxCodeRequest(
    string Code, string Name, string Kind, decimal Rate,
    short? VatBoxSale = null, short? VatBoxPurchase = null,
    string? OutputAccountCode = null, string? InputAccountCode = null, string? NameAr = null);

/// <summary>PUT /tax-codes/{id} (TaxCodesApi).</summary>
public record UpdateTaxCodeRequest(
    string Name, string Kind, decimal Rate,
    short? VatBoxSale = null, short? VatBoxPurchase = null,
    string? OutputAccountCode = null, string? InputAccountCode = null, string? NameAr = null,
    bool IsActive = true, long? ExpectedRowVersion = null);

/// <summary>POST /settings/territories (SettingsMastersApi).</summary>
public record CreateTerritoryRequest(string? Code, string Name);

/// <summary>PUT /settings/territories/{id} (SettingsMastersApi).</summary>
public record UpdateTerritoryRequest(string Name, bool IsActive = true);

/// <summary>PUT of a payment term (SettingsMastersApi); CreatePaymentTermRequest without Code.</summary>
public record UpdatePaymentTermRequest(string Name, int Days = 0, bool IsDefault = false, bool IsActive = true);

/// <summary>A workflow move on a document (WorkflowApi).</summary>
public record WorkflowMoveRequest(Guid TransitionId, string? Note = null, bool NothingToBill = false);

/// <summary>A document's workflow position with the moves out of it and its history (WorkflowApi).</summary>
public record WorkflowPositionDto(
    bool HasWorkflow, string? DefinitionName, string? StateCode, string? StateName, string Tone, bool IsTerminal,
    List<WorkflowMoveDto> Moves, List<WorkflowHistoryDto> History);

/// <summary>Opening serials / IMEIs for an item in a warehouse (SerialIssueApi).</summary>
public record SerialOpeningRequest(string ItemCode, string WarehouseCode, List<string>? SerialNos);

/// <summary>Registers a sync device (SyncApi.RegisterDeviceAsync).</summary>
public record SyncRegisterDeviceRequest(string? DeviceKey, string? DisplayName = null, string? Platform = null);

/// <summary>One in-app notification row (NotificationsApi list; Dapper fills it by column alias).</summary>
public sealed class NotificationDto
{
    public Guid Id { get; init; }
    public string Kind { get; init; } = "";
    public string Title { get; init; } = "";
    public string? Body { get; init; }
    public string? Route { get; init; }
    public Guid? DocId { get; init; }
    public bool IsRead { get; init; }
    public DateTime CreatedAt { get; init; }
}

/// <summary>The notification inbox: total unread and the listed rows (NotificationsApi).</summary>
public record NotificationListDto(int Unread, List<NotificationDto> Items);

/// <summary>One payslip line (PayrollApi.SlipLines): EARNING or a deduction kind.</summary>
public record PayslipLineDto(string Code, string Name, string Kind, decimal Amount, string? Note);

/// <summary>A numbering series' highest issued number and that number formatted (NumberingGuard.UsageAsync).</summary>
public record NumberingUsageDto(Guid SeriesId, string DocType, long? HighestIssued, string? LastIssuedNo);

/// <summary>The signed-in user's preferred paper size; null = the template's own default (TemplatesApi).</summary>
public record MyPaperDto(string? Paper);

/// <summary>Opening serial load result (SerialIssueApi): new units, restored units, and the serials already held.</summary>
public record SerialOpeningResult(int Added, int Restored, int Skipped, List<string> SkippedSerials);

/// <summary>One document a serial / IMEI touched (SerialIssueApi trace; Dapper fills it by column alias).</summary>
public sealed class SerialTraceEventDto
{
    public string DocType { get; init; } = "";
    public string? DocNo { get; init; }
    public string? Date { get; init; }
    public string? Status { get; init; }
    public string? PartyCode { get; init; }
    public string? PartyName { get; init; }
    public string? WarehouseCode { get; init; }
}

/// <summary>A serial's unit (null when unknown) and its document history (SerialIssueApi).</summary>
public record SerialTraceDto(SerialUnitDto? Unit, List<SerialTraceEventDto> Events);

/// <summary>A registered sync device as saved (SyncApi.RegisterDeviceAsync; Dapper fills it by column alias).</summary>
public sealed class SyncDeviceDto
{
    public string DeviceKey { get; init; } = "";
    public string? DisplayName { get; init; }
    public string? Platform { get; init; }
    public long? LastPullVersion { get; init; }
    public DateTime? LastSeenAt { get; init; }
}
