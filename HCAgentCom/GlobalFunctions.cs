/*
 * Supplies static helpers for a web service that reaches SQL Server: per-thread Windows
 * impersonation from app settings, Croatian character conversion in both directions, parsing of
 * compact date strings, and building of an ID string. Impersonation keeps its state in a
 * thread-static context, so each successful ImpersonateValidUser should be paired with
 * UndoImpersonation on the same thread. The other helpers keep no state and only log through
 * IntegrationComponent.log when parsing fails.
 */
namespace HCAgentCom
{
    using System;
    using System.Security.Cryptography.Pkcs;
    using System.Security.Cryptography.X509Certificates;
    using static global::HCAgentCom.HCAgentCom;

    public class GlobalFunctions
    {
        /// <summary>
        /// Win32 values for LogonUser: logon type 2 is an interactive logon, and provider 0 lets
        /// the system choose the provider.
        /// </summary>
        private const int LOGON32_LOGON_INTERACTIVE = 2;
        private const int LOGON32_PROVIDER_DEFAULT = 0;

        [System.Runtime.InteropServices.DllImport("advapi32.dll", CharSet = System.Runtime.InteropServices.CharSet.Unicode, SetLastError = true)]
        private static extern bool LogonUser(string lpszUsername, string lpszDomain, string lpszPassword, int dwLogonType, int dwLogonProvider, out System.IntPtr phToken);

        [System.Runtime.InteropServices.DllImport("kernel32.dll", SetLastError = true)]
        private static extern bool CloseHandle(System.IntPtr handle);

        /// <summary>
        /// Thread-static, so each thread holds and undoes only its own impersonation.
        /// </summary>
        [System.ThreadStatic]
        private static System.Security.Principal.WindowsImpersonationContext impersonationContext;

        /// <summary>
        /// Impersonacija korisničkog računa (postavke web servisa ImpersonateUser, ImpersonateDomain, ImpersonatePassword)
        /// kojim se spaja na MS SQL Server. Gdje impersonacija nije potrebna, nema što impersonirati.
        /// </summary>
        public static bool ImpersonateValidUser()
        {
            // When no impersonation is needed the method reports success and leaves the thread
            // identity untouched.
            if (!HCWebService.HCWebService.ImpersonationNeeded()) return true;
            System.IntPtr token = System.IntPtr.Zero;
            try
            {
                // Reverts any impersonation left on this thread before logging on, so contexts
                // never stack.
                UndoImpersonation();
                System.Collections.Specialized.NameValueCollection settings = System.Configuration.ConfigurationManager.AppSettings;
                if (!LogonUser(settings["ImpersonateUser"], settings["ImpersonateDomain"], settings["ImpersonatePassword"], LOGON32_LOGON_INTERACTIVE, LOGON32_PROVIDER_DEFAULT, out token))
                {
                    // Logs the Win32 error code and returns false with no impersonation active,
                    // because the earlier undo already ran.
                    IntegrationComponent.log.Info("LogonUser: " + System.Runtime.InteropServices.Marshal.GetLastWin32Error());
                    return false;
                }
                impersonationContext = System.Security.Principal.WindowsIdentity.Impersonate(token);
            }
            catch (Exception ex)
            {
                IntegrationComponent.log.Fatal(ex.Message, ex);
                return false;
            }
            finally
            {
                // The token handle is closed on every path, whether logon and impersonation
                // succeeded or not.
                if (token != System.IntPtr.Zero) CloseHandle(token);
            }
            return true;
        }

        public static void UndoImpersonation()
        {
            // Calling it with nothing active, or twice in a row, does nothing.
            if (impersonationContext == null) return;
            impersonationContext.Undo();
            impersonationContext = null;
        }

        /// <summary>
        /// Konverzija teksta velikih i malih slova sa Č, Ć, Đ, Š i Ž
        /// </summary>
        /// <param name="text">
        /// Konvertirani text.
        /// </param>
        /// <returns></returns>
        public static string ConvertToHrChar(string text)
        {
            // Every occurrence of the listed characters is replaced, so literal ^ ~ ] } \ | [ { @
            // and apostrophes in the input also turn into Croatian letters.
            text = text.Replace('^', 'Č');
            text = text.Replace('~', 'č');

            text = text.Replace(']', 'Ć');
            text = text.Replace('}', 'ć');

            text = text.Replace('\\', 'Đ');
            text = text.Replace('|', 'đ');

            text = text.Replace('[', 'Š');
            text = text.Replace('{', 'š');

            text = text.Replace("@", "Ž");
            text = text.Replace('\'', 'ž');

            // A second set of single characters is mapped to the same five letter pairs.
            text = text.Replace("©", "Š");
            text = text.Replace("ą", "š");

            text = text.Replace("®", "Ž");
            text = text.Replace("ľ", "ž");

            text = text.Replace("Æ", "Ć");
            text = text.Replace("æ", "ć");

            text = text.Replace("È", "Č");
            text = text.Replace("è", "č");

            return text;
        }

