namespace Talroria.Contracts;

/// <summary>One row of the change feed: a single permission definition edit,
/// with who made it, what kind of change it was, and the subject it touched.</summary>
public record PermissionChangeDto(
    Guid Id,
    DateTime ChangedAt,
    string ActorName,
    string ChangeKind,
    string SubjectKind,
    Guid? SubjectId,
    string SubjectName,
    string Summary);

/// <summary>What the caller themselves can see. Superseded by
/// <see cref="EffectiveAccessDto"/>.</summary>
public record MyAccessDto(
    List<string> RestrictedDimensions,
    bool RowScopeActive,
    List<FieldRuleDto> FieldRules);

/// <summary>One verdict line in the effective-access trace: the area it was
/// decided on, the verdict, and the reason for it.</summary>
public record EffectiveFinding(
    string Area,
    string Verdict,
    string Reason);

/// <summary>The effective access a user has to a single field, with its
/// label and the source of that access.</summary>
public record EffectiveFieldDto(
    string FieldKey,
    string Label,
    string Access,
    string Source);

/// <summary>What a user can effectively reach: who the user is, their roles
/// and admin status, the restricted dimensions, the per-field access, and the
/// verdict findings.</summary>
public record EffectiveAccessDto(
    Guid UserId,
    string Username,
    bool IsActive,
    bool IsLocked,
    List<string> Roles,
    bool IsAdmin,
    List<string> RestrictedDimensions,
    List<EffectiveFieldDto> Fields,
    List<EffectiveFinding> Findings);
