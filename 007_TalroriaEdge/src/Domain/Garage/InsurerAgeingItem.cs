/*
 * Positional record holding one document's insurer ageing row: claim, days since invoice, bucket
 * label, total and outstanding amount.
 */
using System;

namespace Talroria.Edge.Domain.Garage;

public sealed record InsurerAgeingItem(
    Guid DocId,
    string DocNo,
    DateOnly Date,
    Guid InsurerId,
    string InsurerName,
    ClaimFact Claim,
    int DaysSinceInvoice,
    string Bucket,
    decimal Total,
    decimal Outstanding);
