using System;
using System.Collections.Generic;

namespace Talroria.Contracts;

/// <summary>A 1:N child entry inside a role's approval pattern.</summary>
public record ApprovalLimitInput(string DocType, decimal MaxAmount);

/// <summary>Replace a role's approval pattern (berilen ROL'e N ayrı limit).</summary>
public record SaveApprovalLimitsRequest(Guid RoleId, List<ApprovalLimitInput> Limits);
