namespace Talroria.Edge.Api;

public static partial class ServiceContractsApi {

    public sealed partial record ScSettings;

    /// <summary>A login account that may be chosen for billing; Usable while no Problem is set.</summary>
    public sealed record ScBillingUser(Guid Id, string Username, string Name,
        string Roles, bool CanInvoice, bool AllBranches = true, bool Locked = false, string Problem = null) {
        /// <summary>
        /// Problem is the only input to Usable; CanInvoice, AllBranches and Locked do not affect
        /// it, so a locked account stays Usable unless a Problem is set.
        /// </summary>
        public bool Usable => Problem == null;
    }

    /// <summary>Visit request for a service contract.</summary>
    public sealed record ScVisitRequest(
        Guid?  ContractId,
        Guid?  ServiceId,
        string Date,
        string Time,
        int?   DurationMinutes,
        Guid?  TeamId,
        string Remarks,
        Guid?  ClientUuid);

    /// <summary>
    /// Holds only Id, Username, Name, Roles and Locked, without CanInvoice, AllBranches or Problem.
    /// </summary>
    private sealed record BillingUserRow(Guid Id, string Username, string Name, string Roles, bool Locked);
}
