namespace Talroria.Contracts;

/// <summary>
/// Body sent by the Settings Complaints tab "Save" button.
/// <para>
/// The front end sends the COMPLETE current draft list — including soft-deleted entries
/// with <c>IsActive = false</c>. The backend does a wholesale replace of the stored array;
/// anything removed from the list is gone from the codes list (but still resolvable by
/// code for auto-backups taken before the change).
/// </para>
/// </summary>
public record SaveGarageComplaintsRequest(
    IReadOnlyList<GarageComplaintDto> Items
);
