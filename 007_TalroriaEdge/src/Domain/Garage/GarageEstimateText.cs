/*
 * Keeps the estimate's printed text block in two places: company defaults stored as JSON in
 * app_setting, and one live row per job in garage_job_estimate_text. ReadDefaultsAsync fills any
 * unset panel flag from the garage.print setting's estimate chips. FromDefaultsAsync turns those
 * defaults into a block. EffectiveAsync prints the saved row or, if there is none, the defaults
 * without storing anything. EnsureAsync and SaveAsync write the row, and both pass text through
 * Normalise first. FreezeAsync makes sure a row exists and then serialises it with ToJson;
 * FromJson reads that frozen form back.
 */
using System.Text.Json;
using Dapper;
using Npgsql;
using Talroria.Contracts;

namespace Talroria.Edge.Domain.Garage;

/// The text block printed under an estimate job's items — per-document values in garage_job_estimate_text. Three
/// optional parts (intro, scope, terms), an attention line, and three signature panels, seeded from the settings through a precedence chain. Frozen into docs.doc_snapshot.
public static class GarageEstimateText
{
    /// app_setting key for the company defaults (value: the Defaults JSON below).
    public const string SettingKey = "garage.estimateText";
    /// <summary>
    /// Caps on each text field. Clean applies them through Normalise before every row write, and
    /// ReadDefaultsAsync applies them to the three default texts.
    /// </summary>
    public const int MaxAttentionName = 120;
    public const int MaxDesignation = 80;
    public const int MaxPhone = 30;
    public const int MaxIntroduction = 2000;

    public const int MaxScope = 4000;
    public const int MaxTerms = 4000;

    /// <summary>
    /// Web defaults give camelCase property names when writing and case-insensitive matching when
    /// reading, so every JSON form here uses the same names.
    /// </summary>
    private static readonly JsonSerializerOptions Json = new(JsonSerializerDefaults.Web);

    /// A block identity-free, for copying between records and for freezing into a snapshot.
    public sealed record Values(
        Guid? AttentionContactId,
        string? AttentionName,
        string? AttentionDesignation,
        string? AttentionPhone,
        string? Introduction,
        string? ScopeOfWork,
        string? Terms,
        bool ShowStamp = true,
        bool ShowSignature = true,
        bool ShowCustomerSignature = true)
    {
        /// The printed contact line — the name with designation and phone, joined by commas; null without a name.
        public string? AttentionLine
        {
            get
            {
                // Blank parts are dropped and the rest are trimmed before joining. For example, a
                // name of " R ", no designation and a phone of "555 " give "R, 555".
                var s = string.Join(", ", new[] { AttentionName, AttentionDesignation, AttentionPhone }
                    .Where(x => !string.IsNullOrWhiteSpace(x)).Select(x => x!.Trim()));
                // A designation or phone alone never makes a line: the name must be present, or
                // the result is null.
                return s.Length > 0 && !string.IsNullOrWhiteSpace(AttentionName) ? s : null;
            }
        }
    }

    /// The company-wide defaults: texts and which signature panels print.
    public sealed record Defaults(
        string? Introduction,
        string? ScopeOfWork,
        string? Terms,
        bool ShowStamp = true,
        bool ShowSignature = true,
        bool ShowCustomerSignature = true)
    { public static readonly Defaults Empty = new(null, null, null, true, true, true); }

    /// The live row: the block and its RowVersion.
    public sealed record Row(Guid Id, long RowVersion, Values Values);

    /// <summary>
    /// Dapper target for the aliased columns in ReadAsync; the property names must match the AS
    /// aliases.
    /// </summary>
    private sealed class RowData
    {
        public Guid Id { get; set; }
        public long RowVersion { get; set; }
        public Guid? AttentionContactId { get; set; }
        public string? AttentionName { get; set; }
        public string? AttentionDesignation { get; set; }
        public string? AttentionPhone { get; set; }
        public string? Introduction { get; set; }
        public string? ScopeOfWork { get; set; }
        public string? Terms { get; set; }
        public bool ShowStamp { get; set; }
        public bool ShowSignature { get; set; }
        public bool ShowCustomerSignature { get; set; }
    }

