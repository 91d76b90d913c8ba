/*
 * Holds two seeded label templates as JSON text. Each has one header band as tall as its page, so
 * a label is exactly one page, and every element is placed by an absolute box in millimetres. A
 * name constant goes with each template, and Version tags the format.
 */
namespace Talroria.Edge.Printing;

/// <summary>The seeded stock-label report templates. One report-template v2
/// document per media with only its own element bands.</summary>
public static class StockLabels
{
    /// <summary>
    /// Public const values are copied into calling assemblies at build time, so changing any
    /// constant here means rebuilding those callers.
    /// </summary>
    public const string Version = "2";
    public const string LabelKey = "print.templates.labels";
    /// <summary>
    /// The names use the × sign, not the letter x, so exact string matches need that character.
    /// </summary>
    public const string Barcode40x25Name = "Barcode Label 40×25";
    public const string ShelfName = "Shelf Label 50×30";

    /// <summary>
    /// On the 40 by 25 mm page the boxes stack: company name from 0.4 to 3.0, item name from 3.0 to
    /// 9.2, and barcode from 9.8 to 17.8 with 3 mm side insets. Below them, code (x 1 to 20) sits
    /// beside price (x 20 to 39). Nothing checks for overlap, so moving a box means checking its
    /// neighbours.
    /// </summary>
    public const string Barcode40x25 = "{\r\n  \"pageSize\": { \"w\": 40, \"h\": 25, \"unit\": \"mm\" },\r\n  \"bands\": [\r\n    { \"kind\": \"header\", \"height\": 25, \"elements\": [\r\n      { \"kind\": \"field\", \"binding\": \"company.name\", \"x\": 1, \"y\": 0.4, \"w\": 38, \"h\": 2.6, \"wrap\": false, \"overflow\": \"ellipsis\", \"font\": { \"size\": 5, \"weight\": 800 } },\r\n      { \"kind\": \"field\", \"binding\": \"item.name\", \"x\": 1, \"y\": 3.0, \"w\": 38, \"h\": 6.2, \"wrap\": true, \"overflow\": \"shrink\", \"font\": { \"size\": 6.5, \"weight\": 700 } },\r\n      { \"kind\": \"barcode\", \"barcodeType\": \"CODE128\", \"binding\": \"item.barcode\", \"x\": 3, \"y\": 9.8, \"w\": 34, \"h\": 8 },\r\n      { \"kind\": \"field\", \"binding\": \"item.code\", \"x\": 1, \"y\": 19.2, \"w\": 19, \"h\": 3.2, \"wrap\": false, \"overflow\": \"ellipsis\", \"font\": { \"size\": 5 } },\r\n      { \"kind\": \"field\", \"binding\": \"item.price\", \"format\": \"money\", \"align\": \"right\", \"x\": 20, \"y\": 18.6, \"w\": 19, \"h\": 5, \"wrap\": false, \"overflow\": \"shrink\", \"font\": { \"size\": 8, \"weight\": 800 } }\r\n    ]}\r\n  ]\r\n}";

    /// <summary>
    /// On the 50 by 30 mm page, brand and the large price sit at x 1 to 31, while unit, the fixed
    /// MRP caption and the MRP value sit at x 32 to 49. The centred code ends at 29.7. Unlike
    /// brand, unit and MRP value, the caption has no hideWhenBlank.
    /// </summary>
    public const string Shelf50x30 = "{\r\n  \"pageSize\": { \"w\": 50, \"h\": 30, \"unit\": \"mm\" },\r\n  \"bands\": [\r\n    { \"kind\": \"header\", \"height\": 30, \"elements\": [\r\n      { \"kind\": \"field\", \"binding\": \"item.name\", \"x\": 1, \"y\": 0.6, \"w\": 48, \"h\": 7.6, \"wrap\": true, \"overflow\": \"shrink\", \"font\": { \"size\": 8, \"weight\": 700 } },\r\n      { \"kind\": \"field\", \"binding\": \"item.brand\", \"x\": 1, \"y\": 8.4, \"w\": 30, \"h\": 3.2, \"wrap\": false, \"overflow\": \"ellipsis\", \"hideWhenBlank\": true, \"font\": { \"size\": 5.5 } },\r\n      { \"kind\": \"field\", \"binding\": \"item.unit\", \"align\": \"right\", \"x\": 32, \"y\": 8.4, \"w\": 17, \"h\": 3.2, \"wrap\": false, \"overflow\": \"ellipsis\", \"hideWhenBlank\": true, \"font\": { \"size\": 5.5 } },\r\n      { \"kind\": \"field\", \"binding\": \"item.price\", \"format\": \"money\", \"x\": 1, \"y\": 11.6, \"w\": 30, \"h\": 8.6, \"wrap\": false, \"overflow\": \"shrink\", \"valign\": \"middle\", \"font\": { \"size\": 20, \"weight\": 800 } },\r\n      { \"kind\": \"text\", \"text\": \"MRP\", \"align\": \"right\", \"x\": 32, \"y\": 12.0, \"w\": 17, \"h\": 2.6, \"wrap\": false, \"overflow\": \"clip\", \"font\": { \"size\": 5 } },\r\n      { \"kind\": \"field\", \"binding\": \"item.mrp\", \"format\": \"money\", \"align\": \"right\", \"x\": 32, \"y\": 14.4, \"w\": 17, \"h\": 4, \"wrap\": false, \"overflow\": \"shrink\", \"hideWhenBlank\": true, \"font\": { \"size\": 7 } },\r\n      { \"kind\": \"barcode\", \"barcodeType\": \"CODE128\", \"binding\": \"item.barcode\", \"x\": 4, \"y\": 20.6, \"w\": 42, \"h\": 6 },\r\n      { \"kind\": \"field\", \"binding\": \"item.code\", \"align\": \"center\", \"x\": 1, \"y\": 26.9, \"w\": 48, \"h\": 2.8, \"wrap\": false, \"overflow\": \"ellipsis\", \"font\": { \"size\": 5 } }\r\n    ]}\r\n  ]\r\n}";
}