        public static string Convert2UTF8(string text)
        {
            // Despite the name, the encoding is not changed: Croatian letters are swapped for
            // plain ASCII letters, so both Ć and Č become C.
            text = text.Replace('Š', 'S');
            text = text.Replace('š', 's');

            text = text.Replace('Ž', 'Z');
            text = text.Replace('ž', 'z');

            text = text.Replace('Ć', 'C');
            text = text.Replace('ć', 'c');

            text = text.Replace('Č', 'C');
            text = text.Replace('č', 'c');

            text = text.Replace('đ', 'd');
            text = text.Replace('Đ', 'D');
            
            return text;
        }

        public static System.DateTime ConvertToDateTime(string xmlDate)
        {
            System.DateTime dateOut;
            string godina = string.Empty;
            string mjesec = string.Empty;
            string dan = string.Empty;
            string sat = string.Empty;
            string minuta = string.Empty;
            string sekunda = string.Empty;
            string novadat = string.Empty;
            // A T marks the form with characters 0-3 as year, 4-5 month, 6-7 day, T at 8, then
            // hour, minute and second at 9, 11 and 13. Without it the time starts at index 8.
            // Input shorter than these positions need makes Substring throw.
            if (xmlDate.Contains("T"))
            {
                godina = xmlDate.Substring(0, 4);
                mjesec = xmlDate.Substring(4, 2);
                dan = xmlDate.Substring(6, 2);
                sat = xmlDate.Substring(9, 2);
                minuta = xmlDate.Substring(11, 2);
                sekunda = xmlDate.Substring(13, 2);
            }
            else
            {
                godina = xmlDate.Substring(0, 4);
                mjesec = xmlDate.Substring(4, 2);
                dan = xmlDate.Substring(6, 2);
                sat = xmlDate.Substring(8, 2);
                minuta = xmlDate.Substring(10, 2);
                sekunda = xmlDate.Substring(12, 2);
            }

            novadat = godina + "-" + mjesec + "-" + dan + "T" + sat + ":" + minuta + ":" + sekunda;

            // TryParse reads the rebuilt ISO-style string with the current culture. When it fails,
            // dateOut is DateTime.MinValue and that value is returned after logging.
            bool parseb = System.DateTime.TryParse(novadat, out dateOut);
            if (!parseb)
            {
                IntegrationComponent.log.Info("Datum: " + xmlDate);
                IntegrationComponent.log.Info("Datum za convert: " + novadat);
                IntegrationComponent.log.Info("Rezultat tryParse: " + dateOut.ToString());
            }

            return dateOut;
        }

        public static System.DateTime ConvertToDate(string xmlDate)
        {
            System.DateTime dateOut;
            string godina = string.Empty;
            string mjesec = string.Empty;
            string dan = string.Empty;
            string novadat = string.Empty;

            // Only the first eight characters (year, month, day) are read, so any time part is
            // ignored.
            godina = xmlDate.Substring(0, 4);
            mjesec = xmlDate.Substring(4, 2);
            dan = xmlDate.Substring(6, 2);

            novadat = godina + "-" + mjesec + "-" + dan;

            bool b = System.DateTime.TryParse(novadat, out dateOut);
            if (!b)
            {
                IntegrationComponent.log.Info("Datum: " + xmlDate);
                IntegrationComponent.log.Info("Datum za convert: " + novadat);
                IntegrationComponent.log.Info("Rezultat tryParse: " + dateOut.ToString());
            }

            // On parse failure this returns DateTime.MinValue, as in ConvertToDateTime.
            return dateOut;
        }

        public static string GetUCAID(string aid)
        {
            System.DateTime datumSystemMillis = new System.DateTime(1970, 1, 1);
            System.DateTime datumNow = DateTime.Now;

            // Milliseconds since 1970-01-01, measured from the current UTC time.
            System.TimeSpan timeSpan = datumNow.ToUniversalTime().Subtract(datumSystemMillis);

            long time = (long)timeSpan.TotalMilliseconds;

            // Hex is left-padded to 12 digits. A longer value is kept whole, so the ID then grows.
            string strTime = time.ToString("X");
            int length = strTime.Length;
            for (int i = 0; i < 12 - length; i++)
            {
                strTime = "0" + strTime;
            }
            // The day of year is taken from local time, not UTC; for example day 45 gives "2D",
            // which is padded to "0000002D".
            string strDay = datumNow.DayOfYear.ToString("X");
            length = strDay.Length;
            for (int i = 0; i < 8 - length; i++)
            {
                strDay = "0" + strDay;
            }

            // The result is the prefix, the last six characters of aid, 12 time digits and 8 day
            // digits, 31 characters in total. An aid shorter than six characters makes Substring
            // throw.
            string ucaID = "EDBO_" + aid.Substring(aid.Length - 6) + strTime + strDay;

            return ucaID;
        }
    }
}
