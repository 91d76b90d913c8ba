/*
 * Declares the immutable record shapes for migration API payloads: batches of intake items,
 * corrections carrying raw JSON, skips, bulk actions over ids or a status, and an internal outcome
 * of a posting attempt.
 */
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Routing;
using System.Text.Json;
using System.Text.Json.Nodes;

namespace Talroria.Edge.Api;

internal static partial class MigrationApi
{

    // ---------------- intake ----------------

    public sealed record IntakeItem(string SourceSystem, string SourceTable, string SourceId, string DocType,
        string SourceDate, string SourceNumber, string PartyName, decimal? Amount, string ReasonCode, string ReasonText,
        JsonElement? Original, JsonElement? Proposed, string BatchRef = null, string IdempotencyKey = null);

    public sealed record IntakeRequest(List<IntakeItem> Items);
    public sealed record CorrectRequest(JsonElement Request, string Note = null);
    public sealed record SkipRequest(string Reason, bool WriteOff = false);

    /// <summary>
    /// Ids and Status both default to null, so a bulk request may carry neither.
    /// </summary>
    public sealed record BulkRequest(string Action, string ReasonCode, string Note = null, List<Guid> Ids = null,
        string Status = null);

    /// <summary>
    /// Pairs the HTTP result with a posted flag and error text.
    /// </summary>
    internal sealed record PostOutcome(IResult Result, bool Posted, string Error);
}
