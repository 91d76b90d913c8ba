/*
 * Serves HTTP endpoints for one company's library of proposal text blocks, signatories and
 * templates, plus a single show-tab setting, all stored in Postgres through Dapper. Each write
 * endpoint first validates the request in memory (CheckBlock, CheckSignatory or CheckTemplate),
 * then opens a connection and a transaction, rejects duplicate names, clears any competing
 * default, writes, commits and re-reads the row through the same SELECT the list uses, so every
 * response has one shape. Deletes are soft: is_deleted is set together with is_default and
 * is_active turned off. The company and user ids come from RequestScope on each request, and every
 * query is scoped by company_id.
 */
using System.Text.Json;
using Dapper;
using Talroria.Contracts;
using Talroria.Edge.Printing;
using Npgsql;

namespace Talroria.Edge.Api;

/// <summary>Reusable texts for the proposal sections, the signatories (names, designations, optional
/// drawn-signature pictures) that can be placed on a proposal, the proposal templates, and the setting
/// that shows the proposal tab.</summary>
public static class ProposalLibraryApi
{
    /// <summary>
    /// Base query shared by the list, create and update endpoints. It ends inside the WHERE clause,
    /// so callers append " AND ..." and ORDER BY text to it. The aliases match the DTO property
    /// names so Dapper can map the columns.
    /// </summary>
    private const string BlockSelect = """
        SELECT id AS Id, section AS Section, name AS Name, body AS Body, body_ar AS BodyAr, is_default AS IsDefault,
               sort_order AS SortOrder, is_active AS IsActive
        FROM proposal_text_block WHERE company_id = @CompanyId AND NOT is_deleted
        """;

    /// <summary>
    /// HasSignature is computed in SQL instead of selecting the picture bytes, so list and save
    /// responses never carry the image. The picture itself is fetched through SignatureAsync, and a
    /// zero-length stored value reads as false.
    /// </summary>
    private const string SignatorySelect = """
        SELECT id AS Id, name AS Name, name_ar AS NameAr, designation AS Designation, designation_ar AS DesignationAr,
               (signature IS NOT NULL AND octet_length(signature) > 0) AS HasSignature, is_default AS IsDefault, sort_order AS SortOrder, is_active AS IsActive
        FROM proposal_signatory WHERE company_id = @CompanyId AND NOT is_deleted
        """;

    /// <summary>
    /// content is cast to text so it maps onto the string TemplateRow.Content, which ToDto then
    /// parses.
    /// </summary>
    private const string TemplateSelect = """
        SELECT id AS Id, name AS Name, description AS Description, content::text AS Content, print_format AS PrintFormat, is_default AS IsDefault,
               sort_order AS SortOrder, is_active AS IsActive
        FROM proposal_template WHERE company_id = @CompanyId AND NOT is_deleted
        """;

    /// <summary>
    /// The Web defaults write camelCase property names, so SignatoryId is stored as "signatoryId".
    /// That is the key CheckTemplateSignatoryAsync reads with content-&gt;&gt;'signatoryId'.
    /// WhenWritingNull leaves empty sections out of the stored JSON.
    /// </summary>
    private static readonly JsonSerializerOptions ContentJson = new(JsonSerializerDefaults.Web)
    {
        DefaultIgnoreCondition = System.Text.Json.Serialization.JsonIgnoreCondition.WhenWritingNull,
    };

    /// <summary>
    /// Key of the app_setting row that holds the show-tab flag for each company.
    /// </summary>
    internal const string SettingsKey = "quotation.proposal";
    /// <summary>
    /// Value that GetSettingsAsync serves when the row is missing, unreadable or lacks a boolean
    /// showTab.
    /// </summary>
    internal const bool ShowTabDefault = false;

    /// <summary>
    /// The {id:guid} constraint means a non-GUID id does not match these routes at all, so handlers
    /// always receive a parsed Guid.
    /// </summary>
    public static IEndpointRouteBuilder MapTalroriaProposalLibrary(this IEndpointRouteBuilder api)
    {
        api.MapGet("/proposal-blocks", ListBlocksAsync);
        api.MapPost("/proposal-blocks", CreateBlockAsync);
        api.MapPut("/proposal-blocks/{id:guid}", UpdateBlockAsync);
        api.MapDelete("/proposal-blocks/{id:guid}", DeleteBlockAsync);

        api.MapGet("/proposal-signatories", ListSignatoriesAsync);
        api.MapPost("/proposal-signatories", CreateSignatoryAsync);
        api.MapPut("/proposal-signatories/{id:guid}", UpdateSignatoryAsync);
        api.MapDelete("/proposal-signatories/{id:guid}", DeleteSignatoryAsync);
        // The signature picture has its own route because list responses only carry the
        // HasSignature flag. SignatureAsync binds the optional docId from the query string.
        api.MapGet("/proposal-signatories/{id:guid}/signature", SignatureAsync);

        api.MapGet("/proposal-templates", ListTemplatesAsync);
        api.MapPost("/proposal-templates", CreateTemplateAsync);
        api.MapPut("/proposal-templates/{id:guid}", UpdateTemplateAsync);
        api.MapDelete("/proposal-templates/{id:guid}", DeleteTemplateAsync);

        api.MapGet("/proposal-settings", GetSettingsAsync);
        api.MapPut("/proposal-settings", SaveSettingsAsync);
        return api;
    }

    // --- Text blocks ------------------------------------------------------------------------------

