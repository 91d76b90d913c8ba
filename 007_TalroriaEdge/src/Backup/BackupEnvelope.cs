/*
 * Encrypts a plaintext stream into a chunked backup file keyed from a passphrase, and decrypts it
 * back, using Argon2id to derive the key and AES-GCM for each chunk. WriteAsync writes the magic
 * bytes, a length-prefixed JSON header, one authenticated frame per chunk and a terminator frame
 * that holds the chunk count. ReadAsync needs the key and the SHA-256 of the header bytes exactly
 * as read. ReadHeaderWithHashAsync therefore runs first on the same stream, leaving it positioned
 * at the first frame. Nonces and AAD are rebuilt from each frame's implicit index, so a dropped or
 * reordered frame fails authentication.
 */
using System.Buffers;
using System.Buffers.Binary;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
 
namespace Talroria.Edge.Backup;
 
 
/// <summary>
/// Talroria backup envelope (.zbk).
///
///   File := MAGIC[8] "ZGARBK01"
///           HeaderLen[4] int32 big-endian (>0, &lt;=8192)
///           Header      UTF-8 JSON (camelCase), HeaderLen bytes
///           [ Frame ]*
///           [ Term ]
///
///   Header := { "version":1, "kdf":"argon2id", "memoryKiB":65536, "iterations":3,
///               "parallelism":4, "salt":"&lt;b64&gt;", "noncePrefix":"&lt;b64&gt;",
///               "chunkPlaintextBytes":1048576, "dumpFormat":"&lt;string&gt;",
///               "createdAt":"&lt;RFC3339 UTC&gt;" }
///
///   Frame := Kind[1]=1(data), PlainLen[4] int32 (1..chunk), Cipher[PlainLen], Tag[16]
///   Term  := Kind[1]=2, Len[4] int32 = 8, Cipher[8] of Count int64 = number of data chunks, Tag[16]
///
///   Key := Argon2id(NFC(passphrase), salt, m, t, p, dkLen=32)
///   Nonce_i := noncePrefix[4] || BigEndian64(i), i = 0,1,2..., Term uses i = 2^63-1
///   AAD_i := SHA256(headerBytes)[32] || kind[1] || BigEndian64(i) || BigEndian64(Count for Term, else 0)
///
/// The header hash in the AAD binds header bytes to every chunk:
/// tampering with JSON metadata fails decryption because AAD differs.
/// </summary>
public static class BackupEnvelope
{
    public const int Version = 1;
    public const string FileExtension = ".zbk";
 
    /// <summary>
    /// Both header readers compare these eight bytes exactly; a mismatch gets its own not-a-backup
    /// message instead of the generic open error.
    /// </summary>
    public static readonly byte[] Magic = "ZGARBK01"u8.ToArray();
    public static readonly byte[] TalroriaErpMagic = "ZEYTOBK1"u8.ToArray();
 
    /// <summary>
    /// WriteAsync writes these values into every header whatever settings produced the key passed
    /// to it, so a file only opens if its key was derived with these same values.
    /// </summary>
    public const int Argon2MemoryKiB = 64 * 1024;
    public const int Argon2Iterations = 3;
    public const int Argon2Parallelism = 4;
 
    public const int KeyBytes = 32;
    public const int SaltBytes = 16;
    public const int NoncePrefixBytes = 4;
    public const int NonceBytes = 12;
    public const int TagBytes = 16;
    /// <summary>
    /// WriteAsync clamps a requested chunk size into MinChunkBytes..MaxChunkBytes; readers reject
    /// headers outside that same range.
    /// </summary>
    public const int DefaultChunkBytes = 1024 * 1024;
 
    public const int MaxHeaderBytes = 8 * 1024;
    public const int MinChunkBytes = 64 * 1024;
    public const int MaxChunkBytes = 64 * 1024 * 1024;
 
    private const byte FrameData = 1;
    private const byte FrameTerminator = 2;
 
    /// <summary>
    /// Web defaults give camelCase property names and case-insensitive reads; byte[] fields are
    /// written as base64 strings.
    /// </summary>
    private static readonly JsonSerializerOptions HeaderJson = new(JsonSerializerDefaults.Web);
 
