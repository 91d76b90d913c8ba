/*
 * The WhatsApp pieces other senders share with SharingApi: the message text a share-log row
 * carries, the CRM channel (the company's CRM named in Settings > Sharing, through the garage CRM
 * transport), the Business API channel (no gateway in this build, as DispatchAsync has always
 * answered), and a document PDF written to the share folder by document id.
 */
using Dapper;
using Npgsql;
using Talroria.Contracts;
using Talroria.Edge.Api.Garage;

namespace Talroria.Edge.Api;

public static partial class SharingApi
{
    /// <summary>
    /// The text a share-log row sends: estimates send their own body; otherwise the subject and
    /// body, without repeating a subject the body already starts with. If both are empty a fixed
    /// fallback text is sent, so a message is never empty.
    /// </summary>
    internal static string ComposeMessage(ShareLogDto log)
    {
        var subject = log.Subject?.Trim() ?? "";
        var body = log.Body?.Trim() ?? "";
        var message = log.EventType == "GARAGE_ESTIMATE" && body.Length > 0
            ? body
            : body.Length == 0 ? subject
            : subject.Length == 0 || body.StartsWith(subject, StringComparison.Ordinal) ? body
            : subject + "\n" + body;
        return string.IsNullOrWhiteSpace(message) ? "Talroria Garage Pro document is ready." : message;
    }

    /// <summary>
    /// Sends a queued row through the WhatsApp CRM of Settings > Sharing with the key kept in the
    /// secret store. A CRM refusal or outage marks the row FAILED (no by-hand fallback here);
    /// <paramref name="httpStatus"/> hears the CRM's HTTP status (0 when it did not answer).
    /// </summary>
    internal static async Task<IResult> DispatchWhatsAppCrmAsync(NpgsqlConnection conn, Guid companyId, Guid userId,
        ShareLogDto log, SmtpSecretStore secrets, CancellationToken ct, Action<int?>? httpStatus = null)
    {
        var crm = (await LoadSharingSettingsAsync(conn, companyId, ct)).WhatsAppCrm;
        if (crm is not { Enabled: true } || string.IsNullOrWhiteSpace(crm.BaseUrl))
            return await MarkFailedAsync(conn, companyId, userId, log, "The WhatsApp CRM is not switched on in Settings > Sharing.", ct);
        var url = GarageWhatsAppCrm.NormalizeUrl(crm.BaseUrl);
        if (string.IsNullOrEmpty(url))
            return await MarkFailedAsync(conn, companyId, userId, log, "The WhatsApp CRM address in Settings > Sharing is not a web address.", ct);
        var key = secrets.ReadWhatsAppCrmKey(companyId);
        if (string.IsNullOrEmpty(key))
            return await MarkFailedAsync(conn, companyId, userId, log, "No WhatsApp CRM key is saved on this computer.", ct);

        var result = await GarageWhatsAppCrm.SendAsync(conn, companyId, userId, log,
            new GarageWhatsAppCrm.Config(url, key, false), allowFallback: false, ct, httpStatus);
        return TypedResults.Ok(result);
    }

    /// <summary>The WhatsApp Business API channel: this build has no gateway for it, so the row is marked FAILED with that reason.</summary>
    internal static Task<IResult> DispatchWhatsAppApiAsync(NpgsqlConnection conn, Guid companyId, Guid userId,
        ShareLogDto log, SmtpSecretStore secrets, CancellationToken ct)
        => MarkFailedAsync(conn, companyId, userId, log,
            "WhatsApp Business API gateway is not configured in this local build yet.", ct);

    /// <summary>Renders a document of the company to the share folder; the file's path, or null when there is no such document.</summary>
    internal static async Task<string?> WriteDocumentPdfByIdAsync(NpgsqlConnection conn, Guid companyId, Guid docId, CancellationToken ct)
    {
        var doc = await LoadDocumentShareRowAsync(conn, companyId, docId, ct);
        return doc is null ? null : await WriteDocumentPdfAsync(conn, companyId, doc, ct);
    }
}
