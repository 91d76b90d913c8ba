/*
 * Exposes organisation administration and permission-action listing as web handlers that forward
 * to Administration. Each handler passes the caller's RequestContext along with values unwrapped
 * from the posted Org, and returns Administration's result unchanged.
 */
using Microsoft.AspNetCore.Mvc;
using Talroria.Edge.Security;
using Talroria.Edge.Security.Decorations;
using Talroria.Edge.Security.Objects;

namespace Talroria.Edge.Services.Web;

internal static class AdministrationApi
{
    // POST: administration/create-organisation {"Name": "Organisation Name"}
    internal static async Task<Org> CreateOrganisation(
        [FromBody] Org org, RequestContext context)
    {
        // Only Name is read from the body; any Key sent is ignored here.
        return await Administration.CreateOrganisation(
            context, org.Name.GetValue());
    }

    // POST: administration/delete-organisation {"Key": "Organisation Key"}
    internal static async Task<Org> DeleteOrganisation(
        [FromBody] Org org, RequestContext context)
    {
        return await Administration.DeleteOrganisation(
            context, org.Key.GetValue());
    }

    // POST: administration/rename-organisation ...
    internal static async Task<Org> RenameOrganisation(
        [FromBody] Org org, RequestContext context)
    {
        // Key selects the organisation and Name supplies the new name, both read from one body.
        return await Administration.RenameOrganisation(
            context, org.Key.GetValue(), org.Name.GetValue());
    }

    // POST: administration/list-permission-actions
    internal static async Task<List<PermAction>> ListPermissionActions(
        RequestContext context)
    {
        return await Administration.ListPermissionActions(context);
    }

}
