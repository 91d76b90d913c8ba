/*
 * Serves the template-library HTTP endpoints against the PostgreSQL table `print_template` using
 * Dapper, with each handler first resolving the caller's company from the request scope. Reads
 * return rows visible to that company. Each write opens one transaction and locks its target row
 * with FOR UPDATE. It then checks the feature gate for the row's kind and either changes a
 * company-owned row in place or, when the row has no owning company, writes a company copy
 * instead. Writes commit before re-reading the saved row through the shared row query, so
 * responses show committed state. Kind and document type are trimmed and upper-cased before they
 * are checked, used as filters or stored, so " label" and "LABEL" count as one value.
 */
using Dapper;
using Npgsql;
using Talroria.Contracts;
using Talroria.Edge.Printing;

namespace Talroria.Edge.Api;

/// <summary>
/// Document and label templates — the customer's on-prem design library.
///
/// Custom templates are rows in <c>print_template</c> owned by the site's own company.
/// The standard Talroria templates are seeded rows in the same table with <c>company_id IS NULL</c>; they
/// are never edited in place, so saving or defaulting one writes a copy owned by the caller's company.
///
/// Updating a copy increments <see cref="TemplateRowDto.Version"/> and stamps <c>updated_by</c>;
/// where the caller sent the version it had in hand, a mismatch is a conflict rather
/// than a silent overwrite.
/// </summary>
public static partial class TemplatesApi
{
    // GET /api/v1/templates?kind=&docType=  — the library, always with overrides merged in.

    public static async Task<IResult> ListAsync(string? kind, string? docType,
        NpgsqlDataSource db, RequestScope scope, CancellationToken ct)
    {
        // A null kindFilter means no kind clause is appended, so a blank or whitespace-only kind
        // is treated as no filter rather than as an error.
        string? kindFilter = null;
        if (!string.IsNullOrWhiteSpace(kind))
        {
            // Normalising happens before the check, so " label" passes as LABEL, while a value
            // such as "SHEET" returns a validation error before any database work.
            kindFilter = kind.Trim().ToUpperInvariant();
            if (kindFilter is not ("DOCUMENT" or "LABEL"))
                return ApiErrors.Validation("kind must be DOCUMENT or LABEL.");
        }
        // Document type has no allowed-value check here, so an unknown value simply matches no
        // rows.
        var docTypeFilter = string.IsNullOrWhiteSpace(docType) ? null : docType.Trim().ToUpperInvariant();

        // This company id is bound as @CompanyId in every run of the row query below, including
        // the retry.
        var companyId = await scope.CompanyIdAsync(ct);
        // Top up any stock template a mid-life upgrade added under an existing tenant.
        await EnsureStockTemplatesAsync(db, ct);
        // The seeding call above is given the data source, not this connection, so this handler's
        // own connection opens only after seeding has returned.
        await using var conn = await db.OpenConnectionAsync(ct);

        // The filters are appended as AND clauses, so the row query text must end in a WHERE
        // clause they can extend; their values stay bound parameters. Rows are ordered by kind,
        // then document type with type-less rows last, then the default first within each group,
        // then by name.
        var sql = SelectRow(hideShadowed: true)
            + (kindFilter is null ? "" : "\n  AND t.kind = @Kind")
            + (docTypeFilter is null ? "" : "\n  AND t.doc_type = @DocType")
            + "\nORDER BY t.kind, t.doc_type NULLS LAST, IsDefault DESC, t.name";

        // The same parameter object serves both runs; a null Kind or DocType goes unused because
        // its clause was left out of the SQL.
        var rows = (await conn.QueryAsync<Row>(new CommandDefinition(
            sql, new { CompanyId = companyId, Kind = kindFilter, DocType = docTypeFilter }, cancellationToken: ct))).AsList();

        // An unfiltered library that comes back empty means the seed flag is stale: clear it and
        // seed again, otherwise the library would stay empty until a process restart.
        if (rows.Count == 0 && kindFilter is null && docTypeFilter is null)
        {
            ForgetStockTemplateSeed();
            await EnsureStockTemplatesAsync(db, ct);
            // The retry reuses the open connection and the same SQL; if it still finds nothing,
            // the empty list is returned without another attempt.
            rows = (await conn.QueryAsync<Row>(new CommandDefinition(
                sql, new { CompanyId = companyId, Kind = kindFilter, DocType = docTypeFilter }, cancellationToken: ct))).AsList();
        }

        // The list entries carry no layout, so a caller must fetch a single template by id to get
        // one.
        return Results.Ok(rows.Select(r => new TemplateRowDto(
            r.Id, r.Kind, r.DocType, r.Name, r.IsDefault, r.Version, r.IsSystem, r.OverridesStandard,
            r.UpdatedAt)).ToList());
    }

