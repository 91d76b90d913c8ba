using System;

namespace Talroria.Contracts;

/// <summary>
/// Vekâlet Tanım ekranından gönderilen kayıt veya güncelleme isteği.
/// </summary>
public record ApprovalDelegationSaveRequest(
    Guid   FromUserId,
    Guid   ToUserId,
    string DocType,
    DateOnly FromDate,
    DateOnly ToDate,
    bool   IsActive);
