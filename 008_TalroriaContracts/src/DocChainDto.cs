/*
 * Wraps a single root node; the whole chain is reached through that node's nested lists.
 */
namespace Talroria.Contracts;

public record DocChainDto(DocChainNodeDto Root);
