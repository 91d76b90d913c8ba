/*
 * Settings record holding the shop-supplies mode, a nullable amount and percentage, and optional
 * workshop account fields.
 */
namespace Talroria.Contracts;

public record ConsumablesSettingsDto(
    string ShopSuppliesMode,
    decimal? ShopSuppliesAmount,
    decimal? ShopSuppliesPct,
    string? WorkshopAccountCode = null,
    string? WorkshopAccountName = null);
