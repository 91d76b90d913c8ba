/*
 * Defines four fixed upper-case strings, one per decision status, shared as constants.
 */
namespace Talroria.Contracts;

/// <summary>Vehicle approval-decision vocabulary.</summary>
public static class GarageDecisions {
    public const string Approved = "APPROVED";
    public const string Declined = "DECLINED";
    public const string Pending = "PENDING";
    public const string Withdrawn = "WITHDRAWN";
}
