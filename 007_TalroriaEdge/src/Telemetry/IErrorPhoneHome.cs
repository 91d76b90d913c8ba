/*
 * Internal interface for one error phone-home pass that returns its outcome.
 */
namespace Talroria.Edge.Telemetry;

internal interface IErrorPhoneHome
{
    Task<PhoneHomeOutcome> RunOnceAsync(CancellationToken ct);
}
