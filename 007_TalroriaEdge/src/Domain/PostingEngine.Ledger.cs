/*
 * Cancels posted documents and checks whether a document may be booked, and also computes a
 * document's totals without posting. Cancellation locks the header, runs every refusal check and
 * the shared validation, and only then reverses cost, ledger, charge, consumption and serial rows
 * in a fixed order before stamping the header CANCELLED. The validation checks the FX context, the
 * licence, the open financial year and filed VAT periods, and runs the garage, discount and
 * sales-return checks. Posting, cancelling and amending all run it; the op and action arguments
 * choose which checks apply and how an override is recorded. Every method works inside the
 * caller's connection and transaction, so a thrown posting exception leaves the caller to roll
 * back everything written so far.
 */
namespace Talroria.Edge.Domain;

using Dapper;
using Npgsql;
using Talroria.Contracts;

public sealed partial class PostingEngine
{
    /// <summary>
    /// Reverses every ledger row this document wrote -- GL, stock and batch, the document's own outstanding,
    /// document-level VAT, the serials and the line stock consumption -- and marks the header CANCELLED.
    /// </summary>
    private async Task CancelCoreAsync(
        NpgsqlConnection conn, NpgsqlTransaction tx, Guid docId, Guid userId, bool byOwner, CancellationToken ct,
        // Set only when the year-end close itself cancels its own closing voucher.
        bool allowYearEnd = false)
    {
        // Cancelling rewrites stock and ledger rows; lock the header first.
        var doc = await LoadDocForUpdateAsync(conn, tx, docId, ct);

        // SUBMITTED and AMENDED are the only live states, and the same pair is what
        // EnsureNoLiveChildrenAsync treats as live. A DRAFT or already CANCELLED document stops
        // here before anything is read or written.
        if (doc.Status is not ("SUBMITTED" or "AMENDED"))
        {
            throw new TalroriaPostingException(
                "DOC_STATE", $"Document {doc.DocNo} is {doc.Status}; only posted documents can be cancelled.");
        }

        // A year-end closing voucher is reversed through the year-end close, which also reopens the year.
        if (IsYearEndClose(doc.DocType) && !allowYearEnd)
        {
            throw new TalroriaPostingException(
                "YEC_USE_REVERSE",
                doc.DocNo + " is a year-end closing voucher. Use Reverse close in Year-end close; it also reopens the year.");
        }

        // Only a cancel not made by the owner has to pass the charge-bill check; an owner-driven
        // cancel goes straight on and has its charge bills cancelled further down.
        if (!byOwner)
        {
            await EnsureNotAChargeBillAsync(conn, tx, doc, ct);
        }

        // This runs for every document type; the stage-billing code decides from the type whether
        // to refuse.
        Garage.GarageStageBilling.RefuseAmendOrCancel(doc.DocType, doc.DocNo);

        // All refusal checks come before the first write, so a refused cancel throws before any
        // reversal row exists.
        await EnsureNoLiveChildrenAsync(conn, tx, doc, ct);

        if (doc.DocType == "JC")
        {
            await Garage.GarageInsuranceGuard.EnsureJobCancellableAsync(conn, tx, doc, ct);
        }

        if (doc.DocType == "SI")
        {
            await Garage.GarageInsuranceGuard.EnsureInsurerInvoiceCancellableAsync(conn, tx, doc, ct);
        }

        // A service order that still links this document must let go of it first.
        await Garage.ServiceOrders.EnsureNoLiveLinkedDocsAsync(conn, tx, doc.CompanyId, doc.Id, doc.DocType, doc.DocNo, ct);

        // ValidateAsync with PostingOp.Cancel skips the garage insurance, line, stage and stock
        // rules but still checks the licence, fiscal year, filed VAT periods, discount parsing and
        // sales-return lines.
        await EnsureAssetChainAsync(conn, tx, doc, ct);

        // Cancelling is refused into a closed year or a FILED VAT period, same as posting.
        await ValidateAsync(conn, tx, doc, PostingOp.Cancel, ct, "CANCEL");

        // Charge bills are cancelled ahead of the reversals, so their rows are already retired
        // when this document's own rows are reversed.
        await CancelChargeBillsAsync(conn, tx, doc, userId, ct);

        // One timestamp is shared by the true-ups and the reversals so every row this cancel
        // writes carries the same time.
        var ts = DateTime.UtcNow;

        // The document's net stock before the reversal, for the negative-stock check below.
        var stockBefore = await DocStockNetAsync(conn, tx, doc.Id, ct);

        // Reverse at the units the lines actually went out at -- the same values the posting re-derived -- so the
        // reversal takes the original cost, leaving the true-up below as a zero-quantity repricing entry.
        var cancelBalances = new Dictionary<Guid, CostingEngine.ItemBalance>();
        // cancelBalances is filled here and read by InsertReversalsAsync, so the pre-reversal
        // true-up must run first.
        await CostTrueUpBeforeReverseAsync(conn, tx, doc, userId, ts, cancelBalances, ct);

        // isAmendment false marks this as a full cancel rather than the reversal half of an
        // amendment.
        await InsertReversalsAsync(conn, tx, doc, userId, ts, cancelBalances, ct, isAmendment: false);

        // Charge allocations are retired after the reversal and before the second true-up, so the
        // after-reversal repricing no longer sees them.
        await RetireChargeAllocationsAsync(conn, tx, doc.Id, userId, ct);

        // The second true-up runs after the reversal rows exist, at the same timestamp.
        await CostTrueUpAfterReverseAsync(conn, tx, doc, userId, ts, ct);

        // The line consumption held released batches to this document's lines while it was live; remove it so the
        // lines can be consumed again.
        await ReleaseLineConsumptionsAsync(conn, tx, doc.Id, userId, ct);

        // These are the stock-in types whose serials belong to the document itself, so their
        // serial rows are retired rather than returned to a pool.
        if (doc.DocType is "GRN" or "PI" or "ADJ" or "OST")
        {
            await RetireDocSerialsAsync(conn, tx, doc, userId, ct);
        }

        // A document that issued serials returns them to the sellable pool.
        if (SerialIssue.Applies(doc.DocType))
        {
            // This runs for whichever types SerialIssue.Applies accepts, separately from the
            // stock-in retirement above.
            await SerialIssue.ReleaseAsync(conn, tx, doc.CompanyId, doc.Id, doc.DocType, userId, ct);
        }

        // Refuse a reversal that leaves stock negative where the company does not allow it.
        await EnsureNoForbiddenNegativeStockAsync(conn, tx, doc, stockBefore, ct);

        // The status changes only after the negative-stock check, so a refused reversal throws
        // with the header still SUBMITTED or AMENDED.
        await conn.ExecuteAsync(
            new CommandDefinition("UPDATE doc SET status = 'CANCELLED', updated_by = @UserId WHERE id = @Id",
                new { Id = doc.Id, UserId = userId }, tx, cancellationToken: ct));

        // For a job card, the service-order link is synced after the header is CANCELLED, so the
        // sync sees the new status.
        if (doc.DocType == "JC")
        {
            await Garage.ServiceOrders.SyncJobCenterActiveAsync(conn, tx, doc.CompanyId, doc.Id, userId, ct);
        }

        // This runs last, for every document type, after all ledger and status changes for this
        // cancel are in place.
        await Garage.ServiceOrders.AfterCancelAsync(conn, tx, doc.CompanyId, doc.Id, doc.DocType, doc.DocNo, userId, ct);
    }

