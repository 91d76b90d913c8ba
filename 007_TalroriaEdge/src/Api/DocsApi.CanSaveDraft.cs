/*
 * Decides whether a document type may be saved as a draft by checking it against the class's
 * doc-type collections.
 */
using Dapper;
using Microsoft.AspNetCore.Http;
using Npgsql;
using Talroria.Contracts;
using Talroria.Edge.Api.Garage;
using Talroria.Edge.Security;

namespace Talroria.Edge.Api;

internal static partial class DocsApi
{
    /// <summary>
    /// Order reference length cap of 50, internal so other code in the assembly can share it.
    /// </summary>
    internal const int OrderRefMaxLength = 50;

    /// <summary>
    /// True when docType is in any of the seven collections; the OR checks stop at the first match.
    /// </summary>
    private static bool CanSaveDraft(string docType) =>
        ItemDocTypes.Contains(docType)
        || VoucherDocTypes.Contains(docType)
        || JournalDocTypes.Contains(docType)
        || AdvanceDocTypes.Contains(docType)
        || ContraDocTypes.Contains(docType)
        || InventoryDocTypes.Contains(docType)
        || AssetPurchaseDocTypes.Contains(docType);
}
