namespace Talroria.Contracts;

using System;
using System.Collections.Generic;

/// <summary>
/// Shared wire shape for both Job Sheet variants, told apart by Kind.
/// </summary>
public record JobSheetDto(
    string Kind,
    Guid JobId,
    string? JobNo,
    string? JobDate,             // yyyy-MM-dd
    string? ReceivedAt,          // yyyy-MM-dd HH:mm
    string? PromisedAt,          // yyyy-MM-dd HH:mm
    bool Cancelled,
    // Contact block.
    string? CompanyName,
    string? CompanyNameAr,
    string? CompanyAddress,
    string? CompanyPhone,
    string? BranchName,
    // Customer / driver / vehicle.
    string? CustomerName,
    string? CustomerNameAr,
    string? CustomerPhone,
    string? DriverName,
    string? DriverMobile,
    string? PlateText,
    string? Make,
    string? Model,
    int? ModelYear,
    string? Colour,
    string? Vin,
    string? EngineNo,
    decimal? OdometerIn,
    string? FuelLevelIn,
    string? AdvisorName,
    List<string> Complaints,
    string? InspectionNotes,
    List<JobSheetFindingDto> Findings,
    List<JobSheetLineDto> Lines,
    List<JobSheetPhotoDto> Photos,
    string? PrintedAt,           // yyyy-MM-dd HH:mm:ss
    string? PrintedBy,
    // Parts pulled from the stores and the technicians' hours.
    List<JobSheetIssuedPartDto>? PartsIssued = null,
    List<JobSheetTechnicianDto>? TechnicianHours = null,
    // 3.50B — the customer's verdict on a quick-check.
    JobSheetChoiceDto? Choice = null,
    // 3.50B — when the vehicle left and the odometer / fuel reading taken on the way out.
    string? CheckOutAt = null,
    decimal? OdometerOut = null,
    string? FuelLevelOut = null,
    // 3.76H — workshop bay the vehicle is standing in (null = not parked in a bay).
    string? BayName = null,
    // 3.75F — who the vehicle was handed back to.
    string? ReleasedTo = null,
    // 3.75F — warranty line text.
    string? WarrantyLine = null,
    // 3.75F — the customer's tax registration number.
    string? CustomerTrn = null,
    // The estimate number (printed beside the job number when they differ) and the customer's order reference.
    string? EstNo = null,
    string? LpoText = null);
