/*
 * SMTP sender settings, disabled by default, using port 587 with SSL on.
 */
namespace Talroria.Contracts;

public record SmtpSettingsDto(
    bool Enabled = false,
    string Host = "",
    int Port = 587,
    bool EnableSsl = true,
    string FromEmail = "",
    string Username = "",
    bool HasPassword = false,
    string? NewPassword = null);
