/*
 * Checks one stored approval rule row, made of a criterion key, an operator and a JSON value,
 * against the facts of a single document. TryEvaluate looks the key up in Catalogue, checks the
 * operator against Operators and parses the JSON, then hands off to the text or numeric path. Each
 * path reads the document value through TextFact or NumericFact. The return value says whether the
 * row could be evaluated at all, matched says whether it fired, and error gives the reason for a
 * false return. No state is shared between calls.
 */
using System.Text.Json;

namespace Talroria.Edge.Domain;

/// <summary>
/// The fields of a document that an approval rule can be written against.
/// </summary>
public sealed record ApprovalFacts(
    string DocType,
    decimal GrandTotal,
    decimal Subtotal,
    decimal DocDiscount,
    decimal DiscountPct,
    decimal MaxLineDiscountPct,
    string Currency,
    int PaymentTermsDays,
    int LineCount,
    Guid? PartyId,
    Guid? BranchId,
    decimal PartyCreditExposurePct,
    WorkflowFacts? Workflow = null);

/// <summary>
/// Interprets a stored approval rule row of (criterion, operator, value).
/// The grammar is deliberately small: a fixed catalogue of criteria, a fixed set of operators,
/// and a value that is either a text literal or a list of them. There is no scripting and no
/// free-form arithmetic.
/// </summary>
public static class ApprovalCriteria
{
    /// <summary>
    /// These strings are the keys stored in rule rows. A key must also appear in Catalogue and in
    /// NumericFact or TextFact, or it is rejected or silently reads as zero or empty text.
    /// </summary>
    public const string GrandTotal          = "doc.grand_total";
    public const string Subtotal            = "doc.subtotal";
    public const string DocDiscountAmount   = "doc.discount_amount";
    public const string DocDiscountPct      = "doc.discount_pct";
    public const string MaxLineDiscountPct  = "line.max_discount_pct";
    public const string Currency            = "doc.currency";
    public const string PaymentTermsDays    = "doc.payment_terms_days";
    public const string LineCount           = "doc.line_count";
    public const string PartyId             = "doc.party";
    public const string BranchId            = "doc.branch";
    public const string CreditExposurePct   = "party.credit_exposure_pct";
    /// <summary>
    /// The value is read from the optional Workflow facts, and a document without them counts as
    /// having zero exceptions.
    /// </summary>
    public const string WorkflowExceptionCount = "wf.exception_count";

    /// <summary>Whether the criterion is the workflow exception count, the one that handles workflow exceptions.</summary>
    public static bool IsWorkflowKey(string criterionKey) => criterionKey == WorkflowExceptionCount;

    /// <summary>Whether the criterion is numeric or textual — the operators allowed differ.</summary>
    public static readonly IReadOnlyDictionary<string, ApprovalCriterionKind> Catalogue =
        new Dictionary<string, ApprovalCriterionKind>(StringComparer.Ordinal)
        {
            [GrandTotal]         = ApprovalCriterionKind.Money,
            [Subtotal]           = ApprovalCriterionKind.Money,
            [DocDiscountAmount]  = ApprovalCriterionKind.Money,
            [DocDiscountPct]     = ApprovalCriterionKind.Percent,
            [MaxLineDiscountPct] = ApprovalCriterionKind.Percent,
            [Currency]           = ApprovalCriterionKind.Text,
            [PaymentTermsDays]   = ApprovalCriterionKind.Number,
            [LineCount]          = ApprovalCriterionKind.Number,
            [PartyId]            = ApprovalCriterionKind.Id,
            [BranchId]           = ApprovalCriterionKind.Id,
            [CreditExposurePct]  = ApprovalCriterionKind.Percent,
            [WorkflowExceptionCount] = ApprovalCriterionKind.Number,
        };

    /// <summary>
    /// Matching is ordinal and case-sensitive, so a row stored with "gt" is rejected as an unknown
    /// operator.
    /// </summary>
    public static readonly IReadOnlySet<string> Operators = new HashSet<string>(
        ["GT", "GTE", "LT", "LTE", "EQ", "NEQ", "IN"], StringComparer.Ordinal);

    /// <summary>
    /// Decides whether one stored rule row is satisfied by a document's facts. A row naming a
    /// criterion this version does not know evaluates to <c>false</c> — the rule does not fire
    /// — and <paramref name="error"/> says why, so the caller can log it without it taking the
    /// submission down.
    /// </summary>
    public static bool TryEvaluate(
        string criterionKey, string op, string valueJson, ApprovalFacts facts,
        out bool matched, out string? error)
    {
        // Both outputs are set first, so every early return leaves matched false.
        matched = false;
        error = null;

        if (!Catalogue.TryGetValue(criterionKey, out var kind))
        {
            error = $"approval criterion '{criterionKey}' is not known to this version of Talroria";
            return false;
        }

        if (!Operators.Contains(op))
        {
            error = $"approval criterion '{criterionKey}' uses an unknown operator '{op}'";
            return false;
        }

        JsonElement value;
        try
        {
            // The parsed document is disposed when this block ends, so the root is cloned to keep
            // the value usable afterwards.
            using var document = JsonDocument.Parse(valueJson);
            value = document.RootElement.Clone();
        }
        catch (JsonException)
        {
            error = $"approval criterion '{criterionKey}' has a value that is not valid JSON";
            return false;
        }

        // Text and Id criteria take the text path, which compares ids as GUID strings. Money,
        // Percent and Number criteria take the numeric path.
        return kind is ApprovalCriterionKind.Text or ApprovalCriterionKind.Id
            ? TryEvaluateText(criterionKey, op, value, facts, out matched, out error)
            : TryEvaluateNumeric(criterionKey, op, value, facts, out matched, out error);
    }

