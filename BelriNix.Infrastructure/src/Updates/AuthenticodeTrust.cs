/*
 * Checks the Authenticode signatures of Windows executables so that update binaries come from the
 * same publisher as a trusted executable. Each file is first verified by WinVerifyTrust with
 * revocation checking and no UI. Its signing certificate is then reduced to a SHA-256 hex digest,
 * and every candidate digest must equal the trusted one. A separate check rejects any PE file that
 * carries a certificate table. Failures surface as exceptions, mostly InvalidDataException, and
 * non-Windows systems get PlatformNotSupportedException.
 */
using System.IO;
using System.Reflection.PortableExecutable;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;

namespace BelriNix.Infrastructure.Updates;

/// <summary>Requires every update executable to be Windows-trusted and issued by the launcher's signer.</summary>
public static class AuthenticodeTrust
{
    public static void RequireSamePublisher(string trustedExecutable, params string[] candidateExecutables)
    {
        ArgumentNullException.ThrowIfNull(candidateExecutables);
        if (candidateExecutables.Length == 0) throw new ArgumentException("At least one candidate is required.", nameof(candidateExecutables));
        var trusted = VerifyAndReadIdentity(trustedExecutable);
        // Every candidate is verified before any identities are compared, so a trust failure on
        // any file is raised ahead of a publisher mismatch.
        var candidates = candidateExecutables.Select(path => (Path: path, Identity: VerifyAndReadIdentity(path))).ToArray();
        EnsureSameSignerIdentity(trusted, candidates);
    }

    internal static void RequireUnsignedPortableExecutables(IEnumerable<string> executables)
    {
        foreach (var executable in executables)
        {
            try
            {
                using var stream = new FileStream(executable, FileMode.Open, FileAccess.Read, FileShare.Read);
                using var peReader = new PEReader(stream, PEStreamOptions.LeaveOpen);
                var optionalHeader = peReader.PEHeaders.PEHeader
                    ?? throw new InvalidDataException($"Invalid PE binary: {Path.GetFileName(executable)}");
                var securityDirectory = optionalHeader.CertificateTableDirectory;
                // A non-zero address or size in the certificate table directory means the file
                // carries an embedded signature.
                if (securityDirectory.RelativeVirtualAddress != 0 || securityDirectory.Size != 0)
                {
                    throw new InvalidDataException($"Mixed signed/unsigned distribution: {Path.GetFileName(executable)}");
                }
            }
            catch (BadImageFormatException exception)
            {
                throw new InvalidDataException($"Invalid PE binary: {Path.GetFileName(executable)}", exception);
            }
        }
    }

    internal static void EnsureSameSignerIdentity(
        string trustedIdentity,
        IReadOnlyCollection<(string Path, string Identity)> candidates)
    {
        if (string.IsNullOrWhiteSpace(trustedIdentity))
        {
            throw new InvalidDataException("Trusted publisher identity is missing.");
        }

        foreach (var candidate in candidates)
        {
            // Identities are hex strings from VerifyAndReadIdentity. FixedTimeEquals returns false
            // for arrays of different lengths, and a non-hex value makes Convert.FromHexString
            // throw FormatException.
            if (!CryptographicOperations.FixedTimeEquals(
                Convert.FromHexString(trustedIdentity),
                Convert.FromHexString(candidate.Identity)))
            {
                throw new InvalidDataException($"Update publisher mismatch: {Path.GetFileName(candidate.Path)}");
            }
        }
    }

    private static string VerifyAndReadIdentity(string executable)
    {
        if (!OperatingSystem.IsWindows())
        {
            throw new PlatformNotSupportedException("Authenticode verification requires Windows.");
        }

        var path = Path.GetFullPath(executable);
        if (!File.Exists(path))
        {
            throw new InvalidDataException($"Signed executable missing: {Path.GetFileName(path)}");
        }

        // Trust is verified first because reading the certificate alone does not establish that
        // Windows accepts the signature.
        VerifyWindowsTrust(path);
        try
        {
            using var authenticodeCertificate = X509Certificate.CreateFromSignedFile(path);
            // The signing certificate, not the whole PE file, is the stable
            // publisher identity. EXE and DLL hashes vary for each build.
            using var signer = new X509Certificate2(authenticodeCertificate);
            return Convert.ToHexString(SHA256.HashData(signer.RawData));
        }
        catch (CryptographicException exception)
        {
            throw new InvalidDataException($"Authenticode signer unavailable: {Path.GetFileName(path)}", exception);
        }
    }

