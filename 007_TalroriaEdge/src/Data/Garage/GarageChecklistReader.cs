/*
 * Loads garage checklist data from PostgreSQL through Dapper and shapes it into contract DTOs:
 * template lists, template versions and their content, the per-job step summary, and job
 * checklists for the screen and for printing. Each public method sends its own SQL, reads the
 * result into a private row class, then builds DTOs in memory. Every query is scoped by company
 * id, and soft-deleted rows are filtered out. A "current answer" is always the newest answer row
 * of an item, ordered by recorded_at then id; if that answer is cleared, the item counts as
 * unanswered. Timestamps leave as ISO 8601 strings marked UTC.
 */
using Dapper;
using Npgsql;
using Talroria.Contracts;
using Talroria.Edge.Api.Garage;
using Talroria.Edge.Security;

namespace Talroria.Edge.Data.Garage;

/// <summary>Reads of checklist templates and job checklists that the checklist store and the job hub use.</summary>
internal static class GarageChecklistReader
{
    /// <summary>
    /// One row of garage_checklist_template_version, plus the display name of the saver, read by
    /// LoadVersionContentAsync.
    /// </summary>
    private sealed class VersionRow
    {
        public Guid VersionId { get; set; }
        public int VersionNo { get; set; }
        public string Name { get; set; } = "";
        public string? NameAr { get; set; }
        public string Type { get; set; } = "";
        public DateTime SavedAt { get; set; }
        /// <summary>
        /// Full name of the saving user with blanks trimmed, or the username if the full name is
        /// empty; null when no app_user row matches.
        /// </summary>
        public string? SavedBy { get; set; }
        public string? ChangeNote { get; set; }
        public string ContentHash { get; set; } = "";
        public int ItemCount { get; set; }
    }

    /// <summary>
    /// One section of a template version. Id is used only to group items under their section and is
    /// not copied into the DTO.
    /// </summary>
    private sealed class SectionRow
    {
        public Guid Id { get; set; }
        public int Sort { get; set; }
        public string Name { get; set; } = "";
        public string? NameAr { get; set; }
    }

    /// <summary>
    /// One item of a template version, tied to its section through SectionId.
    /// </summary>
    private sealed class ItemRow
    {
        public Guid Id { get; set; }
        /// <summary>
        /// Key for the lookup that nests items under SectionRow.Id; an item whose section is
        /// deleted or missing has no group and drops out of the result.
        /// </summary>
        public Guid SectionId { get; set; }
        public Guid ItemKey { get; set; }
        public int Sort { get; set; }
        public string Text { get; set; } = "";
        public string? TextAr { get; set; }
        public string AnswerType { get; set; } = "";
        public bool PhotosAllowed { get; set; }
        public string? Hint { get; set; }
        public string? HintAr { get; set; }
        public string? NumberUnit { get; set; }
    }

    /// <summary>The sections and items of one saved version of a template; null when the version does not exist.</summary>
    internal static async Task<ChecklistTemplateVersionContentDto?> LoadVersionContentAsync(NpgsqlConnection conn,
        NpgsqlTransaction? tx, Guid companyId, Guid templateId, int versionNo, CancellationToken ct)
    {
        // The version must match company, template and number together, so a version number alone
        // cannot reach another company's template. Sections and items are then read by the
        // version's own id.
        var v = await conn.QuerySingleOrDefaultAsync<VersionRow>(new CommandDefinition(
            """
            SELECT v.id AS VersionId, v.version_no AS VersionNo, v.name AS Name, v.name_ar AS NameAr, v.checklist_type AS Type,
                   v.saved_at AS SavedAt, COALESCE(NULLIF(btrim(u.full_name), ''), u.username) AS SavedBy, v.change_note AS ChangeNote, v.content_hash AS ContentHash,
                   v.item_count AS ItemCount
            FROM garage_checklist_template_version v
            LEFT JOIN app_user u ON u.id = v.saved_by
            WHERE v.company_id = @CompanyId AND v.garage_checklist_template_id = @TemplateId AND v.version_no = @VersionNo
            """, new { CompanyId = companyId, TemplateId = templateId, VersionNo = versionNo }, tx, cancellationToken: ct));
        // A missing version stops here, so no section or item queries run; GetTemplateAsync turns
        // this into its own null.
        if (v is null) return null;
        // Sections come back in sort order, and the DTO list keeps that order.
        var sections = (await conn.QueryAsync<SectionRow>(new CommandDefinition(
            """
            SELECT id AS Id, sort AS Sort, name AS Name, name_ar AS NameAr FROM garage_checklist_template_section
            WHERE garage_checklist_template_version_id = @Id AND NOT is_deleted ORDER BY sort
            """, new { Id = v.VersionId }, tx, cancellationToken: ct))).ToList();
        // The lookup gives an empty sequence for a section with no items, so such a section still
        // appears with an empty item list. Items keep their sort order inside each section.
        var items = (await conn.QueryAsync<ItemRow>(new CommandDefinition(
            """
            SELECT id AS Id, garage_checklist_template_section_id AS SectionId, item_key AS ItemKey, sort AS Sort, text AS Text,
                   text_ar AS TextAr, answer_type AS AnswerType, photos_allowed AS PhotosAllowed, hint AS Hint, hint_ar AS HintAr,
                   number_unit AS NumberUnit
            FROM garage_checklist_template_item
            WHERE garage_checklist_template_version_id = @Id AND NOT is_deleted ORDER BY sort
            """, new { Id = v.VersionId }, tx, cancellationToken: ct))).ToLookup(i => i.SectionId);
        // Null name_ar, saver and change note become empty strings. SavedAt is marked UTC without
        // shifting its clock value, so the "o" format ends in "Z".
        return new ChecklistTemplateVersionContentDto(v.VersionId, v.VersionNo, v.Name, v.NameAr ?? "", v.Type,
            DateTime.SpecifyKind(v.SavedAt, DateTimeKind.Utc).ToString("o"), v.SavedBy ?? "", v.ChangeNote ?? "",
            v.ContentHash, v.ItemCount,
            sections.Select(s => new ChecklistTemplateSectionDto(s.Sort, s.Name, s.NameAr ?? "",
                items[s.Id].Select(i => new ChecklistTemplateItemDto(i.Id, i.ItemKey, i.Sort, i.Text, i.TextAr ?? "",
                    i.AnswerType, i.PhotosAllowed, i.Hint, i.HintAr, i.NumberUnit)).ToList())).ToList());
    }

