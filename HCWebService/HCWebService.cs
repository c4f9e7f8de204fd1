/*
 * Exposes an ASMX web service that a pharmacy client calls to log a smart-card user into CEZIH
 * through the HCAgent component, query patient insurance, retrieve and take over prescriptions,
 * send dispense results, financial reports and cancellations, and manage VPN connections and
 * certificates. HCInitParameters must run first: it stores the connection string and database
 * settings in static fields, checks reader, VPN, card MBO and PIN, installs the agent's providers,
 * URLs and event handlers, and logs in. Later calls compare the caller's MBO with the stored _mbo,
 * build request XML, send it through the shared agent and record requests, responses and timings
 * through SqlMethods. Replies that arrive later come in through agent events that find their
 * database rows by message id. Every field is static, so all requests and service instances share
 * one login, one agent and one set of settings.
 */
using System;
using System.Linq;
using System.Text.RegularExpressions;
using System.Web;
using System.Web.Services;
using System.Xml;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Threading;
using System.Reflection;

using System.Data.Common;
using System.Data.SqlClient;

using System.Net;
using System.Security.AccessControl;
using System.Security.Principal;
using System.Globalization;
using System.IO;

using log4net;
using log4net.Config;
using HCAgentCom;

namespace HCWebService
{
    [WebService(Namespace = "http://healthcare.cynonia.hr/")]
    [WebServiceBinding(ConformsTo = WsiProfiles.BasicProfile1_1)]
    [System.ComponentModel.ToolboxItem(false)]
    public class HCWebService : System.Web.Services.WebService
    {
        /// <summary>
        /// Codes the int-returning web methods hand back to the client. NONE is success, ERROR_INFO
        /// and ERROR_INFO_EXCEPTION are positive, and the negative values come with card, PIN,
        /// login or secure-channel failures. ERROR_CRITICAL_RESTART is produced only by
        /// HandleExceptions, for SSL/TLS channel failures.
        /// </summary>
        internal enum ReturnValue
        {
            NONE = 0,
            ERROR_INFO = 1,
            ERROR_INFO_EXCEPTION = 2,
            ERROR_CRITICAL = -1,
            ERROR_CRITICAL_RESTART = -2
        }

        /// <summary>
        /// Declared before the static fields that call ChangeSmartCardEventSecurity. Static fields
        /// initialize in textual order, so the logger is already set when those initializers write
        /// to it.
        /// </summary>
        public static log4net.ILog log = log4net.LogManager.GetLogger(MethodBase.GetCurrentMethod().DeclaringType);
        /// <summary>
        /// Connection string shared by every call. ListCertificates and HCInitParameters set it
        /// after cutting off a leading "Provider=sqloledb;" segment. The SqlMethods calls
        /// throughout the class read it.
        /// </summary>
        public static string _dbConnStr = string.Empty;
        /// <summary>
        /// Reports true only on the NT platform with a major version of 6 or higher. For example,
        /// major 5 returns false and major 6 returns true. ChangeSmartCardEventSecurity uses the
        /// result to decide whether to touch the smart card event at all.
        /// </summary>
        public static bool ImpersonationNeeded()
        {
            if (Environment.OSVersion.Platform != PlatformID.Win32NT) return false;
            if (Environment.OSVersion.Version.Major <= 5) return false;
            if (Environment.OSVersion.Version.Major >= 6) return true;
            log.Info("Windows version: " + Environment.OSVersion.Version.Major);
            return false;
        }
        /// <summary>
        /// Evaluated during type initialization, on the first use of the class, so the event
        /// permission change and its blocking wait finish before any web method on the type runs.
        /// The next field repeats the change for a second account name.
        /// </summary>
        public static bool _security = ChangeSmartCardEventSecurity("NT AUTHORITY\\SYSTEM");
        public static bool _security2 = ChangeSmartCardEventSecurity("Ljekarna");
        /// <summary>
        /// The single agent instance used by every request. Its providers, service URLs,
        /// identifiers and event subscriptions are all configured on this shared object by
        /// HCInitParameters.
        /// </summary>
        private static com.calvalin.healthcare.HCAgent _hcagent = new com.calvalin.healthcare.HCAgent();

        /// <summary>
        /// MBO of the card whose login last succeeded. It is empty until HCInitParameters completes
        /// and is cleared when HCLogin throws. The policy-status and prescription-retrieval methods
        /// reject a caller whose MBO differs from it or when it is empty.
        /// </summary>
        private static string _mbo = string.Empty;
        /// <summary>
        /// PIN stored together with _mbo after a successful login. CheckCardPin passes it to
        /// SmartCard.CheckCardPin as the previously accepted PIN.
        /// </summary>
        private static string _pin = string.Empty;
        /// <summary>
        /// Filled from the database by InitSqlParameters; the user code is looked up for the MBO
        /// given at init. SetHCAgentParameters copies both codes into the agent's provider and
        /// organization instance identifiers.
        /// </summary>
        private static string _hzzoUserCode = string.Empty;
        private static string _hzzoPharmacyCode = string.Empty;
        /// <summary>
        /// Card friendly name, set in SetProviders and split there into _lastName and _firstName,
        /// which SetHCAgentParameters then sends as the provider's name.
        /// </summary>
        private static string _userFriendlyName = string.Empty;
        private static string _firstName = string.Empty;
        private static string _lastName = string.Empty;
        /// <summary>
        /// Pharmacy name and address read at init. A failed read is only logged, so these may stay
        /// empty.
        /// </summary>
        private static string _entityName = string.Empty;
        private static string _entityTown = string.Empty;
        private static string _entityStreet = string.Empty;
        /// <summary>
        /// Reader name checked by CheckDefaults and SendReport before anything is sent.
        /// </summary>
        private static string _smartCardReader = string.Empty;
        /// <summary>
        /// Read at init and set as the agent's instance identifier. Its last six characters prefix
        /// every request, response, report and cancel identifier built here, so it must be at least
        /// six characters long or those builders throw.
        /// </summary>
        private static string _aid = string.Empty;
        private static string _cezihUrl = string.Empty;
        /// <summary>
        /// HZZO insurance service endpoint read at init. The WS_ policy methods overwrite it, and
        /// because the field is static that change applies to every later call.
        /// </summary>
        private static string _hzzoWebServiceUrl = string.Empty;
        /// <summary>
        /// Key container name of the card certificate's private key. CheckMBOFromSmartCard captures
        /// it, so that method must run before CheckCardPin, which passes it on to SmartCard.
        /// </summary>
        private static string _keyContainerName = string.Empty;
        /// <summary>
        /// Set to 1 once the agent events are subscribed, so repeated HCInitParameters calls don't
        /// attach the handlers again; a second subscription would run each handler twice per event.
        /// </summary>
        private static int _regEventHandler = 0;
        /// <summary>
        /// Request id of the last insurance result handled. OnEndSendRequest returns early for that
        /// id, so the end of that insurance request isn't logged as a prescription result.
        /// </summary>
        private static string _healthMessageId = string.Empty;

        public HCWebService()
        {
            try
            {
            }
            catch (Exception e)
            {
                log.Fatal(e.Message, e.InnerException);
                string error = e.ToString(); 
            }
        }

        #region Certificates
        /// <summary>
        /// Copies card certificates to the local machine store and then, only on major OS versions
        /// below 6, disconnects the VPN and rewrites the VPN connections. Failures from VPN are
        /// logged and replaced in error by short messages for the user.
        /// </summary>
        [WebMethod]
        public bool CopyCertificatesToLMUpdateVPNConnections(out string error)
        {
            error = string.Empty;
            if (!CopyCertificatesToLocalMachineStore(string.Empty))
            {
                error = "Nisu kopirani certifikati u local machine store";
                return false;
            }
            // This check comes after the copy, so on version 6 and later the certificates are
            // still copied but the VPN is left untouched. The method then returns true with an
            // explanatory message in error.
            if (Environment.OSVersion.Version.Major >= 6)
            {
                error = "Za MS Windows 7 nije praktično korisiti LM Store zbog bug-a u driveru CezihCard.dll. VPN konekcije nisu promijenjene.";
                return true;
            };

            // The connection update is attempted only after a successful disconnect. A failure
            // returns false before anything is changed.
            if (!DisconnectVPN(out error))
            {
                log.Info(error);
                error = "Odspojite VPN konekciju i pokušajte ponovo.";
                return false;
            }
            if (!VPN.UpdateVPNConnection(out error))
            {
                log.Info(error);
                error = "Greška kod promjene VPN konekcije.";
                return false;
            }
            return true;
        }
        /// <summary>
        /// Runs under GlobalFunctions impersonation. It copies each valid current-user Root
        /// certificate whose subject contains "cezih" into the machine Root store, then the
        /// personal certificates whose subject contains the MBO (or "cezih" when none is given)
        /// into the machine My store. Any exception returns false; the finally closes every opened
        /// store and undoes impersonation.
        /// </summary>
        public bool CopyCertificatesToLocalMachineStore(string mboCard)
        {
            // A failed impersonation is only logged. The copy then continues under the process's
            // own identity.
            bool success = GlobalFunctions.ImpersonateValidUser();
            if (!success)
            {
                log.Info("Impersonacija nije uspjela. Molimo kontaktirajte Ed Borel.");
            }
            X509Store userCAStore = null;
            X509Store machineCAStore = null;
            X509Store userMyStore = null;
            X509Store machineMyStore = null;
            string mbo = mboCard;
            XmlDocument doc = null;
            XmlNode root = null;
            XmlNode elementFriendlyName = null;
            XmlNode elementCard = null;
            try
            {
                doc = new XmlDocument();
                root = doc.CreateElement("ListCertificates");
                doc.AppendChild(root);
                XmlDeclaration xmldecl = doc.CreateXmlDeclaration("1.0", "UTF-8", null);
                doc.InsertBefore(xmldecl, root);

                userCAStore = new X509Store(StoreName.Root, StoreLocation.CurrentUser);
                machineCAStore = new X509Store(StoreName.Root, StoreLocation.LocalMachine);

                userCAStore.Open(OpenFlags.ReadOnly);
                // Only the machine stores are opened for writing, since certificates are added to
                // them; the user stores are read.
                machineCAStore.Open(OpenFlags.ReadWrite);

                // FindBySubjectName matches a substring of the subject, and the true argument
                // keeps only certificates that pass validation.
                foreach (X509Certificate2 certificate in userCAStore.Certificates.Find(X509FindType.FindBySubjectName, "cezih", true))
                {
                    // Adds a new X509Certificate2 built from the found one rather than the
                    // enumerated instance itself.
                    X509Certificate2 cert = new X509Certificate2(certificate);
                    machineCAStore.Add(cert);

                    elementFriendlyName = doc.CreateElement("TrustedRootCA");
                    elementFriendlyName.InnerText = "cezih";
                    root.AppendChild(elementFriendlyName);
                }

                userMyStore = new X509Store(StoreName.My, StoreLocation.CurrentUser);
                machineMyStore = new X509Store(StoreName.My, StoreLocation.LocalMachine);

                userMyStore.Open(OpenFlags.ReadOnly);
                machineMyStore.Open(OpenFlags.ReadWrite);
                //THW server MBO is empty
                if (string.IsNullOrEmpty(mbo)) mbo = "cezih";
                // Example: mboCard "12345" copies personal certificates whose subject contains
                // 12345, while an empty mboCard copies those containing cezih.
                foreach (X509Certificate2 x509Certificate in userMyStore.Certificates.Find(X509FindType.FindBySubjectName, mbo, true))
                {
                    X509Certificate2 cert = new X509Certificate2(x509Certificate);
                    machineMyStore.Add(cert);
                }

                elementFriendlyName = doc.CreateElement("CurrentUser");
                foreach (X509Certificate2 certificate in userMyStore.Certificates.Find(X509FindType.FindBySubjectName, "cezih", true))
                {
                    elementCard = doc.CreateElement("FriendlyName");
                    elementCard.InnerText = certificate.FriendlyName;
                    elementFriendlyName.AppendChild(elementCard);
                }
                root.AppendChild(elementFriendlyName);

                elementFriendlyName = doc.CreateElement("LocalMachine");
                foreach (X509Certificate2 certificate in machineMyStore.Certificates.Find(X509FindType.FindBySubjectName, "cezih", true))
                {
                    elementCard = doc.CreateElement("FriendlyName");
                    elementCard.InnerText = certificate.FriendlyName;
                    elementFriendlyName.AppendChild(elementCard);
                }
                root.AppendChild(elementFriendlyName);
            }
            catch (Exception ex)
            {
                // Logged at Fatal level. The finally still runs, so stores opened before the
                // failure are closed.
                log.Fatal(ex.Message, ex.InnerException);
                return false;
            }
            finally 
            {
                // Each store may still be null if the failure happened before it was created, so
                // each one is checked separately.
                if (userCAStore != null) userCAStore.Close();
                if (machineCAStore != null) machineCAStore.Close();
                if (userMyStore != null) userMyStore.Close();
                if (machineMyStore != null) machineMyStore.Close();
                GlobalFunctions.UndoImpersonation();
            }
            return true;
        }
        /// <summary>
        /// Lists every certificate in the current user's personal store as XML and adds an Active
        /// element holding the MBO read from the card. It also sets the shared connection string,
        /// so it can serve as a first call before HCInitParameters. It returns true with the XML,
        /// or false with the exception text in error.
        /// </summary>
        [WebMethod]
        public bool ListCertificates(string connStr, out string xmlDoc, out string error)
        {
            xmlDoc = string.Empty;
            error = string.Empty;
            X509Store userMyStore = null;
            try
            {
                // Keeps everything after the first semicolon. Example: "Provider=sqloledb;Data
                // Source=s;..." becomes "Data Source=s;...". The test is case-sensitive, so other
                // spellings of the provider part are kept as given.
                if (connStr.Contains("Provider=sqloledb;"))
                {
                    connStr = connStr.Substring(connStr.IndexOf(";", 0) + 1);
                }
                _dbConnStr = connStr;

                // CheckMBOFromSmartCard starts and undoes its own impersonation, so it is called
                // before this method starts impersonating rather than nested inside it.
                string mbo = CheckMBOFromSmartCard();
                bool success = GlobalFunctions.ImpersonateValidUser();
                if (!success)
                {
                    log.Info("Impersonacija nije uspjela. Molimo kontaktirajte Ed Borel.");
                    // An impersonation failure only fills error. Listing continues, and the method
                    // can still return true with this message set.
                    error = "Impersonacija nije uspjela. Molimo kontaktirajte Ed Borel.";
                }

                XmlDocument doc = new XmlDocument();
                userMyStore = new X509Store(StoreName.My, StoreLocation.CurrentUser);
                userMyStore.Open(OpenFlags.ReadOnly);

                if (userMyStore != null)
                {
                    XmlNode root = doc.CreateElement("ListCertificates");
                    doc.AppendChild(root);

                    XmlDeclaration xmldecl = doc.CreateXmlDeclaration("1.0", "UTF-8", null);
                    doc.InsertBefore(xmldecl, root);

                    // ListCertificatesInfo skips certificates without a friendly name and logs
                    // parse failures, so the XML can hold fewer Certificate elements than the
                    // store.
                    foreach (X509Certificate2 certificate in userMyStore.Certificates)
                    {
                        ListCertificatesInfo(certificate, doc, root);
                    }

                    // Active is written only when a qualifying card certificate was found.
                    if (mbo != string.Empty)
                    {
                        XmlNode element = doc.CreateElement("Active");
                        element.InnerText = mbo.Trim();
                        root.AppendChild(element);
                    }

                    string filename = "Certifikati_CU.xml";
                    LogXml.Log(doc, filename);
                }
                xmlDoc = doc.InnerXml;
            }
            catch (Exception ex)
            {
                log.Fatal(ex.Message, ex.InnerException);

                error = "Greška:" + ex.ToString();
                return false;
            }
            finally 
            {
                userMyStore.Close();
                GlobalFunctions.UndoImpersonation();
            }
            return true;
        }
        #endregion

        #region Smartcard
        /// <summary>
        /// Returns whatever SmartCard.ListSmartCardReaders produces, with no checks added here.
        /// </summary>
        [WebMethod]
        public string ListSmartCardReaders()
        {
            return SmartCard.ListSmartCardReaders();
        }
        #endregion

        #region Versions

        [WebMethod]
        public string GetHCWebServiceVersion()
        {
            string str = "";
            Version version = System.Reflection.Assembly.GetExecutingAssembly().GetName().Version;
            str = version.Major.ToString() + ". " + version.Minor.ToString() + ". " + version.Build.ToString() + ". " + version.Revision.ToString();
            return str;
        }
        /// <summary>
        /// Puts a space after every dot of the agent's version. Example: "2.1.0" becomes "2. 1. 0",
        /// matching the format of GetHCWebServiceVersion.
        /// </summary>
        [WebMethod]
        public string GetHCAgentVersion()
        {
            string str = _hcagent.HCAVersion;
            str = str.Replace(".", ". ");
            return str;
        }

        #endregion

        #region InitParameters

        /// <summary>
        /// Loads settings from the database into static fields. Reader, AID, CEZIH host, pharmacy
        /// code and user code are required, and the first one that fails returns false with the
        /// SqlMethods error. Address and HZZO URL failures are only logged. On an exception, error
        /// keeps whatever the last SqlMethods call set.
        /// </summary>
        private bool InitSqlParameters(string mbo, out string error)
        {
            error = string.Empty;
            try
            {
                if (!SqlMethods.GetSmartCardReader(_dbConnStr, out _smartCardReader, out error)) return false;
                if (!SqlMethods.GetAid(_dbConnStr, out _aid, out error)) return false;
                if (!SqlMethods.GetCezihURL(_dbConnStr, out _cezihUrl, out error)) return false; //HealthInsuranceUrl
                if (!SqlMethods.GetHzzoPharmacyCode(_dbConnStr, out _hzzoPharmacyCode, out error)) return false;
                // The user code is looked up for the MBO passed in, so it belongs to the card user
                // being initialised.
                if (!SqlMethods.GetHzzoUserCode(_dbConnStr, mbo, out _hzzoUserCode, out error)) return false;
                // Optional: a failure here is logged and initialisation goes on.
                if (!SqlMethods.GetPharmacyAddress(_dbConnStr, out _entityName, out _entityTown, out _entityStreet, out error)) log.Info(error);
                if (!SqlMethods.GetHzzoWebServiceURL(_dbConnStr, out _hzzoWebServiceUrl, out error)) log.Info(error);
            }
            catch (Exception ex)
            {
                log.Fatal(ex.Message, ex);
                return false;
            }
            return true;
        }

