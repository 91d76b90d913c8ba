using System;
using System.Collections.Generic;

namespace Talroria.Contracts;

/// <summary>One non-zero balance of an income/expense account that gets wiped at year end &#8212;
/// debited or credited so its balance hits zero on the closing day. Talroria-only, per
/// account + cost/job/project center.</summary>
public record YearEndPreviewLineDto(
    string  AccountCode,
    string  AccountName,
    /// <summary>"income" or "expense".</summary>
    string  Root,
    string? CostCenter,
    string? JobCenter,
    string? ProjectCenter,
    decimal Debit,
    decimal Credit);

/// <summary>One branch's year-end impact: its income/expense accounts wiped to zero, with
/// the net result booked to the branch's retained earnings.</summary>
public record YearEndPreviewBranchDto(
    /// <summary>Null for the organisation-wide (BranchId = null) branch.</summary>
    Guid?                                BranchId,
    string                              BranchCode,
    string                              BranchName,
    decimal                             Income,
    decimal                             Expense,
    /// <summary>Income &#8722; expense &#8212; this branch's net result for the year.</summary>
    decimal                             NetResult,
    IReadOnlyList<YearEndPreviewLineDto> Lines,
    decimal                             RetainedEarningsDebit,
    decimal                             RetainedEarningsCredit);

/// <summary>A preview of what year-end close <see cref="CloseDate"/> would do: per branch, zero
/// every income/expense balance into its retained earnings account. Nothing is written until the year
/// close command runs. Talroria-only.</summary>
public record YearEndPreviewDto(
    Guid                                        FiscalYearId,
    string                                      YearName,
    string                                      Starts,
    string                                      Ends,
    /// <summary>The day year-end closes on.</summary>
    string                                      CloseDate,
    /// <summary>The retained-earnings code each branch's net result is booked to.</summary>
    string                                      RetainedEarningsCode,
    string                                      RetainedEarningsName,
    decimal                                     Income,
    decimal                                     Expense,
    decimal                                     NetResult,
    IReadOnlyList<YearEndPreviewBranchDto>      Branches,
    bool                                        CanClose,
    string?                                     Blocker,
    int                                         OpenDrafts,
    IReadOnlyList<YearEndDraftDto>?             DraftDocs = null,
    bool                                        YearEnded        = true,
    bool                                        CanCloseEarly    = false);
