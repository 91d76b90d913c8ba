namespace Talroria.Contracts;

// Written from their uses in RetailContracts.cs: only the members named there.

/// <summary>How a bill leaves the counter. CreateSessionRequest defaults to PickupNow, PutSessionOnHoldRequest to LocalPickup.</summary>
public enum FulfilmentMethod
{
    PickupNow,
    LocalPickup,
}

/// <summary>The tender of a sale session (CreateSessionResponse); no member is named by any caller.</summary>
public enum TenderType
{
}
