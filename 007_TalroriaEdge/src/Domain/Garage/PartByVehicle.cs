/*
 * Value-compared record pairing a vehicle make and model with one item's quantity, job count, rank
 * and flag.
 */
using System;

namespace Talroria.Edge.Domain.Garage;

public sealed record PartByVehicle(
    string Make,
    string Model,
    Guid ItemId,
    string ItemCode,
    string ItemName,
    decimal QtyUsed,
    int Jobs,
    int Rank,
    bool Tagged);
