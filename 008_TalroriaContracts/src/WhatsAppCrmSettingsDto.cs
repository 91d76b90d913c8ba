namespace Talroria.Contracts;

/// <summary>
/// Settings for sending WhatsApp messages through a CRM service. HasApiKey says
/// whether an API key is stored; NewApiKey carries a key sent by a client.
/// </summary>
public record WhatsAppCrmSettingsDto(
    bool Enabled = false,
    string BaseUrl = "",
    string FromNumber = "",
    bool HasApiKey = false,
    string? NewApiKey = null);
