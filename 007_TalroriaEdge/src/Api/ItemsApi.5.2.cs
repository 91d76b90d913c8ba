/*
 * Declares a private immutable record in ItemsApi that bundles an item type string with the
 * identifiers an item refers to.
 */
using System;
using System.Text.Json;
using Npgsql;
using Talroria.Contracts;
using Talroria.Edge;
using Talroria.Edge.Security;

namespace Talroria.Edge.Api;

internal static partial class ItemsApi
{
    /// <summary>
    /// BaseUomId and VatId are non-nullable and so always hold a value; every other identifier here
    /// may be null.
    /// </summary>
    private sealed record ResolvedItemInputs(
        string ItemType,
        Guid BaseUomId,
        Guid? SalesUomId,
        Guid? PurchaseUomId,
        Guid VatId,
        Guid? GroupId,
        Guid? BrandId,
        Guid? CategoryId,
        Guid? RcmCategoryId);
}
