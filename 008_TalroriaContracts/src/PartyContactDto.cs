namespace Talroria.Contracts;

/// <summary>
/// One contact person of a party as the party list carries it (written from its caller,
/// 007 Api/PartyContacts.cs AttachAsync); the main contact comes first.
/// </summary>
public sealed class PartyContactDto
{
    public Guid    Id          { get; init; }
    public string  Name        { get; init; } = "";
    public string? Designation { get; init; }
    public string? Phone       { get; init; }
    public string? Email       { get; init; }
    public bool    IsPrimary   { get; init; }
}
