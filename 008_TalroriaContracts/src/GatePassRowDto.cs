namespace Talroria.Contracts;
/// <summary>One ledger row on the <b>Gate Pass Log</b> — the plain list of released jobs. Values
/// are nullable where the underlying data may be unset.
/// </summary>
/// <param name="ReleaseId">The <c>job_release_events.release_id</c> of the release.</param>
/// <param name="JobId">The released <c>jobs.job_id</c>.</param>
/// <param name="DocType">The released row's document type (<c>JC</c> / <c>TR</c> / <c>DO</c>).</param>
/// <param name="DocNo">The released row's per-doc-type number.</param>
/// <param name="GatePassNo">The gate-pass number issued at release.</param>
/// <param name="ReleasedOn">The release date.</param>
/// <param name="ReleasedTime">The release time.</param>
/// <param name="Plate">The vehicle's plate, if any.</param>
/// <param name="VehicleText">Composed vehicle description for the row.</param>
/// <param name="PartyName">The party's name.</param>
/// <param name="ReleasedToName">The name of the person the vehicle was released to, if any.</param>
/// <param name="ReleasedToPhone">The phone of the person the vehicle was released to, if any.</param>
/// <param name="ReleasedBy">The staff name who released.</param>
/// <param name="OdometerOut">The odometer reading at release, if recorded.</param>
/// <param name="FuelOut">The fuel level at release, if recorded.</param>
/// <param name="ItemsReturned">The items returned at release, if recorded.</param>
/// <param name="IsOverride">Whether the release was an override, if recorded.</param>
/// <param name="OverrideReason">The recorded override reason, if any.</param>
/// <param name="OwedAtRelease">The amount owed on the job at the time of release, if recorded.</param>
/// <param name="UnbilledLines">The count of unbilled lines at release.</param>
public sealed record GatePassRowDto(
    Guid ReleaseId,
    Guid JobId,
    string DocType,
    string DocNo,
    string GatePassNo,
    string ReleasedOn,
    string ReleasedTime,
    string? Plate,
    string? VehicleText,
    string? PartyName,
    string? ReleasedToName,
    string? ReleasedToPhone,
    string? ReleasedBy,
    decimal? OdometerOut,
    string? FuelOut,
    string? ItemsReturned,
    bool? IsOverride,
    string? OverrideReason,
    decimal? OwedAtRelease,
    int UnbilledLines);
