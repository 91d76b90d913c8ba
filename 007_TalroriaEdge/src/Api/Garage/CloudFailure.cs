namespace Talroria.Edge.Api.Garage;

/// <summary>How a call to the approval hub failed (see <see cref="CloudResult"/>): not at all, for now (retry), or for good.
/// Written from its callers.</summary>
public enum CloudFailure
{
    None,
    Transient,
    Permanent,
}
