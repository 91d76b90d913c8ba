/*
 * Reads the restored Selmetix database over one lazily opened SqlConnection and turns its tables
 * into record lists or lookups. Every query goes through Select or Scalar with the same command
 * timeout. Dated header queries append the shared Period filter and take their parameters from
 * Range. Detail queries read whole tables and group the rows by master id, so callers join lines
 * to whichever headers they kept. Several document kinds share one private query builder that is
 * fed table and column names. Ledger and bill rows are keyed by voucher number, or by voucher type
 * and number.
 */
using System.Data;
using Dapper;
using Microsoft.Data.SqlClient;

namespace Talroria.Migrate.Sources.Selmetix;

/// <summary>An Selmetix account-group row.</summary>
public sealed record GroupRow(long Id, string Name, long ParentId, string Nature);

/// <summary>An Selmetix ledger row with its contact, tax and opening details.</summary>
public sealed record LedgerRow(
    long Id,
    string Name,
    long GroupId,
    string Code,
    string Tin,
    string Address,
    string Phone,
    string Mobile,
    string Email,
    int CreditPeriod,
    decimal CreditLimit,
    string Country,
    string State,
    string TaxTreatment,
    bool ReverseCharge,
    decimal OpeningBalance,
    string CrOrDr);

/// <summary>
/// Reads the Selmetix SQL Server database (read-only) with Dapper: T-SQL over the tbl_* tables, each
/// column aliased and cast to the row record's own name and type. Period filters take the dates as
/// parameters; a row without a date fails whichever bound is set.
/// </summary>
public sealed class SelmetixReader : IDisposable
{
    /// <summary>
    /// This command timeout, in seconds, applies to every query here, including the full reads of
    /// detail and ledger tables.
    /// </summary>
    private const int Timeout = 600;
    /// <summary>
    /// One connection is shared by every query. The reader owns it and closes it in Dispose.
    /// </summary>
    private readonly SqlConnection _conn;

    public SelmetixReader(string connectionString)
    {
        _conn = new SqlConnection(connectionString);
        // The name comes from parsing the string, so it is known even when the server cannot be
        // reached.
        Database = new SqlConnectionStringBuilder(connectionString).InitialCatalog;
    }

    /// <summary>The database name of the connection string (no round trip).</summary>
    public string Database { get; }

    private SqlConnection Conn
    {
        get
        {
            // The connection is opened on first use and again whenever it is found not open.
            // Building a reader therefore never touches the server, and connection errors surface
            // from the first query instead.
            if (_conn.State != ConnectionState.Open) _conn.Open();
            return _conn;
        }
    }

    /// <summary>
    /// When the query returns no row, ExecuteScalar gives default(T): 0 for numbers and null for
    /// reference types, despite the null-forgiving operator.
    /// </summary>
    public T Scalar<T>(string sql, object? param = null) => Conn.ExecuteScalar<T>(sql, param, commandTimeout: Timeout)!;

    /// <summary>
    /// Dapper buffers the results by default and AsList returns that list, so every row has been
    /// read before this returns and the connection is free for the next query.
    /// </summary>
    public List<T> Select<T>(string sql, object? param = null) => Conn.Query<T>(sql, param, commandTimeout: Timeout).AsList();

    /// <summary>
    /// The filter starts with AND, which is why each dated query has WHERE 1 = 1. The upper bound
    /// is the start of the next day and is exclusive, so a To of the 31st becomes [date] &lt; the
    /// 1st and still keeps a 17:30 entry on the 31st. A null bound switches that side off.
    /// </summary>
    private const string Period = " AND (@From IS NULL OR [date] >= @From) AND (@To IS NULL OR [date] < DATEADD(day, 1, @To))";
    private static object Range(DateTime? from, DateTime? to) => new { From = from?.Date, To = to?.Date };

    /// <summary>
    /// TOP 1 ordered by companyId picks the lowest-numbered company, and an empty table gives null.
    /// </summary>
    public CompanyRow? Company() => Select<CompanyRow>(
        "SELECT TOP 1 companyName AS Name, address AS Address, tin AS Trn, phone AS Phone, email AS Email, CAST(booksBeginingFrom AS datetime) AS BooksBegin FROM tbl_Company ORDER BY companyId").FirstOrDefault();

    // ---- catalogue (archive and audit) ----

    public List<(string, long)> AllTables() => Select<(string, long)>(
        "SELECT t.name, CAST(ISNULL(SUM(p.rows), 0) AS bigint) FROM sys.tables t LEFT JOIN sys.partitions p ON p.object_id = t.object_id AND p.index_id IN (0, 1) GROUP BY t.name ORDER BY t.name");

