/*
 * Exposes exported functions of the native sharednetworkextension.dll to managed code as static
 * P/Invoke declarations, with no managed logic of its own. Text goes in as GoString values, and
 * text-like results come back as raw IntPtr pointers. Ports come back as 64-bit long values and
 * flags as bool. Every call runs straight into the native library, which holds whatever account,
 * proxy and allow-list state these functions read and change, and the declarations themselves
 * enforce no call order.
 */
using System;
using System.Runtime.InteropServices;
using IdentityService;

// Define the static class for Go functions
public static class GoFunctions
{
    /// <summary>
    /// The library is loaded on the first call to any member here, not when the class loads. A
    /// missing DLL raises DllNotFoundException and a missing export raises
    /// EntryPointNotFoundException at that call. StdCall must match the exports' convention, or the
    /// stack is left unbalanced in 32-bit processes. CharSet.Unicode governs only System.String and
    /// char parameters, and none appear in these signatures.
    /// </summary>
    [DllImport("sharednetworkextension.dll", CallingConvention = CallingConvention.StdCall, CharSet = CharSet.Unicode, EntryPoint = "Initialize")]
    public static extern void Initialize(GoString passphrase, GoString userEmail);

    [DllImport("sharednetworkextension.dll", CallingConvention = CallingConvention.StdCall, CharSet = CharSet.Unicode, EntryPoint = "StartProxy")]
    public static extern void StartProxy();

    [DllImport("sharednetworkextension.dll", CallingConvention = CallingConvention.StdCall, CharSet = CharSet.Unicode, EntryPoint = "RestartProxy")]
    public static extern void RestartProxy();

    /// <summary>
    /// Both port getters return a 64-bit long, so a caller that needs an int port must narrow it
    /// itself.
    /// </summary>
    [DllImport("sharednetworkextension.dll", CallingConvention = CallingConvention.StdCall, CharSet = CharSet.Unicode, EntryPoint = "GetProxyPort")]
    public static extern long GetProxyPort();

    [DllImport("sharednetworkextension.dll", CallingConvention = CallingConvention.StdCall, CharSet = CharSet.Unicode, EntryPoint = "GetActualProxyPort")]
    public static extern long GetActualProxyPort();

    /// <summary>
    /// Each IntPtr result points into native memory. Nothing in these declarations records its
    /// length or encoding, or frees it, so callers must know both from the native side before
    /// reading it.
    /// </summary>
    [DllImport("sharednetworkextension.dll", CallingConvention = CallingConvention.StdCall, CharSet = CharSet.Unicode, EntryPoint = "GetSignInOptions")]
    public static extern IntPtr GetSignInOptions();

    [DllImport("sharednetworkextension.dll", CallingConvention = CallingConvention.StdCall, CharSet = CharSet.Unicode, EntryPoint = "GetSAMLServiceProviderURL")]
    public static extern IntPtr GetSAMLServiceProviderURL();

    [DllImport("sharednetworkextension.dll", CallingConvention = CallingConvention.StdCall, CharSet = CharSet.Unicode, EntryPoint = "GetUserEmailAddress")]
    public static extern IntPtr GetUserEmailAddress();

    [DllImport("sharednetworkextension.dll", CallingConvention = CallingConvention.StdCall, CharSet = CharSet.Unicode, EntryPoint = "GetUserAuth")]
    public static extern IntPtr GetUserAuth();

    [DllImport("sharednetworkextension.dll", CallingConvention = CallingConvention.StdCall, CharSet = CharSet.Unicode, EntryPoint = "GetUUID")]
    public static extern IntPtr GetUUID();

    /// <summary>
    /// A bool return without MarshalAs is marshaled as a 4-byte Win32 BOOL, where any nonzero value
    /// reads as true. This differs from the 1-byte I1 form used for the bool parameters further
    /// down.
    /// </summary>
    [DllImport("sharednetworkextension.dll", CallingConvention = CallingConvention.StdCall, CharSet = CharSet.Unicode, EntryPoint = "HasCurrentAccount")]
    public static extern bool HasCurrentAccount();

    /// <summary>
    /// Each setter passes its GoString by value and returns void, so the managed side gets no
    /// signal of success or failure.
    /// </summary>
    [DllImport("sharednetworkextension.dll", CallingConvention = CallingConvention.StdCall, CharSet = CharSet.Unicode, EntryPoint = "SetUserEmailAddress")]
    public static extern void SetUserEmailAddress(GoString userEmail);

    [DllImport("sharednetworkextension.dll", CallingConvention = CallingConvention.StdCall, CharSet = CharSet.Unicode, EntryPoint = "SetUserName")]
    public static extern void SetUserName(GoString userName);

    [DllImport("sharednetworkextension.dll", CallingConvention = CallingConvention.StdCall, CharSet = CharSet.Unicode, EntryPoint = "SetCurrentSAMLKey")]
    public static extern void SetCurrentSAMLKey(GoString samlKey);

    [DllImport("sharednetworkextension.dll", CallingConvention = CallingConvention.StdCall, CharSet = CharSet.Unicode, EntryPoint = "SetLicenseTag")]
    public static extern void SetLicenseTag(GoString licenseTag);

    [DllImport("sharednetworkextension.dll", CallingConvention = CallingConvention.StdCall, CharSet = CharSet.Unicode, EntryPoint = "SignOut")]
    public static extern void SignOut();

