namespace Talroria.Contracts;

/// <summary>
/// Rows and totals for matrix drill-down and party statement grids
/// (date / doc type / doc no / description / debit / credit).
/// </summary>
public sealed record MatrixDrillRow(string Date, string DocType, string DocNo, string Party, string Narration,
    decimal Debit, decimal Credit);

/// <summary>
/// Record equality compares Rows by array reference, so results holding equal rows in separate
/// arrays are unequal.
/// </summary>
public sealed record MatrixDrillResult(string Title, string Period, MatrixDrillRow[] Rows,
    decimal TotalDebit, decimal TotalCredit);
