namespace Talroria.Contracts;

/// <summary>
/// Otevřená záloha bez vazby na fakturu nalezená openAdvanceLookup stored proc
/// (pp_open_advance_v + pp_alloc_sum_per_allocator_v).
/// </summary>
public record OpenAdvanceDto(
    Guid DocId,
    string DocNo,
    string DocType,
    string Date,
    string Currency,
    decimal Gross,
    decimal RemainingDoc,
    decimal GrossRemaining,
    decimal RemainingBase,
    decimal FxRate = 1m);
