using System;
using System.Collections.Generic;

namespace Talroria.Contracts;

/// <summary>Payload for /checklists/print. Top band, status strip, summary, sections, sign-off.</summary>
public record ChecklistPrintDto(
    Guid ChecklistId,
    string ChecklistNo,
    string Type,
    string Status,
    // Firm + branch (with Arabic counterpart).
    string CompanyName,
    string CompanyNameAr,
    string BranchName,
    // Job header.
    string JobNo,
    string JobDate,
    // Vehicle.
    string PlateText,
    string Make,
    string Model,
    int? Year,
    string? Colour,
    string? Vin,
    decimal? OdometerIn,
    // Customer.
    string CustomerName,
    string CustomerPhone,
    // Template.
    string TemplateName,
    string? TemplateNameAr,
    int? VersionNo,
    // People.
    string DoneByName,
    string? CheckedByName,
    // Status strip.
    string StartedAt,
    string CompletedAt,
    string Outcome,
    string? SkipReason,
    // Tiles.
    JobChecklistSummaryDto Summary,
    // Sections / items / photos.
    List<ChecklistPrintSectionDto> Sections,
    // Sign-off.
    Guid? SignatureAttachmentId,
    string? SignerName,
    string SignedAt,
    bool CustomerSawPhotos,
    // Photos heading flag.
    bool IncludesPhotos,
    // When we generated this print on the server (single clock source for everyone).
    string PrintedAt,
    Guid? JobId = default);
