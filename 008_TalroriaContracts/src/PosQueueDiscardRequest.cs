using System.ComponentModel.DataAnnotations;

namespace Talroria.Contracts;

/// <summary>Jete yon fi queued bò takè obligatwa</summary>
public record PosQueueDiscardRequest(
    /// <summary>ClientRef fi queued</summary>
    [Required, StringLength(40, MinimumLength = 1)]
    string ClientRef,
    /// <summary>Tèminal fi a</summary>
    [Required, StringLength(40, MinimumLength = 1)]
    string Terminal,
    /// <summary>temp_no fòm</summary>
    [Required, StringLength(20, MinimumLength = 1)]
    string TempNo,
    /// <summary>Rezon</summary>
    [Required, StringLength(500, MinimumLength = 1)]
    string Reason,
    /// <summary>Login manadje ki</summary>
    [Required, StringLength(40, MinimumLength = 1)]
    string ManagerUsername,
    /// <summary>PIN</summary>
    [Required, StringLength(12, MinimumLength = 1)]
    string ManagerPin,
    [StringLength(200)]
    string? RefusalReason = null);

/// <summary>Rezilta yon law discard</summary>
public record PosQueueDiscardResult(
    bool Approved,
    Guid ApprovedBy);
