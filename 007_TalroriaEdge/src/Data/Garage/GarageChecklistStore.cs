/*
 * Stores garage checklist templates and job-card checklists in PostgreSQL through Dapper, and
 * turns each broken rule into a ChecklistException with a 404, 409 or 422 status and a code. A
 * template save runs its input through NormaliseContent and compares the content hash with the
 * current version's hash. It then either updates only the placement fields or inserts a new
 * numbered version with its sections and items. Starting a checklist copies one version's items
 * onto the job card, and answers, photos, extra items and a customer signature are then recorded
 * against those copies. Every write opens its own ReadCommitted transaction, and writes on an
 * existing checklist go through OpenForWriteAsync, which locks the checklist row (shared for
 * answers, items and photos; exclusive for header, lifecycle and signature changes) before
 * checking that the job card is open.
 */
using System.Globalization;
using System.Security.Cryptography;
using System.Data;
using System.Text;
using System.Text.Json;
using System.Text.RegularExpressions;
using Dapper;
using Npgsql;
using Talroria.Contracts;
using Talroria.Edge.Api.Garage;
using Talroria.Edge.Domain;
using Talroria.Edge.Domain.Garage;
using Talroria.Edge.Security;

namespace Talroria.Edge.Data.Garage;

/// <summary>
/// Garage job-card checklists: Checklist Master templates, and the checklists of a job card,
/// Pre-Work, Quality Control and Delivery. A checklist is copied off a master version when it is started, so
/// editing a master later never changes a checklist already on a job.
/// </summary>
internal static class GarageChecklistStore
{
    /// <summary>The DB's unique indexes, translated to clear answers.</summary>
    private const string TypeIndex = "ux_garage_job_checklist_type";
    /// <summary>
    /// The catch filters below compare these names with PostgresException.ConstraintName, so they
    /// must match the database exactly. A unique violation on any other index is not translated and
    /// leaves the method unchanged.
    /// </summary>
    private const string NumberIndex = "ux_garage_job_checklist_no";
    /// <summary>
    /// Compared with PostgresException.TableName when a template row is inserted, so a duplicate
    /// code raised by that table's unique index becomes TEMPLATE_CODE_TAKEN.
    /// </summary>
    private const string TemplateTable = "garage_checklist_template";
    /// <summary>
    /// Compared with the table of a unique violation raised while a new version is inserted, which
    /// SaveTemplateAsync reports as VERSION_RACE.
    /// </summary>
    private const string VersionTable = "garage_checklist_template_version";

    /// <summary>Limits on photos and on answers per save.</summary>
    internal const int MaxPhotosPerItem = 20;
    /// <summary>
    /// MaxPhotosPerItem also bounds the vehicle-type list in CheckPlacement and the related-line
    /// keys in CheckRelatedLinesAsync, so changing it moves those limits too. MaxPhotosPerChecklist
    /// is checked against the live photos of all items of one checklist together.
    /// </summary>
    internal const int MaxPhotosPerChecklist = 100;
    /// <summary>
    /// Caps both the answers in one SaveAnswersAsync call and the number of items a template may
    /// hold in NormaliseContent.
    /// </summary>
    internal const int MaxAnswersPerSave = 200;

    /// <summary>
    /// Column list mapped onto ClRow by alias. LockChecklistAsync spells out the same columns
    /// inline, so a new column has to be added to both for it to be read there.
    /// </summary>
    private const string ClSelect =
        "SELECT c.id AS Id, c.garage_job_id AS JobId, c.branch_id AS BranchId, c.garage_vehicle_id AS VehicleId,\n" +
        "       c.checklist_type AS Type, c.checklist_no AS No, c.status AS Status,\n" +
        "       c.garage_checklist_template_id AS TemplateId, c.garage_checklist_template_version_id AS VersionId,\n" +
        "       c.version_no AS VersionNo, c.customer_signature_attachment_id AS SignatureId, c.signer_name AS SignerName,\n" +
        "       c.note AS Note, c.row_version AS RowVersion\n" +
        "FROM garage_job_checklist c";

    /// <summary>
    /// Dapper maps these aliases onto TemplateRow properties by name, so an alias and its property
    /// must be renamed together.
    /// </summary>
    private const string TemplateSelect =
        "SELECT t.id AS Id, t.code AS Code, t.name AS Name, t.name_ar AS NameAr, t.checklist_type AS Type, t.applies_to AS AppliesTo,\n" +
        "       t.vehicle_types AS VehicleTypes, t.offer_mode AS OfferMode, t.current_version_no AS CurrentVersionNo,\n" +
        "       t.sort_order AS SortOrder, t.is_active AS IsActive, t.row_version AS RowVersion\n" +
        "FROM garage_checklist_template t";

    /// <summary>
    /// The section AddItemAsync uses when an extra item names no section. The Arabic constant below
    /// is only written when that default section is first created on a checklist.
    /// </summary>
    internal const string ExtraSectionName = "Extra items";
    internal const string ExtraSectionNameAr = "بنود إضافية";

    /// <summary>
    /// Web defaults write camelCase property names, so the names and order of the anonymous objects
    /// given to HashOf are part of every stored payload hash. Renaming one would make a retry of an
    /// earlier request look like an IDEMPOTENCY_CONFLICT.
    /// </summary>
    private static readonly JsonSerializerOptions HashJson = new(JsonSerializerDefaults.Web);
    /// <summary>
    /// Accepts 12 to 120 characters drawn from letters, digits and _ . : -, and is matched by
    /// CheckKey after trimming.
    /// </summary>
    private static readonly Regex KeyPattern =
        new("^[A-Za-z0-9_.:-]{12,120}$", RegexOptions.CultureInvariant);
    /// <summary>
    /// Matches an amendment suffix such as /A2 only at the very end of a document number, so
    /// "JC-100/A2" becomes "JC-100".
    /// </summary>
    private static readonly Regex AmendSuffix =
        new("/A\\d+$", RegexOptions.CultureInvariant);

    /// <summary>The job card a checklist belongs to.</summary>
    internal sealed class JobRef
    {
        /// <summary>
        /// Filled by Dapper from the aliased columns of LoadJobAsync. Id is the doc row of type JC.
        /// </summary>
        public Guid Id { get; set; }
        public string DocNo { get; set; } = "";
        /// <summary>
        /// Document status. EnsureOpen requires it to be SUBMITTED or AMENDED.
        /// </summary>
        public string Status { get; set; } = "";
        /// <summary>
        /// A null branch is refused to any user who is limited to certain branches (see
        /// BranchDenied).
        /// </summary>
        public Guid? BranchId { get; set; }
        /// <summary>
        /// Null until the job card has a vehicle. StartAsync and SkipNewAsync refuse a job card in
        /// that state.
        /// </summary>
        public Guid? VehicleId { get; set; }
        /// <summary>
        /// The only value checked here is CANCELLED, in EnsureOpen.
        /// </summary>
        public string? WorkflowState { get; set; }
        public Guid? PartyId { get; set; }
        /// <summary>
        /// Joined from party. SaveSignatureAsync uses it as the signer name when the request sends
        /// none.
        /// </summary>
        public string? PartyName { get; set; }
    }

    /// <summary>
    /// One garage_job_checklist row as read by LockChecklistAsync, together with the row version
    /// the client must echo back.
    /// </summary>
    internal sealed class ClRow
    {
        public Guid Id { get; set; }
        public Guid JobId { get; set; }
        public Guid? BranchId { get; set; }
        public Guid VehicleId { get; set; }
        public string Type { get; set; } = "";
        /// <summary>
        /// Null on a row made by SkipNewAsync, because that path allocates no checklist number.
        /// </summary>
        public string? No { get; set; }
        /// <summary>
        /// The statuses written in this store are DRAFT, COMPLETED and SKIPPED.
        /// </summary>
        public string Status { get; set; } = "";
        /// <summary>
        /// Null only on a placeholder made by SkipNewAsync. StartAsync takes such a SKIPPED,
        /// template-less row over, and ReopenAsync deletes it instead of reopening it.
        /// </summary>
        public Guid? TemplateId { get; set; }
        public Guid? VersionId { get; set; }
        public int? VersionNo { get; set; }
        /// <summary>
        /// Attachment holding the current customer signature. The signature methods replace or
        /// clear it and soft-delete the old attachment.
        /// </summary>
        public Guid? SignatureId { get; set; }
        public string? SignerName { get; set; }
        public string? Note { get; set; }
        /// <summary>
        /// CheckRowVersion compares this value with the one the client sent, before any change is
        /// written.
        /// </summary>
        public long RowVersion { get; set; }
    }

    /// <summary>
    /// A garage_checklist_template row, read with a lock by LockTemplateAsync and without a lock by
    /// DuplicateTemplateAsync.
    /// </summary>
    private sealed class TemplateRow
    {
        public Guid Id { get; set; }
        public string Code { get; set; } = "";
        public string Name { get; set; } = "";
        public string? NameAr { get; set; }
        public string Type { get; set; } = "";
        public string AppliesTo { get; set; } = "";
        /// <summary>
        /// Empty when the template applies to ALL vehicles, as CheckPlacement enforces.
        /// </summary>
        public string[] VehicleTypes { get; set; } = Array.Empty<string>();
        public string OfferMode { get; set; } = "";
        /// <summary>
        /// The version whose content hash SaveTemplateAsync compares against. It goes up by one on
        /// each content change.
        /// </summary>
        public int CurrentVersionNo { get; set; }
        public int SortOrder { get; set; }
        public bool IsActive { get; set; }
        /// <summary>
        /// Compared with the request's row version by the template save and activation methods.
        /// </summary>
        public long RowVersion { get; set; }
    }

    /// <summary>
    /// A template or a version, normalised and ready to store. The hash over it is the
    /// check that a save is not identical to the version it starts from.
    /// </summary>
    internal sealed record Content(string Name, string? NameAr, List<ContentSection> Sections)
    {
        /// <summary>
        /// Sum of items over all sections. NormaliseContent drops sections that received no item,
        /// so each counted section holds at least one item.
        /// </summary>
        public int ItemCount => Sections.Sum(s => s.Items.Count);

        /// <summary>All text fields are already trimmed and all-space means empty.</summary>
        public string Hash() => ChecklistContentHash.Compute(Name, NameAr,
            Sections.Select(s => new ChecklistHashSection(s.Name, s.NameAr,
                s.Items.Select(i => new ChecklistHashItem(i.Text, i.TextAr, i.AnswerType,
                    i.PhotosAllowed, i.Hint, i.HintAr, i.NumberUnit)).ToList())).ToList());
    }

    /// <summary>
    /// Items keep the order they had in the request within their section, and sections keep their
    /// request order.
    /// </summary>
    internal sealed record ContentSection(string Name, string? NameAr, List<ContentItem> Items);

    /// <summary>
    /// ItemKey is only a request from the client: InsertVersionAsync's keyFor decides the stored
    /// key. The key is not part of Hash(), so a save that changes only keys does not count as a
    /// content change.
    /// </summary>
    internal sealed record ContentItem(string Text, string? TextAr, string AnswerType,
        bool PhotosAllowed, string? Hint, string? HintAr, string? NumberUnit, Guid? ItemKey);

    /// <summary>
    /// 422, used for input that fails validation.
    /// </summary>
    internal static ChecklistException Invalid(string code, string message) =>
        new(422, code, message, null);

    /// <summary>
    /// 409, used for state and concurrency conflicts. The details can carry the existing checklist
    /// id or the list of stale item ids.
    /// </summary>
    internal static ChecklistException Conflict(string code, string message,
        ChecklistConflictDetails? details = null)
        => new(409, code, message, details);

    /// <summary>
    /// 404 with the fixed code NOT_FOUND.
    /// </summary>
    internal static ChecklistException NotFound(string message) => new(404, "NOT_FOUND", message, null);

    /// <summary>The document number without its /A amendment suffixes; the family root.</summary>
    internal static string BaseNo(string docNo) => AmendSuffix.Replace(docNo ?? "", "");

    /// <summary>Normalises one text field the way the content hash does; all-space becomes null.</summary>
    private static string? Clean(string? value) => ChecklistContentHash.Normalise(value);

    /// <summary>
    /// A plain trim, used for notes, codes, keys and reasons, unlike Clean, which follows the hash
    /// normaliser. "  x " becomes "x", and "   " or "" becomes null.
    /// </summary>
    private static string? Trimmed(string? value)
    {
        var text = value?.Trim();
        return string.IsNullOrEmpty(text) ? null : text;
    }

    /// <summary>
    /// URL-safe Base64 without padding. A 32-byte SHA-256 digest gives 43 characters.
    /// </summary>
    private static string Base64Url(byte[] hash) => Convert.ToBase64String(hash)
        .TrimEnd('=').Replace('+', '-').Replace('/', '_');

    /// <summary>
    /// Payload hash for idempotency: the object is serialised with HashJson, encoded as UTF-8 and
    /// hashed. Two requests hash the same only when their normalised fields serialise identically.
    /// </summary>
    private static string HashOf(object canonical) =>
        Base64Url(SHA256.HashData(Encoding.UTF8.GetBytes(JsonSerializer.Serialize(canonical, HashJson))));

    /// <summary>Loads a job card, locking its row for share when asked.</summary>
    internal static async Task<JobRef> LoadJobAsync(NpgsqlConnection conn, NpgsqlTransaction? tx,
        ChecklistCaller who, Guid jobId, bool forShare, CancellationToken ct)
    {
        // The company and doc_type filters stop an id from finding a job card of another company
        // or a document of another type. Deleted documents are excluded as well.
        var job = await conn.QuerySingleOrDefaultAsync<JobRef>(new CommandDefinition(
            "SELECT d.id AS Id, d.doc_no AS DocNo, d.status AS Status, d.branch_id AS BranchId, d.garage_vehicle_id AS VehicleId,\n" +
            "       d.workflow_state AS WorkflowState, d.party_id AS PartyId, p.name AS PartyName\n" +
            "FROM doc d LEFT JOIN party p ON p.id = d.party_id\n" +
            "WHERE d.id = @JobId AND d.company_id = @CompanyId AND d.doc_type = 'JC' AND NOT d.is_deleted\n" +
            (forShare ? "FOR SHARE OF d" : ""),
            new { JobId = jobId, CompanyId = who.CompanyId }, tx, cancellationToken: ct));
        // A job card in a branch the user may not use gets the same 404 as a job card that does
        // not exist.
        if (job is null || BranchDenied(who.User, job.BranchId))
            throw NotFound($"Job card {jobId} not found.");
        return job;
    }

    /// <summary>
    /// A null user has no branch limit, and a user with all branches passes. Any other user is
    /// refused a job card with no branch, and needs CanUseBranch for a job card that has one.
    /// </summary>
    internal static bool BranchDenied(TalroriaUser? user, Guid? branchId) =>
        user is not null && !user.EffectiveAllBranches &&
        (branchId is null || !user.CanUseBranch(branchId.Value));

    /// <summary>A checklist only changes while its job is still being worked on.</summary>
    internal static void EnsureOpen(JobRef job)
    {
        // Example: a job card with status DRAFT and number JC-9/A1 gives "Job card JC-9 is draft;
        // checklists need a submitted job card."
        if (job.Status is not ("SUBMITTED" or "AMENDED"))
            throw Conflict("JOB_NOT_OPEN", $"Job card {BaseNo(job.DocNo)} is {job.Status.ToLowerInvariant()}; " +
                "checklists need a submitted job card.");
        // Checked after the status, so a cancelled workflow state blocks every checklist write
        // even on a submitted job card.
        if (string.Equals(job.WorkflowState, "CANCELLED", StringComparison.Ordinal))
            throw Conflict("JOB_CLOSED",
                $"Job card {BaseNo(job.DocNo)} is cancelled; its checklists cannot change.");
    }