        /// <summary>
        /// Main entry point, which must succeed before the other calls. It loads settings, checks
        /// reader and VPN, and confirms the card in the reader holds the requested MBO. If that MBO
        /// is already logged in, only the PIN is checked. Otherwise it forces a PIN check, installs
        /// the card providers, configures the agent and logs in to CEZIH. It returns a ReturnValue
        /// code as int, with the reason in error.
        /// </summary>
        [WebMethod]
        public int HCInitParameters(string connStr, string mbo, string pin, out string error)
        {
            error = string.Empty;
            log.Info("--------------------");
            log.Info("HCAgent version: " + GetHCAgentVersion());
            log.Info("HCWebService version: " + GetHCWebServiceVersion());
            log.Info("--------------------");
            // Masks password and pwd values, case-insensitively, before logging. Example:
            // "Server=s;Password=x1" is logged as "Server=s;Password=*****". The null guard covers
            // only this log line; a null connStr then throws below and ends as ERROR_INFO.
            log.Info("ConnStr: '" + Regex.Replace(connStr ?? string.Empty, @"(?i)(password|pwd)\s*=[^;]*", "$1=*****") + "'");
            log.Info("MBO: '" + mbo + "'");
            try
            {
                // Same provider-prefix removal as in ListCertificates. The result becomes the
                // shared connection string used by InitSqlParameters.
                if (connStr.Contains("Provider=sqloledb;"))
                {
                    connStr = connStr.Substring(connStr.IndexOf(";", 0) + 1);
                }
                _dbConnStr = connStr;

                if (!InitSqlParameters(mbo, out error)) return (int)ReturnValue.ERROR_INFO;
                log.Info("SQL parametri inicijalizirani");
                // Requires a working card reader and a connected VPN before the card is read.
                if (!CheckDefaults(out error)) return (int)ReturnValue.ERROR_INFO;
                log.Info("CheckDefaults done");
                string card = CheckMBOFromSmartCard();
                // The card must hold exactly the MBO the client asked for. Example: mbo "123" with
                // card "456", or with no card certificate (empty), disconnects the VPN and returns
                // ERROR_CRITICAL.
                if (mbo != card || card == string.Empty)
                {
                    log.Fatal("MBO EW: " + mbo);
                    log.Fatal("MBOCard: " + card);
                    error = "Greška:Kartica u čitaču je promijenjena.\nProvjerite karticu u čitaču.\nPonovo se prijavite na sustav CEZIH.";
                    log.Fatal(error);
                    // The VPN error text is discarded; the card-change message is what the client
                    // gets.
                    DisconnectVPN(out string errorVPN);
                    return (int)ReturnValue.ERROR_CRITICAL;
                }
                log.Info("CheckMBOFromSmartCard done");
                log.Info("MBOCard: " + card);

                // Same user as the stored login: the PIN is checked without forcing and NONE is
                // returned without a new CEZIH login.
                if (mbo == _mbo)
                {
                    error = CheckCardPin(pin, false);
                    if (error != string.Empty)
                    {
                        log.Info(error);
                        return (int)ReturnValue.ERROR_CRITICAL;
                    }
                    log.Info("--------------------");
                    return (int)ReturnValue.NONE;
                }
                else
                {
                    // A different user forces the PIN check, because the key container and stored
                    // PIN belong to the previous card.
                    error = CheckCardPin(pin, true);
                    if (error != string.Empty)
                    {
                        log.Info(error);
                        return (int)ReturnValue.ERROR_CRITICAL;
                    }
                    log.Info("CheckCardPin done");


                    log.Info("HZZO USER CODE From DB: '" + _hzzoUserCode + "'");
                    // Must run before SetHCAgentParameters, because SetProviders fills _firstName
                    // and _lastName, which that method copies into the provider.
                    if (!SetProviders(mbo, pin, out error)) return (int)ReturnValue.ERROR_CRITICAL;
                    log.Info("SetProviders done");
                    // Sets URLs, identifiers and handlers only after providers exist, so the login
                    // that follows uses the new card.
                    if (!SetHCAgentParameters(out error)) return (int)ReturnValue.ERROR_CRITICAL;
                    log.Info("SetHCAgentParameters done");

                    // Codes from HCLogin, including ERROR_INFO when access is refused, go straight
                    // back to the client.
                    ReturnValue ret = HCLogin(out error);
                    if (ret != ReturnValue.NONE) return (int)ret;
                    log.Info("HCLogin done");

                    log.Info("--------------------");
                    // Stored only after a successful login. A failed attempt leaves the earlier
                    // values, or an empty _mbo if HCLogin threw, so the next call takes the full
                    // login path again.
                    _mbo = mbo;
                    _pin = pin;
                    return (int)ReturnValue.NONE;
                }
            }
            catch (Exception ex)
            {
                log.Fatal(ex.Message, ex.InnerException);
                error = "Greška:" + ex.ToString();
                return (int)ReturnValue.ERROR_INFO;
            }
        }
        #endregion

        #region HealthLogin

        /// <summary>
        /// Logs the configured provider in to CEZIH through the agent and writes the response
        /// payload to a timestamped XML log file. Success needs an application acknowledgement and
        /// a payload containing "Odobreno"; anything else gives ERROR_INFO. The policy-status and
        /// prescription methods also call it to log in again after a refused send.
        /// </summary>
        [WebMethod]
        private ReturnValue HCLogin(out string error)
        {
            error = string.Empty;
            com.calvalin.healthcare.ILoginResult loginResult;
            try
            {
                // Uses the providers and URLs already placed on the shared agent, so SetProviders
                // and SetHCAgentParameters must have run.
                loginResult = _hcagent.LoginHCProvider();

                XmlDocument docLoginResult = new XmlDocument();
                // A payload that isn't well-formed XML throws here and takes the catch path, which
                // clears _mbo.
                docLoginResult.LoadXml(loginResult.LoginResultPayload);
                string filename = "HCLogin_" + DateTime.Now.ToString("yyyy.MM.dd-hh:mm:ss") + ".xml";
                LogXml.Log(docLoginResult, filename);

                // Both conditions must hold: an acknowledgement without the approval text still
                // counts as refused.
                if (loginResult.AckCode != com.calvalin.healthcare.AckTypeCode.atcAppAck ||
                    !loginResult.LoginResultPayload.Contains("Odobreno")) //Cezih can be in login progress
                {
                    error = "Greška:Nije dobivena dozvola za rad. Korisnik privremeno nema pravo pristupa sustavu CEZIH.";
                    log.Info("HCLogin: " + error + "AckCode: " + loginResult.AckCode.ToString());
                    return ReturnValue.ERROR_INFO;
                }

            }
            catch (Exception ex)
            {
                // Clearing the stored MBO makes every MBO-checked method refuse work until
                // HCInitParameters logs in again.
                _mbo = string.Empty;
                ReturnValue cr = HandleExceptions("HCLogin: ", ex, out error);
                return cr;
            }
            return ReturnValue.NONE;
        }

        #endregion

        #region HCAgent Parameters

        /// <summary>
        /// Copies names and codes into the agent's provider and organization, sets the fixed
        /// message identifiers, builds every CEZIH service URL from _cezihUrl, subscribes the event
        /// handlers once, and sets the agent's instance identifier to _aid. Any exception returns
        /// false with the exception text in error.
        /// </summary>
        private bool SetHCAgentParameters(out string error)
        {
            error = string.Empty;
            try
            {
                log.Info("FirstName:'" + _firstName + "'");
                log.Info("LastName:'" + _lastName + "'");
                log.Info("PharmacyCode:'" + _hzzoPharmacyCode + "'");
                log.Info("HzzoUserCode:'" + _hzzoUserCode + "'");
                // The names come from SetProviders and the codes from InitSqlParameters, so both
                // must already have run.
                _hcagent.HCProvider.FirstName = _firstName;
                _hcagent.HCProvider.LastName = _lastName;
                _hcagent.HCProvider.InstanceIdentifier = _hzzoUserCode;
                _hcagent.HCProvider.HCOrganization.InstanceIdentifier = _hzzoPharmacyCode;


                _hcagent.HCProvider.UniqueIdentifier = "2.16.840.1.113883.2.7.1.6";
                _hcagent.HCProvider.HCOrganization.UniqueIdentifier = "2.16.840.1.113883.2.7.3.1.3";
                _hcagent.SendingApplication.UniqueIdentifier = "2.16.840.1.113883.2.7.7"; //my OID
                _hcagent.SendingApplication.TelecommunicationAddress = "http://www.cynonia.hr";
                _hcagent.ReceivingApplication.UniqueIdentifier = "2.16.840.1.113883.2.7.7";
                _hcagent.ReceivingApplication.TelecommunicationAddress = "https://10.0.0.1:80/WebService";

                _hcagent.LoginWebServiceUrl = @"https://" + _cezihUrl + "/WS/PRPM_AR100100_Service";
                _hcagent.RetrievePrescriptionHRVUrl = @"https://" + _cezihUrl + "/WS/PORX_AR990008_Service";
                _hcagent.TakeoverPrescriptionHRVUrl = @"https://" + _cezihUrl + "/WS/PORX_AR990012_Service";
                _hcagent.PrescriptionHRVResponseUrl = @"https://" + _cezihUrl + "/WS/PORX_AR990010_Service";
                _hcagent.PrescriptionHRV_HIReportUrl = @"https://" + _cezihUrl + "/WS/PORX_AR990004_Service";
                // Asynchronous and synchronous storno use the same endpoint.
                _hcagent.StornoMessageAsyncUrl = @"https://" + _cezihUrl + "/WS/FICR_AR990030_Service";
                _hcagent.StornoMessageSyncUrl = @"https://" + _cezihUrl + "/WS/FICR_AR990030_Service";
                _hcagent.PatientRegistryWebServiceUrl = @"https://" + _cezihUrl + "/WS/QUPA_AR101102_Service";
                _hcagent.HealthInsuranceEligibilityWebServiceUrl = @"https://" + _cezihUrl + "/WS/FICR_AR023001_Service";
                _hcagent.CompletedTransactionsWebServiceUrl = @"https://" + _cezihUrl + "/WS/MCCI_AR100002_Service";

                // The static guard makes sure repeated logins, including after a card change, keep
                // a single subscription for each handler.
                if (_regEventHandler == 0)
                {
                    _hcagent.OnEndSendRequest += new EventHandler(_hcagent_OnEndSendRequest);
                    _hcagent.OnBeginSendRequest += new EventHandler(_hcagent_OnBeginSendRequest);
                    _hcagent.OnPrescriptionHRV_HIReportResult += new EventHandler(_hcagent_OnPrescriptionHRV_HIReportResult);
                    _hcagent.OnStornoMessageResult += new EventHandler(_hcagent_OnStornoMessageResult);
                    _hcagent.OnHealthInsuranceResult += new EventHandler(_hcagent_OnHealthInsuranceResult);
                    _hcagent.OnPatientInformationResult += new EventHandler(_hcagent_OnPatientInformationResult);
                    _hcagent.OnHCAgentAlarm += new EventHandler(_hcagent_OnHCAgentAlarm);
                    _regEventHandler = 1;
                }

                // The agent's instance identifier is the same _aid whose last six characters
                // prefix the request identifiers.
                _hcagent.InstanceIdentifier = _aid;
                log.Info("AID:'" + _aid + "'");
            }
            catch (Exception ex)
            {
                log.Fatal(ex.Message, ex.InnerException);
                error = "Greška:Nisu ispravno inicijalizirani parametri.\n" + ex.ToString();
                return false;
            }
            return true;
        }

        /// <summary>
        /// Receives agent alarms: it casts the event argument to the alarm interface, logs code and
        /// reason at Fatal level, and adds an info line for the logout and communication-problem
        /// codes. It does not change any state here.
        /// </summary>
        private void _hcagent_OnHCAgentAlarm(object sender, EventArgs e)
        {
            com.calvalin.healthcare.IHCAgentAlarm rr = (com.calvalin.healthcare.IHCAgentAlarm)e;
            string reason = rr.Reason;//Sometimes returns null
            com.calvalin.healthcare.HCAgentAlarmCode code = rr.Code;
            log.Fatal(code.ToString() + ": " + reason);
            if (code == com.calvalin.healthcare.HCAgentAlarmCode.hcaLogout)
            {
                log.Info("LOGDOUT");
            }
            else if (code == com.calvalin.healthcare.HCAgentAlarmCode.hcaProblem)
            {
                log.Info("COMMUNICATION_PROBLEM");
            }
        }

        /// <summary>
        /// Creates the SSL and XML-signature providers for this MBO and PIN and installs them on
        /// the shared agent. It then reads the card's friendly name and splits it into last and
        /// first name. An empty friendly name means no card or certificate and returns false.
        /// </summary>
        private bool SetProviders(string mbo, string pin, out string error)
        {
            error = string.Empty;
            try
            {
                // Both providers get the same MBO and PIN, so TLS and message signing use the same
                // card identity.
                com.calvalin.security.SimpleSecurityProvider sec_prov = new com.calvalin.security.SimpleSecurityProvider(mbo, pin);
                _hcagent.SSLCertificateProviderExt = sec_prov;

                com.calvalin.security.XmlDigitalSignatureProviderExtImpl sig_prov = new com.calvalin.security.XmlDigitalSignatureProviderExtImpl(mbo, pin);
                _hcagent.XmlDigitalSignatureProviderExt = sig_prov;

                // The SSL provider supplies the friendly name; its emptiness is the only
                // card-presence test in this method.
                _userFriendlyName = sec_prov.GetFriendlyName();
                if (_userFriendlyName == string.Empty)
                {
                    error = "Greška:Nema kartice u čitaču ili nije instaliran certifikat za odabranog korisnika.";
                    log.Fatal(error);
                    return false;
                }
                // Characters are converted before parsing, so the parsed names are stored in
                // converted form.
                _userFriendlyName = GlobalFunctions.ConvertToHrChar(_userFriendlyName);//CLIENT ADJUSTMENT - er agent has / inchangeably hr chars
                int startIndex = 0;
                int endIndex = _userFriendlyName.IndexOf(",", startIndex);

                // Text before the first comma becomes the last name. Example: "Last, First, 123"
                // gives "Last".
                _lastName = _userFriendlyName.Substring(startIndex, endIndex - startIndex).Trim();

                startIndex = endIndex + 1;
                endIndex = _userFriendlyName.IndexOf(",", startIndex);

                // Text between the first and second comma becomes the first name; "Last, First,
                // 123" gives "First". With fewer than two commas, IndexOf returns -1, Substring
                // throws, and the catch returns false.
                _firstName = _userFriendlyName.Substring(startIndex, endIndex - startIndex).Trim();
            }
            catch (Exception ex)
            {
                // The whole exception text is returned to the client after the "Greška:" prefix.
                log.Fatal(ex.Message, ex.InnerException);
                error = "Greška:" + ex.ToString();
                return false;
            }
            return true;
        }

        #endregion

        #region PatientInformation

        private void _hcagent_OnPatientInformationResult(object sender, EventArgs e)
        {
            com.calvalin.healthcare.IPersonRegistryResult rr = (com.calvalin.healthcare.IPersonRegistryResult)e;
        }