    public static byte[] DeriveKey(ReadOnlySpan<byte> passphraseUtf8, byte[] salt, int memoryKiB = Argon2MemoryKiB, int iterations = Argon2Iterations, int parallelism = Argon2Parallelism)
    {
        // Accepted ranges are 8192..1048576 KiB of memory and 1..16 for iterations and
        // parallelism; anything outside them, or a salt that is not 16 bytes, throws the same
        // generic open error as a wrong passphrase.
        if (memoryKiB < 8 * 1024 || memoryKiB > 1024 * 1024) throw BackupCryptoException.CannotOpen();
        if (iterations is < 1 or > 16) throw BackupCryptoException.CannotOpen();
        if (parallelism is < 1 or > 16) throw BackupCryptoException.CannotOpen();
        if (salt.Length != SaltBytes) throw BackupCryptoException.CannotOpen();
 
        using var argon = new Konscious.Security.Cryptography.Argon2id(passphraseUtf8.ToArray())
        {
            Salt = salt,
            MemorySize = memoryKiB,
            Iterations = iterations,
            DegreeOfParallelism = parallelism,
        };
        // Returns 32 bytes, the key length that WriteAsync and ReadAsync both require.
        return argon.GetBytes(KeyBytes);
    }
 
    // UTF-8 bytes of the NFC-normalized passphrase.
    public static byte[] PassphraseBytes(string passphrase) =>
        Encoding.UTF8.GetBytes(passphrase.Normalize(NormalizationForm.FormC));
 
    /// <summary>
    /// Returns the number of plaintext bytes consumed; output receives the whole file and is
    /// flushed at the end.
    /// </summary>
    public static async Task<long> WriteAsync(
        Stream plaintext, Stream output, byte[] key, byte[] salt,
        string dumpFormat, DateTimeOffset createdAt,
        int chunkBytes = DefaultChunkBytes, CancellationToken ct = default)
    {
        if (key.Length != KeyBytes) throw new ArgumentException("key must be 32 bytes", nameof(key));
        if (salt.Length != SaltBytes) throw new ArgumentException("salt must be 16 bytes", nameof(salt));
        // Clamping example: a request for 1000 becomes 65536, and a request for 128 MiB becomes 64
        // MiB.
        chunkBytes = Math.Clamp(chunkBytes, MinChunkBytes, MaxChunkBytes);
 
        // A fresh random prefix per file separates this file's nonces from those of any other file
        // encrypted under the same key; within the file, the chunk index keeps each nonce
        // distinct.
        var noncePrefix = RandomNumberGenerator.GetBytes(NoncePrefixBytes);
        var header = new BackupHeader(
            Version, "argon2id", Argon2MemoryKiB, Argon2Iterations, Argon2Parallelism,
            salt, noncePrefix, chunkBytes, dumpFormat, createdAt);
        // These exact bytes are hashed into every AAD, so a reader must hash the bytes it read
        // rather than re-serialize the record.
        var headerBytes = JsonSerializer.SerializeToUtf8Bytes(header, HeaderJson);
        if (headerBytes.Length > MaxHeaderBytes) throw new InvalidOperationException("header too large");
 
        await output.WriteAsync(Magic, ct);
        var lenBuf = new byte[4];
        BinaryPrimitives.WriteInt32BigEndian(lenBuf, headerBytes.Length);
        await output.WriteAsync(lenBuf, ct);
        await output.WriteAsync(headerBytes, ct);
 
        var headerHash = SHA256.HashData(headerBytes);
        using var gcm = new AesGcm(key, TagBytes);
        // Rented arrays can be longer than requested, so every use slices to chunkBytes or to
        // read.
        var plainBuf = ArrayPool<byte>.Shared.Rent(chunkBytes);
        var cipherBuf = ArrayPool<byte>.Shared.Rent(chunkBytes);
        try
        {
            long index = 0, total = 0;
            int read;
            // ReadFullAsync only returns short at end of stream. Example: 2.5 MiB of input with 1
            // MiB chunks gives frames of 1048576, 1048576 and 524288 bytes, then a count of 3.
            while ((read = await ReadFullAsync(plaintext, plainBuf.AsMemory(0, chunkBytes), ct)) > 0)
            {
                total += read;
                var nonce = BuildNonce(noncePrefix, index);
                var aad = BuildAad(headerHash, FrameData, index, 0);
                var tag = new byte[TagBytes];
                gcm.Encrypt(nonce, plainBuf.AsSpan(0, read), cipherBuf.AsSpan(0, read), tag, aad);
                await WriteFrameAsync(output, FrameData, read, cipherBuf.AsMemory(0, read), tag, ct);
                index++;
                // A short read already means end of stream, so no further read is made. Input that
                // is an exact multiple of the chunk size stops on the next zero-byte read instead,
                // and empty input writes only a terminator with count 0.
                if (read < chunkBytes) break;
            }
            // Terminator: carries the authenticated chunk count so truncation is detected.
            var tnonce = BuildNonce(noncePrefix, long.MaxValue);
            // The count goes into both the AAD and the plaintext, so a file cut at a frame
            // boundary has no valid terminator for its shorter count.
            var taad = BuildAad(headerHash, FrameTerminator, long.MaxValue, index);
            var countPlain = new byte[8];
            BinaryPrimitives.WriteInt64BigEndian(countPlain, index);
            var termCiphertext = new byte[8];
            var termTag = new byte[TagBytes];
            gcm.Encrypt(tnonce, countPlain, termCiphertext, termTag, taad);
            await WriteFrameAsync(output, FrameTerminator, termCiphertext.Length, termCiphertext, termTag, ct);
            await output.FlushAsync(ct);
            return total;
        }
        finally
        {
            // Only the plaintext buffer is wiped before it goes back to the shared pool; later
            // renters could otherwise see backup contents.
            CryptographicOperations.ZeroMemory(plainBuf.AsSpan(0, chunkBytes));
            ArrayPool<byte>.Shared.Return(plainBuf);
            ArrayPool<byte>.Shared.Return(cipherBuf);
        }
    }
 
