/*
 * Holds the reason codes that the import planning gives its rows and the whole import, each with a
 * severity and the sentence a person reads. It turns a code into that severity or sentence. All is
 * the one list; ByCode is built from it when the class is initialised, and Find, SeverityOf and
 * Text all read through ByCode. An unknown code never fails: its severity reads as ERROR and its
 * text is the code itself. Text fills {name} pieces by plain ordinal replacement, so callers pass
 * pairs whose names match the braces in the sentence.
 */
namespace Talroria.Edge.Domain.Garage.Import;

/// <summary>
/// The reason codes, with the text the people checking the file read.
/// </summary>
public static class ImportReasons
{
    /// <summary>
    /// These are the severities for outcomes that stop or shape the import. In All, BLOCKER is
    /// given to codes about the files, the choices to make first and what the company may do, not
    /// to one row. REJECT and SKIP are the same strings as the planner's action constants of those
    /// names. DECISION differs from the planner's NEEDS_DECISION.
    /// </summary>
    public const string Blocker = "BLOCKER";
    public const string Reject = "REJECT";
    public const string Skip = "SKIP";
    public const string Decision = "DECISION";

    /// <summary>
    /// These are the severities for outcomes that do not leave a row out. ERROR is also what
    /// SeverityOf gives a code missing from All, so an unknown or misspelt code shows as an error
    /// instead of passing unnoticed.
    /// </summary>
    public const string Warning = "WARNING";
    public const string Info = "INFO";
    public const string Error = "ERROR";

    /// <summary>
    /// Code is the key that Find looks up, compared ordinally. Text may hold placeholders in
    /// braces, such as {file}, {column}, {currency}, {n} or {what}, which Text fills from the pairs
    /// it is given. Severity is one of the constants above.
    /// </summary>
    public sealed record Reason(string Code, string Severity, string Text);