    public static async Task<IResult> ListBlocksAsync(string? section, NpgsqlDataSource db, RequestScope rs, CancellationToken ct)
    {
        // The company id scopes the query, so a caller only ever sees their own company's blocks.
        var companyId = await rs.CompanyIdAsync(ct);
        await using var conn = await db.OpenConnectionAsync(ct);
        // The section filter is appended only when a section is given, and its value is trimmed
        // and lower-cased the same way CheckBlock does before storing. For example, " Notes "
        // matches rows stored as "notes". Inactive rows are listed as well, because BlockSelect
        // does not filter on is_active.
        var rows = await conn.QueryAsync<ProposalTextBlockDto>(new CommandDefinition(
            BlockSelect + (string.IsNullOrWhiteSpace(section) ? "" : " AND section = @Section") + " ORDER BY section, sort_order, name",
            new { CompanyId = companyId, Section = section?.Trim().ToLowerInvariant() }, cancellationToken: ct));
        return Results.Ok(rows.AsList());
    }

    /// <summary>Text and section are the bare minimum - a text with neither is dead weight in the
    /// pick-lists, so it is refused rather than saved inactive.</summary>
    private static string? CheckBlock(SaveProposalTextBlockRequest req, out string section)
    {
        // The normalised section is written to the out parameter even when the check fails;
        // callers only use it when the result is null.
        section = (req.Section ?? "").Trim().ToLowerInvariant();
        if (!DocProposalDto.Sections.Contains(section))
            return "Choose which section the text is for (Introduction, Scope of work, Exclusions, Notes, Terms & conditions, Payment terms or Validity).";
        if (string.IsNullOrWhiteSpace(req.Name)) return "Give the text a name, for example \"Standard terms of supply\".";
        // The length is measured after trimming: 80 characters pass and 81 are refused.
        if (req.Name.Trim().Length > 80) return "Keep the name under 80 characters.";
        // The bodies are measured before Clean trims them, and either one over 20000 fails the
        // whole request.
        if ((req.Body ?? "").Length > 20000 || (req.BodyAr ?? "").Length > 20000) return $"Keep the text under {20000:N0} characters.";
        // One body in either field is enough; only both blank is refused.
        if (string.IsNullOrWhiteSpace(req.Body) && string.IsNullOrWhiteSpace(req.BodyAr)) return "Write the text first.";
        return null;
    }

    public static async Task<IResult> CreateBlockAsync(SaveProposalTextBlockRequest req, NpgsqlDataSource db, RequestScope rs, CancellationToken ct)
    {
        // Validation runs before any database work, so a bad request never opens a connection.
        var invalid = CheckBlock(req, out var section);
        if (invalid is not null) return ApiErrors.Validation(invalid);

        var companyId = await rs.CompanyIdAsync(ct);
        var userId = await rs.UserIdAsync(ct);
        await using var conn = await db.OpenConnectionAsync(ct);
        // The transaction groups the name check, the default clearing and the insert. An early
        // return disposes the transaction without commit, which rolls back anything already done
        // in it.
        await using var tx = await conn.BeginTransactionAsync(ct);

        // Self is null on create, so any live block in the section with the same trimmed,
        // case-folded name counts as taken.
        if (await BlockNameTakenAsync(conn, tx, companyId, section, req.Name, null, ct))
            return ApiErrors.Validation($"A text named \"{req.Name.Trim()}\" already exists for this section. Choose another name.");

        // The other defaults in this section are cleared before the insert, which keeps at most
        // one default per section on this path.
        if (req.IsDefault == true) await ClearBlockDefaultAsync(conn, tx, companyId, section, userId, ct);

        // Body falls back to an empty string when Clean yields null, while BodyAr stays null. A
        // block with only BodyAr therefore stores "" as its body. IsActive left null is stored as
        // true.
        var id = await conn.ExecuteScalarAsync<Guid>(new CommandDefinition(
            """
            INSERT INTO proposal_text_block (company_id, section, name, body, body_ar, is_default, sort_order, is_active, updated_by)
            VALUES (@CompanyId, @Section, @Name, @Body, @BodyAr, @IsDefault, @SortOrder, COALESCE(@IsActive, true), @UserId) RETURNING id
            """,
            new { CompanyId = companyId, Section = section, Name = req.Name.Trim(), Body = Clean(req.Body) ?? "", BodyAr = Clean(req.BodyAr),
                  IsDefault = req.IsDefault == true, req.SortOrder, req.IsActive, UserId = userId },
            transaction: tx, cancellationToken: ct));

        // The commit comes before the re-read. The re-read runs on the same connection without the
        // transaction, because the transaction is finished by then.
        await tx.CommitAsync(ct);
        var created = await conn.QuerySingleAsync<ProposalTextBlockDto>(new CommandDefinition(
            BlockSelect + " AND id = @Id", new { CompanyId = companyId, Id = id }, cancellationToken: ct));
        return Results.Created($"/api/v1/proposal-blocks/{id}", created);
    }

