/*
 * Enum of the ways text flow handles content too large for its box.
 */
namespace Talroria.Edge.Printing;

public enum FlowOverflow
{
    Visible,
    Clip,
    Ellipsis,
    Shrink,
    Grow,
}
