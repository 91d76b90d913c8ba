// RenderDocumentAsync, moved out of GarageDocPrint.cs: it assembles the payload through TemplatePayload.BuildAsync
// (TemplatePayload.Build.cs).
using System.Text.Json;
using Npgsql;

namespace Talroria.Edge.Printing;

public static partial class GarageDocPrint
{
    /// <summary>Renders a persisted document to PDF: payload assembly (with optional amount masking), template
    /// resolution and rendering.</summary>
    public static async Task<byte[]?> RenderDocumentAsync(NpgsqlConnection conn, Guid companyId, Guid docId,
        string docType, Request req, Guid? preferredTemplateId, bool maskAmounts, CancellationToken ct)
    {
        var data = await TemplatePayload.BuildAsync(conn, companyId, docId, ct, includeImages: true, maskAmounts: maskAmounts, lang: req.Lang);
        // A null payload means no printable document, and the caller gets null rather than a PDF.
        if (data is null) return null;
        var resolved = await ResolveAsync(conn, companyId, docType, req, preferredTemplateId, ct, data);
        // The parsed layout is disposed after rendering, so the root element must not outlive this
        // method.
        using var layout = JsonDocument.Parse(resolved.Layout);
        // The data returned by resolution carries the applied print profile; the raw payload is a
        // fallback only.
        return await TemplatePdf.RenderAsync(layout.RootElement, resolved.Data ?? data, ct);
    }
}
