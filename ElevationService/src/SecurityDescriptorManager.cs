using System;
using System.Diagnostics;
using System.Runtime.InteropServices;

namespace ElevationService
{
    /// <summary>
    ///     Manages security descriptor creation for process protection
    /// </summary>
    internal class SecurityDescriptorManager
    {
        /// <summary>
        /// A single Logger is shared, so messages from here land in the same file as the rest of
        /// the service.
        /// </summary>
        public SecurityDescriptorManager(Logger logger)
        {
            this.logger = logger;
        }

        /// <summary>
        ///     Creates a protected set of security attributes for process creation
        /// </summary>
        public (SECURITY_ATTRIBUTES Attributes, ProcessSecurityDescriptor Descriptor)? CreateProtectedSecurityAttributes()
        {
            try
            {
                var secDesc = new ProcessSecurityDescriptor();

                // Failure is reported by both return value and exception.
                // CreateProtectionDescriptor throws on every failure it detects, so most errors
                // reach the catch below rather than this branch.
                if (!secDesc.CreateProtectionDescriptor())
                {
                    logger.Log("Failed to create Security Descriptor for process protection");
                    EventLogger.WriteToEventLog("Failed to create Security Descriptor for process protection",
                        EventLogEntryType.Warning, EventLogMessageId.ProtectProcess);
                    // The descriptor owns unmanaged SIDs, the ACL and the security descriptor, so
                    // it must be freed here before returning.
                    secDesc.Dispose();
                    // default for a nullable tuple is null, and callers must treat null as "no
                    // protection available".
                    return default; // failed to create security attributes
                }

                // The pointer stays valid only while secDesc is undisposed. That is why secDesc is
                // returned alongside the attributes: the caller owns it and must keep it alive
                // until the process is created.
                var absSD = secDesc.GetAbsoluteDescriptor();

                // nLength must equal the marshalled struct size or the Win32 call rejects the
                // attributes. bInheritHandle is false so the handle is not passed on to child
                // processes.
                return (new SECURITY_ATTRIBUTES
                {
                    nLength = Marshal.SizeOf(typeof(SECURITY_ATTRIBUTES)),
                    lpSecurityDescriptor = absSD,
                    bInheritHandle = false
                }, secDesc);
            }
            catch (Exception ex)
            {
                logger.Log("Exception creating protected security attributes: " + ex.Message);
                EventLogger.WriteToEventLog("Exception creating protected security attributes: " + ex.Message,
                    ex, EventLogEntryType.Error, EventLogMessageId.ProtectProcess);
                // Callers get null on any exception, the same as the explicit failure path, so
                // they need only one check.
                return default;
            }
        }

