/*
 * Builds the JSON stored in a document's extra column on save, either normalising a sent proposal
 * into its "proposal" sub-object or carrying the stored one forward. ApplyAsync parses the
 * incoming extra, then either copies the previous proposal from the doc row or checks the sent
 * texts, resolves the signatory, checks the print format and fills display flags. Its queries run
 * on the caller's connection and transaction. It returns either the new extra JSON or a
 * user-facing error alongside the unchanged input.
 */
using Dapper;
using Npgsql;
using System.Text.Json.Nodes;
using Talroria.Contracts;

namespace Talroria.Edge.Api;

/// <summary>
/// Proposal / quotation add-on data a document carries in doc.extra['proposal'].
/// </summary>
static class ProposalExtra
{
    internal const string Key = "proposal";

    /// <summary>
    /// Decides what a doc's proposal is to be, for the save path. When no proposal is sent for an existing doc whose
    /// incoming extra lacks one, the stored proposal is carried over.
    /// </summary>
    internal static async Task<(string? extra, string? error)> ApplyAsync(NpgsqlConnection conn, NpgsqlTransaction tx, Guid companyId, Guid? existingDocId, string? extraJson, DocProposalDto? proposal, CancellationToken ct)
    {
        // Blank extra becomes an empty object, and JSON that parses to a non-object such as an
        // array also falls back to an empty object, so the proposal key always has an object to go
        // into.
        JsonObject node = (JsonNode.Parse(string.IsNullOrWhiteSpace(extraJson) ? "{}" : extraJson) as JsonObject) ?? new JsonObject();

        if (proposal is null)
        {
            // New docs, or an incoming extra that already has the key (even with a null value),
            // return the input unchanged.
            if (existingDocId is null || node.ContainsKey(Key))
                return (extraJson, null);
            // Yields null when the row or the proposal key is missing.
            string? stored = await conn.ExecuteScalarAsync<string?>(new CommandDefinition("SELECT extra->'proposal' FROM doc WHERE id = @Id", new { Id = existingDocId.Value }, tx, cancellationToken: ct));
            // A stored value that is not an object, such as JSON null, is ignored rather than
            // copied.
            if (string.IsNullOrWhiteSpace(stored) || JsonNode.Parse(stored) is not JsonObject prev) return (extraJson, null);
            node[Key] = prev;
            return (node.ToJsonString(), null);
        }

        // Built from scratch, so a sent proposal replaces the stored one wholesale instead of
        // merging with it.
        JsonObject valid = new JsonObject();
        foreach ((string key, string? raw) in Texts(proposal))
        {
            if (raw is null) continue;
            // Line breaks are normalised before the length check, so each CRLF counts as one
            // character, and text that is empty after trimming is left out.
            string text = raw.Replace("\r\n", "\n").Trim();
            // Exactly 20,000 characters still passes, and 20,001 fails.
            if (text.Length > 20000)
                return (extraJson, $"The {Label(key)} text is too long - keep it under {20000:N0} characters.");
            if (text.Length > 0) valid[key] = text;
        }

        if (proposal.SignatoryId is Guid sid)
        {
            Signer? signer = await conn.QuerySingleOrDefaultAsync<Signer>(new CommandDefinition("""
                SELECT name AS Name, name_ar AS NameAr, designation AS Designation, designation_ar AS DesignationAr
                FROM proposal_signatory WHERE id = @Id AND company_id = @CompanyId AND NOT is_deleted
                """, new { Id = sid, CompanyId = companyId }, tx, cancellationToken: ct));
            // Editing keeps a signatory that was deleted after being chosen.
            if (signer is null && existingDocId is Guid prevId)
                signer = await conn.QuerySingleOrDefaultAsync<Signer>(new CommandDefinition("""
                    SELECT extra->'proposal'->>'signatoryName' AS Name, extra->'proposal'->>'signatoryNameAr' AS NameAr,
                           extra->'proposal'->>'signatoryDesignation' AS Designation, extra->'proposal'->>'signatoryDesignationAr' AS DesignationAr
                    FROM doc WHERE id = @Id AND company_id = @CompanyId AND extra->'proposal'->>'signatoryId' = @Sid
                    """, new { Id = prevId, CompanyId = companyId, Sid = sid.ToString() }, tx, cancellationToken: ct));
            // The fallback only succeeds when this same doc already stored this exact signatoryId,
            // so a deleted signatory cannot be newly chosen.
            if (signer is null || string.IsNullOrWhiteSpace(signer.Name))
                return (extraJson, "The chosen signatory no longer exists - pick another one on the Proposal tab.");
            // The signatory's names are copied into the proposal, and these copied fields are what
            // the fallback query above reads back on a later edit.
            valid["signatoryId"] = sid.ToString();
            valid["signatoryName"] = signer.Name;
            if (!string.IsNullOrWhiteSpace(signer.NameAr)) valid["signatoryNameAr"] = signer.NameAr;
            if (!string.IsNullOrWhiteSpace(signer.Designation)) valid["signatoryDesignation"] = signer.Designation;
            if (!string.IsNullOrWhiteSpace(signer.DesignationAr)) valid["signatoryDesignationAr"] = signer.DesignationAr;
        }

        if (proposal.TemplateId is Guid tid)
            valid["templateId"] = tid.ToString();

        if (!string.IsNullOrWhiteSpace(proposal.PrintFormat))
        {
            if (!ProposalLibraryApi.IsPrintFormat(proposal.PrintFormat.Trim()))
                return (extraJson, "Choose the quotation print format from the list.");
            valid["printFormat"] = proposal.PrintFormat.Trim();
        }

        // Each flag defaults to true when not sent.
        valid["showSignature"] = proposal.ShowSignature ?? true;
        valid["showStamp"] = proposal.ShowStamp ?? true;
        valid["customerAcceptance"] = proposal.CustomerAcceptance ?? true;

        // Replaces any proposal in the incoming extra while keeping its other keys.
        node[Key] = valid;
        return (node.ToJsonString(), null);
    }

