using System;
using System.ComponentModel;
using System.Runtime.InteropServices;
using System.Security.Principal;

namespace FTP2Web
{
    /// <summary>
    /// Logs an account on and impersonates it until disposed
    /// </summary>
    public class Impersonator : IDisposable
    {
        #region Constructor

        /// <summary>
        /// Logs the account on and starts impersonating it
        /// </summary>
        /// <param name="userName">The account name</param>
        /// <param name="domain">The domain of the account, null for the local machine</param>
        /// <param name="password">The password of the account</param>
        public Impersonator(string userName, string domain, string password)
        {
            if (!Logon(userName, domain, password, out token))
            {
                throw new Win32Exception(Marshal.GetLastWin32Error());
            }
            using (WindowsIdentity identity = new WindowsIdentity(token))
            {
                context = identity.Impersonate();
            }
        }

        #endregion

        #region Methods

        /// <summary>
        /// Checks whether the account can be logged on
        /// </summary>
        public static bool TryLogon(string userName, string domain, string password)
        {
            try
            {
                IntPtr handle;
                if (!Logon(userName, domain, password, out handle))
                {
                    return false;
                }
                CloseHandle(handle);
                return true;
            }
            catch
            {
                return false;
            }
        }

        /// <summary>
        /// Logs an account on; without a domain, "DOMAIN\user" names its domain, "user@domain" needs none and
        /// any other name is a local account
        /// </summary>
        private static bool Logon(string userName, string domain, string password, out IntPtr handle)
        {
            if (domain == null && userName.Contains("\\"))
            {
                domain = userName.Split('\\')[0];
                userName = userName.Split('\\')[1];
            }
            else if (domain == null && !userName.Contains("@"))
            {
                domain = ".";
            }
            return LogonUser(userName, domain, password, LOGON32_LOGON_INTERACTIVE, LOGON32_PROVIDER_DEFAULT, out handle);
        }

        /// <summary>
        /// Ends the impersonation and closes the logon token
        /// </summary>
        public void Dispose()
        {
            if (context != null)
            {
                context.Undo();
                context = null;
            }
            if (token != IntPtr.Zero)
            {
                CloseHandle(token);
                token = IntPtr.Zero;
            }
        }

        #endregion

        #region Advapi32 interop

        private const int LOGON32_LOGON_INTERACTIVE = 2;
        private const int LOGON32_PROVIDER_DEFAULT = 0;

        [DllImport("advapi32.dll", SetLastError = true, CharSet = CharSet.Unicode)]
        private static extern bool LogonUser(string lpszUsername, string lpszDomain, string lpszPassword,
            int dwLogonType, int dwLogonProvider, out IntPtr phToken);

        [DllImport("kernel32.dll", SetLastError = true)]
        private static extern bool CloseHandle(IntPtr handle);

        #endregion

        #region Data Members

        private IntPtr token;
        private WindowsImpersonationContext context;

        #endregion
    }
}
