namespace Talroria.Migrate.Sources.Selmetix;

/// <summary>An Selmetix account-group row.</summary>
public sealed record GroupRow(long Id, string Name, long ParentId, string Nature);

/// <summary>An Selmetix ledger row with its contact, tax and opening details.</summary>
public sealed record LedgerRow(
    long Id,
    string Name,
    long GroupId,
    string Code,
    string Tin,
    string Address,
    string Phone,
    string Mobile,
    string Email,
    int CreditPeriod,
    decimal CreditLimit,
    string Country,
    string State,
    string TaxTreatment,
    bool ReverseCharge,
    decimal OpeningBalance,
    string CrOrDr);