    /// <summary>
    /// Validates the magic bytes, header length, version, salt, nonce-prefix size and chunk-size
    /// range, but does not return the header hash that ReadAsync needs.
    /// </summary>
    public static async Task<BackupHeader> ReadHeaderAsync(Stream input, CancellationToken ct = default)
    {
        var magic = new byte[Magic.Length];
        var r = await ReadFullAsync(input, magic, ct);
        if (r != Magic.Length || !magic.AsSpan().SequenceEqual(Magic))
            throw new BackupCryptoException("This file is not a Talroria backup (.zbk).");
 
        var lenBuf = new byte[4];
        if (await ReadFullAsync(input, lenBuf, ct) != 4) throw BackupCryptoException.CannotOpen();
        var headerLen = BinaryPrimitives.ReadInt32BigEndian(lenBuf);
        // Rejects a length outside 1..8192 before allocating, so a damaged length field cannot
        // force a large allocation.
        if (headerLen <= 0 || headerLen > MaxHeaderBytes) throw BackupCryptoException.CannotOpen();
 
        var headerBytes = new byte[headerLen];
        if (await ReadFullAsync(input, headerBytes, ct) != headerLen) throw BackupCryptoException.CannotOpen();
 
        BackupHeader? header;
        try { header = JsonSerializer.Deserialize<BackupHeader>(headerBytes, HeaderJson); }
        catch (JsonException e) { throw BackupCryptoException.CannotOpen(e); }
        if (header is null || header.Version != Version) throw BackupCryptoException.CannotOpen();
        if (header.Salt?.Length != SaltBytes) throw BackupCryptoException.CannotOpen();
        if (header.NoncePrefix?.Length != NoncePrefixBytes) throw BackupCryptoException.CannotOpen();
        // Uses the same bounds WriteAsync clamps to, so any header this class wrote passes.
        if (header.ChunkPlaintextBytes is < MinChunkBytes or > MaxChunkBytes) throw BackupCryptoException.CannotOpen();
        return header;
    }
 
