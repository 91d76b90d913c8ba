/*
 * Groups a car file's billed, credited, received, outstanding and advance amounts with its margin.
 */
namespace Talroria.Edge.Domain.Garage;

public sealed record CarFileMoney(
    decimal Billed,
    decimal CreditNotes,
    decimal Received,
    decimal CreditApplied,
    decimal Outstanding,
    decimal AdvancesHeld,
    JobMargin Margin);
