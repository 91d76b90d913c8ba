/*
 * Works out the licence id, activation id and device fingerprint the relay connects with,
 * returning false plus a message instead of throwing. Each value comes from EdgeRelayOptions when
 * set, else from the licence file's JSON payload. An expired entitlement or an unreadable licence
 * file stops resolution before any value is chosen.
 */
using System.Text.Json;
using Microsoft.Extensions.Configuration;
using Talroria.Contracts;

namespace Talroria.Edge.Relay;

internal static class EdgeRelayIdentityResolver
{
    private static readonly JsonSerializerOptions JsonOptions = new(JsonSerializerDefaults.Web);

    public static bool TryResolve(IConfiguration configuration, IEntitlements entitlements, EdgeRelayOptions options, out EdgeRelayIdentity identity, out string problem)
    {
        identity = new EdgeRelayIdentity("", "", "");
        problem = "";
        // Only the Expired state is rejected here; any other licence state goes on to resolution.
        if (entitlements.State == LicenseState.Expired)
        {
            problem = "A valid licence must be loaded before the relay can connect.";
            return false;
        }

        var licencePath = configuration["Talroria:License:Path"] ?? Licensing.LicenseActivationPaths.DefaultLicensePath;
        LicensePayload? payload = null;
        // A blank path or an absent file is not an error: payload stays null, so every value must
        // then come from options.
        if (!string.IsNullOrWhiteSpace(licencePath) && File.Exists(licencePath))
        {
            if (Licensing.LicenseFile.TryParse(File.ReadAllText(licencePath), out var payloadBytes, out _, out var parseError))
            {
                try
                {
                    payload = JsonSerializer.Deserialize<LicensePayload>(payloadBytes, JsonOptions);
                }
                catch (JsonException)
                {
                    problem = "The licence payload could not be read for relay identity.";
                    return false;
                }
            }
            else
            {
                problem = parseError ?? "The licence file could not be parsed for relay identity.";
                return false;
            }
        }

        // Explicit options win over the payload, even when the licence file holds a different
        // value.
        var licenceId = options.LicenceId ?? payload?.LicenseId;
        var activationId = options.ActivationId ?? payload?.Bindings?.ActivationId;
        var fingerprint = options.DeviceFingerprint ?? ResolveFingerprint(payload);
        if (string.IsNullOrWhiteSpace(licenceId))
        {
            problem = "Talroria:Relay:LicenceId is required when the licence file cannot provide licenseId.";
            return false;
        }

        if (string.IsNullOrWhiteSpace(activationId))
        {
            problem = "Talroria:Relay:ActivationId is required when the licence file cannot provide bindings.activationId.";
            return false;
        }

        if (string.IsNullOrWhiteSpace(fingerprint))
        {
            problem = "Talroria:Relay:DeviceFingerprint is required when the licence file contains multiple device fingerprints.";
            return false;
        }

        identity = new EdgeRelayIdentity(licenceId, activationId, fingerprint);
        return true;
    }

    private static string? ResolveFingerprint(LicensePayload? payload)
    {
        // Blank entries are dropped and case-insensitive duplicates merged, keeping the first
        // spelling. For example, ["AB","ab"," "] leaves one value, "AB", which is returned, while
        // ["A","B"] leaves two and gives null, which leads to the fingerprint error.
        var values = payload?.Bindings?.DeviceFingerprints?.Where(x => !string.IsNullOrWhiteSpace(x)).Distinct(StringComparer.OrdinalIgnoreCase).ToArray() ?? Array.Empty<string>();
        return values.Length == 1 ? values[0] : null;
    }
}