        /// <summary>
        ///     Manages the lifecycle of a process Security Descriptor and its ACLs
        ///     Creates a protection descriptor that:
        ///     1. Denies most process access rights to standard Users
        ///     2. Allows full access to Administrators
        ///     3. Allows full access to SYSTEM
        ///     Implements IDisposable to properly clean up unmanaged resources
        /// </summary>
        public sealed class ProcessSecurityDescriptor : IDisposable
        {
            /// <summary>
            ///     Creates a protection descriptor with specific access controls
            /// </summary>
            public bool CreateProtectionDescriptor()
            {
                // All three SIDs must be resolved before the ACL is built. If any of them fails,
                // the catch below disposes whatever has already been allocated.
                try
                {
                    // Get well-known SIDs
                    _usersSid = GetWellKnownSidPtr(WinBuiltinUsersSid);
                    if (_usersSid == IntPtr.Zero)
                    {
                        throw new InvalidOperationException("Failed to get Users SID");
                    }

                    _adminsSid = GetWellKnownSidPtr(WinBuiltinAdministratorsSid);
                    if (_adminsSid == IntPtr.Zero)
                    {
                        throw new InvalidOperationException("Failed to get Administrators SID");
                    }

                    _systemSid = GetWellKnownSidPtr(WinLocalSystemSid);
                    if (_systemSid == IntPtr.Zero)
                    {
                        throw new InvalidOperationException("Failed to get SYSTEM SID");
                    }

                    // Allocate and initialize ACL (buffer is this size because it needs to fit 3 seperete
                    // SIDs inside of it, the actual size of the ACL structure is 8 bytes + however many SID it contains)
                    _acl = LocalAlloc(0, ACL_SIZE);
                    if (_acl == IntPtr.Zero)
                    {
                        throw new InvalidOperationException(
                            $"Failed to allocate memory for ACL. Error: {Marshal.GetLastWin32Error()}");
                    }

                    // InitializeAcl only writes an empty ACL header. The ACEs added next must fit
                    // in the remaining bytes or the Add calls fail.
                    if (!InitializeAcl(_acl, ACL_SIZE, ACL_REVISION))
                    {
                        throw new InvalidOperationException(
                            $"Failed to initialize ACL. Error: {Marshal.GetLastWin32Error()}");
                    }

                    // Add allowed ACEs for System
                    if (!AddAccessAllowedAce(_acl, ACL_REVISION, PROCESS_ALL_ACCESS, _systemSid))
                    {
                        throw new InvalidOperationException(
                            $"Failed to add allow ACE for SYSTEM. Error: {Marshal.GetLastWin32Error()}");
                    }

                    // Add allowed ACEs for Administrators
                    if (!AddAccessAllowedAce(_acl, ACL_REVISION, PROCESS_ALL_ACCESS, _adminsSid))
                    {
                        throw new InvalidOperationException(
                            $"Failed to add allow ACE for Administrators. Error: {Marshal.GetLastWin32Error()}");
                    }

                    // Add denied ACE for standard users (this ACE type denies certain access rights)
                    if (!AddAccessDeniedAce(_acl, ACL_REVISION, DENIED_ACCESS_RIGHTS, _usersSid))
                    {
                        // The deny ACE is added after the allow ACEs on purpose. Windows checks ACEs
                        // in order, and Administrators and SYSTEM are members of Users too, so a
                        // deny placed first would deny them as well.
                        throw new InvalidOperationException(
                            $"Failed to add deny ACE for Users. Error: {Marshal.GetLastWin32Error()}");
                    }

                    // Allocate and initialize security descriptor
                    _securityDescriptor = LocalAlloc(0, (uint)Marshal.SizeOf(typeof(SECURITY_DESCRIPTOR)));
                    // The descriptor buffer is sized from the managed SECURITY_DESCRIPTOR layout,
                    // which has the absolute format with pointer fields. Its size therefore
                    // depends on pointer width.
                    if (_securityDescriptor == IntPtr.Zero)
                    {
                        throw new InvalidOperationException("Failed to allocate memory for security descriptor");
                    }

                    if (!InitializeSecurityDescriptor(_securityDescriptor, SECURITY_DESCRIPTOR_REVISION))
                    {
                        throw new InvalidOperationException(
                            $"Failed to initialize security descriptor. Error: {Marshal.GetLastWin32Error()}");
                    }

                    // bDaclPresent is true with a non-null ACL. Only the listed ACEs apply, and
                    // anyone not matched is denied.
                    if (!SetSecurityDescriptorDacl(_securityDescriptor, true, _acl, false))
                    {
                        throw new InvalidOperationException(
                            $"Failed to set DACL in security descriptor. Error: {Marshal.GetLastWin32Error()}");
                    }

                    return true;
                }
                catch (Exception ex)
                {
                    // Partial allocations are freed before rethrowing, which leaves this instance
                    // disposed and unusable.
                    Dispose();
                    throw new InvalidOperationException(
                        $"ProcessSecurityDescriptor.CreateProtectionDescriptor failed: {ex.Message}", ex);
                }
            }

            /// <summary>
            ///     Gets the security descriptor that denies access to most users other than Administrators and SYSTEM
            /// </summary>
            /// <returns>A pinter to the absolute Windows SECURITY_DESCRIPTOR</returns>
            public IntPtr GetAbsoluteDescriptor()
            {
                // This is null until CreateProtectionDescriptor succeeds, and again after Dispose.
                if (_securityDescriptor == IntPtr.Zero)
                {
                    throw new InvalidOperationException("Security descriptor has not been created");
                }

                return _securityDescriptor;
            }

            /// <summary>
            ///     Gets a SID pointer for a well-known SID type
            /// </summary>
            private static IntPtr GetWellKnownSidPtr(int wellKnownSidType)
            {
                // A size of zero makes the first call report the needed size in cbSid.
                uint cbSid = 0;

                // First call to get required buffer size
                if (!CreateWellKnownSid(wellKnownSidType, IntPtr.Zero, IntPtr.Zero, ref cbSid))
                {
                    var error = Marshal.GetLastWin32Error();
                    // 122 is the expected result of the sizing call. Any other error means the SID
                    // type itself cannot be created.
                    if (error != 122) // ERROR_INSUFFICIENT_BUFFER
                    {
                        throw new InvalidOperationException(
                            $"Failed to get SID size for type {wellKnownSidType}. Error: {error}");
                    }
                }

                // Allocate buffer for SID
                var sid = LocalAlloc(0, cbSid);
                if (sid == IntPtr.Zero)
                {
                    throw new InvalidOperationException(
                        $"Failed to allocate memory for SID type {wellKnownSidType}");
                }

                // Get the SID
                if (!CreateWellKnownSid(wellKnownSidType, IntPtr.Zero, sid, ref cbSid))
                {
                    // Freed here because the caller never receives this pointer on failure.
                    LocalFree(sid);
                    throw new InvalidOperationException(
                        $"Failed to get well-known SID type {wellKnownSidType}. Error: {Marshal.GetLastWin32Error()}");
                }

                return sid;
            }

