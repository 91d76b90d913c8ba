/// The amendment/reversal audit trail — composable, pure functions. The in-app trail and the
/// statement hooks both render through these, so the UI view and the printed trail can never drift.
namespace Talroria.Edge.Reports;

using System.Text.RegularExpressions;

internal static partial class AmendTrail
{
  public const string KindOriginal = "ORIGINAL";
  public const string KindAmendment = "AMENDMENT";
  public const string KindReversal = "REVERSAL";
  public const string KindCancellation = "CANCELLATION";
  public const string KindAdjustment = "ADJUSTMENT";
  public const string KindNet = "NET";
  public const string AdvanceText = "Advance applied (VAT reversed)";
  public const string DiscountText = "Discount VAT adjustment";

  public static string StateName(int amendment)
  {
    return amendment > 0 ? $"A{amendment}" : "Original";
  }

  private static bool Returns(string docType) => docType is "SR" or "PR" or "CN";

  /// A row of a document's POSTING HISTORY. The superseded-row rules are resolved in the pure
  /// LabelRows step; the caller only maps each row in.
  public readonly record struct Input(
    string DocId, string DocNo, string DocType, int AmendSeq, string Status,
    DateTime PostedAt, string RowId, string Key, decimal A, decimal B, bool? IsReversal);

  /// One row's expanded meaning: what KIND of version it is, its EVENT NUMBER in that document's
  /// history, what it says, the NUMBER it was posted under, whether it is a reversal, and whether it
  /// is a SUPERSEDED posting — one replaced by a later reversal of its key. Special is the tax note
  /// (advance / discount VAT) attached to a non-reversal row.
  public readonly record struct PostingLabel(string Kind, int EventNo, string Text, string NoAtPost,
    bool Reversal, bool Superseded, string Special);

  /// Labels a document's POSTING HISTORY — independent of status. Rows are grouped per document
  /// into posted state groups (same DocId + PostedAt), in posting order. A row is a reversal when
  /// its IsReversal flag says so; without a flag it is one when, in a later state, its key already
  /// has active rows summing to the EXACT opposite non-zero amount (each key matched at most once
  /// per state). A reversal supersedes every still-active row of its key. A reversal in the last
  /// state of a CANCELLED document whose last state holds no non-reversal row is a cancellation.
  /// detectAdvance (default OFF) adds the advance / discount explanation to the text of the
  /// non-reversal rows whose sign runs the tax way for their document type.
  public static PostingLabel[] LabelRows(IReadOnlyList<Input> rows, bool detectAdvance = false)
  {
    PostingLabel[] labels = new PostingLabel[rows.Count];
    (string kind, int eventNo, string text, string noAtPost)[] raw = new (string, int, string, string)[rows.Count];
    var superseded = new bool[rows.Count];
    var reversal = new bool[rows.Count];
    foreach (var g in Enumerable.Range(0, rows.Count).GroupBy(i => rows[i].DocId))
    {
      // The RowId tie-break gives rows with the same PostedAt a stable order, so which of two
      // identical opposite rows claims the key does not depend on input order.
      List<int> states = [.. g.OrderBy(i => rows[i].PostedAt).ThenBy(i => rows[i].RowId, StringComparer.Ordinal)];
      List<IGrouping<DateTime, int>> byTime = [.. states.GroupBy(i => rows[i].PostedAt).OrderBy(g => g.Key)];
      var active = new List<int>();
      for (var gi = 0; gi < byTime.Count; gi++)
      {
        HashSet<string> used = [];
        HashSet<string> reversalKeys = [];
        foreach (var i in byTime[gi])
        {
          var x = rows[i];
          // An explicit IsReversal flag wins over amount matching; null falls back to HasOpposite,
          // which never fires in the first state.
          reversal[i] = x.IsReversal ?? HasOpposite();
          if (reversal[i]) reversalKeys.Add(x.Key);
          bool HasOpposite()
          {
            if (gi <= 0)
            {
              return false;
            }

            var (A, B, any) = (0m, 0m, false);
            foreach (var a in active)
            {
              var prev = rows[a];
              if (prev.Key == x.Key) { (A, B, any) = (A + prev.A, B + prev.B, true); }
            }

            // Sums the key's still-active rows, so a reversal of a key posted twice must negate
            // the total, e.g. active 100 and 50 are reversed only by -150. used.Add runs last, so
            // only a matching row claims the key and a second exact opposite in the same state
            // stays a non-reversal.
            return any && (A != 0 || B != 0) && x.A == -A && x.B == -B && used.Add(x.Key);
          }
        }

        // a reversal in this state supersedes every still-active row of its key
        foreach (var l in active.Where(l => reversalKeys.Contains(rows[l].Key)).ToList())
        {
          superseded[l] = true;
          active.Remove(l);
        }

        bool hasAmendment = byTime[gi].Any(i => !reversal[i]);
        bool isLastGroup = gi == byTime.Count - 1;
        foreach (var i in byTime[gi])
        {
          var x = rows[i];
          if (!reversal[i])
          {
            active.Add(i);
            // The state index is the event number; a state past the row's AmendSeq is labelled an
            // adjustment and keeps the posted number instead of a /A suffix.
            raw[i] = gi == 0
              ? (KindOriginal, 0, "Original", NoAt(x.DocNo, 0))
              : gi <= x.AmendSeq
                ? (KindAmendment, gi, $"Amendment A{gi}", NoAt(x.DocNo, gi))
                : (KindAdjustment, gi, "Adjustment", x.DocNo);
          }
          else
          {
            // A reversal undoes the state before it, so the reversal in state 2 reads "Reversal of
            // A1" under number X/A1.
            var prior = Math.Max(0, gi - 1);
            // Only the last state, of a cancelled document, and only when that state re-posts
            // nothing, reads as a cancellation; a reversal followed by new rows is an amendment.
            var cancelGroup = isLastGroup && !hasAmendment &&
              string.Equals(x.Status, "CANCELLED", StringComparison.OrdinalIgnoreCase);
            raw[i] = cancelGroup
              ? (KindCancellation, gi, $"Cancellation (reverses {StateName(prior)})", NoAt(x.DocNo, prior))
              : (KindReversal, gi, $"Reversal of {StateName(prior)}", NoAt(x.DocNo, prior));
          }
        }

        foreach (var i in byTime[gi])
        {
          var x = rows[i];
          var special = "";
          if (detectAdvance && !reversal[i])
          {
            var sign = x.A != 0 ? Math.Sign(x.A) : Math.Sign(x.B);
            // Returns (SR, PR, CN) run the opposite sign, so a positive amount there and a
            // negative amount elsewhere counts as the tax direction; a zero row never matches.
            var taxCol = sign != 0 && (Returns(x.DocType) ? sign > 0 : sign < 0);
            if (taxCol)
            {
              special = x.DocType is "SI" or "POS" or "PI" or "JV" ? AdvanceText
                : x.DocType is "RV" or "PV" ? DiscountText : "";
            }
          }

          var (kind, eventNo, text, noAtPost) = raw[i];
          labels[i] = new PostingLabel(kind, eventNo, special.Length > 0 ? $"{text} · {special}" : text,
            noAtPost, reversal[i], false, special);
        }
      }
    }

    // Superseded is applied after all states, because a row's label is built in its own state and
    // only a later state can supersede it.
    for (var i = 0; i < rows.Count; i++)
    {
      if (superseded[i])
      {
        labels[i] = labels[i] with { Superseded = true };
      }
    }

    return labels;
  }

