namespace Talroria.Contracts;

/// <summary>
///     Client intent for global master active flag changes.
/// </summary>
public record MasterActiveRequest(bool IsActive, bool? Confirm = null);