    /// <summary>Verify a new posting date would have an open year to land in -- without writing anything (used before an amendment reverses the old ledger).</summary>
    public async Task EnsurePostingDateAllowedAsync(
        NpgsqlConnection conn, NpgsqlTransaction tx, Guid docId, DateOnly date, CancellationToken ct = default)
    {
        // Lock the header so a concurrent amend/cancel/post of it serialises; then validate against the proposed date.
        var doc = await LoadDocForUpdateAsync(conn, tx, docId, ct);
        // Only the in-memory header gets the proposed date; the row itself is not updated here.
        // Midnight is used, so the fiscal-year and VAT-period checks compare against the start of
        // that day.
        doc.DocDate = date.ToDateTime(TimeOnly.MinValue);
        // The "AMEND" action and logOverride false mean a permitted backdated period is checked
        // without being recorded as used. The Cancel op keeps the garage rules out of this
        // pre-check.
        await ValidateAsync(conn, tx, doc, PostingOp.Cancel, ct, "AMEND", logOverride: false);
    }

    /// <summary>
    /// Maps a document type to the licensed feature it needs. For example, "GRN" maps to Purchase
    /// and "JC" to Garage. Any type not listed, such as "JV" or "RV", falls to Accounting.
    /// </summary>
    private static Feature FeatureFor(string docType) => docType switch
    {
        "SQ" or "SO" or "DN" or "SI" or "SR" or "PFI" or "STI" => Feature.Sales,
        "POS" => Feature.Pos,
        "PO" or "PI" or "PR" or "AP" or "GRN" or "LCV" => Feature.Purchase,
        "STN" or "ADJ" or "OST" or "IMR" or "WRJ" or "MFG" or "REPACK" => Feature.Inventory,
        // Job cards and their additional work vouchers.
        "JC" or "AWV" => Feature.Garage,
        _ => Feature.Accounting,
    };