    /// <summary>
    /// Columns are listed per table in declaration order, with the type name found through
    /// user_type_id. AllTables above counts rows from sys.partitions and sums only the heap and
    /// clustered-index partitions (index_id 0 and 1), so a table's rows are not counted once per
    /// index.
    /// </summary>
    public List<(string, string, string, bool)> AllColumns() => Select<(string, string, string, bool)>(
        "SELECT t.name, c.name, ty.name, c.is_nullable FROM sys.tables t JOIN sys.columns c ON c.object_id = t.object_id JOIN sys.types ty ON ty.user_type_id = c.user_type_id ORDER BY t.name, c.column_id");

    /// <summary>Every row of one table, with the source's own column names. The name must be a table
    /// of the catalogue; it is quoted as an identifier.</summary>
    public IEnumerable<IReadOnlyDictionary<string, object?>> Rows(string table)
    {
        // The name must match a catalogue table exactly, case included. The check costs one
        // catalogue query per call.
        if (!AllTables().Any(t => t.Item1 == table)) throw new InvalidOperationException($"No table {table} in the Selmetix database.");
        // The name is bracket-quoted with every ] doubled, so a]b becomes [a]]b]. A table name
        // cannot be passed as a parameter, which is why it is quoted into the text instead.
        using var cmd = new SqlCommand("SELECT * FROM [" + table.Replace("]", "]]") + "]", Conn) { CommandTimeout = Timeout };
        // As an iterator, this does nothing until enumeration starts. The data reader then stays
        // open on the shared connection until the enumeration ends or is disposed.
        using var rd = cmd.ExecuteReader();
        while (rd.Read())
        {
            var row = new Dictionary<string, object?>(rd.FieldCount, StringComparer.Ordinal);
            // DBNull becomes null. Keys keep the source's column names and are compared ordinally,
            // so case matters.
            for (var i = 0; i < rd.FieldCount; i++) row[rd.GetName(i)] = rd.IsDBNull(i) ? null : rd.GetValue(i);
            yield return row;
        }
    }

    // ---- masters ----

    public List<GroupRow> Groups() => Select<GroupRow>(
        "SELECT CAST(accountGroupId AS bigint) AS Id, ISNULL(accountGroupName, '') AS Name, CAST(ISNULL(groupUnder, 0) AS bigint) AS ParentId, ISNULL(nature, '') AS Nature FROM tbl_AccountGroup ORDER BY accountGroupId");

    /// <summary>
    /// Nullable columns are folded to '' or 0 in SQL so the positional LedgerRow record can always
    /// be built. A GroupId of 0 therefore comes from a null accountGroupId.
    /// </summary>
    public List<LedgerRow> Ledgers() => Select<LedgerRow>(
        "SELECT CAST(ledgerId AS bigint) AS Id, ISNULL(ledgerName, '') AS Name, CAST(ISNULL(accountGroupId, 0) AS bigint) AS GroupId, ISNULL(ledgerCode, '') AS Code, ISNULL(tin, '') AS Tin, " +
        "ISNULL(address, '') AS Address, ISNULL(phone, '') AS Phone, ISNULL(mobile, '') AS Mobile, ISNULL(email, '') AS Email, CAST(ISNULL(creditPeriod, 0) AS int) AS CreditPeriod, " +
        "CAST(ISNULL(creditLimit, 0) AS decimal(18, 4)) AS CreditLimit, ISNULL(country, '') AS Country, ISNULL(state, '') AS State, ISNULL(taxTreatment, '') AS TaxTreatment, " +
        "CAST(ISNULL(reverseCharge, 0) AS bit) AS ReverseCharge, CAST(ISNULL(openingBalance, 0) AS decimal(18, 4)) AS OpeningBalance, ISNULL(crOrDr, '') AS CrOrDr FROM tbl_AccountLedger ORDER BY ledgerId");

