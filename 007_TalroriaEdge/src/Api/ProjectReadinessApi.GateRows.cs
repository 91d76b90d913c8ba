/*
 * Declares the data shapes used by the project readiness checks: one request record carrying
 * installer and client release evidence as yes/no flags plus a few measured values, and several
 * private row classes that each hold one readiness area's figures. Every row class has only
 * init-only properties and the implicit parameterless constructor, the shape Dapper fills by
 * matching result column names to property names. Integer properties left unset stay zero, and
 * nullable timestamps stay null.
 */
using System.Collections.Concurrent;
using System.Security.Claims;
using Dapper;
using Npgsql;

namespace Talroria.Edge.Api;

internal static partial class ProjectReadinessApi
{
    public sealed partial record InstallerReleaseEvidenceRequest(
        bool InstallerCompiled,
        bool EdgeBundle,
        bool ShellBundle,
        bool WebBundle,
        bool ScriptsPresent,
        bool WebView2Bootstrapper,
        bool PrivatePostgresPayload,
        bool CleanMachine,
        bool Installed,
        bool FirstRunSetup,
        decimal InstallMinutes,
        bool EdgeService,
        bool PostgresService,
        bool FirewallRule,
        bool DesktopShortcut,
        bool LanUrl,
        bool QrUrl,
        bool PhoneBrowserReachable,
        bool BackupBeforeUpgrade,
        bool UpgradeSmoke,
        bool RollbackSmoke,
        bool RestartRecovery,
        bool UninstallClean,
        bool ServiceRemoved,
        bool FirewallRemoved,
        bool ClientInstallerCompiled,
        bool ClientCleanMachine,
        bool ClientConfiguredServer,
        bool ClientHealth,
        bool ClientVersionMatch,
        bool ClientShellLaunch,
        bool ClientLogin,
        bool ClientDevTools,
        bool ClientUninstallClean,
        string? MachineName = null,
        string? EvidenceId = null,
        IReadOnlyList<string>? EvidenceFiles = null);

    /// <summary>
    /// Holds counts for the security gate: users, roles, permission rows, field-policy rows and
    /// audit rows. Each value is a plain count, so zero means none were found, not that the figure
    /// is unknown.
    /// </summary>
    private sealed class SecurityGateRow
    {
        public int ActiveAdminUsers { get; init; }
        public int NonAdminPermissionRoles { get; init; }
        public int GrantablePermissionRows { get; init; }
        public int PilotPermissionModules { get; init; }
        public int PosSupervisorRoles { get; init; }
        public int BranchScopedUsers { get; init; }
        public int BranchScopedNonAdminUsers { get; init; }
        public int FieldPolicyRows { get; init; }
        public int SalesFieldPolicyRows { get; init; }
        public int PurchaseFieldPolicyRows { get; init; }
        public int SecurityAuditRows { get; init; }
    }

    /// <summary>
    /// Holds item-master coverage figures: the number of active stock items next to how many of
    /// them carry each attribute, such as tax, cost, barcode or rates.
    /// </summary>
    private sealed class ItemsGateRow
    {
        public int ActiveStockItems { get; init; }
        public int ClassifiedItems { get; init; }
        public int TaxedItems { get; init; }
        public int CostedItems { get; init; }
        public int ItemsWithUomGrid { get; init; }
        public int ItemsWithBarcode { get; init; }
        public int ItemsWithSalesRate { get; init; }
        public int ItemsWithPurchaseRate { get; init; }
        /// <summary>
        /// Nullable so that having no evidence at all stays null instead of becoming
        /// DateTime.MinValue.
        /// </summary>
        public DateTime? LastEvidenceAt { get; init; }
    }

    /// <summary>
    /// Holds purchase-flow counts: submitted documents, the links from one document stage to the
    /// next, and the posting and VAT outcomes that follow from them.
    /// </summary>
    private sealed class PurchaseGateRow
    {
        public int SubmittedPo { get; init; }
        public int SubmittedGrn { get; init; }
        public int SubmittedPi { get; init; }
        public int PoToGrnLinks { get; init; }
        public int GrnToPiLinks { get; init; }
        public int StockReceiptDocs { get; init; }
        public int BalancedPiGlDocs { get; init; }
        public int InputVatDocs { get; init; }
        public int LabelPrintEvidenceRows { get; init; }
        public DateTime? LastEvidenceAt { get; init; }
    }

    /// <summary>
    /// Holds sales and point-of-sale counts covering submitted documents, split tenders, return
    /// approval and refund, stock movement, balanced ledger postings and VAT.
    /// </summary>
    private sealed class SalesPosGateRow
    {
        public int SubmittedSi { get; init; }
        public int SubmittedPos { get; init; }
        public int SubmittedPosReturns { get; init; }
        public int SiSplitTenderDocs { get; init; }
        public int PosSplitTenderDocs { get; init; }
        public int ReturnApprovalDocs { get; init; }
        public int ReturnRefundDocs { get; init; }
        public int StockOutDocs { get; init; }
        public int ReturnStockDocs { get; init; }
        public int BalancedGlDocs { get; init; }
        public int VatDocs { get; init; }
        public DateTime? LastEvidenceAt { get; init; }
    }

    /// <summary>
    /// Holds counts of default print templates and of report, export and print evidence rows.
    /// </summary>
    private sealed class ReportsPrintGateRow
    {
        public int DefaultSiTemplates { get; init; }
        public int DefaultItemLabelTemplates { get; init; }
        public int ReportEvidenceRows { get; init; }
        public int ExportEvidenceRows { get; init; }
        public int PrintEvidenceRows { get; init; }
        public DateTime? LastEvidenceAt { get; init; }
    }

    private sealed partial class DayEndGateRow
    {
        /// <summary>
        /// Unlike the other rows, this one describes a single day-end close, identified by Id,
        /// rather than totals for a whole area.
        /// </summary>
        public Guid Id { get; init; }
        public DateTime CloseDate { get; init; }
        public DateTime ClosedAt { get; init; }
        public bool Locked { get; init; }
        public decimal CashCounted { get; init; }
        public decimal ExpectedCash { get; init; }
        /// <summary>
        /// Kept as its own value, not worked out here from CashCounted and ExpectedCash, so readers
        /// get whatever figure was supplied with the row.
        /// </summary>
        public decimal Variance { get; init; }
        public int ShiftCount { get; init; }
        public int SalesCount { get; init; }
        /// <summary>
        /// A decimal amount for point-of-sale over or short, kept apart from Variance.
        /// </summary>
        public decimal PosOverShort { get; init; }
        public int ClosedShiftCount { get; init; }
        public int DenominationShiftCount { get; init; }
        public int ShareEvidenceCount { get; init; }
    }
}