    /// <summary>
    /// The flags are nullable here so that a flag missing from the stored JSON reads as unset and
    /// triggers the print-chip fallback instead of defaulting to false.
    /// </summary>
    private sealed class DefaultsWire
    {
        public string? Introduction { get; set; }
        public string? ScopeOfWork { get; set; }
        public string? Terms { get; set; }
        public bool? ShowStamp { get; set; }
        public bool? ShowSignature { get; set; }
        public bool? ShowCustomerSignature { get; set; }
    }

    /// <summary>
    /// Primary-contact projection: Role becomes the designation and Mobile becomes the phone in
    /// FromDefaultsAsync.
    /// </summary>
    private sealed class ContactRow
    {
        public Guid Id { get; set; }
        public string Name { get; set; } = "";
        public string? Role { get; set; }
        public string? Mobile { get; set; }
    }

    /// <summary>
    /// Same shape as Values but without AttentionContactId, so a frozen snapshot holds only what is
    /// printed.
    /// </summary>
    private sealed class FrozenWire
    {
        public string? AttentionName { get; set; }
        public string? AttentionDesignation { get; set; }
        public string? AttentionPhone { get; set; }
        public string? Introduction { get; set; }
        public string? ScopeOfWork { get; set; }
        public string? Terms { get; set; }
        /// <summary>
        /// Nullable so that a snapshot without a flag reads back as true in FromJson.
        /// </summary>
        public bool? ShowStamp { get; set; }
        public bool? ShowSignature { get; set; }
        public bool? ShowCustomerSignature { get; set; }
    }

    // --- Company defaults (app_setting garage.estimateText) ------------------

    public static async Task<Defaults> ReadDefaultsAsync(NpgsqlConnection conn, NpgsqlTransaction? tx,
        Guid companyId, CancellationToken ct)
    {
        // Only a live (not soft-deleted) setting counts, so a deleted setting behaves as if no
        // defaults were ever saved.
        var raw = await conn.ExecuteScalarAsync<string?>(new CommandDefinition(
            "SELECT value::text FROM app_setting WHERE company_id = @CompanyId AND key = @Key AND NOT is_deleted",
            new { CompanyId = companyId, Key = SettingKey }, tx, cancellationToken: ct));
        DefaultsWire? wire = null;
        if (!string.IsNullOrWhiteSpace(raw))
            try
            {
                // A setting that is blank or not valid JSON is treated as absent, so every flag
                // then comes from the print chips.
                wire = JsonSerializer.Deserialize<DefaultsWire>(raw, Json);
            }
            catch (JsonException)
            {
                wire = null;
            }

        // Unset flags inherit the estimate chips of the print setting (garage.print): the advisor's chip drives
        // the stamp and signature, the customer's chip the customer signature.
        if (wire is null || wire.ShowStamp is null || wire.ShowSignature is null || wire.ShowCustomerSignature is null)
        {
            // The second query runs only when at least one flag is missing. After these
            // assignments all three flags are non-null, which the null-forgiving reads below
            // depend on.
            var (chipStamp, chipSign) = await PrintChipsAsync(conn, tx, companyId, ct);
            wire ??= new DefaultsWire();
            wire.ShowStamp ??= chipStamp;
            wire.ShowSignature ??= chipStamp;
            wire.ShowCustomerSignature ??= chipSign;
        }

        // Texts are capped when they are read as well, so stored defaults longer than the column
        // limits still come back within range.
        return new Defaults(
            Clean(wire.Introduction, MaxIntroduction), Clean(wire.ScopeOfWork, MaxScope), Clean(wire.Terms, MaxTerms),
            wire.ShowStamp!.Value, wire.ShowSignature!.Value, wire.ShowCustomerSignature!.Value);
    }

