using Dapper;
using Npgsql;
using Talroria.Contracts;

namespace Talroria.Edge.Data.Garage;

/// <summary>Reads of checklist templates and job checklists that the checklist store and the job hub use.</summary>
internal static class GarageChecklistReader
{
    private sealed class VersionRow
    {
        public Guid VersionId { get; set; }
        public int VersionNo { get; set; }
        public string Name { get; set; } = "";
        public string? NameAr { get; set; }
        public string Type { get; set; } = "";
        public DateTime SavedAt { get; set; }
        public string? SavedBy { get; set; }
        public string? ChangeNote { get; set; }
        public string ContentHash { get; set; } = "";
        public int ItemCount { get; set; }
    }

    private sealed class SectionRow
    {
        public Guid Id { get; set; }
        public int Sort { get; set; }
        public string Name { get; set; } = "";
        public string? NameAr { get; set; }
    }

    private sealed class ItemRow
    {
        public Guid Id { get; set; }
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
        NpgsqlTransaction tx, Guid companyId, Guid templateId, int versionNo, CancellationToken ct)
    {
        var v = await conn.QuerySingleOrDefaultAsync<VersionRow>(new CommandDefinition(
            """
            SELECT v.id AS VersionId, v.version_no AS VersionNo, v.name AS Name, v.name_ar AS NameAr, v.checklist_type AS Type,
                   v.saved_at AS SavedAt, COALESCE(NULLIF(btrim(u.full_name), ''), u.username) AS SavedBy, v.change_note AS ChangeNote, v.content_hash AS ContentHash,
                   v.item_count AS ItemCount
            FROM garage_checklist_template_version v
            LEFT JOIN app_user u ON u.id = v.saved_by
            WHERE v.company_id = @CompanyId AND v.garage_checklist_template_id = @TemplateId AND v.version_no = @VersionNo
            """, new { CompanyId = companyId, TemplateId = templateId, VersionNo = versionNo }, tx, cancellationToken: ct));
        if (v is null) return null;
        var sections = (await conn.QueryAsync<SectionRow>(new CommandDefinition(
            """
            SELECT id AS Id, sort AS Sort, name AS Name, name_ar AS NameAr FROM garage_checklist_template_section
            WHERE garage_checklist_template_version_id = @Id AND NOT is_deleted ORDER BY sort
            """, new { Id = v.VersionId }, tx, cancellationToken: ct))).ToList();
        var items = (await conn.QueryAsync<ItemRow>(new CommandDefinition(
            """
            SELECT id AS Id, garage_checklist_template_section_id AS SectionId, item_key AS ItemKey, sort AS Sort, text AS Text,
                   text_ar AS TextAr, answer_type AS AnswerType, photos_allowed AS PhotosAllowed, hint AS Hint, hint_ar AS HintAr,
                   number_unit AS NumberUnit
            FROM garage_checklist_template_item
            WHERE garage_checklist_template_version_id = @Id AND NOT is_deleted ORDER BY sort
            """, new { Id = v.VersionId }, tx, cancellationToken: ct))).ToLookup(i => i.SectionId);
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
        public int AnsweredCount { get; set; }
        public int AttentionCount { get; set; }
        public int PhotoCount { get; set; }
    }

    /// <summary>The pre-work, QC and delivery steps of each job asked for (jobs of another company are left out).</summary>
    internal static async Task<IReadOnlyDictionary<Guid, JobChecklistStepsDto>> StepsAsync(NpgsqlConnection conn,
        NpgsqlTransaction tx, Guid companyId, IReadOnlyCollection<Guid> jobIds, CancellationToken ct)
    {
        var ids = jobIds.Distinct().ToArray();
        var jobs = (await conn.QueryAsync<Guid>(new CommandDefinition(
            "SELECT id FROM doc WHERE company_id = @CompanyId AND id = ANY(@Ids) AND doc_type = 'JC' AND NOT is_deleted",
            new { CompanyId = companyId, Ids = ids }, tx, cancellationToken: ct))).ToList();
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
        var byJob = rows.ToLookup(r => (r.JobId, r.Type));
        return jobs.ToDictionary(j => j, j => new JobChecklistStepsDto(j,
            Step("PreWork", byJob[(j, ChecklistCodes.PreWork)]),
            Step("Qc", byJob[(j, ChecklistCodes.Qc)]),
            Step("Delivery", byJob[(j, ChecklistCodes.Delivery)])));
    }

    /// <summary>One step: a completed checklist wins, then a draft, then a skip; none means NotStarted.</summary>
    private static JobChecklistStepDto Step(string type, IEnumerable<StepRow> rows)
    {
        var r = rows.OrderBy(x => x.Status switch { "COMPLETED" => 0, "DRAFT" => 1, _ => 2 }).FirstOrDefault();
        if (r is null)
            return new JobChecklistStepDto(type, "NotStarted", null, null, null, null, 0, 0, 0, 0, null, null, null, "gray");
        var state = r.Status switch { "COMPLETED" => "Completed", "SKIPPED" => "Skipped", _ => "InProgress" };
        var outcome = state == "Completed" ? r.Outcome : null;
        var tone = outcome switch
        {
            "PASS" => "green",
            "FAIL" => "red",
            _ => state switch { "Completed" => r.AttentionCount > 0 ? "orange" : "green", "InProgress" => "blue", _ => "gray" },
        };
        static string? Iso(DateTime? t) => t is { } v ? DateTime.SpecifyKind(v, DateTimeKind.Utc).ToString("o") : null;
        return new JobChecklistStepDto(type, state, r.Id, r.No, r.TemplateName, r.VersionNo, r.ItemCount, r.AnsweredCount,
            r.AttentionCount, r.PhotoCount, outcome, Iso(r.CompletedAt), Iso(r.SkippedAt), tone);
    }
}
