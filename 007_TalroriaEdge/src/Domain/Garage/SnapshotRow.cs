/*
 * Records one line key's hash and change kind within a numbered revision.
 */
using System;

namespace Talroria.Edge.Domain.Garage;

public sealed record SnapshotRow(
    Guid    RevisionId,
    int     RevisionNo,
    Guid    LineKey,
    string? LineHash,
    string  ChangeKind
);
