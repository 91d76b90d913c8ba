/*
 * Serves the Bank module's cheque endpoints over Npgsql and Dapper: create, read, update and
 * delete for per-company cheque print layouts, a combined list of printable PDC and payment
 * cheques, server-side amount-in-words, and a print log that only grows. Every public handler
 * first checks the Bank feature gate and then resolves the company from the request scope. Format,
 * log, PDC and document queries are filtered by that company and by the soft-delete flag. Format
 * writes run in one transaction, so clearing an older default, the name check and the insert or
 * update commit together. Logging a print checks the request, matches it against its PDC or
 * payment record, takes a per-cheque advisory lock, counts earlier prints to decide whether a
 * reason is needed, inserts the row, and writes an audit entry after the commit.
 */
using System.Data.Common;
using Dapper;
using Npgsql;
using Talroria.Contracts;
using Talroria.Edge.Domain;
using Talroria.Edge.Printing;
using Talroria.Edge.Security;

namespace Talroria.Edge.Api;

/// <summary>
/// The Bank module's cheque endpoints.
///
/// Three areas, all behind the Bank module gate: the per-bank-account cheque FORMATS (the measured positions
/// of every printed item on the chosen leaf); the PRINT LOG (one row per cheque printed, reprints with their
/// reason, calibration runs — a written cheque cannot be un-printed, so the log is the trail); and the cheque
/// WORDS (the amount in words, server-side from the currency's subunit).
///
/// PDC and payment cheques are identified on the print log by source, and a second print of the same cheque
/// is refused unless the operator gives the REASON (which the log keeps). A PDC cheque cannot be printed once
/// it is cancelled.
/// </summary>
public static class ChequeApi
{
    /// <summary>One format row for display, with its bank account's code and name.</summary>
    private const string SelectFormat =
        """
        SELECT f.id AS Id, f.name AS Name, b.code AS BankAccountCode, b.name AS BankAccountName,
               f.page_width_mm AS PageWidthMm, f.page_height_mm AS PageHeightMm, f.font_size_pt AS FontSizePt,
               f.payee_x AS PayeeX, f.payee_y AS PayeeY, f.date_x AS DateX, f.date_y AS DateY, f.date_box_mm AS DateBoxMm,
               f.figures_x AS FiguresX, f.figures_y AS FiguresY, f.words1_x AS Words1X, f.words1_y AS Words1Y,
               f.words2_x AS Words2X, f.words2_y AS Words2Y, f.ac_payee_x AS AcPayeeX, f.ac_payee_y AS AcPayeeY,
               f.ac_payee_text AS AcPayeeText, f.memo_x AS MemoX, f.memo_y AS MemoY,
               f.caps_words AS CapsWords, f.show_payee AS ShowPayee, f.show_date AS ShowDate, f.show_figures AS ShowFigures,
               f.show_words AS ShowWords, f.show_ac_payee AS ShowAcPayee, f.show_memo AS ShowMemo,
               f.nudge_x AS NudgeX, f.nudge_y AS NudgeY, f.is_default AS IsDefault, f.is_active AS IsActive, f.notes AS Notes
        FROM cheque_format f
        LEFT JOIN bank_account b ON b.id = f.bank_account_id
        WHERE f.company_id = @CompanyId AND NOT f.is_deleted
        """;

    /// <summary>
    /// Registers relative routes on the given builder. CreateFormatAsync writes a fixed
    /// /api/v1/cheque/formats/{id} Location header, so that header points at these routes only when
    /// the builder is mounted under /api/v1.
    /// </summary>
    public static void MapTalroriaCheque(this Microsoft.AspNetCore.Routing.IEndpointRouteBuilder api)
    {
        api.MapGet("cheque/formats", ListFormatsAsync);
        api.MapPost("cheque/formats", CreateFormatAsync);
        // The guid route constraint means a non-GUID id never matches this route, so it never
        // reaches the handler.
        api.MapPut("cheque/formats/{id:guid}", UpdateFormatAsync);
        api.MapDelete("cheque/formats/{id:guid}", DeleteFormatAsync);

        // Everything printable to one cheque register: the PDC cheques and the payment cheques, with whether
        // each has been printed and how often.
        api.MapGet("cheque/payables", PayablesAsync);

        // The amount in words, as the server computes it.
        api.MapGet("cheque/words", WordsEndpointAsync);

        // The trail: log a print, and read it back. NOT idempotent — it is a record of something that
        // happened, and a second print of the same cheque is allowed when the operator gives a reason.
        api.MapPost("cheque/print-log", LogPrintAsync);
        api.MapGet("cheque/print-log", ListLogAsync);
    }

    /// <summary>
    /// Lists the company's live formats with the default first, then active before inactive, then
    /// by name. In PostgreSQL true sorts above false, so DESC puts flagged rows first. Soft-deleted
    /// formats are removed by the WHERE clause already inside SelectFormat.
    /// </summary>
    public static async Task<IResult> ListFormatsAsync(
        IEntitlements ent, NpgsqlDataSource db, RequestScope scope, CancellationToken ct)
    {
        // FeatureGate returns a non-null result when the Bank module is off. The property pattern
        // sends that result straight back before any database work. Every handler here opens with
        // the same check.
        if (ApiErrors.FeatureGate(ent, Feature.Bank) is { } blocked) return blocked;
        Guid companyId = await scope.CompanyIdAsync(ct);

        await using NpgsqlConnection conn = await db.OpenConnectionAsync(ct);

        // SelectFormat ends inside its WHERE clause, so the ORDER BY is appended after a newline
        // here, while GetFormatAsync appends an extra AND condition instead. The LEFT JOIN keeps
        // formats with no bank account, which come back with a null code and name.
        IEnumerable<ChequeFormatDto> rows = await conn.QueryAsync<ChequeFormatDto>(new CommandDefinition(
            SelectFormat + "\nORDER BY f.is_default DESC, f.is_active DESC, f.name",
            new { CompanyId = companyId }, cancellationToken: ct));

        return Results.Ok(rows.AsList());
    }