    public static async Task<IResult> UpdateBlockAsync(Guid id, SaveProposalTextBlockRequest req, NpgsqlDataSource db, RequestScope rs, CancellationToken ct)
    {
        // The update runs the same checks as create, so a moved block must also land in a valid
        // section.
        var invalid = CheckBlock(req, out var section);
        if (invalid is not null) return ApiErrors.Validation(invalid);

        var companyId = await rs.CompanyIdAsync(ct);
        var userId = await rs.UserIdAsync(ct);
        await using var conn = await db.OpenConnectionAsync(ct);
        await using var tx = await conn.BeginTransactionAsync(ct);

        if (await BlockNameTakenAsync(conn, tx, companyId, section, req.Name, id, ct))
            return ApiErrors.Validation($"A text named \"{req.Name.Trim()}\" already exists for this section. Choose another name.");

        // The block's own id is passed as the exception, so only the other defaults in its target
        // section are cleared.
        if (req.IsDefault == true) await ClearBlockDefaultAsync(conn, tx, companyId, section, userId, ct, id);

        // An explicit IsDefault wins. When it is null, the stored flag is kept unless another live
        // default exists in the target section. Example: block A is the default in "notes" and is
        // moved to "terms", where B is already the default; A's flag drops to false. sort_order is
        // always overwritten with the request value, while a null IsActive keeps the stored one.
        var rows = await conn.ExecuteAsync(new CommandDefinition(
            """
            UPDATE proposal_text_block SET section = @Section, name = @Name, body = @Body, body_ar = @BodyAr,
                   -- a default text moved to a section that already has its own default stops being the default (one per section)
                   is_default = CASE WHEN @IsDefault IS NOT NULL THEN @IsDefault
                                     ELSE is_default AND NOT EXISTS (SELECT 1 FROM proposal_text_block o
                                         WHERE o.company_id = @CompanyId AND o.section = @Section AND o.is_default AND NOT o.is_deleted AND o.id <> @Id) END,
                   sort_order = @SortOrder, is_active = COALESCE(@IsActive, is_active), updated_by = @UserId
            WHERE id = @Id AND company_id = @CompanyId AND NOT is_deleted
            """,
            new { Id = id, CompanyId = companyId, Section = section, Name = req.Name.Trim(), Body = Clean(req.Body) ?? "", BodyAr = Clean(req.BodyAr),
                  req.IsDefault, req.SortOrder, req.IsActive, UserId = userId },
            transaction: tx, cancellationToken: ct));
        // Returning here skips the commit, so any defaults cleared above for this section are
        // rolled back with the transaction.
        if (rows == 0) return ApiErrors.NotFound("That text no longer exists - reload the list.");

        await tx.CommitAsync(ct);
        var updated = await conn.QuerySingleAsync<ProposalTextBlockDto>(new CommandDefinition(
            BlockSelect + " AND id = @Id", new { CompanyId = companyId, Id = id }, cancellationToken: ct));
        return Results.Ok(updated);
    }

    /// <summary>
    /// A single statement with no transaction. It also clears is_default and is_active, so a
    /// deleted row can never remain the default.
    /// </summary>
    public static async Task<IResult> DeleteBlockAsync(Guid id, NpgsqlDataSource db, RequestScope rs, CancellationToken ct)
    {
        var companyId = await rs.CompanyIdAsync(ct);
        var userId = await rs.UserIdAsync(ct);
        await using var conn = await db.OpenConnectionAsync(ct);
        var rows = await conn.ExecuteAsync(new CommandDefinition(
            "UPDATE proposal_text_block SET is_deleted = true, is_default = false, is_active = false, updated_by = @UserId WHERE id = @Id AND company_id = @CompanyId AND NOT is_deleted",
            new { Id = id, CompanyId = companyId, UserId = userId }, cancellationToken: ct));
        // Deleting an already deleted row matches nothing because of NOT is_deleted, so a repeat
        // delete answers not found.
        return rows == 0 ? ApiErrors.NotFound("That text no longer exists - reload the list.") : Results.Ok(new OkDto(true));
    }

    // Names are unique per section - a duplicate would leave it unclear which of two saved texts to reuse.
    private static Task<bool> BlockNameTakenAsync(NpgsqlConnection conn, NpgsqlTransaction tx, Guid companyId, string section, string? name, Guid? self, CancellationToken ct) =>
        conn.ExecuteScalarAsync<bool>(new CommandDefinition(
            """
            SELECT EXISTS (SELECT 1 FROM proposal_text_block WHERE company_id = @CompanyId AND section = @Section AND NOT is_deleted
               AND lower(btrim(name)) = lower(btrim(@Name)) AND id <> COALESCE(@Self, '00000000-0000-0000-0000-000000000000'::uuid))
            """,
            new { CompanyId = companyId, Section = section, Name = name, Self = self },
            transaction: tx, cancellationToken: ct));

    /// <summary>
    /// except comes after ct so it can stay optional. Create omits it, and update passes its own
    /// id.
    /// </summary>
    private static Task ClearBlockDefaultAsync(NpgsqlConnection conn, NpgsqlTransaction tx, Guid companyId, string section, Guid userId, CancellationToken ct, Guid? except = null) =>
        conn.ExecuteAsync(new CommandDefinition(
            """
            UPDATE proposal_text_block SET is_default = false, updated_by = @UserId
            WHERE company_id = @CompanyId AND section = @Section AND is_default AND NOT is_deleted AND id <> COALESCE(@Except, '00000000-0000-0000-0000-000000000000'::uuid)
            """,
            new { CompanyId = companyId, Section = section, UserId = userId, Except = except },
            transaction: tx, cancellationToken: ct));

    // --- Signatories ------------------------------------------------------------------------------

    public static async Task<IResult> ListSignatoriesAsync(NpgsqlDataSource db, RequestScope rs, CancellationToken ct)
    {
        // The list spans the whole company, ordered by sort_order and then name, and inactive
        // signatories are included.
        var companyId = await rs.CompanyIdAsync(ct);
        await using var conn = await db.OpenConnectionAsync(ct);
        var rows = await conn.QueryAsync<ProposalSignatoryDto>(new CommandDefinition(
            SignatorySelect + " ORDER BY sort_order, name", new { CompanyId = companyId }, cancellationToken: ct));
        return Results.Ok(rows.AsList());
    }

