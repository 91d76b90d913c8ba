/*
 * Enforces the stored document-workflow policy when a document is saved, converted or
 * credit-checked. CheckAsync does most of the work inside the save transaction. It loads the
 * policy, the header and every live line joined to its source line and source document, then runs
 * the chain, partial, price, discount, return and purchase-match checks. Each check records its
 * outcome in a Findings collector, and any notes to keep on the document go into a Stamps
 * collector. Blocks and unconfirmed warnings are returned as results. Otherwise ApplyStampsAsync
 * writes the wf keys into doc.extra and the allowances into doc_line.extra. The draft, credit and
 * convert entry points also load the stored policy first and step aside when it is missing or
 * disabled.
 */
using System.Text.Json;
using System.Text.Json.Nodes;
using Dapper;
using Microsoft.AspNetCore.Http;
using Talroria.Contracts;
using Talroria.Edge.Domain;
using Talroria.Edge.Security;

namespace Talroria.Edge.Api;

public static partial class DocWorkflowPolicy
{
    /// <summary>
    /// The policy check. Runs inside the save transaction, after the lines are written, so it can
    /// read the header and the new lines together and so a failure rolls the whole save back.
    /// Null means "carry on"; a result means "stop here and return it".
    /// </summary>
    public static async Task<IResult?> CheckAsync(
        Npgsql.NpgsqlConnection conn, Npgsql.NpgsqlTransaction tx, Guid companyId, Guid docId,
        TalroriaUser? actor, bool confirmWarnings, CancellationToken ct)
    {
        // The policy is read on the save transaction, so a policy change made in the same
        // transaction is seen. A missing policy and a disabled one are treated the same.
        var policy = await LoadStoredAsync(conn, tx, companyId, ct);
        if (policy is null || !policy.Enabled)
        {
            // Turning the engine off has to clear what it wrote last time it ran, or the next
            // edit would still be held to it.
            await ClearStampsAsync(conn, tx, docId, ct);
            // Null lets the save go through. Once the engine is off, none of the checks below run
            // for this document.
            return null;
        }

        // The header lookup is scoped to the company. If no row is found, the save carries on
        // without any checks and no stamps are written.
        var header = await LoadHeaderAsync(conn, tx, companyId, docId, ct);
        if (header is null) { return null; }

        // A submitted document saved again is an amend: only the checks on the live rows run again.
        var amend = header.Status is "SUBMITTED" or "AMENDED";

        // The resolver is given this document's party code, party type and branch code. Every
        // step, doc-type and global setting below is read through it, not from the raw policy.
        var r = new DocFlowResolver(policy, header.PartyCode, header.PartyType, header.BranchCode);
        // Collects blocks, warnings, reasons and per-kind exception figures. The decision at the
        // end is taken from this collector.
        var f = new Findings();
        // Gathers the wf keys (multiOk, mixedOk, allowFrom, noStock) and the per-line
        // over-quantity allowances. They are written only if the save passes.
        var stamps = new Stamps();

        // The LEFT JOINs keep unsourced lines, and those lines get null source columns.
        // OwnConsumed is what this same document has already consumed from the source line,
        // leaving out SI->DN rows, so the over-quantity test can take it back out of consumed_qty.
        // An empty overQtyAllowance string reads as null. A missing closed flag reads as false.
        var lines = (await conn.QueryAsync<LineRow>(new CommandDefinition(
            @"SELECT l.id AS LineId, l.line_no AS LineNo, l.qty AS Qty, l.uom_id AS UomId, l.factor AS Factor,
       l.rate AS Rate, l.disc_pct AS DiscPct, l.serial_nos AS SerialNos,
       l.extra->>'returnReasonCode' AS Reason, l.ref_line_id AS RefLineId,
       NULLIF(l.extra->'wf'->>'overQtyAllowance', '')::numeric AS CurAllowance,
       sl.id AS SrcLineId, sl.qty AS SrcQty, sl.consumed_qty AS SrcConsumed,
       COALESCE((SELECT SUM(c.qty) FROM doc_line_consumption c
                 WHERE c.target_doc_id = l.doc_id AND c.source_line_id = sl.id AND NOT c.is_deleted
                   AND c.relation <> 'SI->DN'), 0) AS OwnConsumed,
       sl.uom_id AS SrcUomId,
       sl.factor AS SrcFactor, sl.rate AS SrcRate, sl.disc_pct AS SrcDiscPct, sl.serial_nos AS SrcSerials,
       sl.ref_line_id AS SrcRefLineId, sd.id AS SrcDocId, sd.doc_no AS SrcDocNo, sd.doc_type AS SrcDocType,
       sd.doc_date::text AS SrcDate, sd.branch_id AS SrcBranchId, sd.warehouse_id AS SrcWarehouseId,
       sd.payment_terms_days AS SrcTerms, sd.price_list_id AS SrcPriceListId, sd.salesman_id AS SrcSalesmanId,
       sd.location AS SrcLocation, sd.doc_discount AS SrcDocDiscount,
       sd.extra->>'validUntil' AS SrcValidUntil,
       COALESCE((sd.extra->'wf'->>'closed')::boolean, false) AS SrcClosed, sd.status AS SrcStatus,
       sd.extra->>'updateStock' AS SrcUpdateStock
FROM doc_line l
LEFT JOIN doc_line sl ON sl.id = l.ref_line_id AND NOT sl.is_deleted
LEFT JOIN doc sd ON sd.id = sl.doc_id AND NOT sd.is_deleted
WHERE l.doc_id = @DocId AND NOT l.is_deleted
ORDER BY l.line_no",
            new { DocId = docId }, tx, cancellationToken: ct))).AsList();
        // A line counts as sourced if it has a ref_line_id, even when its source line is deleted.
        // In that case the source columns are null.
        var sourced = lines.Where(l => l.RefLineId is not null).ToList();

        string docType = header.DocType;

        // The global settings: cross-branch pulls, draft reservation, where stock moves, and the
        // credit flags.
        var g = r.Global();

        // Once another document was created from this one, it cannot be changed any more.
        if (amend && r.DocType(docType).LockSource == "AFTER_FIRST_PULL")
        {
            // Finds documents whose lines point back at this document's lines. Cancelled documents
            // and the document itself are left out, so a line that references its own document
            // does not lock it.
            var pulled = (await conn.QueryAsync<string>(new CommandDefinition(
                @"SELECT DISTINCT cd.doc_no
FROM doc_line sl
JOIN doc_line cl ON cl.ref_line_id = sl.id AND NOT cl.is_deleted
JOIN doc cd ON cd.id = cl.doc_id AND NOT cd.is_deleted AND cd.status <> 'CANCELLED' AND cd.id <> sl.doc_id
WHERE sl.doc_id = @DocId AND NOT sl.is_deleted",
                new { DocId = docId }, tx, cancellationToken: ct))).ToList();
            if (pulled.Count > 0)
            {
                // The message names at most three of the documents.
                f.Block("WF_SOURCE_LOCKED",
                    $"{header.DocNo} cannot be changed because {string.Join(", ", pulled.Take(3))} was already created from it.");
            }
        }

        // ---------------------------------------------------------- vertical chain steps
        if (TargetTypes.Contains(docType))
        {
            // A document entered on its own at a step set to REQUIRED is refused, or parked for a
            // manager where the step says so. Documents from an exempt source are not held to it.
            bool exempt = header.Source is not null && ExemptSources.Contains(header.Source);
            // This test only runs on a first save. An amend, or a document whose extra.source is
            // in the exempt set, skips it.
            if (!amend && !exempt)
            {
                // Collects the step ids that lead into this type (source type, '>', this type) and
                // keeps those whose mode is REQUIRED.
                var requiredSources = DocFlowResolver.StepsInto(docType)
                    .Where(s => r.Step(s).Mode == "REQUIRED").ToList();
                // The document counts as unsourced if no line is sourced. It also counts if only
                // some lines are sourced and any required step demands every line. Example: 2 of 3
                // lines sourced with EveryLineSourced on gives true; 3 of 3 sourced gives false.
                bool allUnsourced = sourced.Count == 0 ||
                    (sourced.Count < lines.Count &&
                     requiredSources.Any(s => r.Step(s).EveryLineSourced));
                if (requiredSources.Count > 0 && allUnsourced)
                {
                    // A user with the "direct" right for this type passes. A null actor is held to
                    // the rule.
                    if (actor is null || !actor.CanDoc(docType, "direct"))
                    {
                        // Split('>')[0] takes the source type from the step id, so "SO>SI" gives
                        // the name for SO. The names are joined with " or ".
                        var sources = string.Join(" or ", requiredSources.Select(s =>
                            DocFlowResolver.TypeName(s.Split('>')[0])));
                        // If any required step has APPROVAL as its skip action, the document is
                        // parked with kind SKIP_STEP and measure 1 instead of being refused.
                        // ExceptionKey stores that kind as skippedStep.
                        if (requiredSources.Any(s => r.Step(s).SkipAction == "APPROVAL"))
                        {
                            f.Add("APPROVAL", "WF_SOURCE_REQUIRED",
                                $"This {DocFlowResolver.TypeName(docType)} was entered without a {sources}.",
                                "SKIP_STEP", 1m);
                        }
                        else
                        {
                            // Otherwise the save is refused outright, whatever the other required
                            // steps say.
                            f.Block("WF_SOURCE_REQUIRED",
                                $"A {DocFlowResolver.TypeName(docType)} must be created from a {sources}. " +
                                "Use \"Create against\" to pull it; it cannot be entered on its own.");
                        }
                    }
                }
            }

            // One document may pull from two kinds of source only where every step involved allows it.
            var typeGroups = sourced
                .GroupBy(l => l.SrcDocType + ">" + docType)
                .Where(g => DocFlowPolicyDto.StepIds.Contains(g.Key))
                .ToList();
            // Mixing only comes into question once the sourced lines span more than one known
            // step.
            if (typeGroups.Count > 1)
            {
                // These are the groups whose step does not allow mixing. On an amend the document
                // is stamped mixedOk instead of blocked, so an amend is never refused for mixing.
                var clashing = typeGroups.Where(g => !r.Step(g.Key).MixedSourceTypes).ToList();
                if (clashing.Count > 0)
                {
                    if (amend)
                    {
                        stamps.MixedOk = true;
                    }
                    else
                    {
                        f.Block("WF_MIXED_NOT_ALLOWED",
                            $"A {DocFlowResolver.TypeName(docType)} cannot mix lines from "
                            + $"{string.Join(" and ", typeGroups.Select(g => DocFlowResolver.TypeName(g.Key.Split('>')[0])))}. "
                            + "Pull from one kind of document at a time, or switch on \"Mix document types\" in Settings > Document Workflow.");
                    }
                }
                else
                {
                    // Every step involved allows mixing, so the stamp is set and no finding is
                    // raised.
                    stamps.MixedOk = true;
                }
            }

            // --------------------------------------------------- per source-document-type checks
            foreach (var grp in typeGroups)
            {
                // The step id, such as "SO>SI", is the key for every setting read in this loop.
                string step = grp.Key;
                // The effective step settings for this party and branch.
                var e = r.Step(step);
                // One line per source document, oldest first.
                var refs = grp.GroupBy(l => l.SrcDocId!.Value).Select(x => x.First())
                    .OrderBy(l => l.SrcDate).ThenBy(l => l.SrcDocNo).ToList();
                // The label of the step, so messages read the way the screen does ("Sales Order to
                // Sales Invoice") instead of raw protocol ("SO>SI").
                string stepName = DocFlowResolver.TypeName(step.Split('>')[0]) + " to " + DocFlowResolver.TypeName(docType);

                // Because && binds tighter than ||, this reads as MultiSource || (amend &&
                // refs.Count > 1). An amend that already holds several sources keeps its multiOk
                // stamp even if the setting has since been turned off.
                if (e.MultiSource || amend && refs.Count > 1)
                {
                    // LegacyMulti steps never get a multiOk stamp, even when they allow several
                    // sources.
                    if (!LegacyMulti(step))
                    {
                        stamps.MultiOk.Add(step);
                    }
                }
                // Every SI>DN pull whose step is not OFF is stamped in allowFrom, on both the
                // first save and an amend.
                if (step == "SI>DN" && e.Mode != "OFF")
                {
                    stamps.AllowFrom.Add(step);
                }

                // The checks from here to the end of this block judge the choice of sources. They
                // run on the first save only, not on an amend.
                if (!amend)
                {
                    // The message names only the oldest source document of the group.
                    if (e.Mode == "OFF")
                    {
                        f.Block("WF_STEP_OFF", $"{stepName} is switched off in Settings > Document Workflow. " +
                                $"{refs[0].SrcDocNo} cannot be used here.");
                    }

                    // Each closed source gets its own block, so picking two closed orders gives
                    // two messages.
                    foreach (var src in refs.Where(x => x.SrcClosed))
                    {
                        f.Block("WF_SOURCE_CLOSED", $"{src.SrcDocNo} is closed. Reopen it before creating " +
                                $"{DocFlowResolver.TypeName(docType)} from it.");
                    }

                    // A delivery note pulled from an invoice is only allowed where the invoice
                    // left the stock alone.
                    if (step == "SI>DN")
                    {
                        // An invoice that already moved the stock cannot be delivered a second time.
                        foreach (var src in refs.Where(x => !string.Equals(
                            x.SrcUpdateStock, "false", StringComparison.OrdinalIgnoreCase)))
                        {
                            // Any updateStock value other than "false" (ignoring case) blocks the
                            // pull. That includes a missing value, which reads as null.
                            f.Block("WF_DELIVERY_STOCK",
                                $"{src.SrcDocNo} already moved the stock when it was posted, so a delivery note cannot deliver it again. "
                                + $"Raise the invoice with \"Update stock\" off.");
                        }
                    }

                    // Expiry is read from the SQ doc-type settings for every step that starts from
                    // a quotation.
                    if (step.StartsWith("SQ>", StringComparison.Ordinal))
                    {
                        var dt = r.DocType("SQ");
                        // OFF switches the test off. WARN gives a warning, and any other value
                        // gives a block.
                        if (dt.Expiry != "OFF")
                        {
                            foreach (var src in refs)
                            {
                                // validUntil must parse exactly as yyyy-MM-dd. A missing or
                                // differently formatted value is never treated as expired. The
                                // expiry day itself still counts as valid, because the test is a
                                // strict < against today's local date.
                                if (DateOnly.TryParseExact(src.SrcValidUntil ?? "", "yyyy-MM-dd", out var until) &&
                                    until < DateOnly.FromDateTime(DateTime.Today))
                                {
                                    // Each expired quotation raises its own finding.
                                    f.Add(dt.Expiry == "WARN" ? "WARN" : "BLOCK", "WF_QUOTE_EXPIRED",
                                        $"Quotation {src.SrcDocNo} expired on {until:yyyy-MM-dd}.");
                                }
                            }
                        }
                    }

                    // The merge rules below only apply when one step pulls from two or more source
                    // documents.
                    if (refs.Count > 1)
                    {
                        // The message names the first two sources in date order.
                        if (!e.MultiSource)
                        {
                            f.Block("WF_MULTI_NOT_ALLOWED", $"{stepName}: only one " +
                                    $"{DocFlowResolver.TypeName(step.Split('>')[0])} can be used at a time " +
                                    $"({refs[0].SrcDocNo} and {refs[1].SrcDocNo} were both picked).");
                        }

                        // A null MaxDocuments means there is no cap. Example: a cap of 3 with 4
                        // sources picked gives a block.
                        if (e.MaxDocuments is { } mx && refs.Count > mx)
                        {
                            f.Block("WF_MERGE_MISMATCH", $"{stepName}: at most {mx} documents can be combined, " +
                                    $"{refs.Count} were picked.");
                        }

                        // Each later source is compared with the oldest one, not with its
                        // neighbour.
                        var first = refs[0];
                        // A source that differs on several switched-on rules raises one block per
                        // rule.
                        foreach (var src in refs.Skip(1))
                        {
                            // Blocks only when the rule is switched on and the two values differ.
                            // It captures first and src from the loop.
                            void Mix(bool on, bool differs, string what)
                            {
                                if (on && differs)
                                {
                                    f.Block("WF_MERGE_MISMATCH",
                                        $"{first.SrcDocNo} and {src.SrcDocNo} cannot be combined: they have a different {what}.");
                                }
                            }

                            // Two null branch ids count as equal.
                            Mix(e.SameBranch, first.SrcBranchId != src.SrcBranchId, "branch");
                            // As with the branch, two nulls count as equal.
                            Mix(e.SameWarehouse, first.SrcWarehouseId != src.SrcWarehouseId, "warehouse");
                            // Null payment terms only match other null terms.
                            Mix(e.SameTerms, first.SrcTerms != src.SrcTerms, "payment terms");
                            // As with the branch, two nulls count as equal.
                            Mix(e.SamePriceList, first.SrcPriceListId != src.SrcPriceListId, "price list");
                            // As with the branch, two nulls count as equal.
                            Mix(e.SameSalesman, first.SrcSalesmanId != src.SrcSalesmanId, "salesman");
                            // Locations are compared trimmed and ignoring case, with null treated
                            // as an empty string.
                            Mix(e.SameLocation, !string.Equals((first.SrcLocation ?? "").Trim(), (src.SrcLocation ?? "").Trim(),
                                StringComparison.OrdinalIgnoreCase), "site / location");
                        }

                        // refs is sorted on the yyyy-MM-dd text, so text order is date order and
                        // the spread runs from the first source to the last. Example: sources 40
                        // days apart with a limit of 30 give a block. If either date fails to
                        // parse, the test is skipped.
                        if (e.MaxDateSpreadDays is { } spread &&
                            DateOnly.TryParseExact(refs[0].SrcDate ?? "", "yyyy-MM-dd", out var oldest) &&
                            DateOnly.TryParseExact(refs[^1].SrcDate ?? "", "yyyy-MM-dd", out var newest) &&
                            newest.DayNumber - oldest.DayNumber > spread)
                        {
                            f.Block("WF_MERGE_MISMATCH",
                                $"{refs[0].SrcDocNo} and {refs[^1].SrcDocNo} are {newest.DayNumber - oldest.DayNumber} " +
                                $"days apart; at most {spread} days is allowed.");
                        }
                    }

                    // This only runs when the document has a branch.
                    if (!g.CrossBranchPull && header.BranchId is { } home)
                    {
                        // A source with no branch never counts as belonging to another branch.
                        foreach (var src in refs.Where(x => x.SrcBranchId is { } b && b != home))
                        {
                            f.Block("WF_BRANCH", $"{src.SrcDocNo} belongs to another branch and cannot be used here.");
                        }
                    }

                    // ANY lets any quantity through. Every other value goes through
                    // CheckPartialAsync.
                    if (ConsumingSteps.Contains(step) && e.Partial != "ANY")
                    {
                        // [.. grp] copies the group into a list for the helper.
                        await CheckPartialAsync(conn, tx, f, e, [.. grp], refs, stepName, ct);
                    }

                    // With no MaxSplitsPerLine set, lines can be split without limit.
                    if (ConsumingSteps.Contains(step) && e.MaxSplitsPerLine is { } maxSplits)
                    {
                        // Counts the documents already made against the line, so the cap holds on the
                        // pull that would be the one too many.
                        foreach (var line in grp)
                        {
                            // Only submitted or amended targets are counted, each once per source
                            // line. Drafts, including this one while it is a draft, are not
                            // counted.
                            var every = await conn.ExecuteScalarAsync<int>(new CommandDefinition(
                                "SELECT count(DISTINCT c.target_doc_id)\r\n" +
                                "FROM doc_line_consumption c\r\n" +
                                "JOIN doc td ON td.id = c.target_doc_id AND NOT td.is_deleted AND td.status IN ('SUBMITTED','AMENDED')\r\n" +
                                "WHERE c.source_line_id = @Id AND NOT c.is_deleted",
                                new { Id = line.SrcLineId }, tx, cancellationToken: ct));
                            // Example: a cap of 2 with 2 earlier documents gives 2 + 1 > 2, so the
                            // pull is blocked.
                            if (every + 1 > maxSplits)
                            {
                                f.Block("WF_PARTIAL_POLICY",
                                    $"Line {line.LineNo}: {line.SrcDocNo} may be split into at most {maxSplits} documents; " +
                                    $"it was already split {every} time(s).");
                            }
                        }
                    }

                    // Returns are judged on their reason and their age instead of the partial and
                    // split rules.
                    if (step is "SI>SR" or "PI>PR")
                    {
                        // The header is passed so the window can count from the return's own date.
                        await CheckReturnWindowAsync(conn, tx, f, e, [.. grp], header, ct);
                    }
                }

                // Over-quantity, price and discount are judged on the live rows in both the first
                // save and an amend, so a re-save that raises the quantity without going through
                // "Create against" cannot sail past the limit.
                if (ConsumingSteps.Contains(step) && step is not ("SI>SR" or "PI>PR"))
                {
                    // Returns are left out of this test, so returning more than was invoiced is
                    // not judged here.
                    CheckOverQuantity(f, stamps, e, [.. grp], stepName);
                }

                // Price, discount, unit and serial checks run for every line of the group, on both
                // the first save and an amend.
                foreach (var line in grp)
                {
                    // A missing, zero or negative factor counts as 1.
                    decimal srcUnit = line.SrcFactor is > 0 ? line.SrcFactor.Value : 1m;
                    decimal tgtUnit = line.Factor > 0 ? line.Factor : 1m;
                    // Each rate is divided by its own line's factor, so both are compared per unit
                    // of factor 1. Example: 120 at factor 12 becomes 10, which equals a source
                    // rate of 10 at factor 1.
                    decimal ratePerSrc = Math.Round(line.Rate / tgtUnit, 4);
                    decimal srcRate = Math.Round((line.SrcRate ?? 0m) / srcUnit, 4);
                    // After rounding to four places, a gap of 0.0001 or less counts as unchanged.
                    bool rateChanged = Math.Abs(ratePerSrc - srcRate) > 0.0001m;

                    if (rateChanged)
                    {
                        // LOCKED refuses any price change. The variance setting is not looked at
                        // in this case.
                        if (e.PriceEdit == "LOCKED")
                        {
                            f.Block("WF_PRICE_LOCKED", $"Line {line.LineNo}: the price {N(line.Rate)} differs from " +
                                    $"{line.SrcDocNo} ({N(line.SrcRate ?? 0)}). Prices cannot be changed on {stepName}.");
                        }
                        else if (e.PriceEdit == "PERMISSION" && actor is not null && !actor.EffectiveCanEditPrice)
                        {
                            // A null actor is not held to the PERMISSION setting; only a known
                            // user without the price right is blocked.
                            f.Block("WF_PRICE_LOCKED", $"Line {line.LineNo}: the price {N(line.Rate)} differs from " +
                                    $"{line.SrcDocNo} ({N(line.SrcRate ?? 0)}). You do not have permission to change prices.");
                        }
                        else if (e.PriceVariancePct is { } allowedPrice)
                        {
                            // A source rate of zero has no percentage, so no variance finding is
                            // raised.
                            if (srcRate > 0m)
                            {
                                // Example: a source rate of 10 with a new rate of 11 gives +10%; a
                                // new rate of 9 gives −10%.
                                decimal overPct = (ratePerSrc - srcRate) / srcRate * 100m;
                                // UP only flags rises and DOWN only flags falls. Any other value
                                // flags both.
                                bool beyond = e.PriceVarianceDirection switch
                                {
                                    "UP" => overPct > allowedPrice,
                                    "DOWN" => -overPct > allowedPrice,
                                    _ => Math.Abs(overPct) > allowedPrice,
                                };
                                if (beyond)
                                {
                                    // The action comes from the step setting. The absolute
                                    // percentage goes into the finding under kind PRICE.
                                    f.Add(e.PriceBeyondAction!, "WF_PRICE_VARIANCE",
                                        $"Line {line.LineNo}: the price {N(line.Rate)} is {N(Math.Round(Math.Abs(overPct), 2))}% " +
                                        $"{(overPct > 0 ? "above" : "below")} {line.SrcDocNo} ({N(line.SrcRate ?? 0)}); " +
                                        $"{N(allowedPrice)}% is allowed.", "PRICE", Math.Abs(overPct));
                                }
                            }
                        }
                    }

                    // Discounts are compared as percentage points, with a missing source discount
                    // read as 0.
                    if (e.DiscountEdit == "LOCKED" &&
                        Math.Abs(line.DiscPct - (line.SrcDiscPct ?? 0m)) > 0.0001m)
                    {
                        f.Block("WF_DISCOUNT_LOCKED", $"Line {line.LineNo}: the discount {N(line.DiscPct)}% differs from " +
                                $"{line.SrcDocNo} ({N(line.SrcDiscPct ?? 0)}%). Discounts cannot be changed on {stepName}.");
                    }
                    else if (e.DiscountEdit != "LOCKED" && e.DiscountVariancePct is { } allowedDiscount)
                    {
                        // Example: a source discount of 5% against 8% on the line is 3 points.
                        // With 2 allowed, the line is flagged.
                        decimal onDisc = Math.Abs(line.DiscPct - (line.SrcDiscPct ?? 0m));
                        // The 0.0001 margin stops a gap exactly at the limit from being flagged
                        // because of rounding.
                        if (onDisc > allowedDiscount + 0.0001m)
                        {
                            f.Add(e.DiscountBeyondAction!, "WF_DISCOUNT_VARIANCE",
                                $"Line {line.LineNo}: the discount {N(line.DiscPct)}% differs from {line.SrcDocNo} " +
                                $"({N(line.SrcDiscPct ?? 0)}%) by {N(Math.Round(onDisc, 2))} points; {N(allowedDiscount)} is allowed.",
                                "DISCOUNT", onDisc);
                        }
                    }

                    // A null unit id only matches another null.
                    if (e.Uom == "SAME" && line.UomId != line.SrcUomId)
                    {
                        f.Block("WF_UOM", $"Line {line.LineNo}: the unit must stay the same as on {line.SrcDocNo}.");
                    }

                    // Only lines that carry serial numbers are checked.
                    if (e.ReturnSerialMustMatch && line.SerialNos is { Length: > 0 })
                    {
                        // Source serials are matched ignoring case. A source with no serials
                        // allows none.
                        var allowedSerials = new System.Collections.Generic.HashSet<string>(
                            line.SrcSerials ?? [], StringComparer.OrdinalIgnoreCase);
                        // At most three unknown serials are named in the message.
                        var bad = line.SerialNos.Where(s => !allowedSerials.Contains(s)).Take(3).ToList();
                        if (bad.Count > 0)
                        {
                            f.Block("WF_SERIAL", $"Line {line.LineNo}: serial number {string.Join(", ", bad)} " +
                                    $"was not on {line.SrcDocNo}.");
                        }
                    }
                }

                // This runs once for each step group and is handed every sourced line of the
                // document, not just this group's lines.
                if (!amend && e.DiscountEdit == "LOCKED")
                {
                    await CheckDocDiscountAsync(conn, tx, f, header, [.. sourced], stepName, ct);
                }
            }

            // Another open draft pulling the same source lines is reported as a warning or a block,
            // as the setting says.
            if (!amend && g.DraftReservation != "NONE" && sourced.Count > 0)
            {
                // Lines whose source line is deleted have a null SrcLineId and are left out.
                var refIds = sourced.Where(l => l.SrcLineId is not null).Select(l => l.SrcLineId!.Value).ToArray();
                // Looks for other live drafts, not this document, that reference any of the same
                // source lines.
                var others = (await conn.QueryAsync<string>(new CommandDefinition(
                    "SELECT DISTINCT d2.doc_no\r\n" +
                    "FROM doc_line l2\r\n" +
                    "JOIN doc d2 ON d2.id = l2.doc_id AND NOT d2.is_deleted AND d2.status = 'DRAFT' AND d2.id <> @DocId\r\n" +
                    "WHERE l2.ref_line_id = ANY(@Ids) AND NOT l2.is_deleted",
                    new { DocId = docId, Ids = refIds }, tx, cancellationToken: ct))).ToList();
                if (others.Count > 0)
                {
                    // BLOCK refuses the save. Any other setting that is not NONE gives a warning.
                    f.Add(g.DraftReservation == "BLOCK" ? "BLOCK" : "WARN", "WF_DRAFT_RESERVED",
                        $"{string.Join(", ", others.Take(3))} (still a draft) already uses the same open quantity.");
                }
            }

            // A delivery note or goods receipt moves no stock where the stock moves on the invoice,
            // unless the delivery note is made from an invoice.
            if (!amend)
            {
                // On an amend NoStock stays null, and ApplyStampsAsync then leaves any earlier
                // noStock key as it is.
                bool noStock = docType == "DN" && g.StockSalesMovesOn == "INVOICE"
                               || docType == "GRN" && g.StockPurchaseMovesOn == "INVOICE";
                // A delivery note with even one line pulled from an invoice always moves stock.
                if (docType == "DN" && sourced.Any(l => l.SrcDocType == "SI"))
                {
                    noStock = false;
                }
                stamps.NoStock = noStock;
            }
        }

        // ---------------------------------------------------------- purchase match
        if (docType == "PI")
        {
            // The purchase match runs for every purchase invoice, inside or outside the chain
            // block above.
            var d = r.DocType("PI");
            if (d.MatchMode != "NONE")
            {
                // The match runs on an amend too, with every line of the document.
                await CheckPurchaseMatchAsync(conn, tx, f, d, lines, amend, r, ct);
            }
        }

        // ---------------------------------------------------------- stamp + decide
        if (f.Blocks.Count > 0) { return ApiErrors.SubmitBlocked(f.Blocks); }
        // Blocks come first, so a document with both blocks and warnings only reports the blocks.
        if (!confirmWarnings && f.Warns.Count > 0) { return ApiErrors.SubmitWarning(f.Warns); }

        // Only reached when there are no blocks, and either the warnings were confirmed or there
        // are none.
        if (confirmWarnings)
        {
            // The user has already been told about these, so they go in as a note of what was allowed.
            foreach (var w in f.Warns)
            {
                // Each confirmed warning is kept as a reason and stored in wf.reasons.
                f.Reasons.Add($"{w.Message} Confirmed by the user.");
            }
        }

        // Stamps are written only on a save that passes, in the same transaction, so a later
        // rollback drops them too.
        await ApplyStampsAsync(conn, tx, docId, lines, stamps, f, ct);
        return null;
    }

