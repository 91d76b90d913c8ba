/*
 * Declares async access to the current TalroriaUser; a ValueTask lets implementations return
 * without allocating a task.
 */
using System.Security.Claims;
using System.Text.Json;
using Talroria.Contracts;

namespace Talroria.Edge.Security;

public interface IUserContextAccessor
{
    ValueTask<TalroriaUser> GetAsync(CancellationToken ct);
}
