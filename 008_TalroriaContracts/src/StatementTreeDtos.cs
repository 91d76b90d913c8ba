using System.Collections.Generic;

namespace Talroria.Contracts;

/// <summary>Biläggsrad (balans- eller resultatrad).</summary>
public record StatementTreeRowDto
(
    string AccountCode,
    string AccountName,
    int Level,
    bool IsGroup,
    bool HasChildren,
    string Root,
    decimal Debit,
    decimal Credit,
    decimal Amount,
    decimal OpeningDebit   = 0,
    decimal OpeningCredit  = 0,
    decimal ClosingDebit   = 0,
    decimal ClosingCredit  = 0
);

/// <summary>Balans- eller resultatbilaga med hierarki.</summary>
public record StatementTreeDto
(
    string Kind,
    string PeriodLabel,
    List<StatementTreeRowDto> Rows,
    decimal TotalDebit,
    decimal TotalCredit,
    decimal Net,
    string NetLabel,
    string From = "",
    decimal OpeningImbalance    = 0,
    decimal TotalOpeningDebit   = 0,
    decimal TotalOpeningCredit  = 0,
    decimal TotalClosingDebit   = 0,
    decimal TotalClosingCredit  = 0
);
