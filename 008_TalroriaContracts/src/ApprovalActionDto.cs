using System;

namespace Talroria.Contracts;

/// <summary>
/// Onay satırı için taşıma modeli.
/// LevelNo  : aşama sırası (1'den başlar)
/// Action   : "pending" | "approved" | "returned"
/// ActorName: karar veren kişinin görünen adı
/// Note     : isteğe bağlı not (iade gerekçesi gibi)
/// ActedAt  : karar zamanı
/// </summary>
public record ApprovalActionDto(
    int      LevelNo,
    string   Action,
    string   ActorName,
    string   Note,
    DateTime ActedAt);
