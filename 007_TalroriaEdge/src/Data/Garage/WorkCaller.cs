using Talroria.Edge.Api.Garage;
using Talroria.Edge.Security;

namespace Talroria.Edge.Data.Garage;

/// <summary>
/// Who is calling the garage, cut down once at the endpoint.
///
/// <c>User</c> being null means the call was authorized by an API key, which has no user and so
/// every grant. Otherwise <see cref="Has"/> asks the user for the grant.
/// </summary>
internal sealed record WorkCaller(Guid CompanyId, Guid UserId, TalroriaUser? User)
{
    /// <summary>Whether the caller holds <paramref name="key"/> — always, for a key.</summary>
    public bool Has(string key) => User is null || User.Has(key);

    /// <summary>
    /// Whether the caller may see both the prices and the costs that make up a rate.
    /// </summary>
    public bool CanSeeRate => GarageAccess.CanSeePrices(User) && GarageAccess.CanSeeCost(User);
}
