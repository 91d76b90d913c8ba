using System.Text.Json.Serialization;

namespace Talroria.Edge.Licensing;

/// <summary>
/// Request body for online license activation: license key, device
/// descriptor and requested product.
/// </summary>
internal sealed record OnlineActivationRequestDto(
    [property: JsonPropertyName("licenceKey")] string LicenceKey,
    [property: JsonPropertyName("device")] LicenceDeviceDescriptorDto Device,
    [property: JsonPropertyName("requestedProduct")] string RequestedProduct);

/// <summary>
/// Describes the device that requests the activation.
/// </summary>
internal sealed record LicenceDeviceDescriptorDto(
    [property: JsonPropertyName("deviceFingerprint")] string DeviceFingerprint,
    [property: JsonPropertyName("deviceName")] string DeviceName,
    [property: JsonPropertyName("machineName")] string MachineName,
    [property: JsonPropertyName("edgeVersion")] string EdgeVersion,
    [property: JsonPropertyName("os")] string Os);