    /// <summary>
    /// The Quality Control checklist of an invoiced or delivered job card cannot change until a
    /// manager reopens the job. Other checklist types are not checked here.
    /// </summary>
    internal static async Task EnsureQcEditableAsync(NpgsqlConnection conn, NpgsqlTransaction? tx,
        ChecklistCaller who, JobRef job, string type, CancellationToken ct)
    {
        // Only QC checklists are held by this check. PRE_WORK and DELIVERY checklists are not
        // affected by the invoiced or delivered lock.
        if (!string.Equals(type, "QC", StringComparison.Ordinal))
            return;
        var state = await GarageJobEditLock.ReadAsync(conn, tx, who.CompanyId, job.Id, ct);
        // The pattern reads as StateCode is (INVOICED or DELIVERED), so a lock in any other state
        // lets the write go on.
        if (state.Locked && state.StateCode is "INVOICED" or "DELIVERED")
            throw Conflict("JOB_LOCKED",
                $"Job card {BaseNo(job.DocNo)} is {(state.StateCode == "INVOICED" ? "invoiced" : "delivered")}, so its quality control cannot change. " +
                "A manager can reopen the job with a reason first.");
    }

    /// <summary>Loads and locks a checklist row, exclusively or for share.</summary>
    internal static async Task<ClRow> LockChecklistAsync(NpgsqlConnection conn, NpgsqlTransaction? tx,
        ChecklistCaller who, Guid checklistId, bool exclusive, CancellationToken ct)
    {
        // FOR UPDATE takes an exclusive row lock for header, lifecycle and signature changes. FOR
        // SHARE lets answer, photo and item writes on the same checklist run side by side, while
        // still waiting for, and blocking, an exclusive holder.
        var cl = await conn.QuerySingleOrDefaultAsync<ClRow>(new CommandDefinition(
            "SELECT c.id AS Id, c.garage_job_id AS JobId, c.branch_id AS BranchId, c.garage_vehicle_id AS VehicleId,\n" +
            "       c.checklist_type AS Type, c.checklist_no AS No, c.status AS Status,\n" +
            "       c.garage_checklist_template_id AS TemplateId, c.garage_checklist_template_version_id AS VersionId,\n" +
            "       c.version_no AS VersionNo, c.customer_signature_attachment_id AS SignatureId, c.signer_name AS SignerName,\n" +
            "       c.note AS Note, c.row_version AS RowVersion\n" +
            "FROM garage_job_checklist c\n" +
            "WHERE c.id = @Id AND c.company_id = @CompanyId AND NOT c.is_deleted\n" +
            (exclusive ? "FOR UPDATE OF c" : "FOR SHARE OF c"),
            new { Id = checklistId, CompanyId = who.CompanyId }, tx, cancellationToken: ct));
        // A deleted checklist, or one of another company, is reported as not found.
        return cl ?? throw NotFound($"Checklist {checklistId} not found.");
    }

    /// <summary>The checklist, locked, and its job card, checked to be open.</summary>
    private static async Task<(ClRow checklist, JobRef job)> OpenForWriteAsync(
        NpgsqlConnection conn, NpgsqlTransaction tx, ChecklistCaller who, Guid checklistId,
        bool exclusive, CancellationToken ct)
    {
        // The checklist is locked first, and the job card is then read without a lock through the
        // job id stored on the checklist row.
        var cl = await LockChecklistAsync(conn, tx, who, checklistId, exclusive, ct);
        var job = await LoadJobAsync(conn, tx, who, cl.JobId, forShare: false, ct);
        // Every write that goes through here fails on a closed or cancelled job card before any
        // check of the checklist's own status.
        EnsureOpen(job);
        // Uses the checklist's stored type, so only a QC checklist meets the invoiced or delivered
        // lock.
        await EnsureQcEditableAsync(conn, tx, who, job, cl.Type, ct);
        return (cl, job);
    }

    // ------------------------------------------------------------- rules

    private static void RequireDraft(ClRow cl)
    {
        // Any status other than COMPLETED and SKIPPED passes, which among the statuses written
        // here leaves DRAFT. The two failures differ only in code and message.
        if (cl.Status == "COMPLETED")
            throw Conflict("CHECKLIST_COMPLETED", "This checklist is completed. Reopen it first.");
        if (cl.Status == "SKIPPED")
            throw Conflict("CHECKLIST_SKIPPED", "This checklist was skipped. Reopen it first.");
    }

    /// <summary>
    /// Looser than RequireDraft: a completed checklist passes, so header fields, item relations and
    /// the signature can still change after completion.
    /// </summary>
    private static void RequireStarted(ClRow cl)
    {
        if (cl.Status == "SKIPPED")
            throw Conflict("CHECKLIST_SKIPPED", "This checklist was skipped. Reopen it first.");
    }

    /// <summary>
    /// Optimistic concurrency: if the value the client read differs from the locked row's value,
    /// nothing is written.
    /// </summary>
    private static void CheckRowVersion(ClRow cl, long rowVersion)
    {
        if (rowVersion != cl.RowVersion)
            throw Conflict("ROW_VERSION_CONFLICT",
                "This checklist was changed by someone else. Reload it and try again.");
    }

