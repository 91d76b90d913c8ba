using System.ComponentModel.DataAnnotations;

namespace Talroria.Contracts;

/// <summary>
/// Recipient is optional; when supplied it must pass the EmailAddress format check.
/// </summary>
public record PosReceiptEmailRequest(
    /// <summary>Ki le resevwa I</summary>
    [EmailAddress]
    string? To = null);