    /// <summary>
    /// ArabicName and HsCode have no ISNULL and can come back null. IsActive is true when the
    /// source column is null.
    /// </summary>
    public List<ProductRow> Products() => Select<ProductRow>(
        "SELECT CAST(productId AS bigint) AS Id, ISNULL(productCode, '') AS Code, ISNULL(productName, '') AS Name, arabicName AS ArabicName, CAST(ISNULL(unitId, 0) AS bigint) AS UnitId, " +
        "CAST(ISNULL(taxId, 0) AS bigint) AS TaxId, CAST(ISNULL(purchaseRate, 0) AS decimal(18, 4)) AS PurchaseRate, CAST(ISNULL(salesRate, 0) AS decimal(18, 4)) AS SalesRate, ISNULL(productType, '') AS Type, " +
        "hsCode AS HsCode, CAST(ISNULL(minimumStock, 0) AS decimal(18, 4)) AS MinimumStock, CAST(ISNULL(maximumStock, 0) AS decimal(18, 4)) AS MaximumStock, CAST(ISNULL(reorderLevel, 0) AS decimal(18, 4)) AS ReorderLevel, " +
        "CAST(ISNULL(allowBatch, 0) AS bit) AS AllowBatch, CAST(ISNULL(isActive, 1) AS bit) AS IsActive FROM tbl_Product ORDER BY productId");

    public List<UnitRow> Units() => Select<UnitRow>(
        "SELECT CAST(unitId AS bigint) AS Id, ISNULL(unitName, '') AS Name, CAST(ISNULL(noOfDecimalplaces, 0) AS int) AS Decimals FROM tbl_Unit ORDER BY unitId");

    /// <summary>
    /// Conversion rates are read at six decimals, like quantities and line rates, while amounts
    /// elsewhere use four.
    /// </summary>
    public List<UnitConversionRow> UnitConversions() => Select<UnitConversionRow>(
        "SELECT CAST(productId AS bigint) AS ProductId, CAST(unitId AS bigint) AS UnitId, CAST(ISNULL(conversionRate, 0) AS decimal(18, 6)) AS Rate FROM tbl_UnitConvertion ORDER BY unitConvertionId");

    /// <summary>The cash and bank ledgers money vouchers were paid into or out of.</summary>
    public List<long> TenderLedgers() => Select<long>(
        "SELECT CAST(ledgerId AS bigint) FROM tbl_ReceiptMaster UNION SELECT CAST(ledgerId AS bigint) FROM tbl_PaymentMaster " +
        "UNION SELECT CAST(cashOrBankId AS bigint) FROM tbl_AdvanceReceipt UNION SELECT CAST(ledgerId AS bigint) FROM tbl_ExpenseMaster");

    // ---- trading documents: header columns per table, lines of its detail table ----

    private List<PiHeader> PiHeaders(string table, string id, string account, string refId, DateTime? from, DateTime? to) => Select<PiHeader>(
        $"SELECT CAST({id} AS bigint) AS Id, CONVERT(nvarchar(100), voucherNo) AS VoucherNo, CONVERT(nvarchar(100), invoiceNo) AS InvoiceNo, CAST([date] AS datetime) AS Date, " +
        $"CAST(ISNULL(ledgerId, 0) AS bigint) AS LedgerId, CAST(ISNULL({account}, 0) AS bigint) AS PurchaseAccount, CAST(ISNULL(taxAmount, 0) AS decimal(18, 4)) AS TaxAmount, " +
        "CAST(ISNULL(billDiscount, 0) AS decimal(18, 4)) AS BillDiscount, CAST(ISNULL(additionalCost, 0) AS decimal(18, 4)) AS AdditionalCost, CAST(ISNULL(grandTotal, 0) AS decimal(18, 4)) AS GrandTotal, " +
        "status AS Status, vendorInvoiceNo AS VendorInvoiceNo, CAST(vendorInvoiceDate AS datetime) AS VendorInvoiceDate, manualInvoiceNo AS ManualInvNo, narration AS Narration, " +
        $"CAST(ISNULL(creditPeriod, 0) AS int) AS CreditPeriod, CAST(ISNULL({refId}, 0) AS bigint) AS RefMasterId FROM {table} WHERE 1 = 1" + Period + $" ORDER BY {id}", Range(from, to));

