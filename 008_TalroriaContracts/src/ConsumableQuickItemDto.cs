namespace Talroria.Contracts;

// Quick item picker entry: Cost is intentionally absent.
public record ConsumableQuickItemDto(string ItemCode, string Name, string? NameAr, string Uom, int Uses,
    decimal? OnHand, bool Low);
