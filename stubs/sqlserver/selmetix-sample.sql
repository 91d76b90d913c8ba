-- A small Selmetix (old system) database for the SQL Server stand-in: the tbl_* tables and columns
-- the migration tool's reader reads, in SQL Server's column types, with a handful of rows each.
-- Dates are written 'yyyy-MM-dd HH:mm:ss'. Voucher types: 1 opening balance, 2 opening stock,
-- 4 payment, 5 receipt, 6 journal, 8 PDC receivable, 9 PDC clearance, 13 purchase, 19 sales,
-- 29 expense, 30 advance receipt. Groups 22/26 hold suppliers/customers, 27 cash, 28 bank.
CREATE TABLE tbl_Company (companyId numeric(18,0) NOT NULL PRIMARY KEY, companyName nvarchar(200), address nvarchar(500), tin nvarchar(50), phone nvarchar(50), email nvarchar(100), booksBeginingFrom datetime);
INSERT INTO tbl_Company VALUES (1, 'Sahara Building Materials LLC', 'Industrial Area 4, Sharjah', '100234567800003', '+971 6 555 0101', 'accounts@sahara.example', '2024-01-01 00:00:00');

CREATE TABLE tbl_AccountGroup (accountGroupId numeric(18,0) NOT NULL PRIMARY KEY, accountGroupName nvarchar(100), groupUnder numeric(18,0), nature nvarchar(20));
INSERT INTO tbl_AccountGroup VALUES (10, 'Current Assets', 0, 'Assets'), (11, 'Capital Account', 0, 'Liabilities'), (12, 'Sales Account', 0, 'Income'),
  (13, 'Indirect Expenses', 0, 'Expenses'), (14, 'Duties and Taxes', 0, 'Liabilities'), (15, 'Purchase Account', 0, 'Expenses'),
  (22, 'Sundry Creditors', 0, 'Liabilities'), (26, 'Sundry Debtors', 10, 'Assets'), (27, 'Cash-in-Hand', 10, 'Assets'), (28, 'Bank Account', 10, 'Assets'),
  (34, 'Fixed Assets', 0, 'Assets');

CREATE TABLE tbl_AccountLedger (ledgerId numeric(18,0) NOT NULL PRIMARY KEY, ledgerName nvarchar(200), accountGroupId numeric(18,0), ledgerCode nvarchar(50), tin nvarchar(50),
  address nvarchar(500), phone nvarchar(50), mobile nvarchar(50), email nvarchar(100), creditPeriod int, creditLimit decimal(18,5), country nvarchar(50), state nvarchar(50),
  taxTreatment nvarchar(50), reverseCharge bit, openingBalance decimal(18,5), crOrDr nvarchar(2));
