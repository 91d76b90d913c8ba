/*
 * Opens the cash drawer by sending the ESC/POS drawer pulse (ESC p) through the named receipt
 * printer's raw transport; the printer is looked up by name or id in the saved printer fleet, and a
 * blank name takes the fleet's default receipt printer.
 */
using Dapper;
using Npgsql;
using Talroria.Edge.Printing.Thermal;

namespace Talroria.Edge.Printing;

public sealed record CashDrawerDriverResult(bool Succeeded, string Printer, string Detail);

public sealed class CashDrawerDriver : ICashDrawerDriver
{
    readonly NpgsqlDataSource _db;
    readonly IRawPrintTransport _transport;

    public CashDrawerDriver(NpgsqlDataSource db, IRawPrintTransport transport)
    {
        _db = db;
        _transport = transport;
    }

    /// <summary>ESC p m t1 t2: pin 2 (m = 0) or pin 5 (m = 1), 50 ms on, 500 ms off.</summary>
    public static byte[] Pulse(int pulsePin) => new byte[] { 0x1B, 0x70, (byte)(pulsePin == 1 ? 1 : 0), 0x19, 0xFA };

    public async Task<CashDrawerDriverResult> KickAsync(string printerName, int pulsePin, CancellationToken ct)
    {
        var profile = await FindAsync(printerName, ct);
        if (profile is null)
            return new CashDrawerDriverResult(false, printerName ?? "", string.IsNullOrWhiteSpace(printerName)
                ? "No default receipt printer is set up for the cash drawer."
                : $"No printer named '{printerName}' is set up.");
        if (profile.Type != PrinterTypes.EscPos)
            return new CashDrawerDriverResult(false, profile.Name, $"Printer '{profile.Name}' is not an ESC/POS receipt printer, so it cannot open a drawer.");
        var sent = await _transport.SendAsync(profile, Pulse(pulsePin), "Talroria cash drawer", ct);
        return new CashDrawerDriverResult(sent.Succeeded, profile.Name, sent.Detail);
    }

    async Task<PrinterProfile?> FindAsync(string? printerName, CancellationToken ct)
    {
        await using var conn = await _db.OpenConnectionAsync(ct);
        var rows = await conn.QueryAsync<string>(new CommandDefinition(
            "SELECT value::text FROM app_setting WHERE key = @key ORDER BY company_id",
            new { key = PrinterSettings.SettingKey }, cancellationToken: ct));
        foreach (var json in rows)
        {
            PrinterSettings? fleet;
            try { fleet = System.Text.Json.JsonSerializer.Deserialize<PrinterSettings>(json, PrinterSettings.Json); }
            catch (System.Text.Json.JsonException) { continue; }
            if (fleet is null) continue;
            var hit = string.IsNullOrWhiteSpace(printerName)
                ? fleet.Find(null, label: false)
                : fleet.Profiles.FirstOrDefault(p => string.Equals(p.Name, printerName.Trim(), StringComparison.OrdinalIgnoreCase))
                  ?? fleet.Find(printerName.Trim(), label: false);
            if (hit is not null) return hit;
        }
        return null;
    }
}
