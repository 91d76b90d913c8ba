using System.Collections.Generic;

namespace Talroria.Contracts;

/// <summary>
/// The ItemGarageAttrs type defines the expected shape of a catalog item's
/// Attributes (a free-form bag) for the automotive garage / repair-shop preset.
///
/// Every property is optional; an unset property means the item does not carry
/// that attribute.
/// </summary>
public sealed record ItemGarageAttrs(
    decimal? StandardHours = null,
    List<string>? VehicleTags = null,
    int? NextServiceKm = null,
    int? NextServiceMonths = null);
