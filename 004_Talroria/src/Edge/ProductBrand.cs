/*
 * Holds the product's display name as string constants, including the NameAr form.
 */
namespace Talroria.Edge;

public static class ProductBrand
{
    public const string Name = "Talroria Garage Pro";
    public const string NameAr = "telderix كراج برو";
}
