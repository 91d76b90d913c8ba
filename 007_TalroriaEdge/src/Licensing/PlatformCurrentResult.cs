using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Text.Json;
using System.Text.Json.Nodes;
using Talroria.Edge.Relay;

namespace Talroria.Edge.Licensing;

/// <param name="Kind">How the call came out.</param>
/// <param name="Status">The answer's status (<c>ACTIVE</c> when not given); <c>REVOKED</c> / <c>RELEASED</c> for those outcomes, otherwise empty when the call failed.</param>
/// <param name="Revision">Version counter of the answer.</param>
/// <param name="Zlic">Current licence payload - null when absent or empty.</param>
/// <param name="Code">On a failed call, the problem <c>code</c> (or <c>title</c>) of the answer.</param>
/// <param name="Message">The answer's message, or on a failed call the problem detail.</param>
public sealed record PlatformCurrentResult(PlatformCallKind Kind, string Status, long Revision, string? Zlic, string? Code, string? Message);