            /// <summary>
            ///     Releases all resources used by this ProcessSecurityDescriptor
            /// </summary>
            public void Dispose()
            {
                // The _disposed flag and the zeroed pointers make repeated Dispose calls harmless.
                // This matters because the failure path disposes and the owner may dispose again.
                if (!_disposed)
                {
                    if (_usersSid != IntPtr.Zero)
                    {
                        LocalFree(_usersSid);
                        _usersSid = IntPtr.Zero;
                    }

                    if (_adminsSid != IntPtr.Zero)
                    {
                        LocalFree(_adminsSid);
                        _adminsSid = IntPtr.Zero;
                    }

                    if (_systemSid != IntPtr.Zero)
                    {
                        LocalFree(_systemSid);
                        _systemSid = IntPtr.Zero;
                    }

                    if (_acl != IntPtr.Zero)
                    {
                        LocalFree(_acl);
                        _acl = IntPtr.Zero;
                    }

                    // The descriptor points at _acl, so all of them are freed together and none
                    // may be used after this.
                    if (_securityDescriptor != IntPtr.Zero)
                    {
                        LocalFree(_securityDescriptor);
                        _securityDescriptor = IntPtr.Zero;
                    }

                    _disposed = true;
                }
            }

            private bool _disposed;

            // Handles for the various security structures we create and use
            private IntPtr _securityDescriptor = IntPtr.Zero;
            private IntPtr _acl = IntPtr.Zero;
            private IntPtr _usersSid = IntPtr.Zero;
            private IntPtr _adminsSid = IntPtr.Zero;
            private IntPtr _systemSid = IntPtr.Zero;
        }

        // Win32 Access Rights, grouped by category
        // Process-specific access rights - granular permissions for different operations
        private const uint PROCESS_TERMINATE = 0x0001; // Required to terminate a process
        private const uint PROCESS_CREATE_THREAD = 0x0002; // Required to create a thread
        private const uint PROCESS_SET_SESSIONID = 0x0004; // Required to set process session ID
        private const uint PROCESS_VM_OPERATION = 0x0008; // Required to perform an operation on VM
        private const uint PROCESS_VM_READ = 0x0010; // Required to read from VM
        private const uint PROCESS_VM_WRITE = 0x0020; // Required to write to VM
        private const uint PROCESS_DUP_HANDLE = 0x0040; // Required to duplicate a handle
        private const uint PROCESS_CREATE_PROCESS = 0x0080; // Required to create a process
        private const uint PROCESS_SET_QUOTA = 0x0100; // Required to set memory limits
        private const uint PROCESS_SET_INFORMATION = 0x0200; // Required to set process info
        private const uint PROCESS_QUERY_INFORMATION = 0x0400; // Required to query process info
        private const uint PROCESS_SUSPEND_RESUME = 0x0800; // Required to suspend/resume process
        /// <summary>
        /// This evaluates to 0x001F0FFF: standard rights, SYNCHRONIZE and all twelve
        /// process-specific bits.
        /// </summary>
        private const uint PROCESS_ALL_ACCESS = 0x000F0000 | 0x00100000 | 0xFFF; // All possible process access rights

        // Process access rights denied to standard users
        private const uint DENIED_ACCESS_RIGHTS = PROCESS_TERMINATE | PROCESS_CREATE_THREAD | PROCESS_VM_OPERATION |
                                                  PROCESS_VM_READ | PROCESS_VM_WRITE | PROCESS_DUP_HANDLE | PROCESS_CREATE_PROCESS |
                                                  PROCESS_SET_QUOTA | PROCESS_SET_INFORMATION | PROCESS_QUERY_INFORMATION | PROCESS_SUSPEND_RESUME; // All process-specific rights except PROCESS_SET_SESSIONID

        // Win32 Security Constants - Constants used in Windows security descriptor and SID handling
        private const int ACL_REVISION = 2; // ACL revision level for Access Control Lists
        private const int SECURITY_DESCRIPTOR_REVISION = 1; // Basic security descriptor format revision
        private const int ACL_SIZE = 1024; // Bytes allocated for the ACL and its three ACEs

        // Well-known SID types used for identifying common Windows principals/groups
        private const int WinBuiltinUsersSid = 27; // Local Users group
        /// <summary>
        /// These numbers are WELL_KNOWN_SID_TYPE enum values passed straight to CreateWellKnownSid,
        /// so they must match that enum.
        /// </summary>
        private const int WinBuiltinAdministratorsSid = 26; // Local Administrators group
        private const int WinLocalSystemSid = 22; // Local System account

