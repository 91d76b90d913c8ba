/*
 * Adds one route-builder extension that maps four endpoint groups, passing the same builder to
 * each group's own mapping extension in turn.
 */
using System.Text.Json;

using Microsoft.AspNetCore.Authorization;


namespace Talroria.Edge.Api;

static class RemindersAndControlsApi {
  public static void MapTalroriaRemindersAndControls(this IEndpointRouteBuilder api) {
    api.MapTalroriaReminders();
    api.MapTalroriaReportAccess();
    api.MapTalroriaTaxIdentity();
    api.MapTalroriaVoucherRegister();
  }
}
