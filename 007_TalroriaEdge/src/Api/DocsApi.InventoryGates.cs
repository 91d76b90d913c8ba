/*
 * Checks one submitted document line against the acting user's own limits and then against the
 * document's field policy for the user's roles. It returns a validation error for the first rule
 * broken, or null when the line passes. The user's price and discount limits are checked first,
 * then each blocked field. Rate, tax, unit and description may still be sent if they equal the
 * item's default, and discount may be sent as zero.
 */
using System.Data.Common;
using Dapper;
using Npgsql;
using Talroria.Contracts;
using Talroria.Edge.Domain;
using Talroria.Edge.Domain.Garage;
using Talroria.Edge.Security;

namespace Talroria.Edge.Api;

internal static partial class DocsApi
{
    /// <summary>Gate chain for every inventory-side saver: the user's own price and discount
    /// limits, then the document's field policy for the user's roles.</summary>
    private static IResult? EnforceLineFieldPolicy(
        TalroriaUser? actor, LineFieldPolicy fieldPolicy, int lineNo,
        DocSubmitLine submitted, ItemRow item, decimal defaultRate,
        decimal discPct, bool salesSide)
    {
        // A null actor skips both user limits. Both rates pass through MoneyMath.Round4 before
        // their difference is compared with 0.0001.
        if (actor is not null && !actor.EffectiveCanEditPrice && submitted.Rate.HasValue
            && Math.Abs(MoneyMath.Round4(submitted.Rate!.Value) - MoneyMath.Round4(defaultRate)) > 0.0001m)
        {
            return ApiErrors.Validation($"lines[{lineNo - 1}].rate cannot be changed by this user.");
        }
        // Applies only when the user has a maximum; a discount equal to it passes, and only a
        // strictly greater one fails.
        if (actor?.EffectiveMaxDiscountPct is { } maxDiscountPct && discPct > maxDiscountPct)
        {
            return ApiErrors.Validation(
                $"lines[{lineNo - 1}].discPct {discPct:0.####} exceeds this user's maximum discount {maxDiscountPct:0.####}.");
        }

        if (fieldPolicy.Blocks("rate") || fieldPolicy.Blocks("directTotal"))
        {
            // A rate differing from the default rate means Rate/DirectTotal was changed.
            if (submitted.Rate.HasValue && Math.Abs(MoneyMath.Round4(submitted.Rate.Value) - MoneyMath.Round4(defaultRate)) > 0.0001m)
            {
                return ApiErrors.Validation($"lines[{lineNo - 1}].rate is read-only for this user's role.");
            }
        }
        // A null or zero discount counts as unchanged.
        if (fieldPolicy.Blocks("disc") && submitted.DiscPct is { } blockedDisc && blockedDisc != 0m)
        {
            return ApiErrors.Validation($"lines[{lineNo - 1}].discPct is read-only for this user's role.");
        }
        if (fieldPolicy.Blocks("tax"))
        {
            var tax = NormalizeCodeOrNull(submitted.TaxCode);
            // A null normalized code counts as not submitted. Codes are compared
            // case-insensitively.
            if (tax is not null && !string.Equals(tax, item.VatCode, StringComparison.OrdinalIgnoreCase))
            {
                return ApiErrors.Validation($"lines[{lineNo - 1}].taxCode is read-only for this user's role.");
            }
        }
        if (fieldPolicy.Blocks("unit"))
        {
            var unit = NormalizeCodeOrNull(submitted.UomCode);
            if (unit is not null && !string.Equals(unit, DefaultUomCode(item, salesSide), StringComparison.OrdinalIgnoreCase))
            {
                return ApiErrors.Validation($"lines[{lineNo - 1}].uomCode is read-only for this user's role.");
            }
        }
        if (fieldPolicy.Blocks("desc"))
        {
            var description = NullIfBlank(submitted.Description);
            // The description is compared ordinally and case-sensitively, unlike the codes above.
            if (description is not null && !string.Equals(description, item.Name, StringComparison.Ordinal))
            {
                return ApiErrors.Validation($"lines[{lineNo - 1}].description is read-only for this user's role.");
            }
        }
        // Location, serials and return fields have no default to match, so any non-blank or
        // non-empty value is refused.
        if (fieldPolicy.Blocks("loc") && (!string.IsNullOrWhiteSpace(submitted.WarehouseCode) || !string.IsNullOrWhiteSpace(submitted.RackCode)))
        {
            return ApiErrors.Validation($"lines[{lineNo - 1}].warehouseCode/rackCode is read-only for this user's role.");
        }
        if (fieldPolicy.Blocks("serials") && submitted.SerialNos is { Count: > 0 })
        {
            return ApiErrors.Validation($"lines[{lineNo - 1}].serialNos is read-only for this user's role.");
        }
        if (fieldPolicy.Blocks("return") && (!string.IsNullOrWhiteSpace(submitted.ReturnReasonCode) || !string.IsNullOrWhiteSpace(submitted.ReturnAction)))
        {
            return ApiErrors.Validation($"lines[{lineNo - 1}].return reason/action is read-only for this user's role.");
        }
        return null;
    }
}