    /// <summary>
    /// Every trading document uses this for its lines. The whole detail table is read with no
    /// period filter and grouped by the master id alias. Rows are ordered by slNo, so each group
    /// keeps its serial order. The master column name must exist in the detail table.
    /// </summary>
    private ILookup<long, SiLine> Lines(string table, string master) => Select<SiLine>(
        $"SELECT CAST({master} AS bigint) AS MasterId, CAST(ISNULL(productId, 0) AS bigint) AS ProductId, CAST(ISNULL(qty, 0) AS decimal(18, 6)) AS Qty, CAST(ISNULL(rate, 0) AS decimal(18, 6)) AS Rate, " +
        "CAST(ISNULL(discount, 0) AS decimal(18, 4)) AS Discount, CAST(ISNULL(taxId, 0) AS bigint) AS TaxId, CAST(ISNULL(taxAmount, 0) AS decimal(18, 4)) AS TaxAmount, " +
        "CAST(ISNULL(grossAmount, 0) AS decimal(18, 4)) AS Gross, CAST(ISNULL(netAmount, 0) AS decimal(18, 4)) AS Net, CAST(ISNULL(amount, 0) AS decimal(18, 4)) AS Amount, " +
        $"CAST(ISNULL(unitId, 0) AS bigint) AS UnitId, CAST(ISNULL(slNo, 0) AS int) AS SlNo, description AS Description FROM {table} ORDER BY {master}, slNo").ToLookup(l => l.MasterId);

    /// <summary>
    /// Sales headers have their own query because they read the LPO and customer-name columns,
    /// which the shared PiHeaders builder does not. Only the header list is filtered by period.
    /// </summary>
    public List<SiHeader> SalesHeaders(DateTime? from, DateTime? to) => Select<SiHeader>(
        "SELECT CAST(salesMasterId AS bigint) AS Id, CONVERT(nvarchar(100), voucherNo) AS VoucherNo, CONVERT(nvarchar(100), invoiceNo) AS InvoiceNo, CAST([date] AS datetime) AS Date, " +
        "CAST(ISNULL(ledgerId, 0) AS bigint) AS LedgerId, CAST(ISNULL(salesAccount, 0) AS bigint) AS SalesAccount, CAST(ISNULL(taxAmount, 0) AS decimal(18, 4)) AS TaxAmount, " +
        "CAST(ISNULL(billDiscount, 0) AS decimal(18, 4)) AS BillDiscount, CAST(ISNULL(additionalCost, 0) AS decimal(18, 4)) AS AdditionalCost, CAST(ISNULL(grandTotal, 0) AS decimal(18, 4)) AS GrandTotal, " +
        "status AS Status, lpoNo AS Lpo, CAST(lpoDate AS datetime) AS LpoDate, manualInvoiceNo AS ManualInvNo, narration AS Narration, customerName AS CustomerName, " +
        "CAST(ISNULL(creditPeriod, 0) AS int) AS CreditPeriod FROM tbl_SalesMaster WHERE 1 = 1" + Period + " ORDER BY salesMasterId", Range(from, to));

    public ILookup<long, SiLine> SalesLines() => Lines("tbl_SalesDetails", "salesMasterId");
    /// <summary>
    /// Returns the ledger rows for voucher type 19, keyed by voucher number in posting order.
    /// </summary>
    public ILookup<string, GlRow> SalesGl() => GlOfType(19);

    /// <summary>
    /// Passing the text "0" as refId puts a literal 0 into the SQL, so purchases and asset
    /// purchases always have RefMasterId 0.
    /// </summary>
    public List<PiHeader> PurchaseHeaders(DateTime? from, DateTime? to) => PiHeaders("tbl_PurchaseMaster", "purchaseMasterId", "purchaseAccount", "0", from, to);
    public ILookup<long, SiLine> PurchaseLines() => Lines("tbl_PurchaseDetails", "purchaseMasterId");
    /// <summary>
    /// Returns pass their source table's purchaseMasterId or salesMasterId column as refId, which
    /// fills RefMasterId.
    /// </summary>
    public List<PiHeader> PurchaseReturnHeaders(DateTime? from, DateTime? to) => PiHeaders("tbl_PurchaseReturnMaster", "purchaseReturnMasterId", "purchaseAccount", "purchaseMasterId", from, to);
    public ILookup<long, SiLine> PurchaseReturnLines() => Lines("tbl_PurchaseReturnDetails", "purchaseReturnMasterId");
    /// <summary>
    /// The salesAccount column is read into the PurchaseAccount property of the shared PiHeader
    /// record.
    /// </summary>
    public List<PiHeader> SalesReturnHeaders(DateTime? from, DateTime? to) => PiHeaders("tbl_SalesReturnMaster", "salesReturnMasterId", "salesAccount", "salesMasterId", from, to);
    public ILookup<long, SiLine> SalesReturnLines() => Lines("tbl_SalesReturnDetails", "salesReturnMasterId");
    public List<PiHeader> AssetPurchaseHeaders(DateTime? from, DateTime? to) => PiHeaders("tbl_AssetPurchaseMaster", "assetPurchaseMasterId", "assetAccount", "0", from, to);
    public ILookup<long, SiLine> AssetPurchaseLines() => Lines("tbl_AssetPurchaseDetails", "assetPurchaseMasterId");

