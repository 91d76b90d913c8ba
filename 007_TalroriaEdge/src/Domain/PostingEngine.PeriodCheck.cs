/*
 * Checks that a document's date falls in an open fiscal year, and provides helpers that read
 * values from JSON properties and compute shares for posting. The period check runs its queries,
 * and any override row, on the caller's connection and transaction, so a rollback also drops the
 * override record. The Read* helpers turn absent, mistyped or unparsable properties into null, or
 * into a fallback for codes. ShareDelta measures how far a rounded proportional share moves
 * between two points.
 */
using System.Globalization;
using System.Text.Json;
using Dapper;
using Npgsql;

namespace Talroria.Edge.Domain;

/// <summary>
/// Posts a document (invoice, bill, voucher…) together with its derived rows
/// inside a single database transaction.
/// </summary>
public sealed partial class PostingEngine : IPostingEngine
{
    /// <summary>
    /// Refuses a document whose date is not covered by an open fiscal year. Inside a closed
    /// year an active <see cref="PeriodOverride"/> scope lets the document through, except for
    /// the year-end close voucher; the override is then recorded in <c>period_override</c>
    /// when <paramref name="logOverride"/> is set.
    /// </summary>
    private static async Task EnsurePeriodOpenAsync(
        NpgsqlConnection conn, NpgsqlTransaction tx, DocHeader doc, string action, bool logOverride, CancellationToken ct)
    {
        // An open year is one that is neither closed nor deleted.
        var open = await conn.ExecuteScalarAsync<long>(new CommandDefinition(
            "SELECT COUNT(*) FROM fiscal_year " +
            "WHERE company_id = @CompanyId AND starts <= @DocDate AND ends >= @DocDate " +
            "  AND NOT is_closed AND NOT is_deleted",
            new { doc.CompanyId, doc.DocDate }, transaction: tx, cancellationToken: ct));
        // Any open, non-deleted year that covers the date is enough, and the override path below
        // is reached only when no such year exists.
        if (open > 0) return;

        // Name the closed year in the message so the user knows which year blocks the date.
        var closed = (await conn.QueryAsync<(Guid Id, string Name)>(new CommandDefinition(
            "SELECT id, name FROM fiscal_year " +
            "WHERE company_id = @CompanyId AND starts <= @DocDate AND ends >= @DocDate AND is_closed AND NOT is_deleted " +
            "LIMIT 1",
            new { doc.CompanyId, doc.DocDate }, transaction: tx, cancellationToken: ct))).AsList();
        // A date that no year covers at all leaves closedYear null, so no override can let it
        // through and the generic message is thrown.
        var closedYear = closed.Count > 0 ? closed[0].Id : (Guid?)null;
        var scope = PeriodOverride.Current;
        // The override works only inside a closed year, and never for the year-end close voucher,
        // whatever the active scope holds.
        if (closedYear is not null && scope is not null && !IsYearEndClose(doc.DocType))
        {
            // The row is written inside tx, so it is kept only if the posting commits; with
            // logOverride false the document still passes but leaves no record.
            if (logOverride)
                await conn.ExecuteAsync(new CommandDefinition(
                    "INSERT INTO period_override (company_id, doc_id, doc_type, doc_date, fiscal_year_id, action, reason, user_id)\n" +
                    "VALUES (@CompanyId, @DocId, @DocType, @DocDate, @FiscalYearId, @Action, @Reason, @UserId)",
                    new { doc.CompanyId, DocId = doc.Id, doc.DocType, doc.DocDate, FiscalYearId = closedYear, Action = action, scope.Reason, scope.UserId },
                    transaction: tx, cancellationToken: ct));
            return;
        }

        throw new TalroriaPostingException("PERIOD_CLOSED",
            closed.Count > 0
                ? $"{closed[0].Name} is closed, so nothing dated {doc.DocDate:yyyy-MM-dd} can be saved."
                : $"No open fiscal period covers {doc.DocDate:yyyy-MM-dd} for this company.");
    }

    private static readonly AppliedKind StageApplications = new("stageApplications", "STI", "StageBilling");

    /// <summary>
    /// As a const, its value is copied into calling code at compile time, so a change reaches
    /// callers only when they are rebuilt.
    /// </summary>
    public const decimal DefaultSettlementRoundingThreshold = 0.01m;

    private static string? ReadMetaString(JsonElement a, string p)
    {
        // Only a non-blank JSON string counts, and it is returned trimmed: "  ab " gives "ab",
        // while a number or "   " gives null.
        return a.TryGetProperty(p, out var element)
            && element.ValueKind == JsonValueKind.String
            && !string.IsNullOrWhiteSpace(element.GetString())
            ? element.GetString()!.Trim()
            : null;
    }

