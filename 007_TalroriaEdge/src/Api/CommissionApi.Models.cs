/*
 * Defines the request shapes accepted by the commission endpoints, the row classes that queried
 * statement, payout and fact records are read into, and the working types used to build a posting
 * plan. A plan gathers planned lines, exceptions and new origin records in lists. EmitLine turns
 * one origin record, its fact row and its frozen fact into a planned line. It copies the origin's
 * calculation inputs into a CommissionCalc.
 */
using System.Security.Claims;
using Dapper;
using Npgsql;
using Talroria.Edge.Domain;

namespace Talroria.Edge.Api;

/// <summary>
/// Commission subledger API. Frozen fact store + two policies:
/// calculate = pure recompute; accrue = DPostService over a saved statement
/// (DR commission expense / CR accrual by employee, reverse-and-repost);
/// supersession = recalc/payout freezes, new supersedes old with REV; void =
/// REV; advance = DPostService DR advance / CR bank (recovered on next payout).
/// </summary>
public static partial class CommissionApi
{
	public sealed record CalculateRequest(string Period, Guid? EmployeeId);

	/// <summary>
	/// Amount and RecoverAdvance default to null, so callers may leave them out of the request
	/// entirely.
	/// </summary>
	public sealed record PayRequest(string PayAccountCode, string Date, string Reference, string Notes, decimal? Amount = null, bool? RecoverAdvance = null);

	public sealed record ReasonRequest(string Reason);

	public sealed record AdjustRequest(decimal Amount, string Reason);

	public sealed record AdvanceRequest(Guid EmployeeId, decimal Amount, string Date, string PayAccountCode, string Reference, string Notes);

	/// <summary>
	/// Statement fields as read back from storage; string properties start as empty strings rather
	/// than null.
	/// </summary>
	private sealed class StatementRow
	{
		public string StatementNo { get; set; } = "";
		public Guid Id { get; set; }
		public System.Guid EmployeeId { get; set; }
		public string Period { get; set; } = "";
		public DateTime PeriodFrom { get; set; }
		public DateTime PeriodTo { get; set; }
		public decimal AccrualAmount { get; set; }
		public decimal NetAmount { get; set; }
		public decimal PaidAmount { get; set; }
		public string? FactsHash { get; set; }
		public string Status { get; set; } = "";
		public Guid? AccrualDocId { get; set; }
		public Guid? PayoutId { get; set; }
		public Guid? PreparedBy { get; set; }
		public Guid? SubmittedBy { get; set; }
		public Guid? BranchId { get; set; }
	}

	private sealed class PayoutRow
	{
		public Guid Id { get; set; }
		public DateTime PayoutDate { get; set; }
		public decimal Amount { get; set; }
		public decimal AdvanceRecovered { get; set; }
		public string? Account { get; set; }
		public Guid? DocId { get; set; }
	}

	/// <summary>
	/// Each new instance gets its own TempId, and starts with the INVOICE timing and a 100 percent
	/// split until the caller sets them.
	/// </summary>
	private sealed class PlanLine
	{
		/// <summary>LINE / EXCEPTION / RETURN — storage kind on commission_fact.</summary>
		public string Kind = "LINE";
		/// <summary>"F:"+fact id (new fact) or "B:"+origin accrual fact id (REV).</summary>
		public string SourceKey = "";
		public Guid EmployeeId;
		public string EmployeeCode = "";
		public CommissionFact Fact = null!;
		public Guid? DocId;
		public Guid? DocLineId;
		public string? DocNo;
		public DateOnly EventDate;
		public CommissionCalc Calc = null!;
		public Guid? ReversesLineId;
		public string? Flag;
		/// <summary>
		/// A fresh Guid is made per PlanLine, so two lines built from the same fact still have
		/// different TempIds.
		/// </summary>
		public Guid TempId = Guid.NewGuid();
		public string Timing = "INVOICE";
		public decimal SplitPct = 100;
		public object? Extra;
	}

	private sealed record PlanException(string EmployeeCode, string Kind, string Detail, string? DocNo, decimal Amount);

	/// <summary>
	/// Add only appends to Lines, so nothing stops the same source key from being planned twice.
	/// </summary>
	private sealed class Plan
	{
		public List<PlanLine> Lines { get; } = [];
		public List<PlanException> Exceptions { get; } = [];
		public List<OriginRec> NewOrigins { get; } = [];
		public void Add(PlanLine line) => Lines.Add(line);
	}

	/// <summary>
	/// Defaults describe a plain sale: NET_SALES base, factor 1 and a full 100 percent split;
	/// FromDb starts false.
	/// </summary>
	private sealed class OriginRec
	{
		public Guid FactId;
		public Guid EmployeeId;
		public string EmployeeCode = "";
		public Guid DocId;
		public Guid? DocLineId;
		public Guid? ItemId;
		public string Kind = "SALE";
		public decimal Base;
		public decimal Qty;
		public decimal Amount;
		public decimal Net;
		public decimal Gp;
		public decimal? Rate;
		public decimal? Unit;
		public string SchemeId = "";
		public string RuleId = "";
		public string BaseKind = "NET_SALES";
		public decimal Factor = 1m;
		public DateOnly EventDate;
		public string Timing = "INVOICE";
		public decimal SplitPct = 100;
		public bool FromDb;
	}

	private sealed partial class FactRow
	{
		public Guid Id { get; set; }
		public Guid DocId { get; set; }
		public Guid? DocLineId { get; set; }
		public DateTime DocDate { get; set; }
		public DateTime EventDate { get; set; }
		public DateTime PostedAt { get; set; }
		public bool IsReturn { get; set; }
		public bool IsReversal { get; set; }
		public Guid SalesmanId { get; set; }
		public Guid? BranchId { get; set; }
		public string? BranchCode { get; set; }
		public Guid? ItemId { get; set; }
		public string? ItemCode { get; set; }
		public Guid? GroupId { get; set; }
		public string? GroupCode { get; set; }
	}

	/// <summary>Build a new PlanLine for a fact row from its origin record and calculation.</summary>
	private static PlanLine EmitLine(OriginRec o, FactRow row, CommissionFact f, string kind, string why, string? flag)
	{
		// The flag goes into both the calculation and the line's own Flag, and Amount is copied as
		// given rather than recomputed from Base and Rate.
		var calc = new CommissionCalc(o.SchemeId, o.RuleId, o.BaseKind, o.Base, o.Qty, o.Rate, o.Unit, o.Factor, o.Amount, why, flag);
		// The source key uses the fact row's id, giving the "F:"+id form. EventDate comes from the
		// frozen fact, not from the row or the origin. ReversesLineId and Extra stay unset, so the
		// line is never marked as a reversal.
		return new PlanLine
		{
			Kind = kind, SourceKey = "F:" + row.Id, EmployeeId = o.EmployeeId, EmployeeCode = o.EmployeeCode,
			EventDate = f.EventDate, Fact = f, DocId = row.DocId, DocLineId = row.DocLineId, DocNo = row.DocNo,
			Calc = calc, Flag = flag, Timing = o.Timing, SplitPct = o.SplitPct,
		};
	}
}
