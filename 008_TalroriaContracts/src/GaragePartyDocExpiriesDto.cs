/*
 * Carries document expiry rows together with a Today string and a Days count.
 */
namespace Talroria.Contracts;

public record GaragePartyDocExpiriesDto(string Today, int Days, IReadOnlyList<GaragePartyDocExpiryDto> Rows);