        #region Update
        /// <summary>
        /// Requests a patient's insurance status. After reader, VPN and MBO checks it returns NONE
        /// at once if the patient was verified today. Otherwise it either queries HZZO directly or
        /// sends an asynchronous CEZIH request whose answer arrives later in
        /// OnHealthInsuranceResult. Its steps match UpdatePatientPolicyStatus, so keep the two in
        /// step.
        /// </summary>
        [WebMethod]
        public int GetPatientPolicyStatus(string mbo, string patientCode, int patientCodeType, int insuranceCompany, out string error)
        {
            // All four timestamps start at entry, so early returns log a zero-length send
            // interval.
            DateTime dtStart = DateTime.Now; //db logging
            DateTime dtEnd = DateTime.Now; //db
            DateTime dtSendRequestStart = DateTime.Now; //db
            DateTime dtSendRequestEnd = DateTime.Now; //db
            Guid policyStatusId = Guid.NewGuid();

            string xmlFile = string.Empty;
            error = string.Empty;
            try
            {
                // Reader and VPN must be up before any request; failures come back as ERROR_INFO.
                if (!CheckDefaults(out error))
                {
                    log.Info(error);
                    return (int)ReturnValue.ERROR_INFO;
                }
                //TEST or prod - smart card is changed
                if (_mbo != mbo || _mbo == string.Empty)
                {
                    log.Fatal("MBO WS: " + _mbo);
                    log.Fatal("MBO From Client: " + mbo);
                    error = "Greška:Kartica je promijenjena.\nProvjerite karticu u čitaču.\nPonovo se prijavite na sustav CEZIH.";
                    log.Fatal(error);
                    return (int)ReturnValue.ERROR_CRITICAL;
                }

                // No remote call when the patient was already verified today; the caller gets
                // NONE.
                if (SqlMethods.IsVerificationDateToday(_dbConnStr, patientCode)) return (int)ReturnValue.NONE;

                // The database setting chooses the direct HZZO route, whose result is returned as
                // is. The finally still records the timing.
                if (SqlMethods.GetPatientPolicyStatusFromHzzoWebService(_dbConnStr, out error))
                {
                    return UpdatePatientPolicyStatusHzzo(patientCode, out error);
                }

                // The request XML is built before the send timer starts, so its duration isn't
                // counted as send time.
                if (!CreateXmlGetHealthInsuranceStatus(policyStatusId, patientCode, patientCodeType, insuranceCompany, out xmlFile, out error)) return (int)ReturnValue.ERROR_INFO;
                dtSendRequestStart = DateTime.Now; //db
                string healthMessageId = string.Empty;
                try
                {
                    healthMessageId = _hcagent.GetHealthInsuranceStatus(xmlFile);
                }
                catch (Exception ex)
                {
                    // Only these two messages trigger one new login and a single resend. A failed
                    // login, or any other error, goes to the outer catch.
                    if (ex.Message.Contains("HTTP status 403") || ex.Message.Contains("Sending of new messages is not allowed"))
                    {
                        ReturnValue cr = HCLogin(out error);
                        if (cr != ReturnValue.NONE)
                        {
                            log.Info("GetPatientPolicyStatus: Relogged failed");
                            // Rethrows the original send exception, so HandleExceptions sees that
                            // message rather than the login failure.
                            throw ex;
                        }
                        else
                        {
                            log.Info("GetPatientPolicyStatus: Relogged ok");
                            healthMessageId = _hcagent.GetHealthInsuranceStatus(xmlFile);
                        }
                    }
                    else
                    {
                        throw ex;
                    }
                }
                dtSendRequestEnd = DateTime.Now; //db
                // An empty id means the request wasn't accepted. The ReasonCode entry in Data tags
                // the exception for logging.
                if (healthMessageId == string.Empty)
                {
                    log.Fatal("GetPatientPolicyStatus return: Empty string");
                    error = "Greška:Prilikom dohvaćanja statusa osiguranja pacijenta nije dobiven odgovor\nsa sustava CEZIH. Pokušajte ponovo.";
                    Exception ex = new Exception("GetPatientPolicyStatus return: Empty string");
                    ex.Data.Add("ReasonCode", "UPDATEPATIENTPOLICYSTATUS_FAILED");
                    throw ex;
                }
                // Stores the agent's message id with policyStatusId, so OnHealthInsuranceResult
                // can find this row and the patient code when the answer arrives.
                SqlMethods.LogPatientPolicyStatusRequest(_dbConnStr, policyStatusId, healthMessageId, patientCode);
            }
            catch (Exception ex)
            {
                log.Fatal(ex.Message, ex.InnerException);
                // Whatever code HandleExceptions returns, this method returns ERROR_INFO.
                // HandleExceptions may still disconnect the VPN.
                HandleExceptions("GetPatientPolicyStatus: ", ex, out error);
                return (int)ReturnValue.ERROR_INFO;
            }
            finally
            {
                // Timing is recorded on every path, success or failure.
                dtEnd = DateTime.Now; //db
                SqlMethods.LogTime("GetPatientPolicyStatus", dtStart, dtEnd, dtSendRequestStart, dtSendRequestEnd); //db
            }
            return (int)ReturnValue.NONE;
        }
        /// <summary>
        /// Runs the direct HZZO lookup without the reader, VPN or MBO checks of the other policy
        /// methods.
        /// </summary>
        [WebMethod]
        public int GetPatientPolicyStatusHzzo(string patientCode, out string error)
        {
            error = string.Empty;
            return UpdatePatientPolicyStatusHzzo(patientCode, out error);
        }
        /// <summary>
        /// Queries the HZZO insurance service directly over HTTPS, authenticating with a client
        /// certificate from the card, and writes the basic and supplementary policy state for the
        /// patient. If the service call fails, both are saved as "Nepoznato" and the method still
        /// returns NONE with the exception message in error. Only an empty HZZO URL or an earlier
        /// exception gives a failure code.
        /// </summary>
        public int UpdatePatientPolicyStatusHzzo(string patientCode, out string error)
        {
            DateTime dtStart = DateTime.Now; //db
            DateTime dtEnd = DateTime.Now; //db
            DateTime dtSendRequestStart = DateTime.Now; //db
            DateTime dtSendRequestEnd = DateTime.Now; //db

            Guid policyStatusId = Guid.NewGuid();
            string mbo = string.Empty;
            // Default state for a policy when no active number is found.
            string policyActiveHealth = "Istekla";
            string policyHealthNumber = string.Empty;
            string policyAddInsNumber = string.Empty;
            // Generated service client. Its URL and client certificate are set just before the
            // call.
            hzzoWebService.osiginfo osi = new hzzoWebService.osiginfo();//HZZO WS proxy class
            error = string.Empty;

            // If no card certificate qualifies, this empty certificate is the one attached to the
            // request.
            X509Certificate2 x509 = new X509Certificate2();
            X509Store userMyStore = null;
            try
            {
                // An empty endpoint returns ERROR_CRITICAL. The finally still logs timing and a
                // response row.
                if (_hzzoWebServiceUrl == string.Empty)
                {
                    error = "Nije definirana Internet adresa za HZZO WebService.";
                    log.Fatal(error);

                    return (int)ReturnValue.ERROR_CRITICAL;
                }

                mbo = "1.1.1.1-" + _aid + "_" + Guid.NewGuid().ToString();

                userMyStore = new X509Store(StoreName.My, StoreLocation.CurrentUser);
                userMyStore.Open(OpenFlags.ReadOnly);
                // count tracks how many candidates remain. It is decremented before each try, so 0
                // inside the catch means the last certificate failed. Example: with two
                // certificates, only a failure of the second is logged.
                int count = userMyStore.Certificates.Find(X509FindType.FindBySubjectName, "cezih", true).Count;
                foreach(X509Certificate2 c509 in userMyStore.Certificates.Find(X509FindType.FindBySubjectName, "cezih", true))
                {
                    count--;
                    try
                    {
                        if (c509.HasPrivateKey)
                        {
                            //Undo-ing impersonation otherwise access denied exception
                            GlobalFunctions.UndoImpersonation();
                            // The private key is read while impersonation is undone, and
                            // impersonation is started again right after, whether or not it was
                            // active on entry.
                            var key = c509.PrivateKey as ICspAsymmetricAlgorithm;
                            GlobalFunctions.ImpersonateValidUser();//start old_impersonation;
                            // The key must be CSP-based; other key types cast to null and the
                            // certificate is passed over. The first one with a non-empty subject
                            // is used.
                            if (key != null)
                            {
                                string subject = c509.Subject;
                                if (subject != string.Empty)
                                {
                                    x509 = c509;
                                    break;
                                }
                            }
                        }
                    }
                    catch (Exception ex)
                    {
                        // The mismatch message is set only when the last candidate fails with an
                        // internal error. Earlier failures are silent.
                        if (ex.Message.Contains("An internal error") && count == 0)
                        {
                            error = "Greška:Certifikat ne odgovara kartici u čitaču.";
                        }
                        if (count == 0)
                            log.Fatal(error + ex.Message);
                    }
                }

                // The request row is written before the service call, so a failing call still has
                // a request row.
                SqlMethods.LogPatientPolicyStatusRequest(_dbConnStr, policyStatusId, mbo, patientCode);

                // Sets the process-wide validation callback, so it affects every later HTTPS call
                // in the app domain. It accepts a server certificate only when there are no policy
                // errors.
                ServicePointManager.ServerCertificateValidationCallback = (sender1, cert, chain, sslError) => { return sslError == System.Net.Security.SslPolicyErrors.None; };

                hzzoWebService.osigInfoForPharmacyResponseOsigInfoForPharmacyOutput outOsigInfo = new hzzoWebService.osigInfoForPharmacyResponseOsigInfoForPharmacyOutput();
                if (_hzzoWebServiceUrl == string.Empty) _hzzoWebServiceUrl = "https://servis.hzzo-net.hr/osiginfo-2";
                try
                {
                    // PreAuthenticate makes the client send authentication information with the
                    // first request.
                    osi.Url = _hzzoWebServiceUrl;
                    osi.ClientCertificates.Add(x509);
                    osi.PreAuthenticate = true;
                    outOsigInfo = osi.osigInfoForPharmacy(patientCode);
                    // The status row is saved as soon as the service answers, before the policy
                    // rows.
                    SqlMethods.SaveInsuranceStatus(_dbConnStr, patientCode);
                    //Base (Osnovno) policy
                    policyActiveHealth = "Istekla";
                    policyHealthNumber = string.Empty;
                    policyAddInsNumber = string.Empty;
                    if (outOsigInfo.AktivnaPolicaOsnovno != null)
                    {
                        // The last entry's number is kept, and the state becomes "Aktivna" if any
                        // entry had a non-empty number. Example: entries "" and "N1" give number
                        // "N1" and state "Aktivna".
                        for (int j = 0; j < outOsigInfo.AktivnaPolicaOsnovno.Length; j++)
                        {
                            //GlobalFunctions.Convert2UTF8 not neccessary because of ConvertToHrChar(dll) in GlobalFunctions.Convert2win
                            policyHealthNumber = outOsigInfo.AktivnaPolicaOsnovno[j].Broj;
                            if (policyHealthNumber == string.Empty)
                            {
                                // Count() on the array equals Length, so only an empty number in
                                // the final entry is logged.
                                if (j == outOsigInfo.AktivnaPolicaOsnovno.Count() - 1)
                                {
                                    log.Fatal("Broj osnovnog osiguranja je prazan: '" + outOsigInfo.AktivnaPolicaOsnovno[j].Broj + "'");
                                }
                            }
                            else
                            {
                                policyActiveHealth = "Aktivna";
                            }
                   
                        }
                    }
                    // Saved even when no basic policy came back, then with an empty number and
                    // state "Istekla".
                    SqlMethods.SaveHealthInsurance(_dbConnStr, patientCode, policyHealthNumber, policyActiveHealth);

                    //Add ins
                    policyActiveHealth = "Istekla";
                    // The supplementary policy is a single object, not an array; a non-empty
                    // number makes it active.
                    if (outOsigInfo.AktivnaPolicaDopunsko != null)
                    {
                        policyAddInsNumber = outOsigInfo.AktivnaPolicaDopunsko.Broj;
                        if (policyAddInsNumber != string.Empty) policyActiveHealth = "Aktivna";
                    }
                    SqlMethods.SaveHealthAddIns(_dbConnStr, patientCode, policyAddInsNumber, policyActiveHealth);
                    string insuredMbo = outOsigInfo.MBOsiguraneOsobe;
                }
                catch (Exception ex)
                {
                    // Any failure of the call or the saves marks both policies "Nepoznato" with
                    // empty numbers and logs the response with the exception message.
                    error = ex.Message;
                    log.Fatal(ex.Message);
                    policyActiveHealth = "Nepoznato";
                    SqlMethods.SaveHealthInsurance(_dbConnStr, patientCode, string.Empty, policyActiveHealth);
                    SqlMethods.SaveHealthAddIns(_dbConnStr, patientCode, string.Empty, policyActiveHealth);

                    SqlMethods.SaveInsuranceStatus(_dbConnStr, patientCode);

                    SqlMethods.LogPatientPolicyStatusResponse(_dbConnStr, policyStatusId, mbo, error);
                }
            }
            catch (Exception ex)
            {
                // Failures outside the service call land here. HandleExceptions is used only for
                // its logging and possible VPN disconnect; its code and message are discarded and
                // ERROR_INFO is returned.
                log.Fatal(ex.Message, ex.InnerException);
                error = ex.Message;
                string err1 = string.Empty;
                HandleExceptions("UpdatePatientPolicyStatusHzzo: ", ex, out err1);
                policyActiveHealth = "Nepoznato";
                SqlMethods.SaveHealthInsurance(_dbConnStr, patientCode, string.Empty, policyActiveHealth);
                SqlMethods.SaveHealthAddIns(_dbConnStr, patientCode, string.Empty, policyActiveHealth);
                return (int)ReturnValue.ERROR_INFO;
            }
            finally
            {
                // The store is closed only if it was created; the response row is logged on every
                // path.
                if (userMyStore != null) userMyStore.Close();
                dtEnd = DateTime.Now; //db
                SqlMethods.LogTime("UpdatePatientPolicyStatusHzzo", dtStart, dtEnd, dtSendRequestStart, dtSendRequestEnd); //db
                SqlMethods.LogPatientPolicyStatusResponse(_dbConnStr, policyStatusId, mbo, error);
            }
            return (int)ReturnValue.NONE;
        }

        private void _hzzoWebService_OnOsigInfoForPharmacyCompleted(object sender, EventArgs e)
        {
            hzzoWebService.osigInfoForPharmacyCompletedEventArgs osigInfoEvent = (hzzoWebService.osigInfoForPharmacyCompletedEventArgs)e;
            string policyAddInsNumber = string.Empty;
            string policyHealthNumber = string.Empty;

            try
            {
                hzzoWebService.osigInfoForPharmacyResponseOsigInfoForPharmacyOutput serviceOutput = osigInfoEvent.Result;
                if (serviceOutput.AktivnaPolicaOsnovno != null) policyHealthNumber = serviceOutput.AktivnaPolicaOsnovno[0].Broj;
                if (serviceOutput.AktivnaPolicaDopunsko != null) policyAddInsNumber = serviceOutput.AktivnaPolicaDopunsko.Broj;
                string mbo = serviceOutput.MBOsiguraneOsobe;
                Exception ExError = osigInfoEvent.Error;
            }
            catch (Exception ex)
            {
                string error = string.Empty;
                log.Fatal(ex.Message, ex.InnerException);
                HandleExceptions("UpdatePatientPolicyStatus: ", ex, out error);
            }
        }
        /// <summary>
        /// Same flow as GetPatientPolicyStatus: reader/VPN check, MBO match, skip if verified
        /// today, optional direct HZZO route, then an asynchronous CEZIH request with one resend
        /// after a new login. Only log texts and the timing name differ, so changes to one belong
        /// in both.
        /// </summary>
        [WebMethod]
        public int UpdatePatientPolicyStatus(string mbo, string patientCode, int patientCodeType, int insuranceCompany, out string error)
        {
            DateTime dtStart = DateTime.Now; //db
            DateTime dtEnd = DateTime.Now; //db
            DateTime dtSendRequestStart = DateTime.Now; //db
            DateTime dtSendRequestEnd = DateTime.Now; //db
            Guid policyStatusId = Guid.NewGuid();

            string xmlFile = string.Empty;
            error = string.Empty;
            try
            {
                if (!CheckDefaults(out error))
                {
                    log.Info(error);
                    return (int)ReturnValue.ERROR_INFO;
                }
                //TEST or prod - smart card is changed
                if (_mbo != mbo || _mbo == string.Empty)
                {
                    log.Fatal("MBO WS: " + _mbo);
                    log.Fatal("MBO From Client: " + mbo);
                    error = "Greška:Kartica je promijenjena.\nProvjerite karticu u čitaču.\nPonovo se prijavite na sustav CEZIH.";
                    log.Fatal(error);
                    return (int)ReturnValue.ERROR_CRITICAL;
                }

                // A patient verified today returns NONE without contacting either service.
                if (SqlMethods.IsVerificationDateToday(_dbConnStr, patientCode)) return (int)ReturnValue.NONE;

                // When the database selects the HZZO service, that synchronous path replaces the
                // CEZIH request entirely.
                if (SqlMethods.GetPatientPolicyStatusFromHzzoWebService(_dbConnStr, out error))
                {
                    return UpdatePatientPolicyStatusHzzo(patientCode, out error);
                }

                if (!CreateXmlGetHealthInsuranceStatus(policyStatusId, patientCode, patientCodeType, insuranceCompany, out xmlFile, out error)) return (int)ReturnValue.ERROR_INFO;
                dtSendRequestStart = DateTime.Now; //db
                //Send request for insurance status 
                string healthMessageId = string.Empty;
                try
                {
                    // Returns the message id at once; the insurance data itself arrives later
                    // through OnHealthInsuranceResult.
                    healthMessageId = _hcagent.GetHealthInsuranceStatus(xmlFile);
                }
                catch (Exception ex)
                {
                    //Sending of new messages is not allowed at the moment - user is logged out - occurs after failed GetHealthInsuranceStatus - log me out and relogin
                    if (ex.Message.Contains("HTTP status 403") || ex.Message.Contains("Sending of new messages is not allowed"))
                    {
                        // One new login and one resend; a second failure is not caught here and
                        // goes to the outer catch.
                        ReturnValue cr = HCLogin(out error);
                        if (cr != ReturnValue.NONE)
                        {
                            log.Info("UpdatePatientPolicyStatus: Relogged failed");
                            throw ex;
                        }
                        else
                        {
                            log.Info("UpdatePatientPolicyStatus: Relogged ok");
                            healthMessageId = _hcagent.GetHealthInsuranceStatus(xmlFile);
                        }
                    }
                    else
                        throw ex;
                }
                dtSendRequestEnd = DateTime.Now; //db
                // An empty id is treated as a failed request and thrown, so no request row is
                // written for it.
                if (healthMessageId == string.Empty)
                {
                    log.Fatal("UpdatePatientPolicyStatus return: Empty string");
                    error = "Greška:Prilikom dohvaćanja statusa osiguranja pacijenta nije dobiven odgovor\nsa sustava CEZIH. Pokušajte ponovo.";
                    Exception ex = new Exception("UpdatePatientPolicyStatus return: Empty string");
                    ex.Data.Add("ReasonCode", "UPDATEPATIENTPOLICYSTATUS_FAILED");
                    throw ex;
                }
                SqlMethods.LogPatientPolicyStatusRequest(_dbConnStr, policyStatusId, healthMessageId, patientCode);
            }
            catch (Exception ex)
            {
                log.Fatal(ex.Message, ex.InnerException);
                HandleExceptions("UpdatePatientPolicyStatus: ", ex, out error);
                // The client always gets ERROR_INFO here, even when HandleExceptions classified
                // the error as critical.
                return (int)ReturnValue.ERROR_INFO;
            }
            finally
            {
                dtEnd = DateTime.Now; //db
                SqlMethods.LogTime("UpdatePatientPolicyStatus", dtStart, dtEnd, dtSendRequestStart, dtSendRequestEnd); //db
            }
            return (int)ReturnValue.NONE;
        }

