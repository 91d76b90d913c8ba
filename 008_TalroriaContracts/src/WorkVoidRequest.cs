namespace Talroria.Contracts;

/// <summary>Cuerpo de <c>POST /atom/{key}/work/void</c> — anula el parte sin cerrar, con motivo.</summary>
public record WorkVoidRequest(string Reason);