INSERT INTO tbl_AccountLedger VALUES
  (1, 'Cash', 27, 'CASH', NULL, NULL, NULL, NULL, NULL, 0, 0, 'UAE', NULL, NULL, 0, 0, 'Dr'),
  (2, 'Emirates Bank Current', 28, 'BANK1', NULL, NULL, NULL, NULL, NULL, 0, 0, 'UAE', NULL, NULL, 0, 5000, 'Dr'),
  (3, 'Sales Account', 12, NULL, NULL, NULL, NULL, NULL, NULL, 0, 0, NULL, NULL, NULL, 0, 0, 'Cr'),
  (4, 'Purchase Account', 15, NULL, NULL, NULL, NULL, NULL, NULL, 0, 0, NULL, NULL, NULL, 0, 0, 'Dr'),
  (5, 'Office Rent', 13, NULL, NULL, NULL, NULL, NULL, NULL, 0, 0, NULL, NULL, NULL, 0, 0, 'Dr'),
  (10, 'Al Noor Trading', 26, 'ALNOOR', '100345678900003', 'Deira, Dubai', '+971 4 555 0110', '+971 50 555 0110', 'ap@alnoor.example', 30, 20000, 'UAE', 'Dubai', 'Registered', 0, 0, 'Dr'),
  (11, 'Gulf Star Contracting', 26, 'GULFSTAR', NULL, 'Ajman', NULL, '+971 55 555 0111', NULL, 15, 0, 'UAE', 'Ajman', 'Unregistered', 0, 0, 'Dr'),
  (20, 'Desert Supplies FZE', 22, 'DESERT', '100456789000003', 'Jebel Ali, Dubai', '+971 4 555 0120', NULL, 'sales@desert.example', 45, 0, 'UAE', 'Dubai', 'Registered', 0, 0, 'Cr'),
  (30, 'Owner Capital', 11, NULL, NULL, NULL, NULL, NULL, NULL, 0, 0, NULL, NULL, NULL, 0, 5000, 'Cr'),
  (31, 'PDC Receivable', 10, NULL, NULL, NULL, NULL, NULL, NULL, 0, 0, NULL, NULL, NULL, 0, 0, 'Dr'),
  (32, 'Office Equipment', 34, NULL, NULL, NULL, NULL, NULL, NULL, 0, 0, NULL, NULL, NULL, 0, 0, 'Dr'),
  (50, 'Profit and Loss', 0, NULL, NULL, NULL, NULL, NULL, NULL, 0, 0, NULL, NULL, NULL, 0, 0, 'Dr'),
  (816, 'Output VAT Std Rated', 14, NULL, NULL, NULL, NULL, NULL, NULL, 0, 0, NULL, NULL, NULL, 0, 0, 'Cr'),
  (818, 'Input VAT', 14, NULL, NULL, NULL, NULL, NULL, NULL, 0, 0, NULL, NULL, NULL, 0, 0, 'Dr');

CREATE TABLE tbl_Unit (unitId numeric(18,0) NOT NULL PRIMARY KEY, unitName nvarchar(50), noOfDecimalplaces int);
INSERT INTO tbl_Unit VALUES (1, 'PCS', 0), (2, 'BOX', 0), (3, 'KG', 3);

CREATE TABLE tbl_Tax (taxId numeric(18,0) NOT NULL PRIMARY KEY, taxName nvarchar(50), rate decimal(18,5));
INSERT INTO tbl_Tax VALUES (1, 'Out of Scope', 0), (2, 'Std Rated 5%', 5), (4, 'Zero Rated', 0), (5, 'Exempt', 0);

CREATE TABLE tbl_Godown (godownId numeric(18,0) NOT NULL PRIMARY KEY, godownName nvarchar(50));
INSERT INTO tbl_Godown VALUES (1, 'Main Store');

CREATE TABLE tbl_Product (productId numeric(18,0) NOT NULL PRIMARY KEY, productCode nvarchar(50), productName nvarchar(200), arabicName nvarchar(200), unitId numeric(18,0), taxId numeric(18,0),
  purchaseRate decimal(18,5), salesRate decimal(18,5), productType nvarchar(50), hsCode nvarchar(20), minimumStock decimal(18,5), maximumStock decimal(18,5), reorderLevel decimal(18,5),
  allowBatch bit, isActive bit);
INSERT INTO tbl_Product VALUES
  (1, 'BOLT-M10', 'Steel Bolt M10', NULL, 1, 2, 6, 10, 'StockItem', '731815', 50, 1000, 100, 0, 1),
  (2, 'CEM-50', 'Cement Bag 50kg', NULL, 3, 2, 18, 25, 'StockItem', '252329', 0, 0, 0, 0, 1),
  (3, 'SRV-DEL', 'Delivery Charge', NULL, 1, 2, 0, 50, 'NonStockItem', NULL, 0, 0, 0, 0, 1);

CREATE TABLE tbl_UnitConvertion (unitConvertionId numeric(18,0) NOT NULL PRIMARY KEY, productId numeric(18,0), unitId numeric(18,0), conversionRate decimal(18,5));
INSERT INTO tbl_UnitConvertion VALUES (1, 1, 1, 1), (2, 1, 2, 12), (3, 2, 3, 1), (4, 3, 1, 1);

