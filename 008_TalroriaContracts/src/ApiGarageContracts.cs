namespace Talroria.Contracts;

// Garage wire types the Edge's Api/Garage handlers use and no other file declares (written from their callers).

/// <summary>The estimate-first approve answer: the job, its estimate and job numbers, the lines approved and
/// declined, and whether the job board moved (with its warning when it could not).</summary>
public sealed record ApproveEstimateResult(
    Guid JobId, string EstNo, string JobNo, int Approved, int Declined, bool BoardMoved, string? BoardWarning);

/// <summary>The customer's no to an estimate: why, who said it and how, under the estimate's row version.</summary>
public sealed record DeclineEstimateRequest(
    long RowVersion, string? Reason, string? ApproverName = null, string? Channel = null, string? IdempotencyKey = null);

/// <summary>One estimate waiting for the customer (Total is null without price rights).</summary>
public sealed record OpenEstimateRowDto(
    Guid JobId, string EstNo, string Plate, string Customer, decimal? Total, string ReceivedAt, int AgeDays, Guid? BranchId);

/// <summary>The garage's module switches, name → on.</summary>
public sealed record GarageModulesDto(Dictionary<string, bool> Modules);

/// <summary>One group of consumables used (Cost is null without price and cost rights).</summary>
public sealed record ConsumableUsedRowDto(
    string Key, string Label, string ItemCode, string Uom, decimal? Qty, int Jobs, int Entries, decimal? Cost);

/// <summary>One (document, item) sold with no known cost.</summary>
public sealed record UnknownCostSaleRowDto(
    Guid DocId, string DocumentNo, string DocType, string Date, string Customer, string ItemCode, string ItemName, decimal Qty);

/// <summary>A customer's whole contact list, as the screen saves it.</summary>
public sealed record SaveGarageCustomerContactsRequest(IReadOnlyList<GarageCustomerContactDto>? Contacts);

/// <summary>One vehicle body type code.</summary>
public sealed record VehicleBodyTypeDto(string Code);

/// <summary>The start wizard of one checklist type on a job: the templates that fit the job's vehicle, the suggested one first
/// (SuggestedTemplateId null when none is suggested), and the checklists of that type the job already has.</summary>
public sealed record JobChecklistOptionsDto(
    string Type, Guid? SuggestedTemplateId, List<ChecklistTemplateListItemDto> Templates, List<Guid> ExistingChecklistIds);
