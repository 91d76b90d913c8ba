/*
 * Sealed classes with init-only properties carry setup data, each keyed by a Guid Id, and most
 * pair a Code with a Name and an IsActive flag. The cost, job and project centre types name their
 * parent by code and name, so a hierarchy travels flattened with no child lists.
 */
namespace Talroria.Contracts;

/// <summary>
/// Non-nullable strings default to empty and StartNo to 1, so an instance built without
/// initialisers never holds null there; BranchCode, Pattern and Suffix may be null.
/// </summary>
public sealed class NumberingSeriesDto
{
    public Guid Id { get; init; }
    public string DocType { get; init; } = "";
    public string? BranchCode { get; init; }
    public string? BranchName { get; init; }
    public string Prefix { get; init; } = "";
    public long StartNo { get; init; } = 1;
    public short Pad { get; init; }
    public long NextNo { get; init; }
    /// <summary>
    /// PeriodKind is free text defaulting to "NONE"; this type enforces no set of allowed values.
    /// </summary>
    public string PeriodKind { get; init; } = "NONE";
    public bool FiscalReset { get; init; }
    public string Separator { get; init; } = "";
    public string? Pattern { get; init; }
    public string? Suffix { get; init; }
}

public sealed class FiscalYearDto
{
    public Guid Id { get; init; }
    public string Name { get; init; } = "";
    /// <summary>
    /// Starts and Ends are plain strings defaulting to empty, so nothing here parses them or checks
    /// their order.
    /// </summary>
    public string Starts { get; init; } = "";
    public string Ends { get; init; } = "";
    public bool IsClosed { get; init; }
}

public sealed class PaymentTermDto
{
    public Guid Id { get; init; }
    public string Code { get; init; } = "";
    public string Name { get; init; } = "";
    /// <summary>
    /// Days is an unchecked int, so zero or negative values pass through unchanged.
    /// </summary>
    public int Days { get; init; }
    public bool IsDefault { get; init; }
    public bool IsActive { get; init; }
}

public sealed class CostCenterDto
{
    public Guid Id { get; init; }
    public string Code { get; init; } = "";
    public string Name { get; init; } = "";
    public string? ParentCode { get; init; }
    public string? ParentName { get; init; }
    public bool IsActive { get; init; }
}

public sealed class JobCenterDto
{
    public Guid Id { get; init; }
    public string Code { get; init; } = "";
    public string Name { get; init; } = "";
    public string? ParentCode { get; init; }
    public string? ParentName { get; init; }
    public bool IsActive { get; init; }
    /// <summary>
    /// Both garage fields are nullable and independent, so either may be set alone.
    /// </summary>
    public Guid? GarageJobId { get; init; }
    public string? GarageJobState { get; init; }
}

public sealed class ProjectCenterDto
{
    public Guid Id { get; init; }
    public string Code { get; init; } = "";
    public string Name { get; init; } = "";
    public string? ParentCode { get; init; }
    public string? ParentName { get; init; }
    public bool IsActive { get; init; }
}

public sealed class BankAccountDto
{
    public Guid Id { get; init; }
    public string Code { get; init; } = "";
    public string Name { get; init; } = "";
    public string? Bank { get; init; }
    public string? BranchName { get; init; }
    public string? AccountNo { get; init; }
    public string? Iban { get; init; }
    public string? Swift { get; init; }
    /// <summary>
    /// Currency is required text defaulting to empty, while the bank details above are all
    /// nullable.
    /// </summary>
    public string Currency { get; init; } = "";
    public string? GlAccountCode { get; init; }
    public string? GlAccountName { get; init; }
    public bool ShowOnCustomerDocuments { get; init; }
    public int PrintOrder { get; init; }
    public string? PrintLabel { get; init; }
    public bool IsActive { get; init; }
}

/// <summary>
/// Carries only the shared members, with no parent link unlike the centre types.
/// </summary>
public sealed class TerritoryDto
{
    public Guid Id { get; init; }
    public string Code { get; init; } = "";
    public string Name { get; init; } = "";
    public bool IsActive { get; init; }
}