-- trading documents
CREATE TABLE tbl_SalesMaster (salesMasterId numeric(18,0) NOT NULL PRIMARY KEY, voucherNo nvarchar(50), invoiceNo nvarchar(50), date datetime, ledgerId numeric(18,0), salesAccount numeric(18,0),
  taxAmount decimal(18,5), billDiscount decimal(18,5), additionalCost decimal(18,5), grandTotal decimal(18,5), status nvarchar(20), lpoNo nvarchar(50), lpoDate datetime,
  manualInvoiceNo nvarchar(50), narration nvarchar(500), customerName nvarchar(200), creditPeriod int);
INSERT INTO tbl_SalesMaster VALUES
  (1, '1', 'SI-1', '2024-01-10 00:00:00', 10, 3, 5, 0, 0, 105, 'Active', 'LPO-77', '2024-01-08 00:00:00', NULL, 'Bolts for site 3', 'Al Noor Trading', 30),
  (2, '2', 'SI-2', '2024-01-15 00:00:00', 11, 3, 5, 0, 0, 105, 'Active', NULL, NULL, NULL, 'Cement, never posted', 'Gulf Star Contracting', 15),
  (3, '3', 'SI-3', '2024-01-20 00:00:00', 10, 3, 2.5, 0, 0, 52.5, 'Cancel', NULL, NULL, NULL, 'Cancelled by customer', 'Al Noor Trading', 30);
CREATE TABLE tbl_SalesDetails (salesDetailsId numeric(18,0) NOT NULL PRIMARY KEY, salesMasterId numeric(18,0), productId numeric(18,0), qty decimal(18,5), rate decimal(18,5), discount decimal(18,5),
  taxId numeric(18,0), taxAmount decimal(18,5), grossAmount decimal(18,5), netAmount decimal(18,5), amount decimal(18,5), unitId numeric(18,0), slNo int, description nvarchar(500));
INSERT INTO tbl_SalesDetails VALUES
  (1, 1, 1, 10, 10, 0, 2, 5, 100, 100, 105, 1, 1, 'Steel Bolt M10'),
  (2, 2, 2, 4, 25, 0, 2, 5, 100, 100, 105, 3, 1, 'Cement Bag 50kg'),
  (3, 3, 3, 1, 50, 0, 2, 2.5, 50, 50, 52.5, 1, 1, 'Delivery Charge');

CREATE TABLE tbl_PurchaseMaster (purchaseMasterId numeric(18,0) NOT NULL PRIMARY KEY, voucherNo nvarchar(50), invoiceNo nvarchar(50), date datetime, ledgerId numeric(18,0), purchaseAccount numeric(18,0),
  taxAmount decimal(18,5), billDiscount decimal(18,5), additionalCost decimal(18,5), grandTotal decimal(18,5), status nvarchar(20), vendorInvoiceNo nvarchar(50), vendorInvoiceDate datetime,
  manualInvoiceNo nvarchar(50), narration nvarchar(500), creditPeriod int);
INSERT INTO tbl_PurchaseMaster VALUES (1, '1', 'PI-1', '2024-01-05 00:00:00', 20, 4, 30, 0, 0, 630, 'Active', 'DS-778', '2024-01-04 00:00:00', NULL, 'Bolts stock', 45);
CREATE TABLE tbl_PurchaseDetails (purchaseDetailsId numeric(18,0) NOT NULL PRIMARY KEY, purchaseMasterId numeric(18,0), productId numeric(18,0), qty decimal(18,5), rate decimal(18,5), discount decimal(18,5),
  taxId numeric(18,0), taxAmount decimal(18,5), grossAmount decimal(18,5), netAmount decimal(18,5), amount decimal(18,5), unitId numeric(18,0), slNo int, description nvarchar(500));
INSERT INTO tbl_PurchaseDetails VALUES (1, 1, 1, 100, 6, 0, 2, 30, 600, 600, 630, 1, 1, 'Steel Bolt M10');

