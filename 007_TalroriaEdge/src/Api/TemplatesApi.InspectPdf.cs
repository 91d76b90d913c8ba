namespace Talroria.Edge.Api;

// The body and reply of InspectPdfAsync (TemplatesApi.LayoutValidation.cs), written from that handler: declared nowhere.
public static partial class TemplatesApi
{
    /// <summary>A PDF as a data URI and the 1-based page to measure (null = page 1).</summary>
    public sealed record InspectPdfRequest(string? Data, int? Page);

    /// <summary>Ok with the page count and the page size in millimetres, or not Ok with the reason.</summary>
    public sealed record InspectPdfResult(bool Ok, string? Error, int PageCount, double WidthMm, double HeightMm);
}
