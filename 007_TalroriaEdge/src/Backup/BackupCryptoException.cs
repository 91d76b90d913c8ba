namespace Talroria.Edge.Backup;

/// <summary>
/// What went wrong while opening an encrypted archive.
///
/// <para>There is deliberately exactly one failure message for every failure after the passphrase is
/// taken: an encrypted file that will not open is the wrong one, and the honest reading of a cryptic
/// failure is almost always "you typed it wrong".</para>
/// </summary>
public sealed class BackupCryptoException : Exception {
    public BackupCryptoException(string message, Exception? inner = null) : base(message, inner) { }

    /// <summary>
    /// Every failure after the passphrase maps to this one message; the cause stays only in the
    /// inner exception.
    /// </summary>
    public static BackupCryptoException CannotOpen(Exception? inner = null) => new(
        "This backup could not be opened. Either the passphrase is wrong, or the file is damaged or has " +
        "been altered. Check the passphrase first — the file itself is unchanged.", inner);
}
