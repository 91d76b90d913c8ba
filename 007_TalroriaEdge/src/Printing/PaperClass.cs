/*
 * Enum of paper classes: A4 and A5 sheets, continuous and thermal paper.
 */
namespace Talroria.Edge.Printing;

public enum PaperClass
{
    A4,
    A5,
    Continuous,
    Thermal,
}
