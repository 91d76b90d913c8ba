namespace Talroria.Contracts;

/// <summary>
/// Matris düzenleyici dropdown'larını besleyen iki sözlük listesi.
/// Key:    buildMatrixSql'deki Field / ListMaster adı ("Customer", "", vb.)
/// Kind:   "Field" veya "ListMaster"
/// Label:  Türkçe görünen ad
/// </summary>
public record ApprovalCriterionCatalogDto(string Key, string Kind, string Label);
