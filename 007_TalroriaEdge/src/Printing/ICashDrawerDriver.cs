/*
 * Declares a driver that pulses the cash drawer on a named printer through a given pin.
 */
namespace Talroria.Edge.Printing;

public interface ICashDrawerDriver
{
    Task<CashDrawerDriverResult> KickAsync(string printerName, int pulsePin, CancellationToken ct);
}
