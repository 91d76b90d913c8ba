using System;

namespace Talroria.Contracts;

/// <summary>
/// Tek bir onay kararını taşır.
/// Action        : "approved" | "returned"
/// Note          : isteğe bağlı not
/// DelegateTo    : null dışındaysa vekâlet devri isteği
/// </summary>
public record ApprovalDecisionRequest(
    string? Action,
    string? Note,
    Guid?   DelegateTo);
