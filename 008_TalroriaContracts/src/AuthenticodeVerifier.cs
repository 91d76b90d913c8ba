/*
 * Runs the Windows WinVerifyTrust check on a file and separately extracts the signer certificate,
 * combining both into an AuthenticodeVerdict that is trusted only when the OS call returns success
 * and a certificate was found. Verify copies a WinTrustFileInfo into unmanaged memory owned by a
 * WinTrustData, then calls WinVerifyTrust twice with the same data: first to verify and open
 * state, then in the finally block to close it. Both helper classes free their unmanaged memory
 * only after that closing call. Exceptions become a failed, unsigned verdict rather than
 * propagating.
 */
using System.Runtime.InteropServices;
using System.Security.Cryptography.X509Certificates;

namespace Talroria.Contracts;

/// <summary>Outcome of checking a file's Authenticode signature.</summary>
public sealed record AuthenticodeVerdict(bool Trusted, bool Signed, string? Subject, string Detail);

/// <summary>
/// Verifies the Authenticode signature of a file through the OS trust store.
/// </summary>
public static class AuthenticodeVerifier
{
    /// <summary>
    /// Values written into WinTrustData fields. A verify call opens provider state that a second
    /// call with StateActionClose must release. UiNone suppresses dialogs, and RevokeNone leaves
    /// revocation unchecked.
    /// </summary>
    private const uint ErrorSuccess = 0;
    private const uint StateActionVerify = 1;
    private const uint StateActionClose = 2;
    private const uint UiNone = 2;
    private const uint ChoiceFile = 1;
    private const uint RevokeNone = 0;

    [DllImport("wintrust.dll", EntryPoint = "WinVerifyTrust", ExactSpelling = true, SetLastError = true)]
    private static extern uint WinVerifyTrust(nint hwnd, [MarshalAs(UnmanagedType.LPStruct)] Guid actionId, WinTrustData data);

    /// <summary>Verifies <paramref name="path"/>'s embedded signature through WinVerifyTrust.</summary>
    public static AuthenticodeVerdict Verify(string path)
    {
        // Non-Windows hosts and missing files return before any unmanaged memory is allocated, so
        // the finally block never sees half-built data.
        if (!OperatingSystem.IsWindows())
        {
            return new AuthenticodeVerdict(false, false, null, "Authenticode verification is available on Windows only.");
        }
        if (string.IsNullOrWhiteSpace(path) || !File.Exists(path))
        {
            return new AuthenticodeVerdict(false, false, null, "The file does not exist.");
        }
        var fileInfo = new WinTrustFileInfo(path);
        var trustData = new WinTrustData(fileInfo);
        try
        {
            // The returned status is kept only for the verdict; a non-zero value is shown in hex
            // in the detail text.
            var status = WinVerifyTrust(IntPtr.Zero, GenericVerifyV2, trustData);
            X509Certificate2? subjectCertificate = null;
            try
            {
                // Failing to read a signer certificate, for example on an unsigned file, is
                // swallowed, leaving subjectCertificate null.
                using var signerCertificate = X509Certificate2.CreateFromSignedFile(path);
                // A separate certificate object is built so the subject stays readable after
                // signerCertificate is disposed at the end of this block.
                subjectCertificate = new X509Certificate2(signerCertificate);
            }
            catch { /* treated as unsigned */ }
            // Ties disposal of the extracted certificate to every return below, including the null
            // case.
            using var ownedSubjectCertificate = subjectCertificate;
            if (status == ErrorSuccess && subjectCertificate is not null)
            {
                return new AuthenticodeVerdict(true, true, subjectCertificate.Subject, $"Trusted Authenticode signature: {subjectCertificate.Subject}");
            }
            return new AuthenticodeVerdict(
                false,
                subjectCertificate is not null,
                subjectCertificate?.Subject,
                subjectCertificate is null
                    ? $"No trusted Authenticode signature (0x{status:X8})."
                    : $"Authenticode trust validation failed for {subjectCertificate.Subject} (0x{status:X8}).");
        }
        catch (Exception exception)
        {
            return new AuthenticodeVerdict(false, false, null, "Authenticode verification failed: " + exception.Message);
        }
        finally
        {
            // The close call must reuse the same trustData and run before either Dispose, because
            // WinVerifyTrust reads FileInfo and the path pointer it contains. Its exceptions are
            // ignored so the frees still happen.
            trustData.StateAction = StateActionClose;
            try { WinVerifyTrust(IntPtr.Zero, GenericVerifyV2, trustData); }
            catch { }
            trustData.Dispose();
            fileInfo.Dispose();
        }
    }

    private static readonly Guid GenericVerifyV2 = new("00AAC56B-CD44-11d0-8CC2-00C04FC295EE");

    [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
    private sealed class WinTrustFileInfo : IDisposable
    {
        /// <summary>
        /// The size is taken from the marshalled layout, so field order and types here must match
        /// the native structure.
        /// </summary>
        public uint StructSize = (uint)Marshal.SizeOf<WinTrustFileInfo>();
        public nint FilePath;
        public nint FileHandle = IntPtr.Zero;
        public nint KnownSubject = IntPtr.Zero;

        public WinTrustFileInfo(string path)
        {
            FilePath = Marshal.StringToCoTaskMemUni(path);
        }

        public void Dispose()
        {
            if (FilePath != IntPtr.Zero)
            {
                Marshal.FreeCoTaskMem(FilePath);
            }
            FilePath = IntPtr.Zero;
        }
    }

    [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
    private sealed class WinTrustData : IDisposable
    {
        public uint StructSize = (uint)Marshal.SizeOf<WinTrustData>();
        public nint PolicyCallbackData = IntPtr.Zero;
        public nint SipClientData = IntPtr.Zero;
        public uint UiChoice = UiNone;
        public uint RevocationChecks = RevokeNone;
        public uint UnionChoice = ChoiceFile;
        public nint FileInfo;
        public uint StateAction = StateActionVerify;
        public nint StateData = IntPtr.Zero;
        public nint UrlReference = IntPtr.Zero;
        public uint ProviderFlags;
        public uint UiContext;

        public WinTrustData(WinTrustFileInfo fileInfo)
        {
            // The unmanaged copy shares the same FilePath pointer as fileInfo, which is why
            // fileInfo is disposed last in Verify.
            FileInfo = Marshal.AllocCoTaskMem(Marshal.SizeOf<WinTrustFileInfo>());
            Marshal.StructureToPtr(fileInfo, FileInfo, false);
        }

        public void Dispose()
        {
            if (FileInfo != IntPtr.Zero)
            {
                Marshal.FreeCoTaskMem(FileInfo);
            }
            FileInfo = IntPtr.Zero;
        }
    }
}
