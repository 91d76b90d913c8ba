/*
 * Immutable settings for text flow: wrap, overflow, line spacing, justify and MaxHMm, which
 * defaults to zero.
 */
namespace Talroria.Edge.Printing;

public readonly record struct FlowOptions(bool Wrap, FlowOverflow Overflow, double LineSpacing, bool Justify, double MaxHMm = 0d);
