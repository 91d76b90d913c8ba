/*
 * One stored document as returned to clients; dates and upload time are strings, and RemindDays
 * may be null.
 */
using System;

namespace Talroria.Contracts
{
    public record GarageOwnerDocDto(
        Guid Id,
        string OwnerKind,
        Guid OwnerId,
        string DocType,
        string DocNo,
        string IssuedOn,
        string ExpiresOn,
        int? RemindDays,
        string Filename,
        string Mime,
        int Size,
        string Notes,
        string UploadedAt,
        string UploadedBy
    );
}
