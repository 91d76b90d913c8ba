/*
 * Carries the one period string that names which VAT period to file.
 */
namespace Talroria.Contracts;

public record VatFileRequest(string Period);
