/*
 * Decides whether a Windows identity belongs to the Administrators role, looking past User Account
 * Control filtering. A token that reports the limited elevation type is judged by its linked
 * token; in every other case, and when a query fails or the API is missing, the identity's own
 * token is checked.
 */
using System;
using System.Runtime.InteropServices;
using System.Security.Principal;

namespace FTP2Web
{
    /// <summary>
    /// Helpers for Windows Vista and later (User Account Control)
    /// </summary>
    public static class VistaTools
    {
        /// <summary>
        /// Checks if a user is an administrator; a limited UAC token is judged by its linked (elevated) token
        /// </summary>
        public static bool IsUserAdmin(WindowsIdentity identity)
        {
            try
            {
                int elevationType, length;
                // A failed call, or any elevation type other than limited, leads to the plain role
                // test on the identity at the end.
                if (GetTokenInformation(identity.Token, TOKEN_INFORMATION_CLASS.TokenElevationType,
                        out elevationType, sizeof(int), out length) &&
                    (TOKEN_ELEVATION_TYPE)elevationType == TOKEN_ELEVATION_TYPE.TokenElevationTypeLimited)
                {
                    IntPtr linkedToken;
                    // The linked token comes back as a new handle that this method must close, so
                    // the finally block closes it whether or not the role check succeeds.
                    if (GetTokenInformation(identity.Token, TOKEN_INFORMATION_CLASS.TokenLinkedToken,
                        out linkedToken, IntPtr.Size, out length))
                    {
                        try
                        {
                            using (WindowsIdentity linked = new WindowsIdentity(linkedToken))
                            {
                                return new WindowsPrincipal(linked).IsInRole(WindowsBuiltInRole.Administrator);
                            }
                        }
                        finally
                        {
                            CloseHandle(linkedToken);
                        }
                    }
                }
            }
            catch (DllNotFoundException) { }
            catch (EntryPointNotFoundException) { }

            return new WindowsPrincipal(identity).IsInRole(WindowsBuiltInRole.Administrator);
        }

        #region Advapi32 interop

        /// <summary>
        /// These are two overloads of one entry point: this one reads a 4-byte value such as the
        /// elevation type, and the next one reads a handle such as the linked token, with
        /// sizeof(int) or IntPtr.Size as the matching length.
        /// </summary>
        [DllImport("advapi32.dll", SetLastError = true)]
        private static extern bool GetTokenInformation(IntPtr tokenHandle, TOKEN_INFORMATION_CLASS tokenInformationClass,
            out int tokenInformation, int tokenInformationLength, out int returnLength);

        [DllImport("advapi32.dll", SetLastError = true)]
        private static extern bool GetTokenInformation(IntPtr tokenHandle, TOKEN_INFORMATION_CLASS tokenInformationClass,
            out IntPtr tokenInformation, int tokenInformationLength, out int returnLength);

        [DllImport("kernel32.dll", SetLastError = true)]
        private static extern bool CloseHandle(IntPtr handle);

        #endregion
    }
}