    // ---- money and journal vouchers ----

    private List<VoucherHeader> VoucherHeaders(string table, string id, DateTime? from, DateTime? to) => Select<VoucherHeader>(
        $"SELECT CAST({id} AS bigint) AS Id, CONVERT(nvarchar(100), voucherNo) AS VoucherNo, CONVERT(nvarchar(100), invoiceNo) AS InvoiceNo, CAST([date] AS datetime) AS Date, " +
        "CAST(ISNULL(ledgerId, 0) AS bigint) AS TenderLedgerId, CAST(ISNULL(totalAmount, 0) AS decimal(18, 4)) AS TotalAmount, CAST(ISNULL(discount, 0) AS decimal(18, 4)) AS Discount, " +
        "CAST(ISNULL(netAmount, 0) AS decimal(18, 4)) AS NetAmount, CAST(ISNULL(commission, 0) AS decimal(18, 4)) AS Commission, narration AS Narration, manualInvoiceNo AS ManualInvNo " +
        $"FROM {table} WHERE 1 = 1" + Period + $" ORDER BY {id}", Range(from, to));

    /// <summary>
    /// As with Lines, the whole detail table is read and grouped by master id. ChequeNo, ChequeDate
    /// and Bank stay nullable.
    /// </summary>
    private ILookup<long, VoucherDetail> VoucherDetails(string table, string master) => Select<VoucherDetail>(
        $"SELECT CAST({master} AS bigint) AS MasterId, CAST(ISNULL(ledgerId, 0) AS bigint) AS LedgerId, CAST(ISNULL(amount, 0) AS decimal(18, 4)) AS Amount, chequeNo AS ChequeNo, " +
        $"CAST(chequeDate AS datetime) AS ChequeDate, bankName AS Bank, CAST(ISNULL(commission, 0) AS decimal(18, 4)) AS Commission FROM {table} ORDER BY {master}").ToLookup(d => d.MasterId);

    /// <summary>
    /// Receipts and payments share one header shape, in which the header's ledgerId is read as
    /// TenderLedgerId.
    /// </summary>
    public List<VoucherHeader> ReceiptHeaders(DateTime? from, DateTime? to) => VoucherHeaders("tbl_ReceiptMaster", "receiptMasterId", from, to);
    public ILookup<long, VoucherDetail> ReceiptDetails() => VoucherDetails("tbl_ReceiptDetails", "receiptMasterId");
    public List<VoucherHeader> PaymentHeaders(DateTime? from, DateTime? to) => VoucherHeaders("tbl_PaymentMaster", "paymentMasterId", from, to);
    public ILookup<long, VoucherDetail> PaymentDetails() => VoucherDetails("tbl_PaymentDetails", "paymentMasterId");

    /// <summary>
    /// Journals, credit notes and debit notes share this minimal header, and no detail rows are
    /// read for them here.
    /// </summary>
    private List<JournalHeader> JournalLike(string table, string id, DateTime? from, DateTime? to) => Select<JournalHeader>(
        $"SELECT CAST({id} AS bigint) AS Id, CONVERT(nvarchar(100), voucherNo) AS VoucherNo, CONVERT(nvarchar(100), invoiceNo) AS InvoiceNo, CAST([date] AS datetime) AS Date, " +
        $"narration AS Narration, CAST(ISNULL(totalAmount, 0) AS decimal(18, 4)) AS TotalAmount FROM {table} WHERE 1 = 1" + Period + $" ORDER BY {id}", Range(from, to));

    public List<JournalHeader> JournalHeaders(DateTime? from, DateTime? to) => JournalLike("tbl_JournalMaster", "journalMasterId", from, to);

    /// <summary>Credit notes (credit) or debit notes.</summary>
    public List<JournalHeader> NoteHeaders(bool credit, DateTime? from, DateTime? to) => credit
        ? JournalLike("tbl_CreditNoteMaster", "creditNoteMasterId", from, to)
        : JournalLike("tbl_DebitNoteMaster", "debitNoteMasterId", from, to);

