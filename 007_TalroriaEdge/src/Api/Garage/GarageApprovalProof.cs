using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Text.RegularExpressions;
using Dapper;
using Npgsql;
using Talroria.Contracts;
using Talroria.Edge.Domain.Garage;

namespace Talroria.Edge.Api.Garage;

/// <summary>
/// How the company decides that a draft may be saved. The rule is chosen per
/// channel (how the approval was asked for): a signature gives the record on
/// its own, a call or a message gives a proof the company keeps - the
/// customer's own signature, or a code that was read back. Below the
/// threshold the record gives by itself.
/// </summary>
internal static partial class GarageApprovalProof
{
    /// <summary>The one value of the setting: the preset of each channel and the amount.</summary>
    public const string SettingsKey = "garage.approval-proof";
    /// <summary>How long a sent code stays good, so a stale code cannot close a later sale.</summary>
    public const int CodeMinutes = 30;
    /// <summary>Wrong codes before the code is thrown away and a new one has to be sent.</summary>
    public const int MaxWrongCodes = 5;

    public const string KindSignature = "SIGNATURE";
    public const string KindCode = "CODE";
    public const string KindPhoto = "PHOTO";
    public const string KindNone = "NONE";
    /// <summary>The code and the picture of the reply, given together (the strict WhatsApp rule).</summary>
    public const string KindCodePhoto = "CODE_PHOTO";


    private static readonly JsonSerializerOptions Json = new(JsonSerializerDefaults.Web);
    /// <summary>
    /// Only a tag at the very end of the note is read, and its leading spaces are part of the
    /// match, so the note before it comes back without them. The optional part is eight lowercase
    /// hex characters, the form the code path writes from the stored hash.
    /// </summary>
    private static readonly Regex TagPattern = new(@"\s*\[proof:([A-Z_]+)(?::([0-9a-f]{8}))?\]\s*$", RegexOptions.CultureInvariant);
    private static readonly Regex AnyTag = new(@"\s*\[proof:[^\]]*\]", RegexOptions.CultureInvariant);
    private static readonly Regex FourDigits = new(@"^\d{4}$", RegexOptions.CultureInvariant);


    // Every kind a proof can be, when the rule asks for none in particular.
    private static readonly string[] AllKinds = [KindSignature, KindCode, KindPhoto];

    public static void Map(IEndpointRouteBuilder api)
    {
        api.MapGet("/garage/settings/approval-proof", GetSettingsAsync);
        api.MapPut("/garage/settings/approval-proof", SaveSettingsAsync);
        api.MapGet("/garage/jobs/{jobId:guid}/approval-proof", GetRequirementAsync);
        api.MapPost("/garage/jobs/{jobId:guid}/approval-code", IssueCodeAsync);
    }


    // The one setting as it rests: three presets and the amount.
    private sealed class SettingsValue
    {
        public string? InPerson { get; set; }
        public string? Phone { get; set; }
        public string? WhatsApp { get; set; }
        public decimal? Threshold { get; set; }
    }

    /// <summary>
    /// What the rule asks for one channel and amount.
    /// </summary>
    internal sealed record Requirement(bool Required, string Preset, string[] Accepted,
        bool NeedsPhoto, string Sentence);

    private static string PresetOr(string? value, string fallback) =>
        value is not null && GarageApprovalProofPresets.All.Contains(value, StringComparer.Ordinal)
            ? value : fallback;

    // The three presets and the amount - the lines of `garage.approval-proof`
    // as it rests. Without a value (or with a value that is not JSON) the
    // recommendation is in force; an unknown preset falls back to the
    // recommended one and a missing or out-of-range amount to 500.
    internal static async Task<Policy> ReadPolicyAsync(NpgsqlConnection conn, NpgsqlTransaction? tx, Guid companyId, CancellationToken ct)
    {
        var json = await conn.ExecuteScalarAsync<string?>(
            new CommandDefinition("SELECT value::text FROM app_setting WHERE company_id = @CompanyId AND key = @Key AND NOT is_deleted",
                new { CompanyId = companyId, Key = SettingsKey }, tx, cancellationToken: ct));
        if (string.IsNullOrWhiteSpace(json)) return Recommended;
        SettingsValue? stored = null;
        // Bad JSON is swallowed on purpose, so the recommended policy applies instead of the read
        // failing.
        try { stored = JsonSerializer.Deserialize<SettingsValue>(json, Json); } catch (JsonException) { }
        if (stored is null) return Recommended;
        // An amount outside 0 to 100,000,000 is treated as absent and replaced by 500, the same
        // range that SaveSettingsAsync enforces.
        var threshold = stored.Threshold is { } th && th >= 0 && th <= 100_000_000m ? th : DefaultThreshold;
        return new Policy(
            PresetOr(stored.InPerson, Recommended.InPerson),
            PresetOr(stored.Phone, Recommended.Phone),
            PresetOr(stored.WhatsApp, Recommended.WhatsApp),
            threshold);
    }