    /// <summary>Reads the header and also returns the SHA-256 of its bytes for AAD computation.</summary>
    public static async Task<(BackupHeader Header, byte[] HeaderHash)> ReadHeaderWithHashAsync(Stream input, CancellationToken ct = default)
    {
        var magic = new byte[Magic.Length];
        var r = await ReadFullAsync(input, magic, ct);
        if (r != Magic.Length || !magic.AsSpan().SequenceEqual(Magic))
            throw new BackupCryptoException("This file is not a Talroria backup (.zbk).");
 
        var lenBuf = new byte[4];
        if (await ReadFullAsync(input, lenBuf, ct) != 4) throw BackupCryptoException.CannotOpen();
        var headerLen = BinaryPrimitives.ReadInt32BigEndian(lenBuf);
        if (headerLen <= 0 || headerLen > MaxHeaderBytes) throw BackupCryptoException.CannotOpen();
 
        var headerBytes = new byte[headerLen];
        if (await ReadFullAsync(input, headerBytes, ct) != headerLen) throw BackupCryptoException.CannotOpen();
 
        BackupHeader? header;
        try { header = JsonSerializer.Deserialize<BackupHeader>(headerBytes, HeaderJson); }
        catch (JsonException e) { throw BackupCryptoException.CannotOpen(e); }
        if (header is null || header.Version != Version) throw BackupCryptoException.CannotOpen();
        if (header.Salt?.Length != SaltBytes) throw BackupCryptoException.CannotOpen();
        if (header.NoncePrefix?.Length != NoncePrefixBytes) throw BackupCryptoException.CannotOpen();
        if (header.ChunkPlaintextBytes is < MinChunkBytes or > MaxChunkBytes) throw BackupCryptoException.CannotOpen();
        // Hashes the raw bytes read, not a re-serialization, so the hash matches the one
        // WriteAsync used.
        return (header, SHA256.HashData(headerBytes));
    }
 
    /// <summary>
    /// Decrypts frames in order until a valid terminator and returns the total plaintext length;
    /// every failure except a missing frame throws the generic open error.
    /// </summary>
    public static async Task<long> ReadAsync(
        Stream input, Stream output, byte[] key, BackupHeader header, byte[] headerHash,
        CancellationToken ct = default)
    {
        if (key.Length != KeyBytes) throw new ArgumentException("key must be 32 bytes", nameof(key));
        var chunkBytes = header.ChunkPlaintextBytes;
        using var gcm = new AesGcm(key, TagBytes);
        var cipherBuf = ArrayPool<byte>.Shared.Rent(chunkBytes);
        var plainBuf = ArrayPool<byte>.Shared.Rent(chunkBytes);
        try
        {
            long index = 0, total = 0;
            while (true)
            {
                var kindBuf = new byte[1];
                // End of stream at a frame boundary means no terminator was ever reached, which
                // gets the incomplete-backup message.
                var kindRead = await ReadFullAsync(input, kindBuf, ct);
                if (kindRead != 1)
                    throw new BackupCryptoException(
                        "This backup is incomplete — it was cut short while being written or copied. " +
                        "Do not rely on it; take a fresh backup.");
                var lenBuf = new byte[4];
                if (await ReadFullAsync(input, lenBuf, ct) != 4) throw BackupCryptoException.CannotOpen();
                var len = BinaryPrimitives.ReadInt32BigEndian(lenBuf);
                // The bound comes from the header's chunk size, so ciphertext always fits the
                // rented buffers.
                if (len < 0 || len > chunkBytes) throw BackupCryptoException.CannotOpen();
                var tag = new byte[TagBytes];
 
                var kind = kindBuf[0];
                if (kind == FrameData)
                {
                    if (await ReadFullAsync(input, cipherBuf.AsMemory(0, len), ct) != len)
                        throw BackupCryptoException.CannotOpen();
                    if (await ReadFullAsync(input, tag, ct) != TagBytes)
                        throw BackupCryptoException.CannotOpen();
                    var nonce = BuildNonce(header.NoncePrefix!, index);
                    var aad = BuildAad(headerHash, FrameData, index, 0);
                    try { gcm.Decrypt(nonce, cipherBuf.AsSpan(0, len), tag, plainBuf.AsSpan(0, len), aad); }
                    catch (CryptographicException e) { throw BackupCryptoException.CannotOpen(e); }
                    // Each chunk is written as soon as it verifies, so when a later frame fails,
                    // output already holds the earlier chunks.
                    await output.WriteAsync(plainBuf.AsMemory(0, len), ct);
                    total += len;
                    index++;
                }
                else if (kind == FrameTerminator)
                {
                    if (len != 8) throw BackupCryptoException.CannotOpen();
                    if (await ReadFullAsync(input, cipherBuf.AsMemory(0, 8), ct) != 8)
                        throw BackupCryptoException.CannotOpen();
                    if (await ReadFullAsync(input, tag, ct) != TagBytes)
                        throw BackupCryptoException.CannotOpen();
                    var nonce = BuildNonce(header.NoncePrefix!, long.MaxValue);
                    var aad = BuildAad(headerHash, FrameTerminator, long.MaxValue, index);
                    var countPlain = new byte[8];
                    try { gcm.Decrypt(nonce, cipherBuf.AsSpan(0, 8), tag, countPlain, aad); }
                    catch (CryptographicException e) { throw BackupCryptoException.CannotOpen(e); }
                    // The terminator must state exactly the number of data frames seen; for
                    // example, three data frames need a count of 3.
                    if (BinaryPrimitives.ReadInt64BigEndian(countPlain) != index)
                        throw BackupCryptoException.CannotOpen();
                    await output.FlushAsync(ct);
                    return total;
                }
                else
                {
                    // Any kind byte other than 1 or 2 ends the read with the generic error.
                    throw BackupCryptoException.CannotOpen();
                }
            }
        }
        finally
        {
            CryptographicOperations.ZeroMemory(plainBuf.AsSpan(0, chunkBytes));
            ArrayPool<byte>.Shared.Return(plainBuf);
            ArrayPool<byte>.Shared.Return(cipherBuf);
        }
    }
 
