namespace Talroria.Contracts;

/// <summary>
/// One customer contact.
/// </summary>
public record GarageCustomerContactDto(
    Guid? Id,
    string Name,
    string? Role,
    string? Mobile,
    string? Email,
    bool IsWhatsapp,
    bool IsPrimary);

/// <summary>
/// Contact list for a customer.
/// </summary>
public record GarageCustomerContactsDto(Guid PartyId, IReadOnlyList<GarageCustomerContactDto> Contacts);
