namespace Talroria.Contracts;

/// <summary>SmartAssist numbering, approval and weekend settings.</summary>
public record SaSettingsRequest(
    string? EnquiryPrefix        = null,
    int?    EnquiryPad           = null,
    long?   EnquiryNext          = null,
    string? PlanPrefix           = null,
    int?    PlanPad              = null,
    long?   PlanNext             = null,
    int[]?  WeekendDays          = null,
    bool?   PlanApprovalRequired = null,
    int?    StaleEnquiryDays     = null
);

/// <summary>Pairs one salesman with a sales manager.</summary>
public record SaTeamRequest(
    System.Guid ManagerUserId,
    System.Guid SalesmanId
);

/// <summary>Creates or updates a prospect (pre-party lead).</summary>
public record SaProspectRequest(
    string?  Code          = null,
    string?  Name          = null,
    string?  ContactPerson = null,
    string?  Phone         = null,
    string?  Email         = null,
    string?  Area          = null,
    string?  Address       = null,
    System.Guid? TerritoryId = null,
    System.Guid? SalesmanId  = null,
    string?  Notes         = null,
    bool?    IsActive      = null
);

/// <summary>Links an SA prospect to a general party (promotes it to a full customer).</summary>
public record SaLinkCustomerRequest(
    System.Guid PartyId
);

/// <summary>Adds one product requirement line to an enquiry.</summary>
public record SaEnquiryLineRequest(
    string?  Description = null,
    decimal? Qty         = null,
    string?  Unit        = null,
    string?  ItemCode    = null,
    string?  Notes       = null
);
