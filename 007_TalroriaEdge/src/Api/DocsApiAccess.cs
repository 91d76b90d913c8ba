/*
 * Reports whether the current user holds the "accounting.submit" permission.
 */
using Talroria.Edge.Security;

namespace Talroria.Edge.Api;

internal static class DocsApiAccess
{
    public static async Task<bool> HasAccountingSubmitAsync(IUserContextAccessor users, CancellationToken ct)
    {
        var user = await users.GetAsync(ct);
        // A null user yields false without calling Has.
        return user is not null && user.Has("accounting.submit");
    }
}
