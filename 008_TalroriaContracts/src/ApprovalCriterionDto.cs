/*
 * Immutable record that holds one approval criterion, with an Id, as key, operator and value
 * strings.
 */
namespace Talroria.Contracts;
public record ApprovalCriterionDto(Guid Id, string CriterionKey, string Op, string Value);
