namespace Talroria.Edge.Domain;

/// <summary>Bodens värmegitter: veckodag × timme.</summary>
public sealed record HeatCell(
    int Dow,
    int Hour,
    decimal Sales,
    decimal GrossProfit,
    int Documents
);

/// <summary>Generellt namn/belopp-par för topp-listor (artikel, kassör, kund …).</summary>
/// <param name="Person">
/// <c>false</c> för artiklar och andra icke-personrelaterade tabeller.
/// </param>
public sealed record NamedAmount(
    string Name,
    decimal Amount,
    bool Person = true
);
