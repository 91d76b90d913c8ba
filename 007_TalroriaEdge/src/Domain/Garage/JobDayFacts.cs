namespace Talroria.Edge.Domain.Garage;

/// <summary>Received, opened, and delivered days for job cards.</summary>
public sealed record JobDayFacts(IReadOnlyList<System.DateOnly> ReceivedDays, IReadOnlyList<System.DateOnly> OpenedDays,
    IReadOnlyList<(System.DateOnly Day, System.DateOnly ReceivedDate)> Deliveries);
