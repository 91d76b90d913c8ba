/*
 * Positional records holding a day's close status with its checks and summary, plus the inputs for
 * closing or reopening a day.
 */
using System.Collections.Generic;

namespace Talroria.Contracts;

public record DayEndStatusDto(string Date, string Today, bool Closed, DayEndCloseDto Close, string LastClosedDate, string BooksLockedUpTo, IReadOnlyList<DayEndCheckDto> Checks, DayEndSummaryDto Summary, bool CanClose);
/// <summary>
/// Only Date is required; omitted notes stay null and both flags default to false.
/// </summary>
public record DayEndCloseRequest(string Date, string Notes = null, bool LockBooks = false, bool AcknowledgeWarnings = false);
public record DayEndReopenRequest(string Reason = null);