    /// <summary>
    /// The company's base currency: the threshold is in it.
    /// </summary>
    private static Task<string> BaseCurrencyAsync(NpgsqlConnection conn, Guid companyId, CancellationToken ct) =>
        conn.ExecuteScalarAsync<string?>(new CommandDefinition("SELECT base_currency FROM company WHERE id = @Id",
                new { Id = companyId }, cancellationToken: ct))
            .ContinueWith(t => t.Result ?? "AED", ct);

    public static async Task<IResult> GetSettingsAsync(IEntitlements ent, NpgsqlDataSource db, RequestScope scope, CancellationToken ct)
    {
        var gate = GarageAccess.Gate(ent); if (gate is not null) return gate;
        var companyId = await scope.CompanyIdAsync(ct);
        await using var conn = await db.OpenConnectionAsync(ct);
        var (inPerson, phone, whatsapp, threshold) = await ReadPolicyAsync(conn, null, companyId, ct);
        var currency = await BaseCurrencyAsync(conn, companyId, ct);
        return Results.Ok(new ApprovalProofSettingsDto(inPerson, phone, whatsapp, threshold, currency));
    }

    public static async Task<IResult> SaveSettingsAsync(SaveApprovalProofSettingsRequest req, IEntitlements ent,
        NpgsqlDataSource db, RequestScope scope, CancellationToken ct)
    {
        var gate = GarageAccess.Gate(ent); if (gate is not null) return gate;
        var companyId = await scope.CompanyIdAsync(ct);
        var userId = await scope.UserIdAsync(ct);

        foreach (var p in new[] { req.InPerson, req.Phone, req.WhatsApp })
            if (p is not null && !GarageApprovalProofPresets.All.Contains(p, StringComparer.Ordinal))
                return GarageErrors.Validation("PROOF_PRESET_INVALID",
                    "A preset must be one of " + string.Join(", ", GarageApprovalProofPresets.All) + ".");
        // The range matches the one ReadPolicyAsync accepts, so a saved amount is never discarded
        // when it is read back.
        if (req.Threshold is { } th && (th < 0 || th > 100_000_000m))
            return GarageErrors.Validation("PROOF_THRESHOLD_INVALID", "The amount must be 0 or more.");

        await using var conn = await db.OpenConnectionAsync(ct);
        var current = await ReadPolicyAsync(conn, null, companyId, ct);
        // The whole value goes back together: leaving an absent field out keeps
        // what was stored, and a stored value is never left half written.
        var next = new SettingsValue
        {
            InPerson = req.InPerson ?? current.InPerson,
            Phone = req.Phone ?? current.Phone,
            WhatsApp = req.WhatsApp ?? current.WhatsApp,
            Threshold = req.Threshold is { } nth ? decimal.Round(nth, 2) : current.Threshold,
        };
        await conn.ExecuteAsync(new CommandDefinition(
            """
            INSERT INTO app_setting (company_id, key, value, updated_by)
            VALUES (@CompanyId, @Key, @Value::jsonb, @UserId)
            ON CONFLICT (company_id, key) DO UPDATE
            SET value = EXCLUDED.value, is_deleted = false, updated_at = now(), updated_by = EXCLUDED.updated_by
            """,
            new { CompanyId = companyId, Key = SettingsKey, UserId = userId,
                  Value = JsonSerializer.Serialize(next, Json) }, cancellationToken: ct));
        var currency = await BaseCurrencyAsync(conn, companyId, ct);
        // These are never null here, because current always comes back from ReadPolicyAsync with
        // all four values filled.
        return Results.Ok(new ApprovalProofSettingsDto(next.InPerson!, next.Phone!, next.WhatsApp!,
            next.Threshold!.Value, currency));
    }

