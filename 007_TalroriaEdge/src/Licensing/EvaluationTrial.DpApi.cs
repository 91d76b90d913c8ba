using System.Security.Cryptography;

namespace Talroria.Edge.Licensing;

public sealed partial class EvaluationTrial
{
    /// <summary>DPAPI MACHINE scope: written once, any account on this machine
    /// reads back the same bytes (single-user edge - the user boundary would
    /// only EVADE the trial, so it is the machine).</summary>
    private static byte[] Protect(byte[] plain) =>
        OperatingSystem.IsWindows()
            ? ProtectedData.Protect(plain, Entropy, DataProtectionScope.LocalMachine)
            : plain;

    private static byte[]? Unprotect(byte[] raw)
    {
        if (!OperatingSystem.IsWindows()) return raw;
        try
        {
            return ProtectedData.Unprotect(raw, Entropy, DataProtectionScope.LocalMachine);
        }
        catch (CryptographicException)
        {
            return null; // corrupt/foreign-machine file: behaves like a missing one
        }
    }
}