    /// <summary>
    /// Pairs each JSON key with its raw text. The order decides which too-long field is reported
    /// first, and termsAr has no English counterpart in this list.
    /// </summary>
    private static IEnumerable<(string key, string?)> Texts(DocProposalDto p)
    {
        yield return ("subject", p.Subject);
        yield return ("intro", p.Intro); yield return ("introAr", p.IntroAr);
        yield return ("scope", p.Scope); yield return ("scopeAr", p.ScopeAr);
        yield return ("exclusions", p.Exclusions); yield return ("exclusionsAr", p.ExclusionsAr);
        yield return ("notes", p.Notes); yield return ("notesAr", p.NotesAr); yield return ("termsAr", p.TermsAr);
        yield return ("paymentText", p.PaymentText); yield return ("paymentTextAr", p.PaymentTextAr);
        yield return ("validityText", p.ValidityText); yield return ("validityTextAr", p.ValidityTextAr);
        yield return ("remarks", p.Remarks);
    }

    /// <summary>
    /// Matches by prefix so the Arabic variants share their base label, and any unmatched key,
    /// including "subject", falls through to "subject".
    /// </summary>
    private static string Label(string key) =>
        key.StartsWith("intro", StringComparison.Ordinal) ? "introduction" :
        key.StartsWith("scope", StringComparison.Ordinal) ? "scope of work" :
        key.StartsWith("exclusions", StringComparison.Ordinal) ? "exclusions" :
        key.StartsWith("notes", StringComparison.Ordinal) ? "notes" :
        key.StartsWith("terms", StringComparison.Ordinal) ? "terms & conditions" :
        key.StartsWith("payment", StringComparison.Ordinal) ? "payment terms" :
        key.StartsWith("validity", StringComparison.Ordinal) ? "validity" :
        key == "remarks" ? "internal remarks" : "subject";

    /// <summary>
    /// Dapper fills it from the column aliases in the signatory queries, and every field may be
    /// null.
    /// </summary>
    private sealed record Signer(string? Name, string? NameAr, string? Designation, string? DesignationAr);
}