    private static async Task<(bool Stamp, bool Sign)> PrintChipsAsync(NpgsqlConnection conn, NpgsqlTransaction? tx,
        Guid companyId, CancellationToken ct)
    {
        var raw = await conn.ExecuteScalarAsync<string?>(new CommandDefinition(
            "SELECT value::text FROM app_setting WHERE company_id = @CompanyId AND key = @Key AND NOT is_deleted",
            new { CompanyId = companyId, Key = "garage.print" }, tx, cancellationToken: ct));
        IReadOnlyDictionary<string, bool>? chips = null;
        if (!string.IsNullOrWhiteSpace(raw))
            try
            {
                // Only the estimate section's Show map is used. A missing section, or JSON that is
                // not valid, leaves chips null.
                chips = JsonSerializer.Deserialize<GaragePrintSettingsDto>(raw, Json)?.Estimate?.Show;
            }
            catch (JsonException)
            {
                chips = null;
            }

        // The stamp chip defaults to off. It is true only when the map exists and signatureAdvisor
        // is present and true.
        var stamp = chips is not null && chips.TryGetValue("signatureAdvisor", out var s1) && s1;
        // The customer chip defaults to on: it is false only when signatureCustomer is present and
        // false. With no print setting at all, the result is (false, true).
        var signature = chips is null || !chips.TryGetValue("signatureCustomer", out var s2) || s2;
        return (stamp, signature);
    }

    /// <summary>
    /// Stores the defaults as given; trimming and capping happen later, when they are read back.
    /// The upsert also clears is_deleted, so saving brings back a soft-deleted setting.
    /// </summary>
    public static Task WriteDefaultsAsync(NpgsqlConnection conn, NpgsqlTransaction tx, Guid companyId, Guid? userId,
        Defaults d, CancellationToken ct) =>
        conn.ExecuteAsync(new CommandDefinition("""
            INSERT INTO app_setting (company_id, key, value, updated_by)
            VALUES (@CompanyId, @Key, @Value::jsonb, @UserId)
            ON CONFLICT (company_id, key) DO UPDATE
            SET value = EXCLUDED.value, is_deleted = false, updated_by = EXCLUDED.updated_by
            """, new
        {
            CompanyId = companyId,
            Key = SettingKey,
            UserId = userId,
            Value = JsonSerializer.Serialize(new DefaultsWire
            {
                Introduction = d.Introduction,
                ScopeOfWork = d.ScopeOfWork,
                Terms = d.Terms,
                ShowStamp = d.ShowStamp,
                ShowSignature = d.ShowSignature,
                ShowCustomerSignature = d.ShowCustomerSignature,
            }, Json),
        }, tx, cancellationToken: ct));

    // --- The per-document row -------------------------------------------------

    public static async Task<Row?> ReadAsync(NpgsqlConnection conn, NpgsqlTransaction? tx, Guid jobId,
        CancellationToken ct, bool forUpdate = false)
    {
        // With forUpdate, FOR UPDATE locks the live row until the caller's transaction ends, so it
        // serialises edits only when a transaction is passed.
        var d = await conn.QuerySingleOrDefaultAsync<RowData>(new CommandDefinition($"""
            SELECT id AS Id, row_version AS RowVersion, attention_contact_id AS AttentionContactId, attention_name AS AttentionName,
                   attention_designation AS AttentionDesignation, attention_phone AS AttentionPhone, introduction AS Introduction,
                   scope_of_work AS ScopeOfWork, terms AS Terms, show_stamp AS ShowStamp, show_signature AS ShowSignature,
                   show_customer_signature AS ShowCustomerSignature
            FROM garage_job_estimate_text
            WHERE garage_job_id = @JobId AND NOT is_deleted
            {(forUpdate ? "FOR UPDATE" : "")}
            """, new { JobId = jobId }, tx, cancellationToken: ct));
        // Returns null when the job has no live row, which lets callers choose between seeding,
        // inserting and updating.
        return d is null ? null : new Row(d.Id, d.RowVersion,
            new Values(d.AttentionContactId, d.AttentionName, d.AttentionDesignation, d.AttentionPhone,
                d.Introduction, d.ScopeOfWork, d.Terms, d.ShowStamp, d.ShowSignature, d.ShowCustomerSignature));
    }