    private static bool TryEvaluateNumeric(
        string key, string op, JsonElement value, ApprovalFacts facts,
        out bool matched, out string? error)
    {
        matched = false; error = null;

        var actual = NumericFact(key, facts);

        if (op == "IN")
        {
            if (value.ValueKind != JsonValueKind.Array)
            {
                error = $"approval criterion '{key}' uses IN but its value is not a list";
                return false;
            }
            // The loop stops at the first match, so later entries are not checked. With an actual
            // value of 3, [1,3,"x"] matches, while [1,"x",3] fails with an error before 3 is
            // reached.
            foreach (var entry in value.EnumerateArray())
            {
                if (!TryDecimal(entry, out var candidate))
                {
                    error = $"approval criterion '{key}' has a non-numeric entry in its list";
                    return false;
                }
                // The comparison is on decimal values, so a list entry of 100.00 matches a fact of
                // 100.
                if (candidate == actual) { matched = true; break; }
            }
            return true;
        }

        // A JSON number or a numeric string both work here, so either 1500 or "1500" compares
        // against a total of 1500.
        if (!TryDecimal(value, out var expected))
        {
            error = $"approval criterion '{key}' expects a number";
            return false;
        }

        matched = op switch
        {
            "GT"  => actual > expected,
            "GTE" => actual >= expected,
            "LT"  => actual < expected,
            "LTE" => actual <= expected,
            "EQ"  => actual == expected,
            "NEQ" => actual != expected,
            _ => false,
        };
        return true;
    }

    private static bool TryEvaluateText(
        string key, string op, JsonElement value, ApprovalFacts facts,
        out bool matched, out string? error)
    {
        matched = false; error = null;

        // A missing party, branch or currency reads as empty text. A NEQ rule against a specific
        // id therefore matches a document that has no party at all.
        var actual = TextFact(key, facts);

        if (op == "IN")
        {
            if (value.ValueKind != JsonValueKind.Array)
            {
                error = $"approval criterion '{key}' uses IN but its value is not a list";
                return false;
            }
            foreach (var entry in value.EnumerateArray())
            {
                if (entry.ValueKind != JsonValueKind.String)
                {
                    error = $"approval criterion '{key}' has a non-text entry in its list";
                    return false;
                }
                // Text is compared case-insensitively. The standard GUID text is lowercase with
                // hyphens, so an uppercase id in the rule still matches, but a braced form does
                // not.
                if (string.Equals(entry.GetString(), actual, StringComparison.OrdinalIgnoreCase))
                {
                    matched = true;
                    break;
                }
            }
            return true;
        }

        // Ordering operators such as GT have no meaning for text, so they are reported as an error
        // rather than evaluated.
        if (op is not ("EQ" or "NEQ"))
        {
            error = $"approval criterion '{key}' is text and supports only EQ, NEQ and IN";
            return false;
        }

        // Unlike the numeric path, a single text value must be a JSON string, so a bare number
        // such as 978 is rejected.
        if (value.ValueKind != JsonValueKind.String)
        {
            error = $"approval criterion '{key}' expects text";
            return false;
        }

        var equal = string.Equals(value.GetString(), actual, StringComparison.OrdinalIgnoreCase);
        matched = op == "EQ" ? equal : !equal;
        return true;
    }

    /// <summary>
    /// Integer facts such as payment terms and line count are widened to decimal, so a rule value
    /// of 30 or 30.0 compares the same.
    /// </summary>
    private static decimal NumericFact(string key, ApprovalFacts f) => key switch
    {
        GrandTotal         => f.GrandTotal,
        Subtotal           => f.Subtotal,
        DocDiscountAmount  => f.DocDiscount,
        DocDiscountPct     => f.DiscountPct,
        MaxLineDiscountPct => f.MaxLineDiscountPct,
        PaymentTermsDays   => f.PaymentTermsDays,
        LineCount          => f.LineCount,
        CreditExposurePct  => f.PartyCreditExposurePct,
        WorkflowExceptionCount => f.Workflow?.ExceptionCount ?? 0,
        _ => 0m,
    };

    private static string TextFact(string key, ApprovalFacts f) => key switch
    {
        Currency  => f.Currency ?? "",
        PartyId   => f.PartyId?.ToString() ?? "",
        BranchId  => f.BranchId?.ToString() ?? "",
        _ => "",
    };

    /// <summary>
    /// TryGetDecimal fails for numbers too large for decimal. Strings are parsed with the invariant
    /// culture and NumberStyles.Number, which accepts "1,500.50" as 1500.50. Any other JSON kind
    /// sets the output to zero and yields false, because the assignment's result 0 never equals 1.
    /// </summary>
    private static bool TryDecimal(JsonElement element, out decimal value) => element.ValueKind switch
    {
        JsonValueKind.Number => element.TryGetDecimal(out value),
        JsonValueKind.String => decimal.TryParse(element.GetString(),
            System.Globalization.NumberStyles.Number,
            System.Globalization.CultureInfo.InvariantCulture, out value),
        _ => (value = 0m) == 1m,
    };
}
