/*
 * Four counts of queue items: open, corrected, posted, closed out.
 */
namespace Talroria.Migrate;

public sealed record QueueSummary(int Open, int Corrected, int Posted, int ClosedOut);