    // GET /api/v1/templates/{id}  — one template, layout included.

    public static async Task<IResult> GetAsync(Guid id, NpgsqlDataSource db, RequestScope scope, CancellationToken ct)
    {
        var companyId = await scope.CompanyIdAsync(ct);
        await using var conn = await db.OpenConnectionAsync(ct);

        // A null result covers both an unknown id and a row the row query does not return for this
        // company, and both map to the same Gone result.
        var row = await conn.QuerySingleOrDefaultAsync<Row>(new CommandDefinition(
            SelectRow(hideShadowed: false) + "\n  AND t.id = @Id",
            new { CompanyId = companyId, Id = id }, cancellationToken: ct));
        if (row is null) return Gone(id);

        // A standard template resolves its brand through the site's theme, so the picker preview
        // shows the colours the next print will actually use. Copies keep the exact artwork their
        // designer saved.
        if (row.IsSystem && !string.IsNullOrWhiteSpace(row.LayoutJson))
            row.LayoutJson = await BrandTheme.ApplyAsync(conn, companyId, row.LayoutJson, isStandard: true, ct);

        // Only the response is themed; the stored layout of a standard row is left as it is, and
        // company copies are returned exactly as saved.
        return Results.Ok(ToDto(row));
    }

    // POST /api/v1/templates  — a fresh copy; the seeded standard rows are never touched.

    public static async Task<IResult> CreateAsync(CreateTemplateRequest req, IEntitlements ent,
        NpgsqlDataSource db, RequestScope scope, CancellationToken ct)
    {
        // A missing kind becomes null and fails the pattern below, so it gets the same validation
        // error as a wrong kind.
        var kindNorm = req.Kind?.Trim().ToUpperInvariant();
        if (kindNorm is not ("DOCUMENT" or "LABEL"))
            return ApiErrors.Validation("kind must be DOCUMENT or LABEL.");

        // The gate is checked before the name, so a caller without the feature gets the gate
        // response even when other fields are also invalid.
        var gate = ApiErrors.FeatureGate(ent, FeatureFor(kindNorm));
        if (gate is not null) return gate;
        if (string.IsNullOrWhiteSpace(req.Name))
            return ApiErrors.Validation("Give the template a name before saving.");

        var docTypeNorm = string.IsNullOrWhiteSpace(req.DocType) ? null : req.DocType.Trim().ToUpperInvariant();
        // Document type is checked against the kind before the layout is examined.
        var kindError = ValidateTemplateDocType(kindNorm, docTypeNorm);
        if (kindError is not null) return ApiErrors.Validation(kindError);

        // Layout checks run before the connection is opened, so a rejected layout costs no
        // database work.
        var reject = Reject(kindNorm, docTypeNorm, req.Layout, null);
        if (reject is not null) return reject;

        var companyId = await scope.CompanyIdAsync(ct);
        var userId = await scope.UserIdAsync(ct);
        await using var conn = await db.OpenConnectionAsync(ct);
        await using var tx = await conn.BeginTransactionAsync(ct);

        // Returning here disposes the transaction without a commit, so nothing from this request
        // is kept. Null is passed as the id to exclude because the new row has no id yet; the
        // in-place rename passes its own id there.
        if (await NameTakenAsync(conn, tx, companyId, kindNorm, docTypeNorm, req.Name, null, ct))
            return NameTaken(req.Name);

        // Existing defaults for this kind and document type are cleared only when the new row is
        // to become the default, and this happens in the same transaction as the insert.
        if (req.IsDefault) await ClearDefaultsAsync(conn, tx, companyId, kindNorm, docTypeNorm, userId, ct);

        // New rows always start at version 1 and store the trimmed name. The layout goes in as raw
        // JSON text cast to jsonb.
        var newId = await conn.ExecuteScalarAsync<Guid>(new CommandDefinition(
            """
            INSERT INTO print_template (company_id, doc_type, kind, name, layout, is_default, version, updated_by)
            VALUES (@CompanyId, @DocType, @Kind, @Name, @Layout::jsonb, @IsDefault, 1, @UserId)
            RETURNING id
            """,
            new
            {
                CompanyId = companyId,
                DocType = docTypeNorm,
                Kind = kindNorm,
                Name = req.Name.Trim(),
                Layout = req.Layout.GetRawText(),
                req.IsDefault,
                UserId = userId,
            },
            transaction: tx, cancellationToken: ct));

        await tx.CommitAsync(ct);

        // QuerySingleAsync throws rather than returning null, so a committed row the row query
        // cannot see surfaces as an exception, not as an empty 201.
        var saved = await conn.QuerySingleAsync<Row>(new CommandDefinition(
            SelectRow(hideShadowed: false) + "\n  AND t.id = @Id",
            new { CompanyId = companyId, Id = newId }, cancellationToken: ct));
        // The Location header points at the single-template endpoint for the new id.
        return Results.Created($"/api/v1/templates/{newId}", ToDto(saved));
    }

