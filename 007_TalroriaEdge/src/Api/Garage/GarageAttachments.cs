using Dapper;
using Npgsql;
using Talroria.Edge.Data.Garage;
using Talroria.Edge.Security;

namespace Talroria.Edge.Api.Garage;

/// <summary>
/// Mechanic attachments. Photos carry their real image type (an executable fails) and a per-job count + byte
/// cap, so a technician's camera roll cannot fill the disk.
/// </summary>
internal static class GarageAttachments
{
    /// <summary>Attachment kinds the mechanic app sends.
    /// SIGNATURE is reached only through the checklist signature path: a loose signature row would have no
    /// item to prove it against.</summary>
    public const string File = "FILE";
    public const string Photo = "PHOTO";
    public const string Signature = "SIGNATURE";
    public const string ApprovalEvidence = "APPROVAL_EVIDENCE";

    /// <summary>Who may add photos to a job: the technician progress key, so a technician who may report
    /// progress is not stranded with a job they cannot picture.</summary>
    public const string TechnicianPhotoKey = "garage.job.progress";

    /// <summary>Photo ceiling per document: at most this many pictures and this many bytes in total.</summary>
    public const int MaxPhotosPerDoc = 100;
    public const long MaxPhotoBytesPerDoc = 200L * 1024 * 1024;

    /// <summary>Normalises an optional kind to FILE / PHOTO / APPROVAL_EVIDENCE, or a typed failure.</summary>
    public static (string Kind, IResult? Problem) NormalizeKind(string? kind)
    {
        // A missing kind defaults to FILE.
        if (string.IsNullOrWhiteSpace(kind)) return (File, null);
        var k = kind.Trim().ToUpperInvariant();
        // Matching ignores case and surrounding spaces, and the returned kind is always the
        // upper-case form.
        return k is File or Photo or ApprovalEvidence
            ? (k, null)
            : k == Signature
                // typed refusal, not a generic 400: the attachments panel learns why the row is absent
                ? (k, GarageErrors.Validation("ATTACHMENT_KIND_INVALID",
                    "Signatures are saved with their checklist."))
                : (k, GarageErrors.Validation("ATTACHMENT_KIND_INVALID", "kind must be FILE, PHOTO or APPROVAL_EVIDENCE."));
    }

    /// <summary>The real image type of photo bytes (or <c>null</c> = not a supported image). The file
    /// extension is cosmetic and may be absent entirely.</summary>
    public static string? SniffPhoto(byte[] bytes)
    {
        // The store's own allow-list is asked first; GIF is accepted only as a fallback.
        var built = GarageAttachmentStore.SniffImage(bytes);
        if (built is not null) return built;
        // GIF87a/GIF89a: the one common raster above the strict image allow-list
        return bytes.Length >= 6
            && bytes[0] == (byte)'G' && bytes[1] == (byte)'I' && bytes[2] == (byte)'F'
            && bytes[3] == (byte)'8' && (bytes[4] == (byte)'7' || bytes[4] == (byte)'9')
            && bytes[5] == (byte)'a'
            ? "image/gif"
            : null;
    }

    public static IResult NotAnImage() =>
        GarageErrors.Validation("ATTACHMENT_NOT_IMAGE",
            "A photo must be a picture file (jpeg, png, webp, heic or gif).");

    /// <summary>The per-job photo ceiling as an operator-shaped refusal.</summary>
    public static IResult TooManyPhotos() =>
        GarageErrors.Validation("ATTACHMENT_PHOTO_LIMIT",
            $"This job already has the most photos it can hold ({MaxPhotosPerDoc} pictures, " +
            $"{MaxPhotoBytesPerDoc / (1024 * 1024)} MB). Remove one first.");

    /// <summary>True when adding another picture would pass the per-job ceiling. Both caps must clear, so the
    /// guard holds whichever limit a camera roll of this size crosses first.</summary>
    public static async Task<bool> PhotoCapReachedAsync(
        NpgsqlConnection conn, Guid docId, long newBytes, CancellationToken ct)
    {
        // Only PHOTO rows that are not deleted count, so removing a photo frees both its slot and
        // its bytes.
        var (count, bytes) = await conn.QuerySingleAsync<(int Count, long Bytes)>(new CommandDefinition(
            """
            SELECT COUNT(*)::int, COALESCE(SUM(octet_length(bytes)), 0)::bigint
            FROM doc_attachment WHERE doc_id = @DocId AND garage_kind = 'PHOTO' AND NOT is_deleted
            """,
            new { DocId = docId }, cancellationToken: ct));
        // The count test uses >=, so the job's 100th photo is still allowed. The byte test
        // includes the incoming file: a job holding 199 MB cannot take a 2 MB picture.
        return count >= MaxPhotosPerDoc || bytes + newBytes > MaxPhotoBytesPerDoc;
    }

    /// <summary>True when <paramref name="lineKey"/> names a live line of this document. No ownership is
    /// decided here: callers gate on the document first.</summary>
    public static Task<bool> LineExistsAsync(
        NpgsqlConnection conn, Guid docId, Guid lineKey, CancellationToken ct) =>
        conn.ExecuteScalarAsync<bool>(new CommandDefinition(
            "SELECT EXISTS (SELECT 1 FROM doc_line WHERE doc_id = @DocId AND NOT is_deleted AND COALESCE(garage_line_key, id) = @LineKey)",
            new { DocId = docId, LineKey = lineKey }, cancellationToken: ct));

    public static IResult LineUnknown() =>
        GarageErrors.Validation("ATTACHMENT_LINE_UNKNOWN", "That line is not on this document.");

    /// <summary>True when this actor may add a photo on the document: a JC or AWV that is submitted or amended,
    /// an actor holding the progress key (or no actor given), and a parent job that is neither in a terminal
    /// workflow state nor cancelled.</summary>
    public static async Task<bool> TechnicianMayAddPhotoAsync(
        NpgsqlConnection conn, Guid companyId, Guid docId, string docType, string status,
        TalroriaUser? actor, CancellationToken ct)
    {
        // These cheap checks run before the query, so refused cases never touch the database.
        if (docType is not ("JC" or "AWV")) return false;
        if (status is not ("SUBMITTED" or "AMENDED")) return false;
        // A null actor skips the permission check; only the document and job state are tested.
        if (actor is not null && !actor.Has(TechnicianPhotoKey)) return false;

        // For a JC the job is the document itself; otherwise it is the parent named by
        // garage_job_id. If no active JC workflow matches, the state counts as not terminal.
        var terminal = await conn.ExecuteScalarAsync<bool?>(new CommandDefinition(
            """
            SELECT COALESCE(ws.is_terminal, false) OR j.status = 'CANCELLED'
            FROM doc d
            JOIN doc j ON j.id = CASE d.doc_type WHEN 'JC' THEN d.id ELSE d.garage_job_id END AND j.company_id = d.company_id
            LEFT JOIN workflow_definition wd ON wd.company_id = j.company_id AND wd.doc_type = 'JC' AND wd.is_active AND NOT wd.is_deleted
            LEFT JOIN workflow_state ws ON ws.definition_id = wd.id AND ws.code = j.workflow_state AND NOT ws.is_deleted
            WHERE d.id = @DocId AND d.company_id = @CompanyId
            """,
            new { DocId = docId, CompanyId = companyId }, cancellationToken: ct));
        // Null here means the document or its job was not found in this company, and that also
        // refuses the photo.
        return terminal == false;
    }
}