        /// <summary>
        /// Builds the UpitOStatusuPolice request identifying the patient, writes it to an XML log
        /// file named after the patient code, and returns the document text. Exceptions return
        /// false with the text in error.
        /// </summary>
        private bool CreateXmlGetHealthInsuranceStatus(Guid policyStatusId, string patientCode, int patientCodeType, int insuranceCompany, out string xmlDoc, out string error) 
        {
            xmlDoc = string.Empty;
            error = string.Empty;
            try
            {
                XmlDocument doc = new XmlDocument();
                XmlNode root = doc.CreateElement("UpitOStatusuPolice");
                doc.AppendChild(root);
                XmlDeclaration xmldecl = doc.CreateXmlDeclaration("1.0", "UTF-8", null);
                doc.InsertBefore(xmldecl, root);

                XmlNode rootpis = null;
                XmlNode seq = null;
                XmlNode element = null;
                rootpis = doc.CreateElement("IdentifikacijaPacijenta");

                // patientCodeType 1 sends the code as MBOsiguraneOsobe and 2 sends it as a policy
                // number. Any other value leaves IdentifikacijaPacijenta empty. This numbering
                // differs from CreateXmlSendRetrievePrescriptionHRV, where 0 selects
                // MBOsiguraneOsobe.
                if (patientCodeType == 1)//Health insurance card code
                {
                    seq = doc.CreateElement("MBOsiguraneOsobe");
                    seq.InnerText = patientCode;
                    rootpis.AppendChild(seq);
                }
                else if (patientCodeType == 2)//Health insurance policy number
                {
                    // Example: type 2, insuranceCompany 2 and code "X" give PolicaOsiguranja with
                    // OsiguravateljITipPolice "HZZODopunsko" and BrojPolice "X". A company other
                    // than 1 or 2 gives "Nepoznato".
                    seq = doc.CreateElement("PolicaOsiguranja");
                    element = doc.CreateElement("OsiguravateljITipPolice");
                    element.InnerText = "Nepoznato";
                    if (insuranceCompany == 1) element.InnerText = "HZZOOsnovno";
                    else if (insuranceCompany == 2) element.InnerText = "HZZODopunsko";

                    seq.AppendChild(element);

                    element = doc.CreateElement("BrojPolice");
                    element.InnerText = patientCode;
                    seq.AppendChild(element);

                    rootpis.AppendChild(seq);
                }
                root.AppendChild(rootpis);

                // One log file per patient code, so a later request for the same patient replaces
                // it.
                string filename = "UpitOStatusuPolice_" + patientCode.ToString() + ".xml";
                LogXml.Log(doc, filename);

                xmlDoc = doc.InnerXml;
            }
            catch (Exception ex)
            {
                log.Fatal(ex.Message, ex.InnerException);
                error = "Greška:" + ex.ToString();
                return false;
            }
            return true;
        }

        #endregion

        #region PatientInformationResponse

        /// <summary>
        /// Handles an asynchronous insurance answer from the agent. It finds the original request
        /// row by message id, logs the response, saves the policy data from the payload and
        /// remembers the id for OnEndSendRequest. Errors are only logged, because an event handler
        /// has no caller to report to.
        /// </summary>
        private void _hcagent_OnHealthInsuranceResult(object sender, EventArgs e)//PosebnoOsiguranjeOpciPodaci
        {
            DateTime dtStart = DateTime.Now; //db
            DateTime dtEnd = DateTime.Now; //db
            DateTime dtSendRequestStart = DateTime.Now; //db
            DateTime dtSendRequestEnd = DateTime.Now; //db

            // Guid.Empty until the lookup fills it.
            Guid policyStatusId = new Guid();
            string patientCode = string.Empty;
            int policyHealthTotalRecord = 0;
            int policyHealth = 0;
            int policyAdd = 0;
            
            try
            {
                com.calvalin.healthcare.IHealthInsuranceResult hisr = (com.calvalin.healthcare.IHealthInsuranceResult)e;
                string healthMessageId = hisr.RequestId;

                // Returns the stored policyStatusId, the number of responses recorded so far and
                // the patient code for this message id.
                SqlMethods.GetPolicyStatusIdAndPatientCode(_dbConnStr, healthMessageId, out policyStatusId, out policyHealthTotalRecord, out patientCode);
                policyHealth = hisr.TotalResponses;
                // Extra responses are counted against what is stored. Example: TotalResponses 2
                // and stored total 1 give policyAdd 1.
                policyAdd = hisr.TotalResponses - policyHealthTotalRecord;
                // When more responses arrived than recorded, a new request row with a fresh id is
                // logged for the same message and patient.
                if (policyAdd > 0) SqlMethods.LogPatientPolicyStatusRequest(_dbConnStr, Guid.NewGuid(), healthMessageId, patientCode);


                SqlMethods.LogPatientPolicyStatusResponse(_dbConnStr, policyStatusId, hisr, policyAdd, policyHealth);

                string phirString = string.Empty;

                if (hisr.HealthInsuranceResultPayload.ToString() != null) phirString = hisr.HealthInsuranceResultPayload.ToString();
                                
                // The payload decides whether the basic or the supplementary policy table is
                // updated.
                SaveToSqlHealthInsuranceResult(phirString, patientCode);

                //insert new record with new patientCode if 2nd is insuranceResult null
                if (policyAdd == 0) SqlMethods.SaveInsuranceStatus(_dbConnStr, patientCode);
                // Set only after successful handling. OnEndSendRequest then skips the end event
                // for this id.
                _healthMessageId = healthMessageId;
            }
            catch (Exception ex)
            {
                // Exceptions stop the remaining steps, including the status save, but they reach
                // the agent only as a log line.
                log.Fatal(ex.Message, ex.InnerException);
            }
            finally
            {
                dtEnd = DateTime.Now; //db
                SqlMethods.LogTime("OnHealthInsuranceResult", dtStart, dtEnd, dtSendRequestStart, dtSendRequestEnd); //db
            }
        }

        /// <summary>
        /// Parses an insurance result payload and saves it by policy type: "Osnovno" goes to the
        /// basic table and "Dopunsko" to the supplementary one. Any other type saves nothing but is
        /// still logged to a file. Returns an empty string, or "Greška:" plus the exception text.
        /// </summary>
        private static string SaveToSqlHealthInsuranceResult(string healthInsuranceResultPayload, string patientCode)
        {
            //HealthInsuranceInfoResponse
            //PosebnoOsiguranjeOpciPodaci - osnovno and dopunsko

            try
            {
                XmlDocument xmlDoc = new XmlDocument();
                XmlNodeList responseCode = null;

                // An empty payload saves nothing and returns an empty string.
                if (healthInsuranceResultPayload != string.Empty)
                {
                    xmlDoc.LoadXml(healthInsuranceResultPayload);

                    // Only the first TipPoliceOsiguranja element counts. If it is missing, Item(0)
                    // is null and the catch returns an error.
                    responseCode = xmlDoc.GetElementsByTagName("TipPoliceOsiguranja");
                    if (responseCode.Item(0).InnerText == "Osnovno")
                        SqlMethods.SaveHealthInsurance(_dbConnStr, patientCode, xmlDoc);
                    else if (responseCode.Item(0).InnerText == "Dopunsko")
                        SqlMethods.SaveHealthAddIns(_dbConnStr, patientCode, xmlDoc);

                    // Example name: "OdgovorNaUpitOStatusuPolice_" plus patient code, then
                    // "_Osnovno.xml".
                    string filename = "OdgovorNaUpitOStatusuPolice_" + patientCode.ToString() + "_" + responseCode.Item(0).InnerText + ".xml";
                    LogXml.Log(xmlDoc, filename);
                }
            }
            catch (Exception ex)
            {
                // The text starts with "Greška:", the same error convention used by the other
                // methods.
                log.Fatal(ex.Message, ex.InnerException);
                return "Greška:" + ex.ToString();
            }
            return string.Empty;
        }
        #endregion

        #endregion

        #region Prescriptions
        #region SendRetrievePrescription request
        /// <summary>
        /// Asks CEZIH for a patient's prescriptions and stores the request, result and every
        /// returned prescription in the database. requestId gives the client the id under which the
        /// prescriptions are saved. A changed card disconnects the VPN and returns ERROR_CRITICAL.
        /// Exceptions return whatever code HandleExceptions chooses.
        /// </summary>
        [WebMethod]
        public int GetPrescByPatient(string mbo, int cashRegister, string patientCode, int patientCodeType, out string requestId, out string error)
        {
            DateTime dtStart = DateTime.Now; //db
            DateTime dtEnd = DateTime.Now; //db
            DateTime dtSendRequestStart = DateTime.Now; //db
            DateTime dtSendRequestEnd = DateTime.Now; //db

            Guid useRetrievePrescriptionId = Guid.NewGuid();
            string xmlFile = string.Empty;
            error = string.Empty;
            requestId = string.Empty;
            try
            {
                if (!CheckDefaults(out error))
                {
                    log.Info(error);
                    return (int)ReturnValue.ERROR_INFO;
                }
                // Unlike the policy methods, a mismatch here also disconnects the VPN.
                if (_mbo != mbo || _mbo == string.Empty)
                {
                    log.Fatal("MBO: " + _mbo);
                    log.Fatal("MBO From Client: " + mbo);
                    error = "Greška:Kartica u čitaču je promijenjena.\nProvjerite karticu u čitaču.\nPonovo se prijavite na sustav CEZIH.";
                    log.Fatal(error);
                    DisconnectVPN(out string errorVPN);
                    return (int)ReturnValue.ERROR_CRITICAL;
                }
                // Set before the XML is built, so the client receives the id even when a later
                // step fails.
                requestId = useRetrievePrescriptionId.ToString();
                if (!CreateXmlSendRetrievePrescriptionHRV(useRetrievePrescriptionId, patientCodeType, patientCode, out xmlFile, out error)) return (int)ReturnValue.ERROR_INFO;
                // The request row is saved before sending, so the result and prescriptions can
                // reference it.
                SqlMethods.SaveSendRetrievePrescriptionHRV(_dbConnStr, useRetrievePrescriptionId, cashRegister, patientCode, patientCodeType);

                com.calvalin.healthcare.IRetrievePrescriptionHRVRequestResult retrievePrescriptionHRVRequestResult = null;
                dtSendRequestStart = DateTime.Now; //db
                string healthMessageId = string.Empty;
                try
                {
                    // Synchronous: the prescriptions come back in the returned object, not through
                    // an event.
                    retrievePrescriptionHRVRequestResult = _hcagent.SendRetrievePrescriptionHRV(xmlFile);
                }
                catch (Exception ex)
                {
                    if (ex.Message.Contains("HTTP status 403") || ex.Message.Contains("Sending of new messages is not allowed"))
                    {
                        ReturnValue cr = HCLogin(out error);
                        if (cr != ReturnValue.NONE)
                        {
                            log.Info("GetPrescByPatient: Relogged failed");
                            throw ex;
                        }
                        else
                        {
                            log.Info("GetPrescByPatient: Relogged ok");
                            retrievePrescriptionHRVRequestResult = _hcagent.SendRetrievePrescriptionHRV(xmlFile);
                        }
                    }
                    else
                        throw ex;
                }
                dtSendRequestEnd = DateTime.Now; //db
                // A null result, which an invalid patient code produces, is thrown with the reason
                // GETPRESCBYPATIENT_FAILED.
                if (retrievePrescriptionHRVRequestResult == null) //Empty response for invalid patientCode
                {
                    log.Fatal("GetPrescByPatient return: null");
                    error = "Greška:Prilikom dohvaćanja recepta nije dobiven odgovor\nsa sustava CEZIH. Pokušajte ponovo dohvatiti recepte.";
                    Exception ex = new Exception("GetPrescByPatient return: null");
                    ex.Data.Add("ReasonCode", "GETPRESCBYPATIENT_FAILED");
                    throw ex;
                }
                // Saved before the acknowledgement is checked, so refused requests are recorded
                // too.
                SqlMethods.SaveResultSendRetrievePrescriptionHRV(_dbConnStr, useRetrievePrescriptionId, retrievePrescriptionHRVRequestResult);

                // Without an application acknowledgement, details are logged. An "Internal System
                // Error" text disconnects the VPN and returns ERROR_INFO; any other refusal
                // returns NONE.
                if (retrievePrescriptionHRVRequestResult.AckCode != com.calvalin.healthcare.AckTypeCode.atcAppAck)
                {
                    string errorCode = string.Empty;
                    if (retrievePrescriptionHRVRequestResult.Text != null)  errorCode = retrievePrescriptionHRVRequestResult.Text;
                    log.Fatal("AckCode: " + retrievePrescriptionHRVRequestResult.AckCode.ToString());
                    log.Fatal("MessageTypeCode: " + retrievePrescriptionHRVRequestResult.MessageTypeCode.ToString());
                    log.Fatal("ReasonCode: " + retrievePrescriptionHRVRequestResult.ReasonCode.ToString()); 
                    log.Fatal("ErrorCode: " + errorCode);

                    // Text is null-checked above, so errorCode is at least empty here.
                    if (errorCode.Contains("Internal System Error"))
                    {
                        string errorVPN = string.Empty;
                        VPN.DisconnectVPN(out errorVPN);
                        error = "Greška:Sustav cezih nije dostupan. Ponovo uspostavite VPN konekciju.";
                        return (int)ReturnValue.ERROR_INFO;
                    }


                    // The client sees success; the refusal is only in the log and the saved
                    // result.
                    return (int)ReturnValue.NONE;
                }
                // Prescriptions are saved only when the payload text contains "true".
                if (retrievePrescriptionHRVRequestResult.ResultPayload.Contains("true"))
                {
                    error = SaveToSqlListRequestByPatientPrescriptionHRV(useRetrievePrescriptionId, retrievePrescriptionHRVRequestResult.PrescriptionsInfo);
                    if (error.StartsWith("Greška:")) return (int)ReturnValue.ERROR_INFO;
                }
            }
            catch (Exception ex)
            {
                // The code from HandleExceptions is passed straight to the client, so it can be
                // ERROR_INFO, ERROR_CRITICAL or ERROR_CRITICAL_RESTART.
                ReturnValue cr = HandleExceptions("GetPrescByPatient: ", ex, out error);
                return (int)cr;
            }
            finally
            {
                dtEnd = DateTime.Now; //db
                SqlMethods.LogTime("GetPrescByPatient", dtStart, dtEnd, dtSendRequestStart, dtSendRequestEnd); //db
            }
            return (int)ReturnValue.NONE;
        }


        /// <summary>
        /// Builds ZahtjevZaReceptHRV with a request identifier and the patient search condition,
        /// logs it to a file named after the patient code, and returns its text. Errors return
        /// false with "Greška:" text in error.
        /// </summary>
        private bool CreateXmlSendRetrievePrescriptionHRV(Guid requestId, int patientCodeType, string patientCode, out string xmlDoc, out string error)
        {
            error = string.Empty;
            xmlDoc = string.Empty;
            try
            {
                XmlDocument doc = new XmlDocument();
                XmlNode root = doc.CreateElement("ZahtjevZaReceptHRV");
                doc.AppendChild(root);
                XmlDeclaration xmldecl = doc.CreateXmlDeclaration("1.0", "UTF-8", null);
                doc.InsertBefore(xmldecl, root);


                XmlNode element = doc.CreateElement("IdentifikatorZahtjeva");
                // The identifier is the last six characters of _aid followed by the GUID. Example:
                // _aid "XYZ123456" gives "123456" plus the 36-character GUID, 42 characters in
                // all. An _aid shorter than six characters throws.
                element.InnerText = _aid.Substring(_aid.Length - 6) + requestId.ToString();
                root.AppendChild(element);

                element = doc.CreateElement("UvijetPretrage");
                XmlNode seq1 = doc.CreateElement("IdentifikacijskiBrojPacijenta");
                XmlNode elementIdType = doc.CreateElement("TipIdentifikacije");
                // Types 0 to 4 map to the five identification kinds. Any other value leaves
                // TipIdentifikacije empty while the number is still sent.
                if (patientCodeType == 0) elementIdType.InnerText = "MBOsiguraneOsobe";
                else if (patientCodeType == 1) elementIdType.InnerText = "BrojBolesnickogListaINO";
                else if (patientCodeType == 2) elementIdType.InnerText = "BrojPutovnice";
                else if (patientCodeType == 3) elementIdType.InnerText = "BrojEuropskeKarteZO";
                else if (patientCodeType == 4) elementIdType.InnerText = "HZZOBrojOsiguraneOsobe";
                seq1.AppendChild(elementIdType);

                elementIdType = doc.CreateElement("IdentifikacijskiBroj");
                elementIdType.InnerText = patientCode;
                seq1.AppendChild(elementIdType);

                element.AppendChild(seq1);
                root.AppendChild(element);

                // One file per patient code, replaced on each new request.
                string filename = "SendRequest_" + patientCode + ".xml";
                LogXml.Log(doc, filename);

                xmlDoc = doc.InnerXml;
            }
            catch (Exception ex)
            {
                log.Fatal(ex.Message, ex.InnerException);
                error = "Greška:Neispravan xml zahtjev. CreateXmlSendRetrievePrescriptionHRV()" + ex.ToString();
                return false;
            }
            return true;
        }
        #endregion

        #region PrescriptionResponse

