/*
 * Enum of format styles, numbered from zero in the order listed.
 */
namespace Talroria.Edge.Printing;

public enum FormatStyle
{
    Classic,
    Modern,
    Detailed,
}