    private static decimal? ReadMetaDecimal(JsonElement a, string p)
    {
        // Takes a JSON number or an invariant-culture numeric string, so 12.5 and "1,234.50" both
        // give a value and "12,5" gives null; GetDecimal throws FormatException for a number
        // outside decimal's range.
        if (a.TryGetProperty(p, out var element) && element.ValueKind == JsonValueKind.Number)
            return element.GetDecimal();
        // When the property is missing, element is default with ValueKind Undefined, so this also
        // yields null.
        return element.ValueKind == JsonValueKind.String
            && decimal.TryParse(element.GetString(), NumberStyles.Number, CultureInfo.InvariantCulture, out var value) ? value : null;
    }

    private static int? ReadMetaInt(JsonElement a, string p)
    {
        // The explicit cast truncates toward zero, so 12.9 gives 12 and -3.7 gives -3; a value
        // beyond int's range throws OverflowException.
        return ReadMetaDecimal(a, p) is { } value ? (int)value : null;
    }

    // Invalid uuid string → null.
    private static Guid? ReadMetaGuid(JsonElement a, string p)
    {
        // Reading through ReadMetaString trims surrounding spaces before the text is parsed.
        var text = ReadMetaString(a, p);
        return text is not null && Guid.TryParse(text, out var value) ? value : null;
    }

    private static DateOnly? ReadMetaDate(JsonElement a, string p)
    {
        var text = ReadMetaString(a, p);
        // The date is parsed with the invariant culture, not the server's culture, so the same
        // text gives the same date on every host.
        return text is not null && DateOnly.TryParse(text, CultureInfo.InvariantCulture, DateTimeStyles.None, out var value) ? value : null;
    }

    private static string? ReadLineString(JsonElement c, string n)
    {
        // Unlike the meta readers, this returns the line string untrimmed and does not reject
        // blank text.
        return c.TryGetProperty(n, out var element) && element.ValueKind == JsonValueKind.String
            ? element.GetString() : null;
    }

    private static Guid? ReadLineGuid(JsonElement c, string n)
    {
        // Guid.TryParse returns false on null, so a missing or non-string property also gives
        // null.
        return Guid.TryParse(ReadLineString(c, n), out var value) ? value : null;
    }

    private static decimal? ReadLineDecimal(JsonElement c, string n)
    {
        if (!c.TryGetProperty(n, out var element))
        {
            return null;
        }
        if (element.ValueKind == JsonValueKind.Number)
        {
            return element.GetDecimal();
        }

        return element.ValueKind == JsonValueKind.String
            && decimal.TryParse(element.GetString(), NumberStyles.Number, CultureInfo.InvariantCulture, out var value) ? value : null;
    }

    private static string ReadCode(JsonElement pc, string name, string fallback)
    {
        // A missing, non-string or blank value returns the fallback exactly as passed, without
        // upper-casing; a present code is trimmed and upper-cased, so " usd" gives "USD".
        if (!pc.TryGetProperty(name, out var element) || element.ValueKind != JsonValueKind.String || string.IsNullOrWhiteSpace(element.GetString()))
        {
            return fallback;
        }

        return element.GetString()!.Trim().ToUpperInvariant();
    }

    // The change in a rounded share of `whole`: the shares at `after` and at
    // `before` are each rounded on their own, then subtracted.
    private static decimal ShareDelta(decimal whole, decimal before, decimal after, decimal postedNet, DocHeader doc)
    {
        // Each share is rounded before the subtraction. For example, with whole 100, before 1,
        // after 2, postedNet 3 and 2 decimals, the result is 66.67 - 33.33 = 33.34, not the
        // unrounded 33.33. A postedNet of zero throws DivideByZeroException.
        return MoneyMath.Round(whole * after / postedNet, doc.BaseDecimals)
             - MoneyMath.Round(whole * before / postedNet, doc.BaseDecimals);
    }

    /// <summary>One movement of a fixed asset: the event, its period and the amounts it books.</summary>
    private sealed record AssetMove(Guid AssetId, string Event, string Period, DateOnly EventDate,
        decimal CostDelta, decimal AccumDelta, decimal Proceeds, decimal GainLoss,
        Guid CostAccountId, Guid AccumAccountId);

    /// <summary>
    /// Asset details given for a bill line: which asset to register and how to
    /// depreciate it.
    /// </summary>
    internal sealed record ApAssetBlock(string Name, string NameAr, string Code, Guid? CategoryId,
        string? CategoryCode, int? LifeMonths, string Method, decimal? ResidualValue,
        decimal? RbRate, DateOnly? DepStartDate, string Location, string SerialNo,
        string? CostCenterCode, bool CapitalizeVat, int Quantity = 1);
}
