/*
 * Holds the e-invoicing company settings as immutable records: a top-level record nests a
 * service-provider record and a sender identity record, and every member has a parameter default.
 * Each Normalized returns a copy built with a with-expression, so the instance it is called on is
 * not changed. The top-level Normalized replaces a null nested record with an empty one before
 * normalizing it, so Asp and Identity are never null afterwards. Top-level flags and the go-live
 * date pass through untouched.
 */
using System;

namespace Talroria.Contracts;

/// <summary>
/// UAE e-Invoicing (Peppol, ASP model) — Company Settings stored under one
/// `setting` row keyed <see cref="SettingKey"/>.
/// </summary>
public record EInvoiceSettingsDto(
    bool Enabled = false,
    bool ParkMode = true,
    DateOnly? GoLiveDate = null,
    EInvoiceAspSettingsDto? Asp = null,
    EInvoiceIdentitySettingsDto? Identity = null,
    bool ReceiveSupplierInvoices = false,
    bool RequireLocalValidation = true
)
{
    public const string SettingKey = "einvoice.uae";

    /// <summary>
    /// Built once and shared; it matches the parameter defaults, including emirate DU and country
    /// AE, but holds empty nested records instead of null ones.
    /// </summary>
    public static EInvoiceSettingsDto Defaults { get; } = new(
        Enabled:                false,
        ParkMode:               true,
        GoLiveDate:             null,
        new EInvoiceAspSettingsDto(Code: "", DisplayName: "", BaseUrl: "", ClientId: "", Sandbox: true),
        new EInvoiceIdentitySettingsDto(
            Tin:                  "",
            Trn:                  "",
            LegalName:            "",
            PeppolParticipantId:  "",
            EndpointSchemeId:     "",
            EmirateCode:          "DU",
            CountryCode:          "AE"),
        ReceiveSupplierInvoices: false,
        RequireLocalValidation: true);

    /// <summary>
    /// A null Identity falls back to the parameter defaults, so its CountryCode comes out as AE.
    /// </summary>
    public EInvoiceSettingsDto Normalized() => this with
    {
        Asp      = (Asp ?? new EInvoiceAspSettingsDto(Code: "", DisplayName: "", BaseUrl: "", ClientId: "", Sandbox: true)).Normalized(),
        Identity = (Identity ?? new EInvoiceIdentitySettingsDto(Tin: "", Trn: "", LegalName: "", PeppolParticipantId: "", EndpointSchemeId: "", EmirateCode: "DU")).Normalized(),
    };
}

public record EInvoiceAspSettingsDto(
    string Code = "",
    string DisplayName = "",
    string BaseUrl = "",
    string ClientId = "",
    bool Sandbox = true
)
{
    /// <summary>
    /// Null strings become empty and all four are trimmed; only Code is also upper-cased
    /// invariantly, e.g. " asp1 " becomes "ASP1". Sandbox is copied as is.
    /// </summary>
    public EInvoiceAspSettingsDto Normalized() => this with
    {
        Code        = (Code        ?? "").Trim().ToUpperInvariant(),
        DisplayName = (DisplayName ?? "").Trim(),
        BaseUrl     = (BaseUrl     ?? "").Trim(),
        ClientId    = (ClientId    ?? "").Trim(),
    };
}

public record EInvoiceIdentitySettingsDto(
    string Tin = "",
    string Trn = "",
    string LegalName = "",
    string PeppolParticipantId = "",
    string EndpointSchemeId = "",
    string EmirateCode = "DU",
    string CountryCode = "AE"
)
{
    /// <summary>
    /// Tin, EndpointSchemeId, EmirateCode and CountryCode are trimmed and upper-cased, e.g. " du "
    /// becomes "DU"; Trn, LegalName and PeppolParticipantId are only trimmed, so their case is
    /// kept.
    /// </summary>
    public EInvoiceIdentitySettingsDto Normalized() => this with
    {
        Tin                  = (Tin                  ?? "").Trim().ToUpperInvariant(),
        Trn                  = (Trn                  ?? "").Trim(),
        LegalName            = (LegalName            ?? "").Trim(),
        PeppolParticipantId  = (PeppolParticipantId  ?? "").Trim(),
        EndpointSchemeId     = (EndpointSchemeId     ?? "").Trim().ToUpperInvariant(),
        EmirateCode          = (EmirateCode          ?? "").Trim().ToUpperInvariant(),
        CountryCode          = (CountryCode          ?? "").Trim().ToUpperInvariant(),
    };
}