    /// <summary>
    /// The expense header's ledgerId is read as PaidFromLedgerId. The detail lines below carry
    /// their own tax id and tax amount.
    /// </summary>
    public List<ExpenseHeader> ExpenseHeaders(DateTime? from, DateTime? to) => Select<ExpenseHeader>(
        "SELECT CAST(expenseMasterId AS bigint) AS Id, CONVERT(nvarchar(100), voucherNo) AS VoucherNo, CONVERT(nvarchar(100), invoiceNo) AS InvoiceNo, CAST([date] AS datetime) AS Date, " +
        "CAST(ISNULL(ledgerId, 0) AS bigint) AS PaidFromLedgerId, narration AS Narration, CAST(ISNULL(taxAmount, 0) AS decimal(18, 4)) AS TaxAmount, " +
        "CAST(ISNULL(grandTotal, 0) AS decimal(18, 4)) AS GrandTotal FROM tbl_ExpenseMaster WHERE 1 = 1" + Period + " ORDER BY expenseMasterId", Range(from, to));

    public ILookup<long, ExpenseDetail> ExpenseDetails() => Select<ExpenseDetail>(
        "SELECT CAST(expenseMasterId AS bigint) AS MasterId, CAST(ISNULL(ledgerId, 0) AS bigint) AS LedgerId, CAST(ISNULL(amount, 0) AS decimal(18, 4)) AS Amount, " +
        "CAST(ISNULL(taxId, 0) AS bigint) AS TaxId, CAST(ISNULL(taxAmount, 0) AS decimal(18, 4)) AS TaxAmount, supplierName AS SupplierName, memo AS Memo, chequeNo AS ChequeNo " +
        "FROM tbl_ExpenseDetails ORDER BY expenseMasterId").ToLookup(d => d.MasterId);

    /// <summary>
    /// An advance reads both the party ledgerId and cashOrBankId, the latter as TenderLedgerId.
    /// AgainstMasterId is 0 when the source value is null.
    /// </summary>
    public List<AdvanceHeader> AdvanceHeaders(DateTime? from, DateTime? to) => Select<AdvanceHeader>(
        "SELECT CAST(advanceReceiptId AS bigint) AS Id, CONVERT(nvarchar(100), voucherNo) AS VoucherNo, CONVERT(nvarchar(100), invoiceNo) AS InvoiceNo, CAST([date] AS datetime) AS Date, " +
        "CAST(ISNULL(ledgerId, 0) AS bigint) AS LedgerId, CAST(ISNULL(cashOrBankId, 0) AS bigint) AS TenderLedgerId, CAST(ISNULL(amount, 0) AS decimal(18, 4)) AS Amount, chequeNo AS ChequeNo, " +
        "CAST(chequeDate AS datetime) AS ChequeDate, narration AS Narration, CAST(ISNULL(againstMasterId, 0) AS bigint) AS AgainstMasterId FROM tbl_AdvanceReceipt WHERE 1 = 1" + Period +
        " ORDER BY advanceReceiptId", Range(from, to));

    /// <summary>Post-dated cheques received (receivable) or issued.</summary>
    public List<PdcHeader> PdcHeaders(bool receivable, DateTime? from, DateTime? to)
    {
        // The flag picks the table and its id column, and both are read into the same PdcHeader
        // record.
        var (table, id) = receivable ? ("tbl_PDCReceivableMaster", "pdcReceivableMasterId") : ("tbl_PDCPayableMaster", "pdcPayableMasterId");
        return Select<PdcHeader>(
            $"SELECT CAST({id} AS bigint) AS Id, CONVERT(nvarchar(100), voucherNo) AS VoucherNo, CONVERT(nvarchar(100), invoiceNo) AS InvoiceNo, CAST([date] AS datetime) AS Date, " +
            "CAST(ISNULL(ledgerId, 0) AS bigint) AS LedgerId, CAST(ISNULL(amount, 0) AS decimal(18, 4)) AS Amount, chequeNo AS ChequeNo, CAST(chequeDate AS datetime) AS ChequeDate, " +
            $"narration AS Narration, bankName AS CustomerBank, CAST(ISNULL(bankId, 0) AS bigint) AS BankId FROM {table} WHERE 1 = 1" + Period + $" ORDER BY {id}", Range(from, to));
    }

    /// <summary>
    /// Clearances of both cheque kinds come from one table. Type and Status keep the source text,
    /// and AgainstId is 0 when null.
    /// </summary>
    public List<PdcClearance> PdcClearances(DateTime? from, DateTime? to) => Select<PdcClearance>(
        "SELECT CAST(pdcClearanceMasterId AS bigint) AS Id, CONVERT(nvarchar(100), voucherNo) AS VoucherNo, CONVERT(nvarchar(100), invoiceNo) AS InvoiceNo, CAST([date] AS datetime) AS Date, " +
        "CAST(ISNULL(ledgerId, 0) AS bigint) AS LedgerId, type AS Type, CAST(ISNULL(againstId, 0) AS bigint) AS AgainstId, status AS Status FROM tbl_PDCClearanceMaster WHERE 1 = 1" + Period +
        " ORDER BY pdcClearanceMasterId", Range(from, to));

