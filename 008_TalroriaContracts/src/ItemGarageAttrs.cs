using System.Collections.Generic;

namespace Talroria.Contracts;

/// <summary>
/// 品目 × Garage 拡張属性。Garage が Talroria.items 直接参照を上限禁止しているため
/// GET-only 公開API / Webhook で渡される最小ビュー。
/// </summary>
public sealed record ItemGarageAttrs(
    decimal? StandardHours = null,
    List<string>? VehicleTags = null,
    int? NextServiceKm = null,
    int? NextServiceMonths = null,
    bool? Consumable = null,
    int? WarrantyDays = null,
    int? WarrantyKm = null);
