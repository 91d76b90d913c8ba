namespace Talroria.Contracts;

/// <summary>
/// Vazba položky nového dokladu na zdrojový/cílový doklad pro zápis do pp_doc_alloc.
/// </summary>
public record VoucherAllocationRequest(Guid DocId, decimal Amount);
