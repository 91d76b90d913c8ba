// The /docs/{id}/pdf route (TalroriaApi.cs) names DocsApi.PdfAsync; the handler is DocumentPdfAsync (DocsApi.DocumentPdf.cs),
// the server's own PDF copy of a document.
using Microsoft.AspNetCore.Mvc;
using Npgsql;
using Talroria.Contracts;

namespace Talroria.Edge.Api;

internal static partial class DocsApi
{
    /// <summary>The document's PDF: <see cref="DocumentPdfAsync"/> with the route's query options.</summary>
    public static Task<IResult> PdfAsync(RequestScope scope, CancellationToken ct,
        NpgsqlDataSource db, Guid id, IEntitlements ent,
        [FromQuery] Guid? templateId = null, [FromQuery] string? format = null,
        [FromQuery] string? lang = null) =>
        DocumentPdfAsync(scope, ct, db, id, ent, templateId, format, lang);
}