    /// <summary>
    /// Clears the stamps an earlier run of the engine wrote on the document and its lines.
    /// </summary>
    static async Task ClearStampsAsync(Npgsql.NpgsqlConnection conn, Npgsql.NpgsqlTransaction tx, Guid docId, CancellationToken ct)
    {
        // Removes every GateKeys key from wf. If wf ends up empty it is dropped entirely. The
        // WHERE clause makes sure wf is an object holding at least one of the keys, so other rows
        // are not rewritten.
        await conn.ExecuteAsync(new CommandDefinition(
            "UPDATE doc\r\n" +
            "SET extra = CASE WHEN (extra->'wf') - @Keys = '{}'::jsonb THEN extra - 'wf'\r\n" +
            "                 ELSE jsonb_set(extra, '{wf}', (extra->'wf') - @Keys) END\r\n" +
            "WHERE id = @DocId AND jsonb_exists(extra, 'wf') AND jsonb_typeof(extra->'wf') = 'object' AND jsonb_exists_any(extra->'wf', @Keys)",
            new { DocId = docId, Keys = GateKeys }, tx, cancellationToken: ct));

        // noStock is only removed from drafts. A submitted document keeps the stock decision it
        // was posted with.
        await conn.ExecuteAsync(new CommandDefinition(
            "UPDATE doc\r\n" +
            "SET extra = CASE WHEN (extra->'wf') - 'noStock' = '{}'::jsonb THEN extra - 'wf'\r\n" +
            "                 ELSE jsonb_set(extra, '{wf}', (extra->'wf') - 'noStock') END\r\n" +
            "WHERE id = @DocId AND status = 'DRAFT' AND jsonb_exists(extra, 'wf') AND jsonb_typeof(extra->'wf') = 'object' AND jsonb_exists(extra->'wf', 'noStock')",
            new { DocId = docId }, tx, cancellationToken: ct));

        // Every line of the document loses its overQtyAllowance, and wf is dropped where nothing
        // else is left in it.
        await conn.ExecuteAsync(new CommandDefinition(
            "UPDATE doc_line\r\n" +
            "SET extra = CASE WHEN (extra->'wf') - 'overQtyAllowance' = '{}'::jsonb THEN extra - 'wf'\r\n" +
            "                 ELSE jsonb_set(extra, '{wf}', (extra->'wf') - 'overQtyAllowance') END\r\n" +
            "WHERE doc_id = @DocId AND jsonb_exists(extra, 'wf') AND jsonb_typeof(extra->'wf') = 'object' AND jsonb_exists(extra->'wf', 'overQtyAllowance')",
            new { DocId = docId }, tx, cancellationToken: ct));
    }

