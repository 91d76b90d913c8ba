namespace Talroria.Edge.Domain.Garage;

/// <summary>
/// The section a garage line prints under. The numeric value is the fixed display order
/// (GarageLineKinds.Order): services, labour, parts, other work, then counter items.
/// </summary>
public enum GarageLineKind
{
    Service,
    Labour,
    Part,
    Other,
    Counter,
}
