using System.Collections.Generic;
using System;
namespace Talroria.Contracts;
/// <summary>Política de acceso de un usuario, una sucursal o el sistema.</summary>
public record AccessPolicyDto(string SubjectKind, Guid SubjectId, bool RequireTwoFactor,
    List<string> AllowedNetworks, List<string> AllowedClients, List<string> AllowedTerminals, int? SessionMinutes, int? MaxSessions, string? Note);
/// <summary>Postura efectiva calculada de una cuenta y su estado actual.</summary>
public record AccessPolicyEffectiveDto(Guid UserId, string Username, bool TwoFactorRequired, bool TwoFactorEnabled,
    bool NetworkRestricted, bool CurrentAddressAllowed, int? SessionMinutes, int? MaxSessions, int ActiveSessions, List<string> Restrictions);
/// <summary>Usuario y su estado de segundo factor (vista de administración).</summary>
public record TwoFactorUserDto(Guid UserId, string Username, string FullName, bool Enabled, bool Required, DateTimeOffset? EnrolledAt, int RecoveryCodesLeft);
