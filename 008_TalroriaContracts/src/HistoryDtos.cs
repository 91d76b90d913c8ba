/*
 * Three positional records carry one operation's history rows for purchases, consumables used and
 * general documents, with dates held as text.
 */
using System;
using System.Collections.Generic;

namespace Talroria.Contracts
{
    /// <summary>
    /// Record equality compares Items by list reference, not by its contents.
    /// </summary>
    public record FullHistoryPurchaseDto(Guid DocId, string DocNo, string DocType, string Kind, string Date, Guid? SupplierPartyId, string SupplierName, IReadOnlyList<string> Items, decimal? Cost, string Payment);
    public record FullHistoryConsumableDto(Guid DocId, string DocNo, string Date, string ItemCode, string Name, decimal Qty, string Uom, decimal? Cost);
    public record FullHistoryDocDto(Guid? DocId, string Kind, string DocType, string DocNo, string Date, string Status, decimal? Total);
}
