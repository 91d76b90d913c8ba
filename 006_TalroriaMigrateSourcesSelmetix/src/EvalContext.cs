using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;

namespace Talroria.Migrate.Sources.Selmetix;

/// <summary>
/// What the rules need at evaluation time: the loaded source data, the books' date
/// boundaries, the sane voucher-number ranges by type, and the created-document registry
/// that builds carry forward for bank-file correlation.
/// </summary>
public sealed class EvalContext
{
    public SourceData Source { get; init; } = new();

    // Clean-side defaults, from the migration's ids.
    public string ReceivableCode { get; init; } = "1200";
    public string PayableCode { get; init; } = "2100";
    public string DiscountAllowedFallback { get; init; } = "6860";
    public string DiscountReceivedFallback { get; init; } = "4930";
    public string OpeningSuspenseCode { get; init; } = "3900";
    public string VatInputCode { get; init; } = "1400";
    public string VatOutputCode { get; init; } = "2200";

    // The books.
    public DateOnly MinDate { get; init; } = new(2016, 12, 1);
    /// <summary>
    /// The default is taken when the context is built, so a voucher dated after that day falls
    /// outside the books. A run that crosses midnight keeps the earlier day.
    /// </summary>
    public DateOnly MaxDate { get; init; } = DateOnly.FromDateTime(DateTime.Today);

    public decimal Tolerance { get; init; } = 0.01m;

    /// Sane (type, number) → latest correct date across the whole DB, for repairing
    /// voucher-date typos: the most recent correct voucher at or before the number,
    /// guarded to an (almost) gap-free run.
    public Dictionary<string, SortedList<long, DateOnly>> SaneDates { get; } = [];

    /// Clean document id → selmetix id, per scope, for bank-file correlation at build time.
    public Dictionary<string, Guid> CreatedDocs { get; } = new(System.StringComparer.Ordinal);
    /// A created bill's selmetix id → the source pm.BillID, for carrying forward the party
    /// build's OPENING_REF inputs.
    public Dictionary<string, long> BillIds { get; } = new(System.StringComparer.Ordinal);

    /// Created post-dated cheques (signature → pdc id), for idempotent re-posting.
    public Dictionary<string, Guid> PdcIds { get; } = new(System.StringComparer.Ordinal);

    /// The migrated ledger accounts (source ledger id → clean account id), for the
    /// statement's opening balances. Null when the dual-run hasn't run (a local build).
    public IReadOnlyDictionary<long, string>? MigratedLedgers { get; init; }

    /// The source ledgers of receipt modes — the ledger is the proof document.
    public ISet<long> BankLedgers { get; init; } = new HashSet<long>();

    /// Selmetix payment modes (FullName) that are bank settlements.
    public ISet<string> PaymentModes { get; init; } = new HashSet<string>(System.StringComparer.OrdinalIgnoreCase);

    /// A per-scope context: the scope's migrated-party/item/account sets, its numbering
    /// and receivable policies.
    public CleanContext ForInvoices(ISet<long> parties, ISet<long> items, ISet<long> accounts) => new()
    {
        Ledgers = Source.Ledgers,
        MigratedParties = parties,
        MigratedItems = items,
        MigratedAccounts = accounts,
        ItemCodes = Source.ItemCodes,
        UnitCodes = Source.UnitCodes,
        ProductUnits = Source.ProductUnits,
        MinDate = MinDate,
        MaxDate = MaxDate,
        SaneDatesByNumber = SaneDates.GetValueOrDefault("SI") ?? new(),
        CustomerCodes = Source.CustomerCodes,
        ReceivableCode = ReceivableCode,
        DiscountAllowedFallback = DiscountAllowedFallback,
    };

    /// Whether a ledger is a sales customer (group 26).
    public bool IsCustomer(long ledger) => Source.Ledgers.TryGetValue(ledger, out var i) && i.GroupId == SourceData.DebtorsGroup;

    /// Whether a ledger is a supplier (group 22).
    public bool IsSupplier(long ledger) => Source.Ledgers.TryGetValue(ledger, out var i) && i.GroupId == SourceData.CreditorsGroup;

    /// A source ledger mapped to the clean side: the account code, plus the party code for
    /// customer (receivable) and supplier (payable) ledgers. VAT ledgers map to the output
    /// VAT account. Null when the ledger is unknown, or when the dual-run migration has run
    /// (<see cref="MigratedLedgers"/> non-null) and the ledger didn't migrate.
    public (string Code, string? Party)? MapLedger(long ledger)
    {
        // An unknown ledger yields null before any other test, so even a VAT ledger must be known
        // to the source.
        if (!Source.Ledgers.ContainsKey(ledger)) return null;
        // The VAT test runs before the customer and supplier tests, so a VAT ledger in group 26 or
        // 22 still maps to output VAT. It also skips the migrated-ledger filter, so it maps even
        // when it did not migrate.
        if (Mapping.VatLedgers.Contains(ledger))
            return (VatOutputCode, null);
        if (IsCustomer(ledger))
        {
            // When MigratedLedgers is null, every known ledger maps. When it is non-null, the
            // ledger must be one of its keys.
            if (MigratedLedgers is not null && !MigratedLedgers.ContainsKey(ledger)) return null;
            // The party is null when the customer has no entry in CustomerCodes. The account code
            // is still returned.
            return (ReceivableCode, Source.CustomerCodes.GetValueOrDefault(ledger));
        }
        if (IsSupplier(ledger))
        {
            if (MigratedLedgers is not null && !MigratedLedgers.ContainsKey(ledger)) return null;
            return (PayableCode, Source.SupplierCodes.GetValueOrDefault(ledger));
        }
        // Ledgers outside the VAT, customer and supplier sets are filtered the same way before
        // taking their own account code.
        if (MigratedLedgers is not null && !MigratedLedgers.ContainsKey(ledger)) return null;
        return (Mapping.LedgerAccountCode(ledger), null);
    }

    /// The source ledger's name, or a placeholder naming its id when the ledger is unknown.
    public string LedgerName(long ledger) =>
        Source.Ledgers.TryGetValue(ledger, out var info) ? info.Name : "ledger " + ledger.ToString(CultureInfo.InvariantCulture);
}
