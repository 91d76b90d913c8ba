/*
 * Per-insurer ageing totals split into buckets; InsurerId is nullable, so it may be absent.
 */
using System;
using System.Collections.Generic;

namespace Talroria.Edge.Domain.Garage;

public sealed record InsurerAgeingSummary(
    Guid? InsurerId,
    string InsurerName,
    IReadOnlyList<AgeBucketTotal> Buckets,
    decimal Total);
