using System;
using Microsoft.AspNetCore.Http;
using Talroria.Edge.Security;

namespace Talroria.Edge.Api.Garage;

/// <summary>
/// Per-request caller identity for the attendance routes.
///
/// Attendance is company-wide — one geofence, one set of punch rules, no per-branch
/// partitioning — so branch scope is carried but not enforced here.
/// </summary>
internal sealed record AttendanceCaller(
    Guid CompanyId,
    Guid UserId,
    TalroriaUser? User,
    bool AllBranches,
    Guid[] AllowedBranchIds)
{
    /// <summary>
    /// Permission check, fail-closed when <c>User</c> is null: a principal without
    /// a resolved user object is refused every key.
    /// </summary>
    public bool Has(string key) => User != null && User.Has(key);
}
