using Microsoft.AspNetCore.Routing;

namespace Talroria.Edge.Api.Garage;

/// <summary>
/// The job card's own side routes, whose handlers live with their rules (written from GarageApi's call and the
/// permission catalogue's route list: view = GET, create = POST, amend = PUT).
/// </summary>
public static class GarageJobsApi
{
    public static void Map(IEndpointRouteBuilder api)
    {
        api.MapGet("/garage/estimates", GarageEstimateRegister.ListAsync);
        api.MapPut("/garage/jobs/{id:guid}/header", GarageJobHeader.UpdateAsync);
        api.MapPut("/garage/jobs/{id:guid}/driver", GarageDriver.UpdateAsync);
        api.MapPost("/garage/jobs/{id:guid}/notes", GarageJobNotesApi.AddAsync);
        api.MapGet("/garage/jobs/{id:guid}/consistency", GarageJobConsistencyApi.GetAsync);
        api.MapGet("/garage/jobs/{id:guid}/linked-docs", GarageJobCancelApi.LinkedDocsAsync);
        api.MapPost("/garage/jobs/{id:guid}/reopen", GarageJobReopenApi.ReopenAsync);
        api.MapPost("/garage/jobs/{id:guid}/cancel", GarageJobCancelApi.CancelAsync);
    }
}
