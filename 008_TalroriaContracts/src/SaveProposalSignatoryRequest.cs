using System.Text.Json;

namespace Talroria.Contracts;

/// <summary>
/// Create or edit a signatory. <see cref="SignatureImage"/> is a base64 data URI for the picture; null/empty keeps the
/// existing one on edit.
/// </summary>
public sealed record SaveProposalSignatoryRequest(
    string Name,
    string NameAr,
    string Designation,
    string DesignationAr,
    string? SignatureImage = null,
    bool? IsDefault = null,
    int SortOrder = 0,
    bool? IsActive = null);
