namespace Talroria.Contracts;

/// <summary>Opsyonel data POS pou ekspedisyon facture ansanm ak atik yo</summary>
public record PosSaleExtras(
    /// <summary>Salesman jwenn komisyon kòb sou fakture</summary>
    string? SalesmanCode = null,
    /// <summary>Montan bonis pou salesman an</summary>
    decimal? TipAmount = null,
    /// <summary>Metòd pem yo bay tip la</summary>
    string? TipModeCode = null,
    /// <summary>Login ki fe vann te fin fanch</summary>
    string? CashierUsername = null,
    bool? ConfirmWarnings = null,
    bool? Queued = null,
    string? CashierToken = null);