    static async Task<HeaderRow?> LoadHeaderAsync(
        Npgsql.NpgsqlConnection conn, Npgsql.NpgsqlTransaction? tx, Guid companyId, Guid docId, CancellationToken ct)
    {
        // The LEFT JOINs keep a document without a party or branch, with null codes. The date
        // comes back as yyyy-MM-dd text for the parsers in this file.
        return await conn.QuerySingleOrDefaultAsync<HeaderRow>(new CommandDefinition(
            "SELECT d.doc_type AS DocType, d.status AS Status, d.doc_no AS DocNo, d.doc_date::text AS DocDate,\r\n" +
            "       d.party_id AS PartyId, p.code AS PartyCode, p.type AS PartyType,\r\n" +
            "       d.branch_id AS BranchId, b.code AS BranchCode, d.doc_discount AS DocDiscount,\r\n" +
            "       d.extra->>'source' AS Source\r\n" +
            "FROM doc d\r\n" +
            "LEFT JOIN party p ON p.id = d.party_id\r\n" +
            "LEFT JOIN branch b ON b.id = d.branch_id\r\n" +
            "WHERE d.id = @DocId AND d.company_id = @CompanyId",
            new { DocId = docId, CompanyId = companyId }, tx, cancellationToken: ct));
    }

    /// <summary>The line's quantity in the source line's unit, so a partial test is unit-for-unit.</summary>
    static decimal InSourceUnit(LineRow l)
    {
        // A missing, zero or negative factor counts as 1 on either side.
        decimal srcUnit = l.SrcFactor is > 0 ? l.SrcFactor.Value : 1m;
        decimal tgtUnit = l.Factor > 0 ? l.Factor : 1m;
        // Equal factors return the quantity unrounded. Example: 2 at factor 12 against a source
        // factor of 1 gives 24.
        return tgtUnit == srcUnit ? l.Qty : Math.Round(l.Qty * tgtUnit / srcUnit, 4);
    }

