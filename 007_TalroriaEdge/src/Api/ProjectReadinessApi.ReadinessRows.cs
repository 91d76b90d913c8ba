/*
 * Declares the flat row types that hold readiness data: one row type per tracked item with
 * descriptive text fields, and a set of gate row types that each carry integer counts plus the
 * time of the latest evidence. Every property is init-only, so a row gets its values when it is
 * created and is only read after that. Private nested types can be used only from inside this
 * static partial class. Dapper is imported; its default mapping assigns query columns to
 * properties whose names match.
 */
using System.Data.Common;
using System.Security.Cryptography;
using Dapper;

namespace Talroria.Edge.Api;

internal static partial class ProjectReadinessApi
{
    /// <summary>
    /// One readiness item. Every string property defaults to an empty string, so a property that is
    /// never assigned reads as "" rather than null.
    /// </summary>
    private sealed class ProjectReadinessRow
    {
        public int Priority { get; init; }
        public string ItemKey { get; init; } = "";
        public string Lane { get; init; } = "";
        public string Module { get; init; } = "";
        public string Section { get; init; } = "";
        public string Label { get; init; } = "";
        public string Route { get; init; } = "";
        public string Layer { get; init; } = "";
        public string Status { get; init; } = "";
        public string Acceptance { get; init; } = "";
        public string NextAction { get; init; } = "";
        public string Owner { get; init; } = "";
        public string Notes { get; init; } = "";
        /// <summary>
        /// Both timestamps are nullable, so an item with no verification or update time holds null
        /// instead of a default DateTime.
        /// </summary>
        public DateTime? VerifiedAt { get; init; }
        public DateTime? UpdatedAt { get; init; }
    }

    private sealed partial class DayEndGateRow
    {
    }

    /// <summary>
    /// Counts for the offline sync gate. Every count is a plain int, so a gate with no matching
    /// data reads as 0.
    /// </summary>
    private sealed class OfflineSyncGateRow
    {
        public int DeviceCount { get; init; }
        public int RecentlySeenDevices { get; init; }
        public int CheckpointedDevices { get; init; }
        public int PostedReceipts { get; init; }
        public int PayloadHashedReceipts { get; init; }
        public int PosTerminalReplayDocs { get; init; }
        public int RetryTelemetryRows { get; init; }
        public int RejectedReceipts { get; init; }
        public int OpenConflicts { get; init; }
        public int ResolvedConflicts { get; init; }
        /// <summary>
        /// Null when no evidence time was supplied. Each gate row has this property.
        /// </summary>
        public DateTime? LastEvidenceAt { get; init; }
    }

    private sealed class CachePerformanceGateRow
    {
        /// <summary>
        /// This is the only bool among the gate rows. Every other gate figure is a count.
        /// </summary>
        public bool LookupIndexesPresent { get; init; }
        public int LookupBudgetRows { get; init; }
        public int CachePolicyRows { get; init; }
        public int ReportPolicyRows { get; init; }
        public int GridBudgetRows { get; init; }
        public DateTime? LastEvidenceAt { get; init; }
    }

    /// <summary>
    /// Separate counts are kept for expected and present foreign-key rows, so a reader can compare
    /// the two numbers directly. For example, 12 expected and 12 present means every expected row
    /// is there.
    /// </summary>
    private sealed class ReferenceIntegrityGateRow
    {
        public int ExpectedFkRows { get; init; }
        public int PresentFkRows { get; init; }
        public int CompanyMismatchRows { get; init; }
        public int SubmittedSalesDocsWithResolvedRefs { get; init; }
        public int SubmittedPurchaseDocsWithResolvedRefs { get; init; }
        public int PaymentModeDocsWithResolvedRefs { get; init; }
        public int LedgerDocsWithResolvedRefs { get; init; }
        public DateTime? LastEvidenceAt { get; init; }
    }

    private sealed class InstallerReleaseGateRow
    {
        public int AssetSmokeRows { get; init; }
        public int CleanInstallRows { get; init; }
        public int LanServiceRows { get; init; }
        public int UpgradeRollbackRows { get; init; }
        public int UninstallRows { get; init; }
        public int ClientInstallRows { get; init; }
        public DateTime? LastEvidenceAt { get; init; }
    }

    private sealed class PilotApiSmokeGateRow
    {
        public int EvidenceRows { get; init; }
        public DateTime? LastEvidenceAt { get; init; }
    }

    /// <summary>
    /// This type is internal rather than private, so code elsewhere in the assembly can name it,
    /// not just members of the enclosing class.
    /// </summary>
    internal sealed class TemplateDesignerGateRow
    {
        public int DefaultDocumentTemplates { get; init; }
        public int DefaultLabelTemplates { get; init; }
        public int ThermalLabelTemplates { get; init; }
        public int LabelPrintSettingsRows { get; init; }
        public int ProtectedCipherRows { get; init; }
        public int SecretCostPrintRows { get; init; }
        public int InteractionRows { get; init; }
        public int PreviewRows { get; init; }
        public int CalibrationRows { get; init; }
        public int BatchPrintRows { get; init; }
        public DateTime? LastEvidenceAt { get; init; }
    }

    private sealed class EInvoiceProductionGateRow
    {
        public int EnabledSettingsRows { get; init; }
        public int TransmitReadySettingsRows { get; init; }
        public int InvoiceXmlRows { get; init; }
        public int CreditNoteXmlRows { get; init; }
        public int AcceptedDispatchRows { get; init; }
        public int RejectedDispatchRows { get; init; }
        public int InboundMatchedRows { get; init; }
        public int SchematronRows { get; init; }
        public int LiveAspRows { get; init; }
        public int RetryRows { get; init; }
        public int RejectionFlowRows { get; init; }
        /// <summary>
        /// This row keeps two timestamps: the latest audit evidence time and the general latest
        /// evidence time. Each one can be null on its own.
        /// </summary>
        public DateTime? LastAuditEvidenceAt { get; init; }
        public DateTime? LastEvidenceAt { get; init; }
    }

    private sealed class RouteSmokeAutomationGateRow
    {
        public int RouteSmokeRows { get; init; }
        public int WorkflowSmokeRows { get; init; }
        public int ReportSmokeRows { get; init; }
        public int BrowserApiSmokeRows { get; init; }
        public DateTime? LastEvidenceAt { get; init; }
    }

    /// <summary>
    /// Same shape as PilotApiSmokeGateRow: one evidence count and one optional latest time.
    /// </summary>
    private sealed class RemoteBrowserAccessGateRow
    {
        public int EvidenceRows { get; init; }
        public DateTime? LastEvidenceAt { get; init; }
    }
}
