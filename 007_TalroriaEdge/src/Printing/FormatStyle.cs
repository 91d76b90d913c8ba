/*
 * Enum of format styles, numbered from zero in the order listed.
 */
namespace Talroria.Edge.Printing;

public enum FormatStyle
{
    Classic,
    Modern,
    Detailed,
    // Appended: the quotation layouts' plain house style (StandardLayout names the enum PrintStyle).
    Standard,
}
