/*
 * Declares immutable positional records that hold money as decimal and dates as plain strings,
 * compared by value.
 */
using System;

namespace Talroria.Edge.Domain;

/// <summary>
/// Value and Delta are nullable, so a tile may have no figure or change.
/// </summary>
public sealed record MgmtTile(string Key, string Label, string Kind, decimal? Value, string? Delta, string Tone, string Note);
public sealed record CashAccountRow(string Code, string Name, string Type, string Bank, decimal Balance, decimal Movement);
public sealed record BalancePoint(string Date, decimal Balance);
public sealed record WeekRow(string WeekEnd, decimal In, decimal Out, decimal Net);
public sealed record CashCategory(string Label, string DocTypes, decimal Amount, decimal Share, int Docs);
public sealed record PdcDueRow(string DueDate, string Direction, string Status, string Party, string ChequeNo, string Bank, decimal Amount, bool Overdue);
