namespace Talroria.Contracts {
/// <summary>Request to convert a job.</summary>
public record JobConvertRequest(
    string To,
    Guid? DraftDocId = null,
    List<JobConvertLineInput>? Lines = null,
    Guid? PayerPartyId = null);

/// <summary>One line and the quantity to convert.</summary>
public record JobConvertLineInput(Guid LineId, decimal Qty);
}