        /// <summary>
        /// Saves every prescription, and any reissue response, returned for a retrieval request.
        /// Each payload is logged to a file and written to the database under requestId. Returns an
        /// empty string, or "Greška:" plus the exception text.
        /// </summary>
        private string SaveToSqlListRequestByPatientPrescriptionHRV(Guid requestId, com.calvalin.healthcare.IPrescriptionsInfo iPrescriptionsInfo)
        {
            try
            {
                com.calvalin.healthcare.IPrescriptionHRVRequest[] iPrescriptionHRVRequest = iPrescriptionsInfo.prescriptionHRVRequest;
                // The request array is used without a null check, while the response array below
                // is checked.
                for (int i = 0; i < iPrescriptionHRVRequest.Length; i++)
                {
                    XmlDocument doc = new XmlDocument();
                    doc.LoadXml(iPrescriptionHRVRequest[i].PrescriptionHRVPayload);
                    XmlNodeList nodeList = doc.GetElementsByTagName("IdentifikatorRecepta");
                    // The first IdentifikatorRecepta names the log file. A payload without it
                    // makes Item(0) null and stops the loop.
                    string filename = "Presc_" + nodeList.Item(0).InnerText.ToString() + ".xml";
                    LogXml.Log(doc, filename);

                    SqlMethods.SaveListRequestByPatientPrescriptionHRV(_dbConnStr, requestId, iPrescriptionHRVRequest[i], doc);
                }

                com.calvalin.healthcare.IPrescriptionHRVResponse[] iPrescriptionHRVResponses = iPrescriptionsInfo.prescriptionHRVResponses;
                // Reissue responses are optional; when present each one is logged and saved.
                if (iPrescriptionHRVResponses != null)
                for (int i = 0; i < iPrescriptionHRVResponses.Length; i++)
                {
                    XmlDocument doc = new XmlDocument();
                    doc.LoadXml(iPrescriptionHRVResponses[i].ResultPayload);
                    XmlNodeList nodeList = doc.GetElementsByTagName("IdentifikatorRecepta");
                    // Example name: "ReissuePresc_" plus request GUID, "_0.xml" for the first
                    // response.
                    string filename = "ReissuePresc_" + requestId.ToString() + "_" + i.ToString() + ".xml";
                    LogXml.Log(doc, filename);

                    SqlMethods.SavePrescReissueDetails(_dbConnStr, requestId, iPrescriptionHRVResponses[i], doc);
                }
            }
            catch (Exception ex)
            {
                // Rows saved before the failure stay in the database; the rest are skipped.
                log.Fatal(ex.Message, ex.InnerException);
                return "Greška:" + ex.ToString();
            }
            return "";
        }
        #endregion

        #region Preuzimanje recepta TakeoverPresc
        /// <summary>
        /// Takes over a prescription identified by its G1 GUID. On success it returns the new
        /// takeover GUID as text, otherwise error text. Outcomes are saved on the takeover row,
        /// including a ReasonCode from the exception Data on failure. The status is marked taken
        /// over only when the reply is acknowledged and has no Greska element.
        /// </summary>
        [WebMethod]
        public string TakeoverPresc(string g1PrescriptionId)
        {
            DateTime dtStart = DateTime.Now; //db
            DateTime dtEnd = DateTime.Now; //db
            DateTime dtSendRequestStart = DateTime.Now; //db
            DateTime dtSendRequestEnd = DateTime.Now; //db

            Guid takeoverPrescId = Guid.NewGuid();
            string xmlFile = string.Empty;
            string error = string.Empty;
            try
            {
                // The failure is thrown with ReasonCode VPN_FAILED so the catch records it, and
                // the catch returns CheckDefaults' message.
                if (!CheckDefaults(out error))
                {
                    log.Info(error);
                    Exception ex = new Exception("TakeoverPresc: VPN disconnected");
                    ex.Data.Add("ReasonCode", "VPN_FAILED");
                    throw ex;
                }

                // A malformed GUID throws FormatException; the catch then returns error, which is
                // still empty here.
                Guid pGuid = new Guid(g1PrescriptionId);
                // The builder reports failure as a string starting with "Greška" instead of
                // throwing.
                xmlFile = CreateXmlSendTakeoverPrescriptionHRV(pGuid);
                if (xmlFile.StartsWith("Greška"))
                {
                    log.Fatal(xmlFile);
                    return xmlFile;
                }
                // The takeover row is written before sending, linking the new id to the
                // prescription.
                SqlMethods.SaveSendTakeoverPrescriptionHRV(_dbConnStr, takeoverPrescId, pGuid); //B id, B G1PrescriptionID

                com.calvalin.healthcare.ITakeoverPrescriptionHRVResult tphrv = null;
                dtSendRequestStart = DateTime.Now; //db
                string payload = string.Empty;
                try
                {
                    tphrv = _hcagent.SendTakeoverPrescriptionHRV(xmlFile);
                }
                catch (Exception ex)
                {
                    // As in the other senders, one new login and one resend, but the failure path
                    // also tags ReasonCode.
                    if (ex.Message.Contains("HTTP status 403") || ex.Message.Contains("Sending of new messages is not allowed"))
                    {
                        //Bez VPN dobijem sljedeći error:
                        //"Greška:Odjavljeni ste sa sustava CEZIH.\nPrijavite se ponovo na sustav CEZIH."
                        //Za svaki slučaj ne provjeravam VPN!!!
                        ReturnValue cr = HCLogin(out error);
                        // LOGIN_FAILED is added to the original exception's Data, which the catch
                        // then saves.
                        if (cr != ReturnValue.NONE)
                        {
                            log.Info("TakeoverPresc: Relogged failed");
                            ex.Data.Add("ReasonCode", "LOGIN_FAILED");
                            throw ex;
                        }
                        else
                        {
                            log.Info("TakeoverPresc: Relogged ok");
                            tphrv = _hcagent.SendTakeoverPrescriptionHRV(xmlFile);
                        }
                    }
                    else
                    {
                        // The ReasonCode is at most 98 characters. Example: a 150-character
                        // message keeps its first 98.
                        ex.Data.Add("ReasonCode", ex.Message.Length > 98 ? ex.Message.Substring(0, 98) : ex.Message);
                        throw ex;
                    }
                }
                dtSendRequestEnd = DateTime.Now; //db
                // No result object is thrown with reason TAKEOVER_FAILED.
                if (tphrv == null)
                {
                    log.Fatal("TakeoverPresc return: null");
                    error = "Greška:Prilikom preuzimanja recepta nije dobiven odgovor\nsa sustava CEZIH. Pokušajte ponovo preuzeti recept.";
                    Exception ex = new Exception("TakeoverPresc return: null");
                    ex.Data.Add("ReasonCode", "TAKEOVER_FAILED");
                    throw ex;
                }

                payload = string.Empty;
                string errorCode = string.Empty;
                // The reply payload is parsed even when it carries no error, so it can be logged
                // to a file.
                if (tphrv.ResultPayload != null)
                {
                    payload = tphrv.ResultPayload;
                    XmlDocument xPayload = new XmlDocument();//nema potrebe, jer osta u istoj metodi...
                    XmlNodeList nodes = null;
                    xPayload.LoadXml(payload);
                    // The first Greska element becomes the error returned to the client, with a
                    // "Greška:" prefix.
                    nodes = xPayload.GetElementsByTagName("Greska");
                    if (nodes.Count > 0)
                    {
                        errorCode = nodes.Item(0).InnerText;
                        error = "Greška:" + errorCode;
                    }
                    string filename = "TakeoverResponse_" + takeoverPrescId.ToString() + ".xml";
                    LogXml.Log(xPayload, filename);
                }
                //Add errorCode to payload
                SqlMethods.SaveResultSendTakeoverPrescriptionHRV(_dbConnStr, takeoverPrescId, tphrv, payload, errorCode);

                //??calvalin error
                if (error.StartsWith("Greška:")) return error;
                //??err. cezih user not logged in
                if (tphrv.AckCode != com.calvalin.healthcare.AckTypeCode.atcAppAck)
                {
                    // A reply that isn't an application acknowledgement is reported as a logout,
                    // without marking the prescription as taken over.
                    return "Greška:Odjavljeni ste sa sustava CEZIH.\nPonovo se prijavite na sustav CEZIH.";
                }
                // Reached only with no Greska element and an acknowledgement.
                SqlMethods.SaveTakeoverPrescriptionHRVStatus(_dbConnStr, pGuid);
            }
            catch (Exception ex)
            {
                // Before saving, the catch picks the ReasonCode from Data and a message of at most
                // 98 characters.
                log.Fatal(ex.Message, ex.InnerException);
                string exReason = string.Empty;
                string errorCode = string.Empty;
                if (ex.Data != null)
                {
                    // The first Data key containing "ReasonCode" wins; without one exReason stays
                    // empty.
                    foreach (System.Collections.DictionaryEntry de in ex.Data)
                    {
                        string key = de.Key as string;
                        if (key.Contains("ReasonCode"))
                        {
                            exReason = de.Value as string;
                            break;
                        }
                    }
                }
                errorCode = ex.Message.ToString();
                // Truncated to the same 98-character limit as the ReasonCode.
                if (errorCode.Length > 98) errorCode = ex.Message.Substring(0, 98);
                //save error at takeoverPrescHRVResult
                SqlMethods.SaveResultSendTakeoverPrescriptionHRV(_dbConnStr, takeoverPrescId, exReason, errorCode);
                // Returns error, which holds whatever message was set before the exception and may
                // be empty.
                return error;
            }
            finally
            {
                dtEnd = DateTime.Now; //db
                SqlMethods.LogTime("TakeoverPresc", dtStart, dtEnd, dtSendRequestStart, dtSendRequestEnd); //db
            }
            // The takeover GUID is also the key SaveResultSendTakeoverPrescriptionHRV wrote under.
            return takeoverPrescId.ToString();
        }
        /// <summary>
        /// Builds ZahtjevZaPreuzimanjemReceptHRV holding the prescription code looked up for the G1
        /// GUID, and writes it to a log file. Errors return "Greška:" plus the exception text
        /// instead of throwing.
        /// </summary>
        private string CreateXmlSendTakeoverPrescriptionHRV(Guid g1PrescriptionId)
        {
            try
            {
                //GetByID
                string prescriptionId = string.Empty;
                // The code is taken from the database; if nothing is found, the element below is
                // sent empty.
                SqlMethods.GetG1PrescriptionCode(_dbConnStr, g1PrescriptionId, out prescriptionId);

                XmlDocument doc = new XmlDocument();
                XmlNode root = doc.CreateElement("ZahtjevZaPreuzimanjemReceptHRV");
                doc.AppendChild(root);
                XmlDeclaration xmldecl = doc.CreateXmlDeclaration("1.0", "UTF-8", null);
                doc.InsertBefore(xmldecl, root);

                XmlNode elementPrescriptionId = doc.CreateElement("IdentifikatorRecepta");
                // This is the only element of the request.
                elementPrescriptionId.InnerText = prescriptionId;
                root.AppendChild(elementPrescriptionId);

                string filename = "Takeover_" + prescriptionId + ".xml";
                LogXml.Log(doc, filename);

                return doc.InnerXml;
            }
            catch (Exception ex)
            {
                log.Fatal(ex.Message, ex.InnerException);
                return "Greška:" + ex.ToString();
            }
        }
        #endregion