    /// Values from the defaults — for the editor's empty state and POST /estimate-text/seed; null contact unless
    /// <paramref name="withPrimaryContact"/> (the job customer's primary contact). Not persisted.
    public static async Task<Values> FromDefaultsAsync(NpgsqlConnection conn, NpgsqlTransaction? tx, Guid companyId, Guid jobId,
        CancellationToken ct, bool withPrimaryContact = false)
    {
        // The primary-contact query below runs only on request. Otherwise the attention fields
        // stay null, so the block prints no contact line.
        var defaults = await ReadDefaultsAsync(conn, tx, companyId, ct);
        // The contact is found through the doc row for jobId within the same company. Only a live
        // primary contact qualifies, and LIMIT 1 caps the result at one row.
        var primary = withPrimaryContact
            ? await conn.QuerySingleOrDefaultAsync<ContactRow>(new CommandDefinition("""
                SELECT c.id AS Id, c.name AS Name, c.role AS Role, c.mobile AS Mobile
                FROM doc d
                JOIN garage_customer_contact c ON c.party_id = d.party_id AND c.company_id = d.company_id AND c.is_primary AND NOT c.is_deleted
                WHERE d.id = @JobId AND d.company_id = @CompanyId
                LIMIT 1
                """, new { JobId = jobId, CompanyId = companyId }, tx, cancellationToken: ct))
            : null;
        // Contact values are taken as stored here; Normalise trims and caps them only when the
        // block is written.
        return new Values(primary?.Id, primary?.Name, primary?.Role, primary?.Mobile,
            defaults.Introduction, defaults.ScopeOfWork, defaults.Terms,
            defaults.ShowStamp, defaults.ShowSignature, defaults.ShowCustomerSignature);
    }

    /// The printing block: the saved row's values, or the defaults (blank signature names), without persisting —
    /// so a never-edited estimate prints as the editor shows it, unsaved.
    public static async Task<Values> EffectiveAsync(NpgsqlConnection conn, NpgsqlTransaction? tx, Guid companyId, Guid jobId, CancellationToken ct)
        => (await ReadAsync(conn, tx, jobId, ct))?.Values ?? await FromDefaultsAsync(conn, tx, companyId, jobId, ct);

    /// The saved row, or — if none — one seeded from the defaults (blank names, no attention contact), inserted.
    public static async Task<Row> EnsureAsync(NpgsqlConnection conn, NpgsqlTransaction tx, Guid companyId, Guid jobId,
        Guid? userId, CancellationToken ct)
    {
        // Reuses an existing live row as it is, so later changes to the defaults never overwrite a
        // job's saved block.
        var existing = await ReadAsync(conn, tx, jobId, ct);
        if (existing is not null) return existing;
        // Seeded without the primary contact, so a new row starts with blank attention fields.
        var v = await FromDefaultsAsync(conn, tx, companyId, jobId, ct);
        // The conflict clause targets the partial unique index on live rows. If another
        // transaction inserted first, this insert does nothing, and the reread returns that row.
        await conn.ExecuteAsync(new CommandDefinition("""
            INSERT INTO garage_job_estimate_text
              (company_id, garage_job_id, attention_contact_id, attention_name, attention_designation, attention_phone,
               introduction, scope_of_work, terms, show_stamp, show_signature, show_customer_signature, updated_by)
            VALUES (@CompanyId, @JobId, @AttentionContactId, @AttentionName, @AttentionDesignation, @AttentionPhone,
                    @Introduction, @ScopeOfWork, @Terms, @ShowStamp, @ShowSignature, @ShowCustomerSignature, @UserId)
            ON CONFLICT (garage_job_id) WHERE NOT is_deleted DO NOTHING
            """, Params(companyId, jobId, Normalise(v), userId), tx, cancellationToken: ct));
        // Reading back instead of building the Row locally gives the database-assigned Id and
        // RowVersion.
        return (await ReadAsync(conn, tx, jobId, ct))!;
    }

