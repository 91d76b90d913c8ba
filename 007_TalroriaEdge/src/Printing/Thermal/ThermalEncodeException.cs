/*
 * Sealed exception type that carries only a message, passed to the Exception base.
 */
namespace Talroria.Edge.Printing.Thermal;

public sealed class ThermalEncodeException : Exception
{
    public ThermalEncodeException(string message) : base(message)
    {
    }
}
