using System;
using System.Collections.Generic;

namespace Talroria.Contracts;

// A one-call summary of a trading party for the sales floor — identity, visit history and the
// amounts that decide a pickup. The amount deliberately COMES BACK AS null rather than zero when the
// caller may not see it: a null reads as "not ours to show" where a zero would read as "nothing spent".
public sealed record CustomerHistoryDto(
    Guid PartyId,
    string Code,
    string Name,
    int Visits,
    string? FirstVisit,
    string? LastVisit,
    int OpenJobs,
    decimal? JobValue,
    decimal? Invoiced,
    decimal? Outstanding,
    string Currency,
    bool AmountsHidden,
    int ForeignDocuments,
    IReadOnlyList<CustomerCarDto> Cars,
    IReadOnlyList<CustomerJobDto> RecentJobs);
