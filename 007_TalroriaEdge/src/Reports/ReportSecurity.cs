/*
 * Cost visibility gate shared by the report handlers (Reports/*BooksApi and the Api reports call
 * ReportSecurity by this name; no file declared it). A user sees cost and gross profit when
 * TalroriaUser.EffectiveCanSeeCost holds (admin, the can_see_cost flag, or inventory.item view-cost).
 * Partial: the Api reports' other gates (RequireCostAccessAsync, RequireOwnerAnalyticsAsync) join it
 * in their own file.
 */
namespace Talroria.Edge.Api;

internal static partial class ReportSecurity
{
    public static async Task<bool> CanSeeCostAsync(RequestScope scope, CancellationToken ct) =>
        (await scope.UserAsync(ct))?.EffectiveCanSeeCost == true;
}
