namespace Talroria.Edge.Domain;

/// <summary>Why a planned depreciation row charges or sits out.</summary>
public enum DepOutcome { NotStarted, AlreadyCharged, OutOfOrder, Gap, FullyDepreciated, Charge, Final, Completed }

/// <summary>One asset's row read by <see cref="AssetPlanner.StateSql"/>: the register and its ledger roll-up.</summary>
public sealed class AssetState
{
    public Guid Id { get; set; }
    public string Code { get; set; } = "";
    public string Name { get; set; } = "";
    public string Status { get; set; } = "";
    public string? SourceKind { get; set; }
    public decimal RegisteredCost { get; set; }
    public decimal OpeningAccum { get; set; }
    public decimal Residual { get; set; }
    public int LifeMonths { get; set; }
    public string Method { get; set; } = Depreciation.StraightLine;
    public decimal? RbRate { get; set; }
    public DateTime DepStart { get; set; }
    public Guid AssetAccountId { get; set; }
    public Guid AccumAccountId { get; set; }
    public Guid ExpenseAccountId { get; set; }
    public Guid? CostCenterId { get; set; }
    public string? CostCenterCode { get; set; }
    public Guid? BranchId { get; set; }
    public decimal LedgerCost { get; set; }
    public decimal LedgerAccum { get; set; }
    public decimal PeriodCharge { get; set; }
    public decimal LaterCharge { get; set; }

    /// <summary>The schedule terms of this asset on the given cost.</summary>
    public Depreciation.Terms Terms(decimal cost) =>
        new(cost, OpeningAccum, Residual, LifeMonths, Method, RbRate ?? 0m, DateOnly.FromDateTime(DepStart));
}

/// <summary>One asset's line of a depreciation run plan.</summary>
public sealed record DepPlanRow(AssetState Asset, int MonthIndex, decimal Charge, DepOutcome Outcome, string? Message);

/// <summary>A tax code as the disposal plan reads it.</summary>
public sealed class TaxCodeRow
{
    public Guid Id { get; set; }
    public string Code { get; set; } = "";
    public decimal Rate { get; set; }
    public string Kind { get; set; } = "";
    public Guid? OutputAccount { get; set; }
}

/// <summary>The figures of one asset disposal.</summary>
public sealed record DisposalPlan(AssetState Asset, decimal Cost, decimal Accum, decimal Wdv,
    decimal Proceeds, decimal Vat, decimal Gain, TaxCodeRow? Tax);