    /// <summary>
    /// The over-quantity rule: a measured extra quantity and a hard cap, the action for anything
    /// beyond, and a record of how much extra quantity is allowed on each line so the recheck
    /// judges the same number.
    /// </summary>
    static void CheckOverQuantity(
        Findings f, Stamps stamps, DocFlowStepEffective e, List<LineRow> stepLines, string stepName)
    {
        // No tolerance, a plain block beyond and no cap: nothing here to judge.
        bool pointBlank = e.QtyTolerancePct == 0m && e.QtyBeyondAction == "BLOCK" && e.QtyHardCapPct is null;

        // Group by source line: two lines pulled from the same source line are judged together.
        var perSource = new Dictionary<Guid, decimal>();
        // Lines are taken in line order, so a running total builds up for each source line.
        foreach (var line in stepLines)
        {
            var src = line.SrcLineId!.Value;
            perSource[src] = perSource.GetValueOrDefault(src) + InSourceUnit(line);
            decimal target = perSource[src];
            decimal srcQty = line.SrcQty ?? 0m;
            // Extra = consumed by others + this document's total − source quantity. The document's
            // own earlier consumption is removed so it is not counted twice. Example: source 100,
            // consumed 60 of which 20 is this document's own, now pulling 70: 60 − 20 + 70 − 100 =
            // 10.
            decimal have = (line.SrcConsumed ?? 0m) - line.OwnConsumed + target - srcQty;

            // Quantities within the open amount, or a plain block setting with no tolerance and no
            // cap, are not judged here at all.
            if (have <= 0.0001m || pointBlank)
            {
                continue;
            }

            var howMuch = Math.Round(have, 4);
            // A source quantity of zero counts as 100% over.
            var pct = srcQty > 0 ? have / srcQty * 100m : 100m;
            // Example: 5% tolerance on 100 allows 5 extra.
            var allowance = srcQty * e.QtyTolerancePct / 100m;

            // The hard cap is checked before the tolerance and blocks whatever the beyond action
            // is. Example: a 10% cap on 100 blocks anything above 10.0001 extra.
            if (e.QtyHardCapPct is { } hardCap &&
                have > srcQty * hardCap / 100m + 0.0001m)
            {
                f.Block("WF_OVER_QTY", $"Line {line.LineNo}: {N(howMuch)} more than {line.SrcDocNo} line allows " +
                        $"({N(srcQty)}); never more than {N(hardCap)}% extra.");
                continue;
            }

            // Within the tolerance, the extra is stamped on the line and recorded only as a
            // reason, with no finding raised.
            if (have <= allowance + 0.0001m)
            {
                stamps.Allowances[line.LineId] = howMuch;
                f.Reasons.Add($"Line {line.LineNo}: {N(howMuch)} more than the open quantity of {line.SrcDocNo} " +
                              $"(within the {N(e.QtyTolerancePct)}% accepted extra quantity).");
                continue;
            }

            var msg = $"Line {line.LineNo}: {N(howMuch)} more than the open quantity of {line.SrcDocNo} " +
                      $"({N(Math.Round(pct, 2))}% over; {N(e.QtyTolerancePct)}% is accepted).";
            // The percentage goes into the finding under kind OVER_QTY.
            f.Add(e.QtyBeyondAction!, "WF_OVER_QTY", msg, "OVER_QTY", pct);
            // A warning or approval still stamps the allowance, so the next recompute accepts the
            // same extra.
            if (e.QtyBeyondAction != "BLOCK")
            {
                stamps.Allowances[line.LineId] = howMuch;
            }
        }
    }

