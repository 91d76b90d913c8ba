using System;
using System.Collections.Generic;
using System.Linq;

namespace Talroria.Edge.Domain;

// Tenant-level merchant fee settings.
public sealed record MerchantFeeSettings(
    bool Enabled,
    DateOnly? CutoverDate,
    MerchantFeeAccounts Accounts,
    string VatTaxCode,
    string VatRecoverable,
    decimal? VatPartialPct,
    bool RequireAcquirerTrn,
    MerchantFeeTolerance Tolerance,
    bool MonthEndAccrual,
    int MaxSubsetCandidates,
    IReadOnlyList<MerchantFeeProfile> Profiles,
    bool FcySettlement = false)
{
    // Defaults used while the fee posting is switched off.
    public static MerchantFeeSettings Off { get; } = new(
        Enabled: false,
        CutoverDate: null,
        Accounts: new MerchantFeeAccounts(
            "6505", "1400", "1130", "6905", "1160", "2400", "2420", "6910", "4910"),
        VatTaxCode: "SR5",
        VatRecoverable: "FULL",
        VatPartialPct: null,
        RequireAcquirerTrn: true,
        Tolerance: new MerchantFeeTolerance(
            FeeAbs: 0.05m,
            FeePct: 0.50m,
            GrossAbs: 0m,
            DateWindowDays: 4,
            VatAbs: 0.01m),
        MonthEndAccrual: false,
        MaxSubsetCandidates: 25,
        Profiles: Array.Empty<MerchantFeeProfile>());

    // A mode without a matching profile has no fee rate.
    public MerchantFeeProfile? ProfileForMode(string modeCode)
        => Profiles.FirstOrDefault(p => p.ModeCodes.Any(m =>
            string.Equals(m, modeCode, StringComparison.OrdinalIgnoreCase)));
}
