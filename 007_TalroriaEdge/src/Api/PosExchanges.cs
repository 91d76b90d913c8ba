namespace Talroria.Edge.Api
{
    /// <summary>
    /// Exchange receipts in the period: their count and value. Pure: no
    /// database access.
    /// </summary>
    public sealed record PosExchanges(int Count, decimal Value);
}
