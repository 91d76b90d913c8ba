/*
 * Carries one role's maximum amount for a document type; the Id may be null.
 */
using System;

namespace Talroria.Contracts;

public record ApprovalLimitDto(
    Guid? Id,
    Guid RoleId,
    string RoleName,
    string DocType,
    decimal MaxAmount);
