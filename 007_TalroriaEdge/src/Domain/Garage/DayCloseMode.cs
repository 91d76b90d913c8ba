namespace Talroria.Edge.Domain.Garage;

/// <summary>
/// One payment mode on a completed day: what was taken (the day's movements, per mode, in the base currency),
/// what was paid back as refunds, and therefore what the till should hold.
///
/// The per-mode variance — counted vs this — is worked out separately
/// (see <see cref="GarageDayClose.VarianceToPost"/>).
///
/// Expected for CASH = Opening + Collected − Refunds − Out: the till is a real ledger — sales in, refunds and
/// cash paid out on it. For every other mode takings is what came in and refunds what went back.
/// </summary>
public sealed record DayCloseMode(string Kind, decimal Collected, decimal Refunds, decimal Out = 0, decimal Opening = 0)
{
    /// <summary>
    /// Opening 50 + Collected 300 − Refunds 20 − Out 30 gives an Expected of 300. For non-cash
    /// modes, Opening and Out default to zero, so Expected is Collected − Refunds and can be
    /// negative when refunds exceed takings.
    /// </summary>
    public decimal Expected => Opening + Collected - Refunds - Out;
}

/// <summary>Everything a completed day consists of — receipts, refunds and one row per counted mode — built in ONE place from the ledgers.</summary>
public sealed record DayCloseFacts(int Receipts, int Refunds, IReadOnlyList<DayCloseMode> Modes, decimal Other);
