/*
 * Request shapes the Edge's POS, items, templates and printing handlers read that no other
 * contract file declares; written from the handlers that read them.
 */
using System;
using System.Collections.Generic;

namespace Talroria.Contracts;

/// <summary>
/// POST items/bulk-pos-visibility: the items named by code and/or every item in a group's tree get
/// ShowInPos = Show; Preview only counts them.
/// </summary>
public record BulkPosVisibilityRequest(List<string>? ItemCodes, string? GroupCode, bool Show, bool Preview = false);

/// <summary>PUT templates/assignments: pins a DOCUMENT template to a document type for one party or one branch (Scope PARTY or BRANCH).</summary>
public record PutAssignmentRequest(string? DocType, string? Scope, Guid ScopeId, Guid TemplateId);

/// <summary>The template a stored document prints with and why: "party" or "branch" (a pin) or "default" (the company ladder); TemplateId null when none resolves.</summary>
public record ResolvedTemplate(Guid? TemplateId, string Source);
