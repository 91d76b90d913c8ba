/*
 * Reports whether a draft received a shop-supplies charge, the reason, and the amount.
 */
using System;

namespace Talroria.Contracts;

public record ShopSuppliesAddedDto(
    Guid DraftId,
    bool Added,
    string Reason,
    decimal? Charge
);
