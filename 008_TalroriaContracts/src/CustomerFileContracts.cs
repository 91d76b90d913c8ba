using System;
using System.Collections.Generic;

namespace Talroria.Contracts;

// Response DTOs for the read-only Customer File endpoints. All money amounts
// are NULLABLE -- when the role has no permission to see financial columns
// they are left null rather than computed, and AmountsHidden is set.
// MoneyStatus is an enum-as-string.

public sealed record CustomerFileJobsDto(
    global::System.Guid PartyId,
    string Scope,
    int OpenCount,
    int DeliveredCount,
    int AllCount,
    int Page,
    int Size,
    int Total,
    string Currency,
    bool AmountsHidden,
    IReadOnlyList<CustomerFileJobDto> Jobs);

/// <summary>
/// One row per job. JobValue, Invoiced and Outstanding are null when the caller's role may not see
/// money columns; the enclosing list then has AmountsHidden set, so null there does not mean zero.
/// </summary>
public sealed record CustomerFileJobDto(
    global::System.Guid JobId,
    string DocNo,
    string Date,
    global::System.Guid? VehicleId,
    string Plate,
    string VehicleText,
    string StateCode,
    string StateName,
    bool Terminal,
    string Complaint,
    decimal? JobValue,
    decimal? Invoiced,
    decimal? Outstanding,
    string MoneyStatus);

/// <summary>
/// Cars linked to the customer, split into owned and brought-in counts.
/// </summary>
public sealed record CustomerFileCarsDto(
    global::System.Guid PartyId,
    int OwnedCount,
    int BroughtInCount,
    IReadOnlyList<CustomerFileCarDto> Cars);