    [DllImport("sharednetworkextension.dll", CallingConvention = CallingConvention.StdCall, CharSet = CharSet.Unicode, EntryPoint = "SetPreferredProxyPort")]
    public static extern void SetPreferredProxyPort(GoString preferredProxyPort);

    /// <summary>
    /// This export and AddAllowedExecutablePathWithChildInheritance share an identical managed
    /// signature and differ only in the native entry point they reach.
    /// </summary>
    [DllImport("sharednetworkextension.dll", CallingConvention = CallingConvention.StdCall, CharSet = CharSet.Unicode, EntryPoint = "AddAllowedExecutablePath")]
    public static extern void AddAllowedExecutablePath(GoString executablePath);

    [DllImport("sharednetworkextension.dll", CallingConvention = CallingConvention.StdCall, CharSet = CharSet.Unicode, EntryPoint = "AddAllowedExecutablePathWithChildInheritance")]
    public static extern void AddAllowedExecutablePathWithChildInheritance(GoString executablePath);

    /// <summary>
    /// AddAllowedHost and AddForcedHost each take one host per call, so several hosts need repeated
    /// calls.
    /// </summary>
    [DllImport("sharednetworkextension.dll", CallingConvention = CallingConvention.StdCall, CharSet = CharSet.Unicode, EntryPoint = "AddAllowedHost")]
    public static extern void AddAllowedHost(GoString host);

    [DllImport("sharednetworkextension.dll", CallingConvention = CallingConvention.StdCall, CharSet = CharSet.Unicode, EntryPoint = "AddForcedHost")]
    public static extern void AddForcedHost(GoString host);

    /// <summary>
    /// StoreCA returns a pointer like the getters above, so its outcome has to be read from native
    /// memory rather than from a bool or an exception.
    /// </summary>
    [DllImport("sharednetworkextension.dll", CallingConvention = CallingConvention.StdCall, CharSet = CharSet.Unicode, EntryPoint = "StoreCA")]
    public static extern IntPtr StoreCA();

    /// <summary>
    /// These four teacher-related flags use the default 4-byte BOOL return marshaling.
    /// </summary>
    [DllImport("sharednetworkextension.dll", CallingConvention = CallingConvention.StdCall, CharSet = CharSet.Unicode, EntryPoint = "IsTeacherSupportedExport")]
    public static extern bool IsTeacherSupportedExport();

    [DllImport("sharednetworkextension.dll", CallingConvention = CallingConvention.StdCall, CharSet = CharSet.Unicode, EntryPoint = "GetTeacherLicensedAndEnabled")]
    public static extern bool GetTeacherLicensedAndEnabled();

    [DllImport("sharednetworkextension.dll", CallingConvention = CallingConvention.StdCall, CharSet = CharSet.Unicode, EntryPoint = "GetAllowActiveSessionStatus")]
    public static extern bool GetAllowActiveSessionStatus();

    [DllImport("sharednetworkextension.dll", CallingConvention = CallingConvention.StdCall, CharSet = CharSet.Unicode, EntryPoint = "GetTeacherMonitoringRestricted")]
    public static extern bool GetTeacherMonitoringRestricted();

    /// <summary>
    /// Level and message travel as two separate GoString values. The declaration places no limit on
    /// which level strings are accepted.
    /// </summary>
    [DllImport("sharednetworkextension.dll", CallingConvention = CallingConvention.StdCall, CharSet = CharSet.Unicode, EntryPoint = "Log")]
    public static extern void Log(GoString level, GoString message);

    [DllImport("sharednetworkextension.dll", CallingConvention = CallingConvention.StdCall, CharSet = CharSet.Unicode, EntryPoint = "GetCurrentSAMLKey")]
    public static extern IntPtr GetCurrentSAMLKey();

    /// <summary>
    /// MarshalAs(UnmanagedType.I1) sends the flag as a single byte, 0 for false and 1 for true,
    /// instead of the 4-byte default.
    /// </summary>
    [DllImport("sharednetworkextension.dll", CallingConvention = CallingConvention.StdCall, CharSet = CharSet.Unicode, EntryPoint = "SetAllowedWinHTTP")]
    public static extern void SetAllowedWinHTTP([MarshalAs(UnmanagedType.I1)] bool allowedWinHTTP);

    [DllImport("sharednetworkextension.dll", CallingConvention = CallingConvention.StdCall, CharSet = CharSet.Unicode, EntryPoint = "SetUpstreamProxyPACURL")]
    public static extern void SetUpstreamProxyPACURL(GoString url);

    /// <summary>
    /// SetUpstreamProxy and SetUpstreamProxyPACURL both take a single GoString url and differ only
    /// in their native entry point.
    /// </summary>
    [DllImport("sharednetworkextension.dll", CallingConvention = CallingConvention.StdCall, CharSet = CharSet.Unicode, EntryPoint = "SetUpstreamProxy")]
    public static extern void SetUpstreamProxy(GoString url);

    /// <summary>
    /// Like SetAllowedWinHTTP, this flag is marshaled as one byte through UnmanagedType.I1.
    /// </summary>
    [DllImport("sharednetworkextension.dll", CallingConvention = CallingConvention.StdCall, CharSet = CharSet.Unicode, EntryPoint = "SetEventLogEnabled")]
    public static extern void SetEventLogEnabled([MarshalAs(UnmanagedType.I1)] bool eventLogEnabled);
}
