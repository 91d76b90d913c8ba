namespace Talroria.Edge.Domain.Garage;

/// <summary>The states AttendanceTime.Next walks a worker's punches through.</summary>
public static class AttendanceStates
{
    public const string Off = "OFF";
    public const string In = "IN";
    public const string Break = "BREAK";
}
