namespace Talroria.Edge.Data.Garage;

// The job-checklist request bodies GarageChecklistStore takes, with the fields it reads.

public sealed record StartJobChecklistRequest(string? Type, Guid? TemplateId = null, int? VersionNo = null,
    Guid? DoneByEmployeeId = null);

public sealed record SkipNewJobChecklistRequest(string? Type, string? Reason);

public sealed record UpdateJobChecklistRequest(long RowVersion, Guid? TemplateId = null, int? VersionNo = null,
    Guid? DoneByEmployeeId = null, bool ClearDoneBy = false, Guid? CheckedByEmployeeId = null, bool ClearCheckedBy = false,
    bool? CustomerSawPhotos = null, string? Note = null);

public sealed record CompleteJobChecklistRequest(long RowVersion, string? Outcome = null, Guid? CheckedByEmployeeId = null);

public sealed record SkipJobChecklistRequest(long RowVersion, string? Reason);

public sealed record ReopenJobChecklistRequest(long RowVersion, string? Note = null);

/// <summary>One answer of a save: a value (code, text or number), remarks, or a clear.</summary>
public sealed record ChecklistAnswerInput(Guid ItemId, string? Code = null, string? Text = null, decimal? Number = null,
    string? Remarks = null, bool Clear = false, Guid? BaseAnswerId = null);

public sealed record SaveChecklistAnswersRequest(List<ChecklistAnswerInput>? Answers, string? IdempotencyKey = null);