    // ---- the ledger and the bill table ----

    private sealed record GlKeyed(string VoucherNo, long LedgerId, DateTime Date, decimal Debit, decimal Credit);

    /// <summary>The ledger rows of one voucher type, by voucher number, in posting order.</summary>
    public ILookup<string, GlRow> GlOfType(long voucherTypeId) => Select<GlKeyed>(
        "SELECT ISNULL(CONVERT(nvarchar(100), voucherNo), '') AS VoucherNo, CAST(ISNULL(ledgerId, 0) AS bigint) AS LedgerId, CAST(ISNULL([date], '19000101') AS datetime) AS Date, " +
        "CAST(ISNULL(debit, 0) AS decimal(18, 4)) AS Debit, CAST(ISNULL(credit, 0) AS decimal(18, 4)) AS Credit FROM tbl_LedgerPosting WHERE voucherTypeId = @Vt ORDER BY ledgerPostingId",
        new { Vt = voucherTypeId }).ToLookup(g => g.VoucherNo, g => new GlRow(g.LedgerId, g.Date, g.Debit, g.Credit));

    /// <summary>
    /// Settlements reads only the tbl_PartyBalance rows that point at another voucher. Amount is
    /// the absolute net of debit and credit, so debit 0 with credit 250 gives 250. As in GlOfType,
    /// a null voucher number becomes '' and still forms a key.
    /// </summary>
    private sealed record SettlementKeyed(long VoucherTypeId, string VoucherNo, long LedgerId, long BillVoucherType, string? BillVoucherNo, decimal Amount);

    /// <summary>The bills each voucher settled, from the bill-by-bill table, by (voucher type, voucher number)
    /// of the settling voucher; a bill's own row (against itself) is not a settlement.</summary>
    public ILookup<(long, string), BillSettlement> Settlements() => Select<SettlementKeyed>(
        "SELECT CAST(voucherTypeId AS bigint) AS VoucherTypeId, ISNULL(CONVERT(nvarchar(100), voucherNo), '') AS VoucherNo, CAST(ISNULL(ledgerId, 0) AS bigint) AS LedgerId, " +
        "CAST(againstVoucherTypeId AS bigint) AS BillVoucherType, CONVERT(nvarchar(100), againstVoucherNo) AS BillVoucherNo, CAST(ABS(ISNULL(debit, 0) - ISNULL(credit, 0)) AS decimal(18, 4)) AS Amount " +
        "FROM tbl_PartyBalance WHERE againstVoucherTypeId IS NOT NULL AND NOT (againstVoucherTypeId = voucherTypeId AND againstVoucherNo = voucherNo) ORDER BY partyBalanceId")
        .ToLookup(s => (s.VoucherTypeId, s.VoucherNo), s => new BillSettlement(s.LedgerId, s.BillVoucherType, s.BillVoucherNo, s.Amount));

    /// <summary>The opening-balance ledger rows (voucher type 1).</summary>
    public List<(string, long, DateTime, decimal, decimal, long)> OpeningRows(DateTime? from, DateTime? to) => Select<(string, long, DateTime, decimal, decimal, long)>(
        "SELECT ISNULL(CONVERT(nvarchar(100), voucherNo), ''), CAST(ISNULL(ledgerId, 0) AS bigint), CAST(ISNULL([date], '19000101') AS datetime), CAST(ISNULL(debit, 0) AS decimal(18, 4)), " +
        "CAST(ISNULL(credit, 0) AS decimal(18, 4)), CAST(ledgerPostingId AS bigint) FROM tbl_LedgerPosting WHERE voucherTypeId = 1" + Period + " ORDER BY ledgerPostingId", Range(from, to));

    // ---- stock ----

    private sealed record StockKeyed(long MasterId, long ProductId, decimal Qty, decimal Rate, decimal Amount, string Direction, long GodownId);
    /// <summary>
    /// OpeningStockRows nets inward against outward quantity on each stock row: 10 in and 2 out at
    /// rate 3 gives Qty 8 and Amount 24. Each row becomes its own document, with Direction
    /// "Opening". Like GlOfType and OpeningRows, a null date becomes 1900-01-01, but Period still
    /// tests the raw [date], so undated rows drop out whenever a bound is set.
    /// </summary>
    private sealed record OpeningStockKeyed(long Id, string VoucherNo, DateTime Date, long ProductId, decimal Qty, decimal Rate, decimal Amount, long GodownId);

