/*
 * Holds the workflow approval settings kept under one setting key: a list of approval definitions
 * and a list of inbox rules, with built-in defaults for both. The settings-level Normalized
 * replaces a null list with its default and normalizes each entry. It then drops entries whose Id
 * or Name is empty, keeps one entry per Id ignoring case, and caps each list at 100. Inbox rules
 * clean their text through helpers on WorkflowDefinitionDto.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace Talroria.Contracts;

public record WorkflowInboxRuleDto(
  string Id = "", string Name = "", string Source = "DOCUMENTS",
  bool Enabled = true, int Priority = 1, string AssignedRole = "Admin", int DueHours = 24
)
{
  /// <summary>
  /// Priority is clamped to 1..9 and DueHours to 1..720, so 0 becomes 1 and 1000 hours becomes 720.
  /// </summary>
  public WorkflowInboxRuleDto Normalized() => this with
  {
    Id = WorkflowDefinitionDto.CleanKey(Id),
    Name = WorkflowDefinitionDto.CleanText(Name),
    Source = WorkflowDefinitionDto.CleanKey(Source),
    Priority = Math.Clamp(Priority, 1, 9),
    AssignedRole = WorkflowDefinitionDto.CleanText(AssignedRole),
    DueHours = Math.Clamp(DueHours, 1, 720),
  };
}

public record WorkflowSettingsDto(
  List<WorkflowDefinitionDto>? Definitions = null,
  List<WorkflowInboxRuleDto>? InboxRules = null
)
{
  public const string SettingKey = "workflow.approvals";
  public const int MaxDefinitions = 100;
  public const int MaxInboxRules = 100;

  /// <summary>
  /// These lists also stand in for null lists during Normalized.
  /// </summary>
  public static WorkflowSettingsDto Defaults { get; } = new(
    Definitions:
    [
      new WorkflowDefinitionDto("SALES_DISCOUNT_APPROVAL", "Sales discount approval",
        "SALES_DOCUMENT", "ON_SUBMIT", true, 0, "Sales Manager", 24),
      new WorkflowDefinitionDto("PURCHASE_AMOUNT_APPROVAL", "Purchase amount approval",
        "PURCHASE_DOCUMENT", "ON_SUBMIT", true, 5000m, "Purchase Manager", 24),
      new WorkflowDefinitionDto("PAYROLL_RUN_APPROVAL", "Payroll run approval", "PAYROLL_RUN",
        "BEFORE_PAYMENT", true, 0, "HR Manager", 12),
      new WorkflowDefinitionDto("PETTY_CASH_APPROVAL", "Petty cash voucher approval",
        "PETTY_CASH", "ON_SUBMIT", true, 0, "Accounts Manager", 12),
      new WorkflowDefinitionDto("POS_RETURN_APPROVAL", "POS return / void approval",
        "POS", "ON_RETURN_OR_VOID", true, 0, "Store Manager", 1),
    ],
    InboxRules:
    [
      new WorkflowInboxRuleDto("MY_APPROVALS", "My pending approvals", "APPROVAL_QUEUE",
        true, 1, "Approver", 24),
      new WorkflowInboxRuleDto("OVERDUE_APPROVALS", "Overdue approvals", "APPROVAL_QUEUE",
        true, 2, "Admin", 48),
      new WorkflowInboxRuleDto("ESCALATIONS", "Escalations", "APPROVAL_QUEUE",
        true, 3, "Admin", 72),
    ]);

  /// <summary>
  /// A null entry becomes a blank placeholder that the Where drops when its cleaned Id or Name is
  /// empty. For duplicate ids, the last entry wins but takes the position of the first, so "A" then
  /// "a" leaves only "a", in the first slot.
  /// </summary>
  public WorkflowSettingsDto Normalized() => this with
  {
    Definitions = (Definitions ?? Defaults.Definitions)
      .Select(d => (d ?? new WorkflowDefinitionDto("", "", "DOCUMENT", "ON_SUBMIT", true, 0, "Admin", 24)).Normalized())
      .Where(d => d.Id.Length > 0 && d.Name.Length > 0)
      .GroupBy(d => d.Id, StringComparer.OrdinalIgnoreCase).Select(g => g.Last())
      .Take(MaxDefinitions).ToList(),
    InboxRules = (InboxRules ?? Defaults.InboxRules)
      .Select(r => (r ?? new("", "", "DOCUMENTS")).Normalized())
      .Where(r => r.Id.Length > 0 && r.Name.Length > 0)
      .GroupBy(r => r.Id, StringComparer.OrdinalIgnoreCase).Select(g => g.Last())
      .Take(MaxInboxRules).ToList(),
  };
}