    /// <summary>
    /// Checks the body, resolves the optional bank account and checks the name. It clears any
    /// earlier default if asked, inserts the row, commits, and returns 201 with the stored row read
    /// back.
    /// </summary>
    public static async Task<IResult> CreateFormatAsync(
        ChequeFormatDto req, IEntitlements ent, NpgsqlDataSource db, RequestScope scope, CancellationToken ct)
    {
        if (ApiErrors.FeatureGate(ent, Feature.Bank) is { } blocked) return blocked;

        // Validation needs no database access, so a bad body is refused before a connection is
        // opened.
        string? invalid = Validate(req);
        if (invalid is not null) return ApiErrors.Validation(invalid);

        Guid companyId = await scope.CompanyIdAsync(ct);
        Guid userId = await scope.UserIdAsync(ct);

        await using NpgsqlConnection conn = await db.OpenConnectionAsync(ct);
        // Any early return below leaves the transaction uncommitted. Disposing it then rolls back,
        // which undoes the default-clearing UPDATE if a later step fails.
        await using NpgsqlTransaction tx = await conn.BeginTransactionAsync(ct);

        (Guid? bankId, string? bankError) = await ResolveBankAsync(conn, tx, companyId, req.BankAccountCode, ct);
        // A blank code resolves to (null, null) and the format is stored with no bank account. A
        // code that is not one of this company's live accounts is a validation error.
        if (bankError is not null) return ApiErrors.Validation(bankError);

        // With exceptId null, every live format of the company counts, and names are compared
        // case-insensitively after trimming. So "Main " collides with an existing "main".
        if (await NameTakenAsync(conn, tx, companyId, req.Name, exceptId: null, ct))
            return ApiErrors.Validation($"A cheque format named '{req.Name.Trim()}' already exists.");

        // One default per company — promoting this one clears any earlier default.
        if (req.IsDefault)
        {
            // Runs only when the new format asks to be the default. It clears the flag on the
            // company's other live formats inside the same transaction, so the insert below leaves
            // this format as the one flagged default.
            await conn.ExecuteAsync(new CommandDefinition(
                "UPDATE cheque_format SET is_default = false, updated_by = @UserId WHERE company_id = @CompanyId AND is_default AND NOT is_deleted",
                new { CompanyId = companyId, UserId = userId }, tx, cancellationToken: ct));
        }

        // A null IsActive on create stores true. RETURNING id hands back the generated key, which
        // becomes the Location and drives the read-back. Args also supplies an Id of null, which
        // this statement never references.
        Guid id = await conn.ExecuteScalarAsync<Guid>(new CommandDefinition(
            """
            INSERT INTO cheque_format
              (company_id, name, bank_account_id, page_width_mm, page_height_mm, font_size_pt,
               payee_x, payee_y, date_x, date_y, date_box_mm, figures_x, figures_y,
               words1_x, words1_y, words2_x, words2_y, ac_payee_x, ac_payee_y, ac_payee_text, memo_x, memo_y,
               caps_words, show_payee, show_date, show_figures, show_words, show_ac_payee, show_memo,
               nudge_x, nudge_y, is_default, is_active, notes, updated_by)
            VALUES
              (@CompanyId, @Name, @BankId, @PageWidthMm, @PageHeightMm, @FontSizePt,
               @PayeeX, @PayeeY, @DateX, @DateY, @DateBoxMm, @FiguresX, @FiguresY,
               @Words1X, @Words1Y, @Words2X, @Words2Y, @AcPayeeX, @AcPayeeY, @AcPayeeText, @MemoX, @MemoY,
               @CapsWords, @ShowPayee, @ShowDate, @ShowFigures, @ShowWords, @ShowAcPayee, @ShowMemo,
               @NudgeX, @NudgeY, @IsDefault, COALESCE(@IsActive, true), @Notes, @UserId)
            RETURNING id
            """, Args(req, companyId, userId, bankId), tx, cancellationToken: ct));

        // The commit comes before the read-back. GetFormatAsync is given no transaction.
        await tx.CommitAsync(ct);

        string location = $"/api/v1/cheque/formats/{id}";
        // Reads the row back through SelectFormat, so the response shows the values as stored: the
        // trimmed name, the default A/C payee text, null blank notes, and the joined bank code and
        // name.
        ChequeFormatDto created = await GetFormatAsync(conn, companyId, id, ct);
        return Results.Created(location, created);
    }

    /// <summary>
    /// Follows the same path as create, but replaces every column from the body, and the name check
    /// skips this format's own row.
    /// </summary>
    public static async Task<IResult> UpdateFormatAsync(
        Guid id, ChequeFormatDto req, IEntitlements ent, NpgsqlDataSource db, RequestScope scope, CancellationToken ct)
    {
        if (ApiErrors.FeatureGate(ent, Feature.Bank) is { } blocked) return blocked;

        string? invalid = Validate(req);
        if (invalid is not null) return ApiErrors.Validation(invalid);

        Guid companyId = await scope.CompanyIdAsync(ct);
        Guid userId = await scope.UserIdAsync(ct);

        await using NpgsqlConnection conn = await db.OpenConnectionAsync(ct);
        await using NpgsqlTransaction tx = await conn.BeginTransactionAsync(ct);

        (Guid? bankId, string? bankError) = await ResolveBankAsync(conn, tx, companyId, req.BankAccountCode, ct);
        if (bankError is not null) return ApiErrors.Validation(bankError);

        // exceptId keeps a format that keeps its own name, or only changes its case, from being
        // refused as a duplicate of itself.
        if (await NameTakenAsync(conn, tx, companyId, req.Name, exceptId: id, ct))
            return ApiErrors.Validation($"A cheque format named '{req.Name.Trim()}' already exists.");

        if (req.IsDefault)
        {
            // The id <> @Id condition leaves this row's flag for the UPDATE below to set. If that
            // UPDATE finds nothing, the early return rolls this clearing back as well.
            await conn.ExecuteAsync(new CommandDefinition(
                "UPDATE cheque_format SET is_default = false, updated_by = @UserId WHERE company_id = @CompanyId AND is_default AND id <> @Id AND NOT is_deleted",
                new { CompanyId = companyId, UserId = userId, Id = id }, tx, cancellationToken: ct));
        }

        // Every column is overwritten from the request, including bank_account_id, which a blank
        // code sets to NULL. Only is_active keeps its stored value when the body leaves it null.
        // The statement also refuses rows of another company and soft-deleted rows.
        int updated = await conn.ExecuteAsync(new CommandDefinition(
            """
            UPDATE cheque_format SET
              name = @Name, bank_account_id = @BankId, page_width_mm = @PageWidthMm, page_height_mm = @PageHeightMm,
              font_size_pt = @FontSizePt, payee_x = @PayeeX, payee_y = @PayeeY, date_x = @DateX, date_y = @DateY,
              date_box_mm = @DateBoxMm, figures_x = @FiguresX, figures_y = @FiguresY, words1_x = @Words1X, words1_y = @Words1Y,
              words2_x = @Words2X, words2_y = @Words2Y, ac_payee_x = @AcPayeeX, ac_payee_y = @AcPayeeY,
              ac_payee_text = @AcPayeeText, memo_x = @MemoX, memo_y = @MemoY, caps_words = @CapsWords,
              show_payee = @ShowPayee, show_date = @ShowDate, show_figures = @ShowFigures, show_words = @ShowWords,
              show_ac_payee = @ShowAcPayee, show_memo = @ShowMemo, nudge_x = @NudgeX, nudge_y = @NudgeY,
              is_default = @IsDefault, is_active = COALESCE(@IsActive, is_active), notes = @Notes, updated_by = @UserId
            WHERE id = @Id AND company_id = @CompanyId AND NOT is_deleted
            """, Args(req, companyId, userId, bankId, id), tx, cancellationToken: ct));

        // Zero rows means the id does not exist, belongs to another company, or was deleted.
        // Returning before CommitAsync discards the default-clearing step.
        if (updated == 0) return ApiErrors.NotFound($"Cheque format {id} not found.");

        await tx.CommitAsync(ct);

        ChequeFormatDto result = await GetFormatAsync(conn, companyId, id, ct);
        return Results.Ok(result);
    }

