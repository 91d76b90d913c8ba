namespace Talroria.Edge.Api.Garage;

using Dapper;
using Microsoft.AspNetCore.Http.HttpResults;
using Npgsql;
using Talroria.Contracts;
using Microsoft.AspNetCore.Http;

/// <summary>
/// The people a customer is remembered by: a fleet company's person, a second driver, an
/// accounts contact, with their mobile and a "messages this number" WhatsApp flag. The
/// customer record itself is <c>party</c>; these are its <c>garage_customer_contact</c> rows.
///
/// GET  /garage/customers/{id}/contacts
/// PUT  /garage/customers/{id}/contacts   — the whole list, replaced in one go
///
/// PUT is "save exactly this list": what is sent becomes
/// what is stored, a row sent without an id is added, a row missing from the list is
/// removed (soft-deleted), and a row that changes is written. The screen never has to track
/// which rows it deleted — only what is on it now.
/// </summary>
public static class GarageCustomerContactsApi
{
    /// <summary>
    /// Check enforces this limit before anything is saved.
    /// </summary>
    public const int MaxContacts = 20;

    public static void Map(IEndpointRouteBuilder api)
    {
        api.MapGet("/garage/customers/{id:guid}/contacts", GetAsync);
        api.MapPut("/garage/customers/{id:guid}/contacts", PutAsync);
    }

    /// <summary>
    /// Blank or whitespace-only text is stored as null rather than as an empty string, and other
    /// text is trimmed.
    /// </summary>
    private static string? Clean(string? v) => string.IsNullOrWhiteSpace(v) ? null : v.Trim();

    private static async Task<bool> IsCustomerAsync(NpgsqlConnection conn, NpgsqlTransaction? tx, Guid companyId, Guid id, CancellationToken ct) =>
        await conn.ExecuteScalarAsync<bool>(
            new CommandDefinition(
                "SELECT EXISTS (SELECT 1 FROM party WHERE id = @Id AND company_id = @CompanyId AND NOT is_deleted AND kind IN ('CUSTOMER','BOTH'))",
                new { Id = id, CompanyId = companyId }, tx, cancellationToken: ct));

    internal sealed class Row
    {
        public Guid Id { get; set; }
        public string Name { get; set; } = "";
        public string? Role { get; set; }
        public string? Mobile { get; set; }
        public string? Email { get; set; }
        public bool IsWhatsapp { get; set; }
        public bool IsPrimary { get; set; }
    }

    internal static async Task<List<GarageCustomerContactDto>> LoadAsync(NpgsqlConnection conn, NpgsqlTransaction? tx, Guid companyId, Guid partyId, CancellationToken ct)
    {
        // Primary comes first, then screen order. created_at and id break ties, so rows with equal
        // sort_order still come back in a stable order.
        var rows = await conn.QueryAsync<Row>(new CommandDefinition(
            """
            SELECT id AS Id, name AS Name, role AS Role, mobile AS Mobile, email AS Email, is_whatsapp AS IsWhatsapp, is_primary AS IsPrimary
            FROM garage_customer_contact
            WHERE company_id = @CompanyId AND party_id = @PartyId AND NOT is_deleted
            ORDER BY is_primary DESC, sort_order, created_at, id
            """,
            new { CompanyId = companyId, PartyId = partyId }, tx, cancellationToken: ct));
        return rows.Select(r => new GarageCustomerContactDto(r.Id, r.Name, r.Role, r.Mobile, r.Email, r.IsWhatsapp, r.IsPrimary)).ToList();
    }

    public static async Task<IResult> GetAsync(Guid id, IEntitlements ent, NpgsqlDataSource db, RequestScope scope, CancellationToken ct)
    {
        if (GarageAccess.Gate(ent) is { } gate) return gate;

        var companyId = await scope.CompanyIdAsync(ct);
        await using var conn = await db.OpenConnectionAsync(ct);
        // A party that is deleted, belongs to another company, or is not of kind CUSTOMER or BOTH
        // answers as not found, the same as a missing id.
        if (!await IsCustomerAsync(conn, null, companyId, id, ct))
            return ApiErrors.NotFound($"Customer {id} not found.");
        return Results.Ok(new GarageCustomerContactsDto(id, await LoadAsync(conn, null, companyId, id, ct)));
    }

