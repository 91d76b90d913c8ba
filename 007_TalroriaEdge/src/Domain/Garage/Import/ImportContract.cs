using System.Globalization;
using System.Text;
using System.Text.RegularExpressions;
using Talroria.Contracts;

namespace Talroria.Edge.Domain.Garage.Import;

/// <summary>
/// The on-the-wire contract of the Selmetix Garage import, served to the
/// exporter so it can align before any data is written.
/// </summary>
public static class ImportContract
{
    /// <summary>The contract version this build speaks.</summary>
    public const int Version = 1;

    /// <summary>The fixed source-system identity of the exporter.</summary>
    public const string SourceSystem = "SELMETIX_GARAGE_WINFORMS";

    // ── Guard rails ──
    public const int MaxRowsPerFile = 20000;
    /// <summary>
    /// A batch may hold 100,000 rows, which is five files at the 20,000-row per-file limit.
    /// </summary>
    public const int MaxRowsPerBatch = 100000;
    /// <summary>
    /// With 1,000 rows per call, a full 20,000-row file needs at least 20 calls.
    /// </summary>
    public const int MaxRowsPerCall = 1000;
    public const int MaxColumns = 80;
    public const int MaxCellChars = 4000;
    /// <summary>
    /// 5 × 1024 × 1024 = 5,242,880 bytes, computed in long.
    /// </summary>
    public const long MaxBytesPerCall = 5L * 1024 * 1024;

    // ── Entities ──
    public const string Manifest = "MANIFEST";
    /// <summary>
    /// ByEntity compares these codes ordinally and case-sensitively, so "party" finds no spec.
    /// </summary>
    public const string Party = "PARTY";
    public const string Balance = "BALANCE";
    public const string Vehicle = "VEHICLE";
    public const string Item = "ITEM";
    public const string Service = "SERVICE";
    public const string Stock = "STOCK";
    public const string Job = "JOB";
    public const string JobLine = "JOB_LINE";

    /// <summary>The deterministic file order of a plan; MANIFEST is not a
    /// data entity.</summary>
    public static readonly IReadOnlyList<string> PlanOrder =
        [Party, Balance, Item, Service, Stock, Vehicle, Job, JobLine];

    /// <summary>
    /// R builds a required column and O builds an optional one. The flag is the only difference
    /// between them.
    /// </summary>
    private static Column R(string name, string type, string? example = null, string? note = null)
        => new(name, true, type, example, note);
    private static Column O(string name, string type, string? example = null, string? note = null)
        => new(name, false, type, example, note);