    /// <summary>Refuses to cancel a document while posted documents still build on it.</summary>
    private static async Task EnsureNoLiveChildrenAsync(
        NpgsqlConnection conn, NpgsqlTransaction tx, DocHeader doc, CancellationToken ct)
    {
        // A child is any document that links to this one as a source, consumes its lines, posts GL
        // entries against it, or names it as sourceTransferId. UNION plus DISTINCT means a
        // document linked in several ways is listed once. The join keeps only live children of the
        // same company, ordered by date and number for a stable message.
        var children = (await conn.QueryAsync<LiveChildRow>(new CommandDefinition(
            "WITH child_ids AS (\r\n" +
            "  SELECT DISTINCT doc_id AS id\r\n" +
            "  FROM doc_source_link\r\n" +
            "  WHERE source_doc_id = @DocId AND NOT is_deleted\r\n" +
            "\r\n" +
            "  UNION\r\n" +
            "\r\n" +
            "  SELECT DISTINCT target_doc_id AS id\r\n" +
            "  FROM doc_line_consumption\r\n" +
            "  WHERE source_doc_id = @DocId AND NOT is_deleted\r\n" +
            "\r\n" +
            "  UNION\r\n" +
            "\r\n" +
            "  SELECT DISTINCT doc_id AS id\r\n" +
            "  FROM gl_entry\r\n" +
            "  WHERE against_doc_id = @DocId AND doc_id <> @DocId AND NOT is_deleted\r\n" +
            "\r\n" +
            "  UNION\r\n" +
            "\r\n" +
            "  -- the receive leg of a transfer made via a transit warehouse points back at its first leg only through\r\n" +
            "  -- extra.sourceTransferId; cancelling the first leg underneath it would take stock out of an emptied transit\r\n" +
            "  -- warehouse while the destination keeps the units\r\n" +
            "  SELECT DISTINCT r.id\r\n" +
            "  FROM doc r\r\n" +
            "  WHERE r.company_id = @CompanyId AND r.id <> @DocId AND NOT r.is_deleted\r\n" +
            "    AND r.extra->>'sourceTransferId' = @DocIdText\r\n" +
            ")\r\n" +
            "SELECT d.doc_no AS DocNo, d.doc_type AS DocType, d.status AS Status\r\n" +
            "FROM child_ids c\r\n" +
            "JOIN doc d ON d.id = c.id AND d.company_id = @CompanyId AND NOT d.is_deleted\r\n" +
            "WHERE d.status IN ('SUBMITTED', 'AMENDED')\r\n" +
            "ORDER BY d.doc_date, d.doc_no",
            new { DocId = doc.Id, DocIdText = doc.Id.ToString(), CompanyId = doc.CompanyId },
            tx, cancellationToken: ct))).AsList();

        if (children.Count == 0)
        {
            return;
        }

        // For example, one child DN-12 in status AMENDED gives "SI-5 has DN-12 (Amended). Cancel
        // the delivery note first."; with two or more children the hint becomes the generic one.
        var listed = string.Join(", ", children.Select(c => c.DocNo + " (" + TitleStatus(c.Status) + ")"));
        var single = children.Count == 1 ? children[0] : null;
        var hint = single is null ? "Cancel child documents first." : "Cancel the " + DocNoun(single.DocType) + " first.";
        throw new TalroriaPostingException("CHAIN_CHILDREN", $"{doc.DocNo} has {listed}. {hint}");
    }

