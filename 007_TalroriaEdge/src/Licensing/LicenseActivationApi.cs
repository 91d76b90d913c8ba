using System.Text.Encodings.Web;
using System.Text.Json;
using System.Text.Json.Serialization;
using Talroria.Contracts;
using Talroria.Edge.Api;
using Talroria.Edge.Relay;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Routing;
using Microsoft.Extensions.Configuration;

namespace Talroria.Edge.Licensing;

/// <summary>
/// The extension describes the purchased entitlement. Edge only verifies a signed
/// licence, stores the relay activation credentials and installs the result.
/// </summary>
public static class LicenseActivationApi
{
    private static readonly JsonSerializerOptions JsonOptions = new(JsonSerializerDefaults.Web);

    /// <summary>
    /// Larger than any realistic .zlic - the seed format is roughly 1.2 KB of key and 0.5 KB of signature, and a
    /// generous allowance for every feature value in it is still a few KB - so anything past this is not a licence
    /// file. Enforced before parsing so a bad file cannot make the package walk an unbounded string.
    /// </summary>
    public const int MaxLicenceFileChars = 64 * 1024;

    public static void MapTalroriaLicenseActivation(this IEndpointRouteBuilder api)
    {
        api.MapPost("/license/activate", ActivateAsync);
        api.MapGet("/license/offline-request", OfflineRequestAsync);
        api.MapPost("/license/import", ImportAsync);
        api.MapGet("/license/status", (IEntitlements ent) => LicenceStatusResponse(ent));
    }

    /// <summary>
    /// Claim a licence purchased from the Talroria Garage Pro extension: fetch the signed
    /// licence from the licensing service for the pasted key, then install it like a
    /// file import - verify, write it, save the relay credentials and adopt it in the
    /// running process.
    /// </summary>
    public static async Task<IResult> ActivateAsync(
        LicenseActivationRequest req,
        IConfiguration configuration,
        IHttpClientFactory httpClientFactory,
        Npgsql.NpgsqlDataSource db,
        CancellationToken ct,
        IServiceProvider? services = null)
    {
        var licenceKey = req.LicenceKey?.Trim();
        if (string.IsNullOrWhiteSpace(licenceKey))
        {
            return ApiErrors.Validation("Enter the licence key from your purchase confirmation email.");
        }

        var platformBaseUrl = EdgeRelayOptions.FromConfiguration(configuration).PlatformApiBaseUrl;
        var http = httpClientFactory.CreateClient();

        // The signing public key comes from the licensing service itself, so a new key version ships there
        // without an Edge update.
        string publicKeyBase64;
        try
        {
            using var healthResponse = await http.GetAsync(new Uri(platformBaseUrl, "/healthz"), ct);
            var healthBody = await healthResponse.Content.ReadAsStringAsync(ct);
            if (!healthResponse.IsSuccessStatusCode)
            {
                return ApiErrors.Validation("Could not reach the licensing service. Check the internet connection and try again.");
            }

            using var health = JsonDocument.Parse(healthBody);
            publicKeyBase64 = health.RootElement.TryGetProperty("signingPublicKey", out var keyElement)
                ? keyElement.GetString() ?? ""
                : "";
            if (string.IsNullOrWhiteSpace(publicKeyBase64))
            {
                return ApiErrors.Validation("The licensing service did not return a signing key. Try again shortly.");
            }
        }
        catch (Exception ex) when (ex is HttpRequestException or TaskCanceledException or JsonException)
        {
            return ApiErrors.Validation("Could not reach the licensing service. Check the internet connection and try again.");
        }

        // This device's fingerprint is the licence's seat identity.
        var deviceFingerprint = await DeviceFingerprintStore.LoadOrCreateAsync(db, ct);
        var activateBody = JsonSerializer.Serialize(
            new OnlineActivationRequestDto(
                licenceKey,
                new LicenceDeviceDescriptorDto(
                    deviceFingerprint,
                    Environment.MachineName,
                    Environment.MachineName,
                    BuildInfo.ProductVersion,
                    "windows"),
                "TALRORIA-GARAGE"),
            JsonOptions);
        using var activateContent = new StringContent(activateBody, System.Text.Encoding.UTF8, "application/json");
        HttpResponseMessage activateResponse;
        string responseBody;
        try
        {
            activateResponse = await http.PostAsync(new Uri(platformBaseUrl, "/v1/licence/activate"), activateContent, ct);
            responseBody = await activateResponse.Content.ReadAsStringAsync(ct);
        }
        catch (Exception ex) when (ex is HttpRequestException or TaskCanceledException)
        {
            return ApiErrors.Validation("Could not reach the licensing service. Check the internet connection and try again.");
        }

        if (!activateResponse.IsSuccessStatusCode)
        {
            var detail = TryReadProblemMessage(responseBody);
            return ApiErrors.Validation(detail ??
                $"Activation was declined ({(int)activateResponse.StatusCode}). Check the licence key and try again.");
        }

        string? zlic;
        string? licenceId = null;
        string? activationId = null;
        string? activationSecret = null;
        try
        {
            using var body = JsonDocument.Parse(responseBody);
            zlic = body.RootElement.TryGetProperty("zlic", out var zlicElement) ? zlicElement.GetString() : null;
            if (body.RootElement.TryGetProperty("licenceId", out var licenceIdElement)) licenceId = licenceIdElement.GetString();
            if (body.RootElement.TryGetProperty("activationId", out var activationIdElement)) activationId = activationIdElement.GetString();
            if (body.RootElement.TryGetProperty("activationSecret", out var activationSecretElement)) activationSecret = activationSecretElement.GetString();
        }
        catch (JsonException)
        {
            return ApiErrors.Validation("The licensing service returned a response Edge could not read.");
        }

        if (string.IsNullOrWhiteSpace(zlic))
        {
            return ApiErrors.Validation("The licensing service returned an empty licence.");
        }

        return await InstallAsync(
            zlic,
            publicKeyBase64,
            configuration,
            services,
            activationSecret is { } secret ? (licenceId ?? "", activationId ?? "", secret) : null,
            ct: ct);
    }