CREATE TABLE tbl_PurchaseReturnMaster (purchaseReturnMasterId numeric(18,0) NOT NULL PRIMARY KEY, voucherNo nvarchar(50), invoiceNo nvarchar(50), date datetime, ledgerId numeric(18,0), purchaseAccount numeric(18,0),
  taxAmount decimal(18,5), billDiscount decimal(18,5), additionalCost decimal(18,5), grandTotal decimal(18,5), status nvarchar(20), vendorInvoiceNo nvarchar(50), vendorInvoiceDate datetime,
  manualInvoiceNo nvarchar(50), narration nvarchar(500), creditPeriod int, purchaseMasterId numeric(18,0));
CREATE TABLE tbl_PurchaseReturnDetails (purchaseReturnDetailsId numeric(18,0) NOT NULL PRIMARY KEY, purchaseReturnMasterId numeric(18,0), productId numeric(18,0), qty decimal(18,5), rate decimal(18,5), discount decimal(18,5),
  taxId numeric(18,0), taxAmount decimal(18,5), grossAmount decimal(18,5), netAmount decimal(18,5), amount decimal(18,5), unitId numeric(18,0), slNo int, description nvarchar(500));
CREATE TABLE tbl_SalesReturnMaster (salesReturnMasterId numeric(18,0) NOT NULL PRIMARY KEY, voucherNo nvarchar(50), invoiceNo nvarchar(50), date datetime, ledgerId numeric(18,0), salesAccount numeric(18,0),
  taxAmount decimal(18,5), billDiscount decimal(18,5), additionalCost decimal(18,5), grandTotal decimal(18,5), status nvarchar(20), vendorInvoiceNo nvarchar(50), vendorInvoiceDate datetime,
  manualInvoiceNo nvarchar(50), narration nvarchar(500), creditPeriod int, salesMasterId numeric(18,0));
CREATE TABLE tbl_SalesReturnDetails (salesReturnDetailsId numeric(18,0) NOT NULL PRIMARY KEY, salesReturnMasterId numeric(18,0), productId numeric(18,0), qty decimal(18,5), rate decimal(18,5), discount decimal(18,5),
  taxId numeric(18,0), taxAmount decimal(18,5), grossAmount decimal(18,5), netAmount decimal(18,5), amount decimal(18,5), unitId numeric(18,0), slNo int, description nvarchar(500));
CREATE TABLE tbl_AssetPurchaseMaster (assetPurchaseMasterId numeric(18,0) NOT NULL PRIMARY KEY, voucherNo nvarchar(50), invoiceNo nvarchar(50), date datetime, ledgerId numeric(18,0), assetAccount numeric(18,0),
  taxAmount decimal(18,5), billDiscount decimal(18,5), additionalCost decimal(18,5), grandTotal decimal(18,5), status nvarchar(20), vendorInvoiceNo nvarchar(50), vendorInvoiceDate datetime,
  manualInvoiceNo nvarchar(50), narration nvarchar(500), creditPeriod int);
CREATE TABLE tbl_AssetPurchaseDetails (assetPurchaseDetailsId numeric(18,0) NOT NULL PRIMARY KEY, assetPurchaseMasterId numeric(18,0), productId numeric(18,0), qty decimal(18,5), rate decimal(18,5), discount decimal(18,5),
  taxId numeric(18,0), taxAmount decimal(18,5), grossAmount decimal(18,5), netAmount decimal(18,5), amount decimal(18,5), unitId numeric(18,0), slNo int, description nvarchar(500));

-- money, journal and expense vouchers
CREATE TABLE tbl_ReceiptMaster (receiptMasterId numeric(18,0) NOT NULL PRIMARY KEY, voucherNo nvarchar(50), invoiceNo nvarchar(50), date datetime, ledgerId numeric(18,0), totalAmount decimal(18,5),
  discount decimal(18,5), netAmount decimal(18,5), commission decimal(18,5), narration nvarchar(500), manualInvoiceNo nvarchar(50));