    /// <summary>
    /// A single UPDATE, so no explicit transaction is opened.
    /// </summary>
    public static async Task<IResult> DeleteFormatAsync(
        Guid id, IEntitlements ent, NpgsqlDataSource db, RequestScope scope, CancellationToken ct)
    {
        if (ApiErrors.FeatureGate(ent, Feature.Bank) is { } blocked) return blocked;

        Guid companyId = await scope.CompanyIdAsync(ct);
        Guid userId = await scope.UserIdAsync(ct);

        await using NpgsqlConnection conn = await db.OpenConnectionAsync(ct);

        // Soft-deleted, and no longer the default.
        int affected = await conn.ExecuteAsync(new CommandDefinition(
            "UPDATE cheque_format SET is_deleted = true, is_default = false, updated_by = @UserId WHERE id = @Id AND company_id = @CompanyId AND NOT is_deleted",
            new { Id = id, CompanyId = companyId, UserId = userId }, cancellationToken: ct));

        // The NOT is_deleted condition makes deleting an already-deleted format return 404 rather
        // than succeed again.
        return affected == 0 ? ApiErrors.NotFound($"Cheque format {id} not found.") : Results.Ok(new { ok = true });
    }

    /// <summary>The parameters of a format. <paramref name="bankId"/> is the resolved account (NULL = none).</summary>
    private static object Args(ChequeFormatDto r, Guid companyId, Guid userId, Guid? bankId, Guid? id = null) => new
    {
        Id = id,
        CompanyId = companyId,
        UserId = userId,
        BankId = bankId,
        Name = r.Name.Trim(),
        r.PageWidthMm, r.PageHeightMm, r.FontSizePt,
        r.PayeeX, r.PayeeY, r.DateX, r.DateY, r.DateBoxMm,
        r.FiguresX, r.FiguresY, r.Words1X, r.Words1Y, r.Words2X, r.Words2Y,
        r.AcPayeeX, r.AcPayeeY,
        AcPayeeText = string.IsNullOrWhiteSpace(r.AcPayeeText) ? "A/C PAYEE ONLY" : r.AcPayeeText.Trim(),
        r.MemoX, r.MemoY,
        r.CapsWords, r.ShowPayee, r.ShowDate, r.ShowFigures, r.ShowWords, r.ShowAcPayee, r.ShowMemo,
        r.NudgeX, r.NudgeY,
        r.IsDefault, r.IsActive,
        Notes = string.IsNullOrWhiteSpace(r.Notes) ? null : r.Notes.Trim(),
    };

    /// <summary>
    /// Checks run in a fixed order, and the first failure's message is returned. Null means the
    /// request passed. All bounds are inclusive.
    /// </summary>
    private static string? Validate(ChequeFormatDto r)
    {
        if (string.IsNullOrWhiteSpace(r.Name)) return "name is required.";
        // The length limit applies to the trimmed name, which is the same form Args stores.
        if (r.Name.Trim().Length > 80) return "name is too long (80 characters at most).";

        // Example: a width of 50 passes, 49.9 is refused, and a height of 250 passes. A failing
        // width or height stops the check here, before any position is compared against it.
        if (r.PageWidthMm is < 50 or > 400 || r.PageHeightMm is < 40 or > 250)
            return "A cheque leaf must be 50-400 mm wide and 40-250 mm tall.";
        if (r.FontSizePt is < 6 or > 24) return "fontSizePt must be between 6 and 24.";
        if (r.DateBoxMm is < 0 or > 30) return "dateBoxMm must be between 0 and 30.";
        // The nudge is a separate offset and is not added to the positions checked below.
        if (r.NudgeX is < -50 or > 50 || r.NudgeY is < -50 or > 50) return "The print nudge must be within 50 mm either way.";

        // Every position is a measure on the leaf, so it must lie within the leaf.
        (string Label, decimal Value)[] positions =
        {
            ("payeeX", r.PayeeX), ("payeeY", r.PayeeY), ("dateX", r.DateX), ("dateY", r.DateY),
            ("figuresX", r.FiguresX), ("figuresY", r.FiguresY), ("words1X", r.Words1X), ("words1Y", r.Words1Y),
            ("words2X", r.Words2X), ("words2Y", r.Words2Y), ("acPayeeX", r.AcPayeeX), ("acPayeeY", r.AcPayeeY),
            ("memoX", r.MemoX), ("memoY", r.MemoY),
        };
        // Each coordinate must be zero or more and at most the matching leaf dimension, so a value
        // equal to the width or height passes. Example: payeeX = 210 on a 200 mm wide leaf returns
        // "payeeX is outside the leaf (200 mm)."
        foreach ((string label, decimal value) in positions)
        {
            if (value < 0) return $"{label} cannot be negative.";
            // The axis comes from the label's last letter, so every label in the array must end in
            // X or Y. A label ending otherwise would be measured against the height.
            bool isX = label.EndsWith('X');
            decimal limit = isX ? r.PageWidthMm : r.PageHeightMm;
            if (value > limit) return $"{label} is outside the leaf ({limit} mm).";
        }
        return null;
    }

