/*
 * Queries the Windows smart card (PC/SC) and CryptoAPI layers through UnsafeNativeMethods to
 * answer three questions for the web service: which card readers this machine has, whether a card
 * can be reached in a named reader, and whether a PIN is accepted. Each static method opens its
 * own native context and releases it before returning, so nothing is shared between calls. Caught
 * exceptions are logged as fatal through HCWebService.log and reported to the caller as text
 * starting with "Greška", or as false plus an error string.
 */
using System;
using System.Security;
using System.Security.Permissions;
using System.Collections;
using System.Xml;
using System.Security.Principal;
using System.Net;

using SmartcardLibrary;
using hr.cezih;
using log4net;
using log4net.Config;


namespace HCWebService
{
    public class SmartCard
    {
        /// <summary>
        /// Returns either an XML string listing the reader names or an error string. The reader
        /// list is fetched with two SCardListReaders calls: the first passes no buffer and only
        /// receives the needed length in characters, and the second fills a buffer of that length.
        /// </summary>
        public static string ListSmartCardReaders()
        {
            SmartcardContextSafeHandle ContextHandle = new SmartcardContextSafeHandle();
            ArrayList readers = new ArrayList();
            string poruka = "";
            try
            {
                // The account name is used only to enrich the error text when the context cannot
                // be established.
                string user = WindowsIdentity.GetCurrent().Name;

                // Establish context.
                SmartcardErrorCode err = (SmartcardErrorCode)UnsafeNativeMethods.SCardEstablishContext(ScopeOption.System, IntPtr.Zero, IntPtr.Zero, ref ContextHandle);
                if (err != SmartcardErrorCode.None)
                {
                    poruka = "Greška EstablishContext:" + err.ToString() + "; UserName:" + user;
                    return poruka;
                }

                // A success code with an invalid handle is still treated as "no reader installed".
                if (ContextHandle.IsInvalid)
                {
                    poruka = "Greška:Na računalu " + System.Net.Dns.GetHostName() + " nije instaliran čitač smart kartica.";
                    return poruka;
                }

                // ReaderSize.
                int readerSize = 0;
                err = (SmartcardErrorCode)UnsafeNativeMethods.SCardListReaders(ContextHandle, null, null, ref readerSize);
                if (err != SmartcardErrorCode.None)
                {
                    poruka = "Greška: ListReaders." + err.ToString();
                    return poruka;
                }

                // The buffer is pre-filled with NUL characters to the length reported by the first
                // call, so the second call has room to write every name.
                string readerNames = new string((char)0, readerSize);

                // Read data.
                err = (SmartcardErrorCode)UnsafeNativeMethods.SCardListReaders(ContextHandle, null, readerNames, ref readerSize);
                if (err != SmartcardErrorCode.None)
                {
                    poruka = "Greška EnumReaders:" + err.ToString();
                    return poruka;
                }

                // Display data.
                string name = "";
                // The native result is a multi-string: names separated by single NULs and closed
                // by an extra NUL. A name is emitted at each NUL, and the length check skips the
                // empty run between the last two NULs. Example: "A\0B\0\0" yields "A" and "B".
                for (int i = 0; i <= readerNames.Length - 1; ++i)
                {
                    if (readerNames[i] == 0)
                    {
                        if (name.Length > 0)
                        {
                            readers.Add(name);
                            name = "";
                        }
                    }
                    else
                    {
                        name += new string(readerNames[i], 1);
                    }
                }

                // Builds a SmartCardReaders root with one SmartCardReader child per name. The
                // declaration is inserted before the root so it comes first; with no readers the
                // root stays empty.
                XmlDocument doc = new XmlDocument();
                XmlNode readersNode = doc.CreateElement("SmartCardReaders");
                doc.AppendChild(readersNode);

                XmlDeclaration xmldecl;
                xmldecl = doc.CreateXmlDeclaration("1.0", "UTF-8", null);
                doc.InsertBefore(xmldecl, readersNode);

                for (int i = 0; i < readers.Count; ++i)
                {
                    XmlNode newNode = doc.CreateElement("SmartCardReader");
                    newNode.InnerText = readers[i].ToString();
                    readersNode.AppendChild(newNode);
                }
                String readersLogFileName = "SmartCardReaders.xml";
                // A copy of the document is written to SmartCardReaders.xml through LogXml before
                // its InnerXml is returned.
                LogXml.Log(doc, readersLogFileName);

                poruka = doc.InnerXml;
            }
            catch (Exception ex)
            {
                HCWebService.log.Fatal(ex.Message, ex.InnerException);
                poruka = "Greška:Nema instaliranih čitača smart kartica na računalu " + Dns.GetHostName() + ".";
            }
            finally
            {
                // Runs on every path, including the early error returns, so the context is always
                // disposed.
                ContextHandle.Dispose();
            }
            return poruka;
        }