    /// <summary>The whole contract: 8 column files + MANIFEST.</summary>
    public static readonly IReadOnlyList<FileSpec> Files = new[]
    {
        new FileSpec("manifest", Manifest, true, new[]
        {
            R("contract_version","int","1"),
            R("source_system","text","SELMETIX_GARAGE_WINFORMS"),
            R("database","text","GARAGEDB"),
            R("old_company_id","text","1"),
            R("exported_at","datetime","2026-10-31T18:30:00"),
            R("cutover_date","date","2026-10-31"),
            O("exporter_version","text"),
            O("old_app_note","text"),
            O("n_parties","int"), O("n_balances","int"), O("n_vehicles","int"),
            O("n_items","int"), O("n_services","int"), O("n_stock","int"),
            O("n_jobs","int"), O("n_job_lines","int"),
            O("ctl_receivable_net","decimal",note:"Σ customer and insurer balances, debit minus credit, computed by SQL"),
            O("ctl_payable_net","decimal",note:"minus Σ supplier balances, computed by SQL"),
            O("ctl_stock_value","decimal",note:"Σ qty × avg_rate, computed by SQL"),
            O("ctl_jobs_total","decimal",note:"Σ job invoice totals, computed by SQL"),
        }),
        new FileSpec("parties", Party, true, new[]
        {
            R("old_id","text","101"), O("old_code","text"),
            R("kind","text","CUSTOMER",note:"CUSTOMER, SUPPLIER or INSURER"),
            R("name","text","Karim Haddad"),
            O("mailing_name","text"), O("address","text"),
            O("phone","text"), O("mobile","text","050 555 0100"),
            O("email","text"), O("trn","text","100234567800003"),
            O("credit_limit","decimal"), O("credit_days","int"),
            O("opening_balance","decimal",note:"informational; balances come from balances.csv"),
            O("cr_or_dr","text",note:"informational"),
        }),
        new FileSpec("balances", Balance, false, new[]
        {
            R("old_id","text","101"),
            R("kind","text","CUSTOMER"),
            R("balance","decimal","1500.00",note:"signed: debit minus credit as of the cut-over"),
            R("as_of","date","2026-10-31"),
        }),
        new FileSpec("vehicles", Vehicle, false, new[]
        {
            R("old_id","text","801"), R("plate_text","text","DXB A 12345"),
            O("vin","text"), O("make","text"), O("model","text"),
            O("year","int"), O("colour","text"), O("old_owner_id","text"),
            O("engine_no","text"),
            O("last_odometer_text","text","56,210 km"),
            O("last_odometer_date","date"),
        }),
        new FileSpec("items", Item, false, new[]
        {
            R("old_id","text","501"), R("code","text","BRK-PAD-F"),
            R("name","text","Brake pads front"),
            O("part_no","text"), O("group","text"), O("brand","text"),
            O("unit","text","PCS"),
            R("item_type","text","STOCK",note:"STOCK or SERVICE"),
            O("tax_rate","decimal","5"), O("sales_rate","decimal"),
            O("purchase_rate","decimal"), O("mrp","decimal"),
            O("reorder_level","decimal"),
            O("is_active","bool","1"),
        }),
        new FileSpec("services", Service, false, new[]
        {
            R("old_id","text","1"), R("code","text","LAB-HR"),
            R("name","text","Labour per hour"),
            O("name_ar","text"), O("category","text"),
            O("rate","decimal","150.00"), O("est_minutes","int"),
        }),
        new FileSpec("stock", Stock, false, new[]
        {
            R("old_product_id","text","501"), O("store","text"),
            R("qty","decimal","28"), R("avg_rate","decimal","13.0000"),
            R("as_of","date","2026-10-31"),
        }),
        new FileSpec("jobs", Job, false, new[]
        {
            R("old_id","text","9001"), R("job_no","text","JC-0233"),
            R("job_date","date","2025-04-14"),
            O("vehicle_in_at","datetime"), O("delivered_at","date"),
            R("old_vehicle_id","text","801"), O("old_customer_id","text"),
            O("customer_name","text"),
            R("status_text","text","Invoiced"),
            R("is_active","bool","1"), R("is_in_garage","bool","0"),
            O("is_approved","bool"), O("on_hold","bool"),
            O("odometer_text","text"), O("fuel_text","text"),
            O("complaints","text"), O("recommendations","text"),
            O("estimated_amount","decimal"), O("approved_amount","decimal"),
            O("insurer_old_id","text"), O("insurer_name","text"),
            O("claim_no","text"), O("lpo_no","text"),
            O("police_report","text"), O("advisor_name","text"),
            O("invoice_nos","text",note:"';'-separated"),
            O("invoice_net","decimal"), O("invoice_vat","decimal"),
            O("invoice_total","decimal"),
            O("paid_status","text","PAID",note:"PAID, PART_PAID, UNPAID or UNKNOWN"),
        }),
        new FileSpec("job-lines", JobLine, false, new[]
        {
            R("old_job_id","text","9001"), R("line_no","int","1"),
            R("line_source","text","INVOICE",note:"INVOICE or JOB_ORDER"),
            O("item_type","text","PART",note:"PART or SERVICE"),
            R("description","text","50,000 km service"),
            O("qty","decimal"), O("rate","decimal"), O("amount","decimal"),
        }),
    };

    /// <summary>Required file specs, in contract order.</summary>
    public static IEnumerable<FileSpec> RequiredFiles => Files.Where(f => f.Required);

    /// <summary>The spec of one data entity, or null when unknown.</summary>
    public static FileSpec? ByEntity(string entity)
        => Files.FirstOrDefault(f => f.Entity == entity);

    /// <summary>
    /// This strips leading order digits together with any spaces, underscores, dots or hyphens
    /// after them, as in "01_", "2 - " or "3.".
    /// </summary>
    private static readonly Regex NumericPrefix = new(@"^\d+[\s_.-]*",
        RegexOptions.CultureInvariant);
    /// <summary>
    /// The extension is matched only at the end of the name and in any case, as in ".CSV" or
    /// ".xlsx".
    /// </summary>
    private static readonly Regex Extension = new(@"\.(csv|xlsx|xls|txt)$",
        RegexOptions.IgnoreCase | RegexOptions.CultureInvariant);

