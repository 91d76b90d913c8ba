/*
 * Declares a transport that sends raw bytes to a printer profile as a named job.
 */
namespace Talroria.Edge.Printing.Thermal;

public interface IRawPrintTransport
{
    Task<SendResult> SendAsync(
        PrinterProfile profile,
        byte[] bytes,
        string jobName,
        CancellationToken ct);
}
