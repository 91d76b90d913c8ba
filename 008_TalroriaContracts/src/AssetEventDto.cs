namespace Talroria.Contracts;

/// <summary>One event leg of an asset.</summary>
public record AssetEventDto(
    string Event, string Period, string Date, string DocNo, Guid? DocId,
    decimal CostDelta, decimal AccumDelta, decimal Proceeds, decimal GainLoss, bool IsReversal);