INSERT INTO tbl_ReceiptMaster VALUES (1, '1', 'RV-1', '2024-01-25 00:00:00', 1, 105, 0, 105, 0, 'Al Noor pays SI-1', NULL);
CREATE TABLE tbl_ReceiptDetails (receiptDetailsId numeric(18,0) NOT NULL PRIMARY KEY, receiptMasterId numeric(18,0), ledgerId numeric(18,0), amount decimal(18,5), chequeNo nvarchar(50), chequeDate datetime,
  bankName nvarchar(100), commission decimal(18,5));
INSERT INTO tbl_ReceiptDetails VALUES (1, 1, 10, 105, NULL, NULL, NULL, 0);
CREATE TABLE tbl_PaymentMaster (paymentMasterId numeric(18,0) NOT NULL PRIMARY KEY, voucherNo nvarchar(50), invoiceNo nvarchar(50), date datetime, ledgerId numeric(18,0), totalAmount decimal(18,5),
  discount decimal(18,5), netAmount decimal(18,5), commission decimal(18,5), narration nvarchar(500), manualInvoiceNo nvarchar(50));
INSERT INTO tbl_PaymentMaster VALUES (1, '1', 'PV-1', '2024-01-28 00:00:00', 2, 630, 0, 630, 0, 'Desert Supplies for PI-1', NULL);
CREATE TABLE tbl_PaymentDetails (paymentDetailsId numeric(18,0) NOT NULL PRIMARY KEY, paymentMasterId numeric(18,0), ledgerId numeric(18,0), amount decimal(18,5), chequeNo nvarchar(50), chequeDate datetime,
  bankName nvarchar(100), commission decimal(18,5));
INSERT INTO tbl_PaymentDetails VALUES (1, 1, 20, 630, 'CHQ-100', '2024-01-28 00:00:00', 'Emirates Bank', 0);

CREATE TABLE tbl_JournalMaster (journalMasterId numeric(18,0) NOT NULL PRIMARY KEY, voucherNo nvarchar(50), invoiceNo nvarchar(50), date datetime, narration nvarchar(500), totalAmount decimal(18,5));
INSERT INTO tbl_JournalMaster VALUES (1, '1', 'JV-1', '2024-01-31 00:00:00', 'January rent paid by the owner', 500);
CREATE TABLE tbl_JournalDetails (journalDetailsId numeric(18,0) NOT NULL PRIMARY KEY, journalMasterId numeric(18,0), ledgerId numeric(18,0), debit decimal(18,5), credit decimal(18,5));
INSERT INTO tbl_JournalDetails VALUES (1, 1, 5, 500, 0), (2, 1, 30, 0, 500);
CREATE TABLE tbl_CreditNoteMaster (creditNoteMasterId numeric(18,0) NOT NULL PRIMARY KEY, voucherNo nvarchar(50), invoiceNo nvarchar(50), date datetime, narration nvarchar(500), totalAmount decimal(18,5));
CREATE TABLE tbl_DebitNoteMaster (debitNoteMasterId numeric(18,0) NOT NULL PRIMARY KEY, voucherNo nvarchar(50), invoiceNo nvarchar(50), date datetime, narration nvarchar(500), totalAmount decimal(18,5));

CREATE TABLE tbl_ExpenseMaster (expenseMasterId numeric(18,0) NOT NULL PRIMARY KEY, voucherNo nvarchar(50), invoiceNo nvarchar(50), date datetime, ledgerId numeric(18,0), narration nvarchar(500),
  taxAmount decimal(18,5), grandTotal decimal(18,5));
INSERT INTO tbl_ExpenseMaster VALUES (1, '1', 'EXP-1', '2024-02-02 00:00:00', 1, 'Office rent top-up', 0, 200);
CREATE TABLE tbl_ExpenseDetails (expenseDetailsId numeric(18,0) NOT NULL PRIMARY KEY, expenseMasterId numeric(18,0), ledgerId numeric(18,0), amount decimal(18,5), taxId numeric(18,0), taxAmount decimal(18,5),
  supplierName nvarchar(200), memo nvarchar(500), chequeNo nvarchar(50));