    private static void VerifyWindowsTrust(string path)
    {
        // The path string and the file info structure live in unmanaged memory because
        // WinTrustData refers to them by pointer; both are freed in the outer finally.
        var pathPointer = Marshal.StringToCoTaskMemUni(path);
        var filePointer = Marshal.AllocCoTaskMem(Marshal.SizeOf<WinTrustFileInfo>());
        try
        {
            Marshal.StructureToPtr(new WinTrustFileInfo
            {
                StructSize = (uint)Marshal.SizeOf<WinTrustFileInfo>(),
                FilePath = pathPointer
            }, filePointer, false);
            var data = new WinTrustData
            {
                StructSize = (uint)Marshal.SizeOf<WinTrustData>(),
                UiChoice = 2, // WTD_UI_NONE
                RevocationChecks = 1, // Require a valid revocation chain.
                UnionChoice = 1, // WTD_CHOICE_FILE
                FileInfo = filePointer,
                StateAction = 1, // WTD_STATEVERIFY
                ProviderFlags = 0x00000080 // WTD_REVOCATION_CHECK_CHAIN_EXCLUDE_ROOT
            };
            var action = GenericVerifyV2;
            try
            {
                // Any non-zero result, such as an untrusted chain or a revoked certificate, is a
                // rejection, and the code is shown in hex in the message.
                var result = WinVerifyTrust(0, ref action, ref data);
                if (result != 0)
                {
                    throw new InvalidDataException(
                        $"Windows rejected Authenticode for {Path.GetFileName(path)} (0x{result:X8}).");
                }
            }
            finally
            {
                // The close call releases the state data that the verify call stored in StateData,
                // and it runs even when verification fails.
                data.StateAction = 2; // WTD_STATECLOSE
                WinVerifyTrust(0, ref action, ref data);
            }
        }
        finally
        {
            Marshal.DestroyStructure<WinTrustFileInfo>(filePointer);
            Marshal.FreeCoTaskMem(filePointer);
            Marshal.FreeCoTaskMem(pathPointer);
        }
    }

    [DllImport("wintrust.dll", ExactSpelling = true)]
    private static extern int WinVerifyTrust(IntPtr window, [In] ref Guid actionId, [In, Out] ref WinTrustData data);

    /// <summary>
    /// Action ID that selects the generic Authenticode verification policy in WinVerifyTrust.
    /// </summary>
    private static readonly Guid GenericVerifyV2 = new("00AAC56B-CD44-11D0-8CC2-00C04FC295EE");

    /// <summary>
    /// Field order and types must match the native WINTRUST_DATA layout, because WinVerifyTrust
    /// reads it by offset and checks StructSize.
    /// </summary>
    [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
    private struct WinTrustData
    {
        public uint StructSize;
        public IntPtr PolicyCallbackData;
        public IntPtr SipClientData;
        public uint UiChoice;
        public uint RevocationChecks;
        public uint UnionChoice;
        public IntPtr FileInfo;
        public uint StateAction;
        public IntPtr StateData;
        public IntPtr UrlReference;
        public uint ProviderFlags;
        public uint UiContext;
        public IntPtr SignatureSettings;
    }

    /// <summary>
    /// Matches the native WINTRUST_FILE_INFO; only the size and path are set, leaving the handle
    /// and subject empty.
    /// </summary>
    [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
    private struct WinTrustFileInfo
    {
        public uint StructSize;
        public IntPtr FilePath;
        public IntPtr FileHandle;
        public IntPtr KnownSubject;
    }
}
