/*
 * Declares immutable positional records that carry smoke-test evidence for workflows, the report
 * catalog, browser and API checks, and the web gateway. They hold data only, with value equality
 * and no checks on their contents.
 */
using System.Collections.Generic;

namespace Talroria.Edge.Api
{
    internal static partial class ProjectReadinessApi
    {
        public sealed partial record RouteSmokeEvidenceRequest
        {
        }

        /// <summary>
        /// Pairs a pass flag with three counts. Nothing here stops a count from being negative.
        /// </summary>
        public sealed record WorkflowSmokeEvidenceRequest(
            bool Passed,
            int WorkflowContracts,
            int ExplicitRoutes,
            int EdgeEndpoints);

        /// <summary>
        /// Nothing enforces that EndpointBacked plus Pending equals Reports.
        /// </summary>
        public sealed record ReportCatalogSmokeEvidenceRequest(
            bool Passed,
            int Reports,
            int EndpointBacked,
            int Pending);

        /// <summary>
        /// The trailing optional parameters default to null, so callers need to supply only the
        /// seven check results. A null Routes is distinct from an empty list.
        /// </summary>
        public sealed record BrowserApiSmokeEvidenceRequest(
            bool LoginRender,
            bool DashboardRender,
            int CriticalRoutesRender,
            int PilotFormsOpen,
            int PilotTextChecks,
            bool MobileViewport,
            bool ApiHealth,
            string? Username = null,
            string? BaseUrl = null,
            string? Browser = null,
            string? DesktopViewport = null,
            string? MobileViewportSize = null,
            IReadOnlyList<string>? Routes = null);

        public sealed partial record WebGatewaySmokeEvidenceRequest(
            bool Passed,
            string PlatformBaseUrl,
            string LicenceId,
            string ActivationId,
            string EdgeDeviceId,
            string EdgePath,
            int HttpStatus,
            string? SessionExpiresAt = null,
            string? Stamp = null,
            IReadOnlyList<string>? ResponseKeys = null);
    }
}
