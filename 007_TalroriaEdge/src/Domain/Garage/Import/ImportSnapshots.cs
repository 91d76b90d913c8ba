namespace Talroria.Edge.Domain.Garage.Import;

// The pre-apply snapshots the planner matches staged rows against. GarageImportStore loads
// the first three with Dapper, so the parameter order follows its SELECT lists.

/// <summary>A live party of the company.</summary>
public sealed record PartySnap(Guid Id, string Code, string Name, string Kind, string? Trn, string? Phone, string? Mobile, bool IsActive);

/// <summary>A live item of the company.</summary>
public sealed record ItemSnap(Guid Id, string Code, string Name, string ItemType);

/// <summary>A live vehicle of the company.</summary>
public sealed record VehicleSnap(Guid Id, string? Region, string? PlateCode, string? Number, string? Vin, bool IsActive,
    string? PlateDisplay, Guid? PartyId);

/// <summary>An operator import-map entry; Live says its target row still exists.</summary>
public sealed record MapSnap(string Entity, string SourceKey, Guid TargetId, string ContentHash, bool Live, string Outcome);
