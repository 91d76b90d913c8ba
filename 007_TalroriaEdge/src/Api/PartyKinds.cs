namespace Talroria.Edge.Api;

/// <summary>The party kinds stored in parties.kind (upper case), as PartiesApi switches on them.
/// Written from its callers: the type was declared nowhere.</summary>
internal static class PartyKinds
{
    internal const string Customer = "CUSTOMER";
    internal const string Supplier = "SUPPLIER";
    internal const string Both = "BOTH";
}
