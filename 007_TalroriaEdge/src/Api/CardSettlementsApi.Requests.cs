using System.Text.Json;
using Talroria.Edge.Domain;
using Dapper;
using Npgsql;

namespace Talroria.Edge.Api;

/// <summary>
/// POS card statements (merchant settlements) — the bank credits one statement covering many txns.
/// Each card/ward payment sweeps into clearing and waits there; matching a statement (lines, or the
/// whole statement) clears that money into a bank account and books the fees to the acquirer.
///
/// Endpoints: list, detail, doc-preview, match (lines or whole statement), match-line
/// (reclassify one line), update (edit the whole statement incl. its lines), accrue (month-end
/// fee accrual). Receipts are always cleared into the profile's/mode's BankAccount as a document
/// payment (the Payment list shows the cash leg).
/// </summary>
public static partial class CardSettlementsApi
{
    public sealed partial record UpdateRequest(
        string? StatementRef, string? StatementDate, string? ValueDate,
        string? AcquirerInvoiceNo, string? Notes, string? DifferenceReason, string? VarianceReason,
        decimal? StatementGross, decimal? StatementRefund, decimal? Fee, decimal? FeeVat,
        decimal? Chargeback, decimal? OtherDeduction, decimal? Net);

    /// <summary>
    /// Payments to clear against the statement; the same request shape serves matching chosen lines
    /// and matching the whole statement.
    /// </summary>
    public sealed record MatchRequest(List<Guid> PaymentIds);
    public sealed record ReasonRequest(string? Reason);
    /// <summary>
    /// Month names the accrual period; Preview left null or false is treated by callers as a real
    /// accrual, so only true asks for a dry run.
    /// </summary>
    public sealed record AccrualRequest(string Month, bool? Preview = null);

    // Raw one-row projection: SQL returns only the row (no multi-row combo).
    private sealed class HeaderRow
    {
        public Guid Id { get; set; }
        public Guid PaymentModeId { get; set; }
        /// <summary>
        /// Profile ids are text, not Guid, unlike the mode and acquirer ids beside them.
        /// </summary>
        public string ProfileId { get; set; } = null!;
        public Guid? AcquirerPartyId { get; set; }
        public Guid? BranchId { get; set; }
        public DateTime StatementDate { get; set; }
        public DateTime? ValueDate { get; set; }
        public decimal Gross { get; set; }
        public decimal Refund { get; set; }
        public decimal Fee { get; set; }
        public decimal FeeVat { get; set; }
        public decimal Chargeback { get; set; }
        public decimal Other { get; set; }
        public decimal Net { get; set; }
        public decimal ExpectedFee { get; set; }
        /// <summary>
        /// Difference between the booked fee and the expected fee for the statement; VarianceReason
        /// carries the explanation for it.
        /// </summary>
        public decimal FeeVariance { get; set; }
        public string Status { get; set; } = "";
        public string Source { get; set; } = "";
        public string? DifferenceReason { get; set; }
        public string? VarianceReason { get; set; }
        /// <summary>
        /// Both GL codes default to empty, not null, so a missing account shows up as an empty code
        /// rather than a null reference.
        /// </summary>
        public string BankGlCode { get; set; } = "";
        public string ClearingGlCode { get; set; } = "";
        /// <summary>
        /// Null until the statement has been matched and a clearing document exists for it.
        /// </summary>
        public Guid? DocId { get; set; }
        public string SettlementNo { get; set; } = "";
    }

    // Raw one-row context pack: mode + profile + settings (+ acquirer id) + currency/decimals.
    private sealed record Ctx(MerchantFeeSettings Settings, Guid ModeId, string ModeCode, string ModeAccount,
                               MerchantFeeProfile Profile, string BankGlCode, Guid? BankAccountId,
                               Guid? AcquirerId, string Currency, int Decimals);

    // Raw line projection SQL returns only the line row.
    private sealed partial class LineRow
    {
        public Guid Id { get; set; }
        public int LineNo { get; set; }
        public DateTime? TxnDate { get; set; }
        public decimal Gross { get; set; }
        public decimal Fee { get; set; }
        public decimal FeeVat { get; set; }
        public decimal Net { get; set; }
        public decimal ExpectedFee { get; set; }
        /// <summary>
        /// Set once the line is matched to a recorded payment; null marks a line still open for
        /// matching.
        /// </summary>
        public Guid? DocPaymentId { get; set; }
        public string? Suggested { get; set; }
        public string? CardScheme { get; set; }
        public string? CardType { get; set; }
        public string? Origin { get; set; }
        public string? Auth { get; set; }
    }
}
