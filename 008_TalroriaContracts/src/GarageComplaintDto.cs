/*
 * Complaint type records with English and Arabic names and an active flag.
 */
namespace Talroria.Contracts;

public record GarageComplaintDto(
    string Code,
    string NameEn,
    string NameAr,
    string Category,
    bool IsActive);

public record GarageComplaintListDto(IReadOnlyList<GarageComplaintDto> Items, bool IsDefault);

/// <summary>
/// A save request carries the same item records that the list reply returns.
/// </summary>
public record SaveGarageComplaintsRequest(IReadOnlyList<GarageComplaintDto> Items);