        #region Odgovor na Rp SendResult
        /// <summary>
        /// Sends the pharmacy's answer to a prescription and returns the result GUID as text, or
        /// error text. It won't send twice: a result status of 1 returns the stored result id. The
        /// confirmation arrives later through OnEndSendRequest, which then sends the financial
        /// report.
        /// </summary>
        [WebMethod]
        public string SendResult(string g1PrescriptionId, string comment, string answer, string atc, double qty)
        {
            DateTime dtStart = DateTime.Now; //db
            DateTime dtEnd = DateTime.Now; //db
            DateTime dtSendRequestStart = DateTime.Now; //db
            DateTime dtSendRequestEnd = DateTime.Now; //db

            Guid resultId = Guid.Empty;
            string xmlFile = string.Empty;
            string mbo = string.Empty;
            string HZZOCode = string.Empty;
            string qtyUoM = string.Empty;
            string hcpMessageId = string.Empty;
            string error = string.Empty;
            try
            {
                if (!CheckDefaults(out error))
                {
                    log.Info(error);
                    return error;
                }
                // Status 1 means a result was already accepted; repeating the call returns the
                // same id without sending.
                int resultStatus = SqlMethods.GetResultStatus(g1PrescriptionId, out resultId);
                if (resultStatus == 1)
                {
                    if (resultId == Guid.Empty) throw new Exception("U tablici G1Prescription SendResultStatus = 1, a ResultId je empty za Rp: " + g1PrescriptionId);
                    return resultId.ToString();
                }
                // New id for this attempt. It is used in the request log, the XML identifier and
                // the message-id row.
                resultId = Guid.NewGuid();
                Guid g1PrescriptionGuid = new Guid(g1PrescriptionId);

                //Logging first
                SqlMethods.LogPrescResultRequest(_dbConnStr, resultId, g1PrescriptionGuid, comment, answer, _aid.Substring(_aid.Length - 6), _mbo);

                // The XML builder's lookup receives the same resultId, and the request row was
                // already logged.
                xmlFile = CreateXmlSendPrescriptionHRVResponse(resultId, g1PrescriptionGuid, comment, answer, atc, qty);
                if (xmlFile.StartsWith("Greška"))
                {
                    log.Fatal(xmlFile);
                    return xmlFile;
                }

                //Get recipient info
                SqlMethods.GetG1Prescription(_dbConnStr, g1PrescriptionGuid, out hcpMessageId, out mbo, out HZZOCode, out qtyUoM, out g1PrescriptionId);
                dtSendRequestStart = DateTime.Now; //db
                // The recipient values come from the lookup above; the fixed code argument is
                // passed as it stands.
                string messageId = _hcagent.SendPrescriptionHRVResponse(xmlFile, "2010100", HZZOCode, hcpMessageId, mbo, qtyUoM);
                // An empty message id is only logged; it is still stored and the result id is
                // still returned.
                if (messageId == string.Empty) log.Fatal("SendResult: messageId is Empty for ResultId: " + resultId);
                dtSendRequestEnd = DateTime.Now; //db
                SqlMethods.LogPrescResultMessageId(_dbConnStr, resultId, g1PrescriptionId, messageId);
            }
            catch (Exception ex)
            {
                // Any exception becomes "Greška:" plus its text, so the client tells errors from
                // ids by that prefix.
                log.Fatal(ex.Message, ex.InnerException);
                return "Greška:" + ex.ToString();
            }
            finally
            {
                dtEnd = DateTime.Now; //db
                SqlMethods.LogTime("SendResult", dtStart, dtEnd, dtSendRequestStart, dtSendRequestEnd); //db
            }
            return resultId.ToString();
        }
        /// <summary>
        /// Builds OdgovorNaReceptHRV: identifier, prescription code, optional serial number and
        /// comment, and the answer. For a positive answer it adds the dispense time, drug type and
        /// code, optional usage, quantity and optional unit. Writes it to a log file and returns
        /// the text, or "Greška:" text on an exception.
        /// </summary>
        private string CreateXmlSendPrescriptionHRVResponse(Guid resultId, Guid g1PrescriptionId, string comment, string answer, string atc, double qty)
        {
            string prescCode = string.Empty;
            string g1PrescriptionCode = string.Empty;
            string intervention = string.Empty;
            string unitOfMeasure = string.Empty;
            string unit = string.Empty;
            try
            {
                // Fills prescription code, serial number, intervention type, usage text and unit
                // from the database.
                SqlMethods.GetG1Prescription(_dbConnStr, resultId, g1PrescriptionId, out prescCode, out g1PrescriptionCode, out intervention, out unitOfMeasure, out unit);

                XmlDocument doc = new XmlDocument();
                XmlNode root = doc.CreateElement("OdgovorNaReceptHRV");
                doc.AppendChild(root);
                XmlDeclaration xmldecl = doc.CreateXmlDeclaration("1.0", "UTF-8", null);
                doc.InsertBefore(xmldecl, root);

                XmlNode node = null;
                XmlNode seq = null;
                XmlNode element = null;
                XmlNode elementName = null;

                node = doc.CreateElement("IdentifikatorOdgovora");
                node.InnerText = _aid.Substring(_aid.Length - 6) + resultId.ToString();
                root.AppendChild(node);

                node = doc.CreateElement("IdentifikatorRecepta");
                node.InnerText = prescCode;
                root.AppendChild(node);

                // Empty values from the lookup leave the optional elements out instead of sending
                // them empty.
                if (g1PrescriptionCode.Length > 0)
                {
                    node = doc.CreateElement("SerijskiBrojRecepta");
                    node.InnerText = g1PrescriptionCode.ToString();
                    root.AppendChild(node);
                }
                if (comment.Length > 0)
                {
                    node = doc.CreateElement("Napomena");
                    // Comments are converted with Convert2UTF8 before insertion. A null comment
                    // throws on Length and returns an error string.
                    node.InnerText = GlobalFunctions.Convert2UTF8(comment);
                    root.AppendChild(node);
                }

                // Upper-cased before comparison, so "presc_result_ok" still selects the positive
                // branch.
                answer = answer.ToUpper();
                node = doc.CreateElement("Odgovor");
                seq = doc.CreateElement("InformacijaOIzdavanjuLijeka");
                seq.InnerText = answer;
                node.AppendChild(seq);
                // Only these two answers get the PotvrdanOdgovor block; any other answer sends
                // just InformacijaOIzdavanjuLijeka.
                if (answer == "PRESC_RESULT_OK" || answer == "PRESC_RESULT_OK_CANCEL_REPETATUR")
                {
                    seq = doc.CreateElement("PotvrdanOdgovor");
                    element = doc.CreateElement("VrijemeIzdavanjaLijeka");
                    DateTime dtNow = DateTime.Now;
                    // The "T" is copied literally, giving a 24-hour local timestamp with no
                    // separators.
                    element.InnerText = dtNow.ToString("yyyyMMddTHHmmss");
                    seq.AppendChild(element);

                    element = doc.CreateElement("IzdaniLijekoviISupstance");
                    elementName = doc.CreateElement("TipLijekaSupstance");
                    elementName.InnerText = intervention;
                    element.AppendChild(elementName);
                    elementName = doc.CreateElement("SifraLijekaSupstance");
                    elementName.InnerText = atc;
                    element.AppendChild(elementName);
                    if (unitOfMeasure.Length > 0)
                    {
                        elementName = doc.CreateElement("NacinUpotrebe");
                        elementName.InnerText = GlobalFunctions.Convert2UTF8(unitOfMeasure);
                        element.AppendChild(elementName);
                    }
                    elementName = doc.CreateElement("Kolicina");
                    // en-US culture keeps a dot as the decimal separator whatever the server
                    // culture. Example: 2.5 becomes "2.50".
                    elementName.InnerText = qty.ToString("0.00", new CultureInfo("en-US"));
                    element.AppendChild(elementName);
                    if (unit.Length > 0)//LPSIF
                    {
                        elementName = doc.CreateElement("Jedinica");
                        elementName.InnerText = unit;
                        element.AppendChild(elementName);
                    }
                    seq.AppendChild(element);

                    node.AppendChild(seq);
                }
                root.AppendChild(node);

                string filename = "SendPrescriptionHRVResponse_" + resultId.ToString() + ".xml";
                LogXml.Log(doc, filename);

                return doc.InnerXml;
            }
            catch (Exception ex)
            {
                log.Fatal(ex.Message, ex.InnerException);
                return "Greška:" + ex.ToString();
            }
        }
        private void _hcagent_OnBeginSendRequest(object sender, EventArgs e)
        {
            com.calvalin.healthcare.IBeginSendRequest speresult = (com.calvalin.healthcare.IBeginSendRequest)e;
            string serviceName = speresult.RequestId;
        }
        /// <summary>
        /// Runs for every completed agent request. It logs the result status and, for an accepted
        /// request, looks up the prescription by message id and calls SendReport with its values,
        /// so the financial report follows an accepted answer automatically. Errors are only
        /// logged.
        /// </summary>
        private void _hcagent_OnEndSendRequest(object sender, EventArgs e)
        {
            //Refresh response messages and Errors        
            try
            {
                com.calvalin.healthcare.IEndSendRequest sendRequestResult = (com.calvalin.healthcare.IEndSendRequest)e;
                // The end of the last handled insurance request is skipped, so it isn't logged as
                // a prescription result.
                if (sendRequestResult.RequestId == _healthMessageId) return;

                int status = 1;
                // Status 1 means acknowledged with no text; anything else is 255.
                if (sendRequestResult.AckCode != com.calvalin.healthcare.AckTypeCode.atcAppAck || sendRequestResult.Text != null) status = 255;

                // Logged for both statuses, so refused answers are recorded too.
                SqlMethods.LogPrescResultResponse(_dbConnStr, sendRequestResult, status);

                Guid resultId = new Guid();

                if (status == 1)
                {
                    string prescType = string.Empty;
                    string comment = string.Empty;
                    double patientTax = 0;
                    double qtyHours = 0;
                    double hzzoMoney = 0;
                    double totalPrice = 0;
                    // The amounts are read from the database by the message id this request was
                    // sent with.
                    SqlMethods.GetPrescriptionByResultMessageId(_dbConnStr, sendRequestResult.RequestId, out resultId, out prescType, out comment, out patientTax, out qtyHours, out hzzoMoney, out totalPrice);
                    // Arguments go in by position: patientTax to hzzoPrice, qtyHours to
                    // addPayment, hzzoMoney to hzzoPointAmount and totalPrice to hzzoDebit. The
                    // returned id or error string is not used.
                    SendReport(resultId.ToString(), prescType, comment, patientTax, qtyHours, hzzoMoney, totalPrice);
                }
            }
            catch (Exception ex)
            {
                log.Fatal(ex.Message, ex.InnerException);
            }
        }
        #endregion
        #region Izvještaj - Report SendReport
        //Parameter hzzodan value is uninitialized for patients without pis
        [WebMethod]
        public string SendReport(string g1PrescriptionId, string prescType, string comment, double hzzoPrice, double addPayment, double hzzoPointAmount, double hzzoDebit)
        {
            // Sends the financial report for a prescription whose result was accepted, and returns
            // the report GUID as text or error text. Unlike the other senders it checks only the
            // card reader, not the VPN.
            DateTime dtStart = DateTime.Now; //db
            DateTime dtEnd = DateTime.Now; //db
            DateTime dtSendRequestStart = DateTime.Now; //db
            DateTime dtSendRequestEnd = DateTime.Now; //db

            Guid reportId = Guid.Empty;
            Guid resultId = Guid.Empty;
            string xmlFile = string.Empty;
            string error = string.Empty;
            try
            {
                //Report ststus is for flag
                //Result status is error check because everything is done at previous query!
                if (!SmartCard.CheckCardReader(_smartCardReader, out error)) return error;
                // A report status of 1 returns the stored report id, so repeated calls from
                // OnEndSendRequest or the client don't send twice.
                int reportStatus = SqlMethods.GetReportStatus(g1PrescriptionId, out reportId);
                if (reportStatus == 1)
                {
                    if (reportId == Guid.Empty) throw new Exception("U tablici G1Prescription SendReportStatus = 1, a ReportId je empty za Rp: " + g1PrescriptionId);
                    return reportId.ToString();
                }
                //SendReport should be called after SendResult
                int resultStatus = SqlMethods.GetResultStatus(g1PrescriptionId, out resultId);
                // A report requires an accepted result with a non-empty result id; otherwise the
                // exception becomes a "Greška:" string.
                if (resultStatus != 1 || resultId == Guid.Empty) throw new Exception("U tablici G1Prescription SendResultStatus: " + resultStatus.ToString() + ", ResultId: " + resultId.ToString() + ", za Rp: " + g1PrescriptionId);

                reportId = Guid.NewGuid();
                Guid g1PrescriptionGuid = new Guid(g1PrescriptionId);
                // The report refers to the result through its identifier as sent to CEZIH, which
                // must exist.
                string aidResultId = SqlMethods.GetAidResultId(resultId);
                if (aidResultId == string.Empty) throw new Exception("U tablici G1PrescResult ne postoji AidResultId za ResultId: " + resultId);

                // Logged before the XML is built, so failed builds still leave a request row.
                SqlMethods.LogPrescReportRequest(_dbConnStr, reportId, g1PrescriptionGuid, comment, _mbo);
                xmlFile = CreateXmlSendPrescriptionHRV_HIReport(reportId, aidResultId, prescType, comment, hzzoPrice, addPayment, hzzoPointAmount, hzzoDebit);
                if (xmlFile.StartsWith("Greška:"))
                {
                    log.Fatal(xmlFile);
                    return xmlFile;
                }

                dtSendRequestStart = DateTime.Now; //db
                // The reply comes later through OnPrescriptionHRV_HIReportResult; only the message
                // id is stored now.
                string messageId = _hcagent.SendPrescriptionHRV_HIReport(xmlFile);
                if (messageId == string.Empty) log.Fatal("SendResult: messageId is Empty for ReportId: " + reportId);
                dtSendRequestEnd = DateTime.Now; //db
                SqlMethods.LogPrescReportMessageId(_dbConnStr, reportId, messageId);
            }
            catch (Exception ex)
            {
                // Every exception, including the status checks above, reaches the client as
                // "Greška:" plus its text.
                log.Fatal(ex.Message, ex.InnerException);
                return "Greška:" + ex.ToString();
            }
            finally
            {
                dtEnd = DateTime.Now; //db
                SqlMethods.LogTime("SendResult", dtStart, dtEnd, dtSendRequestStart, dtSendRequestEnd); //db
            }
            return reportId.ToString();
        }
        /// <summary>
        /// Builds ReceptHRVReport: identifier, optional comment, timestamp, four FinancijskiPodaci
        /// blocks, and the reference to the accepted result. Writes it to a log file and returns
        /// the text, or "Greška:" text on an exception.
        /// </summary>
        private string CreateXmlSendPrescriptionHRV_HIReport(Guid reportId, string aidResultId, string prescType, string comment, double hzzoPrice, double addPayment, double hzzoPointAmount, double hzzoDebit)
        {
            try
            {
                XmlDocument doc = new XmlDocument();
                XmlNode root = doc.CreateElement("ReceptHRVReport");
                doc.AppendChild(root);
                XmlDeclaration xmldecl = doc.CreateXmlDeclaration("1.0", "UTF-8", null);
                doc.InsertBefore(xmldecl, root);

                XmlNode node = node = doc.CreateElement("IdentifikatorRacuna");
                // Same last-six-characters-of-_aid prefix as the other identifiers, here followed
                // by the report GUID.
                node.InnerText = _aid.Substring(_aid.Length - 6) + reportId.ToString();
                root.AppendChild(node);
                if (comment.Length > 0)
                {
                    node = doc.CreateElement("Napomena");
                    node.InnerText = GlobalFunctions.Convert2UTF8(comment);
                    root.AppendChild(node);
                }

                DateTime dtNow = DateTime.Now;
                node = doc.CreateElement("DatumRacuna");
                node.InnerText = dtNow.ToString("yyyyMMddTHHmmss");
                root.AppendChild(node);


                XmlNode element = null;
                node = doc.CreateElement("FinancijskiPodaci");
                element = doc.CreateElement("VrstaFinancijskogPodatka");
                // Only prescType "HZZO_DOP" changes the first block's type value; every other
                // value gives the default.
                if (prescType == "HZZO_DOP") element.InnerText = "2";
                else element.InnerText = "1";
                node.AppendChild(element);

                element = doc.CreateElement("Iznos");
                element.InnerText = hzzoPrice.ToString("0.00", new CultureInfo("en-US"));
                node.AppendChild(element);

                root.AppendChild(node);

                node = doc.CreateElement("FinancijskiPodaci");
                element = doc.CreateElement("VrstaFinancijskogPodatka");
                element.InnerText = "3";
                node.AppendChild(element);

                element = doc.CreateElement("Iznos");
                // The third block carries the difference. Example: hzzoPrice 100 and addPayment 30
                // give "70.00".
                element.InnerText = (hzzoPrice - addPayment).ToString("0.00", new CultureInfo("en-US"));
                node.AppendChild(element);

                root.AppendChild(node);

                node = doc.CreateElement("FinancijskiPodaci");
                element = doc.CreateElement("VrstaFinancijskogPodatka");
                element.InnerText = "4";
                node.AppendChild(element);

                element = doc.CreateElement("Iznos");
                // Amounts are formatted with two decimals in en-US culture, so 5 becomes "5.00".
                element.InnerText = hzzoPointAmount.ToString("0.00", new CultureInfo("en-US"));
                node.AppendChild(element);

                root.AppendChild(node);

                node = doc.CreateElement("FinancijskiPodaci");
                element = doc.CreateElement("VrstaFinancijskogPodatka");
                // Only prescType "HZZOZZR" changes the fourth block's type value.
                if (prescType == "HZZOZZR") element.InnerText = "6";
                else element.InnerText = "5";
                node.AppendChild(element);

                element = doc.CreateElement("Iznos");
                element.InnerText = hzzoDebit.ToString("0.00", new CultureInfo("en-US"));
                node.AppendChild(element);

                root.AppendChild(node);


                // Links the report to the result identifier fetched in SendReport.
                node = doc.CreateElement("IdentifikatorOdgovoraNaRecept");
                node.InnerText = aidResultId;
                root.AppendChild(node);

                string filename = "Report_" + reportId.ToString() + ".xml";
                LogXml.Log(doc, filename);

                return doc.InnerXml;
            }
            catch (Exception ex)
            {
                log.Fatal(ex.Message, ex.InnerException);
                return "Greška:" + ex.ToString();
            }
        }
        /// <summary>
        /// Records the reply to a financial report: extracts any error code, sets status 1 or 255
        /// and writes the response row, then logs the payload to a file named by request id. Errors
        /// are only logged.
        /// </summary>
        private void _hcagent_OnPrescriptionHRV_HIReportResult(object sender, EventArgs e)
        {
            string errorCode = string.Empty;
            try
            {
                com.calvalin.healthcare.IPrescriptionHRV_HIReportResult phrv_hirr = (com.calvalin.healthcare.IPrescriptionHRV_HIReportResult)e;
                // GetXmlError parses the payload, so malformed XML throws into the catch and
                // nothing is recorded.
                if (phrv_hirr.ResultPayload != null) errorCode = GetXmlError(phrv_hirr.ResultPayload);

                int status = 1;
                // Any of the three conditions marks the report as failed with status 255.
                if (phrv_hirr.AckCode != com.calvalin.healthcare.AckTypeCode.atcAppAck || phrv_hirr.Text != null || errorCode != string.Empty) status = 255;

                // Written before the payload file, so the database has the outcome even if file
                // logging fails.
                SqlMethods.LogPrescReportResponse(_dbConnStr, phrv_hirr, errorCode, status);
                if (phrv_hirr.ResultPayload != null)
                {
                    XmlDocument doc = new XmlDocument();
                    doc.LoadXml(phrv_hirr.ResultPayload);
                    string filename = "ReportResponse_" + phrv_hirr.RequestId + ".xml";
                    LogXml.Log(doc, filename);
                }
            }
            catch (Exception ex)
            {
                log.Fatal(ex.Message, ex.InnerException);
            }
        }
        /// <summary>
        /// Returns the text of the first VrstaPogreske element, spelled with or without the háček,
        /// or an empty string if the payload mentions neither. The payload is parsed first, so
        /// malformed XML throws to the caller.
        /// </summary>
        private string GetXmlError(string resultPayload)
        {
            string errorCode = string.Empty;
            XmlDocument doc = new XmlDocument();
            doc.LoadXml(resultPayload);
            // The raw-text check picks which tag name to read; the ASCII spelling is tried first.
            if (resultPayload.Contains("VrstaPogreske")) errorCode = doc.GetElementsByTagName("VrstaPogreske").Item(0).InnerText.ToString();
            else if (resultPayload.Contains("VrstaPogreške")) errorCode = doc.GetElementsByTagName("VrstaPogreške").Item(0).InnerText.ToString();
            return errorCode;
        }
        private void _hcAgent_OnPrescriptionHRReportResult(object sender, EventArgs e)
        {
            com.calvalin.healthcare.IPrescriptionHRReportResult receptHRReportResult = (com.calvalin.healthcare.IPrescriptionHRReportResult)e;
        }
        #endregion
        #region Storno - Cancel
        /// <summary>
        /// Cancels a previously sent answer (docType 0) or report (docType 1) and returns the
        /// cancel GUID as text or error text. The original must be accepted, and the stored MBO of
        /// whoever sent it must match the logged-in _mbo. Any other docType skips both checks.
        /// </summary>
        [WebMethod]
        public string CancelPresc(string g1PrescriptionId, int docType) //action=storno + glavniscreen=false OR useDocument
        {
            DateTime dtStart = DateTime.Now; //db
            DateTime dtEnd = DateTime.Now; //db
            DateTime dtSendRequestStart = DateTime.Now; //db
            DateTime dtSendRequestEnd = DateTime.Now; //db

            Guid cancelId = Guid.NewGuid();
            string xmlFile = string.Empty;
            string error = string.Empty;

            try
            {
                if (!CheckDefaults(out error))
                {
                    log.Info(error);
                    return error;
                }
                // A malformed GUID throws here and becomes a "Greška:" string.
                Guid g1PrescriptionGuid = new Guid(g1PrescriptionId);

                //Report|result status is for flag
                if (docType == 1)
                {
                    Guid reportId = Guid.Empty;
                    // A report can be cancelled only once CEZIH accepted it (status 1).
                    int reportStatus = SqlMethods.GetReportStatus(g1PrescriptionId, out reportId);
                    if (reportStatus != 1)
                    {
                        error = "Za recept nije primljen \"odgovor na report\" od sustava Cezih. Brisanje nije moguće.";
                        log.Info(error);
                        return error;
                    }
                    // Only the card user whose MBO sent the report may cancel it.
                    if (!CheckOwnershipReport(g1PrescriptionGuid, out error))
                    {
                        log.Info(error);
                        return error;
                    }
                }
                else if (docType == 0)
                {
                    Guid resultId = Guid.Empty;
                    // A result can be cancelled only once CEZIH accepted it (status 1), and only
                    // by its own user.
                    int resultStatus = SqlMethods.GetResultStatus(g1PrescriptionId, out resultId);
                    if (resultStatus != 1)
                    {
                        error = "Za recept nije primljen \"rezultat odgovora na recept\" od sustava Cezih. Brisanje nije moguće.";
                        log.Info(error);
                        return error;
                    }
                    if (!CheckOwnershipResult(g1PrescriptionGuid, out error))
                    {
                        log.Info(error);
                        return error;
                    }
                }
                // The builder also writes the cancel request row, so a row exists before sending.
                xmlFile = CreateXmlSendStornoMessage(cancelId, g1PrescriptionGuid, docType);
                if (xmlFile.StartsWith("Greška:"))
                {
                    log.Fatal(xmlFile);
                    return xmlFile;
                }
                dtSendRequestStart = DateTime.Now; //db
                // The cancel reply arrives later through OnStornoMessageResult.
                string messageId = _hcagent.SendStornoMessage(xmlFile);
                dtSendRequestEnd = DateTime.Now; //db
                SqlMethods.LogPrescCancelMessageId(_dbConnStr, cancelId, messageId);
            }
            catch (Exception ex)
            {
                log.Fatal(ex.Message, ex.InnerException);
                return "Greška:" + ex.ToString();
            }
            finally
            {
                dtEnd = DateTime.Now; //db
                SqlMethods.LogTime("CancelPresc", dtStart, dtEnd, dtSendRequestStart, dtSendRequestEnd); //db
            }
            return cancelId.ToString();
        }
        /// <summary>
        /// Writes the cancel request row, looks up the message id of the original answer or report,
        /// and builds the Storno XML that names it. Errors return "Greška:" text. Because logging
        /// happens here, calling this builder records a request even if nothing is sent.
        /// </summary>
        private string CreateXmlSendStornoMessage(Guid cancelId, Guid g1PrescriptionGuid, int docType)
        {
            string messageId = string.Empty;
            try
            {
                // The request row is written before the lookup and before any XML is built.
                SqlMethods.LogPrescCancelRequest(_dbConnStr, cancelId, g1PrescriptionGuid, docType);
                // The message id of the original message being cancelled, chosen by docType.
                SqlMethods.GetPrescRRByG1PrescriptionId(_dbConnStr, g1PrescriptionGuid, docType, out messageId);

                XmlDocument doc = new XmlDocument();
                XmlNode root = doc.CreateElement("Storno");
                doc.AppendChild(root);
                XmlDeclaration xmldecl = doc.CreateXmlDeclaration("1.0", "UTF-8", null);
                doc.InsertBefore(xmldecl, root);


                XmlNode element = doc.CreateElement("IdentifikatorZahtjeva");
                element.InnerText = _aid.Substring(_aid.Length - 6) + cancelId.ToString();
                root.AppendChild(element);

                DateTime dtNow = DateTime.Now;
                element = doc.CreateElement("DatumVrijemeSlanjaZahtjeva");
                element.InnerText = dtNow.ToString("yyyyMMddTHHmmss");
                root.AppendChild(element);

                element = doc.CreateElement("IdentifikatorPoruke");
                element.InnerText = messageId;
                root.AppendChild(element);

                // docType 0 names the answer type and 1 names the report type; any other value
                // leaves TipPoruke empty.
                element = doc.CreateElement("TipPoruke");
                if (docType == 0)
                    element.InnerText = "OdgovorNaReceptHRV";
                else if (docType == 1)
                    element.InnerText = "ReceptHRVReport";

                root.AppendChild(element);

                string filename = "Cancel_" + cancelId.ToString() + ".xml";
                LogXml.Log(doc, filename);

                return doc.InnerXml;
            }
            catch (Exception ex)
            {
                log.Fatal(ex.Message, ex.InnerException);
                return "Greška:" + ex.ToString();
            }
        }
        /// <summary>
        /// Records a cancel reply: extracts any error code, writes the response row, then logs the
        /// payload to a file and writes a Fatal line when an error code is present. Errors are only
        /// logged.
        /// </summary>
        private void _hcagent_OnStornoMessageResult(object sender, EventArgs e)
        {
            string errorCode = string.Empty;
            try
            {
                com.calvalin.healthcare.IStornoMessageResult stornoMessageResult = (com.calvalin.healthcare.IStornoMessageResult)e;
                // Malformed payload XML throws in GetXmlError and skips the database write.
                if (stornoMessageResult.ResponsePayload != null) errorCode = GetXmlError(stornoMessageResult.ResponsePayload);

                SqlMethods.LogPrescCancelResponse(_dbConnStr, stornoMessageResult, errorCode);
                if (stornoMessageResult.ResponsePayload != null)
                {
                    XmlDocument doc = new XmlDocument();
                    doc.LoadXml(stornoMessageResult.ResponsePayload);
                    // Only replies with an error code are written to the Fatal log.
                    if (errorCode != string.Empty) log.Fatal("Greška: OnStornoMessageResult: " + errorCode);
                    string filename = "CancelResponse_" + stornoMessageResult.RequestId.ToString() + ".xml";
                    LogXml.Log(doc, filename);
                }
            }
            catch (Exception ex)
            {
                log.Fatal(ex.Message, ex.InnerException);
            }

        }
        #endregion
        #endregion

