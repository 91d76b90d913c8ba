/*
 * Holds typeahead results for one field and query, with customer and car matches in separate
 * read-only lists.
 */
namespace Talroria.Contracts;

public record GarageTypeaheadDto(string Field, string Query,
    IReadOnlyList<GarageTypeaheadCustomerDto> Customers,
    IReadOnlyList<GarageTypeaheadCarDto> Cars);
