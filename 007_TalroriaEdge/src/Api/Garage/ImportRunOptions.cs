using System;
using System.Threading.Tasks;
using Talroria.Edge.Domain.Garage.Import;

namespace Talroria.Edge.Api.Garage;

/// <summary>
/// How one import run is driven: the time budget and an optional step run
/// after a master record has been created.
/// </summary>
internal sealed record ImportRunOptions(
    TimeSpan Budget,
    Func<StagedRow, Guid, Task>? AfterMasterCreated = null)
{
    /// <summary>
    /// Twenty seconds for the run, with no step after a master record is created.
    /// </summary>
    public static readonly ImportRunOptions Default = new(TimeSpan.FromSeconds(20));
}
