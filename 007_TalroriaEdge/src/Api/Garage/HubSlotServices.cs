/*
 * Groups three job-hub service dependencies so they travel together as one value.
 */
using Talroria.Edge.Domain.Garage;

namespace Talroria.Edge.Api.Garage;

/// <summary>
/// Positional record, so equality compares all three members.
/// </summary>
internal sealed record HubSlotServices(
    IJobHubInsurance   Insurance,
    IJobHubChecklists  Checklists,
    IJobHubWorkshop    Workshop);
