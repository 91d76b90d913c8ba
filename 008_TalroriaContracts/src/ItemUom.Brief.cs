namespace Talroria.Contracts;

/// <summary>Unit of measure brief for a catalogue item.</summary>
public sealed record ItemUomBrief(
    string Code,
    decimal Factor,
    bool IsSalesDefault,
    bool IsPurchaseDefault);