    // PUT /api/v1/templates/{id}  — edit a site copy in place; against a standard row this *is*
    // "Save as my copy": the caller's own copy is written and the standard it was
    // opened from is left untouched.

    public static async Task<IResult> UpdateAsync(Guid id, UpdateTemplateRequest req, IEntitlements ent,
        NpgsqlDataSource db, RequestScope scope, CancellationToken ct)
    {
        // Only the name is checked before the database is touched. Kind and document type always
        // come from the stored row, so an edit can never move a template to another kind.
        if (string.IsNullOrWhiteSpace(req.Name))
            return ApiErrors.Validation("Give the template a name before saving.");

        var companyId = await scope.CompanyIdAsync(ct);
        var userId = await scope.UserIdAsync(ct);
        await using var conn = await db.OpenConnectionAsync(ct);
        await using var tx = await conn.BeginTransactionAsync(ct);

        // FOR UPDATE serialises a racing edit against the version check.
        var cur = await conn.QuerySingleOrDefaultAsync<Existing>(new CommandDefinition(
            """
            SELECT id AS Id, company_id AS OwnerCompanyId, kind AS Kind, doc_type AS DocType, name AS Name,
                   version AS Version, is_default AS IsDefault
            FROM print_template
            WHERE id = @Id AND NOT is_deleted AND (company_id IS NULL OR company_id = @CompanyId)
            FOR UPDATE
            """,
            new { Id = id, CompanyId = companyId }, transaction: tx, cancellationToken: ct));
        // A missing, deleted or other-company row all return the same Gone result. Returning
        // disposes the transaction and releases the lock.
        if (cur is null) return Gone(id);

        var gate = ApiErrors.FeatureGate(ent, FeatureFor(cur.Kind));
        if (gate is not null) return gate;

        // The layout is checked against the stored kind and document type, not against anything in
        // the request.
        var reject = Reject(cur.Kind, cur.DocType, req.Layout, null);
        if (reject is not null) return reject;

        // The trimmed name is used for every comparison and for the stored value.
        var newName = req.Name.Trim();
        Guid savedId;

        if (cur.OwnerCompanyId is null)
        {
            // Editing a standard template always writes the caller's own copy. Resaving
            // it under its own name refreshes the copy rather than stacking a second one with the same
            // content — without this, "Save as my copy" twice leaves two identical rows, both tagged
            // Standard, forever.
            var sameName = string.Equals(newName, cur.Name, StringComparison.OrdinalIgnoreCase);
            // A lookup for an existing company copy happens only when the name is unchanged,
            // compared case-insensitively; a renamed save always inserts a new row.
            var copyId = sameName
                ? await conn.ExecuteScalarAsync<Guid?>(new CommandDefinition(
                    """
                    SELECT id FROM print_template
                    WHERE company_id = @CompanyId AND kind = @Kind AND doc_type IS NOT DISTINCT FROM @DocType
                      AND lower(name) = lower(@Name) AND NOT is_deleted
                    """,
                    new { CompanyId = companyId, cur.Kind, cur.DocType, Name = newName }, transaction: tx, cancellationToken: ct))
                : null;

            // When a copy already exists, it keeps its name and default flag; only the layout,
            // version and updater change, and savedId points at that copy rather than at the
            // standard. A caller who sent ExpectedVersion loaded the standard, not the copy saved
            // since, so the save is refused rather than overwrite it.
            if (copyId is { } cid)
            {
                if (req.ExpectedVersion is { } sv)
                    return Conflict(newName, await conn.ExecuteScalarAsync<int>(new CommandDefinition(
                        "SELECT version FROM print_template WHERE id = @Id", new { Id = cid }, transaction: tx, cancellationToken: ct)), sv);
                await conn.ExecuteAsync(new CommandDefinition(
                    "UPDATE print_template SET layout = @Layout::jsonb, version = version + 1, updated_by = @UserId WHERE id = @Id",
                    new { Id = cid, Layout = req.Layout.GetRawText(), UserId = userId }, transaction: tx, cancellationToken: ct));
                savedId = cid;
            }
            else
            {
                // With the same name, the lookup above has already found no live company row of
                // that name, so the duplicate check is needed only for a new name.
                if (!sameName && await NameTakenAsync(conn, tx, companyId, cur.Kind, cur.DocType, newName, null, ct))
                    return NameTaken(newName);

                // For example, resaving the default standard "Invoice" as "Invoice" when the
                // company has no default of its own gives a copy that becomes the default. Saving
                // it as "Invoice B", or when a company default already exists, gives a non-default
                // copy.
                var makeDefault = sameName && cur.IsDefault && !await CompanyHasDefaultAsync(conn, tx, companyId, cur.Kind, cur.DocType, ct);
                if (makeDefault) await ClearDefaultsAsync(conn, tx, companyId, cur.Kind, cur.DocType, userId, ct);

                savedId = await conn.ExecuteScalarAsync<Guid>(new CommandDefinition(
                    """
                    INSERT INTO print_template (company_id, doc_type, kind, name, layout, is_default, version, updated_by)
                    VALUES (@CompanyId, @DocType, @Kind, @Name, @Layout::jsonb, @IsDefault, 1, @UserId)
                    RETURNING id
                    """,
                    new
                    {
                        CompanyId = companyId,
                        DocType = cur.DocType,
                        Kind = cur.Kind,
                        Name = newName,
                        Layout = req.Layout.GetRawText(),
                        IsDefault = makeDefault,
                        UserId = userId,
                    },
                    transaction: tx, cancellationToken: ct));
            }
        }
        else
        {
            // The version check applies only when the caller sent ExpectedVersion. For example, a
            // caller holding version 3 while the locked row is at 4 gets a conflict, and nothing
            // is written.
            if (req.ExpectedVersion is { } v && v != cur.Version)
                return Conflict(cur.Name, cur.Version, v);

            // The rename check excludes this row's own id. A case-only change such as "invoice" to
            // "Invoice" skips the check entirely.
            if (!string.Equals(newName, cur.Name, StringComparison.OrdinalIgnoreCase)
                && await NameTakenAsync(conn, tx, companyId, cur.Kind, cur.DocType, newName, id, ct))
                return NameTaken(newName);

            // The name, layout and version change together, so a successful edit of version 4
            // leaves version 5 for the next caller's ExpectedVersion.
            await conn.ExecuteAsync(new CommandDefinition(
                """
                UPDATE print_template
                SET name = @Name, layout = @Layout::jsonb, version = version + 1, updated_by = @UserId
                WHERE id = @Id AND NOT is_deleted
                """,
                new { Id = id, Name = newName, Layout = req.Layout.GetRawText(), UserId = userId },
                transaction: tx, cancellationToken: ct));
            savedId = id;
        }

        // The commit releases the row lock taken by FOR UPDATE; the read-back below runs outside
        // the transaction.
        await tx.CommitAsync(ct);

        // savedId is either this row, an existing copy, or the newly inserted copy, so the
        // response can carry a different id from the one in the route.
        var saved = await conn.QuerySingleAsync<Row>(new CommandDefinition(
            SelectRow(hideShadowed: false) + "\n  AND t.id = @Id",
            new { CompanyId = companyId, Id = savedId }, cancellationToken: ct));
        return Results.Ok(ToDto(saved));
    }

