/*
 * Turns stored document rows into client line records and summary text, recalculates line tax
 * figures, looks up payment term codes and currency decimals, and builds the linked-document tree.
 * ApplyLineFigures rewrites the caller's line list in place and returns document totals.
 * ChainParents and ChainChildren start a walk from one document. BuildChainNode then recurses in a
 * single direction over the same id map and edge list, passing each level its own copy of the path
 * so that cycles stop.
 */
using System.Globalization;
using System.Security.Claims;
using Dapper;
using Npgsql;
using Talroria.Contracts;
using Talroria.Edge.Domain;
using Talroria.Edge.Domain.Garage;
using Talroria.Edge.Security;
using Talroria.Edge.Api.Garage;
using Talroria.Edge.Reports;

namespace Talroria.Edge.Api;

internal static partial class DocsApi
{
    /// <summary>
    /// Reading Value on a null SourceJobId throws InvalidOperationException, so callers must only
    /// pass lines that carry a source job.
    /// </summary>
    static Guid SourceJobIdOf(DocLineRow l) => l.SourceJobId!.Value;

    /// <summary>
    /// The comparison ignores case, so "dn" also counts as a delivery note source.
    /// </summary>
    static bool IsDeliveryNoteSource(DocLineRow l) =>
        string.Equals(l.SourceDocType, "DN", StringComparison.OrdinalIgnoreCase);

    static string SourceRefText(DocLineRow l) => RefText(l.SourceDocNo, l.SourceDocDate);

    /// <summary>One payment as "Mode (ref): amount".</summary>
    static string PaymentText(DocPaymentDto p)
    {
        // The candidates are tried in this order: mode name, then mode code, then the raw mode.
        var mode = FirstFilled(new[] { p.ModeName, p.ModeCode, p.Mode });
        // A blank reference drops the parentheses. For example, "Cash: 1,250.50" becomes "Card
        // (778): 1,250.50" when a reference is present.
        var label = string.IsNullOrWhiteSpace(p.RefNo) ? mode : mode + " (" + p.RefNo + ")";
        // The invariant culture keeps the thousands and decimal separators independent of the
        // server locale.
        return label + ": " + p.Amount.ToString("#,##0.00", CultureInfo.InvariantCulture);
    }

    /// <summary>
    /// A line with a rule code but a zero amount still counts as discounted, so it appears in the
    /// summary as "Rule: 0.00".
    /// </summary>
    static bool HasDiscount(DocLineRow l) => l.DiscAmt != 0m || !string.IsNullOrWhiteSpace(l.DiscountRuleCode);

    /// <summary>One discounted line as "Rule: amount", falling back to the line number.</summary>
    static string DiscountText(DocLineRow l)
    {
        // The line-number text is never blank, so it is the last fallback when the rule name, rule
        // code and reason are all empty.
        var label = FirstFilled(new[] { l.DiscountRuleName, l.DiscountRuleCode, l.DiscountReason, $"Line {l.LineNo}" });
        return label + ": " + l.DiscAmt.ToString("#,##0.00", CultureInfo.InvariantCulture);
    }

    /// <summary>Blanks every price figure of a line.</summary>
    static DocLineDto WithoutPrices(DocLineDto l) => l with
    {
        Rate = 0m, DiscPct = 0m, DiscAmt = 0m, VatAmt = 0m, LineTotal = 0m, Taxable = 0m,
        VatRate = null, Debit = 0m, Credit = 0m, RcmTaxableValue = null,
    };

    static string LiveChildText(LiveChildRow c) => c.DocNo + " (" + TitleStatus(c.Status) + ")";

    /// <summary>
    /// The comparison is case-sensitive, unlike the check for a delivery note source.
    /// </summary>
    static bool IsSalesInvoice(LiveChildRow c) => c.DocType == "SI";

    static JobSourceLine ToJobSourceLine(JobSourceLineRow r) => new JobSourceLine(r.UomCode, r.TaxCode, r.Rate, r.DiscPct);

    static bool HasDuplicates(IGrouping<string, string> g) => g.Count() > 1;

    /// <summary>
    /// Net is the total less VAT; for example, 105.00 − 5.00 gives 100.00.
    /// </summary>
    static decimal NetOf(ResolvedItemLine x) => x.LineTotal - x.VatAmt;

    static (string, string, decimal, string) TenderOf(DocPaymentRequest p) => (p.Mode, p.ModeCode, p.Amount, p.Ref);

    /// <summary>
    /// Only a boxed decimal counts as a debit; a missing key, or a value of any other numeric type,
    /// yields 0.
    /// </summary>
    static decimal DebitOf(Dictionary<string, object> l) =>
        l.TryGetValue("debit", out var value) && value is decimal debit ? debit : 0m;

