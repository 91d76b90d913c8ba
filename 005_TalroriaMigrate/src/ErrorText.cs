/*
 * Turns any exception into one short message for the operator. Each registered source adapter gets
 * the first chance to describe it. If none does, the exception type picks a fixed text, and any
 * message it quotes is cut to its first line.
 */
using System.IO;
using System.Net.Http;

namespace Talroria.Migrate;

public static class ErrorText
{
    public static string From(Exception ex)
    {
        // The first adapter that returns non-null wins, so registry order decides between adapters
        // that both recognise an exception.
        foreach (var adapter in SourceRegistry.All())
        {
            var mine = adapter.DescribeError(ex);
            if (mine is not null) return mine;
        }

        // Also catches TaskCanceledException, which derives from OperationCanceledException.
        if (ex is OperationCanceledException) return "Stopped. Nothing is lost: press Run again to continue where it left off.";
        if (ex is HttpRequestException) return "Could not reach Talroria at that address. Check the address and that the Talroria server is running.";
        if (ex is InvalidOperationException or ArgumentException) return FirstLine(ex.Message);
        if (ex is IOException io) return "A file could not be written: " + FirstLine(io.Message);
        if (ex is UnauthorizedAccessException) return "Windows would not let the tool write there. Choose another folder.";
        return "Something unexpected went wrong: " + FirstLine(ex.Message) + " (nothing was changed by this step; the details are in the log file).";
    }

    // Exception.Message can be a wall of inner-exception text; the operator needs the
    // first sentence, not the stack of what led there.
    private static string FirstLine(string s)
    {
        // Splitting on either character means "a\r\nb" and "a\nb" both give "a".
        var line = s.Split('\n', '\r')[0].Trim();
        // A line of 450 characters keeps its first 300.
        return line.Length <= 300 ? line : line[..300];
    }
}
