namespace Talroria.Edge.Data;

/// <summary>How much a company data reset takes (DataResetScopes gives the wire codes).</summary>
public enum DataResetScope
{
    Transactions,
    AllBusinessData,
}

/// <summary>How a reset plan row finds the company's rows (DataResetService.From spells each out).</summary>
public enum ResetFilter
{
    Company,
    ViaDoc,
    ViaItem,
    ViaItemEitherSide,
    ViaParty,
    ViaPriceList,
    ViaPayrollRun,
    ViaBom,
    Global,
    CustomAccounts,
    JobLinkedJobCenters,
}
