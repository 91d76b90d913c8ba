using Talroria.Contracts;
using Import = Talroria.Edge.Domain.Garage.Import;

namespace Talroria.Edge.Api.Garage;

/// <summary>The import planners' create bodies as the item and party create handlers take them
/// (ItemsApi.CreateAsync, PartiesApi.CreateAsync take the Contracts shapes).</summary>
internal static class ImportRequestMap
{
    /// <summary>A party row: the planner's Type is the party kind and its PaymentMode the party type (CASH/CREDIT).</summary>
    internal static CreatePartyRequest ToContract(this Import.CreatePartyRequest r) => new(
        r.Code, r.Name, r.Type, r.NameAr, r.Trn, r.CreditLimit, r.CreditDays, r.PaymentMode, r.Phone, r.Mobile, r.Email,
        r.AddressLine, r.City, r.Emirate, r.Country, r.PoBox, r.ContactPerson, r.PaymentTerms, r.Tin, r.LegalName,
        r.PeppolParticipantId, r.EndpointSchemeId, r.TerritoryCode, r.PriceListCode, r.SalesmanCode, r.ReceivableAccountCode,
        r.PayableAccountCode, r.TaxTreatment, r.RcmApplicable, r.TradeLicenseNo, r.TradeLicenseExpiry, r.EmiratesId,
        r.EmiratesIdExpiry, r.BankName, r.BankAccountNo, r.Iban, r.Swift, r.BankBranch, r.IsInsurer, r.ConfirmDuplicate);

    /// <summary>An item row: its unit is the base, sales and purchase unit, its kind the item type, its purchase
    /// rate the standard cost and its barcode the primary one.</summary>
    internal static CreateItemRequest ToContract(this Import.CreateItemRequest r) => new(
        r.Code, r.Name, r.NameAr, r.Unit, r.Vat, r.ReorderLevel, false, r.SerialTracked, r.ItemKind, null, r.Brand,
        r.Category, r.Unit, r.Unit, null, null, r.PurchaseRate, null, null, null, false, r.Description, null, null, null,
        r.Barcode is null ? null : [new ItemBarcodeRequest(r.Barcode, IsPrimary: true)],
        null, null, false, null, null, null, null);
}
