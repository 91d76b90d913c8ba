/*
 * Builds one shift's end-of-day cash report. It loads the shift, aggregates its sales, returns and
 * cash movements, and derives the expected till cash from them. When the shift has a stored close
 * record (JSON text), it reads the approver, document number and counted denominations from it.
 * For a closed shift, it also replaces the live expected cash and return figures with the recorded
 * ones. The result is either a report with a null error or a null report with a not-found result.
 */
using System.Text.Json;
using Microsoft.AspNetCore.Http;
using Npgsql;
using Talroria.Contracts;
using Talroria.Edge.Domain;

namespace Talroria.Edge.Api;

public static partial class PosApi
{
    /// <summary>
    /// Builds the Z report of one shift on an open connection: the live aggregation, overlaid with the
    /// figures recorded at close for a closed shift. Returns the report, or the error result when the
    /// shift does not exist.
    /// </summary>
    internal static async Task<(PosZReportDto? Report, IResult? Error)> BuildZReportAsync(NpgsqlConnection conn,
        Guid companyId, Guid id, CancellationToken ct, RequestScope scope)
    {
        // Loaded first, so a missing shift returns not-found before any aggregation queries run.
        var shift = await LoadShiftAsync(conn, companyId, id, ct);
        if (shift is null)
            return (null, ApiErrors.NotFound($"POS shift {id} not found."));

        // m supplies the company's decimal places and rounding, which every money figure below
        // uses.
        var m = await CompanyMoneyAsync(conn, companyId, ct);
        var (count, gross, net, vat, modeTotals, topItems, modeSummary,
            cashPaid, returnsCount, returns, cashRefunds) = await AggregateShiftAsync(conn, companyId, m, id, ct);
        var (movIn, movOut) = await PosCashApi.MovementTotalsAsync(conn, companyId, m, id, ct);
        // The till shift math - the SAME ExpectedCash as the live pill.
        var expected = Domain.PosCashMath.ExpectedCash(shift.DeclaredCash ?? shift.OpeningFloat, cashPaid,
            cashRefunds, movIn, movOut, m.Decimals);

        // These stay null when the shift has no stored close record, and they reach the report as
        // nulls.
        string? overShortDocNo = null;
        List<PosDenominationDto>? denominations = null;
        string? approvedBy = null;
        var raw = shift.ZReport;
        if (!string.IsNullOrWhiteSpace(raw))
        {
            // The parsed document is disposed when this block ends, so values are copied out as
            // strings, decimals and DTOs first.
            using var doc = JsonDocument.Parse(raw);
            // The shop manager's PIN doubles as the variance approval.
            if (doc.RootElement.TryGetProperty("varianceApprovedBy", out var appEl) && appEl.ValueKind == JsonValueKind.String)
                approvedBy = appEl.GetString();
            if (doc.RootElement.TryGetProperty("overShortDocNo", out var dnEl) && dnEl.ValueKind == JsonValueKind.String)
                overShortDocNo = dnEl.GetString();
            // Only a JSON array is deserialized, with the WebJson options. Any other value kind
            // leaves denominations null.
            if (doc.RootElement.TryGetProperty("denominations", out var denEl) && denEl.ValueKind == JsonValueKind.Array)
                denominations = JsonSerializer.Deserialize<List<PosDenominationDto>>(denEl.GetRawText(), WebJson);
            // A closed shift keeps the accounting recorded at close.
            if (shift.ClosedAt.HasValue
                && doc.RootElement.TryGetProperty("expectedCash", out var ec) && ec.ValueKind == JsonValueKind.Number)
            {
                // This overlay runs only when the stored expectedCash is a number. A missing
                // return field then becomes zero, not the live value. For example, a record
                // without "returns" reports 0 even if the live aggregation found 12.50.
                expected = m.Round(ec.GetDecimal());
                returnsCount = doc.RootElement.TryGetProperty("returnsCount", out var rc) && rc.ValueKind == JsonValueKind.Number
                    ? rc.GetInt32() : 0;
                returns = doc.RootElement.TryGetProperty("returns", out var r) && r.ValueKind == JsonValueKind.Number
                    ? m.Round(r.GetDecimal()) : 0m;
                cashRefunds = doc.RootElement.TryGetProperty("cashRefunds", out var cr) && cr.ValueKind == JsonValueKind.Number
                    ? m.Round(cr.GetDecimal()) : 0m;
            }
        }

        // The short-circuit means a closed shift never calls HideExpectedAsync, so its expected
        // cash is always shown.
        var hideExpected = shift.ClosedAt is null && await PosCashApi.HideExpectedAsync(conn, companyId, scope, ct);

        // When hidden, expected cash is sent as 0, and the hideExpected flag marks that 0 as
        // masked. Counted cash and over/short stay null until recorded.
        return (new PosZReportDto(
            shift.Id,
            shift.Terminal,
            shift.OpenedAt,
            shift.ClosedAt,
            count,
            gross,
            net,
            vat,
            modeTotals,
            topItems,
            modeSummary,
            m.Round(shift.OpeningFloat),
            hideExpected ? 0m : expected,
            shift.CountedCash is null ? null : m.Round(shift.CountedCash.Value),
            shift.OverShort is null ? null : m.Round(shift.OverShort.Value),
            overShortDocNo,
            denominations,
            returnsCount,
            returns,
            cashRefunds,
            movIn,
            movOut,
            hideExpected,
            approvedBy), null);
    }
}
