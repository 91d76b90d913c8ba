using System;
using System.Collections.Generic;

namespace Talroria.Contracts;

/// <summary>Insurance-claim aging.</summary>
public sealed record DashboardInsuranceDto(
    int OpenClaims,
    decimal? Total,
    IReadOnlyList<DashboardInsurerDto> Insurers,
    IReadOnlyList<DashboardBucketDto> Buckets);

/// <summary>One insurer's aging within the portfolio.</summary>
public sealed record DashboardInsurerDto(
    Guid PartyId,
    string Name,
    int Claims,
    decimal? Total,
    IReadOnlyList<DashboardBucketDto> Buckets);