    /// <summary>The opening-stock rows of the stock ledger (voucher type 2), one document each.</summary>
    public List<(long, string, DateTime, StockLine)> OpeningStockRows(DateTime? from, DateTime? to) => Select<OpeningStockKeyed>(
        "SELECT CAST(stockPostingId AS bigint) AS Id, ISNULL(CONVERT(nvarchar(100), voucherNo), '') AS VoucherNo, CAST(ISNULL([date], '19000101') AS datetime) AS Date, " +
        "CAST(ISNULL(productId, 0) AS bigint) AS ProductId, CAST(ISNULL(inwardQty, 0) - ISNULL(outwardQty, 0) AS decimal(18, 6)) AS Qty, CAST(ISNULL(rate, 0) AS decimal(18, 6)) AS Rate, " +
        "CAST((ISNULL(inwardQty, 0) - ISNULL(outwardQty, 0)) * ISNULL(rate, 0) AS decimal(18, 4)) AS Amount, CAST(ISNULL(godownId, 0) AS bigint) AS GodownId " +
        "FROM tbl_StockPosting WHERE voucherTypeId = 2" + Period + " ORDER BY stockPostingId", Range(from, to))
        .Select(o => (o.Id, o.VoucherNo, o.Date, new StockLine(o.ProductId, o.Qty, o.Rate, o.Amount, "Opening", o.GodownId))).ToList();

    /// <summary>
    /// This reads one kind of stock document as a header list plus a line lookup. The direction
    /// argument is spliced into the SQL as an expression, so it can be a column name or a quoted
    /// literal.
    /// </summary>
    private (List<StockDocHeader>, ILookup<long, StockLine>) StockDocs(string kind, string master, string detail, string id, string direction, DateTime? from, DateTime? to)
    {
        // This builds its own parameter object instead of using Range because the header query
        // also needs @Kind, which stamps the kind code on every header.
        var headers = Select<StockDocHeader>(
            $"SELECT CAST({id} AS bigint) AS Id, @Kind AS Kind, ISNULL(CONVERT(nvarchar(100), voucherNo), '') AS VoucherNo, CAST([date] AS datetime) AS Date, ISNULL(narration, '') AS Narration " +
            $"FROM {master} WHERE 1 = 1" + Period + $" ORDER BY {id}", new { Kind = kind, From = from?.Date, To = to?.Date });
        // Lines come from the whole detail table with no period filter and are grouped by the id
        // column, so the master's id column must also exist in the detail table.
        var lines = Select<StockKeyed>(
            $"SELECT CAST({id} AS bigint) AS MasterId, CAST(ISNULL(productId, 0) AS bigint) AS ProductId, CAST(ISNULL(qty, 0) AS decimal(18, 6)) AS Qty, CAST(ISNULL(rate, 0) AS decimal(18, 6)) AS Rate, " +
            $"CAST(ISNULL(amount, 0) AS decimal(18, 4)) AS Amount, ISNULL(CONVERT(nvarchar(50), {direction}), '') AS Direction, CAST(ISNULL(godownId, 0) AS bigint) AS GodownId FROM {detail} ORDER BY {id}")
            .ToLookup(l => l.MasterId, l => new StockLine(l.ProductId, l.Qty, l.Rate, l.Amount, l.Direction, l.GodownId));
        return (headers, lines);
    }

    public (List<StockDocHeader>, ILookup<long, StockLine>) StockJournals(DateTime? from, DateTime? to) =>
        StockDocs("STJ", "tbl_StockJournalMaster", "tbl_StockJournalDetails", "stockJournalMasterId", "consumptionOrProduction", from, to);

    /// <summary>
    /// The quoted 'Physical' is a SQL literal, so every physical-stock line gets Direction
    /// Physical.
    /// </summary>
    public (List<StockDocHeader>, ILookup<long, StockLine>) PhysicalStocks(DateTime? from, DateTime? to) =>
        StockDocs("PHY", "tbl_PhysicalStockMaster", "tbl_PhysicalStockDetails", "physicalStockMasterId", "'Physical'", from, to);

    /// <summary>
    /// Disposing closes the connection that this reader created in its constructor.
    /// </summary>
    public void Dispose() => _conn.Dispose();
}
