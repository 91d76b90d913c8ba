/*
 * Appends timestamped lines to a per-day text log under the user's local application data folder,
 * and silently drops the entry when the folder or file cannot be written.
 */
namespace Talroria.Migrate.App;

internal static class FileLog
{
    /// <summary>
    /// Recomputed on every access; Program also shows this path to the user when an unexpected
    /// error occurs.
    /// </summary>
    public static string Folder => Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "Talroria", "Migrate", "logs");

    public static void Write(string message)
    {
        try
        {
            Directory.CreateDirectory(Folder);
            // One file per local day, named migrate-yyyyMMdd.log, so entries from the same day
            // accumulate; each line starts with the local time as HH:mm:ss.
            File.AppendAllText(Path.Combine(Folder, $"migrate-{DateTime.Now:yyyyMMdd}.log"), $"{DateTime.Now:HH:mm:ss} {message}{Environment.NewLine}");
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            // The log is a convenience, never a reason to fail.
        }
    }
}