    /// <summary>
    /// The active SUGGEST template of the type that fits the job's vehicle: one listing the vehicle's body
    /// type first, else one for all vehicles; lowest sort order wins. Null when none fits.
    /// </summary>
    internal static Task<Guid?> SuggestedTemplateIdAsync(NpgsqlConnection conn, NpgsqlTransaction tx,
        Guid companyId, Guid jobId, string type, CancellationToken ct) =>
        conn.ExecuteScalarAsync<Guid?>(new CommandDefinition(
            """
            SELECT t.id
            FROM garage_checklist_template t
            LEFT JOIN doc j ON j.id = @JobId AND j.company_id = @CompanyId
            LEFT JOIN garage_vehicle v ON v.id = j.garage_vehicle_id
            WHERE t.company_id = @CompanyId AND t.checklist_type = @Type AND t.is_active AND NOT t.is_deleted
              AND t.offer_mode = 'SUGGEST'
              AND (t.applies_to = 'ALL' OR (v.extra->>'bodyType') = ANY(t.vehicle_types))
            ORDER BY (t.applies_to = 'ALL'), t.sort_order, t.code
            LIMIT 1
            """, new { CompanyId = companyId, JobId = jobId, Type = type }, tx, cancellationToken: ct));

    /// <summary>The job card a checklist of the company belongs to; null when there is no such checklist.</summary>
    internal static Task<Guid?> JobOfAsync(NpgsqlConnection conn, Guid companyId, Guid checklistId, CancellationToken ct) =>
        conn.ExecuteScalarAsync<Guid?>(new CommandDefinition(
            "SELECT garage_job_id FROM garage_job_checklist WHERE id = @Id AND company_id = @CompanyId AND NOT is_deleted",
            new { Id = checklistId, CompanyId = companyId }, cancellationToken: ct));

