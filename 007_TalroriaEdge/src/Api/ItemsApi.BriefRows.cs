/*
 * Declares private data shapes nested in ItemsApi: settable brief rows for units and alternate
 * codes, an immutable snapshot of an item's stored values holding unit codes, and the resolved ids
 * used on save.
 */
namespace Talroria.Edge.Api;

internal static partial class ItemsApi
{
	private sealed partial class ItemUomBriefRow
	{
		public string Code { get; set; } = "";
		public bool IsSalesDefault { get; set; }
		public bool IsPurchaseDefault { get; set; }
	}

	private sealed class ItemAltCodeBriefRow
	{
		public Guid ItemId { get; set; }
		public string Code { get; set; } = "";
		public bool IsAlt { get; set; }
		public string? UomCode { get; set; }
	}
}