    /// <summary>Range-validates one signatory - returns the problem text, otherwise the decoded
    /// picture: null bytes with <c>set=false</c> mean "leave the stored picture alone", null bytes
    /// with <c>set=true</c> mean "clear it".</summary>
    private static string? CheckSignatory(SaveProposalSignatoryRequest req, out (byte[]? bytes, bool set) image)
    {
        // The starting value means "no change to the picture", so every early validation return
        // also leaves the stored picture untouched.
        image = (null, false);
        if (string.IsNullOrWhiteSpace(req.Name)) return "Write the signatory's name.";
        if (req.Name.Trim().Length > 80 || (req.NameAr ?? "").Trim().Length > 80) return "Keep the name under 80 characters.";
        if ((req.Designation ?? "").Trim().Length > 80 || (req.DesignationAr ?? "").Trim().Length > 80) return "Keep the designation under 80 characters.";
        // A missing SignatureImage field keeps the stored picture.
        if (req.SignatureImage is null) return null;

        var base64 = req.SignatureImage.Trim();
        // A present but blank string asks to clear the picture.
        if (base64.Length == 0) { image = (null, true); return null; }
        var comma = base64.IndexOf(',');
        // A data URL prefix is stripped up to the first comma. For example,
        // "data:image/png;base64,AAAA" becomes "AAAA". Without a "data:" start the whole string is
        // decoded.
        if (base64.StartsWith("data:", StringComparison.OrdinalIgnoreCase) && comma > 0) base64 = base64[(comma + 1)..];
        byte[] raw;
        // Malformed base64 throws FormatException, which becomes a validation message instead of a
        // server error.
        try { raw = Convert.FromBase64String(base64); }
        catch (FormatException) { return "The signature picture did not arrive intact. Try again."; }
        // SafeImage.Process returns null when it rejects the bytes; its reason may also be null,
        // hence the fallback text. Only its Full output is kept, and the writes label those bytes
        // image/jpeg.
        var safe = SafeImage.Process(raw, out var reason);
        if (safe is null) return reason ?? "That picture could not be used.";
        image = (safe.Full, true);
        return null;
    }

    public static async Task<IResult> CreateSignatoryAsync(SaveProposalSignatoryRequest req, NpgsqlDataSource db, RequestScope rs, CancellationToken ct)
    {
        var invalid = CheckSignatory(req, out var image);
        if (invalid is not null) return ApiErrors.Validation(invalid);

        var companyId = await rs.CompanyIdAsync(ct);
        var userId = await rs.UserIdAsync(ct);
        await using var conn = await db.OpenConnectionAsync(ct);
        await using var tx = await conn.BeginTransactionAsync(ct);

        // Signatory defaults are company-wide with no section, so setting one clears every other
        // signatory's flag.
        if (req.IsDefault == true) await ClearSignatoryDefaultAsync(conn, tx, companyId, userId, null, ct);

        // The mime type is stored only when bytes exist. On create, a cleared picture (null bytes
        // with set true) stores the same nulls as no picture.
        var id = await conn.ExecuteScalarAsync<Guid>(new CommandDefinition(
            """
            INSERT INTO proposal_signatory (company_id, name, name_ar, designation, designation_ar, signature, signature_mime, is_default, sort_order, is_active, updated_by)
            VALUES (@CompanyId, @Name, @NameAr, @Designation, @DesignationAr, @Signature, @Mime, @IsDefault, @SortOrder, COALESCE(@IsActive, true), @UserId) RETURNING id
            """,
            new { CompanyId = companyId, Name = req.Name.Trim(), NameAr = Clean(req.NameAr), Designation = Clean(req.Designation), DesignationAr = Clean(req.DesignationAr),
                  Signature = image.bytes, Mime = image.bytes is null ? null : "image/jpeg",
                  IsDefault = req.IsDefault == true, req.SortOrder, req.IsActive, UserId = userId },
            transaction: tx, cancellationToken: ct));

        await tx.CommitAsync(ct);
        var created = await conn.QuerySingleAsync<ProposalSignatoryDto>(new CommandDefinition(
            SignatorySelect + " AND id = @Id", new { CompanyId = companyId, Id = id }, cancellationToken: ct));
        return Results.Created($"/api/v1/proposal-signatories/{id}", created);
    }

    public static async Task<IResult> UpdateSignatoryAsync(Guid id, SaveProposalSignatoryRequest req, NpgsqlDataSource db, RequestScope rs, CancellationToken ct)
    {
        var invalid = CheckSignatory(req, out var image);
        if (invalid is not null) return ApiErrors.Validation(invalid);

        var companyId = await rs.CompanyIdAsync(ct);
        var userId = await rs.UserIdAsync(ct);
        await using var conn = await db.OpenConnectionAsync(ct);
        await using var tx = await conn.BeginTransactionAsync(ct);

        // The signatory's own id is excluded so only the others lose their default flag.
        if (req.IsDefault == true) await ClearSignatoryDefaultAsync(conn, tx, companyId, userId, id, ct);

        // When SetImage is false, both signature and signature_mime keep their stored values. When
        // it is true with null bytes, both are cleared. Unlike blocks, a null IsDefault simply
        // keeps the stored flag.
        var rows = await conn.ExecuteAsync(new CommandDefinition(
            """
            UPDATE proposal_signatory SET name = @Name, name_ar = @NameAr, designation = @Designation, designation_ar = @DesignationAr,
                   signature = CASE WHEN @SetImage THEN @Signature ELSE signature END,
                   signature_mime = CASE WHEN @SetImage THEN @Mime ELSE signature_mime END,
                   is_default = COALESCE(@IsDefault, is_default), sort_order = @SortOrder, is_active = COALESCE(@IsActive, is_active), updated_by = @UserId
            WHERE id = @Id AND company_id = @CompanyId AND NOT is_deleted
            """,
            new { Id = id, CompanyId = companyId, Name = req.Name.Trim(), NameAr = Clean(req.NameAr), Designation = Clean(req.Designation), DesignationAr = Clean(req.DesignationAr),
                  SetImage = image.set, Signature = image.bytes, Mime = image.bytes is null ? null : "image/jpeg",
                  req.IsDefault, req.SortOrder, req.IsActive, UserId = userId },
            transaction: tx, cancellationToken: ct));
        // Not found returns before commit, which rolls back the default clearing above.
        if (rows == 0) return ApiErrors.NotFound("That signatory no longer exists - reload the list.");

        await tx.CommitAsync(ct);
        var updated = await conn.QuerySingleAsync<ProposalSignatoryDto>(new CommandDefinition(
            SignatorySelect + " AND id = @Id", new { CompanyId = companyId, Id = id }, cancellationToken: ct));
        return Results.Ok(updated);
    }

