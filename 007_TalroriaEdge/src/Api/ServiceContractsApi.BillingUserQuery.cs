/*
 * Builds the list of users who can run contract billing, each checked against invoice rights,
 * field policies and branch scope. One query loads the users with their role names. Company
 * settings then fix the invoice type and whether posting rights matter. Each user's access is then
 * resolved in turn on the same connection, and the first check that fails becomes that user's
 * problem text.
 */
using Dapper;
using Npgsql;
using Talroria.Edge.Security.Objects;

namespace Talroria.Edge.Api;

public static partial class ServiceContractsApi
{
    /// <summary>The company's active users who may be picked to run contract billing, each with the reason
    /// (if any) why they cannot: a locked login, a missing invoice right, a field policy that locks the line
    /// rate, or a branch limit.</summary>
    internal static async Task<List<ScBillingUser>> BillingUsersQueryAsync(
        NpgsqlConnection conn, Guid companyId, Guid? onlyUser, CancellationToken ct,
        string? invoiceDocType = null, bool? postsAutomatically = null)
    {
        // The inner joins drop users with no live role in this company. Name falls back to the
        // username when full_name is blank, and ORDER BY 3 sorts by that Name.
        List<BillingUserRow> rows = (await conn.QueryAsync<BillingUserRow>(new CommandDefinition(
            @"SELECT u.id AS Id, u.username::text AS Username, COALESCE(NULLIF(btrim(u.full_name), ''), u.username::text) AS Name,
       string_agg(DISTINCT r.name, ', ') AS Roles,
       (u.is_locked OR (u.locked_until IS NOT NULL AND u.locked_until > now())) AS Locked
FROM app_user u
JOIN user_role ur ON ur.user_id = u.id AND ur.company_id = @C AND NOT ur.is_deleted
JOIN role r ON r.id = ur.role_id AND NOT r.is_deleted
WHERE u.is_active AND NOT u.is_deleted AND (@U::uuid IS NULL OR u.id = @U::uuid)
GROUP BY u.id, u.username, u.full_name, u.is_locked, u.locked_until
ORDER BY 3",
            new { C = companyId, U = onlyUser }, cancellationToken: ct))).ToList();

        ScSettings settings = await LoadSettingsAsync(conn, companyId, ct, null);
        // Any type other than "PFI", including an unknown value, is treated as "SI".
        string docType = (invoiceDocType ?? settings.InvoiceDocType) == "PFI" ? "PFI" : "SI";
        // Posting rights matter only when some invoice posts automatically.
        bool anyAutomatic = postsAutomatically.GetValueOrDefault() || settings.DefaultInvoiceMode == "AUTO"
            || await conn.ExecuteScalarAsync<bool>(new CommandDefinition(
                "SELECT EXISTS (SELECT 1 FROM sc_contract WHERE company_id = @C AND NOT is_deleted AND invoice_mode = 'AUTO' AND status <> 'CANCELLED')",
                new { C = companyId }, cancellationToken: ct));
        // docLabel is used only in the messages, and objectCode is the permission object that the
        // rights checks are made against.
        string docLabel = docType == "PFI" ? "proforma invoices" : "sales invoices";
        string objectCode = PermissionObjectCatalog.ForDocType(docType);

        var result = new List<ScBillingUser>();
        foreach (BillingUserRow row in rows)
        {
            // A null result skips every rights check and is reported with the locked-login message
            // below.
            ObjectAccess? access = await PermissionResolver.Shared.ResolveForUserAsync(conn, row.Id, ct);
            // This is an exact match on the role name "Admin" within the comma-joined list. Admins
            // pass every rights check and skip the rate-lock lookup.
            bool isAdmin = row.Roles.Split(", ", StringSplitOptions.None).Contains("Admin");
            bool canCreate = isAdmin || (access?.Can(objectCode, "create") ?? false);
            bool canPost = isAdmin || (access?.Can(objectCode, "submit") ?? false);
            bool canOverride = isAdmin || (access?.Can(objectCode, "price-override") ?? false);
            bool rateLocked = !isAdmin && await DocsApi.LineRateLockedForRolesAsync(conn, companyId, docType,
                row.Roles.Split(", ", StringSplitOptions.RemoveEmptyEntries), ct);
            bool allBranches = await AllBranchesUserAsync(conn, companyId, row.Id, ct);

            // Checks run in a fixed order and only the first failure is shown. For example, a user
            // lacking both create and post rights sees only the create message.
            string? problem =
                row.Locked || access is null
                    ? $"{row.Name}'s login is locked: unlock it, or pick another user."
                : !canCreate
                    ? $"{row.Name} has no right to create {docLabel}: give their role that right, or pick another user."
                : anyAutomatic && !canPost
                    ? $"{row.Name} has no right to post {docLabel}, and some contracts post their invoices automatically: give that right, or pick another user."
                : !canOverride
                    ? $"{row.Name} may not change the rate on {docLabel} lines, and contract invoices carry the contract's fees: give that right (Can edit rate / price), or pick another user."
                : rateLocked
                    ? $"A field policy makes the line rate read-only for {row.Name}'s role, and contract invoices carry the contract's fees: change the policy in Security Policy, or pick another user."
                : !allBranches
                    ? $"{row.Name} is limited to some branches. Automatic billing bills every branch's contracts, so it must run as a user who sees all branches."
                : null;

            // This flag leaves out the login lock and the branch limit. Those two are still
            // reported through problem and the Locked and allBranches fields.
            bool eligible = canCreate && (!anyAutomatic || canPost) && canOverride && !rateLocked;
            // Roles falls back to an empty string here for the record.
            result.Add(new ScBillingUser(row.Id, row.Username, row.Name, row.Roles ?? "",
                eligible, allBranches, row.Locked, problem));
        }
        // The list keeps the query's order by name.
        return result;
    }
}