    /// <summary>
    /// The item code is trimmed before lookup, and "STOCK" must match exactly. An unknown item is
    /// not a stock line.
    /// </summary>
    static bool IsStockLine(Dictionary<string, ItemRow> items, DocSubmitLine l) =>
        items.TryGetValue(l.ItemCode.Trim(), out var item) && item.ItemType == "STOCK";

    /// <summary>Spreads the document discount over the lines and recomputes each line's VAT, total and
    /// reverse-charge taxable value; returns the new document taxable and VAT totals.</summary>
    static (decimal Taxable, decimal VatTotal) ApplyLineFigures(List<ResolvedItemLine> lines, List<bool> lineIsRcm,
        decimal[] nets, List<decimal> lineChargedRates, int docDecimals)
    {
        // The nets, the charged rates and lineIsRcm must line up with lines by index, because
        // result i is applied to line i.
        var figures = DocDiscountMath.Figures(nets, lineChargedRates.ToArray(), docDecimals);
        decimal taxable = 0m;
        decimal vatTotal = 0m;
        for (int i = 0; i < lines.Count; i++)
        {
            // Because with makes a copy, the copy has to be written back into lines[i] or the list
            // keeps the old figures. For example, net 100 and VAT 5 give a LineTotal of 105 and
            // add 100 to taxable.
            // Lines that are not reverse-charge get a null RcmTaxableValue, which clears any earlier
            // reverse-charge value.
            var line = lines[i] with { VatAmt = figures[i].Vat, LineTotal = figures[i].Net + figures[i].Vat, RcmTaxableValue = lineIsRcm[i] ? figures[i].Net : null };
            lines[i] = line;
            taxable += figures[i].Net;
            vatTotal += figures[i].Vat;
        }
        return (taxable, vatTotal);
    }

    /// <summary>The active payment term for a number of days (default term when days ≤ 0).</summary>
    static async Task<string?> PaymentTermCodeForDaysAsync(NpgsqlConnection conn, NpgsqlTransaction tx, Guid companyId,
        PaymentTermRow? def, int days, CancellationToken ct)
    {
        // Zero or negative days return the default term code, or null when there is no default.
        if (days <= 0)
            return def?.Code;
        // Among several active terms with the same days, the default comes first, then the lowest
        // code. If no term matches, the result is null.
        return await conn.ExecuteScalarAsync<string>(new CommandDefinition(
            @"SELECT code FROM payment_term
WHERE company_id = @CompanyId AND days = @Days AND is_active AND NOT is_deleted
ORDER BY is_default DESC, code
LIMIT 1",
            new { CompanyId = companyId, Days = days }, tx, cancellationToken: ct));
    }

    /// <summary>
    /// An unknown currency falls back to 2 decimals before normalising. The code match is
    /// case-sensitive, and if codes repeat, the first row wins.
    /// </summary>
    static int CurrencyDecimals(List<CurrencyDecimalsRow> known, string code) =>
        MoneyMath.NormalizeDecimals(known.FirstOrDefault(r => r.Code == code)?.Decimals ?? 2);

    /// <summary>Maps a stored line to its DTO; the manual cost shows only on service orders to users who may see prices and cost.</summary>
    static DocLineDto ToLineDto(HeaderRow head, TalroriaUser actor, DocLineRow l)
    {
        // The cost is sent only on service order types and only when the user may see both prices
        // and cost; otherwise it is null.
        decimal? manualCost = ServiceOrderDocTypes.Contains(head.Type)
            && GarageAccess.CanSeePrices(actor) && GarageAccess.CanSeeCost(actor)
            ? l.ManualCost
            : null;
        // The arguments are positional, so their order must follow the DTO constructor. The
        // reverse-charge flag is true whenever a category code is present.
        return new DocLineDto(l.LineNo, l.ItemCode, l.Description, l.Qty, l.Uom, l.Rate, l.DiscPct, l.DiscAmt, l.TaxCode,
            l.VatAmt, l.LineTotal, l.WarehouseCode, l.RackCode, l.RefLineId, l.ConsumedQty, l.Id, l.ReturnReasonCode,
            l.ReturnAction, l.SerialNos, l.SourceDocNo, l.SourceDocType, l.SourceDocDate, l.SourceLineNo, l.SourceLpoNo,
            l.SourceLpoDate, l.SourceLocation, !string.IsNullOrWhiteSpace(l.RcmCategoryCode), l.RcmCategoryCode,
            l.RcmTaxableValue, l.RcmStatementEn, l.RcmStatementAr, l.Taxable, l.VatRate, l.DiscountRuleId,
            l.DiscountRuleCode, l.DiscountRuleName, l.DiscountDetailId, l.DiscountReason, null, 0m, 0m, null, l.Extra,
            l.BatchNo, l.ExpiryDate, l.LineKey, l.SourceRevisionNo, l.SourceOrigin, l.JobCenterCode, manualCost,
            l.ItemName, null);
    }