    public static async Task<IResult> DeleteSignatoryAsync(Guid id, NpgsqlDataSource db, RequestScope rs, CancellationToken ct)
    {
        var companyId = await rs.CompanyIdAsync(ct);
        var userId = await rs.UserIdAsync(ct);
        await using var conn = await db.OpenConnectionAsync(ct);
        // The soft delete keeps the picture bytes, which SignatureAsync can still serve for
        // documents that record this signatory.
        var rows = await conn.ExecuteAsync(new CommandDefinition(
            "UPDATE proposal_signatory SET is_deleted = true, is_default = false, is_active = false, updated_by = @UserId WHERE id = @Id AND company_id = @CompanyId AND NOT is_deleted",
            new { Id = id, CompanyId = companyId, UserId = userId }, cancellationToken: ct));
        return rows == 0 ? ApiErrors.NotFound("That signatory no longer exists - reload the list.") : Results.Ok(new OkDto(true));
    }

    /// <summary>Serves the drawn signature. Readable for live signatories, and for a deleted one that
    /// the proposal of the document <paramref name="docId"/> still records (so a printed proposal keeps
    /// its signature after deleting one from the list).</summary>
    public static async Task<IResult> SignatureAsync(Guid id, Guid? docId, NpgsqlDataSource db, RequestScope rs, CancellationToken ct)
    {
        // Without a docId the EXISTS branch matches nothing, so only live signatories are served.
        var companyId = await rs.CompanyIdAsync(ct);
        await using var conn = await db.OpenConnectionAsync(ct);
        // A deleted signatory is readable only through a live document of the same company whose
        // extra.proposal.signatoryId equals this id as text. IdText comes from Guid.ToString(),
        // which gives lower-case hyphenated digits, so the stored text must be in that form to
        // match.
        const string sql = """
            SELECT s.signature, s.signature_mime FROM proposal_signatory s
            WHERE s.id = @Id AND s.company_id = @CompanyId
              AND (NOT s.is_deleted OR EXISTS (SELECT 1 FROM doc d WHERE d.id = @DocId AND d.company_id = @CompanyId AND NOT d.is_deleted
                                                AND d.extra->'proposal'->>'signatoryId' = @IdText))
            """;
        // When no row matches, QuerySingleOrDefault returns the default tuple with null bytes,
        // which falls through to not found.
        var row = await conn.QuerySingleOrDefaultAsync<(byte[]? Sig, string? Mime)>(new CommandDefinition(sql, new { Id = id, CompanyId = companyId, DocId = docId, IdText = id.ToString() }, cancellationToken: ct));
        // A stored picture with no mime type is served as image/jpeg, and a zero-length picture is
        // treated as missing.
        return row.Sig is { Length: > 0 } ? Results.File(row.Sig, row.Mime ?? "image/jpeg") : ApiErrors.NotFound("No signature picture is stored for this signatory.");
    }

    /// <summary>
    /// This is the company-wide counterpart of ClearBlockDefaultAsync, with no section filter.
    /// </summary>
    private static Task ClearSignatoryDefaultAsync(NpgsqlConnection conn, NpgsqlTransaction tx, Guid companyId, Guid userId, Guid? except, CancellationToken ct) =>
        conn.ExecuteAsync(new CommandDefinition(
            """
            UPDATE proposal_signatory SET is_default = false, updated_by = @UserId
            WHERE company_id = @CompanyId AND is_default AND NOT is_deleted AND id <> COALESCE(@Except, '00000000-0000-0000-0000-000000000000'::uuid)
            """,
            new { CompanyId = companyId, UserId = userId, Except = except },
            transaction: tx, cancellationToken: ct));

    // --- Templates --------------------------------------------------------------------------------

    private static ProposalTemplateContentDto Empty() =>
        new(null, null, null, null, null, null, null, null, null, null, null, null, null, null, null, null, null, null, null);

    /// <summary>
    /// Stored JSON that is malformed, or that is the literal null, becomes empty content. One bad
    /// row therefore still lists instead of failing the whole request.
    /// </summary>
    private static ProposalTemplateDto ToDto(TemplateRow r)
    {
        ProposalTemplateContentDto content;
        try { content = JsonSerializer.Deserialize<ProposalTemplateContentDto>(r.Content, ContentJson) ?? Empty(); }
        catch (JsonException) { content = Empty(); }
        // SectionsFilled is computed from the parsed content on every read rather than stored.
        return new(r.Id, r.Name, r.Description, content, r.PrintFormat, r.IsDefault, r.SortOrder, r.IsActive, SectionsFilled(content));
    }

    /// <summary>Whether one section carries text in either language.</summary>
    internal static bool HasText(string? en, string? ar) => !string.IsNullOrWhiteSpace(en) || !string.IsNullOrWhiteSpace(ar);

    /// <summary>The number of sections a template fills, in either language.</summary>
    internal static int SectionsFilled(ProposalTemplateContentDto c) =>
        new[] { HasText(c.Intro, c.IntroAr), HasText(c.Scope, c.ScopeAr), HasText(c.Exclusions, c.ExclusionsAr),
                HasText(c.PaymentText, c.PaymentTextAr), HasText(c.ValidityText, c.ValidityTextAr),
                HasText(c.Terms, c.TermsAr), HasText(c.Notes, c.NotesAr) }.Count(x => x);