    /// <summary>The checks on the list the screen sent, before anything is opened.</summary>
    public static (string Code, string Message)? Check(IReadOnlyList<GarageCustomerContactDto> list)
    {
        if (list.Count > MaxContacts)
            return ("CONTACTS_TOO_MANY", $"A customer can have at most {MaxContacts} contacts.");

        foreach (var c in list)
        {
            var name = Clean(c.Name);
            if (name is null)                              return ("CONTACT_NAME_REQUIRED", "Each contact needs a name.");
            if (name.Length > 120)                         return ("CONTACT_NAME_LONG", "A contact name can have at most 120 characters.");
            var role = Clean(c.Role);
            if (role is not null && role.Length > 60)      return ("CONTACT_ROLE_LONG", "A contact role can have at most 60 characters.");
            var mobile = Clean(c.Mobile);
            // A mobile needs at least 5 digits anywhere in the text. "+44 12" has only 4 and is
            // rejected, while spaces and symbols are allowed.
            if (mobile is not null && (mobile.Length > 30 || mobile.Count(char.IsDigit) < 5))
                                                           return ("CONTACT_MOBILE_INVALID", "Type a real mobile number for " + name + ".");
            var email = Clean(c.Email);
            // This is only a shape check: an @ somewhere and no spaces, after trimming.
            if (email is not null && (email.Length > 160 || !email.Contains('@') || email.Contains(' ')))
                                                           return ("CONTACT_EMAIL_INVALID", "Type a real e-mail address for " + name + ".");
            if (c.IsWhatsapp && Clean(c.Mobile) is null)   return ("CONTACT_WHATSAPP_NEEDS_MOBILE", name + " is marked WhatsApp but has no mobile.");
        }
        // The primary and duplicate checks run over the whole list, after each row has passed its
        // own checks.
        if (list.Count(c => c.IsPrimary) > 1)
            return ("CONTACT_PRIMARY_ONE", "Only one contact can be the primary one.");
        // Rows without an id are new and never count as duplicates of each other.
        if (list.Where(c => c.Id is not null).GroupBy(c => c.Id).Any(g => g.Count() > 1))
            return ("CONTACT_DUPLICATE", "The same contact is listed twice.");
        return null;
    }

