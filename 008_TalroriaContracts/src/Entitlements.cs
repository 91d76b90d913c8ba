using System;

namespace Talroria.Contracts;

/// <summary>
/// Members get implicit positional values, so inserting or reordering them renumbers every later
/// member.
/// </summary>
public enum Feature {
    Sales, Purchase, Inventory, Accounting, Vat, Pos, Barcode, MultiUser,
    Mobile, Web, PrintDesigner, LabelDesigner, ReportsAdv, Audit,
    Api, MultiBranch, BackupCloud, Variants, SerialImei, Payroll,
    PackTrading, PackRetail, PackDistribution, PackGarage
}

public enum Limit { Companies, Branches, DesktopUsers, WebUsers, MobileUsers, Devices, PosTerminals }

/// <summary>
/// The same positional numbering applies to these states.
/// </summary>
public enum LicenseState { Valid, Grace, Suspect, ReadOnly }

public interface IEntitlements {
    bool Has(Feature f);
    int Cap(Limit l);
    int InUse(Limit l);
    DateOnly ExpiresAt { get; }
    LicenseState State { get; }
}