    // DELETE /api/v1/templates/{id}  — a standard template can't be deleted; a
    // copied one is removed, and the standard it was copied from, if any, is reported back.

    public static async Task<IResult> DeleteAsync(Guid id, IEntitlements ent,
        NpgsqlDataSource db, RequestScope scope, CancellationToken ct)
    {
        // Deleting follows the same lock-then-gate order as editing, so the row cannot change
        // between the check and the soft delete.
        var companyId = await scope.CompanyIdAsync(ct);
        var userId = await scope.UserIdAsync(ct);
        await using var conn = await db.OpenConnectionAsync(ct);
        await using var tx = await conn.BeginTransactionAsync(ct);

        var cur = await conn.QuerySingleOrDefaultAsync<Existing>(new CommandDefinition(
            """
            SELECT id AS Id, company_id AS OwnerCompanyId, kind AS Kind, doc_type AS DocType, name AS Name,
                   version AS Version, is_default AS IsDefault
            FROM print_template
            WHERE id = @Id AND NOT is_deleted AND (company_id IS NULL OR company_id = @CompanyId)
            FOR UPDATE
            """,
            new { Id = id, CompanyId = companyId }, transaction: tx, cancellationToken: ct));
        if (cur is null) return Gone(id);

        var gate = ApiErrors.FeatureGate(ent, FeatureFor(cur.Kind));
        if (gate is not null) return gate;

        // Standard rows are refused before anything is written. The returned error disposes the
        // transaction, so the lock is released without a commit.
        if (cur.OwnerCompanyId is null)
            return ApiErrors.Conflict("TEMPLATE_STANDARD",
                "This is a standard template that ships with Talroria, so it can't be deleted. Open it and save "
                + "to make your own copy, or use Duplicate.");

        // This is a soft delete, and it also drops the default flag, so a deleted row never
        // remains the company default.
        await conn.ExecuteAsync(new CommandDefinition(
            "UPDATE print_template SET is_deleted = true, is_default = false, updated_by = @UserId WHERE id = @Id",
            new { Id = id, UserId = userId }, transaction: tx, cancellationToken: ct));

        // The standard this copy was taken from, if any — the UI then says it reverts to standard.
        var standardId = await conn.ExecuteScalarAsync<Guid?>(new CommandDefinition(
            """
            SELECT id FROM print_template
            WHERE company_id IS NULL AND kind = @Kind AND doc_type IS NOT DISTINCT FROM @DocType
              AND name = @Name AND NOT is_deleted
            """,
            new { cur.Kind, cur.DocType, cur.Name }, transaction: tx, cancellationToken: ct));

        // The standard lookup above runs after the soft delete inside the same transaction. It
        // matches on kind, document type and exact name.
        await tx.CommitAsync(ct);

        // standardId is null when no live standard row matches, and RestoredStandard is derived
        // from that same value.
        return Results.Ok(new DeleteTemplateResultDto(id, RestoredStandard: standardId is not null, standardId));
    }

