/*
 * Immutable records with value equality that carry dashboard lists of rows, and a health score
 * made of weighted parts.
 */
using System.Collections.Generic;

namespace Talroria.Contracts;

public sealed record DashRowDto(string Kind, string Id, string Title, string Sub, decimal? Value, string? Unit, string? Tag);
public sealed record DashListDto(string Key, int Total, string? Report, IReadOnlyList<DashRowDto> Rows);

/// <summary>
/// Value and Target are nullable, so a part can hold its Score and Weight without either number.
/// </summary>
public sealed record DashHealthPartDto(string Key, int Score, int Weight, decimal? Value, decimal? Target);
public sealed record DashHealthDto(int Score, string Light, string HeadlineEn, string HeadlineAr, IReadOnlyList<DashHealthPartDto> Parts);
