/*
 * Describes a stored text variable and the request that saves one, sharing the same fields.
 */
namespace Talroria.Contracts;

public record TextVariableDto(Guid Id, string Key, string Label, string Value, string ValueAr, int SortOrder, bool IsActive);
/// <summary>
/// The request has no Id, and IsActive may be left null when omitted.
/// </summary>
public record SaveTextVariableRequest(string Key, string Label, string Value, string ValueAr,
    int SortOrder = 0, bool? IsActive = null);