    /// <summary>How much has been recorded on a checklist: photos, non-empty answers and extra items.</summary>
    private static async Task<int> CountRecordedAsync(NpgsqlConnection conn, NpgsqlTransaction tx,
        Guid checklistId, CancellationToken ct) =>
        await conn.ExecuteScalarAsync<int>(new CommandDefinition(
            @"SELECT (SELECT count(*) FROM garage_job_checklist_photo p
        JOIN doc_attachment a ON a.id = p.doc_attachment_id AND NOT a.is_deleted
        WHERE p.garage_job_checklist_id = @Id AND NOT p.is_deleted)::int
     + (SELECT count(*) FROM garage_job_checklist_answer a
        JOIN garage_job_checklist_item i ON i.id = a.garage_job_checklist_item_id AND NOT i.is_deleted
        WHERE a.garage_job_checklist_id = @Id AND NOT a.is_deleted
          AND (a.is_cleared = false AND (a.answer_code IS NOT NULL OR a.answer_text IS NOT NULL OR a.answer_number IS NOT NULL
               OR a.remarks <> '')))::int
     + (SELECT count(*) FROM garage_job_checklist_item x
        WHERE x.garage_job_checklist_id = @Id AND x.is_extra AND NOT x.is_deleted)::int",
            new { Id = checklistId }, tx, cancellationToken: ct));

    /// <summary>
    /// Accepts only an active, undeleted employee of the caller's company. An inactive or foreign
    /// id fails with EMPLOYEE_INVALID.
    /// </summary>
    private static async Task CheckEmployeeAsync(NpgsqlConnection conn, NpgsqlTransaction tx,
        Guid companyId, Guid? employeeId, CancellationToken ct)
    {
        // Null means no employee was sent, and it passes without a query.
        if (employeeId is null)
            return;
        var ok = await conn.ExecuteScalarAsync<bool>(new CommandDefinition(
            "SELECT EXISTS (SELECT 1 FROM employee WHERE id = @Id AND company_id = @CompanyId AND is_active AND NOT is_deleted)",
            new { Id = employeeId.Value, CompanyId = companyId }, tx, cancellationToken: ct));
        if (!ok)
            throw Invalid("EMPLOYEE_INVALID", "That employee is not an active employee of this company.");
    }

    // --------------------------------------------------------- templates

    /// <summary>Validates a template name.</summary>
    private static string CheckName(string? name)
    {
        // Clean runs first, so the 120-character limit applies to the normalised text, and an
        // all-space name fails as missing.
        var text = Clean(name);
        if (text is null || text.Length > 120)
            throw Invalid("TEMPLATE_NAME_REQUIRED", "name is required (120 characters at most).");
        return text;
    }

    /// <summary>
    /// Same rule as CheckChecklistType, but with the template's error code. Input is trimmed and
    /// upper-cased, so " qc " is accepted as QC.
    /// </summary>
    private static string CheckType(string? type)
    {
        var text = type?.Trim().ToUpperInvariant();
        if (text is null || !ChecklistCodes.ChecklistTypes.Contains(text, StringComparer.Ordinal))
            throw Invalid("TEMPLATE_TYPE_INVALID", "type must be PRE_WORK, QC or DELIVERY.");
        return text;
    }

    /// <summary>Validates the suggestion fields. The body-type list is limited to the known body types.</summary>
    private static (string appliesTo, string[] vehicleTypes, string offerMode)
        CheckPlacement(string? appliesTo, List<string>? vehicleTypes, string? offerMode)
    {
        var applies = appliesTo?.Trim().ToUpperInvariant();
        // Blank entries are dropped and duplicates are merged after upper-casing, so ["suv", "
        // SUV", ""] becomes ["SUV"].
        var types = (vehicleTypes ?? new List<string>()).Select(v => (v ?? "").Trim().ToUpperInvariant())
            .Where(v => v.Length > 0).Distinct(StringComparer.Ordinal).ToArray();
        // A null or blank appliesTo fails here too, because it is neither of the two values.
        if (applies is not ("ALL" or "VEHICLE_TYPES"))
            throw Invalid("APPLIES_TO_INVALID", "appliesTo must be ALL or VEHICLE_TYPES.");
        if (applies == "ALL" && types.Length > 0)
            throw Invalid("APPLIES_TO_INVALID",
                "vehicleTypes must be empty when the template applies to all vehicles.");
        // The upper bound is MaxPhotosPerItem, which is 20, so changing that constant changes this
        // range too.
        if (applies == "VEHICLE_TYPES" && (types.Length < 1 || types.Length > MaxPhotosPerItem))
            throw Invalid("APPLIES_TO_INVALID", "Pick 1 to 20 vehicle types, or choose All vehicles.");
        // Body types are checked only after the count, so a list that is too long reports its
        // count first.
        var unknown = types.FirstOrDefault(v => !ChecklistCodes.BodyTypes.Contains(v, StringComparer.Ordinal));
        if (unknown is not null)
            throw Invalid("BODY_TYPE_INVALID", $"vehicleTypes: '{unknown}' is not a vehicle body type.");
        // The offer mode is trimmed and upper-cased before it is checked against
        // ChecklistCodes.OfferModes.
        var mode = offerMode?.Trim().ToUpperInvariant();
        if (mode is null || !ChecklistCodes.OfferModes.Contains(mode, StringComparer.Ordinal))
            throw Invalid("OFFER_MODE_INVALID", "offerMode must be SUGGEST or LIST_ONLY.");
        // The returned values are already upper-case and deduplicated, ready to be stored as they
        // are.
        return (applies, types, mode);
    }

    /// <summary>Normalises sections and items into a version's content.</summary>
    internal static Content NormaliseContent(string? name, string? nameAr,
        List<ChecklistSectionInput>? sections, List<ChecklistItemInput>? items)
    {
        // Null lists count as empty and then fail the count checks below.
        sections ??= new List<ChecklistSectionInput>();
        items ??= new List<ChecklistItemInput>();
        // Sections are validated by position, because each item's Section field is an index into
        // this list.
        if (sections.Count is < 1 or > 30)
            throw Invalid("SECTIONS_INVALID", "sections must hold 1 to 30 entries.");
        var cleanNames = new List<(string name, string? ar)>();
        for (var i = 0; i < sections.Count; i++)
        {
            // A null section entry fails here as a missing name, before its NameAr is read.
            var sectionName = Clean(sections[i]?.Name);
            if (sectionName is null || sectionName.Length > 80)
                throw Invalid("SECTIONS_INVALID", $"sections[{i}].name must be 1 to 80 characters.");
            var ar = Clean(sections[i].NameAr);
            if (ar is not null && ar.Length > 80)
                throw Invalid("SECTIONS_INVALID", $"sections[{i}].nameAr must be 80 characters or fewer.");
            cleanNames.Add((sectionName, ar));
        }

        // Counts are checked before any item is read, and every item's section index before any
        // item text, so the first error reported follows that order.
        if (items.Count < 1)
            throw Invalid("TEMPLATE_ITEMS_REQUIRED", "A template needs at least one item.");
        if (items.Count > MaxAnswersPerSave)
            throw Invalid("TEMPLATE_ITEMS_LIMIT", $"A template can hold {MaxAnswersPerSave} items at most.");
        // Example: with three sections, Section must be 0, 1 or 2. A value of -1 or 3 fails, and
        // so does a null item.
        for (var i = 0; i < items.Count; i++)
            if (items[i] is null || items[i].Section < 0 || items[i].Section >= cleanNames.Count)
                throw Invalid("SECTION_INVALID",
                    $"items[{i}].section must be the position of one of the sections (0 to {cleanNames.Count - 1}).");

        var cleanItems = new List<(int section, ContentItem item)>();
        for (var i = 0; i < items.Count; i++)
        {
            var input = items[i];
            var text = Clean(input.Text);
            if (text is null || text.Length > 200)
                throw Invalid("ITEM_TEXT_REQUIRED", $"items[{i}].text is required (200 characters at most).");
            var textAr = Clean(input.TextAr);
            if (textAr is not null && textAr.Length > 200)
                throw Invalid("ITEM_TEXT_REQUIRED", $"items[{i}].textAr must be 200 characters or fewer.");
            // A blank answer type defaults to OK_ATTENTION_NA.
            var type = (string.IsNullOrWhiteSpace(input.AnswerType) ? "OK_ATTENTION_NA" : input.AnswerType)
                .Trim().ToUpperInvariant();
            if (!ChecklistCodes.AnswerTypes.Contains(type, StringComparer.Ordinal))
                throw Invalid("ANSWER_TYPE_INVALID",
                    $"items[{i}].answerType must be OK_ATTENTION_NA, YES_NO, TEXT or NUMBER.");
            var unit = Clean(input.NumberUnit);
            // The unit is cleaned first, so an all-space unit on a non-number item counts as no
            // unit and passes.
            if (unit is not null && type != "NUMBER")
                throw Invalid("NUMBER_UNIT_INVALID", $"items[{i}].numberUnit is only for Number items.");
            if (unit is not null && unit.Length > 20)
                throw Invalid("NUMBER_UNIT_INVALID", $"items[{i}].numberUnit must be 20 characters or fewer.");
            var hint = Clean(input.Hint);
            var hintAr = Clean(input.HintAr);
            // Both hints share one 200-character limit and one message, which names only hint.
            if (hint?.Length > 200 || hintAr?.Length > 200)
                throw Invalid("ITEM_TEXT_REQUIRED", $"items[{i}].hint must be 200 characters or fewer.");
            // ItemKey is carried through unchecked here. Only duplicates are rejected below, and
            // the stored key is decided later by InsertVersionAsync.
            cleanItems.Add((input.Section, new ContentItem(text, textAr, type, input.PhotosAllowed,
                hint, hintAr, unit, input.ItemKey)));
        }

        // Items without a key are ignored. Two items sending the same key fail, because they would
        // otherwise be stored under one key.
        var collision = cleanItems.Where(c => c.item.ItemKey is not null).GroupBy(c => c.item.ItemKey!.Value)
            .FirstOrDefault(g => g.Count() > 1);
        if (collision is not null)
            throw Invalid("DUPLICATE_ITEM_KEY", $"itemKey {collision.Key} is used by more than one item.");

        var result = new List<ContentSection>();
        // Sections that received no item are dropped, so positions can shift. With sections [A, B,
        // C] and items only in A and C, the content holds two sections and C is stored second.
        for (var s = 0; s < cleanNames.Count; s++)
        {
            var sectionItems = cleanItems.Where(c => c.section == s).Select(c => c.item).ToList();
            if (sectionItems.Count > 0)
                result.Add(new ContentSection(cleanNames[s].name, cleanNames[s].ar, sectionItems));
        }
        // The name is stored as given, so callers pass it through CheckName first. nameAr is
        // cleaned here.
        return new Content(name, Clean(nameAr), result);
    }

    /// <summary>Locks a template row.</summary>
    private static async Task<TemplateRow> LockTemplateAsync(NpgsqlConnection conn,
        NpgsqlTransaction tx, Guid companyId, Guid id, CancellationToken ct) =>
        await conn.QuerySingleOrDefaultAsync<TemplateRow>(new CommandDefinition(
            "SELECT t.id AS Id, t.code AS Code, t.name AS Name, t.name_ar AS NameAr, t.checklist_type AS Type, t.applies_to AS AppliesTo,\n" +
            "       t.vehicle_types AS VehicleTypes, t.offer_mode AS OfferMode, t.current_version_no AS CurrentVersionNo,\n" +
            "       t.sort_order AS SortOrder, t.is_active AS IsActive, t.row_version AS RowVersion\n" +
            "FROM garage_checklist_template t WHERE t.id = @Id AND t.company_id = @CompanyId AND NOT t.is_deleted FOR UPDATE OF t",
            new { Id = id, CompanyId = companyId }, tx, cancellationToken: ct))
        ?? throw NotFound($"Checklist template {id} not found.");

    /// <summary>The next free CHK-T code for a company. The advisory lock serialises the scan.</summary>
    private static async Task<string> NextCodeAsync(NpgsqlConnection conn, NpgsqlTransaction tx,
        Guid companyId, CancellationToken ct)
    {
        // The lock key is a hash of the company id, so code allocation is serialised per company
        // until the transaction ends. Two creates in one company cannot read the same maximum.
        await conn.ExecuteAsync(new CommandDefinition(
            "SELECT pg_advisory_xact_lock(hashtext('garage_checklist_template:' || @CompanyId::text))",
            new { CompanyId = companyId }, tx, cancellationToken: ct));
        // The code digits are capped at nine so the scan cannot overflow an int on a bad row; a
        // plain string sort would put CHK-T9 after CHK-T30.
        var max = await conn.ExecuteScalarAsync<int>(new CommandDefinition(
            @"SELECT COALESCE(MAX(CASE WHEN code ~ '^CHK-T[0-9]{1,9}$' THEN substring(code from 6)::int END), 0)
FROM garage_checklist_template WHERE company_id = @CompanyId",
            new { CompanyId = companyId }, tx, cancellationToken: ct));
        // The format pads to at least two digits. With no codes the result is CHK-T01, after
        // CHK-T09 it is CHK-T10, and after CHK-T123 it is CHK-T124. The scan has no is_deleted
        // filter, so codes of deleted templates are never handed out again.
        return $"CHK-T{max + 1:00}";
    }

    /// <summary>The shared code format: letters, digits and '-', 1 to 30.</summary>
    private static string CheckCode(string code)
    {
        // Characters outside A-Z, 0-9 and '-' are removed after upper-casing rather than rejected,
        // so " chk t/7 " becomes "CHKT7". The length check runs on the result, so input made only
        // of symbols fails.
        var clean = Regex.Replace(code.Trim().ToUpperInvariant(), "[^A-Z0-9-]", "");
        if (clean.Length is < 1 or > 30)
            throw Invalid("TEMPLATE_CODE_INVALID",
                "code must be 1 to 30 letters, digits or '-'.");
        return clean;
    }

    /// <summary>Inserts a version and its sections and items. `keyFor` keeps a known item key.</summary>
    private static async Task<Guid> InsertVersionAsync(NpgsqlConnection conn, NpgsqlTransaction tx,
        ChecklistCaller who, Guid templateId, int versionNo, string type, Content content,
        string changeNote, Func<ContentItem, Guid> keyFor, CancellationToken ct)
    {
        // The version row stores the section count, item count and content hash that
        // SaveTemplateAsync later compares to decide whether a save changed anything.
        var versionId = await conn.ExecuteScalarAsync<Guid>(new CommandDefinition(
            @"INSERT INTO garage_checklist_template_version
  (company_id, garage_checklist_template_id, version_no, name, name_ar, checklist_type, section_count, item_count,
   content_hash, change_note, saved_by, updated_by)
VALUES (@CompanyId, @TemplateId, @VersionNo, @Name, @NameAr, @Type, @Sections, @Items, @Hash, @ChangeNote, @UserId, @UserId)
RETURNING id",
            new
            {
                CompanyId = who.CompanyId,
                TemplateId = templateId,
                VersionNo = versionNo,
                content.Name,
                content.NameAr,
                Type = type,
                Sections = content.Sections.Count,
                Items = content.ItemCount,
                Hash = content.Hash(),
                ChangeNote = changeNote,
                UserId = who.UserId
            }, tx, cancellationToken: ct));

        // Item sort runs across the whole version instead of restarting per section. Sections of 2
        // and 3 items give items sorted 1 to 5, and CopyItemsAsync later uses this sort as the
        // checklist line number.
        var sort = 0;
        for (var s = 0; s < content.Sections.Count; s++)
        {
            var section = content.Sections[s];
            // Section sort is the section's 1-based position in the normalised content.
            var sectionId = await conn.ExecuteScalarAsync<Guid>(new CommandDefinition(
                @"INSERT INTO garage_checklist_template_section (company_id, garage_checklist_template_version_id, sort, name, name_ar, updated_by)
VALUES (@CompanyId, @VersionId, @Sort, @Name, @NameAr, @UserId)
RETURNING id",
                new
                {
                    CompanyId = who.CompanyId,
                    VersionId = versionId,
                    Sort = s + 1,
                    section.Name,
                    section.NameAr,
                    UserId = who.UserId
                }, tx, cancellationToken: ct));
            foreach (var item in section.Items)
            {
                // One insert per item, all inside the caller's transaction, so other sessions see
                // the version complete or not at all once it commits.
                await conn.ExecuteAsync(new CommandDefinition(
                    "INSERT INTO garage_checklist_template_item\n" +
                    "  (company_id, garage_checklist_template_version_id, garage_checklist_template_section_id, item_key, sort, text, text_ar,\n" +
                    "   answer_type, photos_allowed, hint, hint_ar, number_unit, updated_by)\n" +
                    "VALUES (@CompanyId, @VersionId, @SectionId, @ItemKey, @Sort, @Text, @TextAr, @AnswerType, @PhotosAllowed, @Hint, @HintAr,\n" +
                    "        @NumberUnit, @UserId)",
                    new
                    {
                        CompanyId = who.CompanyId,
                        VersionId = versionId,
                        SectionId = sectionId,
                        ItemKey = keyFor(item),
                        Sort = ++sort,
                        item.Text,
                        item.TextAr,
                        item.AnswerType,
                        item.PhotosAllowed,
                        item.Hint,
                        item.HintAr,
                        item.NumberUnit,
                        UserId = who.UserId
                    }, tx, cancellationToken: ct));
            }
        }
        // Callers that start a template from scratch ignore the id, since they look versions up by
        // number.
        return versionId;
    }

    /// <summary>
    /// Inserts the template row as active at version 1, then version 1 itself, all inside the
    /// caller's transaction.
    /// </summary>
    private static async Task<Guid> InsertTemplateAsync(NpgsqlConnection conn, NpgsqlTransaction tx,
        ChecklistCaller who, string code, string type, string appliesTo, string[] vehicleTypes,
        string offerMode, int sortOrder, Content content, string changeNote, CancellationToken ct)
    {
        // Version 1 starts the template, with freshly generated item keys.
        Guid id;
        try
        {
            // The unique index on code is the final guard when two transactions pass the EXISTS
            // check in CreateTemplateAsync at the same moment.
            id = await conn.ExecuteScalarAsync<Guid>(new CommandDefinition(
                @"INSERT INTO garage_checklist_template (company_id, code, name, name_ar, checklist_type, applies_to, vehicle_types, offer_mode,
                                       current_version_no, sort_order, is_active, updated_by)
VALUES (@CompanyId, @Code, @Name, @NameAr, @Type, @AppliesTo, @VehicleTypes, @OfferMode, 1, @SortOrder, true, @UserId)
RETURNING id",
                new
                {
                    CompanyId = who.CompanyId,
                    Code = code,
                    content.Name,
                    content.NameAr,
                    Type = type,
                    AppliesTo = appliesTo,
                    VehicleTypes = vehicleTypes,
                    OfferMode = offerMode,
                    SortOrder = sortOrder,
                    UserId = who.UserId
                }, tx, cancellationToken: ct));
        }
        catch (PostgresException ex) when (ex.SqlState == PostgresErrorCodes.UniqueViolation &&
                                           ex.TableName == TemplateTable)
        {
            // The table's unique index includes deleted rows.
            throw Conflict("TEMPLATE_CODE_TAKEN",
                $"Template code {code} is already used (a deleted template keeps its code).");
        }

        // keyFor ignores any key the client sent, so version 1 never inherits item keys from
        // another template.
        await InsertVersionAsync(conn, tx, who, id, 1, type, content, changeNote, _ => Guid.NewGuid(), ct);
        return id;
    }

    /// <summary>Creates a template and its version 1.</summary>
    internal static async Task<Guid> CreateTemplateAsync(NpgsqlConnection conn, ChecklistCaller who,
        CreateChecklistTemplateRequest req, CancellationToken ct)
    {
        // All validation runs before the transaction opens, so bad input costs no database work.
        var name = CheckName(req.Name);
        var type = CheckType(req.Type);
        var (appliesTo, vehicleTypes, offerMode) = CheckPlacement(req.AppliesTo, req.VehicleTypes, req.OfferMode);
        var content = NormaliseContent(name, req.NameAr, req.Sections, req.Items);
        // A missing or blank change note is stored as an empty string, not null.
        var note = Trimmed(req.ChangeNote) ?? "";
        if (note.Length > 200)
            throw Invalid("CHANGE_NOTE_INVALID", "changeNote must be 200 characters or fewer.");

        await using var tx = await conn.BeginTransactionAsync(IsolationLevel.ReadCommitted, ct);
        // A code that was sent is cleaned by CheckCode. Without one, a CHK-T code is generated
        // under the company's advisory lock.
        var code = Trimmed(req.Code) is { } user ? CheckCode(user) : await NextCodeAsync(conn, tx, who.CompanyId, ct);
        // The EXISTS check also covers deleted templates, matching the unique index, so a clear
        // 409 comes back before the insert.
        var taken = await conn.ExecuteScalarAsync<bool>(new CommandDefinition(
            "SELECT EXISTS (SELECT 1 FROM garage_checklist_template WHERE company_id = @CompanyId AND code = @Code)",
            new { CompanyId = who.CompanyId, Code = code }, tx, cancellationToken: ct));
        if (taken)
            throw Conflict("TEMPLATE_CODE_TAKEN",
                $"Template code {code} is already used (a deleted template keeps its code).");

        var id = await InsertTemplateAsync(conn, tx, who, code, type, appliesTo, vehicleTypes, offerMode,
            req.SortOrder, content, note, ct);
        // The template and its first version become visible together at commit.
        await tx.CommitAsync(ct);
        return id;
    }

    /// <summary>
    /// Saves a template. A save with unchanged content only updates the placement fields; a changed
    /// save makes a new version, and items that send a key the template already uses keep it.
    /// </summary>
    internal static async Task<bool> SaveTemplateAsync(NpgsqlConnection conn, ChecklistCaller who,
        Guid id, UpdateChecklistTemplateRequest req, CancellationToken ct)
    {
        // The checklist type is not taken from the request; a saved template keeps the type it was
        // created with.
        var name = CheckName(req.Name);
        var (appliesTo, vehicleTypes, offerMode) = CheckPlacement(req.AppliesTo, req.VehicleTypes, req.OfferMode);
        var content = NormaliseContent(name, req.NameAr, req.Sections, req.Items);
        var note = Trimmed(req.ChangeNote) ?? "";
        if (note.Length > 200)
            throw Invalid("CHANGE_NOTE_INVALID", "changeNote must be 200 characters or fewer.");

        await using var tx = await conn.BeginTransactionAsync(IsolationLevel.ReadCommitted, ct);
        // The template row is locked FOR UPDATE before the row-version check, so two saves of one
        // template run one after the other.
        var template = await LockTemplateAsync(conn, tx, who.CompanyId, id, ct);
        if (req.RowVersion != template.RowVersion)
            throw Conflict("ROW_VERSION_CONFLICT",
                "This template was changed by someone else. Reload it and try again.");

        // Hash of the current version. If that version row is missing, the null hash differs from
        // any computed hash and the save creates a new version.
        var hash = await conn.ExecuteScalarAsync<string>(new CommandDefinition(
            "SELECT content_hash FROM garage_checklist_template_version WHERE garage_checklist_template_id = @Id AND version_no = @No",
            new { Id = id, No = template.CurrentVersionNo }, tx, cancellationToken: ct));
        // A null sort order keeps the stored one.
        var sortOrder = req.SortOrder ?? template.SortOrder;
        // Example: re-saving the same sections and items with a new appliesTo gives equal hashes,
        // so only placement changes and the method returns false. Editing one item's text gives a
        // new hash, version n+1 and true.
        var created = !string.Equals(hash, content.Hash(), StringComparison.Ordinal);
        if (!created)
        {
            // The name and current version stay as they are, and they cannot differ, because the
            // name is part of the hash. The change note is not stored on this path.
            await conn.ExecuteAsync(new CommandDefinition(
                "UPDATE garage_checklist_template\n" +
                "SET applies_to = @AppliesTo, vehicle_types = @VehicleTypes, offer_mode = @OfferMode, sort_order = @SortOrder, updated_by = @UserId\n" +
                "WHERE id = @Id",
                new { Id = id, AppliesTo = appliesTo, VehicleTypes = vehicleTypes, OfferMode = offerMode,
                    SortOrder = sortOrder, UserId = who.UserId }, tx, cancellationToken: ct));
        }
        else
        {
            // The keys any version of the template already uses; only those a submitted item
            // sent are reused, so clients cannot invent re-parentable keys.
            var knownKeys = (await conn.QueryAsync<Guid>(new CommandDefinition(
                "SELECT DISTINCT i.item_key FROM garage_checklist_template_item i\n" +
                "JOIN garage_checklist_template_version v ON v.id = i.garage_checklist_template_version_id\n" +
                "WHERE v.garage_checklist_template_id = @Id",
                new { Id = id }, tx, cancellationToken: ct))).ToHashSet();
            // The new number comes from the locked template's current number. A row already
            // holding that number surfaces as the unique violation caught below.
            var next = template.CurrentVersionNo + 1;
            try
            {
                // keyFor keeps a sent key only if some version of this template already used it.
                // An unknown or missing key gets a new Guid, so items sent without keys count as
                // new items.
                await InsertVersionAsync(conn, tx, who, id, next, template.Type, content, note,
                    item => item.ItemKey is { } key && knownKeys.Contains(key) ? key : Guid.NewGuid(), ct);
            }
            catch (PostgresException ex) when (ex.SqlState == PostgresErrorCodes.UniqueViolation &&
                                               ex.TableName == VersionTable)
            {
                // Two saves raced for the same next version number.
                throw Conflict("VERSION_RACE",
                    "Someone saved this template at the same moment. Reload it and try again.");
            }

            // The template's name and current version move to the new version in the same
            // transaction, so once committed the current number always has its version row.
            await conn.ExecuteAsync(new CommandDefinition(
                "UPDATE garage_checklist_template\n" +
                "SET name = @Name, name_ar = @NameAr, applies_to = @AppliesTo, vehicle_types = @VehicleTypes, offer_mode = @OfferMode,\n" +
                "    sort_order = @SortOrder, current_version_no = @No, updated_by = @UserId\n" +
                "WHERE id = @Id",
                new { Id = id, content.Name, content.NameAr, AppliesTo = appliesTo, VehicleTypes = vehicleTypes,
                    OfferMode = offerMode, SortOrder = sortOrder, No = next, UserId = who.UserId },
                tx, cancellationToken: ct));
        }
        await tx.CommitAsync(ct);
        // True when a new version was written, false when only placement changed.
        return created;
    }

    /// <summary>Switches a template on or off. Its old checklists keep their own copies.</summary>
    internal static async Task SetActiveAsync(NpgsqlConnection conn, ChecklistCaller who, Guid id,
        SetChecklistTemplateActiveRequest req, CancellationToken ct)
    {
        await using var tx = await conn.BeginTransactionAsync(IsolationLevel.ReadCommitted, ct);
        // Locked so the row-version check and the update cannot interleave with a concurrent save.
        var template = await LockTemplateAsync(conn, tx, who.CompanyId, id, ct);
        if (req.RowVersion != template.RowVersion)
            throw Conflict("ROW_VERSION_CONFLICT",
                "This template was changed by someone else. Reload it and try again.");
        // Only is_active changes. ResolveTemplateAsync refuses inactive templates, so switching
        // one off blocks new starts and template swaps but leaves existing checklists alone.
        await conn.ExecuteAsync(new CommandDefinition(
            "UPDATE garage_checklist_template SET is_active = @IsActive, updated_by = @UserId WHERE id = @Id",
            new { Id = id, req.IsActive, UserId = who.UserId }, tx, cancellationToken: ct));
        await tx.CommitAsync(ct);
    }

    /// <summary>
    /// Copies a version (default the current one) into a new template. New item keys, so a copy
    /// does not share keys with the original.
    /// </summary>
    internal static async Task<Guid> DuplicateTemplateAsync(NpgsqlConnection conn, ChecklistCaller who,
        Guid id, DuplicateChecklistTemplateRequest? req, CancellationToken ct)
    {
        // A null request means: the current version, the source's type and generated names.
        req ??= new DuplicateChecklistTemplateRequest(null, null, null, null);
        // A blank type keeps the source template's type. Any other value must be a valid checklist
        // type.
        var type = Trimmed(req.Type) is null ? null : CheckType(req.Type);
        await using var tx = await conn.BeginTransactionAsync(IsolationLevel.ReadCommitted, ct);
        // The source is read without a lock and without an is_active filter, so a switched-off
        // template can still be copied.
        var src = await conn.QuerySingleOrDefaultAsync<TemplateRow>(new CommandDefinition(
            "SELECT t.id AS Id, t.code AS Code, t.name AS Name, t.name_ar AS NameAr, t.checklist_type AS Type, t.applies_to AS AppliesTo,\n" +
            "       t.vehicle_types AS VehicleTypes, t.offer_mode AS OfferMode, t.current_version_no AS CurrentVersionNo,\n" +
            "       t.sort_order AS SortOrder, t.is_active AS IsActive, t.row_version AS RowVersion\n" +
            "FROM garage_checklist_template t WHERE t.id = @Id AND t.company_id = @CompanyId AND NOT t.is_deleted",
            new { Id = id, CompanyId = who.CompanyId }, tx, cancellationToken: ct))
            ?? throw NotFound($"Checklist template {id} not found.");
        // Any stored version can be copied, not only the current one. A missing one fails with
        // VERSION_NOT_FOUND.
        var versionNo = req.VersionNo ?? src.CurrentVersionNo;
        var content = await GarageChecklistReader.LoadVersionContentAsync(conn, tx, who.CompanyId, id, versionNo, ct)
            ?? throw Invalid("VERSION_NOT_FOUND", $"Version {versionNo} of this template does not exist.");
        // The default name appends " (copy)". A name longer than 120, sent or derived, is cut and
        // right-trimmed: a 118-character name becomes 125 characters and is cut back to 120 before
        // CheckName.
        var name = Clean(req.Name) ?? Clean(content.Name + " (copy)")!;
        if (name.Length > 120)
            name = name[..120].TrimEnd();
        // The Arabic name gets a fixed suffix only when the source has an Arabic name. Otherwise
        // it stays null unless the request sends one.
        var nameAr = Clean(req.NameAr) ?? Clean(content.NameAr is null ? null : content.NameAr + " (نسخة)");
        // The content is rebuilt as request input and run through NormaliseContent again. Each
        // item takes its section's index, and every ItemKey is null, so the copy gets fresh keys
        // when inserted.
        var copy = NormaliseContent(CheckName(name), nameAr,
            content.Sections.Select(s => new ChecklistSectionInput(s.Name, s.NameAr)).ToList(),
            content.Sections.SelectMany((s, index) => s.Items.Select(i => new ChecklistItemInput(index,
                i.Text, i.TextAr, i.AnswerType, i.PhotosAllowed, i.Hint, i.HintAr, i.NumberUnit, null))).ToList());

        // A copy always gets a generated CHK-T code.
        var code = await NextCodeAsync(conn, tx, who.CompanyId, ct);
        // Placement and sort order come from the source. The change note records the source code
        // and version, for example "Copied from CHK-T03 v2".
        var newId = await InsertTemplateAsync(conn, tx, who, code, type ?? src.Type, src.AppliesTo,
            src.VehicleTypes, src.OfferMode, src.SortOrder, copy,
            $"Copied from {src.Code} v{versionNo}", ct);
        await tx.CommitAsync(ct);
        return newId;
    }

    // ------------------------------------- checklist header and lifecycle

    private static string CheckChecklistType(string? type)
    {
        // Same check as CheckType, but reported with the checklist error code.
        var text = type?.Trim().ToUpperInvariant();
        if (text is null || !ChecklistCodes.ChecklistTypes.Contains(text, StringComparer.Ordinal))
            throw Invalid("CHECKLIST_TYPE_INVALID", "type must be PRE_WORK, QC or DELIVERY.");
        return text;
    }

    /// <summary>The job's live checklist of a type, locked when asked, for the one-per-type check.</summary>
    private static Task<LiveRow?> LiveOfTypeAsync(NpgsqlConnection conn, NpgsqlTransaction? tx,
        Guid jobId, string type, bool forUpdate, CancellationToken ct) =>
        conn.QuerySingleOrDefaultAsync<LiveRow?>(new CommandDefinition(
            "SELECT id AS Id, status AS Status, garage_checklist_template_id AS TemplateId\n" +
            "FROM garage_job_checklist WHERE garage_job_id = @JobId AND checklist_type = @Type AND NOT is_deleted\n" +
            (forUpdate ? "FOR UPDATE" : ""),
            new { JobId = jobId, Type = type }, tx, cancellationToken: ct));

    /// <summary>
    /// The fields needed to tell a placeholder skip (SKIPPED with no template) from a real
    /// checklist. QuerySingleOrDefault in LiveOfTypeAsync throws if two live rows of one type
    /// exist.
    /// </summary>
    private sealed class LiveRow
    {
        public Guid Id { get; set; }
        public string Status { get; set; } = "";
        public Guid? TemplateId { get; set; }
    }

    /// <summary>
    /// Builds the CHECKLIST_EXISTS conflict after a unique violation on the type index; it does not
    /// throw it. It opens a new connection because the failed one has already been disposed when
    /// the catch runs, and a failed PostgreSQL transaction accepts no further queries.
    /// </summary>
    private static async Task<ChecklistException> ExistsAsync(NpgsqlDataSource db, Guid jobId,
        string type, CancellationToken ct)
    {
        await using var conn = await db.OpenConnectionAsync(ct);
        // Reads the winning row without a lock. If none is found, the details carry a null id.
        var live = await LiveOfTypeAsync(conn, null, jobId, type, false, ct);
        return Conflict("CHECKLIST_EXISTS", "This job already has this checklist.",
            new ChecklistConflictDetails(live?.Id, null));
    }

    /// <summary>
    /// Starts the job's checklist of a type from a template version. The checklist number and the
    /// own items are written in the same transaction as the start.
    /// </summary>
    internal static async Task<Guid> StartAsync(NpgsqlDataSource db, ChecklistCaller who,
        DocNumbering numbering, Guid jobId, StartJobChecklistRequest req, CancellationToken ct)
    {
        // The type is validated before any connection opens, so the catch blocks below can use it.
        var type = CheckChecklistType(req.Type);
        try
        {
            // The connection and transaction belong to the try block, so they are disposed, and
            // uncommitted work rolled back, before any catch below runs.
            await using var conn = await db.OpenConnectionAsync(ct);
            await using var tx = await conn.BeginTransactionAsync(IsolationLevel.ReadCommitted, ct);
            // Called first, before the job card and its live checklist of this type are read.
            await GarageJobLock.LockAsync(conn, tx, jobId, ct);
            var job = await LoadJobAsync(conn, tx, who, jobId, forShare: false, ct);
            EnsureOpen(job);
            await EnsureQcEditableAsync(conn, tx, who, job, type, ct);
            // A checklist row records the vehicle, so a job card without one cannot start a
            // checklist.
            if (job.VehicleId is null)
                throw Invalid("JOB_NO_VEHICLE", "This job card has no vehicle yet, so a checklist cannot be started.");

            // Locked FOR UPDATE, so a placeholder row cannot change between this check and the
            // update below.
            var live = await LiveOfTypeAsync(conn, tx, jobId, type, true, ct);
            // The only live row allowed here is a placeholder made by SkipNewAsync (SKIPPED, no
            // template). It is turned into the started checklist instead of a second row being
            // inserted.
            if (live is not null && !(live.Status == "SKIPPED" && live.TemplateId == null))
                throw Conflict("CHECKLIST_EXISTS", "This job already has this checklist.",
                    new ChecklistConflictDetails(live.Id, null));

            // Template resolution and the employee check come before a number is allocated, so
            // invalid requests fail before allocation.
            var (templateId, versionId, versionName, versionNameAr, versionNo) =
                await ResolveTemplateAsync(conn, tx, who, job, type, req.TemplateId, req.VersionNo, ct);
            await CheckEmployeeAsync(conn, tx, who.CompanyId, req.DoneByEmployeeId, ct);

            // QC checklists take numbers from the GQC series and the other types from GCL.
            var no = await numbering.AllocateAsync(conn, tx, who.CompanyId, job.BranchId,
                type == "QC" ? "GQC" : "GCL",
                who.UserId, ct);
            Guid id;
            // No row yet: insert a draft that keeps its own copy of the version's names, so later
            // template edits do not change it.
            if (live is null)
            {
                id = await conn.ExecuteScalarAsync<Guid>(new CommandDefinition(
                    "INSERT INTO garage_job_checklist\n" +
                    "  (company_id, branch_id, garage_job_id, garage_vehicle_id, checklist_type, checklist_no, status, garage_checklist_template_id,\n" +
                    "   garage_checklist_template_version_id, template_name, template_name_ar, version_no, done_by_employee_id, started_at, started_by,\n" +
                    "   updated_by)\n" +
                    "VALUES (@CompanyId, @BranchId, @JobId, @VehicleId, @Type, @No, 'DRAFT', @TemplateId, @VersionId, @TemplateName, @TemplateNameAr,\n" +
                    "        @VersionNo, @DoneBy, now(), @UserId, @UserId)\n" +
                    "RETURNING id",
                    new
                    {
                        CompanyId = who.CompanyId,
                        BranchId = job.BranchId,
                        JobId = jobId,
                        VehicleId = job.VehicleId,
                        Type = type,
                        No = no,
                        TemplateId = templateId,
                        VersionId = versionId,
                        TemplateName = versionName,
                        TemplateNameAr = versionNameAr,
                        VersionNo = versionNo,
                        DoneBy = req.DoneByEmployeeId,
                        UserId = who.UserId
                    }, tx, cancellationToken: ct));
            }
            else
            {
                // Placeholder: the same id becomes a draft with a number, a template and start
                // fields.
                id = live.Id;
                await conn.ExecuteAsync(new CommandDefinition(
                    "UPDATE garage_job_checklist\n" +
                    "SET status = 'DRAFT', checklist_no = @No, garage_checklist_template_id = @TemplateId, garage_checklist_template_version_id = @VersionId,\n" +
                    "    template_name = @TemplateName, template_name_ar = @TemplateNameAr, version_no = @VersionNo, done_by_employee_id = @DoneBy,\n" +
                    "    started_at = now(), started_by = @UserId, updated_by = @UserId\n" +
                    "WHERE id = @Id",
                    new
                    {
                        Id = id,
                        No = no,
                        TemplateId = templateId,
                        VersionId = versionId,
                        TemplateName = versionName,
                        TemplateNameAr = versionNameAr,
                        VersionNo = versionNo,
                        DoneBy = req.DoneByEmployeeId,
                        UserId = who.UserId
                    }, tx, cancellationToken: ct));
            }
            // Items are copied in the same transaction, so once committed a started checklist
            // never appears without its items.
            await CopyItemsAsync(conn, tx, who, id, versionId, ct);
            await tx.CommitAsync(ct);
            return id;
        }
        catch (PostgresException ex) when (ex.SqlState == PostgresErrorCodes.UniqueViolation &&
                                           ex.ConstraintName == TypeIndex)
        {
            // Two starts that both found no live row collide on the type index. The loser gets the
            // same CHECKLIST_EXISTS answer as the check above.
            throw await ExistsAsync(db, jobId, type, ct);
        }
        catch (PostgresException ex) when (ex.SqlState == PostgresErrorCodes.UniqueViolation &&
                                           ex.ConstraintName == NumberIndex)
        {
            // A duplicate checklist number is reported as a conflict the caller can retry.
            throw Conflict("CONCURRENT_UPDATE",
                "Another checklist was started at the same moment. Try again.");
        }
        catch (PostgresException ex) when (ex.SqlState == PostgresErrorCodes.DeadlockDetected)
        {
            // Deadlocks between concurrent writers on the job card are reported the same way.
            throw Conflict("CONCURRENT_UPDATE", "This job is being updated by someone else. Try again in a moment.");
        }
    }

    /// <summary>Resolves the template and version to copy (the suggested one if not asked for).</summary>
    private static async Task<(Guid templateId, Guid versionId, string name, string? nameAr, int versionNo)>
        ResolveTemplateAsync(NpgsqlConnection conn, NpgsqlTransaction tx, ChecklistCaller who, JobRef job,
            string type, Guid? templateId, int? versionNo, CancellationToken ct)
    {
        // An explicit template id wins. Otherwise the reader's suggestion for this job card and
        // type is used, and no suggestion fails with TEMPLATE_REQUIRED.
        var tid = templateId ?? await GarageChecklistReader.SuggestedTemplateIdAsync(
            conn, tx, who.CompanyId, job.Id, type, ct)
            ?? throw Invalid("TEMPLATE_REQUIRED", "Pick a template to start this checklist.");
        // A nullable tuple, so a missing template comes back as null instead of a default tuple.
        var template = await conn.QuerySingleOrDefaultAsync<(string type, bool active, int current)?>(new CommandDefinition(
            "SELECT checklist_type, is_active, current_version_no FROM garage_checklist_template\n" +
            "WHERE id = @Id AND company_id = @CompanyId AND NOT is_deleted",
            new { Id = tid, CompanyId = who.CompanyId }, tx, cancellationToken: ct));
        // Each failure here is a 422, including not found, because the template id comes from the
        // request.
        if (template is null)
            throw Invalid("TEMPLATE_NOT_FOUND", "That checklist template was not found.");
        if (!template.Value.active)
            throw Invalid("TEMPLATE_INACTIVE", "That checklist template is switched off. Pick another one.");
        // The template's type must equal the checklist's, so a QC checklist cannot start from a
        // PRE_WORK template.
        if (!string.Equals(template.Value.type, type, StringComparison.Ordinal))
            throw Invalid("TEMPLATE_TYPE_MISMATCH",
                $"That template is a {template.Value.type} template, not {type}.");
        // Without a version number the template's current version is used. An older version can be
        // requested explicitly.
        var no = versionNo ?? template.Value.current;
        var version = await conn.QuerySingleOrDefaultAsync<(Guid id, string name, string? nameAr)?>(new CommandDefinition(
            "SELECT id, name, name_ar FROM garage_checklist_template_version WHERE garage_checklist_template_id = @Id AND version_no = @No",
            new { Id = tid, No = no }, tx, cancellationToken: ct));
        if (version is null)
            throw Invalid("VERSION_NOT_FOUND", $"Version {no} of this template does not exist.");
        // The version's names are returned because the checklist stores its own copy of them.
        return (tid, version.Value.id, version.Value.name, version.Value.nameAr, no);
    }

    /// <summary>Copies a version's items onto a checklist, keying each copy by its master item.</summary>
    private static Task CopyItemsAsync(NpgsqlConnection conn, NpgsqlTransaction tx, ChecklistCaller who,
        Guid checklistId, Guid versionId, CancellationToken ct) =>
        conn.ExecuteAsync(new CommandDefinition(
            "INSERT INTO garage_job_checklist_item\n" +
            "  (company_id, garage_job_checklist_id, garage_checklist_template_item_id, item_key, line_no, section_sort, section_name, section_name_ar,\n" +
            "   text, text_ar, answer_type, photos_allowed, hint, hint_ar, number_unit, is_extra, updated_by)\n" +
            "SELECT @CompanyId, @ChecklistId, i.id, i.item_key, i.sort, s.sort, s.name, s.name_ar, i.text, i.text_ar, i.answer_type, i.photos_allowed,\n" +
            "       i.hint, i.hint_ar, i.number_unit, false, @UserId\n" +
            "FROM garage_checklist_template_item i\n" +
            "JOIN garage_checklist_template_section s ON s.id = i.garage_checklist_template_section_id\n" +
            "WHERE i.garage_checklist_template_version_id = @VersionId AND NOT i.is_deleted\n" +
            "ORDER BY i.sort",
            new { CompanyId = who.CompanyId, ChecklistId = checklistId, VersionId = versionId, UserId = who.UserId },
            tx, cancellationToken: ct));

    /// <summary>
    /// Marks a job's checklist of a type as not needed. One per type; a second skip is the same
    /// conflict as a second start.
    /// </summary>
    internal static async Task<Guid> SkipNewAsync(NpgsqlDataSource db, ChecklistCaller who, Guid jobId,
        SkipNewJobChecklistRequest req, CancellationToken ct)
    {
        // Type and reason are validated before the connection opens.
        var type = CheckChecklistType(req.Type);
        // The reason is optional and stored as an empty string when blank.
        var reason = CheckReason(req.Reason);
        try
        {
            await using var conn = await db.OpenConnectionAsync(ct);
            await using var tx = await conn.BeginTransactionAsync(IsolationLevel.ReadCommitted, ct);
            // Same job lock and order of checks as StartAsync, so starts and skips of one job card
            // meet the same guards.
            await GarageJobLock.LockAsync(conn, tx, jobId, ct);
            var job = await LoadJobAsync(conn, tx, who, jobId, forShare: false, ct);
            EnsureOpen(job);
            await EnsureQcEditableAsync(conn, tx, who, job, type, ct);
            if (job.VehicleId is null)
                throw Invalid("JOB_NO_VEHICLE", "This job card has no vehicle yet, so a checklist cannot be skipped.");
            // Unlike StartAsync, any live row blocks a skip, including an earlier placeholder.
            var live = await LiveOfTypeAsync(conn, tx, jobId, type, true, ct);
            if (live is not null)
                throw Conflict("CHECKLIST_EXISTS", "This job already has this checklist.",
                    new ChecklistConflictDetails(live.Id, null));
            // The placeholder has no number, template or items. StartAsync can take it over later,
            // and ReopenAsync deletes it.
            var id = await conn.ExecuteScalarAsync<Guid>(new CommandDefinition(
                "INSERT INTO garage_job_checklist (company_id, branch_id, garage_job_id, garage_vehicle_id, checklist_type, status, skipped_at, skipped_by,\n" +
                "                                  skip_reason, updated_by)\n" +
                "VALUES (@CompanyId, @BranchId, @JobId, @VehicleId, @Type, 'SKIPPED', now(), @UserId, @Reason, @UserId)\n" +
                "RETURNING id",
                new
                {
                    CompanyId = who.CompanyId,
                    BranchId = job.BranchId,
                    JobId = jobId,
                    VehicleId = job.VehicleId,
                    Type = type,
                    Reason = reason,
                    UserId = who.UserId
                }, tx, cancellationToken: ct));
            await tx.CommitAsync(ct);
            return id;
        }
        catch (PostgresException ex) when (ex.SqlState == PostgresErrorCodes.UniqueViolation &&
                                           ex.ConstraintName == TypeIndex)
        {
            // A concurrent start or skip that won the type index gives the same CHECKLIST_EXISTS
            // answer.
            throw await ExistsAsync(db, jobId, type, ct);
        }
    }

    /// <summary>
    /// A missing or blank reason becomes an empty string, never null. The 300-character limit
    /// applies after trimming.
    /// </summary>
    private static string CheckReason(string? reason)
    {
        var text = Trimmed(reason) ?? "";
        if (text.Length > 300)
            throw Invalid("SKIP_REASON_INVALID", "reason must be 300 characters or fewer.");
        return text;
    }

    /// <summary>Header fields of a started checklist: template version, assignments, note.</summary>
    internal static async Task UpdateHeaderAsync(NpgsqlConnection conn, ChecklistCaller who, Guid checklistId,
        UpdateJobChecklistRequest req, CancellationToken ct)
    {
        // Trimmed but not nulled: null leaves the note unchanged, while a blank or all-space note
        // overwrites it with an empty string.
        var note = req.Note?.Trim();
        if (note is not null && note.Length > 500)
            throw Invalid("NOTE_INVALID", "note must be 500 characters or fewer.");
        await using var tx = await conn.BeginTransactionAsync(IsolationLevel.ReadCommitted, ct);
        // Exclusive lock, because the template swap below rewrites the checklist's items.
        var (cl, job) = await OpenForWriteAsync(conn, tx, who, checklistId, exclusive: true, ct);
        // Completed checklists pass here, so assignments and the note can change after completion.
        // Only skipped ones are refused.
        RequireStarted(cl);
        CheckRowVersion(cl, req.RowVersion);
        await CheckEmployeeAsync(conn, tx, who.CompanyId, req.DoneByEmployeeId, ct);
        await CheckEmployeeAsync(conn, tx, who.CompanyId, req.CheckedByEmployeeId, ct);
        // A different template or version recopies the template's items. Only allowed on a draft
        // while nothing has been recorded.
        if (req.TemplateId is not null || req.VersionNo is not null)
        {
            // The swap refuses any non-draft status, which after RequireStarted means COMPLETED.
            if (cl.Status != "DRAFT")
                throw Conflict("CHECKLIST_COMPLETED", "This checklist is completed. Reopen it first.");
            // Counts live photos with live attachments, non-cleared answers that hold a value or
            // non-empty remarks, and live extra items. Any one of them blocks the swap.
            var recorded = await CountRecordedAsync(conn, tx, checklistId, ct);
            if (recorded > 0)
                throw Conflict("CHECKLIST_HAS_ANSWERS",
                    "Answers, photos or extra items are already recorded, so the template cannot be changed.");
            // Sending only a version number keeps the current template and switches to that
            // version. Sending a template id without a version takes that template's current
            // version.
            var (templateId, versionId, name, nameAr, versionNo) = await ResolveTemplateAsync(
                conn, tx, who, job, cl.Type, req.TemplateId ?? cl.TemplateId, req.VersionNo, ct);
            // Old template items are soft-deleted, not removed. The header then points at the new
            // version, and that version's items are copied in.
            await conn.ExecuteAsync(new CommandDefinition(
                "UPDATE garage_job_checklist_item SET is_deleted = true, updated_by = @UserId\n" +
                "WHERE garage_job_checklist_id = @Id AND NOT is_deleted AND NOT is_extra",
                new { Id = checklistId, UserId = who.UserId }, tx, cancellationToken: ct));
            await conn.ExecuteAsync(new CommandDefinition(
                "UPDATE garage_job_checklist\n" +
                "SET garage_checklist_template_id = @TemplateId, garage_checklist_template_version_id = @VersionId, template_name = @Name,\n" +
                "    template_name_ar = @NameAr, version_no = @VersionNo, updated_by = @UserId\n" +
                "WHERE id = @Id",
                new { Id = checklistId, TemplateId = templateId, VersionId = versionId, Name = name, NameAr = nameAr,
                    VersionNo = versionNo, UserId = who.UserId }, tx, cancellationToken: ct));
            await CopyItemsAsync(conn, tx, who, checklistId, versionId, ct);
        }
        // For each employee field, an explicit id wins over the clear flag, and with neither the
        // stored value stays. DoneBy null with ClearDoneBy true clears it; DoneBy set with
        // ClearDoneBy true still sets it. checked_at follows the checker: now() when one is set,
        // null when cleared.
        await conn.ExecuteAsync(new CommandDefinition(
            "UPDATE garage_job_checklist\n" +
            "SET done_by_employee_id = CASE WHEN @DoneBy::uuid IS NOT NULL THEN @DoneBy WHEN @ClearDoneBy THEN NULL ELSE done_by_employee_id END,\n" +
            "    checked_by_employee_id = CASE WHEN @CheckedBy::uuid IS NOT NULL THEN @CheckedBy WHEN @ClearCheckedBy THEN NULL ELSE checked_by_employee_id END,\n" +
            "    checked_at = CASE WHEN @CheckedBy::uuid IS NOT NULL THEN now() WHEN @ClearCheckedBy THEN NULL ELSE checked_at END,\n" +
            "    customer_saw_photos = COALESCE(@SawPhotos, customer_saw_photos),\n" +
            "    note = COALESCE(@Note, note), updated_by = @UserId\n" +
            "WHERE id = @Id",
            new
            {
                Id = checklistId,
                DoneBy = req.DoneByEmployeeId,
                req.ClearDoneBy,
                CheckedBy = req.CheckedByEmployeeId,
                req.ClearCheckedBy,
                SawPhotos = req.CustomerSawPhotos,
                Note = note,
                UserId = who.UserId
            }, tx, cancellationToken: ct));
        await tx.CommitAsync(ct);
    }

    /// <summary>Completes a draft with an optional pass/fail result.</summary>
    internal static async Task CompleteAsync(NpgsqlConnection conn, ChecklistCaller who, Guid checklistId,
        CompleteJobChecklistRequest req, CancellationToken ct)
    {
        // The outcome is optional. When sent, it is trimmed, upper-cased and checked against
        // ChecklistCodes.Outcomes.
        string? outcome = null;
        var raw = Trimmed(req.Outcome);
        if (raw is not null)
        {
            outcome = raw.ToUpperInvariant();
            if (!ChecklistCodes.Outcomes.Contains(outcome, StringComparer.Ordinal))
                throw Invalid("OUTCOME_INVALID", "outcome must be PASS or FAIL.");
        }
        await using var tx = await conn.BeginTransactionAsync(IsolationLevel.ReadCommitted, ct);
        // Exclusive lock, so no answer, photo or item write on this checklist runs while it is
        // being completed.
        var (cl, _) = await OpenForWriteAsync(conn, tx, who, checklistId, exclusive: true, ct);
        // Only a draft can be completed. Completing a completed checklist again is a 409.
        RequireDraft(cl);
        CheckRowVersion(cl, req.RowVersion);
        // The QC-only rule is checked after the lock, because the type comes from the stored row.
        if (outcome is not null && cl.Type != "QC")
            throw Invalid("OUTCOME_QC_ONLY", "A pass or fail result is only for the quality control checklist.");
        await CheckEmployeeAsync(conn, tx, who.CompanyId, req.CheckedByEmployeeId, ct);
        // Completion writes the outcome that was sent, null included, over any earlier one. The
        // checker is replaced only when a new one is sent.
        await conn.ExecuteAsync(new CommandDefinition(
            "UPDATE garage_job_checklist\n" +
            "SET status = 'COMPLETED', completed_at = now(), completed_by = @UserId, outcome = @Outcome,\n" +
            "    checked_by_employee_id = COALESCE(@CheckedBy, checked_by_employee_id),\n" +
            "    checked_at = CASE WHEN @CheckedBy::uuid IS NOT NULL THEN now() ELSE checked_at END, updated_by = @UserId\n" +
            "WHERE id = @Id",
            new { Id = checklistId, Outcome = outcome, CheckedBy = req.CheckedByEmployeeId, UserId = who.UserId },
            tx, cancellationToken: ct));
        await tx.CommitAsync(ct);
    }

    /// <summary>Marks a draft as not needed.</summary>
    internal static async Task SkipAsync(NpgsqlConnection conn, ChecklistCaller who, Guid checklistId,
        SkipJobChecklistRequest req, CancellationToken ct)
    {
        // The reason is checked before any lock is taken.
        var reason = CheckReason(req.Reason);
        await using var tx = await conn.BeginTransactionAsync(IsolationLevel.ReadCommitted, ct);
        var (cl, _) = await OpenForWriteAsync(conn, tx, who, checklistId, exclusive: true, ct);
        // Only drafts are skipped here. A job card with no checklist of the type uses SkipNewAsync
        // instead.
        RequireDraft(cl);
        CheckRowVersion(cl, req.RowVersion);
        // The template and items stay, so ReopenAsync returns this checklist to a draft instead of
        // deleting it.
        await conn.ExecuteAsync(new CommandDefinition(
            "UPDATE garage_job_checklist\n" +
            "SET status = 'SKIPPED', skipped_at = now(), skipped_by = @UserId, skip_reason = @Reason, updated_by = @UserId\n" +
            "WHERE id = @Id",
            new { Id = checklistId, Reason = reason, UserId = who.UserId }, tx, cancellationToken: ct));
        await tx.CommitAsync(ct);
    }

    /// <summary>
    /// Reopens a completed or skipped checklist to a draft. A skipped row with no template is
    /// deleted instead, freeing the job's slot for that type; that case
    /// returns false.
    /// </summary>
    internal static async Task<bool> ReopenAsync(NpgsqlConnection conn, ChecklistCaller who,
        Guid checklistId, ReopenJobChecklistRequest req, CancellationToken ct)
    {
        // Trimmed, so a blank note adds nothing to the stored note.
        var note = Trimmed(req.Note);
        if (note is not null && note.Length > 500)
            throw Invalid("NOTE_INVALID", "note must be 500 characters or fewer.");
        await using var tx = await conn.BeginTransactionAsync(IsolationLevel.ReadCommitted, ct);
        var (cl, _) = await OpenForWriteAsync(conn, tx, who, checklistId, exclusive: true, ct);
        // The row version is checked before the status, so a stale client gets
        // ROW_VERSION_CONFLICT even when the checklist is already a draft.
        CheckRowVersion(cl, req.RowVersion);
        if (cl.Status == "DRAFT")
            throw Conflict("CHECKLIST_NOT_CLOSED", "This checklist is already open.");
        // A placeholder made by SkipNewAsync has nothing to reopen. Soft-deleting it frees the
        // single live row per type, so the job card can start or skip that type again.
        if (cl.Status == "SKIPPED" && cl.TemplateId is null)
        {
            await conn.ExecuteAsync(new CommandDefinition(
                "UPDATE garage_job_checklist SET is_deleted = true, updated_by = @UserId WHERE id = @Id",
                new { Id = checklistId, UserId = who.UserId }, tx, cancellationToken: ct));
            await tx.CommitAsync(ct);
            return false;
        }
        // reopen_count counts only reopens of completed checklists. Reopening a skipped one adds
        // zero.
        var wasComplete = cl.Status == "COMPLETED";
        // Outcome and completion fields are cleared, and the reopen note goes on a new line. A
        // note "Tyre low" plus "Recheck" becomes "Tyre low", newline, "Recheck". An empty note is
        // replaced, and no note leaves it unchanged.
        await conn.ExecuteAsync(new CommandDefinition(
            "UPDATE garage_job_checklist\n" +
            "SET status = 'DRAFT', reopen_count = reopen_count + @Bump, completed_at = NULL, completed_by = NULL, outcome = NULL,\n" +
            "    note = CASE WHEN @Note::text IS NULL THEN note WHEN note = '' THEN @Note ELSE note || E'\\n' || @Note END, updated_by = @UserId\n" +
            "WHERE id = @Id",
            new { Id = checklistId, Bump = wasComplete ? 1 : 0, Note = note, UserId = who.UserId },
            tx, cancellationToken: ct));
        await tx.CommitAsync(ct);
        return true;
    }

    /// <summary>
    /// Throws a checklist away: its photos are marked deleted, then the
    /// row is marked deleted.
    /// </summary>
    internal static async Task DiscardAsync(NpgsqlConnection conn, ChecklistCaller who, Guid checklistId,
        long rowVersion, CancellationToken ct)
    {
        await using var tx = await conn.BeginTransactionAsync(IsolationLevel.ReadCommitted, ct);
        // Exclusive lock, so no concurrent write on this checklist is in progress while it is
        // discarded.
        var (cl, _) = await OpenForWriteAsync(conn, tx, who, checklistId, exclusive: true, ct);
        // Drafts and skipped checklists can be discarded, but completed ones must be reopened
        // first. The status check runs before the row-version check.
        if (cl.Status == "COMPLETED")
            throw Conflict("CHECKLIST_COMPLETED", "This checklist is completed. Reopen it first.");
        CheckRowVersion(cl, rowVersion);
        // The checklist's photo rows are marked deleted before the checklist row, in the same
        // transaction.
        await conn.ExecuteAsync(new CommandDefinition(
            "UPDATE garage_job_checklist_photo SET is_deleted = true, updated_by = @UserId WHERE garage_job_checklist_id = @Id AND NOT is_deleted",
            new { Id = checklistId, UserId = who.UserId }, tx, cancellationToken: ct));
        await conn.ExecuteAsync(new CommandDefinition(
            "UPDATE garage_job_checklist SET is_deleted = true, updated_by = @UserId WHERE id = @Id",
            new { Id = checklistId, UserId = who.UserId }, tx, cancellationToken: ct));
        await tx.CommitAsync(ct);
    }

    // ---------------------------------- answers and items

    /// <summary>Display name of an answer type, for error messages.</summary>
    private static string AnswerLabel(string answerType) => answerType switch
    {
        "OK_ATTENTION_NA" => "OK/Attention/N/A",
        "YES_NO" => "Yes/No/N/A",
        "TEXT" => "text",
        _ => "number"
    };

    /// <summary>Validates one answer against its item's type. The last flag says a value was given.</summary>
    private static (string? code, string? text, decimal? number, bool cleared)
        CheckAnswer(int index, ChecklistAnswerInput answer, string answerType)
    {
        // Prefixes each message with the answer's position in the request, for example
        // "answers[3]: ...".
        string Bad(string why) => $"answers[{index}]: {why}";
        // The code is upper-cased, so "ok" matches OK. A blank code or text counts as not sent.
        var code = Trimmed(answer.Code)?.ToUpperInvariant();
        var text = Trimmed(answer.Text);
        var number = answer.Number;
        // Clear must come alone. It returns the "value given" flag as true with no value, and
        // SaveAnswersAsync checks answer.Clear itself to write nulls.
        if (answer.Clear)
        {
            if (code is not null || text is not null || number is not null)
                throw Invalid("ANSWER_INVALID", Bad("Clear cannot be sent together with an answer."));
            return (null, null, null, true);
        }
        // When nothing was sent the flag is false, and the caller then keeps the current value and
        // changes only the remarks.
        var any = code is not null || text is not null || number is not null;
        if (!any)
            return (null, null, null, false);
        switch (answerType)
        {
            case "OK_ATTENTION_NA":
            case "YES_NO":
                // Choice items accept exactly one code from their own set and nothing else.
                // "MAYBE", or a number sent to a YES_NO item, fails, and the message quotes the
                // first value present.
                var allowed = answerType == "OK_ATTENTION_NA"
                    ? new[] { "OK", "ATTENTION", "NA" }
                    : new[] { "YES", "NO", "NA" };
                if (text is not null || number is not null ||
                    code is null || !allowed.Contains(code, StringComparer.Ordinal))
                    throw Invalid("ANSWER_INVALID",
                        Bad($"'{code ?? text ?? number?.ToString(CultureInfo.InvariantCulture)}' is not an answer for {AnswerLabel(answerType)} items."));
                return (code, null, null, true);
            case "TEXT":
                // Text items take text alone or the code NA alone. NA together with text fails,
                // and so does any other code.
                if (number is not null || (code is not null && (!code.Equals("NA", StringComparison.Ordinal) || text is not null)))
                    throw Invalid("ANSWER_INVALID", Bad("Text items take a text, or N/A."));
                if (text?.Length > 500)
                    throw Invalid("ANSWER_INVALID", Bad("The text can be 500 characters at most."));
                return (code, text, null, true);
            default:
                // Number items follow the same pattern as text items: a number alone, or NA alone.
                if (text is not null || (code is not null &&
                    (!code.Equals("NA", StringComparison.Ordinal) || number is not null)))
                    throw Invalid("ANSWER_INVALID", Bad("Number items take a number, or N/A."));
                if (number is not null)
                {
                    // More than four decimals, or an absolute value of one trillion or more,
                    // fails. 12.3456 passes, 12.34567 fails, and -999999999999.9999 passes.
                    if (decimal.Round(number.Value, 4) != number.Value ||
                        Math.Abs(number.Value) >= 1_000_000_000_000m)
                        throw Invalid("ANSWER_INVALID",
                            Bad("The number can have 4 decimals at most and must be below one trillion."));
                    // Rounding an accepted value changes no digit. It only caps the stored scale
                    // at four places, so 1.500000 becomes 1.5000.
                    number = decimal.Round(number.Value, 4);
                }
                return (code, null, number, true);
        }
    }

    /// <summary>
    /// Saves answers under one batch key. The whole batch is written or none of it. A batch whose
    /// idempotency key and payload hash both match is a retried save and stores nothing.
    /// </summary>
    internal static async Task<int> SaveAnswersAsync(NpgsqlConnection conn, ChecklistCaller who,
        Guid checklistId, SaveChecklistAnswersRequest req, CancellationToken ct)
    {
        // A null list counts as empty and fails.
        var answers = req.Answers ?? new List<ChecklistAnswerInput>();
        if (answers.Count == 0)
            throw Invalid("ANSWERS_REQUIRED", "answers must hold at least one item.");
        if (answers.Count > MaxAnswersPerSave)
            throw Invalid("ANSWERS_LIMIT", $"answers can hold {MaxAnswersPerSave} items at most.");
        // Each item may appear once per save, because each answer becomes one history row.
        var duplicate = answers.GroupBy(a => a.ItemId).FirstOrDefault(g => g.Count() > 1);
        if (duplicate is not null)
            throw Invalid("DUPLICATE_ITEM", $"Item {duplicate.Key} is listed more than once.");
        // With no key there is no idempotency, and a repeated request is evaluated again.
        var key = CheckKey(req.IdempotencyKey);
        // The hash trims and upper-cases the same way CheckAnswer does, and formats numbers with
        // "0.####", so 1.50 and 1.5 hash alike. Remarks are trimmed but not nulled, and the order
        // of answers changes the hash.
        var payloadHash = HashOf(new
        {
            ChecklistId = checklistId,
            Answers = answers.Select(a => new
            {
                ItemId = a.ItemId,
                Code = Trimmed(a.Code)?.ToUpperInvariant(),
                Text = Trimmed(a.Text),
                Number = a.Number?.ToString("0.####", CultureInfo.InvariantCulture),
                Remarks = a.Remarks?.Trim(),
                Clear = a.Clear,
                BaseAnswerId = a.BaseAnswerId
            }).ToList()
        });
        await using var tx = await conn.BeginTransactionAsync(IsolationLevel.ReadCommitted, ct);
        // Shared lock: answer saves on one checklist do not block each other, but they wait for
        // completion, skip and other exclusive changes, which in turn wait for them.
        var (cl, _) = await OpenForWriteAsync(conn, tx, who, checklistId, exclusive: false, ct);
        // The key lock serialises two requests with the same key, so a retry waits for the first
        // attempt to commit or roll back before it looks the key up.
        if (key is not null)
            await AdvisoryAsync(conn, tx, "clkey:" + who.CompanyId + ":" + key, ct);
        if (key is not null)
        {
            // Keys are company-wide, and each stored answer row carries the key and the hash.
            // DISTINCT collapses the rows of one earlier batch into one pair.
            var existing = (await conn.QueryAsync<(Guid checklistId, string payloadHash)>(new CommandDefinition(
                "SELECT DISTINCT garage_job_checklist_id, payload_hash FROM garage_job_checklist_answer\n" +
                "WHERE company_id = @CompanyId AND idempotency_key = @Key",
                new { CompanyId = who.CompanyId, Key = key }, tx, cancellationToken: ct))).ToList();
            if (existing.Count > 0)
            {
                // Reusing a key for another checklist or another payload is refused. A true retry
                // returns 0 and writes nothing.
                if (existing.Any(r => r.checklistId != checklistId ||
                                      !string.Equals(r.payloadHash, payloadHash, StringComparison.Ordinal)))
                    throw Conflict("IDEMPOTENCY_CONFLICT",
                        "This idempotencyKey was already used for a different save. Send a new key for a new save.");
                return 0; // the whole earlier batch is there already
            }
        }
        // Checked after the key lookup, so a retry of an already saved batch still returns 0 after
        // the checklist has been completed.
        RequireDraft(cl);
        var ids = answers.Select(a => a.ItemId).ToArray();
        // Only live items of this checklist are loaded. An id from another checklist, or of a
        // deleted item, fails just below.
        var items = (await conn.QueryAsync<ItemRow>(new CommandDefinition(
            "SELECT id AS Id, answer_type AS AnswerType, photos_allowed AS PhotosAllowed, is_extra AS IsExtra, row_version AS RowVersion, text AS Text\n" +
            "FROM garage_job_checklist_item\n" +
            "WHERE garage_job_checklist_id = @ChecklistId AND NOT is_deleted AND id = ANY(@Ids)",
            new { ChecklistId = checklistId, Ids = ids }, tx, cancellationToken: ct))).ToDictionary(i => i.Id);
        // The first id not found is named in the error.
        var missing = ids.Where(i => !items.ContainsKey(i)).Select(i => (Guid?)i).FirstOrDefault();
        if (missing is not null)
            throw Invalid("ITEM_NOT_FOUND", $"Item {missing} is not an item of this checklist.");

        var plan = new List<(ChecklistAnswerInput raw, string? code, string? text, decimal? number,
            bool cleared, string? remarks)>();
        // All answers are validated before anything is written, so one bad answer rejects the
        // whole batch.
        for (var i = 0; i < answers.Count; i++)
        {
            var a = answers[i];
            var (code, text, number, cleared) = CheckAnswer(i, a, items[a.ItemId].AnswerType);
            var remarks = a.Remarks?.Trim();
            if (remarks is not null && remarks.Length > 500)
                throw Invalid("ANSWER_INVALID", $"answers[{i}]: remarks can be 500 characters at most.");
            plan.Add((a, code, text, number, cleared, remarks));
        }

        // The items' current answers.
        var latest = (await conn.QueryAsync<LatestRow>(new CommandDefinition(
            "SELECT DISTINCT ON (a.garage_job_checklist_item_id) a.id AS Id, a.garage_job_checklist_item_id AS ItemId, a.answer_code AS Code,\n" +
            "       a.answer_text AS Text, a.answer_number AS Number, a.remarks AS Remarks\n" +
            "FROM garage_job_checklist_answer a\n" +
            "WHERE a.garage_job_checklist_item_id = ANY(@Ids) AND NOT a.is_deleted\n" +
            "ORDER BY a.garage_job_checklist_item_id, a.recorded_at DESC, a.id DESC",
            new { Ids = ids }, tx, cancellationToken: ct))).ToDictionary(r => r.ItemId);

        // ANSWER_CHANGED: an action that names the base answer checks it is still current.
        var stale = plan.Where(p => p.raw.BaseAnswerId is { } baseId &&
                                    (!latest.TryGetValue(p.raw.ItemId, out var current) || current.Id != baseId))
            .Select(p => p.raw.ItemId).ToList();
        // Example: a client that last saw answer X on an item sends BaseAnswerId X. If another
        // user has since written answer Y, the item is listed and nothing is saved. An item with
        // no answer at all is also stale when a base id is sent.
        if (stale.Count > 0)
            throw Conflict("ANSWER_CHANGED",
                "Someone else answered these items while you were working. Reload and check them.",
                new ChecklistConflictDetails(null, stale));

        // One batch key groups every row written by this save.
        var batchKey = Guid.NewGuid();
        var written = 0;
        foreach (var (raw, code, text, number, cleared, remarks) in plan)
        {
            // With no earlier answer, the baseline is empty remarks and null values.
            latest.TryGetValue(raw.ItemId, out var latestRow);
            var currentRemarks = latestRow?.Remarks ?? "";
            // Remarks left out keep the earlier ones, and an answer without a value keeps the
            // current value. Clear forgets the value.
            string? recordedCode;
            string? recordedText;
            decimal? recordedNumber;
            // Example: the current answer is OK with remarks "". Sending only remarks "scratched"
            // records OK with "scratched"; sending code NA records NA with ""; sending Clear
            // records null values and keeps the remarks unless new ones are sent.
            if (!raw.Clear)
                (recordedCode, recordedText, recordedNumber) = cleared
                    ? (code, text, number)
                    : (latestRow?.Code, latestRow?.Text, latestRow?.Number);
            else
                (recordedCode, recordedText, recordedNumber) = (null, null, null);
            // Null remarks keep the current text, and an empty string replaces it.
            var effectiveRemarks = remarks ?? currentRemarks;
            // An item whose value and remarks would stay the same writes no row. The count
            // returned can therefore be lower than the number of answers, and it is 0 both for a
            // save that changes nothing and for a retry.
            var changed = recordedCode != latestRow?.Code || recordedText != latestRow?.Text ||
                          recordedNumber != latestRow?.Number ||
                          effectiveRemarks != currentRemarks;
            if (!changed)
                continue; // nothing changed for this item
            // Answers are append-only history: each change inserts a row, and the newest by
            // recorded_at, then by id, is the current one.
            await conn.ExecuteAsync(new CommandDefinition(
                "INSERT INTO garage_job_checklist_answer\n" +
                "  (company_id, garage_job_checklist_id, garage_job_checklist_item_id, answer_code, answer_text, answer_number, remarks, is_cleared,\n" +
                "   batch_key, recorded_by, idempotency_key, payload_hash, updated_by)\n" +
                "VALUES (@CompanyId, @ChecklistId, @ItemId, @Code, @Text, @Number, @Remarks, @Cleared, @Batch, @UserId, @Key, @Hash, @UserId)",
                new
                {
                    CompanyId = who.CompanyId,
                    ChecklistId = checklistId,
                    ItemId = raw.ItemId,
                    Code = recordedCode,
                    Text = recordedText,
                    Number = recordedNumber,
                    Remarks = effectiveRemarks,
                    Cleared = raw.Clear,
                    Batch = batchKey,
                    UserId = who.UserId,
                    Key = key,
                    Hash = payloadHash
                }, tx, cancellationToken: ct));
            // Only rows actually inserted are counted.
            written++;
        }
        await tx.CommitAsync(ct);
        return written;
    }

    /// <summary>The related lines a check item points at must be lines of this job.</summary>
    private static async Task<List<Guid>> CheckRelatedLinesAsync(NpgsqlConnection conn,
        NpgsqlTransaction? tx, Guid jobId, List<Guid>? keys, CancellationToken ct)
    {
        // Keys are deduplicated before counting, so repeating one key is harmless. The cap is
        // MaxPhotosPerItem, which is 20.
        var distinct = (keys ?? new List<Guid>()).Distinct().ToList();
        if (distinct.Count > MaxPhotosPerItem)
            throw Invalid("LINE_NOT_FOUND", $"An item can refer to {MaxPhotosPerItem} job lines at most.");
        // An empty or null list skips the query. UpdateItemAsync decides whether the empty result
        // is stored.
        if (distinct.Count == 0)
            return distinct;
        // A key matches a line's garage_line_key, or its id when that is null. The line must be on
        // the job card itself, or on a document of type AWV belonging to this job card that is
        // submitted or amended and not deleted.
        var live = (await conn.QueryAsync<Guid>(new CommandDefinition(
            "SELECT COALESCE(l.garage_line_key, l.id)\n" +
            "FROM doc_line l JOIN doc d ON d.id = l.doc_id\n" +
            "WHERE NOT l.is_deleted AND COALESCE(l.garage_line_key, l.id) = ANY(@Keys)\n" +
            "  AND (d.id = @JobId OR (d.doc_type = 'AWV' AND d.garage_job_id = @JobId AND d.status IN ('SUBMITTED', 'AMENDED') AND NOT d.is_deleted))",
            new { Keys = distinct.ToArray(), JobId = jobId }, tx, cancellationToken: ct))).ToHashSet();
        // The first unknown key is named in the error.
        var missing = distinct.Where(k => !live.Contains(k)).Select(k => (Guid?)k).FirstOrDefault();
        if (missing is not null)
            throw Invalid("LINE_NOT_FOUND", $"Line {missing} is not a line of this job card or its additional work.");
        return distinct;
    }

    /// <summary>Adds an extra item under a section.</summary>
    internal static async Task<Guid> AddItemAsync(NpgsqlConnection conn, ChecklistCaller who, Guid checklistId,
        AddChecklistItemRequest req, CancellationToken ct)
    {
        // Validation follows the same limits as template items in NormaliseContent.
        var text = Clean(req.Text);
        if (text is null || text.Length > 200)
            throw Invalid("ITEM_TEXT_REQUIRED", "text is required (200 characters at most).");
        var textAr = Clean(req.TextAr);
        if (textAr is not null && textAr.Length > 200)
            throw Invalid("ITEM_TEXT_REQUIRED", "textAr must be 200 characters or fewer.");
        var type = (string.IsNullOrWhiteSpace(req.AnswerType) ? "OK_ATTENTION_NA" : req.AnswerType)
            .Trim().ToUpperInvariant();
        if (!ChecklistCodes.AnswerTypes.Contains(type, StringComparer.Ordinal))
            throw Invalid("ANSWER_TYPE_INVALID", "answerType must be OK_ATTENTION_NA, YES_NO, TEXT or NUMBER.");
        var unit = Clean(req.NumberUnit);
        // A unit on a non-number item and a unit that is too long share one message.
        if (unit is not null && (type != "NUMBER" || unit.Length > 20))
            throw Invalid("NUMBER_UNIT_INVALID", "numberUnit is only for Number items (20 characters at most).");
        var sectionName = Clean(req.SectionName);
        if (sectionName is not null && sectionName.Length > 80)
            throw Invalid("SECTIONS_INVALID", "sectionName must be 80 characters or fewer.");

        await using var tx = await conn.BeginTransactionAsync(IsolationLevel.ReadCommitted, ct);
        // Shared lock on the checklist. Concurrent additions are serialised further by the
        // checklist's advisory lock below.
        var (cl, job) = await OpenForWriteAsync(conn, tx, who, checklistId, exclusive: false, ct);
        // Extra items can only be added to a draft.
        RequireDraft(cl);
        // Related lines are validated against the job card before the extra-item lock is taken.
        var keys = await CheckRelatedLinesAsync(conn, tx, job.Id, req.RelatedLineKeys, ct);
        // Serialises concurrent additions so the numbering and the shared section stay consistent.
        await conn.ExecuteAsync(new CommandDefinition(
            "SELECT pg_advisory_xact_lock(hashtextextended('garage-checklist-extra:' || @Id::text, 0))",
            new { Id = checklistId }, tx, cancellationToken: ct));
        var maxLine = await conn.ExecuteScalarAsync<int>(new CommandDefinition(
            "SELECT COALESCE(MAX(line_no), 0) FROM garage_job_checklist_item WHERE garage_job_checklist_id = @Id",
            new { Id = checklistId }, tx, cancellationToken: ct));
        // Without a section name the item goes under the default "Extra items" section.
        var name = sectionName ?? GarageChecklistStore.ExtraSectionName;
        // Section names match case-insensitively among live items. A match puts the new item under
        // that section's sort and reuses its stored Arabic name, ignoring any Arabic name sent.
        var section = await conn.QuerySingleOrDefaultAsync<(int sort, string? nameAr)?>(new CommandDefinition(
            "SELECT section_sort, section_name_ar FROM garage_job_checklist_item\n" +
            "WHERE garage_job_checklist_id = @Id AND NOT is_deleted AND lower(section_name) = lower(@Name) LIMIT 1",
            new { Id = checklistId, Name = name }, tx, cancellationToken: ct));
        int sectionSort;
        string? sectionNameAr;
        if (section is not null)
            (sectionSort, sectionNameAr) = section.Value;
        else
        {
            // A new section is placed after every existing one, including sections whose items
            // were deleted.
            sectionSort = await conn.ExecuteScalarAsync<int>(new CommandDefinition(
                "SELECT COALESCE(MAX(section_sort), 0) + 1 FROM garage_job_checklist_item WHERE garage_job_checklist_id = @Id",
                new { Id = checklistId }, tx, cancellationToken: ct));
            // The default Arabic section name is used only when the default English name was used.
            // A named new section takes the Arabic name sent, or none.
            sectionNameAr = Clean(req.SectionNameAr) ?? (sectionName is null ? GarageChecklistStore.ExtraSectionNameAr : null);
        }
        // Extra items are marked is_extra and carry no template item id, item key or hint.
        var id = await conn.ExecuteScalarAsync<Guid>(new CommandDefinition(
            "INSERT INTO garage_job_checklist_item\n" +
            "  (company_id, garage_job_checklist_id, line_no, section_sort, section_name, section_name_ar, text, text_ar, answer_type, photos_allowed,\n" +
            "   number_unit, is_extra, garage_line_keys, added_by, updated_by)\n" +
            "VALUES (@CompanyId, @ChecklistId, @LineNo, @SectionSort, @SectionName, @SectionNameAr, @Text, @TextAr, @Type, @Photos, @Unit, true, @Keys,\n" +
            "        @UserId, @UserId)\n" +
            "RETURNING id",
            new
            {
                CompanyId = who.CompanyId,
                ChecklistId = checklistId,
                LineNo = maxLine + 1,
                SectionSort = sectionSort,
                SectionName = name,
                SectionNameAr = sectionNameAr,
                Text = text,
                TextAr = textAr,
                Type = type,
                Photos = req.PhotosAllowed,
                Unit = unit,
                Keys = keys.ToArray(),
                UserId = who.UserId
            }, tx, cancellationToken: ct));
        await tx.CommitAsync(ct);
        return id;
    }

    /// <summary>Edits an item's relations; text rewrites are allowed on extra items only.</summary>
    internal static async Task UpdateItemAsync(NpgsqlConnection conn, ChecklistCaller who, Guid checklistId,
        Guid itemId, UpdateChecklistItemRequest req, CancellationToken ct)
    {
        await using var tx = await conn.BeginTransactionAsync(IsolationLevel.ReadCommitted, ct);
        // Shared lock on the checklist. The item row itself is locked FOR UPDATE below and guarded
        // by its own row version.
        var (cl, job) = await OpenForWriteAsync(conn, tx, who, checklistId, exclusive: false, ct);
        // Related lines can still change on a completed checklist. Text changes have stricter
        // limits below.
        RequireStarted(cl);
        var item = await conn.QuerySingleOrDefaultAsync<ItemRow>(new CommandDefinition(
            "SELECT id AS Id, answer_type AS AnswerType, photos_allowed AS PhotosAllowed, is_extra AS IsExtra, row_version AS RowVersion, text AS Text\n" +
            "FROM garage_job_checklist_item WHERE id = @ItemId AND garage_job_checklist_id = @ChecklistId AND NOT is_deleted FOR UPDATE",
            new { ItemId = itemId, ChecklistId = checklistId }, tx, cancellationToken: ct))
            ?? throw NotFound($"Item {itemId} not found.");
        if (req.RowVersion != item.RowVersion)
            throw Conflict("ROW_VERSION_CONFLICT",
                "This item was changed by someone else. Reload it and try again.");
        string? text = null;
        string? textAr = null;
        // Text changes are only for extra items and only on a draft. Items from a version keep the
        // text copied from it.
        if (req.Text is not null || req.TextAr is not null)
        {
            if (!item.IsExtra)
                throw Invalid("ITEM_FROM_MASTER",
                    "This item comes from the Checklist Master; only its related lines can be changed here.");
            if (cl.Status != "DRAFT")
                throw Conflict("CHECKLIST_COMPLETED", "This checklist is completed. Reopen it first.");
            if (req.Text is not null)
            {
                // Blank text fails rather than clearing the item's text.
                text = Clean(req.Text);
                if (text is null || text.Length > 200)
                    throw Invalid("ITEM_TEXT_REQUIRED", "text is required (200 characters at most).");
            }
            if (req.TextAr is not null)
            {
                // Blank Arabic text becomes an empty string, which the update turns into NULL. A
                // null TextAr leaves it unchanged.
                textAr = Clean(req.TextAr) ?? "";
                if (textAr.Length > 200)
                    throw Invalid("ITEM_TEXT_REQUIRED", "textAr must be 200 characters or fewer.");
            }
        }
        // Null related-line keys leave the stored ones unchanged, and an empty list clears them.
        var setKeys = req.RelatedLineKeys is not null;
        var keys = setKeys ? await CheckRelatedLinesAsync(conn, tx, job.Id, req.RelatedLineKeys, ct) : new List<Guid>();
        await conn.ExecuteAsync(new CommandDefinition(
            "UPDATE garage_job_checklist_item\n" +
            "SET text = COALESCE(@Text, text), text_ar = CASE WHEN @TextAr::text IS NULL THEN text_ar WHEN @TextAr = '' THEN NULL ELSE @TextAr END,\n" +
            "    garage_line_keys = CASE WHEN @SetKeys THEN @Keys ELSE garage_line_keys END, updated_by = @UserId\n" +
            "WHERE id = @ItemId",
            new { ItemId = itemId, Text = text, TextAr = textAr, SetKeys = setKeys, Keys = keys.ToArray(),
                UserId = who.UserId }, tx, cancellationToken: ct));
        await tx.CommitAsync(ct);
    }

    /// <summary>Deletes an extra item and its photos.</summary>
    internal static async Task DeleteItemAsync(NpgsqlConnection conn, ChecklistCaller who, Guid checklistId,
        Guid itemId, long rowVersion, CancellationToken ct)
    {
        await using var tx = await conn.BeginTransactionAsync(IsolationLevel.ReadCommitted, ct);
        // Shared lock on the checklist. The item is locked FOR UPDATE below.
        var (cl, _) = await OpenForWriteAsync(conn, tx, who, checklistId, exclusive: false, ct);
        // Items can only be deleted from a draft.
        RequireDraft(cl);
        var item = await conn.QuerySingleOrDefaultAsync<ItemRow>(new CommandDefinition(
            "SELECT id AS Id, answer_type AS AnswerType, photos_allowed AS PhotosAllowed, is_extra AS IsExtra, row_version AS RowVersion, text AS Text\n" +
            "FROM garage_job_checklist_item WHERE id = @ItemId AND garage_job_checklist_id = @ChecklistId AND NOT is_deleted FOR UPDATE",
            new { ItemId = itemId, ChecklistId = checklistId }, tx, cancellationToken: ct))
            ?? throw NotFound($"Item {itemId} not found.");
        // Items copied from a version stay. Only extra items can be deleted.
        if (!item.IsExtra)
            throw Invalid("ITEM_FROM_MASTER", "This item comes from the Checklist Master and cannot be deleted here.");
        if (rowVersion != item.RowVersion)
            throw Conflict("ROW_VERSION_CONFLICT",
                "This item was changed by someone else. Reload it and try again.");
        // The item's photo rows are soft-deleted with it. Its answer rows stay, but stop counting
        // in CountRecordedAsync, which joins only live items.
        await conn.ExecuteAsync(new CommandDefinition(
            "UPDATE garage_job_checklist_photo SET is_deleted = true, updated_by = @UserId WHERE garage_job_checklist_item_id = @ItemId AND NOT is_deleted",
            new { ItemId = itemId, UserId = who.UserId }, tx, cancellationToken: ct));
        await conn.ExecuteAsync(new CommandDefinition(
            "UPDATE garage_job_checklist_item SET is_deleted = true, updated_by = @UserId WHERE id = @ItemId",
            new { ItemId = itemId, UserId = who.UserId }, tx, cancellationToken: ct));
        await tx.CommitAsync(ct);
    }

    /// <summary>A transaction-scoped advisory lock on a name.</summary>
    private static Task AdvisoryAsync(NpgsqlConnection conn, NpgsqlTransaction tx, string name,
        CancellationToken ct) =>
        conn.ExecuteAsync(new CommandDefinition(
            "SELECT pg_advisory_xact_lock(hashtextextended(@Name, 0))",
            new { Name = name }, tx, cancellationToken: ct));

    /// <summary>Adds one photo to an item, bound to the checklist's job.</summary>
    internal static async Task<(Guid id, bool created)> AddPhotoAsync(NpgsqlConnection conn,
        ChecklistCaller who, Guid checklistId, Guid itemId, UploadChecklistPhotoRequest req, CancellationToken ct)
    {
        // Validation, decoding and hashing all run before the transaction, so a bad upload takes
        // no locks.
        var key = CheckKey(req.IdempotencyKey);
        // A filename that cleans to null counts as missing.
        var filename = GarageAttachmentStore.CleanFilename(req.Filename) ?? throw Invalid("PHOTO_INVALID", "filename is required.");
        var bytes = GarageAttachmentStore.TryDecode(req.Base64);
        if (bytes is not { Length: > 0 })
            throw Invalid("PHOTO_INVALID", "The photo is empty or not valid base64.");
        // 10 MB here is 10,485,760 bytes, applied to the decoded bytes rather than the Base64
        // text.
        if (bytes.Length > 10 * 1024 * 1024)
            throw Invalid("PHOTO_TOO_LARGE", "A photo cannot exceed 10 MB.");
        // The resolver returns the MIME type and filename to store, which replace the ones sent.
        // Null means the bytes are not an accepted photo type.
        var photo = GarageAttachmentStore.ResolvePhoto(req.Mime, filename, bytes);
        if (photo is null)
            throw Invalid("PHOTO_TYPE", "Only photos (JPEG, PNG, WebP or HEIC) can be added here.");
        string mime;
        (mime, filename) = photo.Value;
        var caption = Trimmed(req.Caption);
        if (caption is not null && caption.Length > 60)
            throw Invalid("PHOTO_CAPTION_INVALID", "caption must be 60 characters or fewer.");
        // The hash covers the cleaned filename, resolved type, caption, size and SHA-256 of the
        // content, so reusing a key for a different photo or item is a conflict.
        var payloadHash = HashOf(new
        {
            ChecklistId = checklistId,
            ItemId = itemId,
            Filename = filename,
            Mime = mime,
            Caption = caption,
            Size = bytes.Length,
            Sha = Convert.ToHexString(SHA256.HashData(bytes)).ToLowerInvariant()
        });

        await using var tx = await conn.BeginTransactionAsync(IsolationLevel.ReadCommitted, ct);
        // Shared lock on the checklist, so uploads and answer saves can run together.
        var (cl, job) = await OpenForWriteAsync(conn, tx, who, checklistId, exclusive: false, ct);
        // Count and limits are global to the checklist, so concurrent uploads need one lock.
        await AdvisoryAsync(conn, tx, "clphoto:" + checklistId, ct);
        // The key lock has the same name form as in SaveAnswersAsync, so an answer save and a
        // photo upload with one key wait for each other. Each one looks the key up only in its own
        // table.
        if (key is not null)
            await AdvisoryAsync(conn, tx, "clkey:" + who.CompanyId + ":" + key, ct);
        if (key is not null)
        {
            // One photo row is expected per key. QuerySingleOrDefault throws if it finds two.
            var existing = await conn.QuerySingleOrDefaultAsync<PhotoKeyRow>(new CommandDefinition(
                "SELECT id AS Id, garage_job_checklist_id AS ChecklistId, payload_hash AS PayloadHash FROM garage_job_checklist_photo\n" +
                "WHERE company_id = @CompanyId AND idempotency_key = @Key",
                new { CompanyId = who.CompanyId, Key = key }, tx, cancellationToken: ct));
            if (existing is not null)
            {
                if (existing.ChecklistId != checklistId ||
                    !string.Equals(existing.PayloadHash, payloadHash, StringComparison.Ordinal))
                    throw Conflict("IDEMPOTENCY_CONFLICT",
                        "This idempotencyKey was already used for a different photo. Send a new key for a new photo.");
                // A retry returns the first photo's id with created false, even if the checklist
                // has been completed since.
                return (existing.Id, false);
            }
        }
        // New photos are only accepted on a draft.
        RequireDraft(cl);
        var item = await conn.QuerySingleOrDefaultAsync<ItemRow>(new CommandDefinition(
            "SELECT id AS Id, answer_type AS AnswerType, photos_allowed AS PhotosAllowed, is_extra AS IsExtra, row_version AS RowVersion, text AS Text\n" +
            "FROM garage_job_checklist_item WHERE id = @ItemId AND garage_job_checklist_id = @ChecklistId AND NOT is_deleted",
            new { ItemId = itemId, ChecklistId = checklistId }, tx, cancellationToken: ct))
            ?? throw NotFound($"Item {itemId} not found.");
        // The item's photos flag comes from its template item, or from the request that added the
        // extra item.
        if (!item.PhotosAllowed)
            throw Invalid("PHOTOS_NOT_ALLOWED", "Photos are not used for this item.");
        // Counts and the next sort use only photos whose attachment is live. The per-checklist
        // advisory lock taken above stops two uploads from passing the same count.
        var next = await conn.QuerySingleAsync<(int count, int maxSort)>(new CommandDefinition(
            "SELECT count(*)::int, COALESCE(MAX(p.sort), 0)::int FROM garage_job_checklist_photo p\n" +
            "JOIN doc_attachment a ON a.id = p.doc_attachment_id AND NOT a.is_deleted\n" +
            "WHERE p.garage_job_checklist_item_id = @ItemId AND NOT p.is_deleted",
            new { ItemId = itemId }, tx, cancellationToken: ct));
        // With 20 live photos on the item, the 21st fails. The checklist-wide limit of 100, across
        // all items, is checked next.
        if (next.count >= MaxPhotosPerItem)
            throw Invalid("PHOTO_LIMIT", $"An item can hold {MaxPhotosPerItem} photos at most.");
        var total = await conn.ExecuteScalarAsync<int>(new CommandDefinition(
            "SELECT count(*)::int FROM garage_job_checklist_photo p\n" +
            "JOIN doc_attachment a ON a.id = p.doc_attachment_id AND NOT a.is_deleted\n" +
            "WHERE p.garage_job_checklist_id = @ChecklistId AND NOT p.is_deleted",
            new { ChecklistId = checklistId }, tx, cancellationToken: ct));
        if (total >= MaxPhotosPerChecklist)
            throw Invalid("PHOTO_LIMIT", $"A checklist can hold {MaxPhotosPerChecklist} photos at most.");
        // The attachment is stored against the job card first, and the photo row then links the
        // checklist item to it.
        var attachmentId = await GarageAttachmentStore.InsertAsync(conn, tx, job.Id, filename, mime, bytes,
            who.UserId, "PHOTO", ct);
        // Sort is one past the highest live sort, so photos added after deletions go to the end.
        var photoId = await conn.ExecuteScalarAsync<Guid>(new CommandDefinition(
            "INSERT INTO garage_job_checklist_photo\n" +
            "  (company_id, garage_job_checklist_id, garage_job_checklist_item_id, doc_attachment_id, caption, sort, uploaded_by, idempotency_key,\n" +
            "   payload_hash, updated_by)\n" +
            "VALUES (@CompanyId, @ChecklistId, @ItemId, @AttachmentId, @Caption, @Sort, @UserId, @Key, @Hash, @UserId)\n" +
            "RETURNING id",
            new
            {
                CompanyId = who.CompanyId,
                ChecklistId = checklistId,
                ItemId = itemId,
                AttachmentId = attachmentId,
                Caption = caption,
                Sort = next.maxSort + 1,
                UserId = who.UserId,
                Key = key,
                Hash = payloadHash
            }, tx, cancellationToken: ct));
        await tx.CommitAsync(ct);
        return (photoId, true);
    }

    /// <summary>Deletes one photo (its attachment soft-deletes with it).</summary>
    internal static async Task DeletePhotoAsync(NpgsqlConnection conn, ChecklistCaller who, Guid checklistId,
        Guid photoId, CancellationToken ct)
    {
        await using var tx = await conn.BeginTransactionAsync(IsolationLevel.ReadCommitted, ct);
        // Shared lock on the checklist; only a draft's photos can be removed.
        var (cl, _) = await OpenForWriteAsync(conn, tx, who, checklistId, exclusive: false, ct);
        RequireDraft(cl);
        // The update marks the photo deleted and returns its attachment id in one step. No row,
        // because the photo is already gone or belongs to another checklist, gives 404.
        var attachmentId = await conn.ExecuteScalarAsync<Guid?>(new CommandDefinition(
            "UPDATE garage_job_checklist_photo SET is_deleted = true, updated_by = @UserId\n" +
            "WHERE id = @PhotoId AND garage_job_checklist_id = @ChecklistId AND NOT is_deleted\n" +
            "RETURNING doc_attachment_id",
            new { PhotoId = photoId, ChecklistId = checklistId, UserId = who.UserId }, tx, cancellationToken: ct))
            ?? throw NotFound($"Photo {photoId} not found.");
        // The attachment is soft-deleted in the same transaction as the photo row.
        await GarageAttachmentStore.SoftDeleteAsync(conn, tx, attachmentId, who.UserId, ct);
        await tx.CommitAsync(ct);
    }

    // --------------------------------------- customer signature

    /// <summary>Saves the customer's signature on the checklist (only that checklist, never the job card).</summary>
    internal static async Task SaveSignatureAsync(NpgsqlConnection conn, ChecklistCaller who,
        Guid checklistId, SaveChecklistSignatureRequest req, CancellationToken ct)
    {
        // The decoded image must be non-empty, at most 1,048,576 bytes, and a PNG.
        var bytes = GarageAttachmentStore.TryDecode(req.Base64);
        if (bytes is not { Length: > 0 } || bytes.Length > 1024 * 1024 || !GarageAttachmentStore.IsPng(bytes))
            throw Invalid("SIGNATURE_INVALID", "The signature must be a PNG image of 1 MB or less.");
        // A sent name longer than 120 is rejected, while the fallback customer name below is cut
        // to 120 instead.
        var signerName = Clean(req.SignerName);
        if (signerName is not null && signerName.Length > 120)
            throw Invalid("SIGNATURE_INVALID", "signerName must be 120 characters or fewer.");
        await using var tx = await conn.BeginTransactionAsync(IsolationLevel.ReadCommitted, ct);
        // Exclusive lock, so two signature saves on one checklist run one after the other and the
        // old attachment is read under the lock.
        var (cl, job) = await OpenForWriteAsync(conn, tx, who, checklistId, exclusive: true, ct);
        // Signing is allowed on drafts and completed checklists, but not on skipped ones.
        RequireStarted(cl);
        CheckRowVersion(cl, req.RowVersion);
        // Without a signer name the job card's customer name is used. With neither, the request
        // fails.
        if (signerName is null)
            signerName = Clean(job.PartyName);
        if (signerName is null)
            throw Invalid("SIGNATURE_INVALID", "signerName is required (this job card has no customer name).");
        if (signerName.Length > 120)
            signerName = signerName[..120].TrimEnd();
        // The file name uses the checklist number, or the id in 32-digit "N" format when there is
        // no number.
        var attachmentId = await GarageAttachmentStore.InsertAsync(conn, tx, job.Id,
            "signature-" + (cl.No ?? cl.Id.ToString("N")) + ".png", "image/png", bytes, who.UserId,
            "SIGNATURE", ct);
        // The previous signature leaves the checklist.
        if (cl.SignatureId is { } previous)
            await GarageAttachmentStore.SoftDeleteAsync(conn, tx, previous, who.UserId, ct);
        // The new attachment is inserted before the old one is soft-deleted, all in one
        // transaction, so a failure leaves the previous signature in place.
        await conn.ExecuteAsync(new CommandDefinition(
            "UPDATE garage_job_checklist\n" +
            "SET customer_signature_attachment_id = @AttachmentId, signer_name = @Signer, signed_at = now(), updated_by = @UserId\n" +
            "WHERE id = @Id",
            new { Id = checklistId, AttachmentId = attachmentId, Signer = signerName, UserId = who.UserId },
            tx, cancellationToken: ct));
        await tx.CommitAsync(ct);
    }

    /// <summary>Removes the customer's signature and soft-deletes its attachment.</summary>
    internal static async Task ClearSignatureAsync(NpgsqlConnection conn, ChecklistCaller who,
        Guid checklistId, long rowVersion, CancellationToken ct)
    {
        await using var tx = await conn.BeginTransactionAsync(IsolationLevel.ReadCommitted, ct);
        // Exclusive lock, matching SaveSignatureAsync.
        var (cl, _) = await OpenForWriteAsync(conn, tx, who, checklistId, exclusive: true, ct);
        RequireStarted(cl);
        // The row version is checked even when there is no signature to remove.
        CheckRowVersion(cl, rowVersion);
        // Without a signature nothing changes, but the transaction still commits.
        if (cl.SignatureId is { } attachment)
        {
            await conn.ExecuteAsync(new CommandDefinition(
                "UPDATE garage_job_checklist SET customer_signature_attachment_id = NULL, signer_name = NULL, signed_at = NULL, updated_by = @UserId\n" +
                "WHERE id = @Id",
                new { Id = checklistId, UserId = who.UserId }, tx, cancellationToken: ct));
            await GarageAttachmentStore.SoftDeleteAsync(conn, tx, attachment, who.UserId, ct);
        }
        await tx.CommitAsync(ct);
    }

    /// <summary>An idempotency key is a 12 to 120 character letter, digit, '_', '.', ':' or '-' string.</summary>
    private static string? CheckKey(string? key)
    {
        // A blank or missing key returns null, which makes the request non-idempotent. A valid key
        // is used exactly as trimmed.
        var text = Trimmed(key);
        if (text is not null && !KeyPattern.IsMatch(text))
            throw Invalid("IDEMPOTENCY_KEY_INVALID",
                "idempotencyKey must be 12-120 characters of letters, digits, '_', '.', ':' or '-'.");
        return text;
    }

    /// <summary>
    /// Item projection shared by the answer, item and photo methods. Each caller reads a different
    /// subset of its fields.
    /// </summary>
    private sealed class ItemRow
    {
        public Guid Id { get; set; }
        public string AnswerType { get; set; } = "";
        public bool PhotosAllowed { get; set; }
        public string Text { get; set; } = "";
        public bool IsExtra { get; set; }
        public long RowVersion { get; set; }
    }

    /// <summary>
    /// One row per item from the DISTINCT ON query in SaveAnswersAsync: the newest answer, which
    /// may be a cleared row with null values.
    /// </summary>
    private sealed class LatestRow
    {
        public Guid Id { get; set; }
        public Guid ItemId { get; set; }
        public string? Code { get; set; }
        public string? Text { get; set; }
        public decimal? Number { get; set; }
        public string Remarks { get; set; } = "";
    }

    /// <summary>
    /// The photo already stored under an idempotency key. Its id is returned on a retry, and its
    /// checklist and hash decide between retry and conflict.
    /// </summary>
    private sealed class PhotoKeyRow
    {
        public Guid Id { get; set; }
        public Guid ChecklistId { get; set; }
        public string PayloadHash { get; set; } = "";
    }
}