    /// <summary>A bank-account code resolved to its own company's id; NULL for "no account".</summary>
    private static async Task<(Guid? BankId, string? Error)> ResolveBankAsync(
        NpgsqlConnection conn, NpgsqlTransaction tx, Guid companyId, string? code, CancellationToken ct)
    {
        // Blank, null or whitespace-only codes all mean "no account", with no lookup.
        if (string.IsNullOrWhiteSpace(code)) return (null, null);

        // The code is trimmed and uppercased before an exact comparison, so a stored code matches
        // only if it is stored in that uppercase form. With no row found, the scalar comes back
        // null.
        Guid? id = await conn.ExecuteScalarAsync<Guid?>(new CommandDefinition(
            "SELECT id FROM bank_account WHERE company_id = @CompanyId AND code = @Code AND NOT is_deleted",
            new { CompanyId = companyId, Code = code.Trim().ToUpperInvariant() }, tx, cancellationToken: ct));

        // The error echoes the code as the caller typed it, trimmed but not uppercased.
        return id is null
            ? (null, $"bankAccountCode '{code.Trim()}' is not a bank account of this company.")
            : (id, null);
    }

    /// <summary>A format name is unique per company, ignoring case.</summary>
    private static Task<bool> NameTakenAsync(
        NpgsqlConnection conn, NpgsqlTransaction tx, Guid companyId, string name, Guid? exceptId, CancellationToken ct)
        => conn.ExecuteScalarAsync<bool>(new CommandDefinition(
            """
            SELECT EXISTS (SELECT 1 FROM cheque_format
                           WHERE company_id = @CompanyId AND lower(name) = lower(@Name) AND NOT is_deleted
                             AND (@ExceptId IS NULL OR id <> @ExceptId))
            """, new { CompanyId = companyId, Name = name.Trim(), ExceptId = exceptId }, tx, cancellationToken: ct));

    /// <summary>
    /// QuerySingleAsync throws when no row matches. It is called only right after a committed
    /// insert or a successful update of this company's row.
    /// </summary>
    private static Task<ChequeFormatDto> GetFormatAsync(
        NpgsqlConnection conn, Guid companyId, Guid id, CancellationToken ct)
        => conn.QuerySingleAsync<ChequeFormatDto>(new CommandDefinition(
            SelectFormat + "\n  AND f.id = @Id", new { CompanyId = companyId, Id = id }, cancellationToken: ct));

    // ───────────────────────────── cheque register / words / print log ─────────────────────────────

    /// <summary>
    /// Every cheque that could be in the printer — the issued PDC cheques and the posted payment vouchers
    /// carrying a cheque number — as one list, with whether each has been printed and how often. A payment
    /// with a PDC behind it is listed once, as the PDC.
    /// </summary>
    public static async Task<IResult> PayablesAsync(
        string? q, IEntitlements ent, NpgsqlDataSource db, RequestScope scope, CancellationToken ct)
    {
        // Lists PDC and payment cheques together for the print screen, with their print counts.
        // The search term is optional.
        if (ApiErrors.FeatureGate(ent, Feature.Bank) is { } blocked) return blocked;
        Guid companyId = await scope.CompanyIdAsync(ct);

        // The logs CTE counts only PRINT rows that have a source, so manual prints and
        // calibrations never show as printed here. UNION ALL lists each cheque once, because
        // payments that have a PDC are excluded in the second branch. ORDER BY 8 is the cheque
        // date as YYYY-MM-DD text, so the newest comes first and undated rows go last; column 4
        // (payee) breaks ties. At most 300 rows are returned.
        const string sql = """
            WITH logs AS (
              SELECT source_type, source_id, count(*)::int AS cnt, max(printed_at) AS last_at
              FROM cheque_print_log
              WHERE company_id = @CompanyId AND kind = 'PRINT' AND source_id IS NOT NULL AND NOT is_deleted
              GROUP BY source_type, source_id
            )
            SELECT 'PDC' AS SourceType, p.id AS SourceId, party.code AS PartyCode, party.name AS Payee, p.amount AS Amount,
                   COALESCE(src.currency, c.base_currency) AS Currency,
                   p.cheque_no AS ChequeNo, to_char(p.due_date, 'YYYY-MM-DD') AS ChequeDate, p.bank AS Bank,
                   src.doc_no AS SourceDocNo, p.status AS Status,
                   COALESCE(l.cnt, 0) AS PrintCount, to_char(l.last_at AT TIME ZONE 'UTC', 'YYYY-MM-DD"T"HH24:MI:SS"Z"') AS LastPrintedAt,
                   src.notes AS Memo
            FROM pdc p
            JOIN company c ON c.id = p.company_id
            LEFT JOIN party party ON party.id = p.party_id
            LEFT JOIN doc src ON src.id = p.doc_id
            LEFT JOIN logs l ON l.source_type = 'PDC' AND l.source_id = p.id
            WHERE p.company_id = @CompanyId AND NOT p.is_deleted AND p.direction = 'ISSUED' AND p.status <> 'CANCELLED'
              AND (src.id IS NULL OR src.status IN ('SUBMITTED','AMENDED'))
              AND (@Q IS NULL OR p.cheque_no ILIKE '%' || @Q || '%' OR party.name ILIKE '%' || @Q || '%'
                   OR party.code ILIKE '%' || @Q || '%' OR src.doc_no ILIKE '%' || @Q || '%')
            UNION ALL
            SELECT 'PAYMENT', d.id, party.code, party.name, COALESCE(pay.amount, d.grand_total), d.currency,
                   d.extra->'cheque'->>'no', NULLIF(d.extra->'cheque'->>'date', ''), NULLIF(d.extra->'cheque'->>'bank', ''),
                   d.doc_no, d.status, COALESCE(l.cnt, 0), to_char(l.last_at AT TIME ZONE 'UTC', 'YYYY-MM-DD"T"HH24:MI:SS"Z"'),
                   d.notes
            FROM doc d
            LEFT JOIN party party ON party.id = d.party_id
            LEFT JOIN LATERAL (SELECT sum(amount) AS amount FROM doc_payment WHERE doc_id = d.id AND NOT is_deleted) pay ON true
            LEFT JOIN logs l ON l.source_type = 'PAYMENT' AND l.source_id = d.id
            WHERE d.company_id = @CompanyId AND d.doc_type = 'PV' AND d.status IN ('SUBMITTED','AMENDED') AND NOT d.is_deleted
              AND COALESCE(d.extra->'cheque'->>'no', '') <> ''
              AND NOT EXISTS (SELECT 1 FROM pdc px WHERE px.doc_id = d.id AND NOT px.is_deleted)
              AND (@Q IS NULL OR d.extra->'cheque'->>'no' ILIKE '%' || @Q || '%' OR party.name ILIKE '%' || @Q || '%'
                   OR party.code ILIKE '%' || @Q || '%' OR d.doc_no ILIKE '%' || @Q || '%')
            ORDER BY 8 DESC NULLS LAST, 4
            LIMIT 300
            """;

        // A blank search becomes null, which turns off every @Q filter in the SQL. A non-blank
        // term is matched with ILIKE, so % and _ in it act as wildcards.
        string? term = string.IsNullOrWhiteSpace(q) ? null : q.Trim();
        await using NpgsqlConnection conn = await db.OpenConnectionAsync(ct);
        // A UNION takes its column names from the first branch's aliases, so the PAYMENT branch
        // must keep the same column order to fill the right DTO properties. A PDC's currency falls
        // back to the company's base currency. A payment's amount is the sum of its live
        // doc_payment rows, or its grand total when it has none.
        IEnumerable<ChequePayableDto> rows = await conn.QueryAsync<ChequePayableDto>(new CommandDefinition(
            sql, new { CompanyId = companyId, Q = term }, cancellationToken: ct));
        return Results.Ok(rows.AsList());
    }