  /// The event text of a row of an amended document on a NON-history statement — "Cancelled" for a
  /// cancelled document, "Amended (A<n>)" for an amendment. Empty for any other state.
  public static string NetText(int amendSeq, string status) =>
    string.Equals(status, "CANCELLED", StringComparison.OrdinalIgnoreCase) ? "Cancelled"
    : amendSeq > 0 ? $"Amended (A{amendSeq})" : "";

  /// The shared statement run: only documents holding a reversal row are touched. History mode
  /// writes each touched row's trail text and number into Event and keeps every row. Otherwise
  /// reversal and superseded rows are dropped wherever they net to zero per document and account,
  /// and the remaining rows of those documents carry the NetText.
  public static List<T> ShapeStatement<T>(List<T> rows, bool history) where T : class, IStatementRow
  {
    // Documents without any flagged reversal row pass through untouched, and the same list is
    // returned.
    var amended = rows.Where(r => r.IsReversal).Select(r => r.DocId).ToHashSet(StringComparer.Ordinal);
    if (amended.Count == 0)
    {
      return rows;
    }

    var touched = rows.Where(r => amended.Contains(r.DocId)).ToList();
    // Only debit minus credit is matched, keyed by account, so a reversal must hit the same
    // account with the exact opposite net amount.
    var labels = LabelRows(touched.Select(r => new Input(r.DocId, r.DocNo, r.DocType, r.AmendSeq, r.Status,
      r.PostedAt, r.RowId, r.AccountId, r.Debit - r.Credit, 0m, r.IsReversal)).ToList());
    if (history)
    {
      for (var i = 0; i < touched.Count; i++)
      {
        // History mode keeps every row and mutates Event in place on the caller's objects.
        touched[i].Event = $"{labels[i].Text} ({labels[i].NoAtPost})";
      }

      return rows;
    }

    // Reference equality keeps two rows with equal values from collapsing into one entry.
    var dropped = new HashSet<T>(ReferenceEqualityComparer.Instance);
    for (var i = 0; i < touched.Count; i++)
    {
      if (labels[i].Reversal || labels[i].Superseded)
      {
        dropped.Add(touched[i]);
      }
    }

    // a set that does not net to zero per document and account stays visible
    foreach (var set in dropped.GroupBy(r => $"{r.DocId}|{r.AccountId}").ToList())
    {
      // A dropped set that leaves a non-zero balance for the document and account is restored
      // whole, so hiding rows never changes a statement total.
      if (set.Sum(r => r.Debit - r.Credit) != 0)
      {
        foreach (var r in set)
        {
          dropped.Remove(r);
        }
      }
    }

    var shaped = new List<T>(rows.Count);
    foreach (var r in rows)
    {
      if (dropped.Contains(r))
      {
        continue;
      }

      if (amended.Contains(r.DocId))
      {
        // Every kept row of a touched document is overwritten, including rows that were never
        // superseded; a document neither cancelled nor amended gets an empty text.
        r.Event = NetText(r.AmendSeq, r.Status);
      }

      shaped.Add(r);
    }

    return shaped;
  }

  /// A statement row ShapeStatement can label and net.
  public interface IStatementRow
  {
    string DocId { get; }
    string AccountId { get; }
    bool IsReversal { get; }
    DateTime PostedAt { get; }
    int AmendSeq { get; }
    string Status { get; }
    string DocType { get; }
    string RowId { get; }
    string DocNo { get; set; }
    decimal Debit { get; set; }
    decimal Credit { get; set; }
    string Event { get; set; }
  }
}
