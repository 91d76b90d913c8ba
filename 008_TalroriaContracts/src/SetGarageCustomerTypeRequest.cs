/*
 * Asks to set a customer's type; the fleet discount percentage is optional and defaults to null.
 */
namespace Talroria.Contracts;

public record SetGarageCustomerTypeRequest(string Type, decimal? FleetDiscountPct = null);
