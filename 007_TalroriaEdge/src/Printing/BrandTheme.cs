/*
 * The company's print brand colours (app_setting "print.brand": primary and accent) laid over a built-in
 * layout: the house brand and accent colours the generated layouts are drawn in (TemplateFactory.Brand and
 * TemplateFactory.Accent) become the company's own. Saved (company-made) layouts keep their colours.
 */
using System.Text.Json;
using System.Text.Json.Nodes;
using Dapper;
using Npgsql;
using Talroria.Contracts;

namespace Talroria.Edge.Printing;

public static class BrandTheme
{
    /// <summary>The company's saved brand colours, or null when none is saved.</summary>
    public static async Task<PrintBrandSettingsDto?> LoadAsync(NpgsqlConnection conn, Guid companyId, CancellationToken ct)
    {
        var json = await conn.QueryFirstOrDefaultAsync<string?>(new CommandDefinition(
            "SELECT value::text FROM app_setting WHERE company_id = @CompanyId AND key = @Key AND NOT is_deleted LIMIT 1",
            new { CompanyId = companyId, Key = PrintBrandSettingsDto.SettingKey }, cancellationToken: ct));
        if (string.IsNullOrWhiteSpace(json)) return null;
        try { return JsonSerializer.Deserialize<PrintBrandSettingsDto>(json, new JsonSerializerOptions(JsonSerializerDefaults.Web))?.Normalized(); }
        catch (JsonException) { return null; }
    }

    /// <summary>
    /// <paramref name="layoutJson"/> with the house brand and accent colours replaced by the company's, when
    /// <paramref name="isStandard"/> (a built-in layout) and a brand colour is saved; otherwise the layout as given.
    /// </summary>
    public static async Task<string> ApplyAsync(NpgsqlConnection conn, Guid companyId, string layoutJson, bool isStandard,
        CancellationToken ct)
    {
        if (!isStandard || string.IsNullOrWhiteSpace(layoutJson)) return layoutJson;
        var brand = await LoadAsync(conn, companyId, ct);
        if (brand is null || (brand.Primary.Length == 0 && brand.Accent.Length == 0)) return layoutJson;
        JsonNode? root;
        try { root = JsonNode.Parse(layoutJson); }
        catch (JsonException) { return layoutJson; }
        if (root is null) return layoutJson;
        Recolour(root, brand);
        return root.ToJsonString();
    }

    static void Recolour(JsonNode node, PrintBrandSettingsDto brand)
    {
        switch (node)
        {
            case JsonObject obj:
                foreach (var key in obj.Select(kv => kv.Key).ToList())
                {
                    var child = obj[key];
                    if (child is JsonValue v && v.TryGetValue<string>(out var s) && Swap(s, brand) is { } swapped) obj[key] = swapped;
                    else if (child is not null) Recolour(child, brand);
                }
                break;
            case JsonArray arr:
                foreach (var child in arr) if (child is not null) Recolour(child, brand);
                break;
        }
    }

    static string? Swap(string value, PrintBrandSettingsDto brand) =>
        brand.Primary.Length > 0 && string.Equals(value, TemplateFactory.Brand, StringComparison.OrdinalIgnoreCase) ? brand.Primary
        : brand.Accent.Length > 0 && string.Equals(value, TemplateFactory.Accent, StringComparison.OrdinalIgnoreCase) ? brand.Accent
        : null;
}
