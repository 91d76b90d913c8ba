/*
 * Registers the reminders, report access, tax identity and voucher register routes on one builder
 * through a single extension call.
 */
using Npgsql;
using Talroria.Contracts;

namespace Talroria.Edge.Api;

internal static class RemindersAndControlsApi
{
    public static void MapTalroriaRemindersAndControls(this IEndpointRouteBuilder api)
    {
        api.MapTalroriaReminders();
        api.MapTalroriaReportAccess();
        api.MapTalroriaTaxIdentity();
        api.MapTalroriaVoucherRegister();
    }
}
