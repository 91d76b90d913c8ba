namespace Talroria.Contracts;

/// <summary>
/// A single entry in the garage complaint library.
/// <para>
/// Serialised as one element of the GarageComplaints PeriodSettings JSON array.
/// <c>IsActive = false</c> is a soft-delete: the entry stays in the stored array
/// (so auto-backups taken before the change can still resolve old codes) but the
/// library picker query excludes it from display, and the seed-on-miss path ignores it.
/// </para>
/// </summary>
public record GarageComplaintDto(
    string Code,
    string NameEn,
    string NameAr,
    string Category,
    bool IsActive
);