    /// Upsert the block (an optimistically-checked PUT passes exists=true). The caller bumps the header's
    /// RowVersion and checks conflict first; returns the fresh row.
    public static async Task<Row> SaveAsync(NpgsqlConnection conn, NpgsqlTransaction tx, Guid companyId, Guid jobId,
        Guid? userId, Values v, bool exists, CancellationToken ct)
    {
        // Values are normalised before either statement, so the stored text is always trimmed,
        // uses LF line breaks and stays within the caps.
        var p = Params(companyId, jobId, Normalise(v), userId);
        // exists selects UPDATE or INSERT. The UPDATE leaves company_id and the row identity alone
        // and changes only the content and updated_by.
        await conn.ExecuteAsync(new CommandDefinition(exists
            ? """
              UPDATE garage_job_estimate_text
              SET attention_contact_id = @AttentionContactId, attention_name = @AttentionName, attention_designation = @AttentionDesignation,
                  attention_phone = @AttentionPhone, introduction = @Introduction, scope_of_work = @ScopeOfWork, terms = @Terms,
                  show_stamp = @ShowStamp, show_signature = @ShowSignature, show_customer_signature = @ShowCustomerSignature, updated_by = @UserId
              WHERE garage_job_id = @JobId AND NOT is_deleted
              """
            : """
              INSERT INTO garage_job_estimate_text
                (company_id, garage_job_id, attention_contact_id, attention_name, attention_designation, attention_phone,
                 introduction, scope_of_work, terms, show_stamp, show_signature, show_customer_signature, updated_by)
              VALUES (@CompanyId, @JobId, @AttentionContactId, @AttentionName, @AttentionDesignation, @AttentionPhone,
                      @Introduction, @ScopeOfWork, @Terms, @ShowStamp, @ShowSignature, @ShowCustomerSignature, @UserId)
              """, p, tx, cancellationToken: ct));
        // Reread so the caller gets the row exactly as stored, including its RowVersion.
        return (await ReadAsync(conn, tx, jobId, ct))!;
    }

    /// <summary>
    /// Property names match the @ placeholders in both the insert and update statements, and Dapper
    /// binds them by name.
    /// </summary>
    private static object Params(Guid companyId, Guid jobId, Values v, Guid? userId) => new
    {
        CompanyId = companyId,
        JobId = jobId,
        v.AttentionContactId,
        v.AttentionName,
        v.AttentionDesignation,
        v.AttentionPhone,
        v.Introduction,
        v.ScopeOfWork,
        v.Terms,
        v.ShowStamp,
        v.ShowSignature,
        v.ShowCustomerSignature,
        UserId = userId,
    };

    /// The snapshot projection for an estimate approval (ApprovalSnapshot.cs): ensure the row exists, return its
    /// frozen JSON — the block printed at approval, immutable with this approval.
    public static async Task<string> FreezeAsync(NpgsqlConnection conn, NpgsqlTransaction tx, Guid companyId, Guid jobId, Guid? userId, CancellationToken ct)
        => ToJson((await EnsureAsync(conn, tx, companyId, jobId, userId, ct)).Values);

    // --- Frozen JSON -------------------------------------------------------

    /// The block → the frozen form: names, texts and panel flags, without the contact identity.
    public static string ToJson(Values v) => JsonSerializer.Serialize(new FrozenWire
    {
        AttentionName = v.AttentionName, AttentionDesignation = v.AttentionDesignation, AttentionPhone = v.AttentionPhone,
        Introduction = v.Introduction, ScopeOfWork = v.ScopeOfWork, Terms = v.Terms,
        ShowStamp = v.ShowStamp, ShowSignature = v.ShowSignature, ShowCustomerSignature = v.ShowCustomerSignature,
    }, Json);

    /// Frozen JSON → Values (no contact identity frozen — the printable side is the text). Null for null / bad JSON.
    public static Values? FromJson(string? json)
    {
        // A null or whitespace snapshot returns null rather than an empty block, so callers can
        // tell "no snapshot" apart from "blank block".
        if (string.IsNullOrWhiteSpace(json)) return null;
        try
        {
            // A JSON null literal deserialises to null and also returns null. Missing flags come
            // back true, which matches the record defaults.
            var w = JsonSerializer.Deserialize<FrozenWire>(json, Json);
            return w is null ? null : new Values(null, w.AttentionName, w.AttentionDesignation, w.AttentionPhone,
                w.Introduction, w.ScopeOfWork, w.Terms, w.ShowStamp ?? true, w.ShowSignature ?? true, w.ShowCustomerSignature ?? true);
        }
        catch (JsonException)
        {
            // Malformed JSON is swallowed and reported as null, the same as a missing snapshot.
            return null;
        }
    }

