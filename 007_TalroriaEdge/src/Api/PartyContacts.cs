using System.Text.RegularExpressions;
using Dapper;
using Npgsql;
using Talroria.Contracts;

namespace Talroria.Edge.Api;

/// <summary>
/// The contact people at a customer or supplier — name, designation, phone, e-mail, one of them
/// flagged as the main contact. They sit beside the party itself.
/// </summary>
internal static class PartyContacts
{
    /// <summary>
    /// Caps both the request size and the per-row inserts SaveAsync issues in one transaction.
    /// </summary>
    private const int MaxRows = 50;

    /// <summary>Deliberately loose — catching a typo, not validating an RFC.</summary>
    private static readonly Regex LooseEmail = new(@"^[^\s@]+@[^\s@]+$", RegexOptions.Compiled);

    /// <summary>Trimmed and whitespace-to-null, so "(blank)" and NULL are the same thing everywhere.</summary>
    private static string? Blank(string? v) => string.IsNullOrWhiteSpace(v) ? null : v.Trim();

    internal sealed record Clean(string Name, string? Designation, string? Phone, string? Email,
        bool IsPrimary);

    /// <summary>
    /// Returns rows or an error, never both; (null, null) means the caller supplied no contact
    /// list.
    /// </summary>
    internal static (List<Clean>? Rows, IResult? Error) Validate(List<PartyContactInput>? input)
    {
        if (input is null) return (null, null);                       // null = leave the existing set alone
        if (input.Count > MaxRows)
            return (null, ApiErrors.Validation($"At most {MaxRows} contacts per party."));

        var clean = new List<Clean>();
        var i = 0;
        foreach (var r in input)
        {
            // i is 1-based so messages match the position a user sees, such as "Contact 3".
            i++;
            var name = Blank(r.Name);
            if (name is null) return (null, ApiErrors.Validation($"Contact {i}: name is required."));
            // The length is checked after trimming, so surrounding spaces do not count toward the
            // 200.
            if (name.Length > 200) return (null, ApiErrors.Validation($"Contact {i}: name is too long."));

            var email = Blank(r.Email);
            if (email is not null && !LooseEmail.IsMatch(email))
                return (null, ApiErrors.Validation($"Contact {i}: email is not valid."));

            // Designation and phone are only trimmed, with no format or length check here.
            clean.Add(new Clean(name, Blank(r.Designation), Blank(r.Phone), email, r.IsPrimary));
        }

        var primaries = clean.Count(r => r.IsPrimary);
        if (primaries > 1)
            return (null, ApiErrors.Validation("Only one contact can be the main contact."));
        // No main contact chosen: the first row becomes the main contact.
        if (primaries == 0 && clean.Count > 0)
            clean[0] = clean[0] with { IsPrimary = true };

        // An empty input list comes back as an empty list, which SaveAsync treats as deleting
        // every contact.
        return (clean, null);
    }

    /// <summary>
    /// Reads in stored order, so SequenceEqual against a cleaned list with the same order and
    /// values finds no change.
    /// </summary>
    private static async Task<List<Clean>> ReadStoredAsync(
        NpgsqlConnection conn, NpgsqlTransaction tx, Guid companyId, Guid partyId, CancellationToken ct)
    {
        var rows = await conn.QueryAsync<(string Name, string? Designation, string? Phone,
            string? Email, bool IsPrimary)>(new CommandDefinition(
            "SELECT name, designation, phone, email, is_primary FROM party_contact WHERE party_id = @PartyId AND company_id = @CompanyId AND NOT is_deleted ORDER BY sort_no, id",
            new { PartyId = partyId, CompanyId = companyId },
            transaction: tx, cancellationToken: ct));
        return rows.Select(r => new Clean(r.Name, r.Designation, r.Phone, r.Email, r.IsPrimary)).ToList();
    }