    /// <summary>
    /// Layout is 4 prefix bytes followed by the big-endian index, giving 12 bytes. Index 5 ends in
    /// 00 00 00 00 00 00 00 05; the terminator uses long.MaxValue, 7F followed by seven FF bytes.
    /// </summary>
    private static byte[] BuildNonce(byte[] prefix, long index)
    {
        var nonce = new byte[NonceBytes];
        prefix.AsSpan(0, NoncePrefixBytes).CopyTo(nonce);
        BinaryPrimitives.WriteInt64BigEndian(nonce.AsSpan(NoncePrefixBytes), index);
        return nonce;
    }
 
    private static byte[] BuildAad(byte[] headerHash, byte kind, long index, long count)
    {
        // The result is 49 bytes: 32 for the hash, 1 for the kind, 8 for the index and 8 for the
        // count.
        var aad = new byte[headerHash.Length + 1 + 8 + 8];
        headerHash.CopyTo(aad, 0);
        aad[headerHash.Length] = kind;
        BinaryPrimitives.WriteInt64BigEndian(aad.AsSpan(headerHash.Length + 1), index);
        BinaryPrimitives.WriteInt64BigEndian(aad.AsSpan(headerHash.Length + 9), count);
        return aad;
    }
 
    /// <summary>
    /// Writes the 1-byte kind and the 4-byte big-endian length, then the ciphertext, then the
    /// 16-byte tag; ReadAsync reads the fields back in this order.
    /// </summary>
    private static async Task WriteFrameAsync(Stream output, byte kind, int len, ReadOnlyMemory<byte> cipher, byte[] tag, CancellationToken ct)
    {
        var prefix = new byte[5];
        prefix[0] = kind;
        BinaryPrimitives.WriteInt32BigEndian(prefix.AsSpan(1), len);
        await output.WriteAsync(prefix, ct);
        await output.WriteAsync(cipher, ct);
        await output.WriteAsync(tag, ct);
    }
 
    /// <summary>Fills the buffer from the stream; returns fewer bytes only at end of stream.</summary>
    private static async Task<int> ReadFullAsync(Stream s, Memory<byte> buffer, CancellationToken ct)
    {
        var total = 0;
        while (total < buffer.Length)
        {
            // Stream.ReadAsync can return fewer bytes than asked, so it loops until the buffer is
            // full or a zero return signals end of stream.
            var n = await s.ReadAsync(buffer[total..], ct);
            if (n == 0) break;
            total += n;
        }
        return total;
    }
}
 
/// <summary>
/// Header JSON DTO, serialized with web (camelCase) defaults:
/// `version`, `kdf`, `memoryKiB`, `iterations`, `parallelism`, `salt`, `noncePrefix`, `chunkPlaintextBytes`, `dumpFormat`, `createdAt`.
/// </summary>
public sealed record BackupHeader(
    int Version,
    string Kdf,
    int MemoryKiB,
    int Iterations,
    int Parallelism,
    byte[] Salt,
    byte[] NoncePrefix,
    int ChunkPlaintextBytes,
    string DumpFormat,
    DateTimeOffset CreatedAt);
