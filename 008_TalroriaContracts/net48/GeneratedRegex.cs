// Compiled for net48 only: .NET Framework has no regex source generator, so the pattern is built at run time.
using System.Text.RegularExpressions;

namespace System.Text.RegularExpressions
{
    [AttributeUsage(AttributeTargets.Method)]
    internal sealed class GeneratedRegexAttribute(string pattern, RegexOptions options = RegexOptions.None) : Attribute
    {
        public string Pattern { get; } = pattern;
        public RegexOptions Options { get; } = options;
    }
}

namespace Talroria.Contracts
{
    public static partial class ClientUpdatePolicy
    {
        private static partial Regex Sha256Pattern() => new("^[A-F0-9]{64}$", RegexOptions.CultureInvariant);
    }
}