        /// <summary>
        ///     The SECURITY_ATTRIBUTES structure contains the security descriptor for an object and specifies whether
        ///     the handle retrieved by specifying this structure is inheritable. This structure provides security settings
        ///     for objects created by various Windows functions, including pipes.
        /// </summary>
        [StructLayout(LayoutKind.Sequential)]
        public struct SECURITY_ATTRIBUTES
        {
            /// <summary>
            ///     The size, in bytes, of this structure. Set this value to the size of the SECURITY_ATTRIBUTES structure
            /// </summary>
            public int nLength;

            /// <summary>
            ///     A pointer to a SECURITY_DESCRIPTOR structure that controls access to the object.
            ///     If the value of this member is NULL, the object is assigned the default security
            ///     descriptor associated with the access token of the calling process.
            /// </summary>
            public IntPtr lpSecurityDescriptor;

            /// <summary>
            ///     A value that specifies whether the returned handle is inherited when a new process is created.
            ///     If this member is TRUE, the new process inherits the handle.
            ///     If this member is FALSE, the new process does not inherit the handle.
            /// </summary>
            public bool bInheritHandle;
        }

        /// <summary>
        ///     The SECURITY_DESCRIPTOR structure contains the security descriptor associated with a securable object.
        ///     A security descriptor controls access to a securable object.
        /// </summary>
        private struct SECURITY_DESCRIPTOR
        {
            /// <summary>A numeric value specifying the revision level of the security descriptor.</summary>
            public byte Revision;

            /// <summary>Currently unused.</summary>
            public byte Sbz1;

            /// <summary>Control flags that specify specific properties of the security descriptor.</summary>
            public ushort Control;

            /// <summary>A pointer to the SID structure for the owner of the object.</summary>
            public IntPtr Owner;

            /// <summary>A pointer to the SID structure for the primary group of the object.</summary>
            public IntPtr Group;

            /// <summary>A pointer to the System Access Control List (SACL) of the object.</summary>
            public IntPtr Sacl;

            /// <summary>A pointer to the Discretionary Access Control List (DACL) of the object.</summary>
            public IntPtr Dacl;
        }

        /// <summary>
        ///     Initializes an ACL (Access Control List) structure
        /// </summary>
        /// <param name="pAcl">Pointer to ACL structure to initialize</param>
        /// <param name="nAclLength">Length of the ACL buffer</param>
        /// <param name="dwAclRevision">Revision level of the ACL</param>
        /// <returns>True if successful, false otherwise</returns>
        [DllImport("advapi32.dll", SetLastError = true)]
        private static extern bool InitializeAcl(IntPtr pAcl, int nAclLength, int dwAclRevision);

        /// <summary>
        ///     Adds an access-denied ACE (Access Control Entry) to an ACL
        /// </summary>
        [DllImport("advapi32.dll", SetLastError = true)]
        private static extern bool AddAccessDeniedAce(IntPtr pAcl, int dwAceRevision, uint dwAccessMask, IntPtr pSid);

        /// <summary>
        ///     Adds an access-allowed ACE (Access Control Entry) to an ACL
        /// </summary>
        [DllImport("advapi32.dll", SetLastError = true)]
        private static extern bool AddAccessAllowedAce(IntPtr pAcl, int dwAceRevision, uint dwAccessMask, IntPtr pSid);

        /// <summary>
        ///     Initializes a security descriptor
        /// </summary>
        [DllImport("advapi32.dll", SetLastError = true)]
        private static extern bool InitializeSecurityDescriptor(IntPtr pSecurityDescriptor, int dwRevision);

        /// <summary>
        ///     Sets the DACL (Discretionary Access Control List) in a security descriptor
        /// </summary>
        [DllImport("advapi32.dll", SetLastError = true)]
        private static extern bool SetSecurityDescriptorDacl(IntPtr pSecurityDescriptor, bool bDaclPresent, IntPtr pDacl,
            bool bDaclDefaulted);

        /// <summary>
        ///     Retrieves a SID (Security Identifier) for a well-known SID type
        /// </summary>
        [DllImport("advapi32.dll", SetLastError = true, CharSet = CharSet.Unicode)]
        private static extern bool CreateWellKnownSid(int WellKnownSidType, IntPtr DomainSid, IntPtr pSid, ref uint cbSid);

        /// <summary>
        ///     Frees local memory allocated with LocalAlloc
        /// </summary>
        [DllImport("kernel32.dll", SetLastError = true)]
        private static extern IntPtr LocalFree(IntPtr hMem);

        /// <summary>
        ///     Allocates local memory
        /// </summary>
        [DllImport("kernel32.dll", SetLastError = true)]
        private static extern IntPtr LocalAlloc(uint uFlags, uint uBytes);

        /// <summary>
        /// Logger object for since you can't do println debugging
        /// </summary>
        private readonly Logger logger;
    }
}