    /// <summary>
    /// Title-cases a status for messages, e.g. "SUBMITTED" becomes "Submitted"; an empty string
    /// comes back unchanged instead of failing on status[0].
    /// </summary>
    internal static string TitleStatus(string status) =>
        status.Length == 0 ? status : char.ToUpperInvariant(status[0]) + status[1..].ToLowerInvariant();

    /// <summary>
    /// Turns a document type into the noun used in cancel hints; an unlisted type reads "Cancel the
    /// child document first."
    /// </summary>
    internal static string DocNoun(string docType) => docType switch
    {
        "SQ" => "quote",
        "SO" or "PO" => "order",
        "DN" => "delivery note",
        "GRN" => "GRN",
        "SI" or "PI" => "invoice",
        "SR" or "PR" => "return",
        "RV" or "PV" => "payment",
        "JC" => "job card",
        "AWV" => "additional work voucher",
        _ => "child document",
    };

    /// <summary>
    /// SQLSTATE 40001 is PostgreSQL's serialization_failure code.
    /// </summary>
    private static bool IsSerializationFailure(PostgresException ex) => ex.SqlState == "40001";

    /// <summary>
    /// Counts open, non-deleted fiscal years whose range includes the document date, with both ends
    /// inclusive. Only a zero result matters to ValidateAsync.
    /// </summary>
    private static Task<long> CountOpenYearsAsync(
        NpgsqlConnection conn, NpgsqlTransaction tx, DocHeader doc, CancellationToken ct) =>
        conn.ExecuteScalarAsync<long>(new CommandDefinition(
            "SELECT COUNT(*) FROM fiscal_year\r\n" +
            "WHERE company_id = @CompanyId AND starts <= @DocDate AND ends >= @DocDate\r\n" +
            "  AND NOT is_closed AND NOT is_deleted",
            new { doc.CompanyId, doc.DocDate }, tx, cancellationToken: ct));

