using System;

namespace Talroria.Contracts;

/// <summary>
/// Members get implicit positional values, so inserting or reordering them renumbers every later
/// member.
/// </summary>
public enum Feature {
    Sales, Purchase, Inventory, Accounting, Vat, Pos, Barcode, MultiUser,
    Mobile, Web, PrintDesigner, LabelDesigner, ReportsAdv, Audit,
    Api, MultiBranch, BackupCloud, Variants, SerialImei, Payroll,
    PackTrading, PackRetail, PackDistribution, PackGarage,
    // Used by the Edge (Licensing, Api, Domain); appended so earlier values keep their numbers.
    AccountingBasic, AccountingBook, AccountingCore, AccountingLedger, AccountingReports,
    AccountingVat, Accounts, Acct, Admin, AdminOps, AdvancePayments, Advanced, AdvancedControls,
    AdvancedReports, AllowGarageModule, AllowInventory, Amortization, Analytics, Approvals, Assets,
    Auto, Backup, Backups, Bank, BasicAccounting, Billing, Books, BooksHealth, Bundles, CORE, CRM,
    CardSettlement, CashManagement, Cheques, Commission, CoreAccounting, CostTrueUp, Credit,
    CrossBranchAnalytics, CustomThemes, CustomersParty, DailyDigest, DataBackupImport, DataImport,
    DayEnd, DepSchedule, DesignLabels, DesignTemplates, DocFlowPolicy, DocPrint, EInvoice,
    EInvoicing, EditItem, Employees, EnGarage, EnPurchase, EnSales, Erp, ErpCore, ErrorLog,
    ExceptionEngine, ExportSettings, FancyReports, Fifo, FinanceCore, FinancialReports,
    Fixed_Assets_Accounting, FullInventory, GL, Garage, GarageInsuranceCustomers, GarageJobCard,
    GarageJobCards, GarageReports, GarageReservations, GarageServiceFlow, GarageVehicle,
    GarageWorkbench, Gl, GrniReport, HR, Hr, HrPayroll, Hrms, ImportCharges, ImportExport,
    Insurance, InventoryAdvanced, InventoryCost, InventoryCosting, InventoryMasters,
    InventoryMirror, InventoryReports, InventoryTransactions, InventoryValuation, Invoicing,
    ItSheet, Item, ItemCreate, ItemMaster, ItemTree, ItemsMaster, JobCard, JobCosting,
    JournalVouchers, LabelConfig, LocalDb, MItms, ManagementReports, Masters, MultiCompany,
    MultiCurrency, MultiDimension, NetcomsBilling, OfflineSales, OpeningBalances, Operational, POS,
    ParCustomer, ParSupplier, Party, PartyCustomerStatement, PettyCash, PointOfSale, PosLite,
    PosReports, PosRetail, PosSales, PosTiles, PosWorkflow, Pricing, Print, Production,
    Profitability, PurchaseAndSales, PurchaseDocs, PurchaseExpenses, PurchaseIntel, PurchaseOrder,
    Purchases, Purchasing, REPORTS, ReportFinance, ReportManagementKpi, Reporting, Reports,
    ReportsAnalytics, ReportsBasic, ReportsDetail, ReportsMaster, Retail, RoleFeatureAccess, STOCK,
    SalesActivity, SalesCrm, SalesDocs, ServiceContracts, StandardReports, StandardsSeats, Stock,
    StockItems, StockLedger, StockTracking, StockValue, SuppliersParty, Sync, TalroriaRemote,
    TalroriaServiceConnect, Tax, TaxBooks, TaxEngine, TaxLedger, TaxStatutory, Taxation,
    UaeEInvoice, UsersRolesAccess, VanSales, VatManagement, VatReturns, VehicleGarage,
    VoucherControls, WebApp, WorkflowApprovals, Workflows
}

public enum Limit { Companies, Branches, DesktopUsers, WebUsers, MobileUsers, Devices, PosTerminals,
    // Used by the Edge (Licensing, Api, Domain); appended so earlier values keep their numbers.
    KioskApps, OrgChartDepth, OutputLocations, PrintQueues, Workers, login_slots, users,
    // The Edge's names for the limits above (seat kinds, licensee counts); Seats is the trial's
    // and the developer fallback's one seat count, which is the desktop seat. Aliases last, so no
    // implicit value follows them.
    Desktop = DesktopUsers, WebBrowser = WebUsers, LicenseMobile = MobileUsers, Pos = PosTerminals,
    Company = Companies, Branch = Branches, LicenseInstallation = Devices, Seats = DesktopUsers
}

/// <summary>
/// The same positional numbering applies to these states.
/// </summary>
public enum LicenseState { Valid, Grace, Suspect, ReadOnly,
    // Used by the Edge licensing; appended so earlier values keep their numbers.
    Active, Licensed, Invalid, Expired, GracePeriod, GraceExpired, ClockSuspect, ClockRollback, Invalid_ClockSuspect }

public interface IEntitlements {
    bool Has(Feature f);
    int Cap(Limit l);
    int InUse(Limit l);
    DateOnly ExpiresAt { get; }
    LicenseState State { get; }
}
