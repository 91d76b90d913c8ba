/*
 * Project center update payload; ParentCode is null when omitted, and IsActive defaults to true.
 */
namespace Talroria.Contracts;

public record UpdateProjectCenterRequest(string Name, string? ParentCode = null, bool IsActive = true);