INSERT INTO tbl_ExpenseDetails VALUES (1, 1, 5, 200, 1, 0, 'Landlord', 'February top-up', NULL);

CREATE TABLE tbl_AdvanceReceipt (advanceReceiptId numeric(18,0) NOT NULL PRIMARY KEY, voucherNo nvarchar(50), invoiceNo nvarchar(50), date datetime, ledgerId numeric(18,0), cashOrBankId numeric(18,0),
  amount decimal(18,5), chequeNo nvarchar(50), chequeDate datetime, narration nvarchar(500), againstMasterId numeric(18,0));
INSERT INTO tbl_AdvanceReceipt VALUES (1, '1', 'ADR-1', '2024-02-05 00:00:00', 11, 2, 300, NULL, NULL, 'Advance for the March order', 0);

CREATE TABLE tbl_PDCReceivableMaster (pdcReceivableMasterId numeric(18,0) NOT NULL PRIMARY KEY, voucherNo nvarchar(50), invoiceNo nvarchar(50), date datetime, ledgerId numeric(18,0), amount decimal(18,5),
  chequeNo nvarchar(50), chequeDate datetime, narration nvarchar(500), bankName nvarchar(100), bankId numeric(18,0));
INSERT INTO tbl_PDCReceivableMaster VALUES (1, '1', 'PDCR-1', '2024-02-10 00:00:00', 10, 400, 'PDC-55', '2024-03-01 00:00:00', 'Post-dated cheque from Al Noor', 'ADCB', 2);
CREATE TABLE tbl_PDCPayableMaster (pdcPayableMasterId numeric(18,0) NOT NULL PRIMARY KEY, voucherNo nvarchar(50), invoiceNo nvarchar(50), date datetime, ledgerId numeric(18,0), amount decimal(18,5),
  chequeNo nvarchar(50), chequeDate datetime, narration nvarchar(500), bankName nvarchar(100), bankId numeric(18,0));
CREATE TABLE tbl_PDCClearanceMaster (pdcClearanceMasterId numeric(18,0) NOT NULL PRIMARY KEY, voucherNo nvarchar(50), invoiceNo nvarchar(50), date datetime, ledgerId numeric(18,0), type nvarchar(50),
  againstId numeric(18,0), status nvarchar(20));
INSERT INTO tbl_PDCClearanceMaster VALUES (1, '1', 'PDCC-1', '2024-03-01 00:00:00', 2, 'PDC Receivable', 1, 'Cleared');

-- stock documents
CREATE TABLE tbl_StockJournalMaster (stockJournalMasterId numeric(18,0) NOT NULL PRIMARY KEY, voucherNo nvarchar(50), date datetime, narration nvarchar(500));
CREATE TABLE tbl_StockJournalDetails (stockJournalDetailsId numeric(18,0) NOT NULL PRIMARY KEY, stockJournalMasterId numeric(18,0), productId numeric(18,0), qty decimal(18,5), rate decimal(18,5),
  amount decimal(18,5), consumptionOrProduction nvarchar(20), godownId numeric(18,0));
CREATE TABLE tbl_PhysicalStockMaster (physicalStockMasterId numeric(18,0) NOT NULL PRIMARY KEY, voucherNo nvarchar(50), date datetime, narration nvarchar(500));
CREATE TABLE tbl_PhysicalStockDetails (physicalStockDetailsId numeric(18,0) NOT NULL PRIMARY KEY, physicalStockMasterId numeric(18,0), productId numeric(18,0), qty decimal(18,5), rate decimal(18,5),
  amount decimal(18,5), godownId numeric(18,0));

-- the ledger, the bill-by-bill table and the stock ledger
CREATE TABLE tbl_LedgerPosting (ledgerPostingId numeric(18,0) NOT NULL PRIMARY KEY, voucherTypeId numeric(18,0), voucherNo nvarchar(50), ledgerId numeric(18,0), date datetime,
  debit decimal(18,5), credit decimal(18,5));
