/*
 * Holds one labelled line, a section and metric, whose count, amounts and note each default to
 * null.
 */
namespace Talroria.Edge.Domain.Garage;

public sealed record DailyLine(
    string Section,
    string Metric,
    int? Count = null,
    decimal? Net = null,
    decimal? Vat = null,
    decimal? Amount = null,
    decimal? MonthToDate = null,
    string? Note = null);
