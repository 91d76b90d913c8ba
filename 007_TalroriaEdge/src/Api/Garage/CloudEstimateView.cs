using System.Text.Json.Serialization;

using Talroria.Contracts;

namespace Talroria.Edge.Api.Garage;

/// <summary>The shop header of a cloud estimate.</summary>
public sealed record CloudShop(string Name, string NameAr, string LogoSha256);

/// <summary>The estimate header fields.</summary>
public sealed record CloudEstimate(string Label, string ValidUntil);
