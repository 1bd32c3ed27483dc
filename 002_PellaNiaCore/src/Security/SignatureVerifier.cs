/*
 * Checks a file's Authenticode signature and reports None, Valid or Invalid with the signer
 * certificate's subject. Verify first opens the file so read errors surface, then makes a verify
 * call and a close call to WinVerifyTrust over structures marshalled into unmanaged memory. Three
 * named trust codes mean no usable signature; any other nonzero code counts as Invalid.
 */
using System.Runtime.InteropServices;
using System.Runtime.Versioning;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using PellaNia.Core.Models;

namespace PellaNia.Core.Security;

/// <summary>Authenticode 校验的结果；Signer 是签名证书的主题（"CN=…, O=…"）。</summary>
public sealed record SignatureCheck(SignatureStatus Status, string? Signer);

/// <summary>
/// 用 WinVerifyTrust 校验文件的 Authenticode 签名。非 Windows 系统无法校验，文件按无签名处理。
/// </summary>
public static class SignatureVerifier
{
    /// <summary>
    /// Action identifier passed by reference to both WinVerifyTrust calls.
    /// </summary>
    private static readonly Guid GenericVerifyV2 = new("00AAC56B-CD44-11d0-8CC2-00C04FC295EE");
    /// <summary>
    /// Compared against the int result after casting it to uint.
    /// </summary>
    private const uint TrustENoSignature = 0x800B0100;
    private const uint TrustESubjectFormUnknown = 0x800B0003;
    private const uint TrustEProviderUnknown = 0x800B0001;

    public static SignatureCheck Verify(string path)
    {
        // 文件不可读时在这里抛出，与读取身份信息的行为一致。
        using (File.OpenRead(path)) { }
        if (!OperatingSystem.IsWindows()) return new SignatureCheck(SignatureStatus.None, null);
        var code = WinVerifyTrustFile(Path.GetFullPath(path));
        // An unsigned file returning TrustENoSignature becomes None with no signer. Any other
        // nonzero code becomes Invalid but still reads the signer, so a failing signature still
        // reports a subject.
        if (code is TrustENoSignature or TrustESubjectFormUnknown or TrustEProviderUnknown)
            return new SignatureCheck(SignatureStatus.None, null);
        return new SignatureCheck(code == 0 ? SignatureStatus.Valid : SignatureStatus.Invalid, ReadSigner(path));
    }

    [SupportedOSPlatform("windows")]
    private static string? ReadSigner(string path)
    {
        try
        {
#pragma warning disable SYSLIB0057
            // CreateFromSignedFile throws CryptographicException when no certificate can be
            // extracted; that yields a null signer instead of failing Verify.
            return X509Certificate.CreateFromSignedFile(path).Subject;
#pragma warning restore SYSLIB0057
        }
        catch (CryptographicException)
        {
            return null;
        }
    }

    [SupportedOSPlatform("windows")]
    private static uint WinVerifyTrustFile(string path)
    {
        var fileInfo = new WintrustFileInfo
        {
            cbStruct = (uint)Marshal.SizeOf<WintrustFileInfo>(),
            pcwszFilePath = path,
        };
        // Both buffers stay allocated until finally, because WintrustData.pFile points into
        // filePointer across both calls.
        var filePointer = Marshal.AllocHGlobal(Marshal.SizeOf<WintrustFileInfo>());
        var dataPointer = Marshal.AllocHGlobal(Marshal.SizeOf<WintrustData>());
        try
        {
            // fDeleteOld is false since the fresh buffer holds no earlier structure to release.
            Marshal.StructureToPtr(fileInfo, filePointer, false);
            var data = new WintrustData
            {
                cbStruct = (uint)Marshal.SizeOf<WintrustData>(),
                dwUIChoice = 2, // WTD_UI_NONE
                fdwRevocationChecks = 0, // WTD_REVOKE_NONE
                dwUnionChoice = 1, // WTD_CHOICE_FILE
                pFile = filePointer,
                dwStateAction = 1, // WTD_STATEACTION_VERIFY
                dwProvFlags = 0x00000080, // WTD_REVOCATION_CHECK_NONE
            };
            Marshal.StructureToPtr(data, dataPointer, false);
            var action = GenericVerifyV2;
            var result = (uint)WinVerifyTrust(IntPtr.Zero, ref action, dataPointer);
            // 释放校验时分配的状态。
            data = Marshal.PtrToStructure<WintrustData>(dataPointer);
            data.dwStateAction = 2; // WTD_STATEACTION_CLOSE
            // The structure is reread and rewritten so the state handle stored by the verify call
            // reaches the close call.
            Marshal.StructureToPtr(data, dataPointer, true);
            // The close call's return is ignored; only the verification result is returned.
            WinVerifyTrust(IntPtr.Zero, ref action, dataPointer);
            return result;
        }
        finally
        {
            Marshal.FreeHGlobal(dataPointer);
            Marshal.FreeHGlobal(filePointer);
        }
    }

    [DllImport("wintrust.dll", CharSet = CharSet.Unicode)]
    private static extern int WinVerifyTrust(IntPtr hwnd, ref Guid pgActionID, IntPtr pWVTData);

    /// <summary>
    /// Marshalled by position, so field order and types must match the native layout; the path goes
    /// as a Unicode string.
    /// </summary>
    [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
    private struct WintrustFileInfo
    {
        public uint cbStruct;
        public string pcwszFilePath;
        public IntPtr hFile;
        public IntPtr pgKnownSubject;
    }

    /// <summary>
    /// hWVTStateData is filled by the verify call and consumed by the close call.
    /// </summary>
    [StructLayout(LayoutKind.Sequential)]
    private struct WintrustData
    {
        public uint cbStruct;
        public IntPtr pPolicyCallbackData;
        public IntPtr pSIPClientData;
        public uint dwUIChoice;
        public uint fdwRevocationChecks;
        public uint dwUnionChoice;
        public IntPtr pFile;
        public uint dwStateAction;
        public IntPtr hWVTStateData;
        public IntPtr pwszURLReference;
        public uint dwProvFlags;
        public uint dwUIContext;
        public IntPtr pSignatureSettings;
    }
}
