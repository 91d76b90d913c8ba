namespace Talroria.Edge.Security.Model;

/// <summary>
/// One field the role designer can govern. A catalogue entry names the field three ways: by its
/// JSON name, which is how it survives into a response body or query parameter; by the route
/// prefixes it belongs to, because a bare name such as <c>phone</c> or <c>bankAccountNo</c> means
/// nothing without the screen around it; and by a human label with the use this estate has for it.
/// </summary>
public sealed record FieldDef(
    string Key,
    string Label,
    string Group,
    string Description,
    string[] JsonNames,
    string[] RoutePrefixes,
    bool CanMask);
