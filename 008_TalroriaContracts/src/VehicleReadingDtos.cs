/*
 * Shapes for vehicle readings: a stored reading with its linked document and void details,
 * requests to record or void one, and a reply giving the latest reading when a new value is lower.
 */
using System.ComponentModel.DataAnnotations;
using System.Text.Json.Serialization;

namespace Talroria.Contracts;

public record VehicleReadingDto(
    Guid    Id,
    Guid    AssetId,
    string  ReadingType,
    decimal Value,
    string  ReadAt,
    Guid?   DocId,
    string? DocType,
    string? DocNo,
    string? Phase,
    string? Note,
    decimal? DeltaFromPrevious,
    bool    IsVoided,
    string? VoidReason,
    string? VoidedAt,
    string? RecordedBy);

/// <summary>
/// Every field except Value is optional and defaults to null or false, so a request needs to carry
/// only the number.
/// </summary>
public record CreateVehicleReadingRequest(
    decimal Value,
    string? ReadingType = null,
    string? ReadAt      = null,
    Guid?   DocId       = null,
    string? Note        = null,
    bool    ConfirmBelowLast = false,
    string? Phase        = null,
    string? IdempotencyKey = null);

public record VoidVehicleReadingRequest(string Reason);

/// <summary>ค่าใหม่น้อยกว่าล่าสุด กดใน UI ต้องยืนยันผ่าน confirm_below_last=true</summary>
public record ReadingBelowLastResponse(
    string  Code,
    string  Message,
    Guid    LastReadingId,
    decimal LastValue,
    string  LastReadAt);
