/*
 * Collects one emulation run's output: rendered pages, processed-command listing lines, and
 * interpretation notes, each in a getter-only list.
 */
using System.Collections.Generic;

namespace Talroria.Edge.Printing.Thermal;

public sealed class EmulatorResult
{
  public List<EmulatedPage> Pages { get; } = new();
  public List<string> Listing { get; } = new();
  public List<string> Notes { get; } = new();
}