        #region CertificateInfo private methods/functions

        /// <summary>
        /// Appends one Certificate element for a certificate. It parses the friendly name into last
        /// name, first name and MBO and adds issuer, subject, version, validity, serial number,
        /// algorithm and thumbprint. Certificates without a friendly name, or whose name can't be
        /// parsed, are logged and left out.
        /// </summary>
        private void ListCertificatesInfo(X509Certificate2 certificate, XmlDocument doc, XmlNode root)
        {
            int startIndex = 0;
            int endIndex = 0;
            string lastName = string.Empty;
            string firstName = string.Empty;
            string MBO = string.Empty;
            try
            {
                XmlNode element = doc.CreateElement("Certificate");

                // A certificate without a friendly name is skipped before anything is appended.
                if (certificate.FriendlyName == string.Empty)
                {
                    log.Info("Greška:Certifikat nema FriendlyName.");
                    return;
                }

                // Converted first, so the stored FriendlyName and the parsed parts use converted
                // characters.
                string fn = GlobalFunctions.ConvertToHrChar(certificate.FriendlyName);//CLIENT ADJUSTMENT - er agent has / inchangeably hr chars
                endIndex = fn.IndexOf(",", startIndex);
                lastName = fn.Substring(startIndex, endIndex - startIndex);

                startIndex = endIndex + 1;
                endIndex = fn.IndexOf(",", startIndex);
                firstName = fn.Substring(startIndex, endIndex - startIndex);

                startIndex = endIndex + 1;
                endIndex = fn.IndexOf(",", startIndex);
                // MBO is everything after the second comma. Example: "Last, First, 123" gives
                // Last, First and 123 after trimming. With fewer than two commas Substring throws
                // and nothing is appended.
                MBO = fn.Substring(startIndex);

                XmlNode seq = doc.CreateElement("FriendlyName");
                seq.InnerText = fn;
                element.AppendChild(seq);

                seq = doc.CreateElement("LastName");
                seq.InnerText = lastName.Trim();
                element.AppendChild(seq);

                seq = doc.CreateElement("FirstName");
                seq.InnerText = firstName.Trim();
                element.AppendChild(seq);

                seq = doc.CreateElement("MBO");
                seq.InnerText = MBO.Trim();
                element.AppendChild(seq);

                // Issuer and subject use the distinguished-name strings.
                seq = doc.CreateElement("Issuer");
                seq.InnerText = certificate.IssuerName.Name;
                element.AppendChild(seq);

                seq = doc.CreateElement("Subject");
                seq.InnerText = certificate.SubjectName.Name;
                element.AppendChild(seq);

                seq = doc.CreateElement("Version");
                seq.InnerText = certificate.Version.ToString();
                element.AppendChild(seq);

                seq = doc.CreateElement("ValidFrom");
                // Validity dates use the server culture's default date format.
                seq.InnerText = certificate.NotBefore.ToString();
                element.AppendChild(seq);

                seq = doc.CreateElement("ValidUntil");
                seq.InnerText = certificate.NotAfter.ToString();
                element.AppendChild(seq);

                seq = doc.CreateElement("SerialNumber");
                seq.InnerText = certificate.SerialNumber;
                element.AppendChild(seq);

                seq = doc.CreateElement("SignatureAlgorithm");
                seq.InnerText = certificate.SignatureAlgorithm.FriendlyName;
                element.AppendChild(seq);

                seq = doc.CreateElement("Thumbprint");
                seq.InnerText = certificate.Thumbprint;
                element.AppendChild(seq);

                // The element is appended only after every field was built, so a failure leaves no
                // partial entry.
                root.AppendChild(element);

            }
            catch (Exception ex)
            {
                // Failures are logged and the certificate is skipped; the caller goes on with the
                // next one.
                log.Fatal(ex.Message, ex.InnerException);
            }
        }
        #endregion

        #region Helper methods/functions

        /// <summary>
        /// Returns true when the configured card reader and the VPN are both available, checking
        /// the reader first. On failure the first failing check's message is in error. It runs
        /// before sending in HCInitParameters, the policy-status methods, GetPrescByPatient,
        /// TakeoverPresc, SendResult and CancelPresc.
        /// </summary>
        private bool CheckDefaults(out string error)
        {
            error = string.Empty;
            try
            {
                // The reader name comes from the database, so InitSqlParameters must have run.
                if (!SmartCard.CheckCardReader(_smartCardReader, out error)) return false;
                if (!VPN.VPNConnected(out error)) return false;
            }
            catch (Exception ex)
            {
                log.Fatal(ex.Message, ex.InnerException);
                error = "Greška:" + ex.ToString();
                return false;
            }
            return true;
        }
        /// <summary>
        /// Reads the MBO of the card currently in the reader and records its key container in
        /// _keyContainerName. It picks the first current-user certificate containing "cezih" whose
        /// CSP private key can be opened and whose subject is non-empty, and takes the MBO from
        /// that subject. Returns an empty string when impersonation fails or no certificate
        /// qualifies.
        /// </summary>
        public static string CheckMBOFromSmartCard()
        {
            // Unlike the other certificate readers, a failed impersonation returns an empty MBO at
            // once.
            bool success = GlobalFunctions.ImpersonateValidUser();
            if (!success)
            {
                log.Info("Impersonacija nije uspjela. Molimo kontaktirajte Ed Borel.");                
                return string.Empty;
            }
            X509Store userMyStore = null;
            string mbo = string.Empty;
            int count = 0;
            try
            {
                userMyStore = new X509Store(StoreName.My, StoreLocation.CurrentUser);
                userMyStore.Open(OpenFlags.ReadOnly);
                // Same countdown as in UpdatePatientPolicyStatusHzzo: only a failure on the last
                // candidate is logged.
                count = userMyStore.Certificates.Find(X509FindType.FindBySubjectName, "cezih", true).Count;
                foreach (X509Certificate2 certificate in userMyStore.Certificates.Find(X509FindType.FindBySubjectName, "cezih", true))
                {
                    count--;
                    try
                    {
                        if (certificate.HasPrivateKey)
                        {
                            //Undo-ing impersonation otherwise access denied exception
                            GlobalFunctions.UndoImpersonation();
                            // Reading the private key is what reaches the card, so a certificate
                            // whose card is absent fails or yields null here.
                            var key = certificate.PrivateKey as ICspAsymmetricAlgorithm;
                            GlobalFunctions.ImpersonateValidUser();//start old_impersonation;
                            if (key != null)
                            {
                                string subject = certificate.Subject;
                                if (subject != string.Empty)
                                {
                                    int startIndex = 0;
                                    // The MBO is the text between the first "=" and the next
                                    // comma. Example: subject "CN=12345, OU=cezih" gives "12345".
                                    // Without a comma after "=", Substring throws and the loop
                                    // tries the next certificate.
                                    int endIndex = subject.IndexOf("=", startIndex);
                                    startIndex = endIndex + 1;
                                    endIndex = subject.IndexOf(",", startIndex);
                                    mbo = subject.Substring(startIndex, endIndex - startIndex).Trim();
                                    // Stored in a static field for CheckCardPin, so the MBO check
                                    // must come before the PIN check.
                                    _keyContainerName = key.CspKeyContainerInfo.KeyContainerName;
                                    break;
                                }
                            }
                        }
                    }
                    catch (Exception ex)
                    {
                        string error = string.Empty;
                        // As in the HZZO method, the mismatch text is used only when the last
                        // certificate fails with an internal error.
                        if (ex.Message.Contains("An internal error") && count == 0)
                        {
                            error = "Greška:Certifikat ne odgovara kartici u čitaču.";
                        }
                        if (count == 0)
                            log.Fatal(error + ex.Message);
                    }
                }
            }
            catch (Exception ex)
            {
                log.Fatal(ex.Message, ex.InnerException);
            }
            finally 
            {
                // Closes only a store whose handle was opened; impersonation is undone on every
                // path.
                if (userMyStore.StoreHandle != IntPtr.Zero)
                    userMyStore.Close();
                GlobalFunctions.UndoImpersonation();
            }
            return mbo;
        }
        /// <summary>
        /// Checks the PIN against the card key found by CheckMBOFromSmartCard and the PIN stored at
        /// the last login. It returns an empty string on success, and callers treat any other text
        /// as the error.
        /// </summary>
        private string CheckCardPin(string pinUserInput, bool forceCheck)
        {
            return SmartCard.CheckCardPin(pinUserInput, forceCheck, _keyContainerName, _pin);
        }
        /// <summary>
        /// Allows cancelling an answer only with the card that sent it. It compares the stored MBO
        /// with _mbo and, on a mismatch, names the owning user and MBO in error. An exception
        /// returns false with an empty error.
        /// </summary>
        private bool CheckOwnershipResult(Guid g1PrescriptionId, out string error)
        {
            //check per VPN user (MBO)!
            string prescMBO = string.Empty;
            string userName = string.Empty;

            error = string.Empty;
            try
            {
                // The MBO recorded for the prescription's result row.
                SqlMethods.GetPrescResultByG1PrescriptionId(_dbConnStr, g1PrescriptionId, out prescMBO);
                if (prescMBO != _mbo)
                {
                    SqlMethods.GetUserName(_dbConnStr, prescMBO, out userName);
                    error = "Greška:Storniranje je dozvoljeno samo s karticom korisnika: " + userName + ", MBO: " + prescMBO;
                    return false;
                }
            }
            catch (Exception ex)
            {
                // Callers log and return error as is, so this path gives the client an empty
                // message.
                log.Fatal(ex.Message, ex.InnerException);
                return false;
            }
            return true;
        }
        /// <summary>
        /// Same ownership rule as CheckOwnershipResult, applied to the MBO stored for the report.
        /// </summary>
        private bool CheckOwnershipReport(Guid g1PrescriptionId, out string error)
        {
            //check per VPN user (MBO)!
            string prescMBO = string.Empty;
            string userName = string.Empty;

            error = string.Empty;
            try
            {
                SqlMethods.GetPrescReportByG1PrescriptionId(_dbConnStr, g1PrescriptionId, out prescMBO);
                if (prescMBO != _mbo)
                {
                    SqlMethods.GetUserName(_dbConnStr, prescMBO, out userName);
                    error = "Greška:Storniranje je dozvoljeno samo s karticom korisnika: " + userName + ", MBO: " + prescMBO;
                    return false;
                }
            }
            catch (Exception ex)
            {
                log.Fatal(ex.Message, ex.InnerException);
                return false;
            }
            return true;
        }

        #region CertificatePrivateKeyRandomizerFix
        /// <summary>
        /// Grants the given account full control of the named smart card event. On OS versions
        /// where ImpersonationNeeded is false it does nothing and returns true. It creates an
        /// Impersonation for LocalService, opens the event, logs its existing rules, removes a
        /// read-and-synchronize rule and adds full control, then waits for the event. It returns
        /// false if the event is missing or its permissions can't be changed.
        /// </summary>
        internal static bool ChangeSmartCardEventSecurity(string user)
        {
            // Versions below 6 and non-NT platforms skip the whole change.
            if (!ImpersonationNeeded()) return true;
            log.Info(user);
            //Calvalin uses SmartCardLocalService for opening smart card, but LocalService crashes on W7x64 -> toggled to LocalService but SmartcardResourceManager crashed because of insufficient permission.
            //Must run under admin privileges for first time
            Impersonation impersonation = new Impersonation(BuiltinUser.LocalService);
            // The outer finally disposes the impersonation on every return path, including the
            // early false returns.
            try
            {
                /* NETWORK SERVICE, Smart Card Service starts under LocalService so that event must have SID*S-1-5-21-...
                 * NETWORK SERVICE, because remote web client handles Calvalin Agents under NETWORK SERVICE.
                 * 
                 * w7x64 at recurring login error: Unauthorized access: {Access to Microsoft Smart Card Resource Manager Started was denied.}
                 * Instead of SYSTEM use SmartCard LOCAL SERVICE that is made specially for client smartcard access.
                 */
                EventWaitHandle sharedEvent = null;                
                try
                {
                    // The first plain open only checks that the event exists.
                    sharedEvent = EventWaitHandle.OpenExisting("Microsoft Smart Card Resource Manager Started");
                }
                catch (WaitHandleCannotBeOpenedException)
                {
                    // A missing event returns false before any permission change.
                    log.Info("Named event does not exist.");
                    return false;
                }
                catch (UnauthorizedAccessException ex)
                {
                    // Access denied on the plain open is only logged; the code goes on to open
                    // with permission rights.
                    log.Info("Unauthorized access: {0}" + ex.Message);
                }

                try
                {
                    // Opened with just the rights needed to read and change its security
                    // descriptor.
                    sharedEvent = EventWaitHandle.OpenExisting("Microsoft Smart Card Resource Manager Started",
                        (EventWaitHandleRights.ReadPermissions | EventWaitHandleRights.ChangePermissions));
                    //Event is by default shareable
                    //Grant permission
                    //Removing default read-only -> nothing changes!!!
                    //AddingFullControl -> OK!

                    log.Info("User: " + user);
                    EventWaitHandleSecurity waitHandleSecurity = sharedEvent.GetAccessControl();
                    // Logs every explicit and inherited rule, resolved to account names, before
                    // the change.
                    foreach (EventWaitHandleAccessRule rule in waitHandleSecurity.GetAccessRules(true, true, typeof(NTAccount)))
                    {
                        log.Info("        User: {0}" + rule.IdentityReference);
                        log.Info("        Type: {0}" + rule.AccessControlType);
                        log.Info("      Rights: {0}" + rule.EventWaitHandleRights);
                    }

                    // Builds a read-and-synchronize allow rule for the account and removes it.
                    EventWaitHandleAccessRule accessRule = new EventWaitHandleAccessRule(user, EventWaitHandleRights.ReadPermissions | EventWaitHandleRights.Synchronize, AccessControlType.Allow);
                    waitHandleSecurity.RemoveAccessRule(accessRule);

                    // Adds full control for the same account and writes the descriptor back to the
                    // event.
                    accessRule = new EventWaitHandleAccessRule(user, EventWaitHandleRights.FullControl, AccessControlType.Allow);
                    waitHandleSecurity.AddAccessRule(accessRule);
                    sharedEvent.SetAccessControl(waitHandleSecurity);
                    //Re-open because AccessException
                    sharedEvent = EventWaitHandle.OpenExisting("Microsoft Smart Card Resource Manager Started");
                }
                catch (UnauthorizedAccessException ex)
                {
                    // Without the right to change permissions the method returns false and never
                    // waits.
                    log.Info("Unable to change permissions: {0}" + ex.Message);
                    return false;
                }

                // Wait on the event.
                try
                {
                    log.Info("Wait on the event.");
                    // Waits with no timeout. Since this runs from static initializers, the type
                    // isn't ready until the event is signaled.
                    sharedEvent.WaitOne();
                    log.Info("Event was signaled.");
                }
                catch (UnauthorizedAccessException ex)
                {
                    log.Info("Unauthorized access: {0}" + ex.Message);
                }
                finally
                {
                }
            }
            finally
            {
                // Disposed even after an early return.
                if (impersonation != null)
                    impersonation.Dispose();
            }
            return true;
        }
        #endregion CertificatePrivateKeyRandomizerFix

