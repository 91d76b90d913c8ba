using System;

namespace Talroria.Contracts;

/// <summary>
/// Vekâlet Tanım listesi için özet kayıt. Grid bu modeli kullanır.
/// </summary>
public record ApprovalDelegationDto(
    Guid     Id,
    Guid     FromUserId,
    string   FromUserName,
    Guid     ToUserId,
    string   ToUserName,
    string?  DocType,
    DateOnly FromDate,
    DateOnly ToDate,
    bool     IsActive);