    /// <summary>
    /// A line without a RefLineId never matches.
    /// </summary>
    static bool MatchesRefLine(ServiceLineState s, DocLineRow l) =>
        l.RefLineId.HasValue && s.Line.DocLineId == l.RefLineId.Value;

    /// <summary>
    /// An id missing from the map counts as not a service order.
    /// </summary>
    static bool IsServiceOrderDoc(Dictionary<Guid, ChainDocRow> byId, Guid docId) =>
        byId.TryGetValue(docId, out var doc) && ServiceOrderDocTypes.Contains(doc.Type);

    static bool TouchesServiceOrder(Dictionary<Guid, ChainDocRow> byId, ChainEdgeRow e) =>
        IsServiceOrderDoc(byId, e.SourceDocId) || IsServiceOrderDoc(byId, e.TargetDocId);

    /// <summary>
    /// Seeding the path with the start id stops the walk from ever coming back to the starting
    /// document.
    /// </summary>
    static List<DocChainNodeDto> ChainParents(Dictionary<Guid, ChainDocRow> byId, List<ChainEdgeRow> edges, Guid id) =>
        edges.Where(e => e.TargetDocId == id)
            .Select(e => BuildChainNode(byId, edges, e.SourceDocId, e, true, new HashSet<Guid> { id }))
            .ToList();

    static List<DocChainNodeDto> ChainChildren(Dictionary<Guid, ChainDocRow> byId, List<ChainEdgeRow> edges, Guid id) =>
        edges.Where(e => e.SourceDocId == id)
            .Select(e => BuildChainNode(byId, edges, e.TargetDocId, e, false, new HashSet<Guid> { id }))
            .ToList();

    /// <summary>Walks the chain upward (parents) or downward (children) from a document, never revisiting a document on the
    /// current path. A child also lists the other documents it was drawn from, apart from allocations.</summary>
    static DocChainNodeDto BuildChainNode(Dictionary<Guid, ChainDocRow> byId, List<ChainEdgeRow> edges, Guid docId,
        ChainEdgeRow? via, bool parents, HashSet<Guid> path)
    {
        // Every id reached through an edge must be in byId; the indexer throws
        // KeyNotFoundException otherwise.
        var doc = byId[docId];
        // Each node gets a fresh copy of the path, so sibling branches do not share it. A document
        // can therefore appear in several branches but never twice on one path: with A→B→A, the
        // edge from B back to A is skipped.
        var nextPath = new HashSet<Guid>(path) { docId };
        var parentNodes = parents
            ? edges.Where(e => e.TargetDocId == docId && !nextPath.Contains(e.SourceDocId))
                .Select(e => BuildChainNode(byId, edges, e.SourceDocId, e, true, nextPath)).ToList()
            : new List<DocChainNodeDto>();
        var childNodes = !parents
            ? edges.Where(e => e.SourceDocId == docId && !nextPath.Contains(e.TargetDocId))
                .Select(e => BuildChainNode(byId, edges, e.TargetDocId, e, false, nextPath)).ToList()
            : new List<DocChainNodeDto>();
        // Extra sources are listed only on child nodes reached through an edge, never on the root.
        List<string>? otherSources = null;
        if (!parents && via != null)
        {
            // Suppose an invoice drawn from DN1 and DN2 is reached via DN1. It lists ["DN2"],
            // leaving out ALLOC links and sources missing from the map, with duplicates removed
            // and names sorted ordinally.
            var refs = edges
                .Where(e => e.TargetDocId == docId && e.SourceDocId != via.SourceDocId && e.Relation != "ALLOC" && byId.ContainsKey(e.SourceDocId))
                .Select(e => byId[e.SourceDocId].DocNo)
                .Distinct()
                .OrderBy(x => x, StringComparer.Ordinal)
                .ToList();
            // When there are no other sources, the value stays null rather than an empty list.
            if (refs.Count > 0)
                otherSources = refs;
        }
        // On the root node via is null, so the relation fields are null and DraftReserved is
        // false.
        return new DocChainNodeDto(doc.Id, doc.DocNo, doc.Type, doc.Date, doc.Status, doc.AmendSeq, doc.TotalQty,
            doc.ConsumedQty, doc.TotalAmount, via?.Relation, via?.RelationQty, via?.RelationAmount,
            via?.DraftReserved ?? false, parentNodes, childNodes, doc.WfClosed, doc.WfClosedMode, doc.WfClosedReason,
            otherSources);
    }
}
