/*
 * Builds a fixed list that describes each document-flow setting: its scope, key, display label,
 * help text and value type, plus the allowed values for choice settings. Three private factory
 * methods each set the scope string and pass the other arguments to the DocFlowKeyInfo
 * constructor, so every entry in the list goes through one of them. Choice entries take their
 * allowed values from collections on DocFlowPolicyDto, turned into arrays with ToArray, so their
 * options are defined in that class and not repeated here. The list is built once, during type
 * initialization, and is exposed only through a getter as a read-only list.
 */
using System.Linq;

namespace Talroria.Contracts
{
    /// <summary>
    /// The class keeps no state except the All list. Its initializer calls the helpers in the order
    /// the entries are written: settings for each step come first, then the per-document-type
    /// closing and purchase-matching settings, then the global ones. Four type strings occur:
    /// "enum", "bool", "int" and "percent". Every "enum" entry passes a values array, and every
    /// other entry leaves values out. Keys are literal strings and nothing here checks that they
    /// are unique. The current list repeats no key, so any new entry needs a key that is not
    /// already in the list.
    /// </summary>
    public static class DocFlowCatalogue
    {
        /// <summary>
        /// Creates an entry with scope "step". Of the three helpers, only this one has a gated
        /// parameter; D and G always pass false. Both values and gated are optional. When they are
        /// left out, the constructor gets null for values and false for gated, and every bool, int
        /// and percent entry in the list relies on this. For example, S("maxDocuments", label,
        /// help, "int") reaches the constructor as ("step", "maxDocuments", label, help, "int",
        /// null, false). An enum entry such as "mode" passes DocFlowPolicyDto.Modes.ToArray() as
        /// values, and gated still defaults to false.
        /// </summary>
        private static DocFlowKeyInfo S(string key, string label, string help, string type, string[] values = null, bool gated = false)
            => new DocFlowKeyInfo("step", key, label, help, type, values, gated);

        /// <summary>
        /// Creates an entry with scope "docType". In the list this covers closing, backorders,
        /// locking the source, quotation expiry and purchase matching. The signature has no gated
        /// parameter and the call always passes false, so an entry made here can never carry a true
        /// gated flag, whatever the constructor would accept. As in S, values defaults to null:
        /// "closeAfterDays" ends up as ("docType", "closeAfterDays", label, help, "int", null,
        /// false), while "matchMode" passes the array from DocFlowPolicyDto.MatchModes. To move a
        /// setting between step and document-type scope, change which helper is called; no string
        /// needs editing.
        /// </summary>
        private static DocFlowKeyInfo D(string key, string label, string help, string type, string[] values = null)
            => new DocFlowKeyInfo("docType", key, label, help, type, values, false);

        /// <summary>
        /// Creates an entry with scope "global". It has the same shape as D: gated is always false
        /// and values defaults to null. In the list this covers draft reservation, credit checks,
        /// where stock moves for sales and purchases, and pulling from another branch. For example,
        /// G("creditBouncedPdc", label, help, "enum", DocFlowPolicyDto.BouncedPdcs.ToArray())
        /// reaches the constructor as ("global", "creditBouncedPdc", label, help, "enum", that
        /// array, false), and the bool entry "crossBranchPull" reaches it with null values. The
        /// three helpers differ only in the scope string and whether gated can be set, so each new
        /// setting must use the helper that matches its scope.
        /// </summary>
        private static DocFlowKeyInfo G(string key, string label, string help, string type, string[] values = null)
            => new DocFlowKeyInfo("global", key, label, help, type, values, false);