    /// <summary>
    /// Each code must appear once. ToDictionary below throws on a repeated key, and since that runs
    /// in the static initialiser, a duplicate makes the first use of the class fail with a type
    /// initialisation error. The planner's codes live here too. For example,
    /// PLATE_MATCH_VIN_DIFFERS and TYPE_DIFFERS are DECISION codes. For these the planner defaults
    /// to SKIP and does not offer CREATE. OLD_ID_REQUIRED and DUPLICATE_OLD_ID are what its key
    /// check rejects with.
    /// </summary>
    public static readonly IReadOnlyList<Reason> All = new Reason[]
    {
        // The file itself is wrong
        new("FILE_MISSING",           Blocker, "A file we need is missing: {file}."),
        new("FILE_COLUMN_MISSING",    Blocker, "The file {file} has no \"{column}\" column."),
        new("MANIFEST_INVALID",       Blocker, "This export is not from a supported version of the export kit."),
        new("MANIFEST_COUNT_MISMATCH",Blocker, "A file has a different number of rows than the export says. It may be cut short."),

        // What the people have to choose
        new("CUTOVER_REQUIRED",       Blocker, "Choose the day you stop using the old app."),
        new("CURRENCY_NOT_CONFIRMED", Blocker, "Tick that the old amounts are in {currency}."),
        new("PLATE_DEFAULT_REGION_REQUIRED", Blocker, "Choose which emirate plates without an emirate belong to."),
        new("BATCH_TOO_LARGE",        Blocker, "This import is too big. Import it in two parts."),
        new("DECISIONS_PENDING",      Blocker, "Decide the {n} {what} that may already exist."),

        // What this company is allowed
        new("LICENSE_FEATURE",        Blocker, "Your licence does not include {feature}."),
        new("PERMISSION_DENIED",      Blocker, "You are not allowed to add {what}. Ask the owner."),

        // A row left out
        new("NAME_REQUIRED",          Reject,  "No name. This row was left out."),
        new("KIND_UNKNOWN",           Reject,  "We could not tell if this is a customer, a supplier or an insurance company."),
        new("CODE_REQUIRED",          Reject,  "No part code. This row was left out."),
        new("PLATE_UNPARSEABLE",      Reject,  "We could not read this number plate. Add the car by hand."),
        new("VEHICLE_NOT_IMPORTED",   Reject,  "The car of this job was not imported."),
        new("DATE_INVALID",           Reject,  "The date is not written as year-month-day."),
        new("OLD_ID_REQUIRED",        Reject,  "No old number. This row was left out."),
        new("DUPLICATE_OLD_ID",       Reject,  "This old number is in the file twice. Only the first row is used."),
        new("AMOUNT_INVALID",         Reject,  "The amount could not be read. This row was left out."),
        new("JOB_NOT_IN_FILE",        Reject,  "The job of this line is not in the jobs file."),
        new("JOB_NOT_IMPORTED",       Reject,  "The job of this line was not imported."),

        // Left out because of what the old app said
        new("WALK_IN_LEDGER",         Skip,    "Cash customer. Not imported."),
        new("INACTIVE_IN_OLD_APP",    Skip,    "Switched off in the old app. Not imported."),
        new("STOCK_ITEM_NOT_IMPORTED",Skip,    "The part of this stock line was not imported."),
        new("STOCK_ITEM_IS_SERVICE",  Skip,    "A service has no stock."),
        new("SKIPPED_BY_YOU",         Skip,    "You chose to leave this row out."),
        new("ZERO_BALANCE",           Skip,    "The balance is zero. Nothing to carry over."),

        // Two that need a person
        new("NAME_ONLY",              Decision,"Same name as one already here, but a different phone."),
        new("PHONE_ONLY",             Decision,"Same phone as one already here, but a different name."),
        new("AMBIGUOUS_TRN",          Decision,"Two records here have this tax number."),
        new("TYPE_DIFFERS",           Decision,"Same code, but one is a part and the other a service."),
        new("PLATE_MATCH_VIN_DIFFERS",Decision,"Same plate as a car already here, but a different chassis number."),

        // What happens
        new("ALREADY_IMPORTED",       Info,    "Imported before. Nothing to do."),
        new("CHANGED_IN_OLD_APP",     Info,    "Changed in the old app since the last import. We did not change it here."),
        new("MATCH_TRN",              Info,    "Same tax number as one already here."),
        new("MATCH_PHONE_NAME",       Info,    "Same phone and same name as one already here."),
        new("MATCH_CODE",             Info,    "Same code as a part already here."),
        new("MATCH_VIN",              Info,    "Same chassis number as a car already here."),
        new("MATCH_PLATE",            Info,    "Same plate as a car already here."),
        new("DUPLICATE_IN_FILE",      Info,    "Same person as another row in this file."),
        new("VIN_SAME_VEHICLE",       Info,    "Same chassis number as another row. Counted as one car."),
        new("PLATE_SAME_VEHICLE",     Info,    "Same plate as another row. Counted as one car."),
        new("CODE_SAME_ITEM",         Info,    "Same code as another row. Counted as one part."),
        new("OWNER_IS_WALK_IN",       Info,    "Cash customer. The car has no owner."),
        new("CUSTOMER_NOT_IMPORTED",  Info,    "The customer of this job was not imported."),
        new("LINKED_BY_RERUN",        Info,    "Found from an earlier try and linked."),
        new("NEW_RECORD",             Info,    "New. It will be added."),
        new("BALANCE_READY",          Info,    "The balance goes into the opening balances file."),
        new("STOCK_READY",            Info,    "The stock goes into the opening stock file."),
        new("LINE_OF_JOB",            Info,    "Kept with its old job."),

        // A warning is not an error: a person reads it on the row
        new("TRN_INVALID_DROPPED",    Warning, "The tax number is not 15 digits. It was left out."),
        new("PHONE_UNREADABLE",       Warning, "The phone number could not be read."),
        new("NEGATIVE_DROPPED",       Warning, "A negative value was left out."),
        new("TRN_USED_BY_OTHER_KIND",            Warning, "This tax number belongs to a customer; a supplier record was added."),
        new("MATCH_IS_INACTIVE",                 Warning, "This customer or supplier already exists but is inactive. Make them active in the list to use them again."),
        new("TAX_ZERO_ASSUMED_ZR",    Warning, "0% tax was set as \"zero rated\". Please check it."),
        new("TAX_RATE_UNMAPPED",      Warning, "Tax rate not recognised. The default was used."),
        new("GROUP_IGNORED",          Warning, "The part group was not copied."),
        new("PLATE_AS_OTHER",         Warning, "Plate is not in the emirate format. Saved as \"Other\"."),
        new("VIN_INVALID_DROPPED",    Warning, "Chassis number not valid. The car was saved without it."),
        new("YEAR_INVALID_DROPPED",   Warning, "Year not valid. It was left out."),
        new("OWNER_NOT_CUSTOMER",     Warning, "The owner is not a customer. The car has no owner."),
        new("OWNER_NOT_IMPORTED",     Warning, "The owner was not imported. The car has no owner."),
        new("PLATE_DIFFERS_ON_LINK",  Warning, "Matched by chassis number. The plate is different."),
        new("ODO_UNREADABLE",         Warning, "The odometer could not be read."),
        new("ODO_LOWER_THAN_PREVIOUS",Warning, "The odometer is lower than an earlier one. Please check it."),
        new("TOTALS_DONT_ADD",        Warning, "Net plus VAT is not the total, as in the old app."),
        new("LINES_TRUNCATED",        Warning, "Only the first 200 lines were kept."),
        new("LINE_EMPTY",             Warning, "A line with no description was left out."),
        new("DATE_AFTER_CUTOVER",     Warning, "This job is dated after the cut-over day."),
        new("TEXT_TRUNCATED",         Warning, "A long text was cut."),
        new("BALANCE_PARTY_NOT_IMPORTED", Warning, "Balance left out because the customer was not imported."),

        // Short sentences a person reads when something failed: what failed and why
        new("CODE_EXISTS",                Error, "That code is already used here."),
        new("PLATE_TAKEN_SINCE_CHECK",    Error, "This plate was added by someone else after the check."),
        new("MERGE_TARGET_FAILED",        Error, "The row it joins failed first."),
        new("MATCH_GONE",                 Error, "The record it was matched with was deleted after the check. Check again."),
        new("CHECK_STALE",                Error, "Your files changed after the check. Check again."),
        new("BATCH_ACTIVE",               Error, "Another import is running."),
        new("BATCH_STATE",                Error, "This import is not at that step."),
        new("CONFIRM_REQUIRED",           Error, "Please confirm first."),
        new("REASON_REQUIRED",            Error, "Write the reason (5 to 300 characters)."),
        new("BLOCKERS_REMAIN",            Error, "Fix the problems the check found first."),
        new("DECISION_INVALID",           Error, "That choice is not possible for this row."),
        new("FILE_UNKNOWN",               Error, "We do not know this file. Use the files from the export kit."),
        new("ROWS_TOO_MANY",              Error, "Too many rows in one part. Send at most 1,000 rows at a time."),
        new("ROW_INVALID",                Error, "A row of the file could not be read."),
        new("PAGING_INVALID",             Error, "The page number or size is not valid."),
        new("ENTITY_UNKNOWN",             Error, "We do not know this kind of record."),
        new("ACTION_UNKNOWN",             Error, "We do not know this result filter."),
        new("FISCAL_YEAR_INVALID",        Error, "The fiscal year code is not valid (letters, digits, - and _ only)."),
        new("CUTOVER_INVALID",            Error, "The cut-over day is not a valid date."),
        new("WAREHOUSE_NOT_FOUND",        Error, "We could not find that warehouse."),
        new("PLATE_REGION_UNKNOWN",       Error, "We do not know that emirate."),
        new("STOCK_FILE_MISSING",         Error, "No parts stock file was imported."),
        new("ROW_VERSION_CONFLICT",       Error, "Someone else changed this import. Open it again."),
        new("SCOPE_CHANGED",              Error, "This export is from a different old database or company than the files already chosen."),
        new("VALIDATION",                 Error, "The new record was refused: {message}"),
        new("CREATE_FAILED",              Error, "The new record could not be added. Try again."),
    };

