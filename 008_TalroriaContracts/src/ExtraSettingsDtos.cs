// Configuraciones del "agregado de venta" (ajustes extra), guardadas como
// UN JSON bajo la clave "pos.sale-extras". Una sola fila administra todo;
// Normalized() deja los valores dentro de rango antes de usarlos.
using System;
using System.Collections.Generic;
using System.Linq;

namespace Talroria.Contracts;

/// Etiquetas de balanza leídas por el escáner: si el código trae el prefijo,
/// se interpreta como producto + valor (kilos o precio).
public record PosScaleSettingsDto(
    /// Lectura de etiquetas de balanza activa.
    bool Enabled = false,
    /// Prefijo       → todo lo que el escáner lee con este prefijo se toma como etiqueta de balanza
    string Prefix = "20",
    /// Dígitos       → del código del producto
    int ItemDigits = 5,
    /// Dígitos       → del valor (kilos o pesos)
    int ValueDigits = 5,
    /// Kind          → qué trae el valor: "WEIGHT" (kilos) o "PRICE" (precio a cobrar)
    string Kind = "WEIGHT",
    /// Decimales     → del valor
    int ValueDecimals = 3,
    /// Verificador   → la etiqueta trae dígito verificador
    bool HasCheckDigit = true
);

/// Las configuraciones del agregado de venta. El default (sección ausente)
/// deja los módulos apagados.
public record PosSaleExtrasSettingsDto(
    /// Módulo vendedor/mesero.
    bool SalesmanEnabled = false,
    /// Exigir vendedor antes de cobrar.
    bool SalesmanRequired = false,
    /// Vendedores con su % de comisión.
    List<PosSalesmanCommissionDto>? Salesmen = null,
    /// Imprimir la comisión del vendedor.
    bool PrintCommission = true,
    /// Módulo propina.
    bool TipsEnabled = false,
    /// Cuenta donde se contabiliza la propina.
    string? TipsAccountCode = null,
    /// Los % que ofrece la caja; hasta MaxTipPercents botones.
    List<decimal>? TipPercents = null,
    /// Exigir serial; al normalizar se deriva de SerialMode.
    bool RequireSerial = true,
    PosScaleSettingsDto? Scale = null,
    /// "REQUIRED", "OPTIONAL" u "OFF".
    string? SerialMode = null,
    /// "REQUIRED", "OPTIONAL" u "OFF".
    string? CashierMode = null,
    bool CashierPin = false,
    bool BlockTillCustomerCredit = true,
    bool TillCustomerCreditPin = false
)
{
    public const string SettingKey = "pos.sale-extras";
    public const int MaxSalesmen = 200;
    public const int MaxTipPercents = 5;

    public static readonly IReadOnlyList<string> Modes = new[] { "REQUIRED", "OPTIONAL", "OFF" };

    /// <summary>
    /// Built once through Normalized(), so the defaults already carry the derived modes and tip
    /// list.
    /// </summary>
    public static PosSaleExtrasSettingsDto Defaults { get; } =
        new PosSaleExtrasSettingsDto().Normalized();

    /// <summary>
    /// Matches trimmed input case-insensitively and returns the canonical upper-case value, or null
    /// for anything unknown.
    /// </summary>
    private static string? CanonicalMode(string? v) =>
        Modes.FirstOrDefault(m => string.Equals(m, (v ?? "").Trim(), StringComparison.OrdinalIgnoreCase));

    public PosSaleExtrasSettingsDto Normalized()
    {
        // Blank codes are dropped, percentages clamped to 0–100 and rounded to 2 places (12.345 →
        // 12.35), and duplicate codes differing only in case keep the first entry.
        var salesmen = (Salesmen ?? new List<PosSalesmanCommissionDto>())
            .Where(s => !string.IsNullOrWhiteSpace(s.EmployeeCode))
            .Select(s => new PosSalesmanCommissionDto(
                s.EmployeeCode.Trim(),
                Math.Round(Math.Clamp(s.Pct, 0m, 100m), 2, MidpointRounding.AwayFromZero)))
            .GroupBy(s => s.EmployeeCode, StringComparer.OrdinalIgnoreCase)
            .Select(g => g.First())
            .Take(MaxSalesmen)
            .ToList();

        // An empty or null list uses 5/10/15; a supplied list whose values are all outside (0,
        // 100] also ends as 5/10/15 after filtering.
        var source = TipPercents is { Count: > 0 }
            ? TipPercents
            : new List<decimal> { 5m, 10m, 15m };
        // Duplicates are removed after rounding, so 10.001 and 10 collapse to one button; sorting
        // happens before Take, so the five lowest survive.
        var tips = source
            .Where(p => p > 0m && p <= 100m)
            .Select(p => Math.Round(p, 2, MidpointRounding.AwayFromZero))
            .Distinct()
            .OrderBy(p => p)
            .Take(MaxTipPercents)
            .ToList();

        var scale = Scale ?? new PosScaleSettingsDto();
        // An explicit SerialMode wins; only when it is missing or not one of Modes does the legacy
        // RequireSerial flag decide, so a default record (RequireSerial = true) normalizes to
        // "REQUIRED".
        var serialMode = CanonicalMode(SerialMode) ?? (RequireSerial ? "REQUIRED" : "OPTIONAL");
        // Keeps at most the first three ASCII digits of the prefix; a null prefix becomes "2", and
        // an all-non-digit prefix such as "AB" ends empty and falls back to "20" below.
        var prefix = new string((scale.Prefix ?? "2").Where(char.IsAsciiDigit).Take(3).ToArray());

        return this with
        {
            SerialMode = serialMode,
            RequireSerial = serialMode == "REQUIRED",
            CashierMode = CanonicalMode(CashierMode) ?? "OFF",
            Salesmen = salesmen,
            TipsAccountCode = string.IsNullOrWhiteSpace(TipsAccountCode) ? null : TipsAccountCode.Trim(),
            TipPercents = tips.Count > 0 ? tips : new List<decimal> { 5m, 10m, 15m },
            Scale = scale with
            {
                Prefix = prefix.Length > 0 ? prefix : "20",
                Kind = string.Equals(scale.Kind, "PRICE", StringComparison.OrdinalIgnoreCase) ? "PRICE" : "WEIGHT",
            },
        };
    }
}
