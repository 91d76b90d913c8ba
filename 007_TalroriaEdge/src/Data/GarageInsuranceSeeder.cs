using System.Threading;
using System.Threading.Tasks;

using Dapper;

using Npgsql;

namespace Talroria.Edge.Data;

/// <summary>
/// Idempotent upkeep of the garage's <b>Insurance excess item</b>.
///
/// Resolution is best-effort: <c>app_setting.garage.insurance.excessItemId</c> names the item; when that item can't be found, the garage catalogue is seeded and the lookup retried, and failing that the pointer is healed onto the live standard <c>GAR-EXCESS</c> item.
/// </summary>
public static class GarageInsuranceSeeder
{
	/// <summary>Resolution failure: the resolved item row cannot be found (restore <c>GAR-EXCESS</c> in Inventory ▸ Items, or pick another item).</summary>
	public const string MissingCode = "EXCESS_ITEM_MISSING";

	/// <summary>Consumer-readable text for <see cref="MissingCode"/>.</summary>
	public const string MissingMessage = "Restore the GAR-EXCESS item in Inventory ▸ Items, or pick an excess item in Settings ▸ Garage ▸ Insurance.";

	/// <summary>Resolution failure: the resolved item has no VAT code.</summary>
	public const string InvalidCode = "EXCESS_ITEM_INVALID";

	/// <summary>Consumer-readable text for <see cref="InvalidCode"/>.</summary>
	public const string NoTaxCodeMessage = "The Insurance excess item has no VAT code. Give it one in Inventory ▸ Items.";

	// Matches the item the 'garage.insurance' setting points at.
	private const string ByPointerPredicate = "i.id::text = (SELECT s.value->>'excessItemId' FROM app_setting s WHERE s.company_id = @CompanyId AND s.key = @Key AND NOT s.is_deleted)";

	/// <summary>
	/// Idempotent on (app_setting 'garage.insurance'(excessItemId), item GAR-EXCESS). The caller owns the surrounding transaction.
	/// </summary>
	public static async Task<InsuranceExcessItemResult> EnsureAsync(NpgsqlConnection conn, NpgsqlTransaction tx, Guid companyId, Guid? userId, CancellationToken ct)
	{
		// Only an active, undeleted SERVICE item of this company counts as live.
		ItemRow? item = await LiveItemAsync(conn, tx, companyId, true, ct);

		// Heal a stale or removed pointer by seeding the catalogue, then re-reading.
		if (item == null)
		{
			// Seeding may bring back a removed GAR-EXCESS item or the setting. The retry still
			// goes through the pointer, so a pointer aimed elsewhere stays unresolved.
			await GarageSeeder.EnsureAsync(conn, tx, companyId, userId, ct);
			item = await LiveItemAsync(conn, tx, companyId, true, ct);
		}

		if (item == null)
		{
			// Last resort: find the standard item by its code, ignoring the pointer.
			ItemRow? standard = await LiveItemAsync(conn, tx, companyId, false, ct);
			if (standard == null) return new(null, MissingCode, MissingMessage);
			// UPSERT the pointer straight at the live standard item; an existing setting keeps its other values and is revived.
			await conn.ExecuteAsync(new CommandDefinition("INSERT INTO app_setting (company_id, key, value, updated_by)\r\nVALUES (@CompanyId, @Key,\r\n        jsonb_build_object('excessItemId', @ItemId::text, 'defaultExcessVatMode', 'INCLUSIVE',\r\n                           'insurerShareExemptFromRelease', true), @UserId)\r\nON CONFLICT (company_id, key) DO UPDATE\r\nSET value = jsonb_set(COALESCE(app_setting.value, '{}'::jsonb), '{excessItemId}', to_jsonb(@ItemId::text)),\r\n    is_deleted = false, updated_by = EXCLUDED.updated_by", new { CompanyId = companyId, Key = "garage.insurance", ItemId = standard.ItemId, UserId = userId }, tx, cancellationToken: ct));
			// The healed item still has to pass the VAT check below.
			item = standard;
		}

		// TaxCodeId comes from item.vat_code_id, while TaxCode comes from the joined tax_code row,
		// so an item with no VAT code, or one pointing at a soft-deleted tax code, fails here.
		if (item.TaxCodeId is not Guid taxCodeId || item.TaxCode == null) return new(null, InvalidCode, NoTaxCodeMessage);
		// Past this point the tax code row was found by the LEFT JOIN.
		return new(new(item.ItemId, item.ItemCode, taxCodeId, item.TaxCode ?? "", item.TaxRate ?? 0m), null, null);
	}

	// The live SERVICE item to treat as the excess, via the configured pointer or by the standard code, with its VAT code.
	private static Task<ItemRow?> LiveItemAsync(NpgsqlConnection conn, NpgsqlTransaction tx, Guid companyId, bool byId, CancellationToken ct)
	{
		string predicate = byId ? ByPointerPredicate : "i.code = @Code";
		// The id is compared as text, so a malformed or missing pointer just matches no row
		// instead of raising a cast error. LIMIT 1 keeps QuerySingleOrDefault from throwing if
		// several active items share the code.
		return conn.QuerySingleOrDefaultAsync<ItemRow>(new CommandDefinition("SELECT i.id AS ItemId, i.code AS ItemCode, i.vat_code_id AS TaxCodeId, t.code AS TaxCode, t.rate AS TaxRate\r\nFROM item i\r\nLEFT JOIN tax_code t ON t.id = i.vat_code_id AND NOT t.is_deleted\r\nWHERE i.company_id = @CompanyId AND i.item_type = 'SERVICE' AND i.is_active AND NOT i.is_deleted\r\n  AND " + predicate + "\r\nLIMIT 1", new
		{
			CompanyId = companyId, Key = "garage.insurance", Code = "GAR-EXCESS",
		}, tx, cancellationToken: ct));
	}

	private sealed class ItemRow
	{
		public Guid ItemId { get; set; }

		public string ItemCode { get; set; } = "";

		/// <summary>
		/// Null when the item has no VAT code; this is what makes the item invalid.
		/// </summary>
		public Guid? TaxCodeId { get; set; }

		public string? TaxCode { get; set; }

		public decimal? TaxRate { get; set; }
	}
}