    static async Task ApplyStampsAsync(
        Npgsql.NpgsqlConnection conn, Npgsql.NpgsqlTransaction tx, Guid docId,
        List<LineRow> lines, Stamps stamps, Findings f, CancellationToken ct)
    {
        // The save already wrote the header rows; this only adds the wf keys.
        string? curWf = await conn.ExecuteScalarAsync<string?>(new CommandDefinition(
            "SELECT (extra->'wf')::text FROM doc WHERE id = @Id",
            new { Id = docId }, tx, cancellationToken: ct));

        // A wf value that is missing or not an object starts out empty.
        var obj = JsonNode.Parse(curWf ?? "null") as JsonObject ?? new JsonObject();
        // obj stays as it was read so the comparison further down can tell whether anything
        // changed.
        var cur = (JsonObject)obj.DeepClone();
        // The gate keys are rebuilt from this run's stamps. Stamps left over from an earlier run
        // do not survive.
        foreach (var k in GateKeys) { cur.Remove(k); }

        // The step ids are stored as a JSON array of strings.
        if (stamps.MultiOk.Count > 0) { cur["multiOk"] = new JsonArray([.. stamps.MultiOk.Select(s => (JsonNode)JsonValue.Create(s)!)]); }
        if (stamps.MixedOk) { cur["mixedOk"] = true; }
        if (stamps.AllowFrom.Count > 0) { cur["allowFrom"] = new JsonArray([.. stamps.AllowFrom.Select(s => (JsonNode)JsonValue.Create(s)!)]); }
        // A null NoStock, as on an amend, leaves the stored key as it is.
        if (stamps.NoStock is { } ns)
        {
            if (ns) { cur["noStock"] = true; }
            else { cur.Remove("noStock"); }
        }
        // The exceptions object holds a count, plus one entry per kind under the name from
        // ExceptionKey.
        if (f.Exceptions.Count > 0)
        {
            var ex = new JsonObject { ["count"] = f.Exceptions.Count };
            // Kinds are written in ordinal order, so the same findings always produce the same
            // object.
            foreach (var (kind, m) in f.Exceptions.OrderBy(x => x.Key, StringComparer.Ordinal))
            {
                ex[ExceptionKey(kind)] = m;
            }
            cur["exceptions"] = ex;
        }
        // Identical reasons from several lines are stored once.
        if (f.Reasons.Count > 0) { cur["reasons"] = new JsonArray([.. f.Reasons.Distinct().Select(s => (JsonNode)JsonValue.Create(s)!)]); }

        // An unchanged wf is not rewritten. An empty one removes the key from doc.extra.
        if (!JsonNode.DeepEquals(obj, cur))
        {
            // Only rewrite when something actually changed.
            await conn.ExecuteAsync(new CommandDefinition(
                "UPDATE doc\r\n" +
                "SET extra = CASE WHEN @Wf::jsonb = '{}'::jsonb THEN COALESCE(extra, '{}'::jsonb) - 'wf'\r\n" +
                "                 ELSE jsonb_set(COALESCE(extra, '{}'::jsonb), '{wf}', @Wf::jsonb) END\r\n" +
                "WHERE id = @Id",
                new { Id = docId, Wf = cur.ToJsonString() }, tx, cancellationToken: ct));
        }

        // The allowance sits on the line too, because the line is what the next recompute reads.
        foreach (var line in lines)
        {
            // A line with no allowance this run wants 0.
            stamps.Allowances.TryGetValue(line.LineId, out var want);
            // A stored null counts as 0, so a line that had no allowance and still needs none is
            // skipped.
            if (want == (line.CurAllowance ?? 0m))
            {
                continue;
            }
            // The key is merged into the line's wf, creating extra and wf where they are missing.
            if (want > 0m)
            {
                await conn.ExecuteAsync(new CommandDefinition(
                    "UPDATE doc_line\r\n" +
                    "SET extra = jsonb_set(COALESCE(extra, '{}'::jsonb), '{wf}',\r\n" +
                    "                      COALESCE(extra->'wf', '{}'::jsonb) || jsonb_build_object('overQtyAllowance', @Value::numeric))\r\n" +
                    "WHERE id = @Id",
                    new { Id = line.LineId, Value = want }, tx, cancellationToken: ct));
            }
            else
            {
                // Drops the key, and drops wf too where nothing else is left in it.
                await conn.ExecuteAsync(new CommandDefinition(
                    "UPDATE doc_line\r\n" +
                    "SET extra = CASE WHEN (extra->'wf') - 'overQtyAllowance' = '{}'::jsonb THEN extra - 'wf'\r\n" +
                    "                 ELSE jsonb_set(extra, '{wf}', (extra->'wf') - 'overQtyAllowance') END\r\n" +
                    "WHERE id = @Id AND jsonb_exists(extra, 'wf')",
                    new { Id = line.LineId }, tx, cancellationToken: ct));
            }
        }
    }

