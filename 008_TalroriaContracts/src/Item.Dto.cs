/*
 * Wraps a dictionary from Guid keys to string values as one immutable record.
 */
namespace Talroria.Contracts;

public record ItemThumbsDto(Dictionary<Guid, string> Thumbs);