    // POST /api/v1/templates/{id}/default  — mark it the (kind, docType) default. Defaults are
    // per company, so marking a standard one copies it in first and marks the copy.

    public static async Task<IResult> SetDefaultAsync(Guid id, IEntitlements ent,
        NpgsqlDataSource db, RequestScope scope, CancellationToken ct)
    {
        // Setting a default uses the same locked read as edit and delete, so two racing requests
        // for one template cannot both copy it.
        var companyId = await scope.CompanyIdAsync(ct);
        var userId = await scope.UserIdAsync(ct);
        await using var conn = await db.OpenConnectionAsync(ct);
        await using var tx = await conn.BeginTransactionAsync(ct);

        var cur = await conn.QuerySingleOrDefaultAsync<Existing>(new CommandDefinition(
            """
            SELECT id AS Id, company_id AS OwnerCompanyId, kind AS Kind, doc_type AS DocType, name AS Name,
                   version AS Version, is_default AS IsDefault
            FROM print_template
            WHERE id = @Id AND NOT is_deleted AND (company_id IS NULL OR company_id = @CompanyId)
            FOR UPDATE
            """,
            new { Id = id, CompanyId = companyId }, transaction: tx, cancellationToken: ct));
        if (cur is null) return Gone(id);

        var gate = ApiErrors.FeatureGate(ent, FeatureFor(cur.Kind));
        if (gate is not null) return gate;

        // targetId starts as the requested row and is replaced only when that row is a standard
        // one.
        var targetId = id;
        if (cur.OwnerCompanyId is null)
        {
            // If the caller already has this exact standard saved as their own copy (the same name),
            // that copy is the one to flip — copying a second one would leave two indistinguishable
            // rows on the page.
            var existingCopy = await conn.ExecuteScalarAsync<Guid?>(new CommandDefinition(
                """
                SELECT id FROM print_template
                WHERE company_id = @CompanyId AND kind = @Kind AND doc_type IS NOT DISTINCT FROM @DocType
                  AND lower(name) = lower(@Name) AND NOT is_deleted
                """,
                new { CompanyId = companyId, cur.Kind, cur.DocType, cur.Name }, transaction: tx, cancellationToken: ct));

            // The matching copy is found by case-insensitive name within the same kind and
            // document type, as in the update path.
            if (existingCopy is { } ec) targetId = ec;
            else
            {
                // Already the default and no company default overrides it: leave it alone rather
                // than stack a copy.
                if (cur.IsDefault && !await CompanyHasDefaultAsync(conn, tx, companyId, cur.Kind, cur.DocType, ct))
                {
                    // This commit only ends the locked read, since nothing was written; the
                    // standard row is returned unchanged with its own id.
                    await tx.CommitAsync(ct);
                    var saved = await LoadAsync(conn, companyId, id, ct);
                    return Results.Ok(ToDto(saved));
                }

                // The copy is made with INSERT … SELECT, so its layout comes from the stored
                // standard row, not from the request. It is inserted as non-default and marked
                // default below.
                targetId = await conn.ExecuteScalarAsync<Guid>(new CommandDefinition(
                    """
                    INSERT INTO print_template (company_id, doc_type, kind, name, layout, is_default, version, updated_by)
                    SELECT @CompanyId, doc_type, kind, name, layout, false, 1, @UserId
                    FROM print_template WHERE id = @Id
                    RETURNING id
                    """,
                    new { CompanyId = companyId, UserId = userId, Id = id },
                    transaction: tx, cancellationToken: ct));
            }
        }

        // This runs for all three targets: the caller's own row, an existing copy, or the fresh
        // copy. The target is set after the clear, so it always ends up marked default.
        await ClearDefaultsAsync(conn, tx, companyId, cur.Kind, cur.DocType, userId, ct);
        await conn.ExecuteAsync(new CommandDefinition(
            "UPDATE print_template SET is_default = true, updated_by = @UserId WHERE id = @Id",
            new { Id = targetId, UserId = userId }, transaction: tx, cancellationToken: ct));

        await tx.CommitAsync(ct);
        // The response describes targetId, which can differ from the id in the route when a
        // standard template was requested.
        var chosen = await LoadAsync(conn, companyId, targetId, ct);
        return Results.Ok(ToDto(chosen));
    }