    /// <summary>The standard format, a known quote format or the same format's Arabic twin - refused
    /// if unknown, so a template can never persist a format the register does not list.</summary>
    internal static bool IsPrintFormat(string? id)
    {
        // Blank means no format was chosen. CheckTemplate turns that into null before calling, so
        // null never reaches here from it.
        if (string.IsNullOrWhiteSpace(id)) return false;
        if (id == "standard") return true;
        // The "-arabic" suffix is matched case-sensitively and stripped before the lookup, so
        // "x-arabic" is valid exactly when "x" is an Id in QuoteFormats.All. The literal
        // "standard" is accepted outright, but "standard-arabic" passes only if QuoteFormats.All
        // lists "standard".
        var bare = id.EndsWith("-arabic", StringComparison.Ordinal) ? id[..^"-arabic".Length] : id;
        return QuoteFormats.All.Any(q => q.Id == bare);
    }

    /// <summary>One template's name, description, format and content - shared by the create and update
    /// endpoints.</summary>
    private static string? CheckTemplate(SaveProposalTemplateRequest req, bool keepContent, out ProposalTemplateContentDto content, out string? printFormat)
    {
        content = Empty();
        // A blank format becomes null, and on update that null overwrites the stored format.
        printFormat = string.IsNullOrWhiteSpace(req.PrintFormat) ? null : req.PrintFormat.Trim();
        if (string.IsNullOrWhiteSpace(req.Name)) return "Give the template a name, for example \"Supply of goods - standard\".";
        if (req.Name.Trim().Length > 80) return "Keep the name under 80 characters.";
        if ((req.Description ?? "").Trim().Length > 200) return "Keep the description under 200 characters.";
        if (printFormat is not null && !IsPrintFormat(printFormat)) return "Choose a print format from the list.";
        // When keepContent is true, the content checks are skipped and content stays Empty(). The
        // update SQL then ignores it and keeps the stored JSON.
        if (keepContent) return null;

        var raw = req.Content ?? Empty();
        // The with expression copies every field, including SignatoryId, and replaces only the
        // text fields with their cleaned values, so blank sections become null and are left out
        // when serialised.
        content = raw with
        {
            Subject = Clean(raw.Subject), Intro = Clean(raw.Intro), IntroAr = Clean(raw.IntroAr), Scope = Clean(raw.Scope), ScopeAr = Clean(raw.ScopeAr),
            Exclusions = Clean(raw.Exclusions), ExclusionsAr = Clean(raw.ExclusionsAr), PaymentText = Clean(raw.PaymentText), PaymentTextAr = Clean(raw.PaymentTextAr),
            ValidityText = Clean(raw.ValidityText), ValidityTextAr = Clean(raw.ValidityTextAr), Terms = Clean(raw.Terms), TermsAr = Clean(raw.TermsAr), Notes = Clean(raw.Notes), NotesAr = Clean(raw.NotesAr),
        };
        // Subject has its own limit of 300 characters. Each section has a limit of 20000
        // characters, measured after Clean.
        if ((content.Subject ?? "").Length > 300) return "Keep the subject under 300 characters.";
        if (new[] { content.Intro, content.IntroAr, content.Scope, content.ScopeAr, content.Exclusions, content.ExclusionsAr, content.PaymentText, content.PaymentTextAr,
                    content.ValidityText, content.ValidityTextAr, content.Terms, content.TermsAr, content.Notes, content.NotesAr }
            .Any(x => (x ?? "").Length > 20000)) return $"Keep each section under {20000:N0} characters.";
        // A subject alone is enough to save. Only content with no subject and no filled section is
        // refused.
        if (string.IsNullOrWhiteSpace(content.Subject) && SectionsFilled(content) == 0) return "Write at least one section before saving the template.";
        return null;
    }

    /// <summary>A template's signatory must still exist, unless the template being updated already
    /// records it.</summary>
    private static async Task<string?> CheckTemplateSignatoryAsync(NpgsqlConnection conn, NpgsqlTransaction tx, Guid companyId, ProposalTemplateContentDto c, Guid? self, CancellationToken ct)
    {
        // A template with no signatory needs no check.
        if (c.SignatoryId is not { } sigId) return null;
        // The second EXISTS lets an update keep a signatory that has since been deleted, provided
        // this template already stores that id. On create Self is null, so only live signatories
        // pass.
        const string sql = """
            SELECT EXISTS (SELECT 1 FROM proposal_signatory WHERE id = @Id AND company_id = @CompanyId AND NOT is_deleted)
                OR EXISTS (SELECT 1 FROM proposal_template WHERE id = @Self AND company_id = @CompanyId AND content->>'signatoryId' = @IdText)
            """;
        var exists = await conn.ExecuteScalarAsync<bool>(new CommandDefinition(sql, new { Id = sigId, CompanyId = companyId, Self = self, IdText = sigId.ToString() }, transaction: tx, cancellationToken: ct));
        return exists ? null : "The chosen signatory no longer exists - pick another one.";
    }

    public static async Task<IResult> ListTemplatesAsync(NpgsqlDataSource db, RequestScope rs, CancellationToken ct)
    {
        var companyId = await rs.CompanyIdAsync(ct);
        await using var conn = await db.OpenConnectionAsync(ct);
        var rows = await conn.QueryAsync<TemplateRow>(new CommandDefinition(
            TemplateSelect + " ORDER BY sort_order, name", new { CompanyId = companyId }, cancellationToken: ct));
        // Each row goes through ToDto, so unreadable stored content lists as empty rather than
        // failing.
        return Results.Ok(rows.Select(ToDto).ToList());
    }