    // ------------------------------------------------------------------ exceptions summary keys

    /// <summary>
    /// The key an exception kind is stored under in doc.extra.wf.exceptions. Keep these in step
    /// with the kinds CheckAsync raises.
    /// </summary>
    internal static string ExceptionKey(string kind) => kind switch
    {
        "OVER_QTY" => "overQtyPct",
        "PRICE" => "priceVariancePct",
        "DISCOUNT" => "discountVariancePct",
        "MATCH" => "matchVariancePct",
        "RETURN_WINDOW" => "returnDaysOver",
        "SKIP_STEP" => "skippedStep",
        _ => kind,
    };

    // ------------------------------------------------------------------ partial policy

    static async Task CheckPartialAsync(
        Npgsql.NpgsqlConnection conn, Npgsql.NpgsqlTransaction tx, Findings f, DocFlowStepEffective e,
        List<LineRow> stepLines, List<LineRow> srcDocs, string stepName, CancellationToken ct)
    {
        // Every pulled line has to take the whole open quantity; a part-take is refused.
        foreach (var line in stepLines)
        {
            // Open quantity is the source quantity less what is already consumed, with nulls read
            // as 0.
            decimal open = (line.SrcQty ?? 0m) - (line.SrcConsumed ?? 0m);
            // A take above the open quantity is refused here as well as one below it. Example: 40
            // open with 30 entered gives a block.
            if (Math.Abs(InSourceUnit(line) - open) > 0.0001m)
            {
                f.Block("WF_PARTIAL_POLICY", $"Line {line.LineNo}: {stepName} must take the whole open quantity of " +
                        $"{line.SrcDocNo} ({N(open)}); {N(line.Qty)} was entered.");
            }
        }

        // Any other value stops after the per-line test.
        if (e.Partial != "FULL_DOCUMENT")
        {
            return;
        }

        // Every open line of every source document has to come with it.
        foreach (var src in srcDocs)
        {
            // Finds every live line of the source that still has more than 0.0001 open.
            var openLines = (await conn.QueryAsync<(Guid Id, int LineNo)>(new CommandDefinition(
                "SELECT id, line_no FROM doc_line\r\n" +
                "WHERE doc_id = @Id AND NOT is_deleted AND qty - consumed_qty > 0.0001",
                new { Id = src.SrcDocId }, tx, cancellationToken: ct))).ToList();
            // The source lines this document pulls from this source document.
            var pulled = stepLines.Where(l => l.SrcDocId == src.SrcDocId).Select(l => l.SrcLineId!.Value).ToHashSet();
            // At most five missing line numbers are named in the message.
            var missing = openLines.Where(o => !pulled.Contains(o.Id)).Select(o => o.LineNo).Take(5).ToList();
            if (missing.Count > 0)
            {
                f.Block("WF_PARTIAL_POLICY", $"{stepName} must take all open lines of {src.SrcDocNo}; " +
                        $"line {string.Join(", ", missing)} of it was left out.");
            }
        }
    }

    // ------------------------------------------------------------------ return window

    static async Task CheckReturnWindowAsync(
        Npgsql.NpgsqlConnection conn, Npgsql.NpgsqlTransaction tx, Findings f, DocFlowStepEffective e,
        List<LineRow> stepLines, HeaderRow h, CancellationToken ct)
    {
        // The reason check runs even when no window is set.
        if (e.ReasonRequiredWhenLinked)
        {
            foreach (var line in stepLines.Where(l => string.IsNullOrWhiteSpace(l.Reason)))
            {
                f.Block("WF_RETURN_REASON", $"Line {line.LineNo}: a return reason is required.");
            }
        }

        // Without a window, or without a date on the return that parses, there is nothing to
        // measure.
        if (e.WindowDays is not { } days || !DateOnly.TryParseExact(h.DocDate, "yyyy-MM-dd", out var returnDate))
        {
            return;
        }
        // One line per source document, so each invoice is judged once.
        foreach (var src in stepLines.GroupBy(l => l.SrcDocId).Select(g => g.First()))
        {
            // By default the window counts from the source document's own date.
            string? from = src.SrcDate;
            if (e.WindowFrom == "DELIVERY_DATE")
            {
                // Finds the earliest delivery note or goods receipt date reachable from the
                // invoice's lines. With none found, the invoice date is used instead.
                var dn = await conn.ExecuteScalarAsync<string?>(new CommandDefinition(
                    "SELECT min(dd.doc_date)::text\r\n" +
                    "FROM doc_line il\r\nJOIN doc_line dl ON dl.id = il.ref_line_id\r\n" +
                    "JOIN doc dd ON dd.id = dl.doc_id AND dd.doc_type IN ('DN', 'GRN') AND NOT dd.is_deleted\r\n" +
                    "WHERE il.doc_id = @Id AND NOT il.is_deleted",
                    new { Id = src.SrcDocId }, tx, cancellationToken: ct));
                if (!string.IsNullOrEmpty(dn))
                {
                    from = dn;
                }
            }
            // A source date that does not parse raises no finding.
            if (DateOnly.TryParseExact(from ?? "", "yyyy-MM-dd", out var fromDate))
            {
                // Example: returned 40 days after the source with a 30-day window gives an age of
                // 40, which is flagged with measure 10.
                int age = returnDate.DayNumber - fromDate.DayNumber;
                if (age > days)
                {
                    f.Add(e.WindowBeyondAction!, "WF_RETURN_WINDOW",
                        $"{src.SrcDocNo} is {age} days old; returns are accepted within {days} days.",
                        "RETURN_WINDOW", age - days);
                }
            }
        }
    }

    // ------------------------------------------------------------------ header discount

    /// <summary>
    /// The header discount has to stay the share carried over from the sources. The figures do
    /// not have to agree penny for penny, so the tolerance has both a floor and a proportional part.
    /// </summary>
    static async Task CheckDocDiscountAsync(
        Npgsql.NpgsqlConnection conn, Npgsql.NpgsqlTransaction tx, Findings f, HeaderRow h,
        List<LineRow> stepLines, string stepName, CancellationToken ct)
    {
        // The sum, over all source documents, of each one's header discount spread over the part
        // pulled from it.
        decimal expected = 0m;
        foreach (var grp in stepLines.GroupBy(l => l.SrcDocId))
        {
            var sd = grp.First();
            // A source with no header discount adds nothing to the expected figure.
            if (sd.SrcDocDiscount is null or 0) continue;

            // The source total is qty × rate over its live lines, without unit factors or line
            // discounts.
            decimal srcAmount = await conn.ExecuteScalarAsync<decimal>(new CommandDefinition(
                "SELECT COALESCE(SUM(qty * rate), 0) FROM doc_line WHERE doc_id = @Id AND NOT is_deleted",
                new { Id = grp.Key }, tx, cancellationToken: ct));
            // A source with no positive total adds nothing, which also avoids dividing by zero.
            if (srcAmount <= 0m) continue;

            // The pulled amount uses the quantity in source units at the source rate.
            decimal amount = grp.Sum(l => InSourceUnit(l) * (l.SrcRate ?? 0m));
            // Example: a 50 discount on a source worth 1000, with 400 of it pulled, carries 20.
            expected += sd.SrcDocDiscount.Value * amount / srcAmount;
        }

        // Example: an expected 20 allows 0.20 either way; an expected 2 allows the 0.05 floor.
        decimal tolerance = Math.Max(0.05m, Math.Abs(expected) * 0.01m);
        if (Math.Abs(h.DocDiscount - expected) > tolerance)
        {
            f.Block("WF_DISCOUNT_LOCKED", $"The document discount {N(h.DocDiscount)} differs from the share carried over from " +
                    $"the source ({N(Math.Round(expected, 2))}). Discounts cannot be changed on {stepName}.");
        }
    }

