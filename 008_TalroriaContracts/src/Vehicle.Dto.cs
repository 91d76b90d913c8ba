namespace Talroria.Contracts;

/// <summary>
/// Positional record, so parameter order fixes both the constructor and Deconstruct order, and
/// inserting or reordering fields breaks every positional caller. BodyType, NextDueDate and
/// NextDueReading default to null and must stay last, because C# requires optional parameters after
/// required ones. Dates travel as strings, not DateOnly, so nothing here checks their format.
/// Equality compares every member, so two copies differing only in RowVersion or UpdatedAt are
/// unequal.
/// </summary>
public record VehicleDto(
    Guid Id,
    /// <summary>
    /// Mobile asset class discriminator. Null for motor-group vehicles; a
    /// non-motor value (`"house"`, `"equipment"`, `"workforce"`) names the
    /// asset's class.
    /// </summary>
    string? AssetClass,
    /// <summary>The internal vehicle code — a short label, not a registered
    /// vehicle number.</summary>
    string Code,
    /// <summary>The registered licence plate — so-called *nomor plat*.
    /// <c>PlateRegion</c> is the plate's leading area segment.</summary>
    string PlateRegion,
    string PlateShort,
    string PlateCode,
    string PlateNumber,
    string PlateDisplay,
    string Vin,
    string Make,
    string Model,
    int? Year,
    string Colour,
    string EngineNo,
    /// <summary>The *varian* — the model sub-series (Xpander *Cross* / *Sport* /
    /// *GT*, ERTIGA *GX*).</summary>
    string Variant,
    /// <summary>The owner's registered particulars — present when the vehicle
    /// has an owner in the Talroria register.</summary>
    VehicleOwnerDto? Owner,
    /// <summary>Operational status. True = active (on the road); false = the
    /// vehicle was taken out of operation and stays in the register.</summary>
    bool IsActive,
    /// <summary>Why the vehicle was marked inactive.</summary>
    string? InactiveReason,
    /// <summary>UTC date (YYYY-MM-DD) the vehicle went out of operation.
    /// Null while the vehicle is active.</summary>
    string? InactiveAt,
    VehicleReadingDto? LastReading,
    long RowVersion,
    string UpdatedAt,
    /// <summary>The motor group's bodytype — "" = unresolved.</summary>
    string? BodyType = null,
    /// <summary>Tax-renewal date (YYYY-MM-DD) from the motor group;
    /// null = no recorded due date.</summary>
    string? NextDueDate = null,
    /// <summary>Tax-renewal odometer km.</summary>
    decimal? NextDueReading = null);