    /// <summary>
    /// One template row produced by TemplateSelect, shared by ListTemplatesAsync, GetTemplateAsync
    /// and OptionsAsync.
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
        /// Null when the column is null; callers turn it into an empty list.
        /// </summary>
        public string[]? VehicleTypes { get; set; }
        public string OfferMode { get; set; } = "";
        public int CurrentVersionNo { get; set; }
        public int SortOrder { get; set; }
        public bool IsActive { get; set; }
        /// <summary>
        /// Concurrency stamp of the template, passed through to the DTOs.
        /// </summary>
        public long RowVersion { get; set; }
        public DateTime UpdatedAt { get; set; }
        /// <summary>
        /// Item and section counts come from the template's current version; both are 0 when that
        /// version row is missing.
        /// </summary>
        public int ItemCount { get; set; }
        public int SectionCount { get; set; }
        /// <summary>
        /// Non-deleted job checklists made from this template, counted across all its versions.
        /// </summary>
        public int JobCount { get; set; }
        /// <summary>
        /// Window count of every row that matched the filter before LIMIT, so each row of a page
        /// carries the full total.
        /// </summary>
        public int Total { get; set; }
    }

    /// <summary>
    /// Callers append their own WHERE and ORDER BY, plus extra joins in OptionsAsync. The LEFT JOIN
    /// keeps a template that has no row for its current version number, with zero counts.
    /// </summary>
    private const string TemplateSelect = """
        SELECT t.id AS Id, t.code AS Code, t.name AS Name, t.name_ar AS NameAr, t.checklist_type AS Type, t.applies_to AS AppliesTo,
               t.vehicle_types AS VehicleTypes, t.offer_mode AS OfferMode, t.current_version_no AS CurrentVersionNo,
               t.sort_order AS SortOrder, t.is_active AS IsActive, t.row_version AS RowVersion, t.updated_at AS UpdatedAt,
               COALESCE(v.item_count, 0) AS ItemCount, COALESCE(v.section_count, 0) AS SectionCount,
               (SELECT count(*) FROM garage_job_checklist c WHERE c.garage_checklist_template_id = t.id AND NOT c.is_deleted)::int AS JobCount,
               (count(*) OVER())::int AS Total
        FROM garage_checklist_template t
        LEFT JOIN garage_checklist_template_version v ON v.garage_checklist_template_id = t.id AND v.version_no = t.current_version_no
        """;

    /// <summary>
    /// Marks the value as UTC without converting it, so the ISO "o" string ends in "Z". This is the
    /// non-null form; PrintAsync and Step declare their own nullable Iso.
    /// </summary>
    private static string Iso(DateTime t) => DateTime.SpecifyKind(t, DateTimeKind.Utc).ToString("o");

    /// <summary>One page of the company's templates, by type and active flag and a name or code search, in sort order.</summary>
    internal static async Task<PagedResult<ChecklistTemplateListItemDto>> ListTemplatesAsync(NpgsqlConnection conn,
        Guid companyId, string? type, bool? active, string? q, int page, int size, CancellationToken ct)
    {
        // A blank or whitespace search means no text filter. Otherwise the trimmed, lowercased
        // text goes through GarageAccess.LikeEscape and is wrapped in % for a contains match: "
        // Brake " becomes "%brake%".
        var term = string.IsNullOrWhiteSpace(q) ? null : "%" + GarageAccess.LikeEscape(q.Trim().ToLowerInvariant()) + "%";
        // Each null filter is cast so PostgreSQL knows its type and the IS NULL test switches that
        // filter off. Offset example: page 3, size 20 gives (3-1)*20 = 40; page 0 or a negative
        // page is treated as 1, giving offset 0.
        var rows = (await conn.QueryAsync<TemplateRow>(new CommandDefinition(TemplateSelect + """
             WHERE t.company_id = @CompanyId AND NOT t.is_deleted
               AND (@Type::text IS NULL OR t.checklist_type = @Type)
               AND (@Active::boolean IS NULL OR t.is_active = @Active)
               AND (@Term::text IS NULL OR lower(t.name) LIKE @Term OR lower(COALESCE(t.name_ar, '')) LIKE @Term OR lower(t.code) LIKE @Term)
             ORDER BY t.checklist_type, t.sort_order, t.code
             LIMIT @Size OFFSET @Offset
            """, new { CompanyId = companyId, Type = type, Active = active, Term = term, Size = size, Offset = (Math.Max(page, 1) - 1) * size },
            cancellationToken: ct))).ToList();
        // The total comes from the first row's window count. A page past the end has no rows, so
        // the reported total is 0 there. The page number is returned as given, not clamped.
        return new PagedResult<ChecklistTemplateListItemDto>(rows.Select(t => new ChecklistTemplateListItemDto(
            t.Id, t.Code, t.Name, t.NameAr ?? "", t.Type, t.AppliesTo, [.. t.VehicleTypes ?? []], t.OfferMode, t.CurrentVersionNo,
            t.ItemCount, t.SectionCount, t.SortOrder, t.IsActive, Iso(t.UpdatedAt), t.RowVersion)).ToList(),
            rows.FirstOrDefault()?.Total ?? 0, page, size);
    }

    /// <summary>
    /// One template of the company with a saved version's content (the current one unless asked for), its items
    /// only when asked for; null when there is no such template or version.
    /// </summary>
    internal static async Task<ChecklistTemplateDto?> GetTemplateAsync(NpgsqlConnection conn, NpgsqlTransaction? tx,
        Guid companyId, Guid templateId, int? versionNo, bool includeItems, CancellationToken ct)
    {
        // Company id and the deleted flag are checked here, so a template of another company, or a
        // deleted one, gives null before any version is read.
        var t = await conn.QuerySingleOrDefaultAsync<TemplateRow>(new CommandDefinition(TemplateSelect +
            " WHERE t.id = @Id AND t.company_id = @CompanyId AND NOT t.is_deleted",
            new { Id = templateId, CompanyId = companyId }, tx, cancellationToken: ct));
        // No template row means the method returns null; the version query is skipped.
        if (t is null) return null;
        // A null versionNo means the template's current version. Example: versionNo null and
        // CurrentVersionNo 4 loads version 4; versionNo 2 loads version 2 even when 4 is current.
        var content = await LoadVersionContentAsync(conn, tx, companyId, templateId, versionNo ?? t.CurrentVersionNo, ct);
        // An asked-for version that does not exist makes the whole result null, even though the
        // template exists.
        if (content is null) return null;
        // Without items the sections keep their sort, names and order, but each gets an empty item
        // list through a record copy; the version header still carries ItemCount.
        if (!includeItems)
            content = content with { Sections = content.Sections.Select(s => s with { Items = [] }).ToList() };
        // Template fields come from the template row, while content may belong to an older
        // version. CurrentVersionNo always reports the template's current number.
        return new ChecklistTemplateDto(t.Id, t.Code, t.Name, t.NameAr ?? "", t.Type, t.AppliesTo, [.. t.VehicleTypes ?? []],
            t.OfferMode, t.SortOrder, t.IsActive, t.CurrentVersionNo, content, t.JobCount, false, t.RowVersion, Iso(t.UpdatedAt));
    }

    /// <summary>The saved versions of a company's template, newest first; null when there is no such template.</summary>
    internal static async Task<List<ChecklistTemplateVersionDto>?> ListVersionsAsync(NpgsqlConnection conn, Guid companyId,
        Guid templateId, CancellationToken ct)
    {
        // This first query both checks that the template exists for the company and supplies the
        // current version number used to flag one row.
        var current = await conn.ExecuteScalarAsync<int?>(new CommandDefinition(
            "SELECT current_version_no FROM garage_checklist_template WHERE id = @Id AND company_id = @CompanyId AND NOT is_deleted",
            new { Id = templateId, CompanyId = companyId }, cancellationToken: ct));
        // An existing template with no versions returns an empty list, not null.
        if (current is null) return null;
        // Dapper fills this value tuple by column position, so the SELECT column order must match
        // the tuple fields. JobCount counts non-deleted job checklists made from that exact
        // version.
        var rows = await conn.QueryAsync<(int VersionNo, DateTime SavedAt, string? SavedBy, int SectionCount, int ItemCount, int JobCount, string? ChangeNote)>(
            new CommandDefinition(
            """
            SELECT v.version_no, v.saved_at, COALESCE(NULLIF(btrim(u.full_name), ''), u.username), v.section_count, v.item_count,
                   (SELECT count(*) FROM garage_job_checklist c WHERE c.garage_checklist_template_version_id = v.id AND NOT c.is_deleted)::int,
                   v.change_note
            FROM garage_checklist_template_version v
            LEFT JOIN app_user u ON u.id = v.saved_by
            WHERE v.garage_checklist_template_id = @Id AND v.company_id = @CompanyId
            ORDER BY v.version_no DESC
            """, new { Id = templateId, CompanyId = companyId }, cancellationToken: ct));
        // IsCurrent is true only for the row whose number equals the template's
        // current_version_no. A missing saver or change note becomes an empty string.
        return rows.Select(r => new ChecklistTemplateVersionDto(r.VersionNo, Iso(r.SavedAt), r.SavedBy ?? "", r.SectionCount,
            r.ItemCount, r.JobCount, r.ChangeNote ?? "", r.VersionNo == current)).ToList();
    }

    /// <summary>
    /// One job checklist of a job with its item, answer, attention and photo counts, read by
    /// StepsAsync and reduced to a single step by Step.
    /// </summary>
    private sealed class StepRow
    {
        public Guid JobId { get; set; }
        public string Type { get; set; } = "";
        public Guid Id { get; set; }
        public string? No { get; set; }
        public string Status { get; set; } = "";
        public string? TemplateName { get; set; }
        public int? VersionNo { get; set; }
        public string? Outcome { get; set; }
        public DateTime? CompletedAt { get; set; }
        public DateTime? SkippedAt { get; set; }
        public int ItemCount { get; set; }
        /// <summary>
        /// Items whose newest answer is not cleared and holds a code, text or number.
        /// </summary>
        public int AnsweredCount { get; set; }
        /// <summary>
        /// Items whose newest, not cleared answer has code ATTENTION.
        /// </summary>
        public int AttentionCount { get; set; }
        /// <summary>
        /// Photos on the checklist whose attachment is not deleted, including photos tied to no
        /// item.
        /// </summary>
        public int PhotoCount { get; set; }
    }

    /// <summary>The pre-work, QC and delivery steps of each job asked for (jobs of another company are left out).</summary>
    internal static async Task<IReadOnlyDictionary<Guid, JobChecklistStepsDto>> StepsAsync(NpgsqlConnection conn,
        NpgsqlTransaction? tx, Guid companyId, IReadOnlyCollection<Guid> jobIds, CancellationToken ct)
    {
        // Duplicate ids are removed before querying. An empty input yields no job rows and
        // therefore an empty dictionary.
        var ids = jobIds.Distinct().ToArray();
        // Only JC documents of this company that are not deleted pass. Every later step and the
        // dictionary keys use this filtered list, so foreign or unknown ids are left out silently.
        var jobs = (await conn.QueryAsync<Guid>(new CommandDefinition(
            "SELECT id FROM doc WHERE company_id = @CompanyId AND id = ANY(@Ids) AND doc_type = 'JC' AND NOT is_deleted",
            new { CompanyId = companyId, Ids = ids }, tx, cancellationToken: ct))).ToList();
        // Both answer subqueries use DISTINCT ON per item, ordered by recorded_at DESC then id
        // DESC, so only each item's newest answer counts. Example: an item answered OK and later
        // cleared has a newest row that is cleared, so it adds to neither count.
        var rows = (await conn.QueryAsync<StepRow>(new CommandDefinition(
            """
            SELECT c.garage_job_id AS JobId, c.checklist_type AS Type, c.id AS Id, c.checklist_no AS No, c.status AS Status,
                   c.template_name AS TemplateName, c.version_no AS VersionNo, c.outcome AS Outcome,
                   c.completed_at AS CompletedAt, c.skipped_at AS SkippedAt,
                   (SELECT count(*) FROM garage_job_checklist_item i WHERE i.garage_job_checklist_id = c.id AND NOT i.is_deleted)::int AS ItemCount,
                   (SELECT count(*) FROM (SELECT DISTINCT ON (a.garage_job_checklist_item_id) a.is_cleared, a.answer_code, a.answer_text, a.answer_number
                                          FROM garage_job_checklist_answer a
                                          JOIN garage_job_checklist_item i ON i.id = a.garage_job_checklist_item_id AND NOT i.is_deleted
                                          WHERE a.garage_job_checklist_id = c.id AND NOT a.is_deleted
                                          ORDER BY a.garage_job_checklist_item_id, a.recorded_at DESC, a.id DESC) l
                    WHERE NOT l.is_cleared AND (l.answer_code IS NOT NULL OR l.answer_text IS NOT NULL OR l.answer_number IS NOT NULL))::int AS AnsweredCount,
                   (SELECT count(*) FROM (SELECT DISTINCT ON (a.garage_job_checklist_item_id) a.is_cleared, a.answer_code
                                          FROM garage_job_checklist_answer a
                                          JOIN garage_job_checklist_item i ON i.id = a.garage_job_checklist_item_id AND NOT i.is_deleted
                                          WHERE a.garage_job_checklist_id = c.id AND NOT a.is_deleted
                                          ORDER BY a.garage_job_checklist_item_id, a.recorded_at DESC, a.id DESC) l
                    WHERE NOT l.is_cleared AND l.answer_code = 'ATTENTION')::int AS AttentionCount,
                   (SELECT count(*) FROM garage_job_checklist_photo p
                    JOIN doc_attachment d ON d.id = p.doc_attachment_id AND NOT d.is_deleted
                    WHERE p.garage_job_checklist_id = c.id AND NOT p.is_deleted)::int AS PhotoCount
            FROM garage_job_checklist c
            WHERE c.company_id = @CompanyId AND c.garage_job_id = ANY(@Ids) AND NOT c.is_deleted
            """, new { CompanyId = companyId, Ids = jobs.ToArray() }, tx, cancellationToken: ct))).ToList();
        // Grouped by job and checklist type. A job can have several checklists of one type, and
        // Step picks one of them.
        var byJob = rows.ToLookup(r => (r.JobId, r.Type));
        // Each filtered job gets all three steps. A missing (job, type) key yields an empty
        // sequence, which Step turns into NotStarted.
        return jobs.ToDictionary(j => j, j => new JobChecklistStepsDto(j,
            Step("PreWork", byJob[(j, ChecklistCodes.PreWork)]),
            Step("Qc", byJob[(j, ChecklistCodes.Qc)]),
            Step("Delivery", byJob[(j, ChecklistCodes.Delivery)])));
    }

    /// <summary>One step: a completed checklist wins, then a draft, then a skip; none means NotStarted.</summary>
    private static JobChecklistStepDto Step(string type, IEnumerable<StepRow> rows)
    {
        // Ranks by status: COMPLETED 0, DRAFT 1, everything else 2, which includes SKIPPED. Ties
        // keep the order the query returned, and the SQL sets no ORDER BY.
        var r = rows.OrderBy(x => x.Status switch { "COMPLETED" => 0, "DRAFT" => 1, _ => 2 }).FirstOrDefault();
        // No checklist of this type: a gray NotStarted step with zero counts and no ids.
        if (r is null)
            return new JobChecklistStepDto(type, "NotStarted", null, null, null, null, 0, 0, 0, 0, null, null, null, "gray");
        // Any status other than COMPLETED or SKIPPED, DRAFT included, shows as InProgress.
        var state = r.Status switch { "COMPLETED" => "Completed", "SKIPPED" => "Skipped", _ => "InProgress" };
        // An outcome is reported only for a completed checklist; a stored outcome on a draft or a
        // skipped checklist is dropped.
        var outcome = state == "Completed" ? r.Outcome : null;
        // An explicit PASS or FAIL sets the tone. Otherwise a completed checklist is orange if any
        // current answer is ATTENTION and green if none is; in progress is blue; skipped is gray.
        // Example: completed, no outcome, 2 attention items gives orange.
        var tone = outcome switch
        {
            "PASS" => "green",
            "FAIL" => "red",
            _ => state switch { "Completed" => r.AttentionCount > 0 ? "orange" : "green", "InProgress" => "blue", _ => "gray" },
        };
        // Local nullable form: a missing time stays null instead of becoming an empty string.
        static string? Iso(DateTime? t) => t is { } v ? DateTime.SpecifyKind(v, DateTimeKind.Utc).ToString("o") : null;
        // All counts and stamps come from the single chosen row; other checklists of the same type
        // are not reflected.
        return new JobChecklistStepDto(type, state, r.Id, r.No, r.TemplateName, r.VersionNo, r.ItemCount, r.AnsweredCount,
            r.AttentionCount, r.PhotoCount, outcome, Iso(r.CompletedAt), Iso(r.SkippedAt), tone);
    }

    /// <summary>
    /// Header row for printing: checklist, job, company, branch, vehicle, customer, people,
    /// sign-off.
    /// </summary>
    private sealed class PrintHead
    {
        public Guid Id { get; set; }
        public string? No { get; set; }
        public string Type { get; set; } = "";
        public string Status { get; set; } = "";
        public Guid JobId { get; set; }
        public Guid? BranchId { get; set; }
        public string? CompanyName { get; set; }
        public string? CompanyNameAr { get; set; }
        public string? BranchName { get; set; }
        public string? JobNo { get; set; }
        public DateTime? JobDate { get; set; }
        public string? Plate { get; set; }
        public string? Make { get; set; }
        public string? Model { get; set; }
        public int? Year { get; set; }
        public string? Colour { get; set; }
        public string? Vin { get; set; }
        /// <summary>
        /// Latest non-void IN odometer reading of the job, in reading_value units, or null when
        /// none exists.
        /// </summary>
        public decimal? OdometerIn { get; set; }
        public string? CustomerName { get; set; }
        public string? CustomerPhone { get; set; }
        public string? TemplateName { get; set; }
        public string? TemplateNameAr { get; set; }
        public int? VersionNo { get; set; }
        public string? DoneBy { get; set; }
        public string? CheckedBy { get; set; }
        public DateTime? StartedAt { get; set; }
        public DateTime? CompletedAt { get; set; }
        public string? Outcome { get; set; }
        public string? SkipReason { get; set; }
        public Guid? SignatureId { get; set; }
        public string? SignerName { get; set; }
        public DateTime? SignedAt { get; set; }
        /// <summary>
        /// Copied to the print DTO as stored.
        /// </summary>
        public bool CustomerSawPhotos { get; set; }
    }

    /// <summary>
    /// One checklist item with its current answer fields, which are null when there is no answer or
    /// the newest answer is cleared.
    /// </summary>
    private sealed class PrintItem
    {
        public Guid Id { get; set; }
        public int LineNo { get; set; }
        public int SectionSort { get; set; }
        public string? SectionName { get; set; }
        public string? SectionNameAr { get; set; }
        public string Text { get; set; } = "";
        public string? TextAr { get; set; }
        public string AnswerType { get; set; } = "";
        public string? NumberUnit { get; set; }
        /// <summary>
        /// Answer code such as OK, ATTENTION, NA, YES or NO, which the summary counts; null for
        /// text or number answers and for unanswered items.
        /// </summary>
        public string? Code { get; set; }
        public string? AnswerText { get; set; }
        public decimal? Number { get; set; }
        public string? Remarks { get; set; }
        public string? AnsweredBy { get; set; }
        public DateTime? AnsweredAt { get; set; }
    }

    /// <summary>
    /// One item photo: the item it belongs to, the attachment and an optional caption.
    /// </summary>
    private sealed class PrintPhoto
    {
        public Guid ItemId { get; set; }
        public Guid AttachmentId { get; set; }
        public string? Caption { get; set; }
    }

    /// <summary>
    /// A job checklist as it prints: header, vehicle, customer, people, answer tiles, sections with their
    /// current answers (and photos when asked for) and the sign-off. Null when the checklist is not the
    /// company's or its job lies in a branch the user cannot use.
    /// </summary>
    internal static async Task<ChecklistPrintDto?> PrintAsync(NpgsqlConnection conn, Guid companyId, Guid checklistId,
        bool includePhotos, TalroriaUser? user, CancellationToken ct)
    {
        // Company id is checked in SQL. The inner joins require the job document and the company
        // rows to exist, so a checklist whose job row is missing also gives null.
        var h = await conn.QuerySingleOrDefaultAsync<PrintHead>(new CommandDefinition(
            """
            SELECT c.id AS Id, c.checklist_no AS No, c.checklist_type AS Type, c.status AS Status, c.garage_job_id AS JobId,
                   j.branch_id AS BranchId, co.name AS CompanyName, co.name_ar AS CompanyNameAr, b.name AS BranchName,
                   j.doc_no AS JobNo, j.doc_date AS JobDate, v.plate_display AS Plate, v.make AS Make, v.model AS Model,
                   v.model_year AS Year, v.colour AS Colour, v.secondary_ref AS Vin,
                   (SELECT r.reading_value FROM garage_vehicle_reading r
                    WHERE r.doc_id = j.id AND r.phase = 'IN' AND r.reading_type = 'ODO_KM' AND NOT r.is_void AND NOT r.is_deleted
                    ORDER BY r.read_at DESC LIMIT 1) AS OdometerIn,
                   p.name AS CustomerName, COALESCE(p.mobile, p.phone) AS CustomerPhone,
                   c.template_name AS TemplateName, c.template_name_ar AS TemplateNameAr, c.version_no AS VersionNo,
                   de.name AS DoneBy, ce.name AS CheckedBy, c.started_at AS StartedAt, c.completed_at AS CompletedAt,
                   c.outcome AS Outcome, c.skip_reason AS SkipReason, c.customer_signature_attachment_id AS SignatureId,
                   c.signer_name AS SignerName, c.signed_at AS SignedAt, c.customer_saw_photos AS CustomerSawPhotos
            FROM garage_job_checklist c
            JOIN doc j ON j.id = c.garage_job_id
            JOIN company co ON co.id = c.company_id
            LEFT JOIN branch b ON b.id = j.branch_id
            LEFT JOIN garage_vehicle v ON v.id = c.garage_vehicle_id
            LEFT JOIN party p ON p.id = j.party_id
            LEFT JOIN employee de ON de.id = c.done_by_employee_id
            LEFT JOIN employee ce ON ce.id = c.checked_by_employee_id
            WHERE c.id = @Id AND c.company_id = @CompanyId AND NOT c.is_deleted
            """, new { Id = checklistId, CompanyId = companyId }, cancellationToken: ct));
        // A null user skips the branch check. A user limited to some branches sees the checklist
        // only if its job has a branch the user can use; a job with no branch is hidden from such
        // a user.
        if (h is null || (user is not null && !user.EffectiveAllBranches && (h.BranchId is null || !user.CanUseBranch(h.BranchId.Value))))
            return null;

        // LATERAL takes each item's newest non-deleted answer. When that answer is cleared, the ON
        // condition fails and the answer columns come back null, so older answers are never shown
        // in its place.
        var items = (await conn.QueryAsync<PrintItem>(new CommandDefinition(
            """
            SELECT i.id AS Id, i.line_no AS LineNo, i.section_sort AS SectionSort, i.section_name AS SectionName,
                   i.section_name_ar AS SectionNameAr, i.text AS Text, i.text_ar AS TextAr, i.answer_type AS AnswerType,
                   i.number_unit AS NumberUnit, a.answer_code AS Code, a.answer_text AS AnswerText, a.answer_number AS Number,
                   a.remarks AS Remarks, COALESCE(NULLIF(btrim(u.full_name), ''), u.username) AS AnsweredBy, a.recorded_at AS AnsweredAt
            FROM garage_job_checklist_item i
            LEFT JOIN LATERAL (SELECT x.* FROM garage_job_checklist_answer x
                               WHERE x.garage_job_checklist_item_id = i.id AND NOT x.is_deleted
                               ORDER BY x.recorded_at DESC, x.id DESC LIMIT 1) a ON NOT a.is_cleared
            LEFT JOIN app_user u ON u.id = a.recorded_by
            WHERE i.garage_job_checklist_id = @Id AND NOT i.is_deleted
            ORDER BY i.section_sort, i.line_no
            """, new { Id = checklistId }, cancellationToken: ct))).ToList();
        // Only photos tied to an item and with a live attachment are read, in sort order. They are
        // grouped by item id and counted in the summary even when includePhotos is false.
        var photos = (await conn.QueryAsync<PrintPhoto>(new CommandDefinition(
            """
            SELECT p.garage_job_checklist_item_id AS ItemId, p.doc_attachment_id AS AttachmentId, p.caption AS Caption
            FROM garage_job_checklist_photo p JOIN doc_attachment d ON d.id = p.doc_attachment_id AND NOT d.is_deleted
            WHERE p.garage_job_checklist_id = @Id AND NOT p.is_deleted AND p.garage_job_checklist_item_id IS NOT NULL
            ORDER BY p.sort
            """, new { Id = checklistId }, cancellationToken: ct))).ToLookup(p => p.ItemId);

        // Nullable local form that returns an empty string for a missing time.
        static string Iso(DateTime? t) => t is { } v ? DateTime.SpecifyKind(v, DateTimeKind.Utc).ToString("o") : "";
        // Attachment links go through the job document's attachment route, so the job id comes
        // from the header.
        string Url(Guid attachment) => $"/api/v1/docs/{h.JobId}/attachments/{attachment}";
        // An item counts as answered when its current answer has a code, text or number; remarks
        // alone do not count.
        bool Answered(PrintItem i) => i.Code is not null || i.AnswerText is not null || i.Number is not null;
        // Summary totals in order: items, answered, unanswered, each code, free answers (text or
        // number without a code), total photos, and items having at least one photo. Example: 10
        // items, 7 answered with 2 ATTENTION, gives 10, 7, 3, and ATTENTION 2.
        var summary = new JobChecklistSummaryDto(items.Count, items.Count(Answered), items.Count(i => !Answered(i)),
            items.Count(i => i.Code == "OK"), items.Count(i => i.Code == "ATTENTION"), items.Count(i => i.Code == "NA"),
            items.Count(i => i.Code == "YES"), items.Count(i => i.Code == "NO"),
            items.Count(i => i.Code is null && (i.AnswerText is not null || i.Number is not null)),
            items.Sum(i => photos[i.Id].Count()), items.Count(i => photos[i.Id].Any()));
        // Sections are formed by (sort, name, Arabic name) in first-seen order. The rows are
        // ordered by section_sort, so sections print in sort order; two names sharing a sort value
        // become separate sections.
        var sections = items.GroupBy(i => (i.SectionSort, i.SectionName, i.SectionNameAr)).Select(g =>
            new ChecklistPrintSectionDto(g.Key.SectionName ?? "", g.Key.SectionNameAr ?? "", g.Select(i =>
                new ChecklistPrintItemDto(i.LineNo, i.Text, i.TextAr, i.AnswerType, i.Code, i.AnswerText, i.Number,
                    i.NumberUnit, i.Remarks, i.AnsweredBy, i.AnsweredAt is null ? null : Iso(i.AnsweredAt),
                    includePhotos ? photos[i.Id].Select(p => new ChecklistPrintPhotoDto(p.AttachmentId, p.Caption, Url(p.AttachmentId))).ToList() : []))
                .ToList())).ToList();

        // The job date prints as yyyy-MM-dd in the invariant culture. Text fields that are null
        // become empty strings, and the print time is the current UTC time.
        return new ChecklistPrintDto(h.Id, h.No ?? "", h.Type, h.Status, h.CompanyName ?? "", h.CompanyNameAr ?? "",
            h.BranchName ?? "", h.JobNo ?? "", h.JobDate is { } d ? d.ToString("yyyy-MM-dd", System.Globalization.CultureInfo.InvariantCulture) : "",
            h.Plate ?? "", h.Make ?? "", h.Model ?? "", h.Year, h.Colour, h.Vin, h.OdometerIn,
            h.CustomerName ?? "", h.CustomerPhone ?? "", h.TemplateName ?? "", h.TemplateNameAr, h.VersionNo,
            h.DoneBy ?? "", h.CheckedBy, Iso(h.StartedAt), Iso(h.CompletedAt), h.Outcome ?? "", h.SkipReason,
            summary, sections, h.SignatureId, h.SignerName, Iso(h.SignedAt), h.CustomerSawPhotos, includePhotos,
            DateTime.UtcNow.ToString("o"), h.JobId);
    }
    /// <summary>
    /// Full header of a job checklist for the screen, including the users who started, updated,
    /// completed or skipped it.
    /// </summary>
    private sealed class DocHead
    {
        public Guid Id { get; set; }
        public Guid JobId { get; set; }
        public string? JobNo { get; set; }
        public string? No { get; set; }
        public string Type { get; set; } = "";
        public string Status { get; set; } = "";
        public Guid? TemplateId { get; set; }
        public string? TemplateCode { get; set; }
        public string? TemplateName { get; set; }
        public string? TemplateNameAr { get; set; }
        public int? VersionNo { get; set; }
        public string? Outcome { get; set; }
        public Guid? DoneById { get; set; }
        public string? DoneBy { get; set; }
        public Guid? CheckedById { get; set; }
        public string? CheckedBy { get; set; }
        public DateTime? CheckedAt { get; set; }
        public DateTime? StartedAt { get; set; }
        public string? StartedBy { get; set; }
        public DateTime? UpdatedAt { get; set; }
        public string? UpdatedBy { get; set; }
        public DateTime? CompletedAt { get; set; }
        public string? CompletedBy { get; set; }
        public DateTime? SkippedAt { get; set; }
        public string? SkippedBy { get; set; }
        public string? SkipReason { get; set; }
        /// <summary>
        /// Number of times the checklist was reopened, passed through as stored.
        /// </summary>
        public int ReopenCount { get; set; }
        public Guid? SignatureId { get; set; }
        public string? SignerName { get; set; }
        public DateTime? SignedAt { get; set; }
        public bool CustomerSawPhotos { get; set; }
        public string? Note { get; set; }
        /// <summary>
        /// Concurrency stamp of the checklist header, returned for later writes.
        /// </summary>
        public long RowVersion { get; set; }
    }

    /// <summary>
    /// One checklist item with its screen fields, its own row version and its current answer, if
    /// any.
    /// </summary>
    private sealed class DocItem
    {
        public Guid Id { get; set; }
        public Guid? ItemKey { get; set; }
        public int LineNo { get; set; }
        public int SectionSort { get; set; }
        public string? SectionName { get; set; }
        public string? SectionNameAr { get; set; }
        public string? Text { get; set; }
        public string? TextAr { get; set; }
        public string AnswerType { get; set; } = "";
        public bool PhotosAllowed { get; set; }
        public string? Hint { get; set; }
        public string? HintAr { get; set; }
        public string? NumberUnit { get; set; }
        public bool IsExtra { get; set; }
        /// <summary>
        /// Array column copied through; a null becomes an empty list in the DTO.
        /// </summary>
        public Guid[]? LineKeys { get; set; }
        /// <summary>
        /// Concurrency stamp of the item row itself, separate from the header's.
        /// </summary>
        public long RowVersion { get; set; }
        /// <summary>
        /// Id of the current answer; null when there is none or the newest one is cleared, and in
        /// either case no answer DTO is built.
        /// </summary>
        public Guid? AnswerId { get; set; }
        public string? Code { get; set; }
        public string? AnswerText { get; set; }
        public decimal? Number { get; set; }
        public string? Remarks { get; set; }
        public string? AnsweredBy { get; set; }
        public DateTime? AnsweredAt { get; set; }
    }

    /// <summary>
    /// One item photo with attachment file details and uploader.
    /// </summary>
    private sealed class DocPhoto
    {
        public Guid Id { get; set; }
        public Guid ItemId { get; set; }
        public Guid AttachmentId { get; set; }
        public string? Filename { get; set; }
        public string? Mime { get; set; }
        /// <summary>
        /// Byte length of the stored attachment, or 0 when no bytes are stored.
        /// </summary>
        public long Size { get; set; }
        public string? Caption { get; set; }
        public string? UploadedBy { get; set; }
        public DateTime? UploadedAt { get; set; }
    }

    /// <summary>
    /// One job checklist in full, as the checklist screen reads it: header, who did and checked it, its life
    /// stamps, the signature, the answer summary and every section with its items, current answers and photos.
    /// Null when the company has no such checklist (written from GarageChecklistsApi; the same tables PrintAsync reads).
    /// </summary>
    internal static async Task<JobChecklistDto?> GetAsync(NpgsqlConnection conn, NpgsqlTransaction? tx, Guid companyId,
        Guid checklistId, CancellationToken ct)
    {
        // SQL text for a user's display name, used with a table alias substituted for {0}: trimmed
        // full name, or the username when the name is empty.
        const string UserName = "COALESCE(NULLIF(btrim({0}.full_name), ''), {0}.username)";
        // Four app_user aliases give names for the started, updated, completed and skipped stamps;
        // each is null when the matching user id is unset.
        var h = await conn.QuerySingleOrDefaultAsync<DocHead>(new CommandDefinition(
            $"""
            SELECT c.id AS Id, c.garage_job_id AS JobId, j.doc_no AS JobNo, c.checklist_no AS No, c.checklist_type AS Type,
                   c.status AS Status, c.garage_checklist_template_id AS TemplateId, t.code AS TemplateCode,
                   c.template_name AS TemplateName, c.template_name_ar AS TemplateNameAr, c.version_no AS VersionNo,
                   c.outcome AS Outcome, c.done_by_employee_id AS DoneById, de.name AS DoneBy,
                   c.checked_by_employee_id AS CheckedById, ce.name AS CheckedBy, c.checked_at AS CheckedAt,
                   c.started_at AS StartedAt, {string.Format(UserName, "su")} AS StartedBy,
                   c.updated_at AS UpdatedAt, {string.Format(UserName, "uu")} AS UpdatedBy,
                   c.completed_at AS CompletedAt, {string.Format(UserName, "cu")} AS CompletedBy,
                   c.skipped_at AS SkippedAt, {string.Format(UserName, "ku")} AS SkippedBy, c.skip_reason AS SkipReason,
                   c.reopen_count AS ReopenCount, c.customer_signature_attachment_id AS SignatureId, c.signer_name AS SignerName,
                   c.signed_at AS SignedAt, c.customer_saw_photos AS CustomerSawPhotos, c.note AS Note, c.row_version AS RowVersion
            FROM garage_job_checklist c
            JOIN doc j ON j.id = c.garage_job_id
            LEFT JOIN garage_checklist_template t ON t.id = c.garage_checklist_template_id
            LEFT JOIN employee de ON de.id = c.done_by_employee_id
            LEFT JOIN employee ce ON ce.id = c.checked_by_employee_id
            LEFT JOIN app_user su ON su.id = c.started_by
            LEFT JOIN app_user uu ON uu.id = c.updated_by
            LEFT JOIN app_user cu ON cu.id = c.completed_by
            LEFT JOIN app_user ku ON ku.id = c.skipped_by
            WHERE c.id = @Id AND c.company_id = @CompanyId AND NOT c.is_deleted
            """, new { Id = checklistId, CompanyId = companyId }, tx, cancellationToken: ct));
        // A missing header skips the item and photo queries.
        if (h is null) return null;

        // Same newest-answer rule as PrintAsync: a cleared newest answer leaves the item with no
        // answer rather than an older one.
        var items = (await conn.QueryAsync<DocItem>(new CommandDefinition(
            $"""
            SELECT i.id AS Id, i.item_key AS ItemKey, i.line_no AS LineNo, i.section_sort AS SectionSort,
                   i.section_name AS SectionName, i.section_name_ar AS SectionNameAr, i.text AS Text, i.text_ar AS TextAr,
                   i.answer_type AS AnswerType, i.photos_allowed AS PhotosAllowed, i.hint AS Hint, i.hint_ar AS HintAr,
                   i.number_unit AS NumberUnit, i.is_extra AS IsExtra, i.garage_line_keys AS LineKeys, i.row_version AS RowVersion,
                   a.id AS AnswerId, a.answer_code AS Code, a.answer_text AS AnswerText, a.answer_number AS Number,
                   a.remarks AS Remarks, {string.Format(UserName, "u")} AS AnsweredBy, a.recorded_at AS AnsweredAt
            FROM garage_job_checklist_item i
            LEFT JOIN LATERAL (SELECT x.* FROM garage_job_checklist_answer x
                               WHERE x.garage_job_checklist_item_id = i.id AND NOT x.is_deleted
                               ORDER BY x.recorded_at DESC, x.id DESC LIMIT 1) a ON NOT a.is_cleared
            LEFT JOIN app_user u ON u.id = a.recorded_by
            WHERE i.garage_job_checklist_id = @Id AND NOT i.is_deleted
            ORDER BY i.section_sort, i.line_no
            """, new { Id = checklistId }, tx, cancellationToken: ct))).ToList();
        // Photos without an item, and photos whose attachment is deleted, are left out, so they
        // appear in neither the item lists nor the summary.
        var photos = (await conn.QueryAsync<DocPhoto>(new CommandDefinition(
            $"""
            SELECT p.id AS Id, p.garage_job_checklist_item_id AS ItemId, p.doc_attachment_id AS AttachmentId,
                   d.filename AS Filename, d.mime AS Mime, COALESCE(octet_length(d.bytes), 0)::bigint AS Size, p.caption AS Caption,
                   {string.Format(UserName, "u")} AS UploadedBy, p.created_at AS UploadedAt
            FROM garage_job_checklist_photo p
            JOIN doc_attachment d ON d.id = p.doc_attachment_id AND NOT d.is_deleted
            LEFT JOIN app_user u ON u.id = p.uploaded_by
            WHERE p.garage_job_checklist_id = @Id AND NOT p.is_deleted AND p.garage_job_checklist_item_id IS NOT NULL
            ORDER BY p.sort
            """, new { Id = checklistId }, tx, cancellationToken: ct))).ToLookup(p => p.ItemId);

        // Required stamps: a missing time becomes an empty string.
        static string Stamp(DateTime? t) => t is { } v ? Iso(v) : "";
        // Optional stamps: a missing time stays null.
        static string? Maybe(DateTime? t) => t is { } v ? Iso(v) : null;
        // Links for photos and the signature, built on the job document's attachment route.
        string Url(Guid attachment) => $"/api/v1/docs/{h.JobId}/attachments/{attachment}";
        // Remarks alone do not make an item answered, so an answer DTO can exist with Answered set
        // to false.
        static bool Answered(DocItem i) => i.Code is not null || i.AnswerText is not null || i.Number is not null;
        // Uses the same counting rules as PrintAsync, so the screen and the printout report the
        // same totals for one checklist.
        var summary = new JobChecklistSummaryDto(items.Count, items.Count(Answered), items.Count(i => !Answered(i)),
            items.Count(i => i.Code == "OK"), items.Count(i => i.Code == "ATTENTION"), items.Count(i => i.Code == "NA"),
            items.Count(i => i.Code == "YES"), items.Count(i => i.Code == "NO"),
            items.Count(i => i.Code is null && (i.AnswerText is not null || i.Number is not null)),
            items.Sum(i => photos[i.Id].Count()), items.Count(i => photos[i.Id].Any()));
        // Grouping and ordering follow PrintAsync. Each section also carries its item count,
        // answered count and photo count.
        var sections = items.GroupBy(i => (i.SectionSort, i.SectionName, i.SectionNameAr)).Select(g =>
            new JobChecklistSectionDto(g.Key.SectionSort, g.Key.SectionName ?? "", g.Key.SectionNameAr ?? "", g.Count(),
                g.Count(Answered), g.Sum(i => photos[i.Id].Count()), g.Select(i => new JobChecklistItemDto(
                    i.Id, i.ItemKey, i.LineNo, i.Text, i.TextAr, i.AnswerType, i.PhotosAllowed, i.Hint, i.HintAr, i.NumberUnit,
                    i.IsExtra, [.. i.LineKeys ?? []],
                    i.AnswerId is { } answerId
                        ? new ChecklistAnswerDto(answerId, i.Code, i.AnswerText, i.Number, i.Remarks, Answered(i),
                            i.AnsweredBy ?? "", Stamp(i.AnsweredAt))
                        : null,
                    photos[i.Id].Select(p => new ChecklistPhotoDto(p.Id, p.AttachmentId, p.Filename, p.Mime, p.Size, p.Caption,
                        p.UploadedBy ?? "", Stamp(p.UploadedAt), Url(p.AttachmentId))).ToList(),
                    i.RowVersion)).ToList())).ToList();

        // Updated time and user fall back to the started ones when the checklist was never
        // updated. The signature DTO exists only when a signature attachment id is set, and its
        // signer name and time may be empty.
        return new JobChecklistDto(h.Id, h.JobId, h.JobNo ?? "", h.No ?? "", h.Type, h.Status,
            h.TemplateId, h.TemplateCode ?? "", h.TemplateName ?? "", h.TemplateNameAr ?? "", h.VersionNo,
            h.Outcome ?? "", h.DoneById, h.DoneBy, h.CheckedById, h.CheckedBy, Maybe(h.CheckedAt),
            Stamp(h.StartedAt), h.StartedBy ?? "", Stamp(h.UpdatedAt ?? h.StartedAt), h.UpdatedBy ?? h.StartedBy ?? "",
            Maybe(h.CompletedAt), h.CompletedBy, Maybe(h.SkippedAt), h.SkippedBy, h.SkipReason,
            h.ReopenCount,
            h.SignatureId is { } sig ? new ChecklistSignatureDto(sig, h.SignerName ?? "", Stamp(h.SignedAt), Url(sig)) : null,
            h.CustomerSawPhotos, h.Note ?? "", summary, sections, h.RowVersion);
    }

    /// <summary>
    /// The start wizard for one checklist type on a job: the company's active templates of that type that fit the
    /// job's vehicle (its body type, or all vehicles), the suggested one (<see cref="SuggestedTemplateIdAsync"/>)
    /// first, then in sort order; and the live checklists of that type the job already has.
    /// </summary>
    internal static async Task<JobChecklistOptionsDto> OptionsAsync(NpgsqlConnection conn, NpgsqlTransaction? tx,
        Guid companyId, Guid jobId, string type, CancellationToken ct)
    {
        // Every offer mode is listed, not only SUGGEST. If the job is missing or not the
        // company's, the body-type test cannot match and only templates for all vehicles remain.
        var rows = (await conn.QueryAsync<TemplateRow>(new CommandDefinition(TemplateSelect + """
             LEFT JOIN doc j ON j.id = @JobId AND j.company_id = @CompanyId
             LEFT JOIN garage_vehicle gv ON gv.id = j.garage_vehicle_id
             WHERE t.company_id = @CompanyId AND NOT t.is_deleted AND t.is_active AND t.checklist_type = @Type
               AND (t.applies_to = 'ALL' OR (gv.extra->>'bodyType') = ANY(t.vehicle_types))
             ORDER BY t.sort_order, t.code
            """, new { CompanyId = companyId, JobId = jobId, Type = type }, tx, cancellationToken: ct))).ToList();
        // SuggestedTemplateIdAsync takes a non-null transaction, so without one the same query
        // runs inline. Either path prefers a template naming the vehicle's body type over an
        // all-vehicles one, then lower sort order, then code.
        var suggested = tx is null
            ? await conn.ExecuteScalarAsync<Guid?>(new CommandDefinition(
                """
                SELECT t.id FROM garage_checklist_template t
                LEFT JOIN doc j ON j.id = @JobId AND j.company_id = @CompanyId
                LEFT JOIN garage_vehicle v ON v.id = j.garage_vehicle_id
                WHERE t.company_id = @CompanyId AND t.checklist_type = @Type AND t.is_active AND NOT t.is_deleted
                  AND t.offer_mode = 'SUGGEST' AND (t.applies_to = 'ALL' OR (v.extra->>'bodyType') = ANY(t.vehicle_types))
                ORDER BY (t.applies_to = 'ALL'), t.sort_order, t.code
                LIMIT 1
                """, new { CompanyId = companyId, JobId = jobId, Type = type }, cancellationToken: ct))
            : await SuggestedTemplateIdAsync(conn, tx, companyId, jobId, type, ct);
        // All live checklists of this type on the job, whatever their status, oldest start first.
        var existing = (await conn.QueryAsync<Guid>(new CommandDefinition(
            """
            SELECT id FROM garage_job_checklist
            WHERE company_id = @CompanyId AND garage_job_id = @JobId AND checklist_type = @Type AND NOT is_deleted
            ORDER BY started_at
            """, new { CompanyId = companyId, JobId = jobId, Type = type }, tx, cancellationToken: ct))).ToList();
        // The stable sort moves only the suggested template to the front and keeps the rest in
        // sort order and code. When nothing is suggested, or the suggestion is not among the rows,
        // the order is unchanged.
        return new JobChecklistOptionsDto(type, suggested,
            rows.OrderBy(t => t.Id == suggested ? 0 : 1).Select(t => new ChecklistTemplateListItemDto(
                t.Id, t.Code, t.Name, t.NameAr ?? "", t.Type, t.AppliesTo, [.. t.VehicleTypes ?? []], t.OfferMode, t.CurrentVersionNo,
                t.ItemCount, t.SectionCount, t.SortOrder, t.IsActive, Iso(t.UpdatedAt), t.RowVersion)).ToList(),
            existing);
    }
}