    // --- Text helpers --------------------------------------------------------

    /// Normalise pasted text: CRLF/CR → LF, trim ends, blank → null, hard-cap to the column length. Cap, don't throw.
    public static string? Clean(string? text, int max)
    {
        if (text is null) return null;
        // CRLF is replaced before lone CR so that a Windows line break becomes one LF, not two.
        // For example, " a\r\nb " becomes "a\nb".
        var s = text.Replace("\r\n", "\n").Replace('\r', '\n').Trim();
        // Text that is only whitespace or line breaks becomes null, so empty sections are stored
        // as NULL and not as empty strings.
        if (s.Length == 0) return null;
        // Cuts at the cap and then trims again, so the result can be shorter than max but never
        // longer. With max 5, "abcd efg" becomes "abcd".
        return s.Length > max ? s[..max].TrimEnd() : s;
    }

    /// <summary>
    /// Only the six text fields change; the contact id and the three flags pass through untouched.
    /// </summary>
    public static Values Normalise(Values v) => v with
    {
        AttentionName = Clean(v.AttentionName, MaxAttentionName),
        AttentionDesignation = Clean(v.AttentionDesignation, MaxDesignation),
        AttentionPhone = Clean(v.AttentionPhone, MaxPhone),
        Introduction = Clean(v.Introduction, MaxIntroduction),
        ScopeOfWork = Clean(v.ScopeOfWork, MaxScope),
        Terms = Clean(v.Terms, MaxTerms),
    };

    /// Break paragraphs into print rows at <paramref name="maxChars"/> (word-wrap + the printed text's blank lines
    /// between paragraphs) for the printed layout, where each row centers and never splits across a page.
    public static IReadOnlyList<string> PrintRows(string? text, int maxChars = 600)
    {
        var rows = new List<string>();
        // Returns an empty list, never null, for missing or blank text.
        if (string.IsNullOrWhiteSpace(text)) return rows;
        // A gap is only noted here and emitted just before the next text line. This drops leading
        // and trailing blank lines and collapses any run of blank lines into one empty row.
        var pendingGap = false;
        foreach (var raw in text.Replace("\r\n", "\n").Replace('\r', '\n').Split('\n'))
        {
            // Tabs become single spaces and trailing spaces are removed, but leading spaces stay,
            // so indentation survives.
            var line = raw.TrimEnd().Replace('\t', ' ');
            if (line.Trim().Length == 0)
            {
                // Blank lines before the first text row never set the gap, so the output never
                // starts with an empty row.
                if (rows.Count > 0) pendingGap = true;
                continue;
            }
            if (pendingGap) { rows.Add(""); pendingGap = false; }
            // wrap at the last space before the limit; a run with no space near there is cut at maxChars
            while (line.Length > maxChars)
            {
                // The loop condition keeps maxChars inside the string, which LastIndexOf needs for
                // its start index. The search goes backward from that position.
                var cut = line.LastIndexOf(' ', maxChars);
                // A break earlier than half the limit is rejected, which avoids very short rows.
                // With maxChars 10, "abcdefg hijk" splits at 7 into "abcdefg" and "hijk", while
                // "ab cdefghijkl" is cut hard into "ab cdefghi" and "jkl".
                if (cut < maxChars / 2) cut = maxChars;
                rows.Add(line[..cut].TrimEnd());
                // The space at the break is trimmed off, so the next row never starts with the
                // separator.
                line = line[cut..].TrimStart();
            }
            // Adds the final piece, which is now within the limit. A line that was cut exactly at
            // its end leaves an empty remainder and adds nothing.
            if (line.Length > 0) rows.Add(line);
        }
        return rows;
    }
}
