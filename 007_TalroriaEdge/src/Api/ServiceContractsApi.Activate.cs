/*
 * Moves a draft service contract to active in one request. It checks access, reads the contract
 * header and its active, non-deleted service lines, and refuses activation unless at least one
 * line can be billed and the end date is not past. Inside one transaction it links a job center
 * coded by the contract number, flips the status only while it is still draft, generates visits
 * from the start date and commits.
 */
using System.Text.Json;
using Dapper;
using Npgsql;
using Talroria.Contracts;
using Talroria.Edge.Data;
using Talroria.Edge.Domain;
using Talroria.Edge.Reporting;
using Talroria.Edge.Security;
using Talroria.Edge.Security.Objects;

namespace Talroria.Edge.Api;

/// <summary>Admin UI for the service contracts.</summary>
public static partial class ServiceContractsApi
{
   /// <summary>Transition a draft contract to active. Check the service lines, open (or reuse) the job center
   /// under the contract number, mark the contract active and generate its visits from the start date.</summary>
   private static async Task<IResult> ActivateAsync(IEntitlements ent, RequestScope scope, CancellationToken ct, NpgsqlDataSource db, Guid id)
   {
      // A non-null gate result is returned as-is and ends the request before any database work.
      var gate = Gate(ent);
      if (gate != null) return gate;
      Guid co = await scope.CompanyIdAsync(ct);
      Guid user = await scope.UserIdAsync(ct);
      await using var conn = await db.OpenConnectionAsync(ct);
      var h = await HeaderAsync(conn, co, id, null, ct);
      if (h == null) return ApiErrors.NotFound("contract not found.");
      var (status, _, number, startDate, endDate, rm, jc, label) = h.Value;
      if (status != "DRAFT") return ApiErrors.Conflict("NOT_DRAFT", "The contract is " + status + "; only a draft can be activated.");
      var lines = (await conn.QueryAsync<(int lineNo, string description, decimal monthlyFee, decimal visitRate, string? billBasis)>(
         "SELECT line_no, description, monthly_fee, visit_rate, bill_basis FROM sc_contract_service WHERE contract_id = @Id AND NOT is_deleted AND is_active ORDER BY line_no", new { Id = id }, cancellationToken: ct)).ToList();
      if (lines.Count == 0) return ApiErrors.Validation("Add at least one service line before activating.");
      // Notes collect warnings that do not block activation and are returned with the result; only
      // having no billable line at all stops it.
      var notes = new List<string>();
      int billable = 0;
      foreach (var l in lines)
      {
         // The basis comes from the line's own bill basis together with the contract's rm value. A
         // line counts as billable only when the amount matching that basis is positive: PER_VISIT
         // with a visit rate of 25 counts, while FIXED with a monthly fee of 0 does not.
         string basis = ServiceContractSchedule.LineBasis(l.billBasis, rm);
         if ((basis is "FIXED" && l.monthlyFee > 0) || (basis is "PER_VISIT" && l.visitRate > 0)) billable++;
         if (basis is "PER_VISIT" && l.visitRate <= 0) notes.Add($"Service {l.lineNo} ({l.description}) is billed per visit but has no rate per visit: its visits will not be charged.");
         if (basis is "FIXED" && l.monthlyFee <= 0 && l.visitRate > 0) notes.Add($"Service {l.lineNo} ({l.description}) has a rate per visit but is billed as a fixed monthly fee of 0: set 'Billed as' to Per visit to charge its visits.");
      }
      if (billable == 0) return ApiErrors.Validation(rm == "VISITS" ? "The contract bills completed visits but no service line has a visit rate (or a fixed monthly fee of its own)." : "The contract bills a fixed monthly fee but no service line has one. Enter the monthly fee on the service lines (or a rate on a line billed per visit).");
      // The check is strictly earlier than Today(), so a contract ending today can still be
      // activated.
      if (endDate < Today()) return ApiErrors.Validation("The contract has already ended; change the dates first.");
      await using var tx = await conn.BeginTransactionAsync(ct);
      var jcId = jc;
      if (jcId == null)
      {
         // A job center with the same code in the company, even a deleted one, is revived and
         // renamed rather than duplicated; the insert runs only when this update matched no row.
         var exist = await conn.ExecuteScalarAsync<Guid?>(
            "UPDATE job_center SET is_deleted = false, is_active = true, name = @Name, updated_by = @U WHERE company_id = @C AND code = @Code RETURNING id",
            new { C = co, Code = number, Name = number + " - " + label, U = user }, tx, cancellationToken: ct);
         jcId = exist ?? await conn.ExecuteScalarAsync<Guid>(
            "INSERT INTO job_center (company_id, code, name, updated_by) VALUES (@C, @Code, @Name, @U) RETURNING id",
            new { C = co, Code = number, Name = number + " - " + label, U = user }, tx, cancellationToken: ct);
      }
      int n = await conn.ExecuteAsync(
         "UPDATE sc_contract SET status = 'ACTIVE', job_center_id = @J, activated_at = now(), activated_by = @U, updated_by = @U WHERE id = @Id AND status = 'DRAFT'",
         new { Id = id, J = jcId, U = user }, tx, cancellationToken: ct);
      // The DRAFT condition in the update catches an activation that happened after the earlier
      // status check. Returning here disposes the transaction without a commit, so the job center
      // change above is rolled back too.
      if (n == 0) return ApiErrors.Conflict("NOT_DRAFT", "The contract changed while you were activating it; open it again.");
      // Visits are generated on the same connection and transaction, so they commit together with
      // the status change.
      var (created, _) = await GenerateVisitsAsync(conn, tx, co, id, startDate, user, ct);
      await tx.CommitAsync(ct);
      // jobCenter reports the contract number used as the job center code, not the job center id.
      return Results.Ok(new { id, status = "ACTIVE", visitsCreated = created, jobCenter = number, notes });
   }
}