    // ---- The rule ----

    // Below the threshold the chosen preset asks for no proof, bar the strict
    // one; a signature channel is only recorded.
    internal static Requirement Evaluate(Policy policy, string channel, decimal total)
    {
        // A null channel becomes the empty string and so falls into the WhatsApp preset.
        channel = (channel ?? "").ToUpperInvariant();
        if (channel == KindSignature)
            return new Requirement(false, "JUST_RECORD", AllKinds, false, "");
        // Every channel other than IN_PERSON and PHONE, EMAIL included, uses the WhatsApp preset.
        var preset = channel switch
        {
            "IN_PERSON" => policy.InPerson,
            "PHONE" => policy.Phone,
            _ => policy.WhatsApp,
        };
        // A threshold of 0 or less means every amount needs proof. With the default of 500, a
        // total of 499.99 needs none and exactly 500 needs proof.
        var bigEnough = policy.Threshold <= 0 || total >= policy.Threshold;
        switch (preset)
        {
            case "SIGN":
                {
                    return new Requirement(bigEnough, preset, [KindSignature, KindPhoto], false,
                        "Have the customer sign on the tablet, or attach a photo of the signed paper.");
                }
            case "CODE":
                {
                    return new Requirement(bigEnough, preset, [KindCode, KindSignature, KindPhoto], false,
                        "Send the customer a code and type the code they read back, or have them sign on the tablet.");
                }
            case "STRICT":
                {
                    var chatProof = channel is "WHATSAPP" or "EMAIL";
                    // STRICT needs proof at any amount. WHATSAPP and EMAIL accept only a code, and
                    // NeedsPhoto makes the caller add the reply picture. Other channels take a
                    // signature or a code.
                    return new Requirement(true, preset, chatProof ? [KindCode] : [KindSignature, KindCode], chatProof,
                        chatProof
                            ? "Strict: the customer's code and a photo or screenshot of the WhatsApp reply are needed."
                            : "Strict: the customer's signature on the tablet, or the code they read back, is needed.");
                }
            default:
                return new Requirement(false, "JUST_RECORD", AllKinds, false, "");
        }
    }

    internal static IResult ProofRequired(Requirement r) =>
        GarageErrors.Validation("APPROVAL_PROOF_REQUIRED", RequiredSentence(r));

    private static string RequiredSentence(Requirement r)
    {
        return "Proof of the customer's answer is needed before this can be saved. " + r.Sentence;
    }