    /// <summary>
    /// The defensive core of posting. Runs ahead of any GL / stock writes and throws <see cref="TalroriaPostingException"/>
    /// when the document may not be booked.
    /// </summary>
    private async Task ValidateAsync(
        NpgsqlConnection conn, NpgsqlTransaction tx, DocHeader doc, PostingOp op, CancellationToken ct,
        string action = "POST", bool logOverride = true)
    {
        // FX must be sane for the document's currency.
        Fx(doc);

        // The feature must be licensed for this document type.
        var needed = FeatureFor(doc.DocType);
        // The licence check comes before any fiscal-year work, so an unlicensed type never adds a
        // covering year.
        if (!_ent.Has(needed))
            throw new TalroriaPostingException("LICENSE_FEATURE", $"Feature '{needed}' is not licensed; cannot post {doc.DocType}.");

        // The document's own date must fall inside an OPEN fiscal year, else the post has nowhere to land.
        var docDay = DateOnly.FromDateTime(doc.DocDate);
        // DateTime.Today is the server's local date, not UTC.
        var todayDay = DateOnly.FromDateTime(DateTime.Today);
        var open = await CountOpenYearsAsync(conn, tx, doc, ct);

        // A books file may have no fiscal year yet. When no open year covers the date, set up the year that covers the
        // document (or today's) and count again. This only adds years; it never opens or closes one.
        if (open == 0 && await FiscalYears.EnsureCoveringAsync(conn, tx, doc.CompanyId, docDay, todayDay, ct))
        {
            // The count is repeated only when EnsureCoveringAsync reports that it did something;
            // otherwise the zero stands.
            open = await CountOpenYearsAsync(conn, tx, doc, ct);
        }

        // Make sure today is covered as well.
        if (docDay != todayDay)
        {
            // This covers today even when the document's own date already has an open year, for
            // example a backdated document.
            await FiscalYears.EnsureCoveringAsync(conn, tx, doc.CompanyId, todayDay, todayDay, ct);
        }

        // A permitted backdated period applies to ordinary documents only, never to a year-end close.
        if (open == 0 && PeriodOverride.Current is not null && !IsYearEndClose(doc.DocType))
        {
            // With an active override, EnsurePeriodOpenAsync decides whether this backdated date
            // is allowed; if it returns without throwing, the date counts as having a year to land
            // in.
            await EnsurePeriodOpenAsync(conn, tx, doc, action, logOverride, ct);
            open = 1;
        }

        if (open == 0)
        {
            // The year is looked up again without the open filter, only to tell a closed year
            // apart from no year at all in the message.
            var closedYear = await conn.QueryFirstOrDefaultAsync<string>(
                new CommandDefinition(
                    "SELECT name FROM fiscal_year\r\n" +
                    "WHERE company_id = @CompanyId AND starts <= @DocDate AND ends >= @DocDate AND NOT is_deleted\r\n" +
                    "ORDER BY starts LIMIT 1",
                    new { doc.CompanyId, doc.DocDate }, tx, cancellationToken: ct));
            throw new TalroriaPostingException(
                "PERIOD_CLOSED",
                closedYear is not null
                    ? $"The financial year {closedYear} is closed, so a document dated {doc.DocDate:yyyy-MM-dd} cannot be posted. " +
                      $"Use today's date, or ask the owner to re-open {closedYear} in Settings > Financial years."
                    : $"No financial year is set up for {doc.DocDate:yyyy-MM-dd}. " +
                      "Use a date inside an existing year, or ask the owner to add that year in Settings > Financial years.");
        }

        // A VAT-bearing document (invoice or journal) cannot be posted (or cancelled) into a FILED VAT return period.
        // Periods are kept as text ('YYYY-MM' month or 'YYYY-QN' quarter), so a date "belongs" to a period when it
        // falls inside that period.
        var isInvoiceOrJournal = doc.DocType is "SI" or "SR" or "PI" or "PR" or "AP" or "POS"
            or "ADR" or "ADP" or "ACN" or "ADN" or "STI"
            || ((doc.DocType is "JV" or "EXP" or "CONTRA" or "CN") && CarriesJournalVat(doc.Extra));

        // A journal that adjusts a VAT-carrying advance counts as well.
        if (!isInvoiceOrJournal && doc.DocType is "JV" && AdjustmentAppliesAdvance(doc.Extra))
        {
            // The flags are only raised, never lowered, so each further test runs only while the
            // document still looks VAT-free.
            isInvoiceOrJournal = true;
        }

        if (!isInvoiceOrJournal && doc.DocType is "ASD" && DisposalCarriesVat(doc.Extra))
        {
            isInvoiceOrJournal = true;
        }

        // A voucher discount that carries a tax element counts as well.
        if (!isInvoiceOrJournal && VoucherDiscountTax.CarriesVat(doc.Extra, doc.DocType))
        {
            isInvoiceOrJournal = true;
        }

        // A voucher that declares no VAT now may still hold VAT rows from an earlier posting; those count too.
        if (!isInvoiceOrJournal && doc.DocType is "JV" or "CN" or "RV" or "PV" or "EXP" or "ASD" or "CONTRA")
        {
            // This database check is the last test, so it runs only for voucher types that none of
            // the cheaper tests marked.
            isInvoiceOrJournal = await conn.ExecuteScalarAsync<bool>(
                new CommandDefinition("SELECT EXISTS (SELECT 1 FROM vat_entry WHERE doc_id = @DocId AND NOT is_deleted)",
                    new { DocId = doc.Id }, tx, cancellationToken: ct));
        }

        if (isInvoiceOrJournal)
        {
            // All filed periods for the company are loaded and matched in memory, because periods
            // are text and PeriodCovers does the date containment.
            var filedPeriods = await conn.QueryAsync<string>(
                new CommandDefinition("SELECT period FROM vat_return WHERE company_id = @CompanyId AND status = 'FILED' AND NOT is_deleted",
                    new { CompanyId = doc.CompanyId }, tx, cancellationToken: ct));

            // The first filed period that covers the date throws, so at most one period is named
            // in the error.
            foreach (var period in filedPeriods.Where(p => PeriodCovers(p, doc.DocDate)))
            {
                throw new TalroriaPostingException(
                    "PERIOD_FILED", $"VAT period '{period}' is FILED for this company; {doc.DocType} dated {doc.DocDate:yyyy-MM-dd} cannot be posted, amended, or cancelled.");
            }
        }

        // Garage insurance rules for the document's parties and references.
        if (op != PostingOp.Cancel)
        {
            // On a cancel, none of the garage rules run; whether the Job feature is licensed is
            // passed on so the guards can adjust.
            await Garage.GarageInsuranceGuard.ValidateAsync(conn, tx, doc, _ent.Has(Feature.Garage), ct);
        }

        // The line's tax overrides are re-checked here; the server is the trust boundary.
        if (op != PostingOp.Cancel && doc.DocType is "SI" or "PFI")
        {
            // DocType is tested with a pattern combinator, so this reads as "not a cancel, and
            // type SI or PFI".
            await Garage.GarageLineGuard.ValidateAsync(conn, tx, doc, _ent.Has(Feature.Garage), ct);
        }

        // A stage tax invoice is checked against the service order's stage billing.
        if (op != PostingOp.Cancel && doc.DocType == "STI")
        {
            await Garage.GarageStageBilling.ValidateStageAsync(conn, tx, doc.Id, doc.CompanyId, doc.ServiceOrderId, doc.PartyId, doc.DocDecimals, ct);
        }

        // A sales return against a staged invoice is checked against that invoice's stage billing.
        if (op != PostingOp.Cancel && doc.DocType == "SR")
        {
            // A return without a reference document skips the stage-credit check.
            var srRefDocId = doc.RefDocId;
            if (srRefDocId.HasValue)
            {
                await Garage.GarageStageBilling.ValidateStageCreditAsync(conn, tx, doc.Id, doc.CompanyId, srRefDocId.Value, doc.DocDecimals, ct);
            }
        }

        // Garage stock rules.
        if (op != PostingOp.Cancel && doc.DocType is "SI" or "ADJ")
        {
            await Garage.GarageStockGuard.ValidateAsync(conn, tx, doc, _ent.Has(Feature.Garage), ct);
        }

        // A structured discount on a voucher must parse; a malformed one is refused before anything is booked.
        if (VoucherDiscountTax.Mentions(doc.Extra))
        {
            // Parse is called only for its exception on a malformed discount; its result is not
            // used here.
            VoucherDiscountTax.Parse(doc.Extra, doc.DocType);
        }

        // Sales return lines must carry a valid return action, and a standalone return also a reason.
        if (doc.DocType == "SR")
        {
            // Unlike the garage rules, this runs for cancels too, because it is not guarded by op.
            await ValidateSalesReturnLinesAsync(conn, tx, doc, ct);
        }
    }