    /// <summary>
    /// The amount in words, exactly as the server words it. A blank currency means the company's base currency.
    /// </summary>
    public static async Task<IResult> WordsEndpointAsync(
        decimal amount, string? currency, IEntitlements ent, NpgsqlDataSource db, RequestScope scope, CancellationToken ct)
    {
        if (ApiErrors.FeatureGate(ent, Feature.Bank) is { } blocked) return blocked;
        // Uses the same range as LogPrintAsync, so any amount that can be logged can also be
        // worded here. Zero is allowed.
        if (amount is < 0 or > 999_999_999_999.99m)
            return ApiErrors.Validation("amount must be between 0 and 999,999,999,999.99.");

        Guid companyId = await scope.CompanyIdAsync(ct);

        await using NpgsqlConnection conn = await db.OpenConnectionAsync(ct);

        // A given currency is only trimmed and uppercased, with no length check. An unknown code
        // still gets words, because WordsAsync falls back to empty names and a ratio of 100.
        string code = string.IsNullOrWhiteSpace(currency) ? await BaseCurrencyAsync(conn, companyId, ct) : currency.Trim().ToUpperInvariant();
        (string english, string arabic) = await WordsAsync(conn, companyId, code, amount, ct);
        // Echoes the resolved code and the amount, so the client can see which currency the words
        // were built for.
        return Results.Ok(new ChequeWordsDto(english, arabic, code, amount));
    }

    /// <summary>The company's base currency as a three-letter code; AED when none is set or it is malformed.</summary>
    internal static async Task<string> BaseCurrencyAsync(NpgsqlConnection conn, Guid companyId, CancellationToken ct)
    {
        // The scalar is null both when the company row is missing and when base_currency is NULL.
        // Both cases fall back to AED.
        string? base_ = await conn.ExecuteScalarAsync<string?>(new CommandDefinition(
            "SELECT base_currency FROM company WHERE id = @CompanyId", new { CompanyId = companyId }, cancellationToken: ct));
        string code = string.IsNullOrWhiteSpace(base_) ? "AED" : base_.Trim().ToUpperInvariant();
        // Example: " usd " becomes "USD" and is kept, while "US" or "EURO" fall back to AED.
        return code.Length == 3 ? code : "AED";
    }

    /// <summary>One currency's words, using that currency's names and the company's amount-words style.</summary>
    internal static async Task<(string English, string Arabic)> WordsAsync(
        NpgsqlConnection conn, Guid companyId, string currency, decimal amount, CancellationToken ct)
    {
        // The currency table is looked up by code alone, with no company filter.
        // QuerySingleOrDefaultAsync returns null when no live row has the code.
        WordsRow? currencyRow = await conn.QuerySingleOrDefaultAsync<WordsRow>(new CommandDefinition(
            """
            SELECT unit_name AS UnitName, unit_name_plural AS UnitNamePlural, unit_name_ar AS UnitNameAr,
                   subunit_name AS SubunitName, subunit_name_plural AS SubunitNamePlural, subunit_name_ar AS SubunitNameAr,
                   subunit_ratio AS SubunitRatio
            FROM currency WHERE code = @Code AND NOT is_deleted
            """, new { Code = currency }, cancellationToken: ct));

        // With no row, every name is null and the subunit ratio is 100. A stored ratio of zero or
        // less is also replaced by 100, while a ratio such as 1000 is kept as is.
        MoneyWordsCurrency words = new(currency,
            currencyRow?.UnitName, currencyRow?.UnitNamePlural, currencyRow?.UnitNameAr,
            currencyRow?.SubunitName, currencyRow?.SubunitNamePlural, currencyRow?.SubunitNameAr,
            currencyRow?.SubunitRatio is > 0 ? (int)currencyRow.SubunitRatio : 100);
        // Only the English wording takes the company's amount-words style. The Arabic wording is
        // built from the currency names alone.
        AmountWordsStyle style = await TemplatePayload.AmountWordsStyleAsync(conn, companyId, ct);
        return (AmountInWords.English(amount, words, style), AmountInWords.Arabic(amount, words));
    }

