using System.Collections.Generic;

namespace Talroria.Contracts;

/// <summary>تحديث صنف موجود</summary>
public record UpdateItemRequest(
    /// <summary>اسم الصنف (إلزامي)</summary>
    string       Name,
    /// <summary>اسم الصنف بالعربي (اختياري)</summary>
    string?      NameAr            = null,
    /// <summary>مستوى إعادة الطلب</summary>
    decimal?     ReorderLevel      = null,
    /// <summary>تفعيل/تعطيل الصنف</summary>
    bool         IsActive          = true,
    /// <summary>نوع الصنف</summary>
    string?      ItemType          = null,
    /// <summary>كود المجموعة</summary>
    string?      GroupCode         = null,
    /// <summary>كود الماركة</summary>
    string?      BrandCode         = null,
    /// <summary>كود الفئة</summary>
    string?      CategoryCode      = null,
    /// <summary>الوحدة الأساسية</summary>
    string?      BaseUom           = null,
    string?      SalesUom          = null,
    string?      PurchaseUom       = null,
    string?      VatCode           = null,
    decimal?     MinPrice          = null,
    string?      CostMethod        = null,
    decimal?     StandardCost      = null,
    decimal?     ReorderQty        = null,
    decimal?     MinimumStock      = null,
    decimal?     MaximumStock      = null,
    bool         TrackBatch        = false,
    bool         TrackSerial       = false,
    bool         TrackExpiry       = false,
    string?      Notes             = null,
    string?      HsCode            = null,
    int?         WarrantyMonths    = null,
    /// <summary>وحدات القياس</summary>
    List<ItemUomRequest>?    Uoms     = null,
    /// <summary>الباركودات</summary>
    List<ItemBarcodeRequest>? Barcodes = null,
    /// <summary>كود تصنيف الضريبة</summary>
    string?      TaxCategoryCode    = null,
    /// <summary>تصنيف ضريبة الاحتساب العكسي</summary>
    string?      RcmCategoryCode    = null,
    /// <summary>استثناء من ضريبة الاحتساب العكسي</summary>
    bool         RcmExcluded        = false,
    /// <summary>صورة الصنف</summary>
    byte[]?      Image              = null,
    /// <summary>هل تغيرت الصورة؟</summary>
    bool         ImageChanged       = false,
    /// <summary>أكواد بديلة</summary>
    List<ItemAltCodeRequest>?    AltCodes    = null,
    /// <summary>منتجات بديلة</summary>
    List<ItemAltProductRequest>? AltProducts = null,
    /// <summary>بيانات الجيراج للصنف</summary>
    ItemGarageAttrs? Garage = null);
