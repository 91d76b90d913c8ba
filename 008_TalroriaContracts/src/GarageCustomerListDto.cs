/*
 * Wraps one page of customer rows with its currency, an amounts-hidden flag and fleet totals that
 * default to zero.
 */
namespace Talroria.Contracts;

public record GarageCustomerListDto(PagedResult<GarageCustomerRowDto> Page,
    bool AmountsHidden, string Currency,
    int FleetCustomers = 0, int FleetCars = 0);
