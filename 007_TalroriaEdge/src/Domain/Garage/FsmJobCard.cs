/*
 * Holds the workflow state codes that a job card moves through and that other code compares
 * against.
 */
namespace Talroria.Edge.Domain.Garage;

/// <summary>The job-card workflow state codes GarageSeeder writes (workflow GARAGE_JOB).</summary>
public static class FsmJobCard
{
    public const string Intake = "INTAKE";
    public const string AwaitingApproval = "AWAITING_APPROVAL";
    public const string Approved = "APPROVED";
    public const string OnHold = "ON_HOLD";
    public const string InProgress = "IN_PROGRESS";
    public const string WorkDone = "WORK_DONE";
    public const string Invoiced = "INVOICED";
    public const string Delivered = "DELIVERED";
    /// <summary>
    /// GarageJobBoard.ToRow shows this code for any card whose document status is CANCELLED,
    /// whatever workflow state it was left in.
    /// </summary>
    public const string Cancelled = "CANCELLED";
}