        /// <summary>
        /// Maps an exception message to a user-facing error and a return code. Most cases give
        /// ERROR_CRITICAL; SSL/TLS channel failures give ERROR_CRITICAL_RESTART; name-resolution,
        /// closed-connection and timeout failures with an inner exception give ERROR_INFO. Several
        /// cases also disconnect the VPN. Example: "Unable to insert xml digital signature" gives
        /// the signature message and ERROR_CRITICAL without disconnecting.
        /// </summary>
        private ReturnValue HandleExceptions(string methodName, Exception ex, out string error)
        {
            // Default message, kept when no pattern matches. Its exact text is compared at the end
            // to decide on a disconnect.
            error = "Greška:Komunikacija sa sustavom je prekinuta.\nPonovo uspostavite VPN konekciju.\nPrijavite se ponovo na sustav CEZIH.";
            log.Fatal(methodName + ex.Message);
            // The substrings are matched literally against the agent's messages, spelling
            // included, so the texts must stay exactly as they are.
            if (ex.Message.Contains("Unable to sign xml document"))
            {
                error = "Greška:Smart kartica je promijenjena.\nPrijavite se ponovo na sustav CEZIH.";
                DisconnectVPN(out string errorVPN); //InnerException = {"Input buffer size cannot exceed 0x1FFFFFF."}
            }
            else if (ex.Message.Contains("Unable to insert xml digital signature"))
                error = "Greška:Digitalni potpis nije ispravan.\nPrijavite se ponovo na sustav CEZIH.";
            else if (ex.Message.Contains("SSL certificate providar is not set"))
                error = "Greška:Niste prijavljeni na sustav CEZIH.\nPrijavite se ponovo na sustav CEZIH.";
            else if (ex.Message.Contains("Receiving of new messages is not allowed at the moment"))
                error = "Greška:Trenutno nije moguće primanje poruka sa sustava.";
            else if (ex.Message.Contains("Could not create SSL/TLS secure channel"))
            {
                // An SSL/TLS failure in the outer message disconnects the VPN and returns at once,
                // skipping the inner-exception checks.
                error = "Greška:Komunikacija sa sustavom je prekinuta.\nPrijavite se ponovo na sustav CEZIH.";
                DisconnectVPN(out string errorVPN);
                return ReturnValue.ERROR_CRITICAL_RESTART;
            }

            // The inner-exception checks run only when there is one, so a timeout with no inner
            // exception keeps the earlier message and ERROR_CRITICAL.
            if (ex.InnerException != null)
            {
                log.Fatal(methodName + ex.Message, ex.InnerException);
                // The timeout test reads the outer message while the other two read the inner one.
                // Example: outer "x" with inner "The remote name could not be resolved"
                // disconnects and gives ERROR_INFO.
                if (ex.InnerException.Message.Contains("The remote name could not be resolved") || ex.InnerException.Message.Contains("The underlying connection was closed") || ex.Message.Contains("The operation has timed out"))
                {
                    error = "Greška:Greška u komunikaciji sa sustavom.\nPonovo uspostavite VPN konekciju.";
                    DisconnectVPN(out string errorVPN);
                    return ReturnValue.ERROR_INFO;
                }
                else if (ex.InnerException.Message.Contains("Could not create SSL/TLS secure channel"))
                {
                    error = "Greška:Komunikacija sa sustavom je prekinuta.\nPrijavite se na sustav CEZIH.";
                    return ReturnValue.ERROR_CRITICAL_RESTART;
                }
            }
            // Only exceptions that kept the default message disconnect here; the matched cases
            // above already made their own choice.
            if (error == "Greška:Komunikacija sa sustavom je prekinuta.\nPonovo uspostavite VPN konekciju.\nPrijavite se ponovo na sustav CEZIH.")
                DisconnectVPN(out string errorVPN);
            return ReturnValue.ERROR_CRITICAL;
        }
        #endregion

        #region VPN management
        /// <summary>
        /// Returns true with the XML text of the active VPN connection when VPN reports one,
        /// otherwise false with an empty string.
        /// </summary>
        [WebMethod]
        public bool GetActiveVPNConnection(out string xmlDoc)
        {
            xmlDoc = string.Empty;
            XmlDocument doc = null;
            if (VPN.GetActiveVPNConnection(out doc))
            {
                xmlDoc = doc.InnerXml;
                return true;
            }
            return false;
        }
        /// <summary>
        /// Also used internally after card changes and communication failures, where the callers
        /// ignore the error text.
        /// </summary>
        [WebMethod]
        public bool DisconnectVPN(out string error)
        {
            error = string.Empty;
            if (!VPN.DisconnectVPN(out error)) return false;
            return true; 
        }
        /// <summary>
        /// Finds the VPN connection by MBO and connects it. A lookup failure is logged and returns
        /// false with its message.
        /// </summary>
        [WebMethod]
        public bool ConnectVPN(out string error) 
        {
            error = string.Empty;
            string vpnConnection = string.Empty;
            if (!VPN.GetVPNConnectionByMBO(out vpnConnection, out error))
            {
                log.Fatal(error);
                return false;
            }
            return VPN.ConnectVPN(vpnConnection, out error);
        }
        /// <summary>
        /// Returns VPN.CreateVPNConnection's result and message unchanged.
        /// </summary>
        [WebMethod]
        public bool CreateVPNConnection(out string error)
        {
            error = string.Empty;
            return VPN.CreateVPNConnection(out error);
        }
        #endregion

        #region Web service methods
        /// <summary>
        /// Same as ConnectVPN without an out parameter; the caller gets only true or false.
        /// </summary>
        [WebMethod]
        public bool WS_ConnectVPN()
        {
            string error = string.Empty;
            string vpnConnection = string.Empty;
            if (!VPN.GetVPNConnectionByMBO(out vpnConnection, out error))
            {
                log.Fatal(error);
                return false;
            }
            if (!VPN.ConnectVPN(vpnConnection, out error)) 
                return false;
            return true; 
        }
        [WebMethod]
        public bool WS_CreateVPNConnection()
        {
            string error = string.Empty;
            if (!VPN.CreateVPNConnection(out error)) return false;
            return true; 
        }
        /// <summary>
        /// Returns whatever document VPN.GetActiveVPNConnection produced, even when it reported no
        /// active connection.
        /// </summary>
        [WebMethod]
        public XmlDocument WS_GetActiveVPNConnection()
        {
            XmlDocument doc = null;
            VPN.GetActiveVPNConnection(out doc);
            return doc;
        }

        /// <summary>
        /// Same steps as CopyCertificatesToLMUpdateVPNConnections, with every outcome returned as
        /// one string.
        /// </summary>
        [WebMethod]
        public string WS_CopyCertificatesToLMUpdateVPNConnections()
        {
            string error = string.Empty;
            if (!CopyCertificatesToLocalMachineStore(""))
                return "Nisu kopirani certifikati u local machine store";
            if (Environment.OSVersion.Version.Major >= 6)
                return "Za MS Windows 7 nije praktično korisiti LM Store zbog bug-a u driveru CezihCard.dll. VPN konekcije nisu promijenjene.";

            if (!VPN.DisconnectVPN(out error))
            {
                log.Info(error);
                return "Odspojite VPN konekciju i pokušajte ponovo.";
            }
            if (!VPN.UpdateVPNConnection(out error))
            {
                log.Info(error);
                return "Greška kod promjene VPN konekcije.";
            }
            // On success this is UpdateVPNConnection's message, which may be empty.
            return error;
        }
        /// <summary>
        /// Same listing as ListCertificates, returned as an XmlDocument. It doesn't set the
        /// connection string, and errors are only logged, so the document built so far is returned.
        /// </summary>
        [WebMethod]
        public XmlDocument WS_ListCertificates()
        {
            XmlDocument doc = new XmlDocument();
            string error = string.Empty;

            X509Store userMyStore = null;
            try
            {
                // Called before impersonation starts here, because it impersonates and undoes on
                // its own.
                string mbo = CheckMBOFromSmartCard();
                bool success = GlobalFunctions.ImpersonateValidUser();
                if (!success)
                {
                    log.Info("Impersonacija nije uspjela. Molimo kontaktirajte Ed Borel.");
                    error = "Impersonacija nije uspjela. Molimo kontaktirajte Ed Borel.";
                }

                userMyStore = new X509Store(StoreName.My, StoreLocation.CurrentUser);
                userMyStore.Open(OpenFlags.ReadOnly);

                if (userMyStore != null)
                {
                    XmlNode root = doc.CreateElement("ListCertificates");
                    doc.AppendChild(root);

                    XmlDeclaration xmldecl = doc.CreateXmlDeclaration("1.0", "UTF-8", null);
                    doc.InsertBefore(xmldecl, root);

                    foreach (X509Certificate2 certificate in userMyStore.Certificates)
                    {
                        ListCertificatesInfo(certificate, doc, root);
                    }

                    if (mbo != string.Empty)
                    {
                        XmlNode element = doc.CreateElement("Active");
                        element.InnerText = mbo.Trim();
                        root.AppendChild(element);
                    }

                    string filename = "Certifikati_CU.xml";
                    LogXml.Log(doc, filename);
                }
            }
            catch (Exception ex)
            {
                // The error text isn't returned; the client gets the possibly partial document.
                log.Fatal(ex.Message, ex.InnerException);
                error = "Greška:" + ex.ToString();
            }
            finally
            {
                userMyStore.Close();
                GlobalFunctions.UndoImpersonation();
            }
            return doc;
        }
        #endregion

        #region UpdatePatientPolicyStatus8444
        /// <summary>
        /// Runs the direct HZZO lookup against a fixed endpoint and returns its code. Its finally
        /// writes a response row of its own under a separate policyStatusId with an empty message
        /// id.
        /// </summary>
        [WebMethod]
        public int WS_UpdatePatientPolicyStatus(string patientCode)
        {
            DateTime dtStart = DateTime.Now; //db
            DateTime dtEnd = DateTime.Now; //db
            DateTime dtSendRequestStart = DateTime.Now; //db
            DateTime dtSendRequestEnd = DateTime.Now; //db
            Guid policyStatusId = Guid.NewGuid();
            string error = string.Empty;
            string mbo = string.Empty;

            try
            {
                if (_dbConnStr == string.Empty) _dbConnStr = @"Data Source=TEST\SQLEXPRESS;Initial Catalog = EW_490_Zadar_2011;User Id=sa;Password=<password>";
                // The shared field is overwritten, so every later direct lookup uses this endpoint
                // until init reloads it.
                _hzzoWebServiceUrl = "https://servis.hzzo-net.hr/osiginfo-2";
                return UpdatePatientPolicyStatusHzzo(patientCode, out error);
            }
            catch (Exception ex)
            {
                log.Fatal(ex.Message, ex.InnerException);
                error = ex.Message;
                string err1 = string.Empty;
                HandleExceptions("UpdatePatientPolicyStatus: ", ex, out err1);

                return (int)ReturnValue.ERROR_INFO;
            }
            finally
            {
                dtEnd = DateTime.Now; //db
                SqlMethods.LogTime("UpdatePatientPolicyStatus", dtStart, dtEnd, dtSendRequestStart, dtSendRequestEnd); //db
                // error here is the text set by the HZZO method or by the catch.
                SqlMethods.LogPatientPolicyStatusResponse(_dbConnStr, policyStatusId, mbo, error);
            }
        }
         
        /// <summary>
        /// Inline copy of UpdatePatientPolicyStatusHzzo aimed at a fixed endpoint on another port.
        /// It has no empty-URL check, and it replaces the shared _hzzoWebServiceUrl for all later
        /// calls. Keep it in step with that method when either one changes.
        /// </summary>
        [WebMethod]
        public int WS_UpdatePatientPolicyStatus8446(string patientCode)
        {
            DateTime dtStart = DateTime.Now; //db
            DateTime dtEnd = DateTime.Now; //db
            DateTime dtSendRequestStart = DateTime.Now; //db
            DateTime dtSendRequestEnd = DateTime.Now; //db

            Guid policyStatusId = Guid.NewGuid();
            string error = string.Empty;
            string mbo = string.Empty;
            string policyActiveHealth = "Istekla";
            string policyHealthNumber = string.Empty;
            string policyAddInsNumber = string.Empty;
            hzzoWebService.osiginfo osi = new hzzoWebService.osiginfo();//HZZO WS proxy class

            X509Certificate2 x509 = new X509Certificate2();
            X509Store userMyStore = null;
            try
            {
                if (_dbConnStr == string.Empty) _dbConnStr = @"Data Source=TEST\SQLEXPRESS;Initial Catalog = EW_490_Zadar_2011;User Id=sa;Password=<password>";
                // Overwrites the static endpoint before the lookup, so later callers of
                // UpdatePatientPolicyStatusHzzo use it too.
                _hzzoWebServiceUrl = "https://servis.hzzo-net.hr:8446/osiginfo-2";

                // Same message-id form as in UpdatePatientPolicyStatusHzzo; _aid is whatever the
                // last init loaded, or empty.
                mbo = "1.1.1.1-" + _aid + "_" + Guid.NewGuid().ToString();

                userMyStore = new X509Store(StoreName.My, StoreLocation.CurrentUser);
                userMyStore.Open(OpenFlags.ReadOnly);
                int count = userMyStore.Certificates.Find(X509FindType.FindBySubjectName, "cezih", true).Count;
                foreach (X509Certificate2 c509 in userMyStore.Certificates.Find(X509FindType.FindBySubjectName, "cezih", true))
                {
                    count--;
                    try
                    {
                        if (c509.HasPrivateKey)
                        {
                            //Undo-ing impersonation otherwise access denied exception
                            GlobalFunctions.UndoImpersonation();
                            var key = c509.PrivateKey as ICspAsymmetricAlgorithm;
                            GlobalFunctions.ImpersonateValidUser();//start old_impersonation;
                            if (key != null)
                            {
                                string subject = c509.Subject;
                                if (subject != string.Empty)
                                {
                                    x509 = c509;
                                    break;
                                }
                            }
                        }
                    }
                    catch (Exception ex)
                    {
                        if (ex.Message.Contains("An internal error") && count == 0)
                        {
                            error = "Greška:Certifikat ne odgovara kartici u čitaču.";
                        }
                        if (count == 0)
                            log.Fatal(error + ex.Message);
                    }
                }

                SqlMethods.LogPatientPolicyStatusRequest(_dbConnStr, policyStatusId, mbo, patientCode);

                // Process-wide callback, as in the main HZZO method: only certificates with no
                // policy errors are accepted.
                ServicePointManager.ServerCertificateValidationCallback = (sender1, cert, chain, sslError) => { return sslError == System.Net.Security.SslPolicyErrors.None; };

                hzzoWebService.osigInfoForPharmacyResponseOsigInfoForPharmacyOutput outOsigInfo = new hzzoWebService.osigInfoForPharmacyResponseOsigInfoForPharmacyOutput();
                if (_hzzoWebServiceUrl == string.Empty) _hzzoWebServiceUrl = "https://servis.hzzo-net.hr:8446/osiginfo-2";
                try
                {
                    osi.Url = _hzzoWebServiceUrl;
                    osi.ClientCertificates.Add(x509);
                    osi.PreAuthenticate = true;
                    outOsigInfo = osi.osigInfoForPharmacy(patientCode);
                    SqlMethods.SaveInsuranceStatus(_dbConnStr, patientCode);
                    //Base (Osnovno) policy
                    policyActiveHealth = "Istekla";
                    policyHealthNumber = string.Empty;
                    policyAddInsNumber = string.Empty;
                    if (outOsigInfo.AktivnaPolicaOsnovno != null)
                    {
                        for (int j = 0; j < outOsigInfo.AktivnaPolicaOsnovno.Length; j++)
                        {
                            //GlobalFunctions.Convert2UTF8 not neccessary because of ConvertToHrChar(dll) in GlobalFunctions.Convert2win
                            policyHealthNumber = outOsigInfo.AktivnaPolicaOsnovno[j].Broj;
                            if (policyHealthNumber == string.Empty)
                            {
                                if (j == outOsigInfo.AktivnaPolicaOsnovno.Count() - 1)
                                {
                                    log.Fatal("Broj osnovnog osiguranja je prazan: '" + outOsigInfo.AktivnaPolicaOsnovno[j].Broj + "'");
                                }
                            }
                            else
                            {
                                policyActiveHealth = "Aktivna";
                            }
                        }
                    }
                    SqlMethods.SaveHealthInsurance(_dbConnStr, patientCode, policyHealthNumber, policyActiveHealth);

                    //Add ins
                    policyActiveHealth = "Istekla";
                    if (outOsigInfo.AktivnaPolicaDopunsko != null)
                    {
                        policyAddInsNumber = outOsigInfo.AktivnaPolicaDopunsko.Broj;
                        if (policyAddInsNumber != string.Empty) policyActiveHealth = "Aktivna";
                    }
                    SqlMethods.SaveHealthAddIns(_dbConnStr, patientCode, policyAddInsNumber, policyActiveHealth);
                    string insuredMbo = outOsigInfo.MBOsiguraneOsobe;
                }
                catch (Exception ex)
                {
                    error = ex.Message;
                    log.Fatal(ex.Message);
                    policyActiveHealth = "Nepoznato";
                    SqlMethods.SaveHealthInsurance(_dbConnStr, patientCode, string.Empty, policyActiveHealth);
                    SqlMethods.SaveHealthAddIns(_dbConnStr, patientCode, string.Empty, policyActiveHealth);

                    SqlMethods.SaveInsuranceStatus(_dbConnStr, patientCode);

                    SqlMethods.LogPatientPolicyStatusResponse(_dbConnStr, policyStatusId, mbo, error);
                }
            }
            catch (Exception ex)
            {
                log.Fatal(ex.Message, ex.InnerException);
                error = ex.Message;
                string err1 = string.Empty;
                HandleExceptions("UpdatePatientPolicyStatusHzzo: ", ex, out err1);
                // As in the main method, HandleExceptions is used only for logging and its
                // possible VPN disconnect; the client gets ERROR_INFO.
                return (int)ReturnValue.ERROR_INFO;
            }
            finally
            {
                if (userMyStore != null) userMyStore.Close();
                dtEnd = DateTime.Now; //db
                SqlMethods.LogTime("UpdatePatientPolicyStatusHzzo", dtStart, dtEnd, dtSendRequestStart, dtSendRequestEnd); //db
                SqlMethods.LogPatientPolicyStatusResponse(_dbConnStr, policyStatusId, mbo, error);
            }
            return (int)ReturnValue.NONE;
        }
        #endregion
    }
}