    // The proof is about the lines and the money: change one afterwards and it
    // is not the proof of what now stands.
    internal static string LineSetHash(IEnumerable<ServiceLineState> lines) =>
        Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(
            string.Join("\n", lines.Select(s => $"{s.Line.LineKey:N}:{s.CurrentHash}").OrderBy(x => x, StringComparer.Ordinal)))))
            .ToLowerInvariant();

    internal static decimal Total(IEnumerable<ServiceLineState> lines) => lines.Sum(s => s.Line.LineTotal);

    /// <summary>
    /// The key is unique per job, so the code shares app_setting with the settings without
    /// colliding with them.
    /// </summary>
    private static string CodeKey(Guid jobId) => "garage.approval-code." + jobId.ToString("N");

    /// <summary>
    /// The hash binds the digits to this exact set of lines through lineSet, and the per-code salt
    /// keeps the 10,000 possible codes from sharing one precomputed table.
    /// </summary>
    private static string HashCode(string salt, string code, string lineSet) =>
        Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(salt + "|" + code + "|" + lineSet))).ToLowerInvariant();

    // What approval method does this job have to use, and for exactly what:
    // amount, currency and the sentence that explains the method. The price
    // only goes to the people who may see prices; the method is the same for
    // all of them.
    public static async Task<IResult> GetRequirementAsync(Guid jobId, string? channel, string? lineKeys,
        IEntitlements ent, NpgsqlDataSource db, RequestScope scope, CancellationToken ct)
    {
        var gate = GarageAccess.Gate(ent); if (gate is not null) return gate;
        var companyId = await scope.CompanyIdAsync(ct);
        var user = await scope.UserAsync(ct);
        await using var conn = await db.OpenConnectionAsync(ct);
        var (job, err) = await GarageEstimatesApi.LoadJobAsync(conn, null, companyId, jobId, user, false, ct);
        if (err is not null) return err;
        var policy = await ReadPolicyAsync(conn, null, companyId, ct);
        var states = await ServiceApprovalReader.LoadAsync(conn, null, companyId, jobId, ct);
        var lines = SelectLines(states, lineKeys);
        var total = Total(lines);
        // With no channel given, the answer is worked out as for PHONE.
        var ch = (channel ?? "PHONE").Trim().ToUpperInvariant();
        var req = Evaluate(policy, ch, total);
        var canSeePrices = GarageAccess.CanSeePrices(user);
        // The threshold and the currency go to every caller. Only the total is withheld from those
        // who may not see prices.
        return Results.Ok(new ApprovalProofRequirementDto(req.Required, req.Preset, [..req.Accepted],
            req.NeedsPhoto, canSeePrices ? total : null, policy.Threshold,
            await BaseCurrencyAsync(conn, companyId, ct), req.Sentence));
    }

    private static List<ServiceLineState> SelectLines(IReadOnlyList<ServiceLineState> states, string? lineKeys)
    {
        var issued = states.Where(GarageEstimatesApi.CoveredByWholeJob);
        if (string.IsNullOrWhiteSpace(lineKeys)) return issued.ToList();
        var keys = lineKeys.Split(',', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries)
            .Select(k => Guid.TryParse(k, out var g) ? g : Guid.Empty).ToHashSet();
        // With explicit keys, any job-card line with a listed key is taken, not only those covered
        // by the whole job. A key that cannot be parsed becomes Guid.Empty and matches no line.
        return states.Where(s => s.IsJobCardLine && keys.Contains(s.Line.LineKey)).ToList();
    }

    // ---- The code: four digits, sent by the company to the customer ----

    public static async Task<IResult> IssueCodeAsync(Guid jobId, IssueApprovalCodeRequest? req, IEntitlements ent,
        NpgsqlDataSource db, RequestScope scope, CancellationToken ct)
    {
        var gate = GarageAccess.Gate(ent); if (gate is not null) return gate;
        var companyId = await scope.CompanyIdAsync(ct);
        var userId = await scope.UserIdAsync(ct);
        var user = await scope.UserAsync(ct);
        await using var conn = await db.OpenConnectionAsync(ct);
        var (job, err) = await GarageEstimatesApi.LoadJobAsync(conn, null, companyId, jobId, user, false, ct);
        if (err is not null) return err;
        var states = await ServiceApprovalReader.LoadAsync(conn, null, companyId, jobId, ct);
        var keys = req?.LineKeys;
        // This picks lines the same way as SelectLines, so the line set hashed here matches the
        // one CheckAsync hashes for the same choice.
        var lines = keys?.Count > 0
            ? states.Where(s => s.IsJobCardLine && keys.Contains(s.Line.LineKey)).ToList()
            : states.Where(GarageEstimatesApi.CoveredByWholeJob).ToList();
        // No code is issued when there are no lines, which avoids storing a hash over an empty
        // set.
        if (lines.Count == 0)
            return GarageErrors.Validation("NOTHING_TO_APPROVE", "No issued line of this job card is awaiting the customer's decision.");

        // The range runs from 0 to 9999, and "D4" keeps the leading zeros: 7 is sent as "0007",
        // which FourDigits accepts.
        var code = RandomNumberGenerator.GetInt32(0, 10000).ToString("D4", System.Globalization.CultureInfo.InvariantCulture);
        // Eight random bytes make a 16-character lowercase hex salt.
        var salt = Convert.ToHexString(RandomNumberGenerator.GetBytes(8)).ToLowerInvariant();
        var lineSet = LineSetHash(lines);
        var expires = DateTimeOffset.UtcNow.AddMinutes(CodeMinutes);
        var stored = JsonSerializer.Serialize(new
        {
            salt,
            hash = HashCode(salt, code, lineSet),
            lineSet,
            expiresAt = expires.ToString("o", System.Globalization.CultureInfo.InvariantCulture),
            attempts = 0,
            channel = (req?.Channel ?? "").Trim().ToUpperInvariant(),
            sentBy = userId,
        }, Json);
        // There is one row per job. Issuing again replaces the previous code, resets attempts to 0
        // and clears is_deleted, so any earlier code stops working.
        await conn.ExecuteAsync(new CommandDefinition(
            """
            INSERT INTO app_setting (company_id, key, value, updated_by)
            VALUES (@CompanyId, @Key, @Value::jsonb, @UserId)
            ON CONFLICT (company_id, key) DO UPDATE
            SET value = EXCLUDED.value, is_deleted = false, updated_at = now(), updated_by = EXCLUDED.updated_by
            """,
            new { CompanyId = companyId, Key = CodeKey(jobId), UserId = userId, Value = stored }, cancellationToken: ct));
        var canSeePrices = GarageAccess.CanSeePrices(user);
        return Results.Ok(new ApprovalCodeDto(code, expires.ToString("o", System.Globalization.CultureInfo.InvariantCulture),
            lines.Count, canSeePrices ? Total(lines) : null, job.Currency, CodeMinutes));
    }

    // ---- The proof at the moment of the save ----

    /// <summary>
    /// `APPROVAL_PROOF_REQUIRED` when the rule asks for a proof and none was
    /// sent. The tag is what the record carries from now on: which kind settled
    /// it, and for a code the first eight hexadecimal characters of the salted
    /// code hash - enough to show, when two distinct sales are compared
    /// afterwards, that they were settled by the same, different, or no
    /// recorded code.
    /// </summary>
    internal static async Task<Checked> CheckAsync(NpgsqlDataSource db, NpgsqlConnection conn, NpgsqlTransaction tx,
        Guid companyId, Guid jobId, string channel, IReadOnlyCollection<ServiceLineState> lines,
        ApprovalProofInput? proof, Guid? evidenceAttachmentId, CancellationToken ct)
    {
        var policy = await ReadPolicyAsync(conn, tx, companyId, ct);
        var requirement = Evaluate(policy, channel, Total(lines));
        var kind = (proof?.Kind ?? KindNone).Trim().ToUpperInvariant();
        if (kind is not (KindSignature or KindCode or KindPhoto or KindNone))
            return Fail(GarageErrors.Validation("APPROVAL_PROOF_INVALID", "The proof must be a signature, a code or a photo."));

        // A signature channel with no proof is the plain record.
        if ((channel ?? "").ToUpperInvariant() == KindSignature && kind == KindNone)
            return new Checked(null, evidenceAttachmentId, null);
        if (kind == KindNone)
            return requirement.Required ? Fail(ProofRequired(requirement)) : new Checked(null, evidenceAttachmentId, null);

        // When no proof is required, any of the three real kinds may still be given and is checked
        // the same way.
        var accepted = requirement.Required ? requirement.Accepted : AllKinds;
        if (!accepted.Contains(kind, StringComparer.Ordinal))
            return Fail(ProofRequired(requirement));

        // A code proof takes a picture only from the proof itself and never from
        // evidenceAttachmentId. The other kinds fall back to evidenceAttachmentId.
        var attachment = proof?.AttachmentId ?? (kind == KindCode ? null : evidenceAttachmentId);
        if (kind is KindSignature or KindPhoto)
        {
            if (attachment is not { } aid)
                return Fail(GarageErrors.Validation("APPROVAL_PROOF_INVALID",
                    kind == KindSignature
                        ? "The customer's signature is missing. Ask them to sign again."
                        : "Add the photo of the customer's reply or of the signed paper."));
            var att = await AttachmentAsync(conn, tx, jobId, aid, ct);
            if (att is null)
                return Fail(GarageErrors.Validation("ATTACHMENT_NOT_ON_JOB", "evidenceAttachmentId must be a file attached to this job card."));
            // A signature must be a PNG stored with garage_kind APPROVAL_EVIDENCE. A photo may be
            // any type that SniffPhoto recognises.
            if (att.RealImage is null || (kind == KindSignature && (att.RealImage != "image/png" || att.Kind != "APPROVAL_EVIDENCE")))
                return Fail(GarageErrors.Validation("APPROVAL_PROOF_INVALID",
                    kind == KindSignature
                        ? "The signature must be the picture the customer drew on the tablet."
                        : "The proof must be a picture (a photo or a screenshot)."));
            return new Checked(kind, aid, "[proof:" + kind + "]");
        }

        // A code: the digits read back from the customer's phone.
        var verified = await VerifyCodeAsync(db, conn, tx, companyId, jobId, LineSetHash(lines), proof!.Code, ct);
        if (verified.Error is not null) return Fail(verified.Error);
        Guid? picture = null;
        if (attachment is { } pid)
        {
            var att = await AttachmentAsync(conn, tx, jobId, pid, ct);
            if (att is null || att.RealImage is null)
                return Fail(GarageErrors.Validation("APPROVAL_PROOF_INVALID", "The reply must be a picture (a photo or a screenshot)."));
            picture = pid;
        }
        if (requirement.NeedsPhoto && picture is null)
            return Fail(ProofRequired(requirement));
        return new Checked(picture is null ? KindCode : KindCodePhoto, picture,
            $"[proof:{(picture is null ? KindCode : KindCodePhoto)}:{verified.Tag}]");
    }

    private static Task<AttachmentRow?> AttachmentAsync(NpgsqlConnection conn, NpgsqlTransaction? tx, Guid jobId, Guid id, CancellationToken ct) =>
        conn.QuerySingleOrDefaultAsync<AttachmentRow>(new CommandDefinition(
            """
            SELECT garage_kind AS Kind, substring(bytes from 1 for 64) AS Head
            FROM doc_attachment WHERE id = @Id AND doc_id = @JobId AND NOT is_deleted
            """, new { Id = id, JobId = jobId }, tx, cancellationToken: ct));

    private static async Task<(IResult? Error, string? Tag)> VerifyCodeAsync(NpgsqlDataSource db, NpgsqlConnection conn,
        NpgsqlTransaction? tx, Guid companyId, Guid jobId, string lineSet, string? typed, CancellationToken ct)
    {
        var row = await conn.QuerySingleOrDefaultAsync<CodeRow>(new CommandDefinition(
            "SELECT id AS Id, value::text AS Value FROM app_setting WHERE company_id = @CompanyId AND key = @Key AND NOT is_deleted",
            new { CompanyId = companyId, Key = CodeKey(jobId) }, tx, cancellationToken: ct));
        if (row is null)
            return (GarageErrors.Validation("APPROVAL_CODE_NONE", "No code has been sent for this job. Send a code to the customer first."), null);
        CodeValue? v = null;
        try { v = JsonSerializer.Deserialize<CodeValue>(row.Value, Json); } catch (JsonException) { }
        // A value that is unreadable or has missing fields is treated as though no code was sent.
        if (v?.Hash is null || v.Salt is null || v.LineSet is null || !DateTimeOffset.TryParse(v.ExpiresAt,
            System.Globalization.CultureInfo.InvariantCulture, System.Globalization.DateTimeStyles.AssumeUniversal, out var expires))
            return (GarageErrors.Validation("APPROVAL_CODE_NONE", "No code has been sent for this job. Send a code to the customer first."), null);
        if (expires < DateTimeOffset.UtcNow)
            return (GarageErrors.Validation("APPROVAL_CODE_EXPIRED", $"That code is older than {CodeMinutes} minutes. Send the customer a new code."), null);
        // This covers a row that reached the limit but is still live. The wrong-code update
        // normally deletes it at the same moment.
        if (v.Attempts >= MaxWrongCodes)
            return (GarageErrors.Validation("APPROVAL_CODE_LOCKED", "Too many wrong codes. Send the customer a new code."), null);
        var code = (typed ?? "").Trim();
        if (!FourDigits.IsMatch(code))
            return (GarageErrors.Validation("APPROVAL_CODE_WRONG", "Type the 4 digits the customer read back."), null);
        // The line set is compared before the hash, and the digit format before that. A changed
        // quote or badly typed input returns early and never adds to the wrong-code count.
        if (!string.Equals(v.LineSet, lineSet, StringComparison.Ordinal))
            return (GarageErrors.Validation("APPROVAL_CODE_LINES_CHANGED", "The lines changed after the code was sent. Send the customer a new code."), null);
        // The comparison runs in fixed time over the ASCII bytes of both hex strings. Strings of
        // different length simply compare unequal.
        if (!CryptographicOperations.FixedTimeEquals(
            Encoding.ASCII.GetBytes(HashCode(v.Salt, code, lineSet)), Encoding.ASCII.GetBytes(v.Hash)))
        {
            // The attempt is counted on its own connection, so a rolled-back
            // save does not give the wrong codes a free try.
            await using var other = await db.OpenConnectionAsync(ct);
            // This runs on a second connection outside tx, so the count stays even if the save is
            // rolled back. The fifth wrong try also sets is_deleted, so the next read finds no row
            // and answers APPROVAL_CODE_NONE rather than APPROVAL_CODE_LOCKED.
            await other.ExecuteAsync(new CommandDefinition(
                """
                UPDATE app_setting
                SET value = jsonb_set(value, '{attempts}', to_jsonb(COALESCE((value->>'attempts')::int, 0) + 1)),
                    is_deleted = (COALESCE((value->>'attempts')::int, 0) + 1) >= @Max, updated_at = now()
                WHERE id = @Id
                """, new { Id = row.Id, Max = MaxWrongCodes }, cancellationToken: ct));
            return (GarageErrors.Validation("APPROVAL_CODE_WRONG", "That is not the code that was sent. Check the 4 digits with the customer."), null);
        }
        // One code, one decision.
        var used = await conn.ExecuteAsync(new CommandDefinition(
            "UPDATE app_setting SET is_deleted = true, updated_at = now() WHERE id = @Id AND NOT is_deleted AND value->>'hash' = @Hash",
            new { Id = row.Id, Hash = v.Hash }, tx, cancellationToken: ct));
        if (used == 0)
            return (GarageErrors.Validation("APPROVAL_CODE_NONE", "No code has been sent for this job. Send a code to the customer first."), null);
        // The first eight characters of the stored hash are lowercase hex, because HashCode lowers
        // them, so the tag matches TagPattern when read back. Each new code has a fresh salt, so
        // two codes give different tags even if the digits are the same.
        return (null, v.Hash[..8]);
    }

    internal static string? CleanNote(string? note)
    {
        if (note is null) return null;
        // Tags are removed from anywhere in the note, so typed text cannot pose as a recorded
        // proof once the real tag is added.
        var stripped = AnyTag.Replace(note, "").Trim();
        return stripped.Length == 0 ? null : stripped;
    }

    /// <summary>
    /// Without a tag, the note is returned as is, with null turned into "". With a tag, the tag
    /// follows the note after a single space.
    /// </summary>
    internal static string WithTag(string? note, string? tag) =>
        tag is null ? note ?? "" : (string.IsNullOrEmpty(note) ? tag : note + " " + tag);

    /// <summary>
    /// How a recorded decision is shown: the trailing tag the save wrote. An
    /// untagged agreement on a line or the whole job recorded with a signature
    /// is shown as a signature, or as a link when its note says it was approved
    /// by link; anything else stays bare, and nothing is guessed.
    /// </summary>
    internal static (string? Note, string? Kind) Read(string? note, string? channel, string? decision, string? basis)
    {
        note ??= "";
        var m = TagPattern.Match(note);
        if (m.Success) return (note[..m.Index], m.Groups[1].Value);
        // Only an approval of a line or the whole job, recorded on the signature channel, is
        // inferred without a tag. Every other untagged decision gets no kind.
        if (decision == "APPROVED"
            && basis is "LINE" or "WHOLE_JOB"
            && channel == KindSignature)
            return (note, note.StartsWith("Approved by link", StringComparison.Ordinal) ? "LINK" : KindSignature);
        return (note, null);
    }

    // ---------- Shapes ----------

    internal static Checked Fail(IResult error) => new(null, null, null, error);

    internal sealed record Checked(string? Kind, Guid? EvidenceAttachmentId, string? Tag, IResult? Error = null);

    private sealed class AttachmentRow
    {
        public string? Kind { get; set; }
        public byte[]? Head { get; set; }
        /// <summary>
        /// Only the first 64 bytes are read from the database, and that is all the sniffing uses.
        /// </summary>
        public string? RealImage => Head is null ? null : GarageAttachments.SniffPhoto(Head);
    }

    private sealed class CodeRow
    {
        public Guid Id { get; set; }
        public string Value { get; set; } = "";
    }

    private sealed class CodeValue
    {
        public string? Salt { get; set; }
        public string? Hash { get; set; }
        public string? LineSet { get; set; }
        public string? ExpiresAt { get; set; }
        public int Attempts { get; set; }
    }
}
