namespace Talroria.Contracts;
/// <summary>Política de fecha-valor de las transacciones.</summary>
public record BackdatingPolicyDto(bool Enabled, int MaxDaysBack, int? MaxDaysAhead);