    /// <summary>
    /// The ordinal comparer makes lookups exact and case-sensitive: "file_missing" or
    /// "File_Missing" is not found, and such a code then gets the ERROR severity and its own name
    /// as text. The dictionary is built once from All and is only read afterwards.
    /// </summary>
    private static readonly Dictionary<string, Reason> ByCode =
        All.ToDictionary(r => r.Code, StringComparer.Ordinal);

    /// <summary>
    /// The null check comes first because Dictionary.TryGetValue throws on a null key. This way a
    /// row with no reason code gets null here, which SeverityOf turns into ERROR and callers can
    /// test for. A code that is present returns the same Reason instance that is in All.
    /// </summary>
    public static Reason? Find(string? code) => code is not null && ByCode.TryGetValue(code, out var r) ? r : null;

    // ---------------------------------------------------------------- the strings returned to the app

    /// <summary>
    /// The severity of a code; a code this list does not have reads as an error.
    /// </summary>
    public static string SeverityOf(string? code) => Find(code)?.Severity ?? Error;

    /// <summary>The text a person reads, with its pieces filled in. A code this list
    /// does not have reads as the code itself.</summary>
    public static string Text(string code, params (string Name, string Value)[] args)
    {
        // A code missing from the list becomes its own text. For example, Text("NO_SUCH_CODE")
        // returns "NO_SUCH_CODE", so the person sees the bare code rather than an empty message.
        var s = Find(code)?.Text ?? code;
        // The pairs are applied in the order given. A placeholder with no matching pair stays as
        // written: Text("FILE_MISSING") with no pairs returns "A file we need is missing:
        // {file}.". A pair whose name is not in the sentence changes nothing. For example,
        // Text("DECISIONS_PENDING", ("n", "3"), ("what", "cars")) gives "Decide the 3 cars that
        // may already exist."
        foreach (var (name, value) in args)
        {
            // Replace swaps every occurrence of the braced name, not just the first. The ordinal
            // comparison means the name must match exactly, so a pair named "File" does not fill
            // {file}.
            s = s.Replace("{" + name + "}", value, StringComparison.Ordinal);
        }
        // The result is the filled sentence. For a code with no placeholders and no pairs, it is
        // the text from All unchanged.
        return s;
    }
}
