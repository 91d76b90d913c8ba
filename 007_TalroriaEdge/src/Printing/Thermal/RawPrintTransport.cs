/*
 * Writes a job's raw command bytes where the printer profile's Connection says: NETWORK opens a TCP
 * socket to Host:Port (the port-9100 raw protocol), FILE appends to FilePath, NONE sends nothing, and
 * WINDOWS_PRINTER answers that there is no Windows spooler when the Edge does not run on Windows.
 */
using System.Net.Sockets;

namespace Talroria.Edge.Printing.Thermal;

/// <summary>What a send did: whether the bytes left, with a line for the person printing.</summary>
public sealed record SendResult(bool Succeeded, string Detail);

public sealed class RawPrintTransport : IRawPrintTransport
{
    /// <summary>How long a network printer may take to accept the connection and the bytes.</summary>
    public static readonly TimeSpan NetworkTimeout = TimeSpan.FromSeconds(8);

    public async Task<SendResult> SendAsync(PrinterProfile profile, byte[] bytes, string jobName, CancellationToken ct)
    {
        if (profile is null) return new SendResult(false, "No printer was given.");
        bytes ??= Array.Empty<byte>();
        switch (profile.Connection)
        {
            case PrinterConnections.Network:
                if (string.IsNullOrWhiteSpace(profile.Host) || profile.Port is < 1 or > 65535)
                    return new SendResult(false, $"Printer '{profile.Name}' has no valid network address.");
                try
                {
                    using var timeout = CancellationTokenSource.CreateLinkedTokenSource(ct);
                    timeout.CancelAfter(NetworkTimeout);
                    using var client = new TcpClient();
                    await client.ConnectAsync(profile.Host.Trim(), profile.Port, timeout.Token);
                    await using var stream = client.GetStream();
                    await stream.WriteAsync(bytes, timeout.Token);
                    await stream.FlushAsync(timeout.Token);
                    client.Client.Shutdown(SocketShutdown.Send);
                    return new SendResult(true, $"Sent {bytes.Length} bytes to {profile.Name} ({profile.Host}:{profile.Port}).");
                }
                catch (OperationCanceledException) when (!ct.IsCancellationRequested)
                {
                    return new SendResult(false, $"Printer '{profile.Name}' at {profile.Host}:{profile.Port} did not answer in time.");
                }
                catch (SocketException ex)
                {
                    return new SendResult(false, $"Printer '{profile.Name}' at {profile.Host}:{profile.Port} could not be reached: {ex.Message}");
                }
                catch (IOException ex)
                {
                    return new SendResult(false, $"Printer '{profile.Name}' at {profile.Host}:{profile.Port} broke off the job: {ex.Message}");
                }
            case PrinterConnections.File:
                if (string.IsNullOrWhiteSpace(profile.FilePath))
                    return new SendResult(false, $"Printer '{profile.Name}' has no file to write to.");
                try
                {
                    var dir = Path.GetDirectoryName(Path.GetFullPath(profile.FilePath));
                    if (!string.IsNullOrEmpty(dir)) Directory.CreateDirectory(dir);
                    await using var fs = new FileStream(profile.FilePath, FileMode.Append, FileAccess.Write, FileShare.Read);
                    await fs.WriteAsync(bytes, ct);
                    return new SendResult(true, $"Wrote {bytes.Length} bytes of '{jobName}' to {profile.FilePath}.");
                }
                catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
                {
                    return new SendResult(false, $"Could not write to {profile.FilePath}: {ex.Message}");
                }
            case PrinterConnections.None:
                return new SendResult(false, $"Printer '{profile.Name}' has no connection, so nothing was sent.");
            case PrinterConnections.WindowsPrinter:
                return new SendResult(false, OperatingSystem.IsWindows()
                    ? $"Raw printing through the Windows printer '{profile.WindowsPrinter}' is not available in this Edge."
                    : "There is no Windows print spooler on this machine; use a network or file connection.");
            default:
                return new SendResult(false, $"Unknown printer connection '{profile.Connection}'.");
        }
    }
}
