/*
 * One line's decision, keyed by document line id and held as a free-form string.
 */
using System;
namespace Talroria.Contracts;
public sealed record EstimateLineDecision(Guid DocLineId, string Decision);