    /// <summary>
    /// Refuses a purchase invoice whose supplier invoice number is already on another live PI for
    /// the same supplier. The match trims and ignores case, so "inv-7 " here matches "INV-7" on
    /// PI-3. With no number or no party, the check does nothing.
    /// </summary>
    private static async Task ValidateSupplierInvoiceNotBookedAsync(
        NpgsqlConnection conn, NpgsqlTransaction tx, DocHeader doc, CancellationToken ct)
    {
        var number = ExtraString(doc.Extra, "supplierInvoiceNo")?.Trim();
        if (string.IsNullOrEmpty(number) || doc.PartyId is not Guid supplierId)
        {
            return;
        }

        var existing = await conn.ExecuteScalarAsync<string?>(new CommandDefinition(
            "SELECT doc_no FROM doc\r\n" +
            "WHERE company_id = @CompanyId AND doc_type = 'PI' AND party_id = @PartyId AND id <> @DocId\r\n" +
            "  AND status IN ('SUBMITTED', 'AMENDED') AND NOT is_deleted\r\n" +
            "  AND upper(btrim(extra->>'supplierInvoiceNo')) = upper(@Number)\r\n" +
            "LIMIT 1",
            new { CompanyId = doc.CompanyId, PartyId = supplierId, DocId = doc.Id, Number = number },
            tx, cancellationToken: ct));

        if (existing is not null)
        {
            throw new TalroriaPostingException(
                "DUPLICATE_SUPPLIER_INVOICE",
                $"Supplier invoice '{number}' is already booked on {existing} for this supplier.");
        }
    }