        /// <summary>
        /// The catalogue: one entry per setting the admin UI offers.
        /// </summary>
        public static System.Collections.Generic.IReadOnlyList<DocFlowKeyInfo> All { get; } = new[]
        {
            // ── Step required (any document) ─────────────────────────────
            S("mode", "Step", "Required: the next document must be made from this one. Optional: it can be, but need not be. Off: this link is not used at all.", "enum", DocFlowPolicyDto.Modes.ToArray()),
            S("multiSource", "Merge several documents", "Allow several documents of the same customer or supplier to go into one new document (for example several customer orders into one delivery note or invoice). The documents must have the same party and currency.", "bool"),
            S("mixedSourceTypes", "Mix document types", "Allow lines from different kinds of document (for example order lines and delivery lines) in one invoice.", "bool"),
            S("sameBranch", "Merge only from the same branch", "When merging, all documents must belong to one branch.", "bool"),
            S("sameWarehouse", "Merge only from the same warehouse", "When merging, all documents must use one warehouse.", "bool"),
            S("sameTerms", "Merge only with the same payment terms", "When merging, all documents must have the same credit days.", "bool"),
            S("samePriceList", "Merge only with the same price list", "When merging, all documents must use the same price list.", "bool"),
            S("sameSalesman", "Merge only for the same salesman", "When merging, all documents must have the same salesman.", "bool"),
            S("sameLocation", "Merge only for the same site", "When merging, all documents must be for the same delivery site or location.", "bool"),
            S("maxDateSpreadDays", "Merge documents at most N days apart", "Empty means any. The oldest and newest document may be at most this many days apart.", "int"),
            S("maxDocuments", "Merge at most N documents", "Empty means any number.", "int"),
            S("partial", "Partial quantities", "Any: take what you need. Whole lines: each line must take the full open quantity. Whole document: every open line must be taken in full.", "enum", DocFlowPolicyDto.Partials.ToArray()),
            S("maxSplitsPerLine", "Most parts per line", "How many separate documents one source line may be split into. Empty means no limit.", "int"),
            S("qtyTolerancePct", "Extra quantity accepted (%)", "Percent of the original quantity that may be taken above the open balance. The reason is written on the new document.", "percent"),
            S("qtyBeyondAction", "Beyond the accepted extra quantity", "What happens above the accepted band: Block, Warn, or ask a manager (an approval rule on \"Workflow exception\" is needed).", "enum", DocFlowPolicyDto.Actions.ToArray()),
            S("qtyHardCapPct", "Never more than (%)", "Above this nothing is allowed, not even with approval.", "percent"),
            S("priceOnPull", "Price on the new document", "Source: copy the price from the source document. Refresh: take the current price list price.", "enum", DocFlowPolicyDto.PriceOnPulls.ToArray()),
            S("priceEdit", "Who may change the price", "Free: anyone. Permitted users: only users allowed to edit prices. Locked: nobody; the price stays as on the source document.", "enum", DocFlowPolicyDto.PriceEdits.ToArray()),
            S("priceVariancePct", "Price difference accepted (%)", "How far the price may differ from the source document before the next setting applies. Empty means no check.", "percent"),
            S("priceVarianceDirection", "Which price differences count", "Up: only higher prices. Down: only lower. Both.", "enum", DocFlowPolicyDto.Directions.ToArray()),
            S("priceBeyondAction", "Beyond the accepted price difference", "Warn lets the user confirm; Block stops the document.", "enum", DocFlowPolicyDto.Actions.ToArray()),
            S("discountEdit", "Who may change the discount", "Locked: line discounts and the document discount must stay as carried over from the source.", "enum", DocFlowPolicyDto.DiscountEdits.ToArray()),
            S("discountVariancePct", "Discount difference accepted (points)", "How many percentage points the line discount may differ from the source document. Empty means no check.", "percent"),
            S("discountBeyondAction", "Beyond the accepted discount difference", "Warn lets the user confirm; Block stops the document; Ask a manager raises an approval.", "enum", DocFlowPolicyDto.Actions.ToArray()),
            S("skipAction", "When a Required step is skipped", "Block (today): the document cannot be entered on its own. Ask a manager: it can be, with an approval (an approval rule on \"Workflow exception\" is needed).", "enum", DocFlowPolicyDto.SkipActions.ToArray()),
            S("everyLineSourced", "Every line must come from a source", "Off (today): a Required link is met when at least one line comes from the source document, and the other lines may be typed in. On: every line must be pulled from a source document; a typed-in line is treated as a skipped step.", "bool"),
            S("carryLpo", "Copy customer LPO number and date", "Fill these in on the new document.", "bool"),
            S("carryLocation", "Copy site / location", "Fill this in on the new document.", "bool"),
            S("carryNotes", "Copy notes", "Fill the notes in on the new document.", "bool"),
            S("carryTerms", "Copy payment terms", "Fill the credit days in on the new document.", "bool"),
            S("carrySalesman", "Copy salesman", "Fill the salesman in on the new document.", "bool"),
            S("carryDimensions", "Copy cost, job and project centres", "Fill the analysis centres in on the new document.", "bool"),
            S("carryManualRef", "Copy manual reference", "Fill the manual reference in on the new document.", "bool"),
            S("carryDocDiscount", "Copy the document discount", "Carry the part of the document discount that belongs to the pulled quantity.", "bool"),
            S("carrySerial", "Copy serial numbers", "Copy: serial numbers come with the line. None: enter them again.", "enum", DocFlowPolicyDto.Serials.ToArray()),
            S("carryBatchExpiry", "Copy batch and expiry", "Fill the batch number and expiry date in on the new document.", "bool"),
            S("uom", "Unit of measure", "Same: the line must keep the unit of the source line.", "enum", DocFlowPolicyDto.Uoms.ToArray()),
            S("returnSerialMustMatch", "Returned serial must match", "A returned serial number must be one that was on the invoice line (returns only).", "bool"),
            S("windowDays", "Return window (days)", "Returns are accepted this many days after the invoice. Empty means no limit (returns only).", "int"),
            S("windowFrom", "Return window counts from", "The invoice date or the delivery date.", "enum", DocFlowPolicyDto.WindowFroms.ToArray()),
            S("windowBeyondAction", "After the return window", "Warn lets the user confirm; Block stops the return.", "enum", DocFlowPolicyDto.Actions.ToArray()),
            S("reasonRequiredWhenLinked", "Reason required on every return line", "Today only a return that is not linked to an invoice needs a reason.", "bool"),

            // ── Closing ───────────────────────────────────────────────────
            D("closeAuto", "Closing", "Automatic when fully used (today). Manual only. Or automatically after some days without movement.", "enum", DocFlowPolicyDto.CloseAutos.ToArray()),
            D("closeAfterDays", "Close after N days", "Days since the last movement or the document date.", "int"),
            D("shortCloseAllowed", "Allow closing with open quantity", "A user with the cancel right may close an order that will not be completed. The open quantity then disappears from pickers and pending reports.", "bool"),
            D("closeReasonRequired", "Reason required to close", "The person closing must type a reason.", "bool"),
            D("reopenAllowed", "Allow reopening", "A closed document can be opened again.", "bool"),
            D("backorder", "After a partial delivery or receipt", "Leave the rest open (today), ask, or close the remainder automatically.", "enum", DocFlowPolicyDto.Backorders.ToArray()),
            D("lockSource", "Lock the source once used", "After first use, the order cannot be changed while another document is created from it.", "enum", DocFlowPolicyDto.LockSources.ToArray()),
            D("expiry", "Expired quotations", "What to do when someone makes an order or invoice from a quotation past its valid-until date (quotations only).", "enum", DocFlowPolicyDto.Expiries.ToArray()),

            // ── Purchasing match (purchase invoices) ──────────────────────
            D("matchMode", "Purchase matching", "None. 2-way: bill against the purchase order. 3-way: bill against the goods receipt and the purchase order (purchase invoices only).", "enum", DocFlowPolicyDto.MatchModes.ToArray()),
            D("matchQtyTolerancePct", "Matching: quantity difference accepted (%)", "How much more than ordered or received may be billed.", "percent"),
            D("matchPriceTolerancePct", "Matching: price difference accepted (%)", "How much above the purchase order price may be billed.", "percent"),
            D("matchBeyondAction", "Matching: beyond the accepted difference", "Warn lets the user confirm; Block stops the bill.", "enum", DocFlowPolicyDto.Actions.ToArray()),
            D("directPiAllowed", "Allow bills with no order or receipt", "When matching is on, a purchase invoice entered on its own is blocked unless this is on.", "bool"),

            // ── Global ────────────────────────────────────────────────────
            G("draftReservation", "Two drafts on the same open quantity", "None (today). Warn or block when a second draft pulls quantity that another unfinished draft already uses.", "enum", DocFlowPolicyDto.Reservations.ToArray()),

            G("creditAtOrder", "Check credit on a Sales Order", "On (today): the credit limit and overdue rules also apply to a sales order.", "bool"),
            G("creditAtDelivery", "Check credit on a Delivery Note", "On (today): the credit limit and overdue rules also apply to a delivery note.", "bool"),
            G("creditAtInvoice", "Check credit on a Sales Invoice", "On (today): the credit limit and overdue rules apply to a sales invoice.", "bool"),
            G("creditSkipWhenSourceChecked", "Skip the limit test when the order was already checked", "A delivery note or invoice made from an order does not test the credit limit again (overdue invoices are still tested).", "bool"),
            G("creditPdcInExposure", "Count cheques in hand as still owed", "Post-dated cheques received but not yet cleared are added to what the customer owes when the credit limit is tested.", "bool"),
            G("creditBouncedPdc", "Customer with a returned cheque", "Off: no test. Warn or Block when the customer has a returned (bounced) cheque.", "enum", DocFlowPolicyDto.BouncedPdcs.ToArray()),
            G("stockSalesMovesOn", "Stock leaves the shelf on", "Delivery (today): the delivery note moves the stock. Invoice: a delivery note is only a record and the invoice moves the stock.", "enum", DocFlowPolicyDto.SalesMoves.ToArray()),
            G("stockPurchaseMovesOn", "Stock comes in on", "Receipt (today): the goods receipt moves the stock. Invoice: a goods receipt is only a record and the bill moves the stock.", "enum", DocFlowPolicyDto.PurchaseMoves.ToArray()),
            G("crossBranchPull", "Pull documents from another branch", "Off: a document can only be made from documents of its own branch.", "bool"),
        };
    }
}