    // POST /api/v1/templates/validate  — the lint the editor runs before saving.
    // A 200 with problems is a result, not an error: the document still parses, the report
    // just would not — and the editor wants to show both layers of that.

    public static async Task<IResult> ValidateAsync(ValidateTemplateRequest req, NpgsqlDataSource db,
        RequestScope scope, CancellationToken ct)
    {
        // Validation writes nothing, so it opens no transaction and locks no row.
        var kindNorm = req.Kind?.Trim().ToUpperInvariant();
        if (kindNorm is not ("DOCUMENT" or "LABEL"))
            return ApiErrors.Validation("kind must be DOCUMENT or LABEL.");

        var docTypeNorm = string.IsNullOrWhiteSpace(req.DocType) ? null : req.DocType.Trim().ToUpperInvariant();
        var kindError = ValidateTemplateDocType(kindNorm, docTypeNorm);
        if (kindError is not null) return ApiErrors.Validation(kindError);

        // Bound to THIS tenant's custom fields — another company's definitions are no pass here.
        var customKeys = await CustomKeysAsync(db, scope, kindNorm, docTypeNorm, ct);

        // The lint receives the normalised kind and document type together with this company's
        // custom field keys.
        var problems = TemplateValidator.Validate(kindNorm, docTypeNorm, req.Layout, customKeys);

        // Ok is false only when some problem has a severity of exactly "error"; an empty
        // list, or one with only other severities, counts as valid.
        return Results.Ok(new TemplateValidationDto(
            Ok: !problems.Any(p => p.Severity == "error"),
            Problems: problems));
    }
}