    // ------------------------------------------------------------------ purchase match

    static async Task CheckPurchaseMatchAsync(
        Npgsql.NpgsqlConnection conn, Npgsql.NpgsqlTransaction tx, Findings f, DocFlowDocTypeEffective m,
        List<LineRow> lines, bool amend, DocFlowResolver r, CancellationToken ct)
    {
        // Unlike the chain checks, the match runs on an amend as well.
        var sourced = lines.Where(l => l.RefLineId is not null).ToList();
        if (sourced.Count == 0)
        {
            // The refusal uses the match action with measure 100, so it may only warn.
            if (!m.DirectPiAllowed)
            {
                f.Add(m.MatchBeyondAction, "WF_MATCH", "A purchase invoice must be matched to a purchase order or goods receipt; " +
                    "it cannot be entered on its own.", "MATCH", 100m);
            }
            // With no sourced line there is nothing to match against.
            return;
        }

        // The purchase order lines behind the goods receipts the bill was built against.
        var refIds = sourced.Where(l => l.SrcDocType == "GRN" && l.SrcRefLineId is not null)
                .Select(l => l.SrcRefLineId!.Value).ToArray();
        // The query is skipped when no line comes from a goods receipt.
        IEnumerable<MatchLine> ordLines = refIds.Length == 0
            ? []
            : await conn.QueryAsync<MatchLine>(new CommandDefinition(MatchLineSql, new { Ids = refIds }, tx, cancellationToken: ct));
        // Keyed by the purchase order line id that the goods receipt line points at.
        var ordById = ordLines.ToDictionary(x => x.Id);

        foreach (var line in sourced)
        {
            // Non-positive factors count as 1, as in the other checks.
            decimal factor = line.Factor > 0 ? line.Factor : 1m;
            // The bill's rate per unit of factor 1, so it compares with baseRate.
            decimal rate = line.Rate / factor;           // per source unit
            // The quantity is in the source line's unit, for the quantity test.
            decimal qtyBase = InSourceUnit(line);

            string? baseDocNo = null;
            decimal? baseRate = null;
            // Pulled straight from an order, the order itself is the base.
            if (line.SrcDocType == "PO")
            {
                baseDocNo = line.SrcDocNo;
                // The order's rate per unit of factor 1.
                baseRate = (line.SrcRate ?? 0m) / (line.SrcFactor is > 0 ? line.SrcFactor.Value : 1m);
            }
            else if (line.SrcDocType == "GRN" && line.SrcRefLineId is { } poLine &&
                     ordById.TryGetValue(poLine, out var ord) && ord.DocType == "PO")
            {
                // Pulled from a receipt, the order line the receipt was built from is the base.
                baseDocNo = ord.DocNo;
                // Non-positive order factors count as 1.
                baseRate = ord.Rate / (ord.Factor > 0 ? ord.Factor : 1m);
            }
            // Three-way matching needs every line pulled from a goods receipt. A line pulled
            // straight from an order is flagged and skips the quantity and price tests.
            if (m.MatchMode == "THREE_WAY" && line.SrcDocType != "GRN")
            {
                f.Add(m.MatchBeyondAction,
                    "WF_MATCH", $"Line {line.LineNo}: no goods receipt was found for this bill " +
                    $"({line.SrcDocNo}); 3-way matching needs one.", "MATCH", 100m);
                continue;
            }
            // This happens when a receipt's source is not an order, or when the line comes from
            // some other type.
            if (baseRate is null)
            {
                f.Add(m.MatchBeyondAction,
                    "WF_MATCH", $"Line {line.LineNo}: the purchase order behind {line.SrcDocNo} could not be " +
                    "found, so the price cannot be matched.", "MATCH", 100m);
                continue;
            }

            // Quantity is compared with the line's direct source, receipt or order. Example:
            // source 100 with 5% tolerance flags anything above 105.0001.
            if (line.SrcQty is { } srcQty &&
                qtyBase > srcQty * (1m + m.MatchQtyTolerancePct / 100m) + 0.0001m)
            {
                f.Add(m.MatchBeyondAction, "WF_MATCH",
                    $"Line {line.LineNo}: quantity {N(qtyBase)} is more than {line.SrcDocNo} " +
                    $"({N(srcQty)}); {N(m.MatchQtyTolerancePct)}% is allowed.", "MATCH",
                    // the over-quantity percentage, not the tolerance setting it is compared against
                    srcQty > 0 ? (qtyBase - srcQty) / srcQty * 100m : 100m);
            }

            // Only prices above the base are flagged, and a zero base is skipped. Example: a base
            // of 10 with 2% tolerance flags anything above 10.2001.
            if (baseRate > 0m &&
                rate > baseRate * (1m + m.MatchPriceTolerancePct / 100m) + 0.0001m)
            {
                // The message shows the base at the bill's factor, so it reads in the bill's own
                // unit.
                f.Add(m.MatchBeyondAction,
                    "WF_MATCH", $"Line {line.LineNo}: price {N(line.Rate)} is above {baseDocNo} " +
                    $"({N(Math.Round(baseRate.Value * factor, 4))}); {N(m.MatchPriceTolerancePct)}% is allowed.",
                    "MATCH", (rate - baseRate.Value) / baseRate.Value * 100m);
            }
        }
    }

    /// <summary>Columns the purchase match works out of: the purchase order a receipt or bill is built against.</summary>
    const string MatchLineSql =
        "SELECT pl.id AS Id, pl.qty AS Qty, pl.factor AS Factor, pl.rate AS Rate, pl.ref_line_id AS RefLineId,\r\n" +
        "       pd.doc_no AS DocNo, pd.doc_type AS DocType\r\n" +
        "FROM doc_line pl JOIN doc pd ON pd.id = pl.doc_id AND NOT pd.is_deleted\r\n" +
        "WHERE pl.id = ANY(@Ids) AND NOT pl.is_deleted";

