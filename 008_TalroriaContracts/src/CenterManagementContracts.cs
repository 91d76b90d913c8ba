/*
 * Positional records, compared by value, give matching request shapes for three centre kinds; each
 * update shape is its create shape without Code.
 */
namespace Talroria.Contracts;

// Cost Center Management Contracts
public record CreateCostCenterRequest(
    string Code,
    string Name,
    string? ParentCode = null,
    bool IsActive = true
);

/// <summary>
/// A caller that leaves out ParentCode or IsActive sends null and true, not the centre's current
/// values.
/// </summary>
public record UpdateCostCenterRequest(
    string Name,
    string? ParentCode = null,
    bool IsActive = true
);

// Job Center Management Contracts
public record CreateJobCenterRequest(
    string Code,
    string Name,
    string? ParentCode = null,
    bool IsActive = true
);

/// <summary>
/// Same fields and defaults as the cost centre update shape.
/// </summary>
public record UpdateJobCenterRequest(
    string Name,
    string? ParentCode = null,
    bool IsActive = true
);

// Project Center Management Contracts
public record CreateProjectCenterRequest(
    string Code,
    string Name,
    string? ParentCode = null,
    bool IsActive = true
);

/// <summary>
/// Same fields and defaults as the cost centre update shape.
/// </summary>
public record UpdateProjectCenterRequest(
    string Name,
    string? ParentCode = null,
    bool IsActive = true
);