    public static async Task<IResult> ImportAsync(LicenseImportRequest req, IConfiguration configuration, Npgsql.NpgsqlDataSource db, CancellationToken ct, IServiceProvider? services = null)
    {
        var zlic = req.Zlic?.Trim();
        if (string.IsNullOrWhiteSpace(zlic))
        {
            return ApiErrors.Validation("Choose the licence file (.zlic) that support sent you.");
        }
        if (zlic.Length > MaxLicenceFileChars)
        {
            // A licence is a small signed token; a huge body is not one, and is rejected before any parsing or signature
            // work.
            return ApiErrors.Validation("That file is too large to be a licence file. Choose the .zlic file support sent you.");
        }

        var keys = LicenseTrust.CandidateKeys(configuration);
        string? lastReason = null;
        string? goodKey = null;
        LicenseAgent? probe = null;
        foreach (var key in keys)
        {
            var candidate = new LicenseAgent(null, null);
            if (candidate.LoadFromText(zlic, key) != LicenseState.Invalid)
            {
                probe = candidate;
                goodKey = key;
                break;
            }
            if (lastReason is null || lastReason.StartsWith("invalid signature", StringComparison.Ordinal))
            {
                lastReason = candidate.Reason;
            }
        }
        if (probe is null || goodKey is null)
        {
            return ApiErrors.Validation($"This licence file could not be verified: {lastReason ?? "no signing key available"}. Ask support for a new file, and make sure it is the Talroria Garage Pro one.");
        }

        // A device-bound file is checked against THIS PC before anything is written: if this device's fingerprint is not
        // in the signed binding list, reject the file here rather than writing it. A pre-binding file - no "fingerprints"
        // array - carries no claim and still imports, so an already-issued licence is not locked to a PC it never named.
        var boundFingerprints = LicenseFile.BoundFingerprints(zlic);
        if (boundFingerprints.Length > 0)
        {
            var thisDevice = await DeviceFingerprintStore.LoadOrCreateAsync(db, ct);
            if (!boundFingerprints.Contains(thisDevice, StringComparer.Ordinal))
            {
                return ApiErrors.Validation("This licence file was issued for a different computer. On this PC open Settings > License > Create request file, send it to support, and import the new file.");
            }
        }

        return await InstallAsync(zlic, goodKey, configuration, services, null, probe, ct);
    }

    /// <summary>
    /// Produce the signed device offline request from this Edge to the licensing service.
    /// Everything needed to create it is already on the device: the fingerprint is the same one
    /// an activation binds, and the product name is Edge's own. There is nothing for a
    /// user to type and no network access on this machine - the support team takes the downloaded
    /// file to a connected computer and brings back the signed licence.
    /// </summary>
    public static async Task<IResult> OfflineRequestAsync(Npgsql.NpgsqlDataSource db, CancellationToken ct)
    {
        var deviceFingerprint = await DeviceFingerprintStore.LoadOrCreateAsync(db, ct);
        return Results.Ok(new
        {
            type = "talroria-garage-offline-licence-request",
            version = 1,
            requestId = Guid.NewGuid().ToString("D"),
            productName = "TALRORIA-GARAGE",
            createdAt = DateTimeOffset.UtcNow.ToString("O"),
            device = new LicenceDeviceDescriptorDto(
                deviceFingerprint,
                Environment.MachineName,
                Environment.MachineName,
                BuildInfo.ProductVersion,
                "windows")
        });
    }