    /// <summary>
    /// Checks sales-return lines in three steps: a bad action on any line, then a missing reason,
    /// then a missing action on standalone lines. Each query reports only the lowest offending line
    /// number.
    /// </summary>
    private static async Task ValidateSalesReturnLinesAsync(
        NpgsqlConnection conn, NpgsqlTransaction tx, DocHeader doc, CancellationToken ct)
    {
        // Any returnAction given on a line must be RESTOCK or SCRAP.
        var badAction = await conn.QuerySingleOrDefaultAsync<(int LineNo, string Action)>(
            new CommandDefinition(
                "SELECT line_no AS LineNo, extra->>'returnAction' AS Action\r\n" +
                "FROM doc_line\r\n" +
                "WHERE doc_id = @DocId AND NOT is_deleted\r\n" +
                "  AND NULLIF(BTRIM(extra->>'returnAction'), '') IS NOT NULL\r\n" +
                "  AND UPPER(BTRIM(extra->>'returnAction')) NOT IN ('RESTOCK', 'SCRAP')\r\n" +
                "ORDER BY line_no\r\n" +
                "LIMIT 1",
                new { DocId = doc.Id }, tx, cancellationToken: ct));
        // With no matching row, Dapper returns the default tuple, whose LineNo of 0 is the
        // no-offender case. The action match trims and ignores case, so " restock " passes and
        // "REFUND" fails.
        if (badAction.LineNo != 0)
        {
            throw new TalroriaPostingException(
                "RETURN_ACTION",
                $"Line {badAction.LineNo}: returnAction must be RESTOCK or SCRAP.");
        }

        // The reason and action requirements below apply only to returns with no reference
        // document.
        if (doc.RefDocId is not null)
        {
            // A return against a source document needs no further per-line checks.
            return;
        }

        // Standalone flavour: returnReasonCode AND returnAction are both required on every line.
        var missingReason = await conn.ExecuteScalarAsync<int?>(
            new CommandDefinition(
                "SELECT line_no\r\n" +
                "FROM doc_line\r\n" +
                "WHERE doc_id = @DocId AND ref_line_id IS NULL AND NOT is_deleted\r\n" +
                "  AND NULLIF(BTRIM(extra->>'returnReasonCode'), '') IS NULL\r\n" +
                "ORDER BY line_no\r\n" +
                "LIMIT 1",
                new { DocId = doc.Id }, tx, cancellationToken: ct));
        // Only lines with no ref_line_id are checked; a blank or whitespace-only reason counts as
        // missing because of NULLIF and BTRIM.
        if (missingReason is int rl)
        {
            throw new TalroriaPostingException("RETURN_REASON", $"Line {rl}: standalone SR requires returnReasonCode.");
        }

        // The action check runs after the reason check, so a line missing both is reported for its
        // reason.
        var missingAction = await conn.ExecuteScalarAsync<int?>(
            new CommandDefinition(
                "SELECT line_no\r\n" +
                "FROM doc_line\r\n" +
                "WHERE doc_id = @DocId AND ref_line_id IS NULL AND NOT is_deleted\r\n" +
                "  AND NULLIF(BTRIM(extra->>'returnAction'), '') IS NULL\r\n" +
                "ORDER BY line_no\r\n" +
                "LIMIT 1",
                new { DocId = doc.Id }, tx, cancellationToken: ct));
        if (missingAction is int ma)
        {
            throw new TalroriaPostingException("RETURN_ACTION", $"Line {ma}: standalone SR requires returnAction.");
        }
    }

    /// <summary>
    /// ValidateAsync calls this for the warning and for whatever FxContext.Create refuses, and
    /// discards the returned context.
    /// </summary>
    private FxContext Fx(DocHeader doc)
    {
        // A foreign-currency document at rate 1 is booked at its face value unconverted; this is logged, not refused.
        var fx = FxContext.Create(doc.Currency, doc.BaseCurrency, doc.FxRate, doc.DocNo,
            doc.DocDecimals, doc.BaseDecimals);

        // The warning needs a non-base currency and a rate of exactly 1; a base-currency document
        // at rate 1 is normal.
        if (!fx.IsBaseCurrency && fx.Rate == 1m)
        {
            // With no logger, the null-conditional call skips the warning.
            _log?.LogWarning(
                "Document {DocNo} ({DocType}) is denominated in {DocCurrency} but carries fx_rate 1 against base currency {BaseCurrency}; the GL will book its face value unconverted.",
                doc.DocNo, doc.DocType, fx.DocCurrency, fx.BaseCurrency);
        }

        return fx;
    }

