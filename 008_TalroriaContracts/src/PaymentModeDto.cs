using System;

namespace Talroria.Contracts;

/// <summary>Payment mode: identity, kind, posting account, drawer/ref flags, display order, active flag.</summary>
public record PaymentModeDto(
    Guid Id,
    string Code,
    string Name,
    string? NameAr,
    string Kind,
    string? AccountCode,    // default posting account
    bool OpensDrawer,
    bool RequiresRef,       // true when a transaction reference is required
    int DisplayOrder,
    bool IsActive
);

/// <summary>
/// Input for creating a payment mode. Unlike <see cref="PaymentModeDto"/> it carries no identity and no active flag.
/// </summary>
public record CreatePaymentModeRequest(
    string Code,
    string Name,
    string Kind,
    string AccountCode,     // default posting account
    string? NameAr = null,
    bool OpensDrawer = false,
    bool RequiresRef = false,
    int DisplayOrder = 0
);
