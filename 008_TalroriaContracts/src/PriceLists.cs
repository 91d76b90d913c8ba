/*
 * Holds the price-list data shared between client and server. Header rows report how many rates
 * each list has, and rate rows name both their list and their item. The combined result pairs the
 * headers with one flat list of rates rather than nesting rates under each header. The create and
 * update requests carry only header fields.
 */
using System;
using System.Collections.Generic;

namespace Talroria.Contracts
{
    /// Price-list header row — base info plus the count of rates.
    public sealed class PriceListDto
    {
        public Guid    Id           { get; init; }
        /// <summary>
        /// Declared non-null but given no value, so it stays null if a sender never sets it.
        /// </summary>
        public string  Code         { get; init; } = null!;
        public string  Name         { get; init; } = "";
        public string  Kind         { get; init; } = "";
        public string  Currency     { get; init; } = "";
        /// <summary>
        /// Validity dates are plain strings, so nothing here parses them or checks their format.
        /// </summary>
        public string? ValidFrom    { get; init; }
        public string? ValidTo      { get; init; }
        public string? BasedOnCode  { get; init; }
        public string? BasedOnName  { get; init; }
        /// <summary>
        /// Nullable, so a percentage that was never set stays null rather than becoming zero.
        /// </summary>
        public decimal? BasedOnPct  { get; init; }
        public bool    IsDefault    { get; init; }
        public bool    IsActive     { get; init; }
        public int     RateCount    { get; init; }
    }

    /// One row inside a price-list's rate grid, with the item's code
    /// and name alongside.
    public sealed class PriceListRateDto
    {
        public Guid    Id            { get; init; }
        /// <summary>
        /// Each rate names its own list, so the flat Rates collection can be matched back to its
        /// header by code.
        /// </summary>
        public string  PriceListCode { get; init; } = "";
        public string  PriceListName { get; init; } = "";
        public string  ItemCode      { get; init; } = "";
        public string  ItemName      { get; init; } = "";
        public string? UomCode       { get; init; }
        public decimal MinQty        { get; init; }
        public decimal Rate          { get; init; }
        public string? ValidFrom     { get; init; }
    }

    /// <summary>
    /// Headers and rates are two separate lists that share no reference to each other.
    /// </summary>
    public record PriceListsDto(
        List<PriceListDto>      PriceLists,
        List<PriceListRateDto>  Rates);

    /// Create / update request. Only the header, no rate rows.
    public record CreatePriceListRequest(
        string   Code,
        string   Name,
        string   Kind         = "SALES",
        string   Currency     = "AED",
        string?  ValidFrom    = null,
        string?  ValidTo      = null,
        string?  BasedOnCode  = null,
        decimal? BasedOnPct   = null,
        bool     IsDefault    = false,
        bool     IsActive     = true);

    /// <summary>
    /// Has no Code parameter, so an update cannot carry or change the list's code.
    /// </summary>
    public record UpdatePriceListRequest(
        string   Name,
        string   Kind         = "SALES",
        string   Currency     = "AED",
        string?  ValidFrom    = null,
        string?  ValidTo      = null,
        string?  BasedOnCode  = null,
        decimal? BasedOnPct   = null,
        bool     IsDefault    = false,
        bool     IsActive     = true);
}
