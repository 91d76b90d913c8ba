namespace Talroria.Edge.Printing.Thermal;

/// <summary>
/// Copies is carried as a count rather than by repeating the image.
/// </summary>
public sealed record EmulatedPage(MonoBitmap Image, int Copies);

/// <summary>
/// What an emulated print produced: the rendered pages with their copy counts, the listing lines
/// and any notes.
/// </summary>
public sealed class EmulatorResult
{
    public List<EmulatedPage> Pages { get; } = new();
    public List<string> Listing { get; } = new();
    public List<string> Notes { get; } = new();
}
