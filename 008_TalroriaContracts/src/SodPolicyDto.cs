/*
 * Holds a single flag saying whether self-approval is always forbidden.
 */
namespace Talroria.Contracts;

public record SodPolicyDto(bool ForbidSelfApprovalAlways);