    /// <summary>
    /// A date belongs to a FILED VAT-return period when it falls anywhere inside that period. VAT periods are kept as
    /// literal text: a quarter is 'YYYY-QN' (e.g. '2026-Q1') and a month is 'YYYY-MM' (e.g. '2026-06'). A period is
    /// the range it names, so this is a containment test, not a string prefix match -- parse the leading year, then
    /// either the 'Q' plus quarter digit or the numeric month, and check the doc date sits inside [start, start + unit).
    /// An unrecognised format is treated as not covering.
    /// </summary>
    internal static bool PeriodCovers(string period, DateTime docDate)
    {
        // Anything not exactly seven characters with a dash at index 4 and a numeric year is not a
        // period, so it covers nothing.
        if (period.Length != 7 || period[4] != '-'
            || !int.TryParse(period[..4], out var year))
        {
            return false;
        }

        int monthNumber;
        // Quarter N starts at month (N-1)*3+1. For example, "2026-Q2" starts 1 April 2026 and
        // covers dates before 1 July 2026. A lowercase 'q' is accepted too.
        if (period[5] is 'Q' or 'q' && period[6] is >= '1' and <= '4')
        {
            var first = new DateTime(year, ((period[6] - '1') * 3) + 1, 1);
            return docDate >= first && docDate < first.AddMonths(3);
        }

        // A month period such as "2026-06" covers 1 June up to, but not including, 1 July. A time
        // of day inside 30 June still falls inside it. A text like "2026-Q5" fails both branches
        // and returns false.
        if (int.TryParse(period[5..], out monthNumber) && monthNumber is >= 1 and <= 12)
        {
            var first = new DateTime(year, monthNumber, 1);
            return docDate >= first && docDate < first.AddMonths(1);
        }

        return false;
    }

    /// <summary>
    /// Computes a document's totals. Vouchers carry no priced lines; for an insurance job the gross is pinned to the
    /// insurer's fixed gross, or to the full gross less the deducted part.
    /// </summary>
    private static async Task<DocCalc> ComputeForDocAsync(
        NpgsqlConnection conn, NpgsqlTransaction tx, DocHeader doc, CancellationToken ct)
    {
        // These voucher types carry no priced lines, so their totals are all zero and no lines are
        // loaded.
        if (doc.DocType is "RV" or "PV" or "JV" or "CN" or "AP" or "ADR" or "ADP" or "ADN" or "ACN"
            or "EXP" or "AOB" or "DEP" or "YEC" or "ASD" or "CONTRA")
        {
            return new DocCalc(Array.Empty<CalcLine>(), 0m, 0m, 0m, 0m, 0m, 0m);
        }

        var lines = await LoadLinesAsync(conn, tx, doc.Id, ct);
        // With no exact insurance target, the lines are computed normally with no pinned gross.
        var target = await Garage.GarageInsuranceGuard.ExactTargetAsync(conn, tx, doc, ct);
        if (target is null)
        {
            return Compute(doc, lines, false, null, false);
        }

        decimal gross;
        if (target.FixedGross is decimal fixedGross)
        {
            // A fixed insurer gross is used as the target as is.
            gross = fixedGross;
        }
        else
        {
            // Otherwise the full gross is computed first and the deducted part is taken off. For
            // example, taxable 1000 with VAT 50 and DeductGross 200 gives a target gross of 850.
            var full = Compute(doc, lines, true, null, true);
            gross = full.Taxable + full.VatTotal - target.DeductGross.Value;
        }

        // The final totals are recomputed with the chosen gross pinned, so every return path comes
        // from Compute.
        return Compute(doc, lines, false, gross, false);
    }

    /// <summary>
    /// Computes the document's totals the way posting does, without writing anything. The header is locked for the
    /// read (<c>FOR UPDATE</c>).
    /// </summary>
    internal static async Task<DocCalc> PreviewAsync(
        NpgsqlConnection conn, NpgsqlTransaction tx, Guid docId, CancellationToken ct)
    {
        // The same locking load as cancel and amend is used, so a preview waits for, and is
        // consistent with, a concurrent change to this header until the caller's transaction ends.
        var doc = await LoadDocForUpdateAsync(conn, tx, docId, ct);
        return await ComputeForDocAsync(conn, tx, doc, ct);
    }
}
