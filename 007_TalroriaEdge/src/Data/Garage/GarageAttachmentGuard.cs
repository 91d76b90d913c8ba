using System.Threading;
using System.Threading.Tasks;
using Dapper;
using Npgsql;

namespace Talroria.Edge.Data.Garage;

/// <summary>
/// Attachment detach guards. The DB rows for garage attachments have no foreign keys, so a file
/// that is still referenced could silently fall out of reach; these guards report when an
/// attachment is approval evidence or belongs to a checklist and must not be removed.
/// </summary>
internal static class GarageAttachmentGuard
{
    internal const string IsEvidence = "ATTACHMENT_IS_EVIDENCE";
    internal const string InChecklist = "ATTACHMENT_IN_CHECKLIST";
    internal const string IsEvidenceMessage = "This file is the evidence for a customer approval and cannot be removed.";
    internal const string InChecklistMessage = "This file belongs to a checklist. Remove it from the checklist instead.";

    internal static async Task<string?> ProtectedReasonAsync(
        NpgsqlConnection conn,
        NpgsqlTransaction? tx,
        Guid attachmentId,
        CancellationToken ct)
    {
        // Evidence is checked first, so an attachment that is both evidence and in a checklist
        // reports IsEvidence. Approval rows are matched whether or not they are soft-deleted.
        if (await conn.ExecuteScalarAsync<bool>(new CommandDefinition(
                "SELECT EXISTS (SELECT 1 FROM garage_line_approval WHERE evidence_attachment_id = @AttachmentId)",
                new { AttachmentId = attachmentId }, transaction: tx, cancellationToken: ct)))
            return IsEvidence;
        if (await conn.ExecuteScalarAsync<bool>(new CommandDefinition(
                @"SELECT EXISTS (SELECT 1 FROM garage_job_checklist_photo WHERE doc_attachment_id = @AttachmentId AND NOT is_deleted)
    OR EXISTS (SELECT 1 FROM garage_job_checklist WHERE customer_signature_attachment_id = @AttachmentId AND NOT is_deleted)",
                new { AttachmentId = attachmentId }, transaction: tx, cancellationToken: ct)))
            return InChecklist;
        // Null means no reference was found and removal may proceed.
        return null;
    }

    /// <summary>
    /// Any reason other than InChecklist maps to the evidence message.
    /// </summary>
    internal static string MessageOf(string reason) => reason == InChecklist ? InChecklistMessage : IsEvidenceMessage;
}