    public static async Task<IResult> PutAsync(Guid id, SaveGarageCustomerContactsRequest req, IEntitlements ent, NpgsqlDataSource db, RequestScope scope, CancellationToken ct)
    {
        if (GarageAccess.Gate(ent) is { } gate) return gate;

        var list = req.Contacts ?? Array.Empty<GarageCustomerContactDto>();
        // Validation runs before any connection is opened. A rejected list costs no database round
        // trip and changes nothing.
        if (Check(list) is var (code, message)) return GarageErrors.Validation(code, message);

        var companyId = await scope.CompanyIdAsync(ct);
        var userId = await scope.UserIdAsync(ct);
        await using var conn = await db.OpenConnectionAsync(ct);
        await using var tx = await conn.BeginTransactionAsync(ct);

        // Returning here leaves the transaction uncommitted, and disposing it rolls it back, so
        // nothing is written.
        if (!await IsCustomerAsync(conn, tx, companyId, id, ct))
            return ApiErrors.NotFound($"Customer {id} not found.");

        // Lock the customer row and the rows that exist, so the diff below works on one stable
        // picture — a second editor of the same list queues behind this save rather than racing it,
        // even when the customer has no contacts yet.
        await conn.ExecuteAsync(new CommandDefinition(
            "SELECT 1 FROM party WHERE id = @Id AND company_id = @CompanyId FOR NO KEY UPDATE",
            new { Id = id, CompanyId = companyId }, tx, cancellationToken: ct));
        var existing = (await conn.QueryAsync<Guid>(new CommandDefinition(
            "SELECT id FROM garage_customer_contact WHERE company_id = @CompanyId AND party_id = @PartyId AND NOT is_deleted FOR UPDATE",
            new { CompanyId = companyId, PartyId = id }, tx, cancellationToken: ct))).ToHashSet();

        // A row that names an id has to be one of this customer's, not someone else's.
        foreach (var c in list)
            if (c.Id is { } cid && !existing.Contains(cid))
                return GarageErrors.Validation("CONTACT_NOT_FOUND", "A contact in the list is not on this customer any more. Reload the page.");

        // Exactly one primary: clear whatever is primary now, then set the one the screen put
        // a tick against (or the first one, if it put none).
        var primaryIndex = list.Count == 0 ? -1 : Math.Max(0, list.ToList().FindIndex(c => c.IsPrimary));
        // Clearing every current primary before any row is written lets the loop below set the
        // flag on just the row at primaryIndex. Without this step, a former primary whose row is
        // kept but not ticked could still carry the flag if its update failed to match.
        await conn.ExecuteAsync(new CommandDefinition(
            "UPDATE garage_customer_contact SET is_primary = false, updated_by = @UserId WHERE company_id = @CompanyId AND party_id = @PartyId AND is_primary AND NOT is_deleted",
            new { CompanyId = companyId, PartyId = id, UserId = userId }, tx, cancellationToken: ct));

        // Anything not on the list any more is taken off it (soft-deleted).
        var keep = list.Where(c => c.Id is not null).Select(c => c.Id!.Value).ToArray();
        // When keep is empty, id = ANY of an empty array is false, so every live row is
        // soft-deleted. An empty list therefore removes all of the customer's contacts. Deleted
        // rows also lose is_primary, so a hidden row never counts as primary.
        await conn.ExecuteAsync(new CommandDefinition(
            """
            UPDATE garage_customer_contact SET is_deleted = true, is_primary = false, updated_by = @UserId
            WHERE company_id = @CompanyId AND party_id = @PartyId AND NOT is_deleted AND NOT (id = ANY(@Keep))
            """,
            new { CompanyId = companyId, PartyId = id, UserId = userId, Keep = keep }, tx, cancellationToken: ct));

        for (var i = 0; i < list.Count; i++)
        {
            var c = list[i];
            var args = new
            {
                c.Id,
                CompanyId = companyId, PartyId = id, UserId = userId,
                Name = Clean(c.Name),
                Role = Clean(c.Role),
                Mobile = Clean(c.Mobile),
                Email = Clean(c.Email),
                Whatsapp = c.IsWhatsapp,
                Primary = i == primaryIndex,
                Sort = i
            };
            if (c.Id is null)
            {
                await conn.ExecuteAsync(new CommandDefinition(
                    """
                    INSERT INTO garage_customer_contact (company_id, party_id, name, role, mobile, email, is_whatsapp, is_primary, sort_order, updated_by)
                    VALUES (@CompanyId, @PartyId, @Name, @Role, @Mobile, @Email, @Whatsapp, @Primary, @Sort, @UserId)
                    """, args, tx, cancellationToken: ct));
            }
            else
            {
                // The company, party and is_deleted filters keep this update to the live rows that
                // were locked above.
                await conn.ExecuteAsync(new CommandDefinition(
                    """
                    UPDATE garage_customer_contact SET name = @Name, role = @Role, mobile = @Mobile, email = @Email, is_whatsapp = @Whatsapp,
                           is_primary = @Primary, sort_order = @Sort, updated_by = @UserId
                    WHERE id = @Id AND company_id = @CompanyId AND party_id = @PartyId AND NOT is_deleted
                    """, args, tx, cancellationToken: ct));
            }
        }

        // The list is read back inside the transaction, before commit, so the response shows
        // exactly what this save wrote, in the same order a later GET returns it.
        var saved = await LoadAsync(conn, tx, companyId, id, ct);
        await tx.CommitAsync(ct);
        return Results.Ok(new GarageCustomerContactsDto(id, saved));
    }
}
