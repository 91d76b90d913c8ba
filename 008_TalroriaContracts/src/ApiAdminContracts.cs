namespace Talroria.Contracts;

// Request/response shapes the admin Api handlers of the Edge need and no other contract file declares.

/// <summary>Answer of POST settings/backup/upload: the history row of the uploaded file, and the restore
/// job started from it when the upload asked for one.</summary>
public record BackupUploadResultDto(BackupRunDto Run, BackupRestoreJobDto? Restore = null);

/// <summary>Answer of GET e-invoices/draft/{docId}/xml: the unsent draft e-invoice file of one issued
/// invoice or credit note, the problems found in its data, and the note shown with it.</summary>
public record EInvoiceDraftXmlDto(Guid DocId, string DocNo, string FileName, string Xml, List<string> Problems, string Note);
