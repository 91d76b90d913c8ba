using System.Text.Json.Serialization;

namespace Talroria.Edge.Printing.Thermal;

/// <summary>Axis-aligned pixel rectangle (X,Y origin at top left).</summary>
internal readonly record struct Rect(int X, int Y, int W, int H);
