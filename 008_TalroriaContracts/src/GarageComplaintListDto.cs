namespace Talroria.Contracts;

/// <summary>
/// Response shape for GET /api/settings/garage-complaints.
/// <para>
/// On first call (key not yet stored) <c>IsDefault = true</c> and <c>Items</c> contains the
/// server defaults — identical to what the UI had hardcoded. The UI passes this list in its
/// draft and displays it for editing. Nothing is persisted until the admin clicks Save.
/// </para>
/// <para>
/// On subsequent calls (key exists) <c>IsDefault = false</c> and <c>Items</c> is the stored
/// list, which may include entries with <c>IsActive = false</c> (greyed-out / soft-deleted).
/// </para>
/// </summary>
public record GarageComplaintListDto(
    IReadOnlyList<GarageComplaintDto> Items,
    bool IsDefault
);
