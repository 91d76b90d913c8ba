/*
 * Carries owner documents nearing expiry: each row gives the owner, document type and number,
 * expiry date and days left, and a wrapper adds today and a day count.
 */
using System;
using System.Collections.Generic;

namespace Talroria.Contracts;

public record GarageOwnerDocExpiryDto(
    string      OwnerKind,
    Guid        OwnerId,
    string      OwnerCode,
    string      OwnerName,
    string      DocType,
    string      DocTypeName,
    string      DocNo,
    string      ExpiryDate,
    int         DaysLeft,
    Guid?       DocId);

public record GarageOwnerDocExpiriesDto(
    string Today,
    int Days,
    IReadOnlyList<GarageOwnerDocExpiryDto> Rows);