    /// <summary>The spec that a file name refers to: the order prefix and the
    /// extension do not matter, only the entity words do.</summary>
    public static FileSpec? ByFileName(string? name)
    {
        if (string.IsNullOrWhiteSpace(name)) return null;
        // Only the last path segment is matched, so a folder name cannot pick the spec.
        var stem = Path.GetFileName(name.Trim());
        // Only one trailing extension is stripped, case-insensitively. "parties.csv.txt" leaves
        // "parties.csv", which normalizes to "partiescsv" and matches nothing.
        stem = Extension.Replace(stem, "");
        // The extension is removed before the prefix, so "03_Job Lines.csv" becomes "Job Lines"
        // and normalizes to "joblines". A name that is only digits, such as "2024.csv", reduces to
        // empty and yields null.
        stem = NumericPrefix.Replace(stem, "");
        var key = NormalizeKey(stem);
        // An empty key is refused here. The spec keys themselves are never empty, so this only
        // stops names that normalize to nothing.
        return key.Length == 0 ? null : Files.FirstOrDefault(f => f.Key == key);
    }

    /// <summary>A header or file name reduced to its identity form: lower-case
    /// letters and digits only, everything else dropped.</summary>
    public static string NormalizeKey(string? header)
    {
        // Null and empty both map to "". Callers that compare keys must treat "" as no identity.
        if (string.IsNullOrEmpty(header)) return "";
        var sb = new StringBuilder(header.Length);
        foreach (var c in header.ToLowerInvariant())
            if (c is >= 'a' and <= 'z' || c is >= '0' and <= '9') sb.Append(c);
        return sb.ToString();
    }

    /// <summary>The source address of a staged row: the old id; for STOCK the
    /// product id with its store, for JOB_LINE "JOBID#N". "?row{n}" when no id
    /// was read or it is longer than 60 characters.</summary>
    public static string SourceKeyOf(
        string entity, int rowNo, IReadOnlyDictionary<string, string> cells)
    {
        // Stock keys join product and store with "@". A blank store gives "501@", because Cell
        // returns null and string concatenation treats null as empty. Job lines become "9001#1".
        // Every other entity uses old_id. MANIFEST has no old_id column, so its rows always fall
        // through to the "?row" form.
        var key = entity switch
        {
            Stock => Cell(cells, "old_product_id") is { } p
                ? p + "@" + Cell(cells, "store")
                : null,
            JobLine => Cell(cells, "old_job_id") is { } jobId &&
                       Cell(cells, "line_no") is { } line
                ? jobId + "#" + line
                : null,
            _ => Cell(cells, "old_id"),
        };
        // A missing or overlong id becomes a positional key such as "?row7" for row 7. Invariant
        // culture keeps the digits ASCII on any server locale.
        if (key == null || key.Length > 60)
            return "?row" + rowNo.ToString(CultureInfo.InvariantCulture);
        return key;
    }

    /// <summary>
    /// Whitespace-only cells count as absent, so a row with old_id "  " is addressed by its row
    /// number. Values are returned trimmed, so " 101 " and "101" give the same source key.
    /// </summary>
    internal static string? Cell(IReadOnlyDictionary<string, string> c, string k)
        => c.TryGetValue(k, out var v) && !string.IsNullOrWhiteSpace(v) ? v.Trim() : null;

    /// <summary>The contract with its refusal-reason glossary, served to the exporter.</summary>
    public static ImportContractDto ToDto() => new(
        Version,
        Files.Select(f => new ImportFileSpecDto(f.File, f.Entity, f.Required,
            f.Columns.Select(c => new ImportColumnSpecDto(
                c.Name, c.Required, c.Type, c.Example, c.Note)).ToList())).ToList(),
        ImportReasons.All.Select(r => new ImportReasonDto(r.Code, r.Severity, r.Text)).ToList());

    /// <summary>One column file of the contract. Optional columns may be
    /// absent from a file entirely (a vehicles.csv without "colour" is fine).</summary>
    public sealed record FileSpec(string File, string Entity, bool Required,
        IReadOnlyList<Column> Columns)
    {
        /// <summary>
        /// The key is computed once, from File, when the record is built. "job-lines" matches
        /// "joblines", "Job_Lines" and "JOB LINES" alike.
        /// </summary>
        public string Key { get; } = NormalizeKey(File);
        public IEnumerable<Column> RequiredColumns => Columns.Where(c => c.Required);
        /// <summary>
        /// The argument must already be normalized. When keys collide, the first column in contract
        /// order wins.
        /// </summary>
        public Column? ColumnByKey(string normalizedKey)
            => Columns.FirstOrDefault(c => c.Key == normalizedKey);
    }

    /// <summary>A column of the contract: its written name, the type the
    /// values must have, a worked example and notes.
    /// Key is the tolerant identity — see NormalizeKey.</summary>
    public sealed record Column(string Name, bool Required, string Type,
        string? Example = null, string? Note = null)
    {
        /// <summary>
        /// "old_id" normalizes to "oldid", so "Old ID" and "OLD-ID" headers bind to it. Two column
        /// names that differ only in punctuation within one file would share a key.
        /// </summary>
        public string Key { get; } = NormalizeKey(Name);
    }
}