        /// <summary>
        /// Returns true and an empty error only when a card in the given reader accepts a shared
        /// connection. An empty reader name is reported as not being logged in, before any native
        /// call is made.
        /// </summary>
        public static bool CheckCardReader(string smartCardReader, out string error)
        {
            uint SCARD_SHARE_SHARED = 0x00000002;
            uint SCARD_PROTOCOL_T0 = 0x00000001;
            uint SCARD_PROTOCOL_T1 = 0x00000002;
            int disposition = 0;
            SmartcardContextSafeHandle ContextHandle = new SmartcardContextSafeHandle();

            try
            {
                if (smartCardReader == string.Empty)
                {
                    error = "Greška:Niste prijavljeni na sustav CEZIH.\nPrijavite se na sustav cezih.";
                    return false;
                }

                SmartcardErrorCode err = (SmartcardErrorCode)UnsafeNativeMethods.SCardEstablishContext(ScopeOption.System, IntPtr.Zero, IntPtr.Zero, ref ContextHandle);
                // The error is preset here so that the else branch, which returns false without
                // setting it, still carries this message.
                error = "Greška:Na računalu " + System.Net.Dns.GetHostName() + " nije instaliran čitač smart kartica.";

                if (err == SmartcardErrorCode.None && !ContextHandle.IsInvalid)
                {
                    int RSCardHandle = 0;
                    int RdwActiveProtocol = 0;

                    // Asks for either the T0 or the T1 protocol in shared mode. On success the
                    // card handle is closed again at once with disposition 0, because only the
                    // ability to connect is being tested.
                    err = (SmartcardErrorCode)(uint)UnsafeNativeMethods.SCardConnect(ContextHandle, smartCardReader, SCARD_SHARE_SHARED, SCARD_PROTOCOL_T0 | SCARD_PROTOCOL_T1, ref RSCardHandle, ref RdwActiveProtocol);
                    if (err == SmartcardErrorCode.None)
                    {
                        err = (SmartcardErrorCode)(uint)UnsafeNativeMethods.SCardDisconnect(RSCardHandle, disposition);
                        error = "";
                    }
                    else
                    {
                        error = "Greška:Smart kartica nije u čitaču. " + err;
                        return false;
                    }
                }
                else
                {
                    return false;
                }
            }
            catch (Exception ex)
            {
                HCWebService.log.Fatal(ex.Message, ex.InnerException);
                error = "Greška:" + ex.ToString();
                return false;
            }
            finally
            {
                ContextHandle.Dispose();
            }
            return true;
        }

        /// <summary>
        /// Returns an empty string when the PIN is accepted and an error message otherwise. When no
        /// cached cardPin exists or forceCheck is set, the PIN's ASCII bytes are handed to the
        /// "CezihCard CSP" provider for the key container, and a zero result from CryptSetProvParam
        /// counts as a wrong PIN. In every other case no native call is made.
        /// </summary>
        public static string CheckCardPin(string pin, bool forceCheck, string keyContainerName, string cardPin)
        {
            System.Text.ASCIIEncoding enc = new System.Text.ASCIIEncoding();
            string cspName = "CezihCard CSP";
            string poruka = "";
            ArrayList result = new ArrayList();
            ArrayList list = new ArrayList();
            IntPtr hContext = IntPtr.Zero;
            try
            {
                if (cardPin == string.Empty || forceCheck)
                {
                    UnsafeNativeMethods.CryptAcquireContext(ref hContext, keyContainerName, cspName, 1, 32);
                    int Error1 = System.Runtime.InteropServices.Marshal.GetLastWin32Error();
                    int ret = UnsafeNativeMethods.CryptSetProvParam(hContext, 33, enc.GetBytes(pin), 0);
                    UnsafeNativeMethods.CryptReleaseContext(hContext, 0);
                    int Error2 = System.Runtime.InteropServices.Marshal.GetLastWin32Error();

                    if (ret == 0)
                        poruka = "Greška:Pogrešan PIN.";
                }
                else
                {
                    // Example: cardPin "1234", pin "1234", forceCheck false gives an ordinal
                    // string match and returns "".
                    if (cardPin != pin)
                        poruka = "Greška:Pogrešan PIN.";
                }
            }
            catch (Exception ex)
            {
                HCWebService.log.Fatal(ex.Message, ex.InnerException);
                poruka = "Greška:" + ex.ToString();
            }
            return poruka;
        }
    }
}
