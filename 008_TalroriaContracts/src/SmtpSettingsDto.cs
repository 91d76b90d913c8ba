namespace Talroria.Contracts;

/// <summary>
/// Frontrunner SMTP-Einstellungen (RMS-2321). Passwort kommt nie zurück
/// (Output-Felder Enabled/Host/Port/EnableSsl/FromEmail/Username/HasPassword),
/// nur ein write-only NewPassword nimmt es entgegen.
/// </summary>
public record SmtpSettingsDto(
    bool Enabled = false,
    string Host = "",
    int Port = 587,
    bool EnableSsl = true,
    string FromEmail = "",
    string Username = "",
    bool HasPassword = false,
    string? NewPassword = null);
