/*
 * One document node in a chain; related nodes nest through the optional Parents and Children
 * lists, which default to null, and record equality compares those lists by reference.
 */
namespace Talroria.Contracts;

public record DocChainNodeDto(
    Guid Id,
    string DocNo,
    string Type,
    string Date,
    string Status,
    int AmendSeq,
    decimal TotalQty,
    decimal ConsumedQty,
    decimal TotalAmount,
    string? Relation = null,
    decimal? RelationQty = null,
    decimal? RelationAmount = null,
    bool DraftReserved = false,
    List<DocChainNodeDto>? Parents = null,
    List<DocChainNodeDto>? Children = null
);