INSERT INTO tbl_LedgerPosting VALUES
  (1, 1, '1', 2, '2024-01-01 00:00:00', 5000, 0),
  (2, 1, '2', 30, '2024-01-01 00:00:00', 0, 5000),
  (3, 13, '1', 4, '2024-01-05 00:00:00', 600, 0), (4, 13, '1', 818, '2024-01-05 00:00:00', 30, 0), (5, 13, '1', 20, '2024-01-05 00:00:00', 0, 630),
  (6, 19, '1', 10, '2024-01-10 00:00:00', 105, 0), (7, 19, '1', 3, '2024-01-10 00:00:00', 0, 100), (8, 19, '1', 816, '2024-01-10 00:00:00', 0, 5),
  (9, 5, '1', 1, '2024-01-25 00:00:00', 105, 0), (10, 5, '1', 10, '2024-01-25 00:00:00', 0, 105),
  (11, 4, '1', 20, '2024-01-28 00:00:00', 630, 0), (12, 4, '1', 2, '2024-01-28 00:00:00', 0, 630),
  (13, 6, '1', 5, '2024-01-31 00:00:00', 500, 0), (14, 6, '1', 30, '2024-01-31 00:00:00', 0, 500),
  (15, 29, '1', 5, '2024-02-02 00:00:00', 200, 0), (16, 29, '1', 1, '2024-02-02 00:00:00', 0, 200),
  (17, 30, '1', 2, '2024-02-05 00:00:00', 300, 0), (18, 30, '1', 11, '2024-02-05 00:00:00', 0, 300),
  (19, 8, '1', 31, '2024-02-10 00:00:00', 400, 0), (20, 8, '1', 10, '2024-02-10 00:00:00', 0, 400),
  (21, 9, '1', 2, '2024-03-01 00:00:00', 400, 0), (22, 9, '1', 31, '2024-03-01 00:00:00', 0, 400);
CREATE TABLE tbl_PartyBalance (partyBalanceId numeric(18,0) NOT NULL PRIMARY KEY, voucherTypeId numeric(18,0), voucherNo nvarchar(50), ledgerId numeric(18,0), againstVoucherTypeId numeric(18,0),
  againstVoucherNo nvarchar(50), debit decimal(18,5), credit decimal(18,5));
INSERT INTO tbl_PartyBalance VALUES
  (1, 13, '1', 20, 13, '1', 0, 630), (2, 19, '1', 10, 19, '1', 105, 0),
  (3, 5, '1', 10, 19, '1', 0, 105), (4, 4, '1', 20, 13, '1', 630, 0),
  (5, 30, '1', 11, NULL, NULL, 0, 300), (6, 8, '1', 10, NULL, NULL, 0, 400);
CREATE TABLE tbl_StockPosting (stockPostingId numeric(18,0) NOT NULL PRIMARY KEY, voucherTypeId numeric(18,0), voucherNo nvarchar(50), date datetime, productId numeric(18,0), inwardQty decimal(18,5),
  outwardQty decimal(18,5), rate decimal(18,5), godownId numeric(18,0));
INSERT INTO tbl_StockPosting VALUES
  (1, 2, '1', '2024-01-01 00:00:00', 2, 50, 0, 18, 1),
  (2, 13, '1', '2024-01-05 00:00:00', 1, 100, 0, 6, 1),
  (3, 19, '1', '2024-01-10 00:00:00', 1, 0, 10, 6, 1);

-- settings and history the tool keeps in the Legacy Archive only
CREATE TABLE tbl_User (userId numeric(18,0) NOT NULL PRIMARY KEY, userName nvarchar(50), password nvarchar(100), roleId numeric(18,0), active bit);
INSERT INTO tbl_User VALUES (1, 'admin', 'x9!admin', 1, 1), (2, 'cashier', 'x9!cash', 2, 1);
