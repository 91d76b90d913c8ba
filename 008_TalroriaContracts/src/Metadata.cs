namespace Talroria.Contracts;

// ─── Document-type metadata ──────────────────────────────
// Per-doc-type descriptor the generic list / form / detail pages render from.
// One key per form family (submittable header+lines, voucher, or single-step).
// Route and print kind are carried here so pages need no
// client switch-maps. Field formats: "text" | "money" | "date" | "number".
public sealed class MetadataFieldDto
{
    public string Path { get; init; } = "";
    public string Label { get; init; } = "";
    /// <summary>
    /// Expected to hold one of the formats listed above; null leaves the format unset.
    /// </summary>
    public string? Format { get; init; }
}


public sealed class DocumentTypeMetadataDto
{
    public string DocType { get; init; } = "";
    public string Title { get; init; } = "";
    public string Family { get; init; } = "";
    public string Module { get; init; } = "";
    public string Entity { get; init; } = "";
    /// <summary>
    /// The routes and the print kind can be null independently of each other.
    /// </summary>
    public string? ListRoute { get; init; }
    public string? FormRoute { get; init; }
    public string? PrintKind { get; init; }
    public string ViewPermission { get; init; } = "";
    public string CreatePermission { get; init; } = "";
    public string SubmitPermission { get; init; } = "";
    public string AmendPermission { get; init; } = "";
    public string CancelPermission { get; init; } = "";
    public string PrintPermission { get; init; } = "";
    public string ExportPermission { get; init; } = "";
    public bool IsVoucher { get; init; }
    public bool HasLines { get; init; }
    public bool HasMoney { get; init; }
    public bool HasVat { get; init; }
    public bool IsTaxInvoice { get; init; }
    public bool PrintOnly { get; init; }
    /// <summary>
    /// Both field lists start empty rather than null, so a descriptor with no fields can be
    /// iterated without a null check.
    /// </summary>
    public List<MetadataFieldDto> HeaderFields { get; init; } = new();
    public List<MetadataFieldDto> LineFields { get; init; } = new();

}
