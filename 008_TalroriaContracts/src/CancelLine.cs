/*
 * Defines the reason codes and their labels for cancelling a job line, plus the request that
 * carries a cancellation and the shape of each affected part. A request names one reason code,
 * then optional parts handling and an optional charge, and each affected part reports its own
 * handling as Source.
 */
namespace Talroria.Contracts;

/// <summary>Reason codes for cancelling a card.</summary>
public static class GarageCancelReasons
{
    /// <summary>
    /// Label's switch matches these literal values, so they have to stay compile-time constants.
    /// </summary>
    public const string ChangedMind = "CHANGED_MIND";
    public const string WrongWork = "WRONG_WORK";
    public const string Duplicate = "DUPLICATE";
    public const string Other = "OTHER";

    public const string NotePrefix = "Cancelled: ";

    /// <summary>
    /// Holds the four accepted codes in declaration order. Label maps any other string, null
    /// included, to the "Other" label.
    /// </summary>
    public static readonly string[] All =
    {
        ChangedMind, WrongWork, Duplicate, Other,
    };

    /// <summary>Human label for a reason code.</summary>
    public static string Label(string code) => code switch
    {
        ChangedMind => "Customer changed mind",
        WrongWork => "Wrong work",
        Duplicate => "Duplicate",
        _ => "Other",
    };

    /// <summary>Max length of the optional reason text.</summary>
    public const int MaxText = 300;
}

/// <summary>
/// Cancel of a card (line).
///
/// Controlling fields: Parts, then Charge (+ ChargeAmount/ChargeNote when
/// Charge == "ADD").
/// </summary>
public record CancelLineRequest(
    /// <summary>Job optimistic-concurrency stamp.</summary>
    long JobRowVersion,
    /// <summary>One of <see cref="GarageCancelReasons.All"/>.</summary>
    string ReasonCode,
    /// <summary>Optional free text appended after the label.</summary>
    string? ReasonText = null,
    /// <summary>"RETURN" | "SCRAP" | "OWN". Null = no parts handling.</summary>
    string? Parts = null,
    /// <summary>"ADD" | "OMIT".</summary>
    string? Charge = null,
    /// <summary>Amount charged to the customer when Charge == "ADD".</summary>
    decimal? ChargeAmount = null,
    /// <summary>Optional note for the charge.</summary>
    string? ChargeNote = null,
    /// <summary>Optional idempotency key.</summary>
    string? IdempotencyKey = null);

/// <summary>A part affected by a line cancellation.</summary>
public record CancelLinePartDto(
    string ItemCode,
    string? Name,
    decimal Qty,
    string? Uom,
    /// <summary>"RETURN" | "SCRAP" | "OWN".</summary>
    string Source);
