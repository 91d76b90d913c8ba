/*
 * Immutable records that carry forecast and PDC figures as plain data, with no logic of their own.
 */
using System;
using System.Collections.Generic;

namespace Talroria.Edge.Domain;

/// <summary>
/// Rows is a mutable List, so record equality compares list references, not contents.
/// </summary>
public sealed record PdcSummary(
    decimal ReceivedNext30,
    decimal IssuedNext30,
    decimal ReceivedOverdue,
    decimal IssuedOverdue,
    int OpenCount,
    List<PdcDueRow> Rows);
public sealed record ForecastItem(
    DateOnly Date,
    string Source,
    decimal Amount);
/// <summary>
/// Date is a string here, unlike ForecastItem's DateOnly, so the builder sets its format.
/// </summary>
public sealed record ForecastPoint(
    string Date,
    decimal Balance);
public sealed record ForecastHorizon(
    int Days,
    decimal In,
    decimal Out,
    decimal Closing,
    decimal Lowest,
    string LowestDate);
public sealed record ForecastSource(
    string Key,
    string Label,
    decimal In,
    decimal Out,
    int Items);
