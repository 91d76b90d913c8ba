namespace Talroria.Edge.Api.Garage;

/// <summary>The site geofence and its radius.</summary>
public sealed record AttendanceSettingsDto(decimal? SiteLat, decimal? SiteLng, decimal RadiusM);

/// <summary>Request for POST /settings.</summary>
public sealed record AttendanceSettingsRequest(
    decimal? SiteLat,
    decimal? SiteLng,
    decimal? RadiusM);