    public static async Task<IResult> CreateTemplateAsync(SaveProposalTemplateRequest req, NpgsqlDataSource db, RequestScope rs, CancellationToken ct)
    {
        var invalid = CheckTemplate(req, false, out var content, out var format);
        if (invalid is not null) return ApiErrors.Validation(invalid);

        var companyId = await rs.CompanyIdAsync(ct);
        var userId = await rs.UserIdAsync(ct);
        await using var conn = await db.OpenConnectionAsync(ct);
        await using var tx = await conn.BeginTransactionAsync(ct);

        // The signatory is checked before the name, so a template with both problems reports the
        // signatory first.
        if (await CheckTemplateSignatoryAsync(conn, tx, companyId, content, null, ct) is { } sigInvalid) return ApiErrors.Validation(sigInvalid);

        // Template names are unique across the whole company, not per section.
        if (await TemplateNameTakenAsync(conn, tx, companyId, req.Name, null, ct))
            return ApiErrors.Validation($"A template named \"{req.Name.Trim()}\" already exists. Choose another name, or use Update template.");

        // ct is passed by name because the optional except parameter comes before it.
        if (req.IsDefault == true) await ClearTemplateDefaultAsync(conn, tx, companyId, userId, ct: ct);

        // The cleaned content is serialised with ContentJson and cast to jsonb in SQL.
        var id = await conn.ExecuteScalarAsync<Guid>(new CommandDefinition(
            """
            INSERT INTO proposal_template (company_id, name, description, content, print_format, is_default, sort_order, is_active, updated_by)
            VALUES (@CompanyId, @Name, @Description, @Content::jsonb, @PrintFormat, @IsDefault, @SortOrder, COALESCE(@IsActive, true), @UserId) RETURNING id
            """,
            new { CompanyId = companyId, Name = req.Name.Trim(), Description = Clean(req.Description), Content = JsonSerializer.Serialize(content, ContentJson), PrintFormat = format,
                  IsDefault = req.IsDefault == true, req.SortOrder, req.IsActive, UserId = userId },
            transaction: tx, cancellationToken: ct));

        await tx.CommitAsync(ct);
        var created = await conn.QuerySingleAsync<TemplateRow>(new CommandDefinition(
            TemplateSelect + " AND id = @Id", new { CompanyId = companyId, Id = id }, cancellationToken: ct));
        return Results.Created($"/api/v1/proposal-templates/{id}", ToDto(created));
    }

    /// <summary>No content in the request means "keep the stored content".</summary>
    public static async Task<IResult> UpdateTemplateAsync(Guid id, SaveProposalTemplateRequest req, NpgsqlDataSource db, RequestScope rs, CancellationToken ct)
    {
        // A missing Content field means "keep the stored content". An empty object is not the
        // same: it goes through validation and is refused as having no section.
        var keepContent = req.Content is null;
        var invalid = CheckTemplate(req, keepContent, out var content, out var format);
        if (invalid is not null) return ApiErrors.Validation(invalid);

        var companyId = await rs.CompanyIdAsync(ct);
        var userId = await rs.UserIdAsync(ct);
        await using var conn = await db.OpenConnectionAsync(ct);
        await using var tx = await conn.BeginTransactionAsync(ct);

        // When the content is kept, the signatory check is skipped, since the stored signatory is
        // not being changed by this request.
        if (!keepContent && await CheckTemplateSignatoryAsync(conn, tx, companyId, content, id, ct) is { } sigInvalid) return ApiErrors.Validation(sigInvalid);

        if (await TemplateNameTakenAsync(conn, tx, companyId, req.Name, id, ct))
            return ApiErrors.Validation($"A template named \"{req.Name.Trim()}\" already exists. Choose another name.");

        if (req.IsDefault == true) await ClearTemplateDefaultAsync(conn, tx, companyId, userId, id, ct);

        // The serialised Empty() content is still sent, but KeepContent makes the CASE ignore it.
        // Name, description and print_format are always overwritten, while a null IsDefault or
        // IsActive keeps the stored value.
        var rows = await conn.ExecuteAsync(new CommandDefinition(
            """
            UPDATE proposal_template SET name = @Name, description = @Description,
                   content = CASE WHEN @KeepContent THEN content ELSE @Content::jsonb END,
                   print_format = @PrintFormat,
                   is_default = COALESCE(@IsDefault, is_default), sort_order = @SortOrder, is_active = COALESCE(@IsActive, is_active), updated_by = @UserId
            WHERE id = @Id AND company_id = @CompanyId AND NOT is_deleted
            """,
            new { Id = id, CompanyId = companyId, Name = req.Name.Trim(), Description = Clean(req.Description), KeepContent = keepContent, Content = JsonSerializer.Serialize(content, ContentJson), PrintFormat = format,
                  req.IsDefault, req.SortOrder, req.IsActive, UserId = userId },
            transaction: tx, cancellationToken: ct));
        // Not found returns before commit, which rolls back any default clearing done above.
        if (rows == 0) return ApiErrors.NotFound("That template no longer exists - reload the list.");

        await tx.CommitAsync(ct);
        var updated = await conn.QuerySingleAsync<TemplateRow>(new CommandDefinition(
            TemplateSelect + " AND id = @Id", new { CompanyId = companyId, Id = id }, cancellationToken: ct));
        return Results.Ok(ToDto(updated));
    }

