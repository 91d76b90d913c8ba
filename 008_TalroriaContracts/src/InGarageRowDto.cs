namespace Talroria.Contracts;
/// <summary>One ledger row on the <b>In Garage</b> screen — a job currently in the bay and not yet
/// released. Values are nullable where the underlying data may be unset. <c>StateCode</c> is the bare
/// state code; <c>StateName</c> is its translated label.
/// </summary>
/// <param name="JobId">The <c>jobs.job_id</c> the row is about.</param>
/// <param name="DocType">The row's document type (<c>JC</c> / <c>TR</c> / <c>DO</c>).</param>
/// <param name="DocNo">The row's per-doc-type number.</param>
/// <param name="AdvisorName">The assigned service advisor's name, if any.</param>
/// <param name="Plate">The vehicle's plate, if any.</param>
/// <param name="VehicleText">Composed vehicle description for the row.</param>
/// <param name="PartyName">The party's name.</param>
/// <param name="PartyPhone">The party's phone number, if known.</param>
/// <param name="StateCode">The bare state code.</param>
/// <param name="StateName">The translated state label for display.</param>
/// <param name="ReceivedOn">The date the job was received into the garage.</param>
/// <param name="Days">Whole days in the garage; <c>null</c> is unset.</param>
/// <param name="PromisedOn">The promised-completion date, if one is set.</param>
/// <param name="OverdueDays">Whole days past <see cref="PromisedOn"/>, if known.</param>
/// <param name="Flag">The open flag code, if one is open.</param>
/// <param name="FlagNote">The open flag's note, if one is open.</param>
/// <param name="JobValue">The job's current value, if any.</param>
/// <param name="Owes">The amount still owed on the job, if any.</param>
public sealed record InGarageRowDto(
    Guid JobId,
    string DocType,
    string DocNo,
    string? AdvisorName,
    string? Plate,
    string? VehicleText,
    string? PartyName,
    string? PartyPhone,
    string StateCode,
    string StateName,
    string ReceivedOn,
    int? Days,
    string? PromisedOn,
    int? OverdueDays,
    string? Flag,
    string? FlagNote,
    decimal? JobValue,
    decimal? Owes);
