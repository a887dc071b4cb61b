/*
 * Checks a binary's Authenticode signature through WinVerifyTrust and compares its signing
 * certificate's subject with a required string. HasSigner runs the signature check first and reads
 * the subject only after it passes, so GetSigner is reached only for files whose signature
 * verified. HasValidSignature marshals the file description into unmanaged memory, runs a verify
 * call, then a close call on the same data.
 */
using System.Runtime.InteropServices;
using System.Security.Cryptography.X509Certificates;

namespace QI.PrivilegedOperations;

/// <summary>Authenticode checks on the product's own binaries, through WinVerifyTrust.</summary>
public static class ProductBinaryTrust
{
    private static readonly Guid GenericVerifyV2 = new("00AAC56B-CD44-11d0-8CC2-00C04FC295EE");

    /// <summary>
    /// True when the file carries a valid Authenticode signature whose signing certificate's
    /// subject is exactly <paramref name="requiredSigner"/>.
    /// </summary>
    public static bool HasSigner(string path, string requiredSigner)
    {
        ArgumentException.ThrowIfNullOrEmpty(path);
        // An empty required signer gives false before any file is opened.
        if (string.IsNullOrEmpty(requiredSigner) || !HasValidSignature(path))
            return false;
        // Ordinal comparison: the whole subject string must match, case and order of its parts
        // included.
        return string.Equals(GetSigner(path), requiredSigner, StringComparison.Ordinal);
    }

    /// <summary>The subject of the certificate that signed the file.</summary>
    public static string GetSigner(string path)
    {
#pragma warning disable SYSLIB0057
        using var certificate = new X509Certificate2(X509Certificate.CreateFromSignedFile(path));
#pragma warning restore SYSLIB0057
        return certificate.Subject;
    }

    private static bool HasValidSignature(string path)
    {
        var fileInfo = new WinTrustFileInfo { Size = (uint)Marshal.SizeOf<WinTrustFileInfo>(), FilePath = path };
        var filePointer = Marshal.AllocHGlobal(Marshal.SizeOf<WinTrustFileInfo>());
        try
        {
            // StructureToPtr marshals FilePath into a native wide string owned by the block; the
            // finally's DestroyStructure frees that string before FreeHGlobal frees the block
            // itself.
            Marshal.StructureToPtr(fileInfo, filePointer, false);
            var data = new WinTrustData
            {
                Size = (uint)Marshal.SizeOf<WinTrustData>(),
                UiChoice = 2, // WTD_UI_NONE
                RevocationChecks = 1, // WTD_REVOKE_WHOLECHAIN
                UnionChoice = 1, // WTD_CHOICE_FILE
                File = filePointer,
                StateAction = 1, // WTD_STATEACTION_VERIFY
            };
            var action = GenericVerifyV2;
            // Only a status of 0 counts as valid; any other value, error or untrusted, gives
            // false.
            var status = WinVerifyTrust(IntPtr.Zero, ref action, ref data);
            // The close call releases the state the verify call left in StateData; its result is
            // ignored, so the first status alone decides.
            data.StateAction = 2; // WTD_STATEACTION_CLOSE
            WinVerifyTrust(IntPtr.Zero, ref action, ref data);
            return status == 0;
        }
        finally
        {
            Marshal.DestroyStructure<WinTrustFileInfo>(filePointer);
            Marshal.FreeHGlobal(filePointer);
        }
    }

    [DllImport("wintrust.dll", CharSet = CharSet.Unicode)]
    private static extern int WinVerifyTrust(IntPtr window, ref Guid action, ref WinTrustData data);

    /// <summary>
    /// Sequential layout with Size fields set from Marshal.SizeOf, so the native side sees
    /// structures of the expected size.
    /// </summary>
    [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
    private struct WinTrustFileInfo
    {
        public uint Size;
        [MarshalAs(UnmanagedType.LPWStr)] public string FilePath;
        public IntPtr File;
        public IntPtr KnownSubject;
    }

    [StructLayout(LayoutKind.Sequential)]
    private struct WinTrustData
    {
        public uint Size;
        public IntPtr PolicyCallbackData;
        public IntPtr SipClientData;
        public uint UiChoice;
        public uint RevocationChecks;
        public uint UnionChoice;
        public IntPtr File;
        public uint StateAction;
        public IntPtr StateData;
        public IntPtr UrlReference;
        public uint ProviderFlags;
        public uint UiContext;
        public IntPtr SignatureSettings;
    }
}
