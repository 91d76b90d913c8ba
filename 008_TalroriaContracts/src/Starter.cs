/*
 * Declares the records for loading a starter catalogue and saving its prices: each item's details,
 * a load summary of created items, a skipped count and failed entries, and per-item price inputs.
 */
using System;
using System.Collections.Generic;

namespace Talroria.Contracts;

public record StarterCatalogueItemDto(
    Guid Id,
    string Code,
    string Name,
    string NameAr,
    string ItemType,
    string Uom,
    string Group,
    decimal Price,
    decimal? Hours);

public record StarterCatalogueLoadResultDto(
    List<StarterCatalogueItemDto> Created,
    int Skipped,
    List<string> Failed);

public record StarterPriceInput(Guid ItemId, decimal Price);

public record SaveStarterPricesRequest(List<StarterPriceInput> Prices);

public record SaveStarterPricesResultDto(int Saved);