    /// <summary>
    /// Syncs the contact rows and mirrors the primary name into the legacy
    /// <c>party.contact_person</c> column. <paramref name="rows"/> null = "not supplied": untouched,
    /// except that a legacy contact person is mapped onto the primary row (or added as one), so a
    /// client that never heard of contacts can neither erase nor strand one.
    /// </summary>
    internal static async Task SaveAsync(NpgsqlConnection conn, NpgsqlTransaction tx,
        Guid companyId, Guid partyId, Guid? userId, List<Clean>? rows, string? legacyContactPerson,
        CancellationToken ct)
    {
        var stored = await ReadStoredAsync(conn, tx, companyId, partyId, ct);
        // When rows is null and the legacy name is blank, target stays null and no contact rows
        // are touched.
        var target = rows;
        if (target is null)
        {
            var n = Blank(legacyContactPerson);
            if (n is not null)
            {
                // Copied, so editing target never changes stored, which is still needed for the
                // comparison below.
                target = stored.ToList();
                var primary = target.FindIndex(r => r.IsPrimary);
                if (primary >= 0) target[primary] = target[primary] with { Name = n };
                else target.Insert(0, new Clean(n, null, null, null, true));
            }
        }

        // Record equality compares every field in order, so reordering alone counts as a change
        // and rewrites all rows.
        if (target is not null && !target.SequenceEqual(stored))
        {
            // The old rows are soft-deleted and new ones are inserted, never updated in place, so
            // contact ids change on every real edit.
            await conn.ExecuteAsync(new CommandDefinition(
                "UPDATE party_contact SET is_deleted = true, updated_by = @UserId WHERE party_id = @PartyId AND company_id = @CompanyId AND NOT is_deleted",
                new { PartyId = partyId, CompanyId = companyId, UserId = userId },
                transaction: tx, cancellationToken: ct));

            // sort_no is renumbered from 0 in list order, which fixes the order ReadStoredAsync
            // and AttachAsync return.
            var sort = 0;
            foreach (var r in target)
                await conn.ExecuteAsync(new CommandDefinition(
                    @"INSERT INTO party_contact (company_id, party_id, name, designation, phone, email, is_primary, sort_no, updated_by)
VALUES (@CompanyId, @PartyId, @Name, @Designation, @Phone, @Email, @IsPrimary, @Sort, @UserId)",
                    new { CompanyId = companyId, PartyId = partyId, r.Name, r.Designation, r.Phone,
                        r.Email, r.IsPrimary, Sort = sort++, UserId = userId },
                    transaction: tx, cancellationToken: ct));

            // The audit entry holds the full new set rather than a diff, and is written only when
            // something changed.
            await conn.ExecuteAsync(new CommandDefinition(
                @"INSERT INTO audit_log (company_id, user_id, event, entity, entity_id, data)
VALUES (@CompanyId, @UserId, 'party.contacts.changed', 'party', @PartyId, @Data::jsonb)",
                new { CompanyId = companyId, UserId = userId, PartyId = partyId,
                    Data = System.Text.Json.JsonSerializer.Serialize(new
                    {
                        contacts = target.Select(r => new
                        { r.Name, r.Designation, r.Phone, r.Email, r.IsPrimary })
                    }) },
                transaction: tx, cancellationToken: ct));
        }

        // Resync even on an untouched save, which also repairs a pre-existing mismatch. The
        // predicate is NULL-aware, so a contact-less party with a null column is left alone.
        await conn.ExecuteAsync(new CommandDefinition(
            @"UPDATE party p
SET contact_person = (SELECT c.name FROM party_contact c WHERE c.party_id = p.id AND c.is_primary AND NOT c.is_deleted)
WHERE p.id = @PartyId AND p.company_id = @CompanyId
  AND p.contact_person IS DISTINCT FROM (SELECT c.name FROM party_contact c WHERE c.party_id = p.id AND c.is_primary AND NOT c.is_deleted)",
            new { PartyId = partyId, CompanyId = companyId },
            transaction: tx, cancellationToken: ct));
    }

    /// <summary>Attach each party's contacts (main first). One query for the whole page.</summary>
    internal static async Task AttachAsync(NpgsqlConnection conn, Guid companyId,
        IReadOnlyCollection<PartyDto> parties, CancellationToken ct)
    {
        // Skips the round trip, and also avoids sending an empty ANY array.
        if (parties.Count == 0) return;
        var rows = await conn.QueryAsync<(Guid PartyId, Guid Id, string Name, string? Designation,
            string? Phone, string? Email, bool IsPrimary)>(new CommandDefinition(
            @"SELECT party_id, id, name, designation, phone, email, is_primary
FROM party_contact
WHERE company_id = @CompanyId AND NOT is_deleted AND party_id = ANY(@Ids)
ORDER BY is_primary DESC, sort_no, id",
            new { CompanyId = companyId, Ids = parties.Select(p => p.Id).ToArray() }, cancellationToken: ct));
        // A party with no contacts gets an empty list from the lookup, never null.
        var byParty = rows.ToLookup(r => r.PartyId);
        foreach (var p in parties)
            p.Contacts = byParty[p.Id].Select(r => new PartyContactDto
            {
                Id = r.Id, Name = r.Name, Designation = r.Designation,
                Phone = r.Phone, Email = r.Email, IsPrimary = r.IsPrimary
            }).ToList();
    }
}
