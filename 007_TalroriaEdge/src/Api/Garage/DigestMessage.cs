using System.Net.Mail;
using System.Net.Http.Headers;
using System.Text.Json;
using Dapper;
using Microsoft.Extensions.Configuration;
using Talroria.Contracts;

namespace Talroria.Edge.Api.Garage;

/// <summary>A day-digest message in its email (subject, text, HTML) and WhatsApp forms.</summary>
public sealed record DigestMessage(string Subject, string Text, string Html, string WhatsAppText, string? LogoDataUri = null);

/// <summary>Result of a digest send attempt: SENT, or FAILED / SKIPPED with the reason.</summary>
public sealed record DigestSendOutcome(string Status, string? Error = null)
{
    /// <summary>
    /// One shared instance serves every successful send, since a success carries no error text.
    /// </summary>
    public static DigestSendOutcome Sent { get; } = new("SENT");
    public static DigestSendOutcome Failed(string error) => new("FAILED", error);
    /// <summary>
    /// Skipped and Failed both carry their text in Error, so callers must check Status to tell a
    /// skip from a failure.
    /// </summary>
    public static DigestSendOutcome Skipped(string reason) => new("SKIPPED", reason);
}
