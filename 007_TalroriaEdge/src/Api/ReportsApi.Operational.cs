using System.Globalization;
using Dapper;
using Microsoft.AspNetCore.Http;
using Npgsql;
using Talroria.Contracts;

namespace Talroria.Edge.Api;

/// <summary>
/// The operational reports — views over data the engine already keeps live and integral:
/// the delivered/invoiced counters on doc_line, the batch tags on stock movements, the
/// stock ledger's own running balances. Every number shown must agree with the records and
/// the sales register, so each query reads those sources directly rather than carrying a
/// copy of the totals. Owner branch visibility is applied to SQL, and totals are scoped by
/// the current company only.
///
/// Delivery notes carry no due date. "Due" is therefore defined as not yet fully invoiced —
/// a delivery note whose remaining quantity is positive — which is the honest question an
/// operator asks of an undated document.
/// </summary>
internal static partial class ReportsApi
{
}
