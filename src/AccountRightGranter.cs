namespace PowerShellRunner
{
    using System;
    using System.Runtime.InteropServices;
    using System.Text;

    /// <summary>
    /// This class grants a user right (such as "SeInteractiveLogonRight") to a specific account.
    /// </summary>
    internal class AccountRightGranter
    {
        #region Structs, Enums, Constants

        /// <summary>
        /// LSA Object Attributes.
        /// </summary>
        private struct ObjectAttributes
        {
            /// <summary>
            /// The Length.
            /// </summary>
            public int Length;

            /// <summary>
            /// The Root Directory.
            /// </summary>
            public IntPtr RootDirectory;

            /// <summary>
            /// The Object Name.
            /// </summary>
            public readonly LsaUnicodeString ObjectName;

            /// <summary>
            /// The Attributes.
            /// </summary>
            public uint Attributes;

            /// <summary>
            /// The Security Descriptor.
            /// </summary>
            public IntPtr SecurityDescriptor;

            /// <summary>
            /// The Security QoS.
            /// </summary>
            public IntPtr SecurityQualityOfService;
        }

        /// <summary>
        /// Lsa String Structure.
        /// </summary>
        private struct LsaUnicodeString
        {
            /// <summary>
            /// The Length.
            /// </summary>
            public ushort Length;

            /// <summary>
            /// The Maximum Length.
            /// </summary>
            public ushort MaximumLength;

            /// <summary>
            /// The Buffer.
            /// </summary>
            public IntPtr Buffer;
        }

        /// <summary>
        /// Policy Access Right.
        /// </summary>
        private enum PolicyAccessRights : long
        {
            /// <summary>
            /// The Policy View Local Information.
            /// </summary>
            ViewLocalInformation = 0x00000001L,

            /// <summary>
            /// The Policy View Audit Information.
            /// </summary>
            ViewAuditInformation = 0x00000002L,

            /// <summary>
            /// The Get Private Information.
            /// </summary>
            GetPrivateInformation = 0x00000004L,

            /// <summary>
            /// The Trust Admin.
            /// </summary>
            TrustAdmin = 0x00000008L,

            /// <summary>
            /// The Create Account.
            /// </summary>
            CreateAccount = 0x00000010L,

            /// <summary>
            /// The Create Secret.
            /// </summary>
            CreateSecret = 0x00000020L,

            /// <summary>
            /// The Create Privilege.
            /// </summary>
            CreatePrivilege = 0x00000040L,

            /// <summary>
            /// The Set Default Quota Limits.
            /// </summary>
            SetDefaultQuotaLimits = 0x00000080L,

            /// <summary>
            /// The Change Audit Requirements.
            /// </summary>
            SetAuditRequirements = 0x00000100L,

            /// <summary>
            /// The Administer Audit Log.
            /// </summary>
            AuditLogAdmin = 0x00000200L,

            /// <summary>
            /// The Server Admin.
            /// </summary>
            ServerAdmin = 0x00000400L,

            /// <summary>
            /// The Lookup Names.
            /// </summary>
            LookupNames = 0x00000800L,

            /// <summary>
            /// The Notification.
            /// </summary>
            Notification = 0x00001000L,
        }
        #endregion

        #region Dll Imports
        /// <summary>
        /// The LsaOpenPolicy method.
        /// </summary>
        /// <param name="systemName">The System Name.</param>
        /// <param name="objectAttributes">The Object Attributes.</param>
        /// <param name="desiredAccess">The Desired Access.</param>
        /// <param name="policyHandle">The Policy Handle.</param>
        /// <returns>The U32</returns>
        [DllImport("advapi32.dll", EntryPoint = "LsaOpenPolicy", PreserveSig = true)]
        private static extern uint LsaOpenPolicy(
            ref LsaUnicodeString systemName, 
            ref ObjectAttributes objectAttributes, 
            int desiredAccess, 
            out IntPtr policyHandle);

        /// <summary>
        /// The LsaAddAccountRights method.
        /// </summary>
        /// <param name="policyHandle">The Policy Handle.</param>
        /// <param name="accountSid">The Sid.</param>
        /// <param name="userRights">The User Rights.</param>
        /// <param name="countOfRights">The Count.</param>
        /// <returns>Output as uint</returns>
        [DllImport("advapi32.dll", EntryPoint = "LsaAddAccountRights", SetLastError = true, PreserveSig = true)]
        private static extern uint LsaAddAccountRights(
            IntPtr policyHandle, 
            IntPtr accountSid,
            LsaUnicodeString[] userRights,
            uint countOfRights);

        /// <summary>
        /// The FreeSid method.
        /// </summary>
        /// <param name="sid">The Sid.</param>
        [DllImport("advapi32", EntryPoint = "FreeSid", PreserveSig = true)]
        public static extern void FreeSid(IntPtr sid);

        /// <summary>
        /// The LookupAccountName method.
        /// </summary>
        /// <param name="systemName">The System Name.</param>
        /// <param name="accountName">The Account Name.</param>
        /// <param name="sid">The Sid.</param>
        /// <param name="sidLength">The Sid length.</param>
        /// <param name="domainName">The Domain Name.</param>
        /// <param name="domainNameLength">The Domain Name Length.</param>
        /// <param name="use">The Use.</param>
        /// <returns>Output as bool</returns>
        [DllImport("advapi32.dll", EntryPoint = "LookupAccountName", CharSet = CharSet.Auto, SetLastError = true, PreserveSig = true)]
        private static extern bool LookupAccountName(
            string systemName,
            string accountName,
            IntPtr sid,
            ref int sidLength,
            StringBuilder domainName,
            ref int domainNameLength,
            ref int use);

        /// <summary>
        /// The IsValidSid method.
        /// </summary>
        /// <param name="sid">The Sid.</param>
        /// <returns>Output as bool</returns>
        [DllImport("advapi32.dll", EntryPoint = "IsValidSid", PreserveSig = true)]
        private static extern bool IsValidSid(IntPtr sid);

        /// <summary>
        /// The LsaClose method.
        /// </summary>
        /// <param name="objectHandle">The Object Handle.</param>
        /// <returns>Output as long</returns>
        [DllImport("advapi32.dll", EntryPoint = "LsaClose", PreserveSig = true)]
        private static extern long LsaClose(IntPtr objectHandle);

        /// <summary>
        /// The GetLastError method.
        /// </summary>
        /// <returns>Output as int</returns>
        [DllImport("kernel32.dll", EntryPoint = "GetLastError")]
        private static extern int GetLastError();

        /// <summary>
        /// The LsaNtStatusToWinError method.
        /// </summary>
        /// <param name="status">The Status.</param>
        /// <returns>Output as uint</returns>
        [DllImport("advapi32.dll", EntryPoint = "LsaNtStatusToWinError")]
        private static extern uint LsaNtStatusToWinError(uint status);
        #endregion

        /// <summary>
        /// This method assigns the given user right to an account.
        /// </summary>
        /// <param name="accountName">Give the Account Name.</param>
        /// <param name="userRight">Give the any one of the user right.</param>
        /// <returns>Returns Error Code</returns>
        internal long GrantAccountRight(string accountName, string userRight)
        {
            long Err = 0;
            IntPtr Sid = IntPtr.Zero;
            int cbSid = 0;
            StringBuilder domainName = new StringBuilder();
            int domainNameLength = 0;
            int use = 0;

            // The first call, with a zero-length buffer, only reports the sizes needed in cbSid
            // and domainNameLength; its result is expected to be false.
            LookupAccountName(string.Empty, accountName, Sid, ref cbSid, domainName, ref domainNameLength, ref use);
            domainName = new StringBuilder(domainNameLength);
            // The SID comes from AllocHGlobal, so the cleanup below frees it with FreeHGlobal.
            Sid = Marshal.AllocHGlobal(cbSid);
            bool lookupResult = LookupAccountName(string.Empty, accountName, Sid, ref cbSid, domainName, ref domainNameLength, ref use);
            // Read at once: the Console calls below are imports that record a last error of their own.
            int lookupError = Marshal.GetLastWin32Error();

            Console.WriteLine("LookupAccountName result = " + lookupResult);
            // A failed lookup leaves the buffer unfilled, so IsValidSid is asked only after a success.
            Console.WriteLine("IsValidSid: " + (lookupResult && IsValidSid(Sid)));
            Console.WriteLine("LookupAccountName domainName: " + domainName);

            if (!lookupResult)
            {
                Err = lookupError;
                Console.WriteLine("LookupAccountName failed: " + Err);
            }
            else
            {
                // A zeroed systemName with a null buffer opens the policy on the local computer.
                LsaUnicodeString systemName = new LsaUnicodeString();
                // Requests every policy access bit listed in PolicyAccessRights (0x0001 through
                // 0x1000 combined give 0x1fff), so the caller needs administrative rights.
                var desiredAccess = 0x00001fff;

                IntPtr policyHandle = IntPtr.Zero;

                ObjectAttributes objectAttributes = new ObjectAttributes();
                // The LSA ignores the object attributes, but the structure still has to be passed,
                // zeroed.
                objectAttributes.Length = 0;
                objectAttributes.RootDirectory = IntPtr.Zero;
                objectAttributes.Attributes = 0;
                objectAttributes.SecurityDescriptor = IntPtr.Zero;
                objectAttributes.SecurityQualityOfService = IntPtr.Zero;

                // LsaOpenPolicy returns an NTSTATUS; it is converted so that Err always holds a
                // Win32 code, with 0 meaning success.
                Err = LsaNtStatusToWinError(LsaOpenPolicy(ref systemName, ref objectAttributes, desiredAccess, out policyHandle));

                if (Err != 0)
                {
                    Console.WriteLine("OpenPolicy failed: " + Err);
                }
                else
                {
                    LsaUnicodeString[] userRights = new LsaUnicodeString[1];
                    userRights[0] = new LsaUnicodeString();
                    userRights[0].Buffer = Marshal.StringToHGlobalUni(userRight);
                    // LSA string lengths are in bytes without the terminator. A 20 character right
                    // name gives Length 40 and MaximumLength 42. Names longer than 32766
                    // characters overflow ushort.
                    userRights[0].Length = (ushort)(userRight.Length * 2);
                    userRights[0].MaximumLength = (ushort)((userRight.Length + 1) * 2);

                    Err = LsaNtStatusToWinError(LsaAddAccountRights(policyHandle, Sid, userRights, 1));
                    Marshal.FreeHGlobal(userRights[0].Buffer);
                    if (Err != 0)
                    {
                        Console.WriteLine("LsaAddAccountRights failed: " + Err);
                    }

                    // The handle is closed only when the open succeeded, because policyHandle is
                    // set only in that case.
                    LsaClose(policyHandle);
                }
            }

            // The sid that was allocated is freed whether or not the lookup succeeded.
            Marshal.FreeHGlobal(Sid);

            // Returns 0 on success, otherwise the Win32 error from whichever step failed first.
            return Err;
        }
    }
}
