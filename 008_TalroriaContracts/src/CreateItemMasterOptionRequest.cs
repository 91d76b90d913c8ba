using System.ComponentModel.DataAnnotations;

namespace Talroria.Contracts;

/// <summary>
/// Контракт запроса создания новой вариации единиц измерения. Используется для сущности "Вариации" (unit_of_measure) в продукции.<br/>
/// <br/>
/// Request contract for creating a new unit option variation. Used for the "Variations" (unit_of_measure) entity in the Items module.
/// </summary>
/// <param name="Code">Unique identification code for the unit variation. Example: "KG".<br/>
/// <br/>
/// Уникальный код единицы измерения. Например: "KG".</param>
/// <param name="Name">Official unit name or variation title. Example: "Kilogram".<br/>
/// <br/>
/// Официальное название единицы измерения или вариации. Например: "Килограмм".</param>
/// <param name="NameAr">Optional localization for the name of the variation in Arabic.<br/>
/// <br/>
/// Дополнительное поле: название единицы измерения или вариации на арабском языке.</param>
/// <param name="AllowDecimals">Specifies whether fractional quantities are permitted during sales. Defaults to false.<br/>
/// <br/>
/// Определяет, разрешается ли вводить дробные количества при продаже. По умолчанию false.</param>
/// <param name="Decimals">The number of permitted decimals if the unit allows decimals. Defaults to 0.<br/>
/// <br/>
/// Количество допустимых знаков после запятой, если единица измерения разрешает десятичные значения. По умолчанию 0.</param>
/// <param name="PosTileColor">Hexadecimal color used to represent the unit in the Point of Sale quick tile UI.<br/>
/// <br/>
/// Шестнадцатеричный код цвета, используемый для отображения единицы в быстрой плитке Point of Sale.</param>
/// <param name="DisplayOrder">Priority order for tile placement within the POS or management lookups. Defaults to 0.<br/>
/// <br/>
/// Приоритет местоположения плитки в общих списках или панели POS. По умолчанию 0.</param>
/// <param name="ShowInPos">Determines if this unit option is shown in the Point of Sale. Defaults to true.<br/>
/// <br/>
/// Определяет, отображается ли эта единица или вариация в Point of Sale. По умолчанию true.</param>
/// <param name="IsActive">Activates or deactivates the unit option. Defaults to true.<br/>
/// <br/>
/// Активация или деактивация единицы измерения. По умолчанию true.</param>
/// <param name="DefaultVatCode">Optional reference link to the default VAT tax code.<br/>
/// <br/>
/// Дополнительное поле: код ставки налога по умолчанию для единицы или вариации (vat_code).</param>
public record CreateItemMasterOptionRequest(
    [property: Required] string Code,
    [property: Required] string Name,
    string? NameAr = null,
    bool AllowDecimals = false,
    int Decimals = 0,
    string? PosTileColor = null,
    int DisplayOrder = 0,
    bool ShowInPos = true,
    bool IsActive = true,
    string? DefaultVatCode = null);
