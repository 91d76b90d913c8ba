/*
 * Pairs a job and its document number with an earlier job's identifiers and time.
 */
using System;
namespace Talroria.Edge.Domain.Garage;

/// <summary>
/// As a record, two instances are equal when all five fields are equal.
/// </summary>
public sealed record ComebackPair(
    Guid   JobId,
    string DocNo,
    Guid   EarlierJobId,
    string EarlierDocNo,
    DateTimeOffset EarlierCompletedAt);
