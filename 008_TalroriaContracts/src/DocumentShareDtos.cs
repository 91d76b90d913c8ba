using System;

namespace Talroria.Contracts;

/// <summary>
/// Every parameter has a default, so a request with no fields binds with null strings and MarkSent
/// false.
/// </summary>
public record DocumentWhatsAppShareRequest(string? To = null, bool MarkSent = false, string? Paper = null, string? Variant = null, string? Lang = null);

/// <summary>
/// Normalised return for the sales-share actions.
/// </summary>
public record ShareDispatchResultDto(
    Guid Id,
    string Channel,
    string Status,                  // "sent_auto" / "prepared" / "sent_manual" / "failed" / "skipped"
    string? ActionUrl = null,       // wa.me URL (WhatsApp)
    string? AttachmentPath = null,  // saved PDF path (email bundle / manual WhatsApp)
    string? ProviderMsgId = null,
    string? ErrorText = null);