    /// <summary>
    /// Verify <paramref name="zlic"/> against <paramref name="publicKeyBase64"/>, then save it and adopt it.
    /// <paramref name="relay"/> carries the relay activation credentials returned by an online activation; an
    /// offline-imported .zlic has none, so the existing credentials are left untouched there.
    /// </summary>
    private static async Task<IResult> InstallAsync(string zlic, string publicKeyBase64, IConfiguration configuration, IServiceProvider? services, (string RelayId, string ActivationId, string ActivationSecret)? relay, LicenseAgent? verified = null, CancellationToken ct = default)
    {
        var probe = verified ?? new LicenseAgent(null, null);
        if (verified is null && probe.LoadFromText(zlic, publicKeyBase64) == LicenseState.Invalid)
        {
            return ApiErrors.Validation($"The licence could not be verified: {probe.Reason}");
        }

        // ------- write first: the licence is the durable artefact ------------------------------
        var state = probe.State;
        var licensePath = configuration["Talroria:License:Path"] ?? LicenseActivationPaths.DefaultLicensePath;
        try
        {
            Directory.CreateDirectory(Path.GetDirectoryName(licensePath)!);
            await File.WriteAllTextAsync(licensePath, zlic, System.Text.Encoding.UTF8, ct);
            var overridePath = configuration["Talroria:License:ConfigOverridePath"] ?? LicenseActivationPaths.ConfigOverridePath;
            var overrideDocument = new
            {
                Talroria = new
                {
                    License = new
                    {
                        Path = licensePath,
                        PublicKey = publicKeyBase64
                    }
                }
            };
            var overrideJson = JsonSerializer.Serialize(overrideDocument, new JsonSerializerOptions { WriteIndented = true });
            await File.WriteAllTextAsync(overridePath, overrideJson, System.Text.Encoding.UTF8, ct);
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            return ApiErrors.Validation(
                $"The licence is valid but could not be saved to {licensePath} ({ex.GetType().Name}). " +
                "Check that Talroria Edge can write to that folder, then try activating again.");
        }

        var credentialsSaved = relay is { } credentials &&
                               !string.IsNullOrWhiteSpace(credentials.ActivationSecret) &&
                               EdgeRelayCredentialStore.TrySave(
                                   credentials.RelayId,
                                   credentials.ActivationId,
                                   credentials.ActivationSecret);

        try
        {
            // Keep a last-known-good copy of the activated licence.
            File.Copy(licensePath, EvaluationWitnesses.LastGoodPath(licensePath), true);
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            // The copy is best effort; the installed licence above is what counts.
        }

        // ------- then adopt: the running process starts flowing the licensed features now ------
        var adopted = false;
        if (services?.GetService(typeof(EvaluationEntitlements)) is EvaluationEntitlements evaluation)
        {
            var candidate = new LicenseAgent(services.GetService(typeof(ISeatCounter)) as ISeatCounter, evaluation.Anchor);
            if (candidate.LoadFromText(zlic, publicKeyBase64) != LicenseState.Invalid)
            {
                evaluation.Adopt(candidate);
                adopted = true;
            }
        }

        return Results.Ok(new
        {
            activated = true,
            state = state.ToString(),
            expiresAt = probe.ExpiresAt.ToString("yyyy-MM-dd"),
            restartRequired = !adopted,
            relayCredentialsSaved = credentialsSaved,
            message = adopted
                ? "Licence activated. Thank you - Talroria Garage Pro is now fully licensed."
                : "Licence activated. Restart Talroria Garage Pro to apply it - Start Menu > Restart Talroria Garage Pro, or restart the computer."
        });
    }

    public static object LicenceStatusResponse(IEntitlements ent)
    {
        var snapshot = LicenceStatus.Describe(ent);
        return new
        {
            source = snapshot.Source,
            licensed = snapshot.Licensed,
            license = snapshot.License,
            reasonCode = snapshot.ReasonCode,
            reason = snapshot.Reason,
            expiresAt = ent.ExpiresAt.ToString("yyyy-MM-dd"),
            graceEndsAt = snapshot.GraceEndsAt,
            evaluation = snapshot.Evaluation
        };
    }

    /// <summary>The licensing service answers failures as <c>{"detail": "..."}</c>; surface that
    /// message as-is because its wording is customer-directed.</summary>
    private static string? TryReadProblemMessage(string body)
    {
        try
        {
            using var document = JsonDocument.Parse(body);
            if (document.RootElement.TryGetProperty("detail", out var detail)
                && detail.ValueKind == JsonValueKind.String)
            {
                return detail.GetString();
            }
            if (document.RootElement.TryGetProperty("message", out var message)
                && message.ValueKind == JsonValueKind.String)
            {
                return message.GetString();
            }
        }
        catch (JsonException)
        {
            // Not a JSON error body; the caller falls back to a generic decline message.
        }
        return null;
    }
}

public sealed record LicenseActivationRequest(
    [property: System.Text.Json.Serialization.JsonPropertyName("licenceKey")] string? LicenceKey);

public sealed record LicenseImportRequest(
    [property: System.Text.Json.Serialization.JsonPropertyName("zlic")] string? Zlic);