    public static async Task<IResult> DeleteTemplateAsync(Guid id, NpgsqlDataSource db, RequestScope rs, CancellationToken ct)
    {
        var companyId = await rs.CompanyIdAsync(ct);
        var userId = await rs.UserIdAsync(ct);
        await using var conn = await db.OpenConnectionAsync(ct);
        // The soft delete also clears the default and active flags, as it does for blocks and
        // signatories.
        var rows = await conn.ExecuteAsync(new CommandDefinition(
            "UPDATE proposal_template SET is_deleted = true, is_default = false, is_active = false, updated_by = @UserId WHERE id = @Id AND company_id = @CompanyId AND NOT is_deleted",
            new { Id = id, CompanyId = companyId, UserId = userId }, cancellationToken: ct));
        return rows == 0 ? ApiErrors.NotFound("That template no longer exists - reload the list.") : Results.Ok(new OkDto(true));
    }

    /// <summary>
    /// The same trimmed, case-insensitive match as BlockNameTakenAsync, but across all of the
    /// company's live templates.
    /// </summary>
    private static Task<bool> TemplateNameTakenAsync(NpgsqlConnection conn, NpgsqlTransaction tx, Guid companyId, string? name, Guid? self, CancellationToken ct) =>
        conn.ExecuteScalarAsync<bool>(new CommandDefinition(
            """
            SELECT EXISTS (SELECT 1 FROM proposal_template WHERE company_id = @CompanyId AND NOT is_deleted
               AND lower(btrim(name)) = lower(btrim(@Name)) AND id <> COALESCE(@Self, '00000000-0000-0000-0000-000000000000'::uuid))
            """,
            new { CompanyId = companyId, Name = name, Self = self },
            transaction: tx, cancellationToken: ct));

    /// <summary>
    /// Templates have one company-wide default. An update passes its own id so that it is not
    /// cleared.
    /// </summary>
    private static Task ClearTemplateDefaultAsync(NpgsqlConnection conn, NpgsqlTransaction tx, Guid companyId, Guid userId, Guid? except = null, CancellationToken ct = default) =>
        conn.ExecuteAsync(new CommandDefinition(
            """
            UPDATE proposal_template SET is_default = false, updated_by = @UserId
            WHERE company_id = @CompanyId AND is_default AND NOT is_deleted AND id <> COALESCE(@Except, '00000000-0000-0000-0000-000000000000'::uuid)
            """,
            new { CompanyId = companyId, UserId = userId, Except = except },
            transaction: tx, cancellationToken: ct));

    // --- Settings (the proposal tab setting, in the generic key-value store) ----------------------

    /// <summary>The stored value is an object with the single boolean <c>showTab</c>; a missing or
    /// unreadable row reads as false.</summary>
    public static async Task<IResult> GetSettingsAsync(NpgsqlDataSource db, RequestScope rs, CancellationToken ct)
    {
        var companyId = await rs.CompanyIdAsync(ct);
        await using var conn = await db.OpenConnectionAsync(ct);
        // ExecuteScalar gives null when no live row exists, and that leaves the default in place.
        var value = await conn.ExecuteScalarAsync<string?>(new CommandDefinition(
            "SELECT value::text FROM app_setting WHERE company_id = @CompanyId AND key = @Key AND NOT is_deleted",
            new { CompanyId = companyId, Key = SettingsKey }, cancellationToken: ct));

        var showTab = ShowTabDefault;
        if (!string.IsNullOrWhiteSpace(value))
        {
            try
            {
                using var doc = JsonDocument.Parse(value);
                // Only a JSON true or false is accepted. A string such as "true", or a value that
                // is not an object, leaves the default.
                if (doc.RootElement.ValueKind == JsonValueKind.Object && doc.RootElement.TryGetProperty("showTab", out var v) && v.ValueKind is JsonValueKind.True or JsonValueKind.False)
                    showTab = v.GetBoolean();
            }
            catch (JsonException) { /* unreadable stored value - serve the default rather than fail the screen */ }
        }
        return Results.Ok(new ProposalSettingsDto(showTab));
    }

    /// <summary>
    /// Only ShowTab from the request is stored, and the same request object is echoed back as the
    /// response.
    /// </summary>
    public static async Task<IResult> SaveSettingsAsync(ProposalSettingsDto req, NpgsqlDataSource db, RequestScope rs, CancellationToken ct)
    {
        var companyId = await rs.CompanyIdAsync(ct);
        var userId = await rs.UserIdAsync(ct);
        await using var conn = await db.OpenConnectionAsync(ct);
        // The upsert also sets is_deleted back to false, so saving revives a soft-deleted row
        // rather than failing on the unique key.
        await conn.ExecuteAsync(new CommandDefinition(
            // Upsert - the first save creates the row.
            """
            INSERT INTO app_setting (company_id, key, value, updated_by) VALUES (@CompanyId, @Key, @Value::jsonb, @UserId)
            ON CONFLICT (company_id, key) DO UPDATE SET value = EXCLUDED.value, updated_by = EXCLUDED.updated_by, is_deleted = false
            """,
            new { CompanyId = companyId, Key = SettingsKey, Value = JsonSerializer.Serialize(new { showTab = req.ShowTab }), UserId = userId },
            cancellationToken: ct));
        return Results.Ok(req);
    }

    /// <summary>
    /// Normalises line endings and then trims; an empty or whitespace-only result becomes null.
    /// Example: " a\r\nb " becomes "a\nb". A lone "\r" is not converted.
    /// </summary>
    private static string? Clean(string? v)
    {
        if (v is null) return null;
        var x = v.Replace("\r\n", "\n").Trim();
        return x.Length == 0 ? null : x;
    }

    /// <summary>
    /// Raw row for templates, with the JSON content still as text; ToDto turns it into the API
    /// shape. Dapper fills it through the TemplateSelect aliases.
    /// </summary>
    private sealed record TemplateRow(Guid Id, string Name, string? Description, string Content, string? PrintFormat, bool IsDefault, int SortOrder, bool IsActive);
}
