namespace Talroria.Migrate;

/// <summary>One financial document — a trading document and its lines.</summary>
public sealed record ProofDocument(string Type, string Table, string Id,
    string Number, DateTime? Date, decimal Total, bool Cancelled,
    IReadOnlyList<ProofLine> Lines);

/// <summary>
/// The source-specific half of the archive proof: everything the proof needs
/// from the source's own data.
/// </summary>
public sealed class ProofSource
{
    public string? OpeningType { get; init; }
    /// <summary>
    /// Every collection defaults to empty, so a source that sets only what it has leaves the rest
    /// empty rather than null.
    /// </summary>
    public IReadOnlyList<ProofDocument> Documents { get; init; } = Array.Empty<ProofDocument>();
    public IReadOnlyDictionary<string, ProofLedger> Ledgers { get; init; }
        = new Dictionary<string, ProofLedger>();
    /// <summary>
    /// A list of pairs rather than a dictionary, so order is kept and a key may repeat.
    /// </summary>
    public IReadOnlyList<KeyValuePair<string, string>> TypeNames { get; init; }
        = Array.Empty<KeyValuePair<string, string>>();
    public IReadOnlyList<string> TalroriaDocTypes { get; init; } = Array.Empty<string>();
    public IReadOnlyList<Sheet> ExtraSheets { get; init; } = Array.Empty<Sheet>();
    public string VatLedgersLabel { get; init; } = "Tax ledgers together";
    public string StockNote { get; init; } = "";
}
