/*
 * Impersonates the built-in LOCAL SERVICE account while an Impersonation object lives: the
 * constructor logs on as a service with no password and impersonates that token, and Dispose
 * returns to the previous account, so it belongs in a using block.
 */
using System;
using System.Runtime.InteropServices;
using System.Security.Principal;

namespace HCWebService
{
    public enum BuiltinUser
    {
        LocalService
    }

    /// <summary>
    /// Impersonira ugrađeni servisni račun (NT AUTHORITY\LOCAL SERVICE) dok objekt živi; Dispose vraća izvorni račun.
    /// </summary>
    public class Impersonation : IDisposable
    {
        private const int LOGON32_LOGON_SERVICE = 5;
        private const int LOGON32_PROVIDER_DEFAULT = 0;

        [DllImport("advapi32.dll", CharSet = CharSet.Unicode, SetLastError = true)]
        private static extern bool LogonUser(string lpszUsername, string lpszDomain, string lpszPassword, int dwLogonType, int dwLogonProvider, out IntPtr phToken);

        [DllImport("kernel32.dll", SetLastError = true)]
        private static extern bool CloseHandle(IntPtr handle);

        private WindowsImpersonationContext _context;

        public Impersonation(BuiltinUser user)
        {
            IntPtr token;
            // The BuiltinUser argument is not read; the account is fixed, and a failed logon
            // throws with the Win32 error code.
            if (!LogonUser("LOCAL SERVICE", "NT AUTHORITY", null, LOGON32_LOGON_SERVICE, LOGON32_PROVIDER_DEFAULT, out token))
                throw new System.ComponentModel.Win32Exception(Marshal.GetLastWin32Error());
            try
            {
                _context = WindowsIdentity.Impersonate(token);
            }
            finally
            {
                CloseHandle(token);
            }
        }

        public void Dispose()
        {
            // The null check makes a second Dispose do nothing.
            if (_context == null) return;
            _context.Undo();
            _context = null;
        }
    }
}