    /// <summary>The currency words of one <c>currency</c> row.</summary>
    private sealed class WordsRow
    {
        /// <summary>
        /// Filled by Dapper from the aliases in WordsAsync's SELECT, so each property name must
        /// match an alias there.
        /// </summary>
        public string? UnitName { get; set; }
        public string? UnitNamePlural { get; set; }
        public string? UnitNameAr { get; set; }
        public string? SubunitName { get; set; }
        public string? SubunitNamePlural { get; set; }
        public string? SubunitNameAr { get; set; }
        /// <summary>
        /// WordsAsync replaces any ratio that is not above zero with 100 before wording.
        /// </summary>
        public int SubunitRatio { get; set; }
    }

    /// <summary>
    /// Record one cheque print. A second print of the same cheque is allowed when the operator gives the
    /// reason (the log keeps both), and REFUSED without one; a print of a PDC cheque that is cancelled is
    /// refused too. A print of an amount that disagrees with the cheque is refused: two different amounts
    /// would both be printable off the one record.
    /// </summary>
    public static async Task<IResult> LogPrintAsync(
        ChequePrintLogRequest req, IEntitlements ent, NpgsqlDataSource db, RequestScope scope, IAuditWriter audit, CancellationToken ct)
    {
        // Checks the request, checks it against its source record, serialises on a per-cheque
        // lock, counts earlier prints, and then inserts the log row. All of this happens in one
        // transaction.
        if (ApiErrors.FeatureGate(ent, Feature.Bank) is { } blocked) return blocked;

        // A blank kind means PRINT, and the kind is matched case-insensitively.
        string kind = string.IsNullOrWhiteSpace(req.Kind) ? "PRINT" : req.Kind.Trim().ToUpperInvariant();
        if (kind is not ("PRINT" or "CALIBRATION")) return ApiErrors.Validation("kind must be PRINT or CALIBRATION.");

        string? payee = string.IsNullOrWhiteSpace(req.Payee) ? null : req.Payee.Trim();
        // The range applies to both kinds. A zero amount is refused only for a PRINT, just below,
        // so a calibration may log zero.
        if (req.Amount is < 0 or > 999_999_999_999.99m) return ApiErrors.Validation("amount must be between 0 and 999,999,999,999.99.");

        if (kind == "PRINT")
        {
            if (payee is null) return ApiErrors.Validation("payee is required.");
            if (req.Amount == 0) return ApiErrors.Validation("amount must be greater than zero.");
        }

        // Which cheque this is. A PDC or a payment cheque is identified by source, so a second print of the
        // same cheque can be recognised; anything else is a manual cheque, named by its number. A calibration
        // is never a cheque's.
        string? sourceType = !string.IsNullOrWhiteSpace(req.SourceType)
            ? req.SourceType.Trim().ToUpperInvariant()
            : req.SourceId is null ? "MANUAL" : null;

        if (kind == "CALIBRATION") sourceType = null;

        // Trace: SourceType "pdc" becomes "PDC". A blank SourceType with no SourceId becomes
        // "MANUAL". A blank SourceType with a SourceId becomes null, and a PRINT is refused here.
        // A CALIBRATION was already set to null above and skips this check.
        if (kind == "PRINT" && sourceType is not ("PDC" or "PAYMENT" or "MANUAL"))
            return ApiErrors.Validation("sourceType must be PDC, PAYMENT or MANUAL.");

        // Only PDC and payment cheques need a source id. A MANUAL print may still carry one, and
        // the reprint count and lock key then use it.
        if (sourceType is "PDC" or "PAYMENT" && req.SourceId is null)
            return ApiErrors.Validation("sourceId is required for a PDC or payment cheque.");

        string? chequeDateText = null;
        if (!string.IsNullOrWhiteSpace(req.ChequeDate))
        {
            // Parsing is strict to yyyy-MM-dd in the invariant culture. The parsed date is written
            // back in the same format, so the text reaching the ::date cast is always well formed.
            if (!DateOnly.TryParseExact(req.ChequeDate.Trim(), "yyyy-MM-dd",
                    System.Globalization.CultureInfo.InvariantCulture, System.Globalization.DateTimeStyles.None, out DateOnly d))
                return ApiErrors.Validation("chequeDate must be YYYY-MM-DD.");
            chequeDateText = d.ToString("yyyy-MM-dd", System.Globalization.CultureInfo.InvariantCulture);
        }

        Guid companyId = await scope.CompanyIdAsync(ct);
        Guid userId = await scope.UserIdAsync(ct);
        string? chequeNo = string.IsNullOrWhiteSpace(req.ChequeNo) ? null : req.ChequeNo.Trim();
        // A reason is kept from every request, but it is stored only when the print turns out to
        // be a reprint.
        string? reason = string.IsNullOrWhiteSpace(req.Reason) ? null : req.Reason.Trim();

        await using NpgsqlConnection conn = await db.OpenConnectionAsync(ct);
        // One transaction covers the advisory lock, the prior-print count and the insert, so the
        // lock is held until the row is committed.
        await using NpgsqlTransaction tx = await conn.BeginTransactionAsync(ct);

        // The format's name and bank, so the logged print says exactly what it printed through.
        string? formatName = null;
        Guid? bankAccountId = null;
        // The format is optional. When it is given, its name and bank are copied onto the log row,
        // which keeps them as they were at print time even if the format is later renamed,
        // relinked or deleted. A format id from another company or a deleted format gets 404.
        if (req.FormatId is { } fid)
        {
            (string Name, Guid? BankId)? format = await conn.QuerySingleOrDefaultAsync<(string, Guid?)?>(new CommandDefinition(
                "SELECT name AS Name, bank_account_id AS BankId FROM cheque_format WHERE id = @Id AND company_id = @CompanyId AND NOT is_deleted",
                new { Id = fid, CompanyId = companyId }, tx, cancellationToken: ct));
            if (format is null) return ApiErrors.NotFound($"Cheque format {fid} not found.");
            formatName = format.Value.Name;
            bankAccountId = format.Value.BankId;
        }

        // A PDC or payment cheque's amount must be the cheque's own; a PDC's number fills in when the form
        // gives none.
        string? sourceRef = string.IsNullOrWhiteSpace(req.SourceRef) ? null : req.SourceRef.Trim();
        // A supplied currency is only uppercased, and it is not compared with the PDC's or
        // payment's currency.
        string currency = string.IsNullOrWhiteSpace(req.Currency)
            ? await BaseCurrencyAsync(conn, companyId, ct) : req.Currency.Trim().ToUpperInvariant();
        decimal amount = req.Amount;

        if (kind == "PRINT" && sourceType == "PDC")
        {
            // The PDC is read within the transaction, filtered by company and the soft-delete
            // flag. Direction, status and amount are then checked in that order.
            var pdc = await conn.QuerySingleOrDefaultAsync<(decimal Amount, string? Direction, string? ChequeNo, string Status)?>(
                new CommandDefinition(
                    "SELECT amount AS Amount, direction AS Direction, cheque_no AS ChequeNo, status AS Status FROM pdc WHERE id = @Id AND company_id = @CompanyId AND NOT is_deleted",
                    new { Id = req.SourceId, CompanyId = companyId }, tx, cancellationToken: ct));
            if (pdc is null) return ApiErrors.NotFound($"PDC {req.SourceId} not found.");
            if (pdc.Value.Direction != "ISSUED") return ApiErrors.Validation("Only an issued cheque can be printed.");
            // A cancelled cheque must not go into the printer.
            if (pdc.Value.Status == "CANCELLED") return ApiErrors.Conflict("PDC_STATUS", "That cheque was cancelled.");
            // Decimal equality ignores scale, so a request of 1500 matches a registered 1500.00.
            // The message formats the registered amount with at least two decimals, for example
            // 1500 as "1500.00" and 1234.5678 as "1234.5678".
            if (amount != pdc.Value.Amount)
                return ApiErrors.Validation($"The amount must be the cheque's registered amount ({pdc.Value.Amount.ToString("0.00####", System.Globalization.CultureInfo.InvariantCulture)}).");
            // A cheque number from the request wins. The PDC's number is used only when the
            // request gives none.
            chequeNo ??= pdc.Value.ChequeNo;
        }
        else if (kind == "PRINT" && sourceType == "PAYMENT")
        {
            // The amount is computed exactly as PayablesAsync computes it: the live doc_payment
            // rows, or else the grand total. So the amount listed for a payment is the one
            // accepted here.
            var pv = await conn.QuerySingleOrDefaultAsync<(decimal Amount, string Status)?>(new CommandDefinition(
                """
                SELECT COALESCE((SELECT sum(amount) FROM doc_payment WHERE doc_id = d.id AND NOT is_deleted), d.grand_total) AS Amount,
                       d.status AS Status
                FROM doc d WHERE d.id = @Id AND d.company_id = @CompanyId AND d.doc_type = 'PV' AND NOT d.is_deleted
                """, new { Id = req.SourceId, CompanyId = companyId }, tx, cancellationToken: ct));
            if (pv is null) return ApiErrors.NotFound($"Payment {req.SourceId} not found.");
            // Only posted vouchers (SUBMITTED or AMENDED) can have their cheque printed. This
            // matches the statuses the payables list offers.
            if (pv.Value.Status is not ("SUBMITTED" or "AMENDED")) return ApiErrors.Conflict("DOC_STATE", "That payment is not posted.");
            if (amount != pv.Value.Amount)
                return ApiErrors.Validation($"The amount must be the payment's amount ({pv.Value.Amount.ToString("0.00####", System.Globalization.CultureInfo.InvariantCulture)}).");
        }

        // A sourced cheque is keyed by its id as 32 hex digits. Anything else is keyed by number,
        // amount and lowercased payee, for example "000123|250.00|abc". The amount text keeps the
        // scale the request sent.
        string key = req.SourceId is { } sid ? sid.ToString("N") : $"{chequeNo}|{amount}|{payee?.ToLowerInvariant()}";

        // Serialised per cheque, so two prints racing cannot both see "0 prior".
        await conn.ExecuteAsync(new CommandDefinition(
            "SELECT pg_advisory_xact_lock(hashtext(@Key))", new { Key = $"cheque-print:{companyId:N}:{key}" }, tx, cancellationToken: ct));

        // A calibration keeps a count of zero, so it is never a reprint and always gets copy
        // number 1.
        int prior = 0;
        if (kind == "PRINT")
        {
            // A sourced print counts earlier PRINT rows of the same type and id. A manual print
            // with no number counts as zero, so it is never treated as a reprint. A manual print
            // with a number matches earlier unsourced rows on number, amount and payee, ignoring
            // case.
            prior = req.SourceId is { } sourceId
                ? await conn.ExecuteScalarAsync<int>(new CommandDefinition(
                    "SELECT count(*)::int FROM cheque_print_log WHERE company_id = @CompanyId AND kind = 'PRINT' AND source_type = @T AND source_id = @Id AND NOT is_deleted",
                    new { CompanyId = companyId, T = sourceType, Id = sourceId }, tx, cancellationToken: ct))
                : chequeNo is null ? 0 : await conn.ExecuteScalarAsync<int>(new CommandDefinition(
                    """
                    SELECT count(*)::int FROM cheque_print_log
                    WHERE company_id = @CompanyId AND kind = 'PRINT' AND source_id IS NULL AND cheque_no = @No
                      AND amount = @Amount AND lower(COALESCE(payee, '')) = lower(@Payee) AND NOT is_deleted
                    """, new { CompanyId = companyId, No = chequeNo, Amount = amount, Payee = payee ?? "" }, tx, cancellationToken: ct));
        }
        bool isReprint = prior > 0;
        // Example: one earlier print and the reason "ok" (2 characters after trimming) gets the
        // 422 "already printed 1 time" reply. The early return rolls the transaction back and
        // releases the lock.
        if (isReprint && (reason is null || reason.Length < 3))
            return Results.Json(
                new ApiError("REPRINT_REASON_REQUIRED",
                    $"This cheque was already printed {prior} time{(prior == 1 ? "" : "s")}. Give the reason for printing it again.",
                    null, null),
                statusCode: 422);

        // copy_no is prior + 1, so the first print is copy 1. jsonb_strip_nulls drops nudges that
        // were not sent, so NudgeX 1.5 with no NudgeY stores {"nudgeX": 1.5}. A null cheque date
        // stays NULL through the ::date cast.
        Guid id = await conn.ExecuteScalarAsync<Guid>(new CommandDefinition(
            """
            INSERT INTO cheque_print_log
              (company_id, format_id, format_name, bank_account_id, kind, payee, amount, currency, cheque_no, cheque_date,
               source_type, source_id, source_ref, copy_no, is_reprint, reprint_reason, printed_by, extra, updated_by)
            VALUES
              (@CompanyId, @FormatId, @FormatName, @BankAccountId, @Kind, @Payee, @Amount, @Currency, @ChequeNo, @ChequeDate::date,
               @SourceType, @SourceId, @SourceRef, @CopyNo, @IsReprint, @Reason, @UserId,
               jsonb_strip_nulls(jsonb_build_object('nudgeX', @NudgeX::numeric, 'nudgeY', @NudgeY::numeric)), @UserId)
            RETURNING id
            """, new
        {
            CompanyId = companyId,
            FormatId = req.FormatId,
            FormatName = formatName,
            BankAccountId = bankAccountId,
            Kind = kind,
            Payee = payee,
            Amount = amount,
            Currency = currency,
            ChequeNo = chequeNo,
            ChequeDate = chequeDateText,
            SourceType = sourceType,
            SourceId = req.SourceId,
            SourceRef = sourceRef,
            CopyNo = prior + 1,
            IsReprint = isReprint,
            Reason = isReprint ? reason : null,
            UserId = userId,
            req.NudgeX,
            req.NudgeY,
        }, tx, cancellationToken: ct));

        // Once committed, the print stands, even if the audit write below fails.
        await tx.CommitAsync(ct);

        // CancellationToken.None stops a request cancelled after the commit from also cancelling
        // its audit entry. The action name tells a calibration, a reprint and a first print apart.
        await audit.WriteAsync(
            kind == "CALIBRATION" ? "cheque.calibration" : isReprint ? "cheque.reprint" : "cheque.print",
            "cheque_print_log", id,
            new { payee, amount, chequeNo, sourceType, sourceRef, printCount = prior + 1, reason = isReprint ? reason : null, formatName },
            CancellationToken.None);

        // Returns the new row's id, its copy number and whether it counted as a reprint.
        return Results.Ok(new ChequePrintLogResult(id, prior + 1, isReprint));
    }

    /// <summary>
    /// The print log, newest first, between two dates (the end date included). A blank bound is open; a date
    /// that does not parse is refused.
    /// </summary>
    public static async Task<IResult> ListLogAsync(
        string? from, string? to, string? q, int? limit, IEntitlements ent, NpgsqlDataSource db, RequestScope scope, CancellationToken ct)
    {
        // Both date bounds are optional and are parsed strictly. The search and the row limit are
        // also optional.
        if (ApiErrors.FeatureGate(ent, Feature.Bank) is { } blocked) return blocked;

        DateOnly? fromDate = null, toDate = null;
        // A bound that is present but does not parse is refused. It is never treated as open.
        if (!string.IsNullOrWhiteSpace(from))
        {
            if (!DateOnly.TryParseExact(from.Trim(), "yyyy-MM-dd", System.Globalization.CultureInfo.InvariantCulture, System.Globalization.DateTimeStyles.None, out DateOnly d))
                return ApiErrors.Validation("from must be YYYY-MM-DD.");
            fromDate = d;
        }
        if (!string.IsNullOrWhiteSpace(to))
        {
            if (!DateOnly.TryParseExact(to.Trim(), "yyyy-MM-dd", System.Globalization.CultureInfo.InvariantCulture, System.Globalization.DateTimeStyles.None, out DateOnly d))
                return ApiErrors.Validation("to must be YYYY-MM-DD.");
            toDate = d;
        }

        Guid companyId = await scope.CompanyIdAsync(ct);
        string? term = string.IsNullOrWhiteSpace(q) ? null : q.Trim();
        // A missing limit becomes 100, and the value is clamped to 1..500. Example: 0 becomes 1
        // and 1000 becomes 500.
        int take = Math.Clamp(limit ?? 100, 1, 500);

        await using NpgsqlConnection conn = await db.OpenConnectionAsync(ct);

        // The upper bound is "before the day after to", so setting from and to to the same day
        // returns that whole day. Ties on printed_at are broken by id so the order stays stable.
        // The LEFT JOIN keeps rows whose printer has no user record, with PrintedBy left null.
        IEnumerable<ChequePrintLogDto> rows = await conn.QueryAsync<ChequePrintLogDto>(new CommandDefinition(
            """
            SELECT l.id AS Id, l.kind AS Kind, l.format_name AS FormatName, l.payee AS Payee, l.amount AS Amount,
                   l.currency AS Currency, l.cheque_no AS ChequeNo, to_char(l.cheque_date, 'YYYY-MM-DD') AS ChequeDate,
                   l.source_type AS SourceType, l.source_ref AS SourceRef, l.copy_no AS CopyNo, l.is_reprint AS IsReprint,
                   l.reprint_reason AS ReprintReason, u.username AS PrintedBy,
                   to_char(l.printed_at AT TIME ZONE 'UTC', 'YYYY-MM-DD"T"HH24:MI:SS"Z"') AS PrintedAt
            FROM cheque_print_log l LEFT JOIN app_user u ON u.id = l.printed_by
            WHERE l.company_id = @CompanyId AND NOT l.is_deleted
              AND (@From::date IS NULL OR l.printed_at >= @From::date)
              AND (@To::date IS NULL OR l.printed_at < @To::date + 1)
              AND (@Q IS NULL OR l.payee ILIKE '%' || @Q || '%' OR l.cheque_no ILIKE '%' || @Q || '%' OR l.source_ref ILIKE '%' || @Q || '%')
            ORDER BY l.printed_at DESC, l.id DESC
            LIMIT @Take
            """,
            new
            {
                CompanyId = companyId,
                Q = term,
                Take = take,
                From = fromDate?.ToString("yyyy-MM-dd", System.Globalization.CultureInfo.InvariantCulture),
                To = toDate?.ToString("yyyy-MM-dd", System.Globalization.CultureInfo.InvariantCulture),
            }, cancellationToken: ct));

        // Rows come back newest first, at most take of them.
        return Results.Ok(rows.AsList());
    }
}
