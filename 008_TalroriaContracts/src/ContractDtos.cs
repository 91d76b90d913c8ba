/*
 * Immutable report read models, carried as positional records with value equality; dates such as
 * AsOf travel as strings rather than DateTime.
 */
using System;
using System.Collections.Generic;

namespace Talroria.Contracts;

// Report read models.

public record ControlAccountPartiesDto(
    string AccountCode, string AccountName, string AccountType,
    string AsOf, bool Applicable,
    List<ControlAccountPartyRowDto> Rows, decimal Total);

/// <summary>
/// Holds one item's quantity and value in one warehouse, with Mavg passed through as given.
/// </summary>
public record StockBalanceDto(
    string ItemCode, string ItemName, string WarehouseCode,
    decimal BalanceQty, decimal BalanceValue, decimal Mavg);

/// <summary>Aging buckets for one party.</summary>
public record AgingRowDto(
    Guid PartyId, string PartyCode, string PartyName,
    decimal NotDue, decimal B0To30, decimal B31To60, decimal B61To90, decimal Over90,
    decimal Total);

/// <summary>
/// BucketSize defaults to 30 and AsOf to null, so callers may omit both; the row fields keep their
/// fixed names whatever BucketSize holds.
/// </summary>
public record AgingDto(string Kind, List<AgingRowDto> Rows, decimal Total, int BucketSize = 30, string? AsOf = null);

/// <summary>Day-book view row.</summary>
public record DaybookRowDto(
    string DocNo, string Type, string Date, string? Party, decimal GrandTotal,
    string Status, string? Narration);
