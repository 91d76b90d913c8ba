namespace Talroria.Contracts;

/// <summary>
/// Settings for the WhatsApp Cloud API. HasToken says whether an access
/// token is stored; NewToken carries a token sent by a client.
/// </summary>
public record WhatsAppApiSettingsDto(
    bool Enabled = false,
    string PhoneNumberId = "",
    string ApiVersion = "v21.0",
    string TemplateName = "",
    string TemplateLanguage = "en",
    bool HasToken = false,
    string? NewToken = null);