    /// <summary>
    /// The checks a draft save runs: a switched-off step is refused, and another open draft using
    /// the same source lines is reported as the reservation setting says.
    /// </summary>
    internal static async Task<(IResult? Block, IReadOnlyList<SubmitWarningDto> Warnings)> CheckDraftSaveAsync(
        Npgsql.NpgsqlConnection conn, Npgsql.NpgsqlTransaction tx, Guid companyId, Guid docId, CancellationToken ct)
    {
        // A typed null, so both tuple members have a known type.
        var none = (IResult?)null;
        // A missing or disabled policy gives no block and no warnings.
        var policy = await LoadStoredAsync(conn, tx, companyId, ct);
        if (policy is null || !policy.Enabled)
        {
            return (none, []);
        }
        // Only drafts of chain target types are checked. Anything else passes with no findings.
        var h = await LoadHeaderAsync(conn, tx, companyId, docId, ct);
        if (h is null || h.Status != "DRAFT" || !TargetTypes.Contains(h.DocType))
        {
            return (none, []);
        }
        var r = new DocFlowResolver(policy, h.PartyCode, h.PartyType, h.BranchCode);
        // The DocId field here holds sl.id, the source line id. That is what the reservation query
        // matches against ref_line_id.
        var sources = (await conn.QueryAsync<(Guid DocId, string Type, string DocNo)>(new CommandDefinition(
            "SELECT sl.id, sd.doc_type, sd.doc_no\r\n" +
            "FROM doc_line l JOIN doc_line sl ON sl.id = l.ref_line_id AND NOT sl.is_deleted\r\n" +
            "JOIN doc sd ON sd.id = sl.doc_id AND NOT sd.is_deleted\r\n" +
            "WHERE l.doc_id = @DocId AND NOT l.is_deleted",
            new { DocId = docId }, tx, cancellationToken: ct))).ToList();
        // A draft with no sourced lines has nothing to check.
        if (sources.Count == 0)
        {
            return (none, []);
        }
        var blocks = new List<SubmitWarningDto>();
        var warns = new List<SubmitWarningDto>();
        // Grouped by step id, keeping only known steps.
        foreach (var grp in sources.GroupBy(s => s.Type + ">" + h.DocType)
                     .Where(g => DocFlowPolicyDto.StepIds.Contains(g.Key)))
        {
            // Only the OFF setting is checked on a draft save. The other step rules wait for
            // CheckAsync.
            if (r.Step(grp.Key).Mode == "OFF")
            {
                blocks.Add(new SubmitWarningDto("WF_STEP_OFF", "BLOCK",
                    $"{DocFlowResolver.TypeName(grp.Key.Split('>')[0])} to {DocFlowResolver.TypeName(h.DocType)} is switched off in Settings > Document Workflow. " +
                    $"{grp.First().DocNo} cannot be used here."));
            }
        }
        // The same reservation test as in CheckAsync, based on the global setting.
        var res = r.Global().DraftReservation;
        if (res != "NONE")
        {
            // Distinct source line ids, so a line pulled twice is only sent once.
            var ids = sources.Select(s => s.DocId).Distinct().ToArray();
            var others = (await conn.QueryAsync<string>(new CommandDefinition(
                "SELECT DISTINCT d2.doc_no\r\n" +
                "FROM doc_line l2\r\n" +
                "JOIN doc d2 ON d2.id = l2.doc_id AND NOT d2.is_deleted AND d2.status = 'DRAFT' AND d2.id <> @DocId\r\n" +
                "WHERE l2.ref_line_id = ANY(@Ids) AND NOT l2.is_deleted",
                new { DocId = docId, Ids = ids }, tx, cancellationToken: ct))).ToList();
            if (others.Count > 0)
            {
                // The finding is added to blocks or to warnings, depending on the setting.
                var finding = new SubmitWarningDto("WF_DRAFT_RESERVED",
                    res == "BLOCK" ? "BLOCK" : "WARN",
                    $"{string.Join(", ", others.Take(3))} (still a draft) already uses the same open quantity.");
                (res == "BLOCK" ? blocks : warns).Add(finding);
            }
        }
        // Warnings are returned next to a block too, so the caller gets both.
        return (blocks.Count > 0 ? ApiErrors.SubmitBlocked(blocks) : none, warns);
    }

    /// <summary>
    /// The policy's credit rule, resolved for the document's own party. Null when the engine has no say.
    /// </summary>
    internal static async Task<SubmitPolicyGuard.CreditScope?> ResolveCreditScopeAsync(
        Npgsql.NpgsqlConnection conn, Npgsql.NpgsqlTransaction tx, Guid companyId, Guid docId, CancellationToken ct)
    {
        // A missing or disabled policy leaves the credit rule to the caller.
        var policy = await LoadStoredAsync(conn, tx, companyId, ct);
        if (policy is null || !policy.Enabled)
        {
            return null;
        }
        // No header found in this company also gives null.
        var h = await LoadHeaderAsync(conn, tx, companyId, docId, ct);
        if (h is null)
        {
            return null;
        }
        // The global settings are resolved for this document's party and branch.
        var g = new DocFlowResolver(policy, h.PartyCode, h.PartyType, h.BranchCode).Global();
        // The six credit flags are copied into the guard's scope in this order.
        return new SubmitPolicyGuard.CreditScope(g.CreditAtOrder, g.CreditAtDelivery, g.CreditAtInvoice, g.CreditSkipWhenSourceChecked, g.CreditPdcInExposure, g.CreditBouncedPdc);
    }

    /// <summary>
    /// The policy's credit rule for a party given by its code. Null when the engine has no say.
    /// </summary>
    internal static async Task<SubmitPolicyGuard.CreditScope?> ResolveCreditScopeForPartyAsync(
        Npgsql.NpgsqlConnection conn, Npgsql.NpgsqlTransaction tx, Guid companyId, string partyCode, CancellationToken ct)
    {
        // A missing or disabled policy gives null, as for a document.
        var policy = await LoadStoredAsync(conn, tx, companyId, ct);
        if (policy is null || !policy.Enabled)
        {
            return null;
        }
        // The party is found by its code, ignoring case. An unknown code leaves the type null.
        string? type = await conn.ExecuteScalarAsync<string?>(new CommandDefinition(
            "SELECT type FROM party WHERE company_id = @CompanyId AND upper(code) = upper(@Code) AND NOT is_deleted LIMIT 1",
            new { CompanyId = companyId, Code = partyCode }, tx, cancellationToken: ct));
        // There is no document here, so the branch is null.
        var g = new DocFlowResolver(policy, partyCode, type, null).Global();
        return new SubmitPolicyGuard.CreditScope(g.CreditAtOrder, g.CreditAtDelivery, g.CreditAtInvoice, g.CreditSkipWhenSourceChecked, g.CreditPdcInExposure, g.CreditBouncedPdc);
    }

    /// <summary>
    /// The convert checks: a switched-off step, a closed source and an expired quotation.
    /// Null when the engine has no say.
    /// </summary>
    internal static async Task<IResult?> CheckConvertAsync(
        Npgsql.NpgsqlConnection conn, Npgsql.NpgsqlTransaction tx, Guid companyId,
        Guid sourceDocId, string sourceType, string toType, bool confirmWarnings, CancellationToken ct)
    {
        // The convert checks also step aside when the policy is missing or disabled.
        var policy = await LoadStoredAsync(conn, tx, companyId, ct);
        if (policy is null || !policy.Enabled)
        {
            return null;
        }
        // Nullable tuple, so a source that is not found in this company comes back as null.
        var row = await conn.QuerySingleOrDefaultAsync<(string DocNo, string? PartyCode, string? PartyType, string? BranchCode,
            string? ValidUntil, bool Closed)?>(new CommandDefinition(
            "SELECT d.doc_no AS DocNo, p.code AS PartyCode, p.type AS PartyType, b.code AS BranchCode,\r\n" +
            "       d.extra->>'validUntil' AS ValidUntil, COALESCE((d.extra->'wf'->>'closed')::boolean, false) AS Closed\r\n" +
            "FROM doc d LEFT JOIN party p ON p.id = d.party_id LEFT JOIN branch b ON b.id = d.branch_id\r\n" +
            "WHERE d.id = @Id AND d.company_id = @CompanyId",
            new { Id = sourceDocId, CompanyId = companyId }, tx, cancellationToken: ct));
        // A missing source has nothing to check.
        if (row is null)
        {
            return null;
        }
        // Settings are resolved for the source document's party and branch.
        var r = new DocFlowResolver(policy, row.Value.PartyCode, row.Value.PartyType, row.Value.BranchCode);
        var f = new Findings();
        // The step id is built the same way as in CheckAsync, such as "SQ>SO".
        string step = sourceType + ">" + toType;
        // A pair that is not a known step id is never refused here.
        if (DocFlowPolicyDto.StepIds.Contains(step) && r.Step(step).Mode == "OFF")
        {
            f.Block("WF_STEP_OFF", $"{DocFlowResolver.TypeName(sourceType)} to {DocFlowResolver.TypeName(toType)} is switched off in Settings > Document Workflow.");
        }
        // A closed source blocks the convert whatever the step setting is.
        if (row.Value.Closed)
        {
            f.Block("WF_SOURCE_CLOSED", $"{row.Value.DocNo} is closed. Reopen it before creating " +
                    $"{DocFlowResolver.TypeName(toType)} from it.");
        }
        // Quotation expiry follows the same rules as in CheckAsync.
        if (sourceType == "SQ")
        {
            var expiry = r.DocType("SQ").Expiry;
            // A validUntil that is missing or in another format never counts as expired. The
            // expiry day itself is still valid.
            if (expiry != "OFF"
                && DateOnly.TryParseExact(row.Value.ValidUntil ?? "", "yyyy-MM-dd", out var until)
                && until < DateOnly.FromDateTime(DateTime.Today))
            {
                // WARN gives a warning and any other value gives a block.
                f.Add(expiry == "WARN" ? "WARN" : "BLOCK", "WF_QUOTE_EXPIRED",
                    $"Quotation {row.Value.DocNo} expired on {until:yyyy-MM-dd}.");
            }
        }
        // As in CheckAsync, blocks win over warnings.
        if (f.Blocks.Count > 0)
        {
            return ApiErrors.SubmitBlocked(f.Blocks);
        }
        // Confirmed warnings are simply let through here. Nothing is written for them.
        if (!confirmWarnings && f.Warns.Count > 0)
        {
            return ApiErrors.SubmitWarning(f.Warns);
        }
        // Null lets the convert go ahead.
        return null;
    }
}
