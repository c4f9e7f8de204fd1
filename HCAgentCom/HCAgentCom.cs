/*
 * Connects a pharmacy client to the CEZIH system through one shared static HCAgent. It reads
 * settings from SQL Server, checks the smart card, VPN and PIN, and logs in. It then builds XML
 * requests for insurance status, prescription retrieval, takeover, dispensing results, billing
 * reports and cancellations. The request operations check the card reader and VPN before sending,
 * and three of them also require the caller's MBO to equal the one cached by the last successful
 * HCInitParameters, so that call must succeed first. Each request is written to the database and
 * to an XML file through LogXml, then sent on a new MTA thread: the two query methods poll their
 * thread until it stops, while the others return an id at once and leave the outcome to the worker
 * and to HCAgent event handlers, which store responses in the database. Failures reach the client
 * as ReturnValue codes or as text starting with "Greška".
 */
using System;
using System.Net;
using System.Web;
using System.Xml;
using System.Linq;
using System.Reflection;
using System.Threading;
using System.Collections;
using System.Data.SqlClient;
using System.Security.Principal;
using System.Security.Cryptography;
using System.Security.Cryptography.Xml;
using System.Security.Cryptography.X509Certificates;
using System.Runtime.InteropServices;
using com.calvalin.security;
using com.calvalin.healthcare;
using com.calvalin.healthcare.security;
using System.Net.Security;

using HCWebService;
using HCWebService.hzzoWebService;

namespace HCAgentCom
{
	/// <summary>
	/// Outer container that holds the per-call parameter classes handed to worker threads and the
	/// IntegrationComponent that does the work; the empty constructor means an instance of the
	/// outer class carries no state of its own.
	/// </summary>
	public class HCAgentCom
	{
		public HCAgentCom() {}

		#region Private parameter functions
		// thread objects
		private class PatientPolicyStatusParams
		{
			/// <summary>
			/// Inputs are copied here by the public method before the worker thread starts, and the
			/// worker only reads them.
			/// </summary>
			protected internal string mbo;
			protected internal string patientCode;
			protected internal int patientCodeType;
			protected internal int insuranceCompany;

			/// <summary>
			/// Outputs written by the worker thread: error is the text shown to the user, and
			/// retVal stays NONE (the enum's zero value) until the worker, or the caller's own
			/// catch block, sets another code. The caller reads both fields only after its polling
			/// loop sees the thread stopped.
			/// </summary>
			protected internal string error;
			protected internal IntegrationComponent.ReturnValue retVal;
		}

		private class GetPrescByPatientParams
		{
		 	/// <summary>
		 	/// requestGuid is generated by GetPrescByPatient before the thread starts and becomes
		 	/// the requestId returned to the client; the worker keys the saved request and result
		 	/// rows by it.
		 	/// </summary>
		 	protected internal string mbo;
			protected internal string patientCode;
			protected internal int cashRegister;
			protected internal int patientCodeType;
			protected internal System.Guid requestGuid;

			/// <summary>
			/// error stays null unless the worker assigns it, which is why GetPrescByPatient merges
			/// it with "pParams.error ?? error" in its finally block.
			/// </summary>
			protected internal string error;
			protected internal IntegrationComponent.ReturnValue retVal;
		}
		
		private class TakeoverPrescParams
		{
			/// <summary>
			/// takeoverGuid keys the takeover rows in the database, g1PrescriptionGuid identifies
			/// the prescription whose status is updated on success, and xmlDoc is the request
			/// already built on the calling thread.
			/// </summary>
			protected internal System.Guid takeoverGuid;
			protected internal System.Guid g1PrescriptionGuid;
			protected internal string xmlDoc;

			/// <summary>
			/// error stays null until the worker writes it; TakeoverPresc reads it with ?? right
			/// after starting the thread, so it usually keeps the caller's own error text.
			/// </summary>
			protected internal string error;
			protected internal IntegrationComponent.ReturnValue retVal;
		}

		/// <summary>
		/// SendResultParams, SendReportParams and CancelPrescParams carry inputs only: their
		/// workers report back solely through the database and the log, so the starting methods
		/// return without reading anything from them.
		/// </summary>
		private class SendResultParams
		{
			protected internal System.Guid resultGuid;
			protected internal System.Guid g1PrescriptionGuid;
			protected internal string xmlDoc;
		}

		/// <summary>
		/// reportGuid keys the report row that Thread_SendReport later updates with the agent's
		/// message id.
		/// </summary>
		private class SendReportParams
		{
			protected internal System.Guid reportGuid;
			protected internal System.Guid g1PrescriptionGuid;
			protected internal string xmlDoc;
		}

		/// <summary>
		/// CancelGuid keys the cancel request row written by CreateXmlSendStornoMessage and later
		/// updated with the message id.
		/// </summary>
		private class CancelPrescParams
		{
			protected internal System.Guid CancelGuid;
			protected internal System.Guid g1PrescriptionGuid;
			protected internal string xmlDoc;
		}
		#endregion

		/// <summary>
		/// Implements IHCAgentCom. All of its fields are static, so every instance and every worker
		/// thread shares one HCAgent, one connection string and one cached login identity.
		/// </summary>
		public class IntegrationComponent : IHCAgentCom
		{
			/// <summary>
			/// Public methods return these values cast to int: NONE is 0, the informational codes
			/// are positive and the two critical codes are negative.
			/// </summary>
			internal enum ReturnValue { NONE = 0, ERROR_INFO = 1, ERROR_INFO_EXCEPTION = 2, ERROR_CRITICAL = -1, ERROR_CRITICAL_RESTART = -2 };

			#region Private parameters
			/// <summary>
			/// Single agent for the whole process; HCInitParameters sets its providers, service
			/// URLs and event handlers, and every later request and event goes through it.
			/// </summary>
			public static com.calvalin.healthcare.HCAgent _hcagent = new com.calvalin.healthcare.HCAgent();

			/// <summary>
			/// Logger named after the declaring type, IntegrationComponent, obtained through
			/// reflection on the current method.
			/// </summary>
			public static log4net.ILog log = log4net.LogManager.GetLogger(System.Reflection.MethodBase.GetCurrentMethod().DeclaringType);
			/// <summary>
			/// Set by HCInitParameters and by ListCertificates after any leading OLE DB provider
			/// segment is removed; every SqlMethods call in this class reads it.
			/// </summary>
			public static string _dbConnStr = String.Empty;

			/// <summary>
			/// _mbo and _pin are cached only after a full login succeeds. HCLogin clears _mbo when
			/// it throws, which sends the next HCInitParameters down the full login path and makes
			/// the MBO checks in the request methods fail until then.
			/// </summary>
			private static string _mbo = String.Empty;
			private static string _pin = String.Empty;
			/// <summary>
			/// The user code, pharmacy code and, below, the reader name, AID, URLs and address
			/// fields are reloaded from the database by InitSqlParameters on every HCInitParameters
			/// call.
			/// </summary>
			private static string _hzzoUserCode = String.Empty;
			private static string _hzzoPharmacyCode = String.Empty;
			/// <summary>
			/// The friendly name and the names split from it come from the card certificate in
			/// SetProviders and are copied into the agent's provider by SetHCAgentParameters, so
			/// SetProviders must run first.
			/// </summary>
			private static string _userFriendlyName = String.Empty;
			private static string _firstName = String.Empty;
			private static string _lastName = String.Empty;
			private static string _entityName = String.Empty;
			private static string _entityTown = String.Empty;
			private static string _entityStreet = String.Empty;
			/// <summary>
			/// _smartCardReader is checked by CheckDefaults and SendReport. _aid becomes the
			/// agent's instance identifier, and its last six characters prefix every generated
			/// request, result, report and cancel identifier.
			/// </summary>
			private static string _smartCardReader = String.Empty;
			private static string _aid = String.Empty;
			/// <summary>
			/// _cezihUrl is the host part for all CEZIH service URLs built in SetHCAgentParameters;
			/// _hzzoWebServiceUrl is used by the direct insurance query and replaced by a built-in
			/// default there when empty.
			/// </summary>
			private static string _cezihUrl = String.Empty;
			private static string _hzzoWebServiceUrl = String.Empty;
			/// <summary>
			/// Set by CheckMBOFromSmartCard from the chosen certificate's private key and passed to
			/// the PIN check, so the card must be read before CheckCardPin runs.
			/// </summary>
			private static string _keyContainerName = String.Empty;
			/// <summary>
			/// Becomes 1 once the agent's events are subscribed. Because the agent is static and
			/// HCInitParameters can run many times, subscribing on every run would make each
			/// handler fire once per earlier run.
			/// </summary>
			private static int _regEventHandler = 0;
			/// <summary>
			/// Message id of the latest insurance-status request sent through the agent.
			/// OnEndSendRequest skips that id so that insurance traffic is not logged as a
			/// prescription result; it holds only the most recent id.
			/// </summary>
			private static string _healthMessageId = String.Empty;
			#endregion
			
			#region VPN connections
			/// <summary>
			/// Metoda kopira certifikate u Local Machine store, a na Windows XP ažurira VPN konekciju.
			/// </summary>
			public bool CopyCertificatesToLMUpdateVPNConnections(string mboCard, out string error)
			{
				// Copies the certificates first and fails if that fails. On Windows Vista and
				// later nothing else is done; on older versions the VPN connection is dropped and
				// then rebuilt, and each VPN step's own message is logged before being replaced by
				// a user message.
				error = string.Empty;

				// pokušaj kopirati certifikate
				if (!CopyCertificatesToLocalMachineStore(string.Empty))
                {
                    error = "Nisu kopirani certifikati u local machine store";
					return false;
                }

				// Za Windows Vistu i novije nema potrebe za promjenom konekcije
				if (System.Environment.OSVersion.Version.Major >= 6)
				{
					return true;
				}

				// Za Windows XP
				//-------------------------------------------------------------
				// prekini VPN konekciju bez obzira je li spojena 
				if (!VPN.DisconnectVPN(out error))
                {
                    // The VPN layer's message goes only to the log; the caller sees the fixed
                    // instruction set on the next line.
                    log.Info(error);
                    error = "Odspojite VPN konekciju i pokušajte ponovo.";
					return false;
				}

				// Za Windows XP:promjeni VPN konekciju
				//-------------------------------------
				if (!VPN.UpdateVPNConnection(out error))
				{
                    log.Info(error);
                    error = "Greška kod promjene VPN konekcije.";
					return false;
				}

				return true;
			}

			/// <summary>
			/// Metoda kopira sve certifikate izdane od strane cezih u Local Machine store.
			/// </summary>
			public bool CopyCertificatesToLocalMachineStore(string mboCard)
			{
				// All four stores start as null so the finally block can close exactly the ones
				// that were created before any failure.
				X509Store _userCAstore = null;
				X509Store _machineCAstore = null;
				X509Store _userMystore = null;
				X509Store _machineMystore = null;

				// An empty or null mboCard makes the personal-store search below fall back to the
				// term "cezih".
				string _mboFromCard = mboCard;

				try
				{
					XmlDocument doc = null;
					XmlNode root = null;
					XmlNode child = null;
					XmlNode childOfChild = null;
					
					doc = new XmlDocument();
					root = doc.CreateElement("ListCertificates");
					doc.AppendChild(root);
					XmlDeclaration dec = doc.CreateXmlDeclaration("1.0", "UTF-8", null);
					doc.InsertBefore(dec, root);

					// Trusted RootCA < Certificates / Current User
					//-----------------------------
					_userCAstore = new X509Store(StoreName.Root, StoreLocation.CurrentUser);

					// Trusted RootCA < Certificates / Local Computer
					//-------------------------------
					_machineCAstore = new X509Store(StoreName.Root, StoreLocation.LocalMachine);

					// otvori store RootCA za CurrentUser
					if (_userCAstore != null)
					{
						// The current-user stores are opened read-only as sources and the
						// local-machine stores read-write as targets; writing the machine stores
						// needs rights the process may not have, which ends in the catch.
						_userCAstore.Open(OpenFlags.ReadOnly);
					}

					// otvori store RootCA za Local machine
					if (_machineCAstore != null)
					{
						_machineCAstore.Open(OpenFlags.ReadWrite);
					}

					// sve certifikate pohrani u kolekciju
					X509Certificate2Collection found2 = _userCAstore.Certificates.Find(X509FindType.FindBySubjectName, "cezih", true);
					// FindBySubjectName matches a substring of the subject name, and validOnly
					// true keeps only certificates that pass chain validation; each match is added
					// to the machine root store.
					foreach (X509Certificate2 cert in found2)
					{	
						// A new X509Certificate2 is constructed from the found one before it is
						// added to the other store.
						X509Certificate2 mc = new X509Certificate2(cert);
						_machineCAstore.Add(mc);

						// Debug certifikata
						//---------------------------
						child = doc.CreateElement("TrustedRootCA");
						child.InnerText = "cezih";
						root.AppendChild(child);						
					}
			
					// My < Certificates / Current User
					//---------------------------
					_userMystore = new X509Store(StoreName.My, StoreLocation.CurrentUser);

					// My < Certificates / Local machine
					//------------------
					_machineMystore = new X509Store(StoreName.My, StoreLocation.LocalMachine);

					// otvori store my za CurrentUser
					if (_userMystore != null)
					{
						_userMystore.Open(OpenFlags.ReadOnly);
					}

					// otvori store my za Local Machine
					if (_machineMystore != null)
					{
						_machineMystore.Open(OpenFlags.ReadWrite);
					}
				
					// sve certifikate pohrani u kolekciju
					if (string.IsNullOrEmpty(_mboFromCard))
					{
						_mboFromCard = "cezih";
					}

					// Personal certificates whose subject contains the given MBO, or "cezih" when
					// none was given, are copied to the machine personal store; for example
					// mboCard "123456789" copies every valid current-user certificate whose
					// subject contains that number.
					X509Certificate2Collection found = _userMystore.Certificates.Find(X509FindType.FindBySubjectName, _mboFromCard, true);
					foreach (X509Certificate2 cert in found)
					{
						X509Certificate2 mc = new X509Certificate2(cert);
						_machineMystore.Add(mc);
					}

					// Debug certifikata
					//---------------------------
					child = doc.CreateElement("CurrentUser");
					X509Certificate2Collection foundCurrentUserMy = _userMystore.Certificates.Find(X509FindType.FindBySubjectName, "cezih", true);
					foreach (X509Certificate2 cert in foundCurrentUserMy)
					{
						childOfChild = doc.CreateElement("FriendlyName");
						childOfChild.InnerText = cert.FriendlyName;
						child.AppendChild(childOfChild);
					}

					root.AppendChild(child);

					child = doc.CreateElement("LocalMachine");
					X509Certificate2Collection foundLocalMachineMy = _machineMystore.Certificates.Find(X509FindType.FindBySubjectName, "cezih", true);
					foreach (X509Certificate2 cert in foundLocalMachineMy)
					{
						childOfChild = doc.CreateElement("FriendlyName");
						childOfChild.InnerText = cert.FriendlyName;
						child.AppendChild(childOfChild);
					}	
					root.AppendChild(child);
				}
				catch (Exception exc)
				{
					// Any exception from opening, searching or adding lands here and yields false;
					// the finally block still closes whichever stores were created.
					log.Fatal(exc.Message, exc.InnerException);
					return false;
				}
				finally
				{
					if (_userCAstore != null) _userCAstore.Close();
					if (_machineCAstore != null) _machineCAstore.Close();
					if (_userMystore != null) _userMystore.Close();
					if (_machineMystore != null) _machineMystore.Close();
				}

				return true;
			}

			/// <summary>
			/// Metoda isčitava sve certifikate sa smart kartice.
			/// </summary>
			public bool ListCertificates(string connStr, out string xmlDoc, out string error)
			{
				xmlDoc = string.Empty;
				error = string.Empty;

				X509Store _store = null;
				
				try
				{
					// parametri za poziv HC agenta
					//--------------------
					if (connStr.Contains("Provider=sqloledb;"))
					{
						// Removes everything up to and including the first semicolon, e.g.
						// "Provider=sqloledb;Data Source=S;..." becomes "Data Source=S;...", so
						// SqlClient can use the string. This removes the provider part only when
						// it is the first segment.
						connStr = connStr.Substring(connStr.IndexOf(";", 0) + 1);
					}

					// Side effect: the shared connection string is replaced here even though no
					// login takes place.
					_dbConnStr = connStr;
					// Reading the card also updates the shared _keyContainerName; an empty result
					// means no usable card certificate was found, and then no Active element is
					// added.
					string mbo = CheckMBOFromSmartCard();

					XmlDocument doc = null;
					XmlNode root = null;
					doc = new XmlDocument();

					// My < Certificates / Current User
					//--------------------
					_store = new X509Store(StoreName.My, StoreLocation.CurrentUser);
					
					// otvori store
					//-------------
					_store.Open(OpenFlags.ReadOnly);

					// Each current-user personal certificate becomes a Certificate element through
					// ListCertificatesInfo, which leaves out certificates without a parsable
					// friendly name.
					if (_store != null)
					{
						root = doc.CreateElement("ListCertificates");
						doc.AppendChild(root);
						XmlDeclaration dec = doc.CreateXmlDeclaration("1.0", "UTF-8", null);
						doc.InsertBefore(dec, root);

						foreach (X509Certificate2 cert in _store.Certificates)
						{
							ListCertificatesInfo(cert, doc, root);
						}

						if (mbo != string.Empty)
						{
							// Active carries the MBO of the card now in the reader, so the client
							// can tell which listed certificate is the current one.
							XmlNode active = doc.CreateElement("Active");
							active.InnerText = mbo.Trim();
							root.AppendChild(active);
						}

						// Snimi certifikate u xml dokument
						//--------------------
						string xmlFile = "Certifikati_CU.xml";
						// The listing is also written out through LogXml under a fixed file name
						// before it is returned as a string.
						LogXml.Log(doc, xmlFile);
					}

					xmlDoc = doc.InnerXml;
				}
				catch (Exception exc)
				{
					log.Fatal(exc.Message, exc.InnerException);
					error = "Greška:" + exc.ToString();
					return false;
				}
				finally
				{
					_store.Close();
				}

				return true;
			}

			#endregion

			public string ListSmartCardReaders()
			{
				return SmartCard.ListSmartCardReaders();
			}

			public string GetHCAgentComVersion()
			{
				string version = "";
				System.Version ver = System.Reflection.Assembly.GetExecutingAssembly().GetName().Version;
				version = ver.Major.ToString() + ". " +
					      ver.Minor.ToString() + ". " +
					      ver.Build.ToString() + ". " +
						  ver.Revision.ToString();
				return version;
			}

			public string GetHCAgentVersion()
			{
				string version = "";
				version = _hcagent.HCAVersion;
				// Adds the same space after each dot as GetHCAgentComVersion, so both versions are
				// logged in one style.
				version = version.Replace(".", ". ");
				return version;
			}

			private bool InitSqlParameters(string mbo, out string error)
			{
				// Loads settings in a fixed order and stops at the first required one that fails,
				// leaving fields loaded before it already updated. The pharmacy address and the
				// insurance service URL are optional: their failures are logged and the method
				// still returns true.
				error = string.Empty;
				try
				{
					// SmartCard readera
					if (!SqlMethods.GetSmartCardReader(_dbConnStr, out _smartCardReader, out error))
					{
						return false;
					}

					// _aid
					if (!SqlMethods.GetAid(_dbConnStr, out _aid, out error))
					{
						return false;
					}

					// url je ovisan o promjeni ljekarne u bazi, mora se nanovo dohvatiti
					if (!SqlMethods.GetCezihURL(_dbConnStr, out _cezihUrl, out error))
					{
						return false;
					}

					if (!SqlMethods.GetHzzoPharmacyCode(_dbConnStr, out _hzzoPharmacyCode, out error))
					{
						return false;
					}

					// The user code is looked up by the MBO passed in by the client, not by the
					// card; HCInitParameters compares the two afterwards.
					if (!SqlMethods.GetHzzoUserCode(_dbConnStr, mbo, out _hzzoUserCode, out error))
					{
						return false;
					}


					if (!SqlMethods.GetPharmacyAddress(_dbConnStr, out _entityName, out _entityTown, out _entityStreet, out error))
					{
						log.Info(error); // optional
					}

					if (!SqlMethods.GetHzzoWebServiceURL(_dbConnStr, out _hzzoWebServiceUrl, out error))
					{
						log.Info(error); // optional
					}
				}
				catch (Exception e)
				{
					// An exception from any lookup also returns false; error then holds whatever
					// the last completed lookup left in it.
					log.Fatal(e.Message, e);
					return false;
				}

				return true;
			}

			public int HCInitParameters(string connStr, string mbo, string pin, out string error)
			{
				// The steps depend on each other in order: database settings supply the reader
				// name and URLs, CheckDefaults needs the reader name, reading the card sets the
				// key container used by the PIN check, SetProviders yields the names
				// SetHCAgentParameters copies into the agent, and HCLogin needs both.
				error = string.Empty;

				// log parametra
				//---------------
				log.Info("--------------------");
				log.Info("HCAgent version: " + GetHCAgentVersion());
				log.Info("HCWebService version: " + GetHCAgentComVersion());
				log.Info("--------------------");
				// MaskConnStr hides any password before the connection string is written to the
				// log.
				log.Info("ConnStr: '" + MaskConnStr(connStr) + "'");
				log.Info("MBO: '" + mbo + "'");

				try
				{
					// parametri za poziv HC agenta
					//-------------------
					if (connStr.Contains("Provider=sqloledb;"))
					{
						// Same provider stripping as in ListCertificates: the text up to the first
						// semicolon is dropped.
						connStr = connStr.Substring(connStr.IndexOf(";", 0) + 1);
					}
				
					// globalni parametar connection stringa
					_dbConnStr = connStr;

					// Inicijaliziraj parametre koji se dohvaćaju iz sql
					//------------
					if (!InitSqlParameters(mbo, out error))
					{
						return (int)ReturnValue.ERROR_INFO;
					}
					log.Info("SQL parametri inicijalizirani");

					// Provjeri da li su Reader i VPN konekcija
					//---------------------
					if (!CheckDefaults(out error))
					{
						return (int)ReturnValue.ERROR_INFO;
					}
					log.Info("CheckDefaults done");

					// Provjeri da li je MBO na kartici isti kao i u Eordinaciji
					//---------------------
					string _mboFromCard = CheckMBOFromSmartCard();
					// Fails when the card's MBO differs from the one the client logged in with, or
					// when no usable card certificate was found; the VPN is dropped so the whole
					// session has to be rebuilt.
					if ((mbo != _mboFromCard) || (_mboFromCard == string.Empty))					
					{
						log.Fatal("MBO EW: " + mbo);
						log.Fatal("MBOCard: " + _mboFromCard);
						error = "Greška:Kartica u čitaču je promijenjena.\nProvjerite karticu u čitaču.\nPonovo se prijavite na sustav CEZIH.";
						log.Fatal(error);

						// CEZIH mora iznova spajat
						//-------------------------
						DisconnectVPN();
						return (int)ReturnValue.ERROR_CRITICAL;
					}
					log.Info("CheckMBOFromSmartCard done");
					log.Info("MBOCard: " + _mboFromCard);

					// Ako je potvrda kartice i logina na CEZIH tekuća onda return
					//---------------------
					if (mbo == _mbo)
					{
						// Same MBO as the cached session: only a non-forced PIN check is made and
						// the existing providers, agent parameters and login are kept, so settings
						// reloaded by InitSqlParameters above are not pushed into the agent on
						// this path.
						error = CheckCardPin(pin, false);
						if (error != string.Empty)
						{
							log.Info(error);
							return (int)ReturnValue.ERROR_CRITICAL;
						}

						log.Info("--------------------");
						return (int)ReturnValue.NONE;
					}

					// Provjeri ispravnost pina za novi mbo i forsiraj provjeru smart kartice
					//---------------------
					error = CheckCardPin(pin, true);
					if (error != string.Empty)
					{
						log.Info(error);
						return (int)ReturnValue.ERROR_CRITICAL;
					}
					log.Info("CheckCardPin done");

					log.Info("HZZO USER CODE From DB: '" + _hzzoUserCode + "'");
										
					// Setiraj provider-e
					//------------------
					if (!SetProviders(mbo, pin, out error))
					{
						return (int)ReturnValue.ERROR_CRITICAL;
					}
					log.Info("SetProviders done");

					// Parametri koji se mijenjaju nakon dohvata sql informacija
					//---------------------
					if (!SetHCAgentParameters(out error))
					{
						return (int)ReturnValue.ERROR_CRITICAL;
					}
					log.Info("SetHCAgentParameters done");
					
					// Napravi login ljekarne
					//----------
					ReturnValue ret = HCLogin(out error);
					if (ret != ReturnValue.NONE)
					{
						return (int)ret;
					}
					log.Info("HCLogin done");
					log.Info("--------------------");

					// The identity is cached only here, after a successful login; a later call
					// with the same MBO then takes the short path above.
					_mbo = mbo;
					_pin = pin;
				}
				catch (Exception exc)
				{
					// Unexpected exceptions return ERROR_INFO, unlike the card, PIN and provider
					// failures above, which return ERROR_CRITICAL.
					log.Fatal(exc.Message, exc.InnerException);
					error = "Greška:" + exc.ToString();
					return (int)ReturnValue.ERROR_INFO;
				}

				return (int)ReturnValue.NONE;
			}

			private ReturnValue HCLogin(out string error)
			{
				error = string.Empty;
					
				try
				{
					// LoginHCProvider uses the providers and URLs already set on the agent, so
					// SetProviders and SetHCAgentParameters must have run before this call.
					ILoginResult iLoginResult = _hcagent.LoginHCProvider();

					// Kreiraj XML iz logina
					//---------------------
					XmlDocument doc = new XmlDocument();
					// With XmlResolver set to null the parser does not fetch external resources
					// named in the payload.
					doc.XmlResolver = null;
					doc.LoadXml(iLoginResult.LoginResultPayload);

					string xmlFile = "HCLogin_" + System.DateTime.Now.ToString("yyyy.MM.dd-hh:mm:ss") + ".xml";
					LogXml.Log(doc, xmlFile);

					//Check AckTypeCode and error text (kod problema sa zaporkom korisnika)
					if ((iLoginResult.AckCode != AckTypeCode.atcAppAck) || (!iLoginResult.LoginResultPayload.Contains("Odobreno")))
					{
						// Login counts as granted only when the acknowledgement is an application
						// ack and the payload contains the word "Odobreno"; if either check fails,
						// the method returns ERROR_INFO without throwing.
						error = "Greška:Nije dobivena dozvola za rad. Korisnik privremeno nema pravo pristupa sustavu CEZIH.";
						log.Info("HCLogin: " + error + "AckCode: " + iLoginResult.AckCode);

						return ReturnValue.ERROR_INFO;
					}
				}
				catch (Exception exc)
				{
					// Clearing the cached MBO ends the session, so request methods refuse to run
					// until HCInitParameters completes a new full login.
					_mbo = string.Empty;

					ReturnValue retVal;
					// HandleExceptions turns the exception message into user text and a return
					// code, and may drop the VPN on the way.
					retVal = HandleExceptions("HCLogin: ", exc, out error);

					return retVal;
				}

				return ReturnValue.NONE;
			}

			private bool SetHCAgentParameters(out string error)
			{   
				error = string.Empty;
				try
				{
					log.Info("FirstName:'" + _firstName + "'");
					log.Info("LastName:'"  + _lastName + "'");
					log.Info("PharmacyCode:'" + _hzzoPharmacyCode + "'");
					log.Info("HzzoUserCode:'" + _hzzoUserCode + "'");

					// Names come from SetProviders and codes from InitSqlParameters; both must
					// have run, or empty values are written into the provider.
					_hcagent.HCProvider.FirstName = _firstName;
					_hcagent.HCProvider.LastName = _lastName;
					_hcagent.HCProvider.InstanceIdentifier = _hzzoUserCode;
					_hcagent.HCProvider.HCOrganization.InstanceIdentifier = _hzzoPharmacyCode;

					// setiraj konstante
					_hcagent.HCProvider.UniqueIdentifier = "2.16.840.1.113883.2.7.1.6";
					_hcagent.HCProvider.HCOrganization.UniqueIdentifier = "2.16.840.1.113883.2.7.3.1.3";
					
					_hcagent.SendingApplication.UniqueIdentifier = "2.16.840.1.113883.2.7.7";
					_hcagent.SendingApplication.TelecommunicationAddress = "http://www.vendor.example";

					_hcagent.ReceivingApplication.UniqueIdentifier = "2.16.840.1.113883.2.7.7";
					_hcagent.ReceivingApplication.TelecommunicationAddress = "https://10.0.0.1:80/WebService";

					// url je ovisan o promjeni ljekarne u bazi, pravit logout i login
					_hcagent.LoginWebServiceUrl = "https://" + _cezihUrl + "/WS/PRPM_AR100100_Service";
					_hcagent.RetrievePrescriptionHRVUrl = "https://" + _cezihUrl + "/WS/PORX_AR990008_Service";
					_hcagent.TakeoverPrescriptionHRVUrl = "https://" + _cezihUrl + "/WS/PORX_AR990012_Service";
					_hcagent.PrescriptionHRVResponseUrl = "https://" + _cezihUrl + "/WS/PORX_AR990010_Service";
					_hcagent.PrescriptionHRV_HIReportUrl = "https://" + _cezihUrl + "/WS/PORX_AR990004_Service";
					_hcagent.StornoMessageAsyncUrl = "https://" + _cezihUrl + "/WS/FICR_AR990030_Service";
					_hcagent.StornoMessageSyncUrl = "https://" + _cezihUrl + "/WS/FICR_AR990030_Service";
					_hcagent.PatientRegistryWebServiceUrl = "https://" + _cezihUrl + "/WS/QUPA_AR101102_Service";
					_hcagent.HealthInsuranceEligibilityWebServiceUrl = "https://" + _cezihUrl + "/WS/FICR_AR023001_Service";
					_hcagent.CompletedTransactionsWebServiceUrl = "https://" + _cezihUrl + "/WS/MCCI_AR100002_Service";
					
					// setiraj event handlere jednom
					//------------------------------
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

					// The agent's instance identifier is the AID loaded from the database, the
					// same value whose last six characters prefix the generated identifiers.
					_hcagent.InstanceIdentifier = _aid;
					log.Info("AID:'" + _aid + "'");					
				}
				catch (Exception e)
				{
					log.Fatal(e.Message, e.InnerException);
					error = "Greška:Nisu ispravno inicijalizirani parametri.\n" + e.ToString();
					return false;
				}

				return true;
			}

			void _hcagent_OnHCAgentAlarm(object sender, EventArgs e)
			{
				// Only logs the alarm; the logout and communication-problem codes add a marker
				// line, and nothing here changes the cached session or the VPN.
				IHCAgentAlarm iAlarm = (IHCAgentAlarm)e;
				string reason = iAlarm.Reason;
				HCAgentAlarmCode code = iAlarm.Code;

				log.Fatal(code + ": " +  reason);

				if (code == HCAgentAlarmCode.hcaLogout)
				{
					log.Info("LOGDOUT");
				}
				else if (code == HCAgentAlarmCode.hcaProblem)
				{
					log.Info("COMMUNICATION_PROBLEM");
				}
			}

			private bool SetProviders(string mbo, string pin, out string error)
			{
				error = string.Empty;

				try
				{
					// 1. Postavi SSL Agent
					//---------------------------
					SimpleSecurityProvider ssp = new SimpleSecurityProvider(mbo, pin);
					_hcagent.SSLCertificateProviderExt = ssp;

					// 2. Postavi Digital potpis Agent
					//--------------------------
					XmlDigitalSignatureProviderExtImpl xmlDS = new XmlDigitalSignatureProviderExtImpl(mbo, pin);
					_hcagent.XmlDigitalSignatureProviderExt = xmlDS;

					// 3. Dohvati iz smartkartice FriendlyName, Ime i prezime 
					//-----------------------------
					_userFriendlyName = ssp.GetFriendlyName();
					if (_userFriendlyName == string.Empty)
					{
						error = "Greška:Nema kartice u čitaču ili nije instaliran certifikat za odabranog korisnika.";
						log.Fatal(error);
						return false;
					}
 					_userFriendlyName = GlobalFunctions.ConvertToHrChar(_userFriendlyName);

					// Ime i prezime
					int start = 0;
					// Parses "Last, First, rest": e.g. "Lastname, Firstname, 123456789" gives
					// _lastName "Lastname" and _firstName "Firstname" after trimming. With fewer
					// than two commas IndexOf returns -1, Substring throws, and the catch returns
					// false.
					int end = _userFriendlyName.IndexOf(",", start);
					_lastName = _userFriendlyName.Substring(start, end - start).Trim();

					start = end + 1;
					end = _userFriendlyName.IndexOf(",", start);
					_firstName = _userFriendlyName.Substring(start, end - start).Trim();
				}
				catch (Exception exc)
				{
					log.Fatal(exc.Message, exc.InnerException);
					error = "Greška:" + exc.ToString();
					return false;
				}

				return true;
			}

			void _hcagent_OnPatientInformationResult(object sender, EventArgs e)
			{
				// Casts the event arguments to the registry result and does nothing further with
				// them.
				IPersonRegistryResult iPersonRegistryResult = (IPersonRegistryResult)e;
			}
			
			public int GetPatientPolicyStatus(string mbo, string patientCode, int patientCodeType, int insuranceCompany, out string error)
			{
				// Runs the checks on the calling thread. It returns NONE without any request when
				// the database already holds today's verification, runs the direct insurance query
				// when the database selects it, and otherwise sends the request on a worker thread
				// and waits for it.
				error = string.Empty;

				PatientPolicyStatusParams pParams = new PatientPolicyStatusParams();
				pParams.mbo = mbo;
				pParams.patientCode = patientCode;
				pParams.patientCodeType = patientCodeType;
				pParams.insuranceCompany = insuranceCompany;

				try
				{
					// Provjeri defaultne vrijednosti
					//------------
					if (!CheckDefaults(out error))
					{
						log.Info(error);
						return (int)ReturnValue.ERROR_INFO;
					}

					// Ako je priključena neispravna smart card
					//---------------------
					if ((_mbo != mbo) || (_mbo == string.Empty))
					{
						log.Fatal("MBO WS: " + _mbo);
						log.Fatal("MBO From Client: " + mbo);
						error = "Greška:Kartica je promijenjena.\nProvjerite karticu u čitaču.\nPonovo se prijavite na sustav CEZIH.";
						log.Fatal(error);
						// Rejects a call whose MBO differs from the cached session, and also any
						// call made before a successful login, when _mbo is still empty.
						return (int)ReturnValue.ERROR_CRITICAL;
					}

					// Ispiši samo ako je verifikacija danas, nema potrebe ponovno kreirati status		
					if (SqlMethods.IsVerificationDateToday(_dbConnStr, patientCode))
					{
						// Nothing is sent when today's verification already exists for this
						// patient code.
						return (int)ReturnValue.NONE;
					}

					// Pokušaj preuzeti policy iz Hzzo baze, ako R_Pravo je tekuće
					if (SqlMethods.GetPatientPolicyStatusFromHzzoWebService(_dbConnStr, out error))
					{
						// When the database flag selects the direct service,
						// UpdatePatientPolicyStatusHzzo runs synchronously on this thread and its
						// code is returned instead.
						return UpdatePatientPolicyStatusHzzo(patientCode, out error);		
					}

					// HTTP
					//-----------
					// pokreni thread
					Thread t = new Thread(new ParameterizedThreadStart(Thread_GetPatientPolicyStatus));
					// The apartment state has to be requested before Start; the worker asks for
					// MTA.
					t.TrySetApartmentState(System.Threading.ApartmentState.MTA);
					t.Start(pParams);

					// Dok se thread ne završi izvođenje
					//-----------
					ThreadState ts = t.ThreadState;
					while (ts != ThreadState.Stopped)
					{
						// Polls ThreadState until it reads Stopped, so this call blocks until the
						// worker returns and only then reads the error and retVal it wrote into
						// pParams.
						ts = t.ThreadState;
					}
					error = pParams.error;
				}
				catch (Exception e)
				{
					log.Fatal(e.Message, e.InnerException);
					// An exception on this thread gives ERROR_CRITICAL; error keeps whatever an
					// earlier step had set.
					pParams.retVal = ReturnValue.ERROR_CRITICAL;
				}

				return (int)pParams.retVal;
			}

			public void Thread_GetPatientPolicyStatus(object obj)
			{
				// Worker for GetPatientPolicyStatus, with the same steps as
				// Thread_UpdatePatientPolicyStatus. It reports only through pParams, the database
				// and the timing log.
				PatientPolicyStatusParams pParams = obj as PatientPolicyStatusParams;
				
				// Log time
				//-----------
				System.DateTime startSP = System.DateTime.Now;
				// All four times start at now, so LogTime in the finally block gets values even
				// when the work fails before the service call.
				System.DateTime endSP = System.DateTime.Now;
				System.DateTime dtWSCall = System.DateTime.Now;
				System.DateTime dtWSEnd = System.DateTime.Now;

				// A fresh id keys the logged request row and is later looked up again when the
				// answer event arrives.
				System.Guid policyStatusId = System.Guid.NewGuid();
				string xmlDoc = string.Empty;
				pParams.error = string.Empty;

				try
				{
					// Building the request XML can fail only by exception; it then gives
					// ERROR_INFO and the finally block still logs the timing.
					if (!CreateXmlGetHealthInsuranceStatus(policyStatusId, pParams.patientCode, pParams.patientCodeType, pParams.insuranceCompany, out xmlDoc, out pParams.error))
					{
						pParams.retVal = ReturnValue.ERROR_INFO;
						return;
					}

					// Pošalji zahtjev za policy status
					//------------------
					dtWSCall = System.DateTime.Now;
					string messageId = string.Empty;

					try
					{
						// pošalji zahtjev
						messageId = _hcagent.GetHealthInsuranceStatus(xmlDoc);
					}
					catch (Exception e)
					{
						// A 403 status or a refusal to send new messages is treated as an expired
						// login: the agent logs in again and the send is retried once. A failed
						// relogin rethrows the original exception, and a failing retry goes to the
						// outer catch.
						if ((e.Message.Contains("HTTP status 403")) || (e.Message.Contains("Sending of new messages is not allowed")))
						{
							ReturnValue retVal = HCLogin(out pParams.error);
							if (retVal != ReturnValue.NONE)
							{
								log.Info("UpdatePatientPolicyStatus: Relogged failed");
								throw e;
							}
							
							log.Info("UpdatePatientPolicyStatus: Relogged ok");

							// Ponovno pozivanje
							messageId = _hcagent.GetHealthInsuranceStatus(xmlDoc);
						}
						else
						{
							throw e;
						}
					}
				
				 	dtWSEnd = System.DateTime.Now;

					
					// An empty message id is treated as no answer; the tagged exception goes to
					// the catch below, where HandleExceptions overwrites the error text set here.
					if (messageId == string.Empty)
					{
						log.Fatal("UpdatePatientPolicyStatus return: Empty string");
						pParams.error = "Greška:Prilikom dohvaćanja statusa osiguranja pacijenta nije dobiven odgovor\nsa sustava CEZIH. Pokušajte ponovo.";
						Exception e = new Exception("UpdatePatientPolicyStatus return: Empty string");

						e.Data.Add("ReasonCode", "UPDATEPATIENTPOLICYSTATUS_FAILED");
						throw e;						
					}
	
					// globalno upisi zadnji healthMessageId
					//------------------------
					_healthMessageId = messageId;

					// The request row ties the policy status id to the agent's message id; the
					// answer arrives later through OnHealthInsuranceResult, which finds the row by
					// that id.
					SqlMethods.LogPatientPolicyStatusRequest(_dbConnStr, policyStatusId, messageId, pParams.patientCode);
				}
				catch (Exception exc)
				{
					log.Fatal(exc.Message, exc.InnerException);
					// Every failure ends as ERROR_INFO whatever code HandleExceptions returns,
					// though that call may still drop the VPN.
					HandleExceptions("UpdatePatientPolicyStatus: ", exc, out pParams.error);
					pParams.retVal = ReturnValue.ERROR_INFO;
					return;
				}
				finally
				{
					endSP = System.DateTime.Now;
					SqlMethods.LogTime("UpdatePatientPolicyStatus", startSP, endSP, dtWSCall, dtWSEnd);
				}
				
				pParams.retVal = ReturnValue.NONE;
			}

			public int UpdatePatientPolicyStatus(string mbo, string patientCode, int patientCodeType, int insuranceCompany, out string error)
			{
				// Same checks and shortcuts as GetPatientPolicyStatus, but the worker thread is
				// started without waiting for it to finish.
				error = string.Empty;

				PatientPolicyStatusParams pParams = new PatientPolicyStatusParams();
				pParams.mbo = mbo;
				pParams.patientCode = patientCode;
				pParams.patientCodeType = patientCodeType;
				pParams.insuranceCompany = insuranceCompany;

				try
				{
					// Provjeri defaultne vrijednosti
					//------------
					if (!CheckDefaults(out error))
					{
                        log.Info(error);
                        return (int)ReturnValue.ERROR_INFO;
                    }

					// Ako je priključena neispravna smart card
					//---------------------
					if ((_mbo != mbo) || (_mbo == string.Empty))
					{
						log.Fatal("MBO WS: " + _mbo);
						log.Fatal("MBO From Client: " + mbo);
						error = "Greška:Kartica je promijenjena.\nProvjerite karticu u čitaču.\nPonovo se prijavite na sustav CEZIH.";
						log.Fatal(error);
						return (int)ReturnValue.ERROR_CRITICAL;
					}

					// Ispiši samo ako je verifikacija danas, nema potrebe ponovno kreirati status		
					if (SqlMethods.IsVerificationDateToday(_dbConnStr, patientCode))
					{
						return (int)ReturnValue.NONE;
					}

					// Pokušaj preuzeti policy iz Hzzo baze, ako R_Pravo je tekuće
					if (SqlMethods.GetPatientPolicyStatusFromHzzoWebService(_dbConnStr, out error))
					{
						return UpdatePatientPolicyStatusHzzo(patientCode, out error);		
					}

					// pokreni thread
					Thread t = new Thread(new ParameterizedThreadStart(Thread_UpdatePatientPolicyStatus));
					t.TrySetApartmentState(System.Threading.ApartmentState.MTA);
					// No wait follows Start, so the error and code returned are read from pParams
					// as they stand right after the thread starts; the worker's own outcome shows
					// up only in the database and the log.
					t.Start(pParams);
					error = pParams.error;					
				}
				catch (Exception e)
				{
					log.Fatal(e.Message, e.InnerException);
					pParams.retVal = ReturnValue.ERROR_CRITICAL;
				}

				return (int)pParams.retVal;
			}

			public int UpdatePatientPolicyStatusHzzo(string patientCode, out string error)
			{
				// Log time
				//-----------
				System.DateTime startSP = System.DateTime.Now;
				System.DateTime endSP = System.DateTime.Now;
				System.DateTime dtWSCall = System.DateTime.Now;
				System.DateTime dtWSEnd = System.DateTime.Now;

				// Queries the insurance web service directly. It picks a card certificate for TLS
				// client authentication, logs a request row, calls the service for patientCode and
				// writes the basic and supplementary policy numbers and statuses to the database;
				// if the call fails it records "Nepoznato".
				System.Guid policyStatusId = System.Guid.NewGuid();
				string xmlDoc = string.Empty;
				
				string healthMessageId = string.Empty;
				// The status starts as expired and becomes active only when a non-empty policy
				// number comes back.
				string insuranceStatus = "Istekla";
				string osigOsnovno = string.Empty;
				string osigDjelomicno = string.Empty;
				osiginfo osiginfo = new osiginfo();

				error = string.Empty;

				try
				{
					// The message id logged with this request is built locally from a fixed
					// prefix, the AID and a new GUID, because no agent message is sent on this
					// path.
					healthMessageId = "1.1.1.1-" + _aid + "_" + System.Guid.NewGuid().ToString();

					// Dohvati client certifikat za usktu sa WS-om
					//-----------------
					// Specify the HTTPS cert via the URL. The cert should be installed in CERTIFICATES - CURRENT USER / Personal\Certificates
					X509Certificate2 cert = new X509Certificate2();

					X509Store store = new X509Store(StoreName.My, StoreLocation.CurrentUser);
					store.Open(OpenFlags.ReadOnly);
					// count is decremented once per candidate, so an error is logged only when the
					// last candidate fails.
					int count = store.Certificates.Find(X509FindType.FindBySubjectName, "cezih", true).Count;

					foreach (X509Certificate2 cer in store.Certificates.Find(X509FindType.FindBySubjectName, "cezih", true))
					{
						count--;
						try
						{
							// find private key
							if (!cer.HasPrivateKey)
							{
								continue;
							}
							
							// Only certificates with a private key reachable as a CSP key qualify;
							// reading PrivateKey on a card certificate may throw, and the catch
							// below logs that only for the last candidate.
							ICspAsymmetricAlgorithm key = cer.PrivateKey as ICspAsymmetricAlgorithm;
							if (key == null)
							{
								continue;
							}

							// take subject name
							string subjectName = cer.Subject;

							if (subjectName != string.Empty)
							{
								// The first qualifying certificate with a non-empty subject is
								// used; if none qualifies, cert stays the empty certificate
								// created above.
								cert = cer;
								break;
							}
						}
						catch (Exception exc)
						{
							if (exc.Message.Contains("An internal error") && count == 0)
							{
								error = "Greška:Certifikat ne odgovara kartici u čitaču.";
							}

							if (count == 0)
							{
								log.Fatal(error + exc.Message);
							}
						}
					}
					store.Close();

					// The request row is written before the service call; the finally block logs
					// the response under the same policyStatusId and message id.
					SqlMethods.LogPatientPolicyStatusRequest(_dbConnStr, policyStatusId, healthMessageId, patientCode);
					
					// HTTPS
					//-------------
					ServicePointManager.ServerCertificateValidationCallback = delegate(object sender1, X509Certificate serverCert, X509Chain chain, SslPolicyErrors sslError)
					{
						// This callback is set on the process-wide ServicePointManager and accepts
						// a server only when there are no SSL policy errors; it stays in place
						// after this method returns.
						bool validationResult = (sslError == SslPolicyErrors.None);
						return validationResult;
					};

					// Pozovi webservice
					//---------------------
					osigInfoForPharmacyResponseOsigInfoForPharmacyOutput response = new osigInfoForPharmacyResponseOsigInfoForPharmacyOutput();

					// Ako je URL WS-a prazan postavi default vrijednost
					//------------
					if (_hzzoWebServiceUrl == string.Empty)
					{
						// An empty URL from the database is replaced by the built-in service
						// address, and the shared field keeps that value for later calls.
						_hzzoWebServiceUrl = "https://servis.hzzo-net.hr/osiginfo-2";
					}

					try
					{
						osiginfo.Url = _hzzoWebServiceUrl;
						osiginfo.ClientCertificates.Add(cert);
						osiginfo.PreAuthenticate = true;

						// Pozovi servis
						//--------------
						response = osiginfo.osigInfoForPharmacy(patientCode);

						// Kreiraj status osigurane osobe
						SqlMethods.SaveInsuranceStatus(_dbConnStr, patientCode);

						// Osnovno osiguranje iteriraj
						insuranceStatus = "Istekla";
						osigOsnovno = string.Empty;
						osigDjelomicno = string.Empty;
						// Walks the basic policies: osigOsnovno ends as the last entry's number,
						// and the status is active if any entry is non-empty. For example numbers
						// ["", "P1"] give "P1" and "Aktivna"; an empty last entry is written to
						// the log.
						if (response.AktivnaPolicaOsnovno != null)
						{
							for (int i = 0; i < response.AktivnaPolicaOsnovno.Length; i++)
							{
								osigOsnovno = response.AktivnaPolicaOsnovno[i].Broj;
								
								// aktivno ako je jedno važeće osigiranje
								if (osigOsnovno == string.Empty)
								{
									// The empty-number log line is written only when the empty
									// entry is the last one.
									if (i == response.AktivnaPolicaOsnovno.Count() - 1)
									{
										log.Fatal("Broj osnovnog osiguranja je prazan: '" + response.AktivnaPolicaOsnovno[i].Broj + "'");
									}
								}
								else
								{
									insuranceStatus = "Aktivna";
								}
							}
						}

						// Written even when no basic policy came back, as an empty number with the
						// status "Istekla".
						SqlMethods.SaveHealthInsurance(_dbConnStr, patientCode, osigOsnovno, insuranceStatus);
						
						// Dopunsko osiguranje iteriraj
						insuranceStatus = "Istekla";
						if (response.AktivnaPolicaDopunsko != null)
						{
							// Supplementary cover comes as a single policy object rather than a
							// list, so its number alone decides the status.
							osigDjelomicno = response.AktivnaPolicaDopunsko.Broj;

							// aktivno ako je jedno važeće osigiranje
							if (osigDjelomicno != string.Empty)
							{
								insuranceStatus = "Aktivna";
							}
						}

						SqlMethods.SaveHealthAddIns(_dbConnStr, patientCode, osigDjelomicno, insuranceStatus);

						// pacijent lbo
						object lbo = response.MBOsiguraneOsobe;
					}
					catch (Exception e)
					{
						// A service or save failure marks both kinds of cover unknown, refreshes
						// the status row and logs the error text as the response.
						log.Fatal(e.Message);
						error = e.Message;

						// U slučaju greške upiši unknown status
						insuranceStatus = "Nepoznato";
						SqlMethods.SaveHealthInsurance(_dbConnStr, patientCode, string.Empty, insuranceStatus);
						SqlMethods.SaveHealthAddIns(_dbConnStr, patientCode, string.Empty, insuranceStatus);
						SqlMethods.SaveInsuranceStatus(_dbConnStr, patientCode);

						SqlMethods.LogPatientPolicyStatusResponse(_dbConnStr, policyStatusId, healthMessageId, error);
					}
				}
				catch (Exception exc)
				{
					// Failures outside the service call, such as in the certificate store, also
					// mark cover unknown. HandleExceptions is used here only for its logging and
					// possible VPN disconnect; its message is discarded and ERROR_INFO is
					// returned.
					log.Fatal(exc.Message, exc.InnerException);
					error = exc.Message;
					string errorUI = string.Empty;
					HandleExceptions("UpdatePatientPolicyStatus: ", exc, out errorUI);

					insuranceStatus = "Nepoznato";
					SqlMethods.SaveHealthInsurance(_dbConnStr, patientCode, string.Empty, insuranceStatus);
					SqlMethods.SaveHealthAddIns(_dbConnStr, patientCode, string.Empty, insuranceStatus);

					return (int)ReturnValue.ERROR_INFO;
				}
				finally
				{
					endSP = System.DateTime.Now;
				
					// oslobodi vrijeme poziva
					SqlMethods.LogTime("UpdatePatientPolicyStatusHzzo", startSP, endSP, dtWSCall, dtWSEnd);
					// Runs on every path, so a response row is written with the final error text,
					// which is empty on success.
					SqlMethods.LogPatientPolicyStatusResponse(_dbConnStr, policyStatusId, healthMessageId, error);
				}

				return (int)ReturnValue.NONE;
			}

			public void Thread_UpdatePatientPolicyStatus(object obj)
			{
				// Worker started by UpdatePatientPolicyStatus, with the same steps as
				// Thread_GetPatientPolicyStatus, including the single relogin retry and the
				// _healthMessageId update.
				PatientPolicyStatusParams pParams = obj as PatientPolicyStatusParams;
				
				// Log time
				//-----------
				System.DateTime startSP = System.DateTime.Now;
				System.DateTime endSP = System.DateTime.Now;
				System.DateTime dtWSCall = System.DateTime.Now;
				System.DateTime dtWSEnd = System.DateTime.Now;

				System.Guid policyStatusId = System.Guid.NewGuid();
				string xmlDoc = string.Empty;
				pParams.error = string.Empty;

				try
				{
					if (!CreateXmlGetHealthInsuranceStatus(policyStatusId, pParams.patientCode, pParams.patientCodeType, pParams.insuranceCompany, out xmlDoc, out pParams.error))
					{
						pParams.retVal = ReturnValue.ERROR_INFO;
						return;
					}

					// Pošalji zahtjev za policy status
					//------------------
					dtWSCall = System.DateTime.Now;
					string messageId = string.Empty;

					try
					{
						// pošalji zahtjev
						messageId = _hcagent.GetHealthInsuranceStatus(xmlDoc);
					}
					catch (Exception e)
					{
						if ((e.Message.Contains("HTTP status 403")) || (e.Message.Contains("Sending of new messages is not allowed")))
						{
							ReturnValue retVal = HCLogin(out pParams.error);
							if (retVal != ReturnValue.NONE)
							{
								log.Info("UpdatePatientPolicyStatus: Relogged failed");
								throw e;
							}
							
							log.Info("UpdatePatientPolicyStatus: Relogged ok");

							// Ponovno pozivanje
							messageId = _hcagent.GetHealthInsuranceStatus(xmlDoc);
						}
						else
						{
							throw e;
						}
					}
				
				 	dtWSEnd = System.DateTime.Now;

					
					if (messageId == string.Empty)
					{
						log.Fatal("UpdatePatientPolicyStatus return: Empty string");
						pParams.error = "Greška:Prilikom dohvaćanja statusa osiguranja pacijenta nije dobiven odgovor\nsa sustava CEZIH. Pokušajte ponovo.";
						Exception e = new Exception("UpdatePatientPolicyStatus return: Empty string");

						e.Data.Add("ReasonCode", "UPDATEPATIENTPOLICYSTATUS_FAILED");
						throw e;						
					}
	
					// globalno upisi zadnji healthMessageId
					//------------------------
					_healthMessageId = messageId;

					SqlMethods.LogPatientPolicyStatusRequest(_dbConnStr, policyStatusId, messageId, pParams.patientCode);
				}
				catch (Exception exc)
				{
					log.Fatal(exc.Message, exc.InnerException);
					HandleExceptions("UpdatePatientPolicyStatus: ", exc, out pParams.error);
					pParams.retVal = ReturnValue.ERROR_INFO;
					return;
				}
				finally
				{
					endSP = System.DateTime.Now;
					SqlMethods.LogTime("UpdatePatientPolicyStatus", startSP, endSP, dtWSCall, dtWSEnd);
				}
				
				pParams.retVal = ReturnValue.NONE;
			}

			private bool CreateXmlGetHealthInsuranceStatus(System.Guid policyStatusId, string patientCode, int patientCodeType, int insuranceCompany, out string xmlDoc, out string error)
			{
				// Builds the UpitOStatusuPolice request. patientCodeType 1 identifies the patient
				// by MBO, 2 by policy number with the insurer type taken from insuranceCompany,
				// and any other value leaves IdentifikacijaPacijenta empty.
				xmlDoc = string.Empty;
				error = string.Empty;

				try
				{
					//Kreiranje xml-a za request
					//---------------
					XmlDocument request = new XmlDocument();
					XmlNode root = request.CreateElement("UpitOStatusuPolice");
					request.AppendChild(root);
					XmlDeclaration dec = request.CreateXmlDeclaration("1.0", "UTF-8", null);
					request.InsertBefore(dec, root);

					// Identifikacija pacijenta
					XmlNode node = null;
					XmlNode node2 = null;
					XmlNode node3 = null;
					node = request.CreateElement("IdentifikacijaPacijenta");
					if (patientCodeType == 1)
					{
						// MBO
						node2 = request.CreateElement("MBOsiguraneOsobe");
						node2.InnerText = patientCode;
						node.AppendChild(node2);
					}
					else if (patientCodeType == 2)
					{
						// Broj policy pacijenta
						node2 = request.CreateElement("PolicaOsiguranja");
						node3 = request.CreateElement("OsiguravateljITipPolice");
						// ako klijent nije postavio tip osiguranja osnovno onda je nepoznato
						node3.InnerText = "Nepoznato";
						// insuranceCompany 1 selects basic and 2 supplementary cover, and any
						// other value keeps "Nepoznato"; e.g. type 2, company 2 and code "X" give
						// OsiguravateljITipPolice "HZZODopunsko" and BrojPolice "X".
						if (insuranceCompany == 1)
						{
							// osnovno osiguranje
							node3.InnerText = "HZZOOsnovno";
						}
						else if (insuranceCompany == 2)
						{
							// dopunsko osiguranje
							node3.InnerText = "HZZODopunsko";
						}
						node2.AppendChild(node3);
						node3 = request.CreateElement("BrojPolice");
						node3.InnerText = patientCode;
						node2.AppendChild(node3);
						node.AppendChild(node2);
					}
					root.AppendChild(node);

					// snimi xml request za policy status
					//-------------
					string xmlFile = "UpitOStatusuPolice_" + patientCode.ToString() + ".xml";
					LogXml.Log(request, xmlFile);					
					
					// The returned InnerXml includes the XML declaration added above.
					xmlDoc = request.InnerXml;
				}
				catch (Exception e)
				{
					log.Fatal(e.Message, e.InnerException);
					error = "Greška:" + e.ToString();
					return false;
				}

				return true;
			}

			void _hcagent_OnHealthInsuranceResult(object sender, EventArgs e)
			{
				// Log time
				//-----------
				System.DateTime startSP = System.DateTime.Now;
				System.DateTime endSP = System.DateTime.Now;
				System.DateTime dtWSCall = System.DateTime.Now;
				System.DateTime dtWSEnd = System.DateTime.Now;

				// policyStatusId starts as the empty GUID and is filled from the request row found
				// by the event's RequestId.
				System.Guid policyStatusId = new System.Guid();
				string patientCode = string.Empty;
				int responseNo = 0;
				int responseTotalNo = 0;
				int processedResponseNo = 0;

				try
				{
					// Snimi u xml potpisani response
					//---------------------------
					IHealthInsuranceResult iResult = (IHealthInsuranceResult)e;
					string requestId = iResult.RequestId;
					// Maps the agent's request id back to the policy status id, the number of
					// responses already recorded and the patient code stored when the request was
					// sent.
					SqlMethods.GetPolicyStatusIdAndPatientCode(_dbConnStr, requestId, out policyStatusId, out responseNo, out patientCode);

					// Obradi samo ne obradene requestove
					//---------------
					responseTotalNo = iResult.TotalResponses;
					// Counts responses not yet recorded: e.g. TotalResponses 3 with 1 already
					// stored gives 2. A positive count logs another request row under the same
					// request id, while 0 makes SaveInsuranceStatus run after the payload is
					// saved.
					processedResponseNo = iResult.TotalResponses - responseNo;

					// ako postoji barem jedan neobrađeni response dodaj ga u aktivone
					//--------------
					if (processedResponseNo > 0)
					{
						SqlMethods.LogPatientPolicyStatusRequest(_dbConnStr, System.Guid.NewGuid(), requestId, patientCode);
					}
					
					// Response
					SqlMethods.LogPatientPolicyStatusResponse(_dbConnStr, policyStatusId, iResult, processedResponseNo, responseTotalNo);


					string healthInsuranceResultPayload = string.Empty;
					// The payload's string form is handed to SaveToSqlHealthInsuranceResult, which
					// skips parsing when it is empty.
					if (iResult.HealthInsuranceResultPayload.ToString() != null)
					{
						healthInsuranceResultPayload = iResult.HealthInsuranceResultPayload.ToString();
					}

					SaveToSqlHealthInsuranceResult(healthInsuranceResultPayload, patientCode);

					if (processedResponseNo == 0)
					{
						SqlMethods.SaveInsuranceStatus(_dbConnStr, patientCode);
					}
				}
				catch (Exception exc)
				{
					// Exceptions are only logged; nothing is sent back to the client, which sees
					// the result only through the database.
					log.Fatal(exc.Message, exc.InnerException);
				}
				finally
				{
					endSP = System.DateTime.Now;
					SqlMethods.LogTime("OnHealthInsuranceResult", startSP, endSP, dtWSCall, dtWSEnd);
				}
			}
				
			private static string SaveToSqlHealthInsuranceResult(string healthInsuranceResultPayload, string patientCode)
			{
				try
				{
					// Parses the payload without resolving external resources and routes it by the
					// first TipPoliceOsiguranja element: "Osnovno" goes to basic cover, "Dopunsko"
					// to supplementary cover, and any other value to neither. A payload without
					// that element throws on Item(0) and the method returns a "Greška:" string.
					XmlDocument doc = new XmlDocument();
					doc.XmlResolver = null;
					XmlNodeList policyStatus = null;

					if (healthInsuranceResultPayload != string.Empty)
					{
						doc.LoadXml(healthInsuranceResultPayload);

						policyStatus = doc.GetElementsByTagName("TipPoliceOsiguranja");
						// Osnovna polica
						if (policyStatus.Item(0).InnerText == "Osnovno")
						{
							SqlMethods.SaveHealthInsurance(_dbConnStr, patientCode, doc);
						}
						// Dopunsko Osiguranje
						else if (policyStatus.Item(0).InnerText == "Dopunsko")
						{
							SqlMethods.SaveHealthAddIns(_dbConnStr, patientCode, doc);
						}

						// snimi health insurance xml response za policy status
						//-------------
						string xmlFile = "OdgovorNaUpitOStatusuPolice_" + patientCode.ToString() + "_" + policyStatus.Item(0).InnerText + ".xml";
						LogXml.Log(doc, xmlFile);
					}
				}	
				catch (Exception e)
				{
					log.Fatal(e.Message, e.InnerException);
					return "Greška:" + e.ToString();
				}

				return string.Empty;
			}


            public int GetPrescByPatient(string mbo, int cashRegister, string patientCode, int patientCodeType, out string requestId, out string error)
			{
				// Builds the worker parameters, including a new request GUID that the client gets
				// back as requestId, then checks the reader, VPN and session MBO, starts the
				// worker and waits for it to stop.
				GetPrescByPatientParams pParams = new GetPrescByPatientParams();
				pParams.mbo = mbo;
				pParams.cashRegister = cashRegister;
				pParams.patientCode = patientCode;
				pParams.patientCodeType = patientCodeType;
				pParams.requestGuid = System.Guid.NewGuid();
				
				error = string.Empty;
				requestId = string.Empty;

				try
				{
					// Provjeri defaultne vrijednosti
					//------------
					if (!CheckDefaults(out error))
					{
						log.Info(error);
						return (int)ReturnValue.ERROR_INFO;
					}

					// Ako je priključena neispravna smart card
					//---------------------
					if ((_mbo != mbo) || (_mbo == string.Empty))
					{
						log.Fatal("MBO: " + _mbo);
						log.Fatal("MBO From Client: " + mbo);
						error = "Greška:Kartica u čitaču je promijenjena.\nProvjerite karticu u čitaču.\nPonovo se prijavite na sustav CEZIH.";
						log.Fatal(error);
						// A card mismatch here also drops the VPN, which the policy-status methods
						// do not do.
						DisconnectVPN();
						return (int)ReturnValue.ERROR_CRITICAL;
					}

					// pokreni thread
					Thread t = new Thread(new ParameterizedThreadStart(Thread_GetPrescByPatient));
					t.TrySetApartmentState(System.Threading.ApartmentState.MTA);
					t.Start(pParams);

					// cekaj dok dretva obavi svoj posao
					ThreadState ts = t.ThreadState;
					// Polls until the worker stops, so the return value and error reflect its
					// finished work.
					while (ts != ThreadState.Stopped)
					{
						ts = t.ThreadState;
					}

					// requestId is set only after the worker finishes; if an exception is thrown
					// before this line, it stays empty.
					requestId = pParams.requestGuid.ToString();
				}					
				catch(Exception e)
				{
					// Exceptions here are only logged; the method then returns whatever retVal
					// holds, which is NONE unless the worker set another code.
					log.Fatal(e.Message, e.InnerException);
				}
				finally
				{
					// vrati error iz thread-a u kojem je procesiran zahtjev, ako ga je postavio
					//------------
					error = pParams.error ?? error;
				}

				return (int)pParams.retVal;
			}

			public void Thread_GetPrescByPatient(object obj)
			{
				// Worker for GetPrescByPatient. It builds and saves the request, sends it with one
				// relogin retry, stores the raw result, and saves the returned prescriptions when
				// the result is an acknowledged success.
				GetPrescByPatientParams pParams = obj as GetPrescByPatientParams;

				// Log time
				//-----------
				System.DateTime startGetPresc = System.DateTime.Now;
				System.DateTime endGetPresc = System.DateTime.Now;
				System.DateTime dtWSCall = System.DateTime.Now;
				System.DateTime dtWSEnd = System.DateTime.Now;
				
				string xmlDoc = string.Empty;

				try
				{
					// Kreiraj xml request
					//-----------------
					if (!CreateXmlSendRetrievePrescriptionHRV(pParams.requestGuid, pParams.patientCodeType, pParams.patientCode, out xmlDoc, out pParams.error))
					{
						pParams.retVal = ReturnValue.ERROR_INFO;
						return;
					}

					// Snimi xml recepata HRV request
					//---------------------
					SqlMethods.SaveSendRetrievePrescriptionHRV(_dbConnStr, pParams.requestGuid, pParams.cashRegister, pParams.patientCode, pParams.patientCodeType);
					
					// Pošalji zahtjev
					//------------------
					IRetrievePrescriptionHRVRequestResult iResult = null;
					// The request row was saved just above, before the send, so a failed send
					// still leaves a row under requestGuid; dtWSCall marks the start of the
					// service call.
					dtWSCall = System.DateTime.Now;
					string messageId = string.Empty;

					try
					{
						iResult = _hcagent.SendRetrievePrescriptionHRV(xmlDoc);
					}
					catch (Exception e)
					{
						// Same relogin-and-retry-once rule as the policy workers.
						if ((e.Message.Contains("HTTP status 403")) || (e.Message.Contains("Sending of new messages is not allowed")))
						{
							ReturnValue retVal = HCLogin(out pParams.error);
							if (retVal != ReturnValue.NONE)
							{
								log.Info("GetPrescByPatient: Relogged failed");
								throw e;
							}

							log.Info("GetPrescByPatient: Relogged ok");
							iResult = _hcagent.SendRetrievePrescriptionHRV(xmlDoc);
						}
						else
						{
							throw e;
						}
					}
				
					dtWSEnd = System.DateTime.Now;

					
					// A null result is treated as no answer, tagged GETPRESCBYPATIENT_FAILED and
					// sent to the catch below.
					if (iResult == null)
					{
						log.Fatal("GetPrescByPatient return: null");
						pParams.error = "Greška:Prilikom dohvaćanja recepta nije dobiven odgovor\nsa sustava CEZIH. Pokušajte ponovo dohvatiti recepte.";
						Exception e = new Exception("GetPrescByPatient return: null");

						e.Data.Add("ReasonCode","GETPRESCBYPATIENT_FAILED");
						throw e;
					}

					// Sejvaj povratnu poruku u sql
					//------------
					SqlMethods.SaveResultSendRetrievePrescriptionHRV(_dbConnStr, pParams.requestGuid, iResult);

					// Ako je request rezultirao sa false  - i javi grešku
					//-------------------------
					if (iResult.AckCode != AckTypeCode.atcAppAck)
					{
						// A non-ack result is logged field by field. Only a text containing
						// "Internal System Error" drops the VPN and returns ERROR_INFO; any other
						// rejection returns NONE with no prescriptions saved.
						string ErrorText = string.Empty;
						if (iResult.Text != null)
						{
							ErrorText = iResult.Text;
						}

						log.Fatal("AckCode: "         + iResult.AckCode.ToString());
						log.Fatal("MessageTypeCode: " + iResult.MessageTypeCode.ToString());
						log.Fatal("ReasonCode: "      + iResult.ReasonCode.ToString());
						log.Fatal("ErrorCode: "       + ErrorText);

						// kod prekida veze ugasit VPN
						if (ErrorText.Contains("Internal System Error"))
						{
							// The error text returned by the disconnect is overwritten at once by
							// the user message.
							VPN.DisconnectVPN(out pParams.error);
							pParams.error = "Greška:Sustav cezih nije dostupan. Ponovo uspostavite VPN konekciju.";
							pParams.retVal = ReturnValue.ERROR_INFO;
							return;
						}
						
						pParams.retVal = ReturnValue.NONE;
						return;
					}


					// Prescriptions are saved only when the result payload contains "true"; the
					// save returns an empty string or a "Greška:" string, and that value becomes
					// the worker's error.
					if (iResult.ResultPayload.Contains("true"))
					{
						pParams.error = SaveToSqlListRequestByPatientPrescriptionHRV(pParams.requestGuid, iResult.PrescriptionsInfo);	
						if (pParams.error.StartsWith("Greška:"))
						{
							pParams.retVal = ReturnValue.ERROR_INFO;
							return;
						}
					}
				}
				catch (Exception exc)
				{
					ReturnValue retVal;
					// Here the code from HandleExceptions is kept, so transport failures can reach
					// the client as ERROR_CRITICAL or ERROR_CRITICAL_RESTART.
					retVal = HandleExceptions("GetPrescByPatient: ", exc, out pParams.error);
					pParams.retVal = retVal;
					return;
				}
				finally
				{
					endGetPresc = System.DateTime.Now;
					SqlMethods.LogTime("GetPrescByPatient", startGetPresc, endGetPresc, dtWSCall, dtWSEnd);
				}
				
				pParams.retVal = ReturnValue.NONE;
			}
			
			private bool CreateXmlSendRetrievePrescriptionHRV(System.Guid requestId, int patientCodeType, string patientCode, out string xmlDoc, out string error)
			{
				// Builds ZahtjevZaReceptHRV. IdentifikatorZahtjeva is the last six AID characters
				// followed by the GUID in hyphenated form, e.g. AID "ABCDEFGH12" gives "EFGH12"
				// and then 36 GUID characters; an AID shorter than six characters throws into the
				// catch.
				error = string.Empty;
				xmlDoc = string.Empty;

				try
				{
					//Kreiranje xml-a za request
					//---------------
					XmlDocument doc = new XmlDocument();
					XmlNode root = doc.CreateElement("ZahtjevZaReceptHRV");
					doc.AppendChild(root);
					XmlDeclaration dec = doc.CreateXmlDeclaration("1.0", "UTF-8", null);
					doc.InsertBefore(dec, root);

					// identifikacijski broj zahtjeva
					XmlNode node = doc.CreateElement("IdentifikatorZahtjeva");
					node.InnerText = _aid.Substring(_aid.Length - 6) + requestId.ToString();
					root.AppendChild(node);

					// Uvijet pretrage
					node = doc.CreateElement("UvijetPretrage");
					XmlNode node2 = doc.CreateElement("IdentifikacijskiBrojPacijenta");
					XmlNode node3 = doc.CreateElement("TipIdentifikacije");
					// Values 0 to 4 map to the five identification type names below, so a number
					// here can mean a different type than in CreateXmlGetHealthInsuranceStatus,
					// where 1 is MBO; any other value leaves TipIdentifikacije empty.
					if (patientCodeType == 0)
					{
						node3.InnerText = "MBOsiguraneOsobe";
					}
					else if (patientCodeType == 1)
					{
						node3.InnerText = "BrojBolesnickogListaINO";
					}
					else if (patientCodeType == 2)
					{
						node3.InnerText = "BrojPutovnice";
					}
					else if (patientCodeType == 3)
					{
						node3.InnerText = "BrojEuropskeKarteZO";
					}
					else if (patientCodeType == 4)
					{
						node3.InnerText = "HZZOBrojOsiguraneOsobe";
					}

					node2.AppendChild(node3);
					node3 = doc.CreateElement("IdentifikacijskiBroj");
					node3.InnerText = patientCode;
					node2.AppendChild(node3);
					node.AppendChild(node2);
					root.AppendChild(node);

					// snimi xml request za HRV recepte
					//-------------
					string xmlFile = "SendRequest_" + patientCode + ".xml";
					LogXml.Log(doc, xmlFile);
					
					xmlDoc = doc.InnerXml;
				}
				catch (Exception e)
				{
					log.Fatal(e.Message, e.InnerException);
					error = "Greška:Neispravan xml zahtjev. CreateXmlSendRetrievePrescriptionHRV()" + e.ToString();
					return false;
				}

				return true;
			}

			private string SaveToSqlListRequestByPatientPrescriptionHRV(System.Guid requestId, IPrescriptionsInfo iPrescriptionsInfo)
			{
				// Loads each prescription payload as XML, writes it to a file named after its
				// first IdentifikatorRecepta, and saves it under the request id; reissue responses
				// are then handled the same way when present. The first failure stops the rest and
				// returns a "Greška:" string; success returns an empty string.
				try
				{
					#region Prescriptions
					//------------
					IPrescriptionHRVRequest[] iPrescriptionHRVRequest = iPrescriptionsInfo.prescriptionHRVRequest;
					for (int i = 0; i < iPrescriptionHRVRequest.Length; i++)
					{
						// Prepravi xml u utf a string
						//---------------
						XmlDocument doc = new XmlDocument();
						doc.XmlResolver = null;
						doc.LoadXml(iPrescriptionHRVRequest[i].PrescriptionHRVPayload);
					
						// Snimi xml recepata HRV response
						//-------------
						XmlNodeList idRecepta = doc.GetElementsByTagName("IdentifikatorRecepta");
						// A payload without IdentifikatorRecepta makes Item(0) return null, so
						// this line throws and ends the loop.
						string xmlFile = "Presc_" + idRecepta.Item(0).InnerText.ToString() + ".xml";
						LogXml.Log(doc, xmlFile);

						SqlMethods.SaveListRequestByPatientPrescriptionHRV(_dbConnStr, requestId, iPrescriptionHRVRequest[i], doc);
					}
					#endregion
					
					#region ReissueDetails
					//------------
					IPrescriptionHRVResponse[] iPrescHRVResponses = iPrescriptionsInfo.prescriptionHRVResponses;
					if (iPrescHRVResponses != null)
					{
						for (int i = 0; i < iPrescHRVResponses.Length; i++)
						{
							// Prepravi xml u utf a string
							//---------------
							XmlDocument doc = new XmlDocument();
							doc.XmlResolver = null;
							doc.LoadXml(iPrescHRVResponses[i].ResultPayload);
					
							// Snimi xml recepata HRV response
							//-------------
							XmlNodeList idRecepta = doc.GetElementsByTagName("IdentifikatorRecepta");
							// Reissue files are named after the request id and loop index, e.g.
							// ReissuePresc_ followed by the GUID and _0, so their names do not
							// depend on the payload's content.
							string xmlFile = "ReissuePresc_" + requestId.ToString() + "_" + i.ToString() + ".xml";

							LogXml.Log(doc, xmlFile);

							SqlMethods.SavePrescReissueDetails(_dbConnStr, requestId, iPrescHRVResponses[i], doc);
						}
					}
					#endregion
				}
				catch (Exception e)
				{
					log.Fatal(e.Message, e.InnerException);
					return "Greška:" + e.ToString();
				}
  
				return string.Empty;
			}

			// WEBSERVICE -> dohvaćanje recepata 
			#region TakeoverPresc
			public int TakeoverPresc(string g1PrescriptionId, out string takeoverId, out string error)
			{
				// Checks the reader and VPN, builds the takeover XML and its database row on this
				// thread, then starts the worker and returns the new takeover id without waiting;
				// Thread_TakeoverPresc writes the outcome to the database.
				TakeoverPrescParams pParams = new TakeoverPrescParams();
				
				error = string.Empty;
				takeoverId = string.Empty;

				try
				{
					// Provjeri defaultne vrijednosti
					//------------
					if (!CheckDefaults(out error))
					{
						log.Info(error);
						// Throwing here sends control to this method's own catch, so a reader or
						// VPN failure returns ERROR_INFO while error keeps the text from
						// CheckDefaults.
						throw new Exception("TakeoverPresc: VPN disconnected"){Data = {{"ReasonCode", "VPN_FAILED"}}};
					}

					// Pripremi Thread parametre
					//-------------------
					pParams.takeoverGuid = System.Guid.NewGuid();
					// A string that is not a GUID throws FormatException, which the catch turns
					// into ERROR_INFO.
					System.Guid g1PrescriptionGuid = new System.Guid(g1PrescriptionId);

					// The XML is built before the database row is saved; if either fails,
					// ERROR_CRITICAL is returned before any thread starts.
					if (!CreateXmlSendTakeoverPrescriptionHRV(g1PrescriptionGuid, out pParams.xmlDoc, out error))
					{
						log.Fatal(error);
						return (int)ReturnValue.ERROR_CRITICAL;
					}

					// Posalji zahtjev web servisu
					//---------------------
					if (!SqlMethods.SaveSendTakeoverPrescriptionHRV(_dbConnStr, pParams.takeoverGuid, g1PrescriptionGuid))
					{
						return (int)ReturnValue.ERROR_CRITICAL;
					}

					// Pripremi thread parametre
					//-------------------
					pParams.g1PrescriptionGuid = g1PrescriptionGuid;

					// pokreni thread
					Thread t = new Thread(new ParameterizedThreadStart(Thread_TakeoverPresc));
					t.TrySetApartmentState(System.Threading.ApartmentState.MTA);
					t.Start(pParams);

					// takeoverId se generira unutar, mora se vratiti natrag
					takeoverId = pParams.takeoverGuid.ToString();
					
					// nakon što je thread dozazvan retVal treba setirati na NONE
					pParams.retVal = ReturnValue.NONE;
				}
				catch (Exception exc)
				{
					log.Fatal(exc.Message, exc.InnerException);
					pParams.retVal = ReturnValue.ERROR_INFO;
				}
				finally
				{
					// vrati error iz thread-a u kojem je procesiran zahtjev, ako ga je postavio
					//------------
					error = pParams.error ?? error;
				}

				return (int)pParams.retVal;
			}

			public void Thread_TakeoverPresc(object obj)
			{
				// Sends the takeover and, after a 403 or send refusal, logs in again and retries
				// once. It stores the raw result and any Greska text, and marks the prescription
				// taken over only on an application ack. Every exception is stored with a reason
				// code and the message cut to 98 characters.
				TakeoverPrescParams pParams = obj as TakeoverPrescParams;

				// Log time
				//-----------
				System.DateTime startTakeover = System.DateTime.Now;
				System.DateTime endTakeover = System.DateTime.Now;
				System.DateTime dtWSCall = System.DateTime.Now;
				System.DateTime dtWSEnd = System.DateTime.Now;

				try
				{
					// Posalji zahtjev za recept
					//------------------
					ITakeoverPrescriptionHRVResult iResult = null;
					dtWSCall = System.DateTime.Now;

					try
					{
						iResult = _hcagent.SendTakeoverPrescriptionHRV(pParams.xmlDoc);
					}
					catch (Exception e)
					{
						if ((e.Message.Contains("HTTP status 403")) || (e.Message.Contains("Sending of new messages is not allowed")))
						{
							ReturnValue retVal = HCLogin(out pParams.error);

							if (retVal != ReturnValue.NONE)
							{
								log.Info("TakeoverPresc: Relogged failed");
								// ReasonCode entries in Exception.Data are read back by the catch
								// below and stored with the failed result.
								e.Data.Add("ReasonCode", "LOGIN_FAILED");
								throw e;
							}

							log.Info("TakeoverPresc: Relogged ok");
							iResult = _hcagent.SendTakeoverPrescriptionHRV(pParams.xmlDoc);
						}
						else
						{
							// Other send errors use their own message, cut to at most 98
							// characters, as the reason code.
							e.Data.Add("ReasonCode", e.Message.Length > 98 ? e.Message.Substring(0, 98) : e.Message);
							throw e;
						}
					}
				
					dtWSEnd = System.DateTime.Now;

					
					if (iResult == null)
					{
						log.Fatal("TakeoverPresc return: null");
						pParams.error = "Greška:Prilikom preuzimanja recepta nije dobiven odgovor\nsa sustava CEZIH. Pokušajte ponovo preuzeti recept.";
						Exception e = new Exception("TakeoverPresc return: null");

						e.Data.Add("ReasonCode","TAKEOVER_FAILED");
						throw e;								
					}


					string sRetVal = string.Empty;
					string errorInfo = string.Empty;

					if (iResult.ResultPayload != null)
					{
						sRetVal = iResult.ResultPayload;
						// Prepravi xml u utf a string
						//---------------------
						XmlDocument doc = new XmlDocument();
						doc.XmlResolver = null;
						XmlNodeList greskaCekaj = null;
						doc.LoadXml(sRetVal);

						// Error iz tagova
						//---------------------
						greskaCekaj = doc.GetElementsByTagName("Greska");
						// The first Greska element, if present, becomes errorInfo and is shown to
						// the user with the "Greška:" prefix added.
						if (greskaCekaj.Count > 0)
						{
							errorInfo = greskaCekaj.Item(0).InnerText;
							pParams.error = "Greška:" + errorInfo;						
						}

						// snimi xml za odgovor custodianu
						//---------------------
						string xmlFile = "TakeoverResponse_" + pParams.takeoverGuid.ToString() + ".xml";
						LogXml.Log(doc, xmlFile);
					}

					// Sejvaj povratnu poruku u sql za receive
					//----------------
					if (!SqlMethods.SaveResultSendTakeoverPrescriptionHRV(_dbConnStr, pParams.takeoverGuid, iResult, sRetVal, errorInfo))
					{
						// A failed save is turned into an exception, so it is stored again through
						// the catch with an empty reason code.
						throw new Exception("Greška na metodi: SqlMethods.SaveResultSendTakeoverPrescriptionHRV");
					}

					// Ako je greška u xml error info
					//-------------------------
					if (errorInfo.StartsWith("Greška:"))
					{
						// This branch runs only when the server's own Greska text starts with
						// "Greška:"; other Greska texts fall through to the ack check below.
						pParams.error = errorInfo;
						pParams.retVal = ReturnValue.ERROR_CRITICAL;  
						return;
					}

					if (iResult.AckCode != AckTypeCode.atcAppAck)
					{
						// A non-ack result is reported to the user as a logout, replacing any
						// Greska text set above.
						pParams.error = "Greška:Odjavljeni ste sa sustava CEZIH.\nPonovo se prijavite na sustav CEZIH.";
						pParams.retVal = ReturnValue.ERROR_INFO;
						return;
					}
					else
					{
						// Only an acknowledged takeover updates the prescription's status row.
						SqlMethods.SaveTakeoverPrescriptionHRVStatus(_dbConnStr, pParams.g1PrescriptionGuid);
					}
				}
				catch (Exception exc)
				{
					log.Fatal(exc.Message, exc.InnerException);
					
					// Za portal mora se vratiti i greška sa web-a
					//--------------------
					string reasonCode = string.Empty;
					string result = string.Empty;

					if (exc.Data != null)
					{
						// Takes the first Data entry whose key contains "ReasonCode"; an exception
						// without such an entry is stored with an empty code.
						foreach (DictionaryEntry de in exc.Data)
						{
							string val = de.Key as string;
							if (val.Contains("ReasonCode"))
							{
								reasonCode = de.Value as string;
								break;
							}
						}
					}
					
					result = exc.Message.ToString();
					// The stored message is limited to 98 characters, e.g. a 150-character message
					// keeps its first 98.
					if (exc.Message.Length > 98)
					{
						result = exc.Message.Substring(0, 98);
					}

					SqlMethods.SaveResultSendTakeoverPrescriptionHRV(_dbConnStr, pParams.takeoverGuid, reasonCode, result);

					pParams.retVal = ReturnValue.ERROR_CRITICAL;
					return;
				}
				finally
				{
					endTakeover = System.DateTime.Now;
					SqlMethods.LogTime("TakeoverPresc", startTakeover, endTakeover, dtWSCall, dtWSEnd);
				}
			}

			private bool CreateXmlSendTakeoverPrescriptionHRV(System.Guid g1PrescriptionId, out string xmlDoc, out string error)
			{
				xmlDoc = string.Empty;
				error = string.Empty;
				
				try
				{
					//Kreiranje g1 prescriptionId srednji string od receipta
					//-------------------
					string g1PrescriptionCode = string.Empty;
					// The prescription code sent to the service is read from the database row for
					// the GUID rather than supplied by the caller.
					SqlMethods.GetG1PrescriptionCode(_dbConnStr, g1PrescriptionId, out g1PrescriptionCode);

					// Kreiranje xml-a za prescription response
					//-----------------
					XmlDocument doc = new XmlDocument();
					XmlNode root = doc.CreateElement("ZahtjevZaPreuzimanjemReceptHRV");
					doc.AppendChild(root);
					XmlDeclaration dec = doc.CreateXmlDeclaration("1.0", "UTF-8", null);
					doc.InsertBefore(dec, root);
	
					// Identifikator recepta
					//-----------
					XmlNode node = doc.CreateElement("IdentifikatorRecepta");
					node.InnerText = g1PrescriptionCode;
					root.AppendChild(node);
				
					string xmlFile = "Takeover_" + g1PrescriptionCode + ".xml";
					LogXml.Log(doc, xmlFile);

					xmlDoc = doc.InnerXml;
				}
				catch (Exception exc)
				{
					log.Fatal(exc.Message, exc.InnerException);
					error = "Greška:" + exc.ToString();
					return false;
				}

				return true;
			}
			#endregion

            // Slanje odgovora na recepte
            #region SendResult
            public string SendResult(string g1PrescriptionId, string comment, string answer, string atc, double qty)
            {
                // Returns either the result id as a string or an error text: CheckDefaults errors
                // come back unchanged and other errors start with "Greška". A result already
                // received returns its stored id instead of being sent again.
                string error = string.Empty;
                Guid resultId=Guid.Empty;
                
                try
                {
                    // Provjeri defaultne vrijednosti
                    //------------
                    if (!CheckDefaults(out error))
                    {
                        log.Info(error);
                        return error;
                    }

					// dohvati ako postoji resultId G1prescriptiona
					//------------
					int resultStatus = SqlMethods.GetResultStatus(g1PrescriptionId, out resultId);

					// 1:Result je primljen
					if (resultStatus == 1)
					{
						// Status 1 with an empty id is inconsistent data; it is raised as an
						// exception and returned as a "Greška:" string by the catch.
						if (resultId == System.Guid.Empty)
						{
							throw new Exception("U tablici G1Prescription SendResultStatus = 1, a ResultId je empty za Rp: " + g1PrescriptionId);
						}

						return resultId.ToString();
					}

					// Generiraj novi guid
					//------------
					resultId = System.Guid.NewGuid();					
                    // An invalid GUID string throws here and is returned as "Greška:" text before
                    // anything is logged.
                    System.Guid g1PresciptionId = new System.Guid(g1PrescriptionId);

					// Pohrani u SQL g1Precription response request
					//--------------------
					SqlMethods.LogPrescResultRequest(_dbConnStr, resultId, g1PresciptionId, comment, answer, _aid.Substring(_aid.Length - 6), _mbo);

					// Kreiranje xml-a za prescription response
					//-----------------
					string xmlRequest = CreateXmlSendPrescriptionHRVResponse(resultId, g1PresciptionId, comment, answer, atc, qty);
					// The request row is logged before the XML is built; the builder then reads
					// prescription fields from the database using both resultId and the
					// prescription GUID.
					if (xmlRequest.StartsWith("Greška"))
					{
						log.Fatal(xmlRequest);
						return xmlRequest;
					}

					// Pripremi parametre za thread
					//-------------------
					SendResultParams pParams = new SendResultParams();
					pParams.resultGuid = resultId;
                    pParams.g1PrescriptionGuid = g1PresciptionId;
					pParams.xmlDoc = xmlRequest;

					// pokreni thread
					Thread t = new Thread(new ParameterizedThreadStart(Thread_SendResult));
					t.TrySetApartmentState(System.Threading.ApartmentState.MTA);
					// Started without waiting: the worker stores the message id, and when the send
					// ends OnEndSendRequest may start SendReport for the same prescription.
					t.Start(pParams);
				}
				catch (Exception e)
				{
					log.Fatal(e.Message, e.InnerException);
					return "Greška:" + e.ToString();
				}

				return resultId.ToString();
			}

			public void Thread_SendResult(object obj)
			{
				SendResultParams pParams = obj as SendResultParams;

				// Log time
				//-----------
				System.DateTime startWS = System.DateTime.Now;
				System.DateTime endWS = System.DateTime.Now;
				System.DateTime dtWSCall = System.DateTime.Now;
				System.DateTime dtWSEnd = System.DateTime.Now;

                string patientCode = string.Empty;
				string recipeCode = string.Empty;
				string batchSerialNumber = string.Empty;
				string userSignature = string.Empty;
				string aidResultId = string.Empty;

				try
				{
					// dohvati datum recepta i ostale elemente
					//------------
					SqlMethods.GetG1Prescription(_dbConnStr, pParams.g1PrescriptionGuid, out patientCode, out recipeCode, out userSignature, out batchSerialNumber, out aidResultId);

					// Patient code, prescription code, signature, batch serial number and the AID
					// result id are read first, because the agent call needs them together with
					// the XML.
					dtWSCall = System.DateTime.Now;

					string messageId = _hcagent.SendPrescriptionHRVResponse(pParams.xmlDoc, "2010100", userSignature, patientCode, recipeCode, batchSerialNumber);
					// An empty message id is logged but is still stored in the result row below.
					if (messageId == String.Empty)
					{
						log.Fatal("SendResult: messageId is Empty for ResultId: " + pParams.resultGuid);
					}

					dtWSEnd = System.DateTime.Now;

					// Upiši u sql response message Id
					//-----------------
					SqlMethods.LogPrescResultMessageId(_dbConnStr, pParams.resultGuid, aidResultId, messageId);
				}
				catch (Exception e)
				{
					// Failures are only logged; nothing here writes a status back for the client.
					log.Fatal(e.Message, e.InnerException);
				}
				finally
				{
					endWS = System.DateTime.Now;
                    SqlMethods.LogTime("SendResult", startWS, endWS, dtWSCall, dtWSEnd);
				}
			}

			private string CreateXmlSendPrescriptionHRVResponse(System.Guid resultId, System.Guid g1PrescriptionId, string comment, string answer, string atc, double qty)
			{
				// Builds OdgovorNaReceptHRV from database fields and the caller's answer. Optional
				// elements are added only for non-empty values, and any exception, including one
				// from a null comment or answer, is returned as a "Greška:" string.
				string recipeCode = string.Empty;
				string batchSerialNumber = string.Empty;
				string prescriptionType = string.Empty;
				string medicationUsage = string.Empty;
				string unit = string.Empty;

				try
				{
					// Dohvati Prescription
					//------------
					SqlMethods.GetG1Prescription(_dbConnStr, resultId, g1PrescriptionId, out recipeCode, out batchSerialNumber, out prescriptionType, out medicationUsage, out unit);

					// Kreiranje xml-a za prescription response
					//-----------------
					XmlDocument doc = new XmlDocument();
					XmlNode root = doc.CreateElement("OdgovorNaReceptHRV");
					doc.AppendChild(root);
					XmlDeclaration dec = doc.CreateXmlDeclaration("1.0", "UTF-8", null);
					doc.InsertBefore(dec, root);
					
					XmlNode node = null;
					XmlNode node1 = null;
					XmlNode node2 = null;
					XmlNode node3 = null;

					// Identifikator odgovora
					//--------------
					node = doc.CreateElement("IdentifikatorOdgovora");
					// Same identifier rule as the other requests: the last six AID characters
					// followed by the hyphenated GUID.
					node.InnerText = _aid.Substring(_aid.Length - 6) + resultId.ToString();
					root.AppendChild(node);

					// Identifikator recepta
					//-----------
					node = doc.CreateElement("IdentifikatorRecepta");
					node.InnerText = recipeCode;
					root.AppendChild(node);

					// Serijski broj recepta
					if (batchSerialNumber.Length > 0)
					{
						node = doc.CreateElement("SerijskiBrojRecepta");
						node.InnerText = batchSerialNumber.ToString();
						root.AppendChild(node);
					}

					// Nacin upotrebe
					if (comment.Length > 0)
					{
						node = doc.CreateElement("Napomena");
						node.InnerText = GlobalFunctions.Convert2UTF8(comment);
						root.AppendChild(node);
					}

					// Odgovor
					//---------
					answer = answer.ToUpper();
					node = doc.CreateElement("Odgovor");
					node1 = doc.CreateElement("InformacijaOIzdavanjuLijeka");
					node1.InnerText = answer;
					node.AppendChild(node1);

					// The answer is upper-cased first, so "presc_result_ok" also matches. Only
					// these two answers add the PotvrdanOdgovor block with time, type, code,
					// usage, quantity and unit; any other answer sends just
					// InformacijaOIzdavanjuLijeka.
					if ((answer == "PRESC_RESULT_OK") || (answer == "PRESC_RESULT_OK_CANCEL_REPETATUR"))
					{
						// Potvrdan odgovor
						//-----------
						node1 = doc.CreateElement("PotvrdanOdgovor");
						node2 = doc.CreateElement("VrijemeIzdavanjaLijeka");
						DateTime dt = DateTime.Now; // Local Time
						// In local time the format gives eight date digits, a literal T and six
						// time digits.
						node2.InnerText = dt.ToString("yyyyMMddTHHmmss");
						node1.AppendChild(node2);

						// Iskazani LI
						//-----------
						node2 = doc.CreateElement("IzdaniLijekoviISupstance");
						// tip lijeka (LIJEK)
						node3 = doc.CreateElement("TipLijekaSupstance");
						node3.InnerText = prescriptionType;
						node2.AppendChild(node3);

						// (atc)
						node3 = doc.CreateElement("SifraLijekaSupstance");
						node3.InnerText = atc;
						node2.AppendChild(node3);

						// nacin upotrebe
						if (medicationUsage.Length > 0)
						{
							node3 = doc.CreateElement("NacinUpotrebe");
							node3.InnerText = GlobalFunctions.Convert2UTF8(medicationUsage);
							node2.AppendChild(node3);
						}
						
						// (Double: 1..n - obavezan )
						node3 = doc.CreateElement("Kolicina");
						// en-US forces a dot as the decimal separator, e.g. qty 2.5 becomes "2.50"
						// whatever the machine's culture.
						node3.InnerText = qty.ToString("0.00", new System.Globalization.CultureInfo("en-US"));
						node2.AppendChild(node3);

						// jedinica (Text: 1..1 - opcionalan)
						if (unit.Length > 0)
						{
							node3 = doc.CreateElement("Jedinica");
							node3.InnerText = unit;
							node2.AppendChild(node3);
						}

						node1.AppendChild(node2);
						node.AppendChild(node1);
					}
					
					root.AppendChild(node);

					// snimi xml response za HRV recepte
					//-------------
					string xmlFile = "SendPrescriptionHRVResponse_" + resultId.ToString() + ".xml";
					LogXml.Log(doc, xmlFile);

					return doc.InnerXml;
				}
				catch (Exception e)
				{
					log.Fatal(e.Message, e.InnerException);
					return "Greška:" + e.ToString();
				}
			}

			void _hcagent_OnBeginSendRequest(object sender, EventArgs e)
			{
				// Reads the request id and does nothing further with it.
				IBeginSendRequest iResult = (IBeginSendRequest)e;
				string s = iResult.RequestId;
			}
			
			void _hcagent_OnEndSendRequest(object sender, EventArgs e)
			{
				try
				{
					// Fires after any agent request. Insurance requests matching the latest
					// _healthMessageId are skipped; all others are logged as prescription results,
					// and a successful one makes this handler call SendReport for the same
					// prescription.
					IEndSendRequest iResult = (IEndSendRequest)e;
					//WS not used for UpdatePatientPolicyStatus
					//-------------------------
					if (iResult.RequestId == _healthMessageId)
					{
						return;
					}

					// 1:OK, 255: ERROR
					int messageResult = 1;
					// A non-ack, or any text present in the result, counts as failure (255);
					// otherwise the result is 1.
					if ((iResult.AckCode != AckTypeCode.atcAppAck) || (iResult.Text != null))
					{
						 messageResult = 255;
					}
					SqlMethods.LogPrescResultResponse(_dbConnStr, iResult, messageResult);
					
					// Ako je OK iscitaj guid nakon receive, generiraj XML za send i cekaj response to return value
					//---------------------
					Guid g1PrescriptionId = new Guid();

					if (messageResult == 1)
					{
                        string comment = string.Empty;
                        string prescType = string.Empty;
						double hzzoPrice = 0;
						double addPayment = 0;
						double hzzoPointAmount = 0;
						double hzzoDebit = 0;

						// Looks up the prescription and billing values stored for the result whose
						// message id matches, then passes them to SendReport, which itself refuses
						// unless the result status is 1 with a non-empty id.
						SqlMethods.GetPrescriptionByResultMessageId(_dbConnStr, iResult.RequestId, out g1PrescriptionId, out comment, out prescType, out hzzoPrice, out addPayment, out hzzoPointAmount, out hzzoDebit);
						SendReport(g1PrescriptionId.ToString(), comment, prescType, hzzoPrice, addPayment, hzzoPointAmount, hzzoDebit);
					}
				}
				catch (Exception exc)
				{
					log.Fatal(exc.Message, exc.InnerException);
				}
			}
			#endregion

            // Slanje izvješća o izdanom lijeku
			#region SendReport
			public string SendReport(string g1PrescriptionId, string prescType, string comment, double hzzoPrice, double addPayment, double hzzoPointAmount, double hzzoDebit)
			{
				// Returns the report id or an error text. It checks only the card reader, returns
				// the stored id when a report was already received, and requires a received result
				// with an id and an AID result id before building the report and sending it on a
				// worker thread.
				string error = string.Empty;
				Guid reportId = Guid.Empty;
				Guid resultId = Guid.Empty;

				try
				{
					// Provjeri defaultne vrijednosti
					//------------
					if (!SmartCard.CheckCardReader(_smartCardReader, out error))
					{
						return error;
					}

					// dohvati ako postoji reportId G1prescriptiona
					//------------
					int reportStatus = SqlMethods.GetReportStatus(g1PrescriptionId, out reportId);

					// 1:Result je primljen
					if (reportStatus == 1)
					{
						if (reportId == System.Guid.Empty)
						{
							throw new Exception("U tablici G1Prescription SendReportStatus = 1, a ReportId je empty za Rp: " + g1PrescriptionId);
						}

						return reportId.ToString();
					}

					// Provjeri daje SendResult na recept uspješno poslan
					//--------------------
					int resultStatus = SqlMethods.GetResultStatus(g1PrescriptionId, out resultId);
					// The report refers to the result, so a missing or unconfirmed result is
					// raised through the catch as a "Greška:" string.
					if (resultStatus != 1 || resultId == System.Guid.Empty)
					{
						throw new Exception("U tablici G1Prescription SendResultStatus: " + resultStatus .ToString() + ", ResultId: " + resultId.ToString() + ", za Rp: " + g1PrescriptionId);
					}

					// Generiraj novi guid
					//------------
					reportId = System.Guid.NewGuid();					
					System.Guid g1PresciptionId = new System.Guid(g1PrescriptionId);
					// The AID result id is the identifier the report cites in
					// IdentifikatorOdgovoraNaRecept.
					string aidResultId = SqlMethods.GetAidResultId(resultId);
					if (aidResultId == string.Empty)
					{
						throw new Exception("U tablici G1PrescResult ne postoji AidResultId za ResultId: " + resultId);
					}

					// Pohrani u SQL g1Precription response request
					//--------------------
					SqlMethods.LogPrescReportRequest(_dbConnStr, reportId, g1PresciptionId, comment, _mbo);

					// Kreiranje xml-a prescription report
					//-----------------
					string xmlDoc = CreateXmlSendPrescriptionHRV_HIReport(reportId, aidResultId, prescType, comment, hzzoPrice, addPayment, hzzoPointAmount, hzzoDebit);
					if (xmlDoc.StartsWith("Greška:"))
					{
						log.Fatal(xmlDoc);
						return xmlDoc;
					}

					// Pripremi parametre za thread
					//-------------------
					SendReportParams pParams = new SendReportParams();
					pParams.reportGuid = reportId;
					pParams.g1PrescriptionGuid = g1PresciptionId;
					pParams.xmlDoc = xmlDoc;

					// pokreni thread
					Thread t = new Thread(new ParameterizedThreadStart(Thread_SendReport));
					t.TrySetApartmentState(System.Threading.ApartmentState.MTA);
					t.Start(pParams);
				}
				catch (Exception e)
				{
					log.Fatal(e.Message, e.InnerException);
					return "Greška:" + e.ToString();
				}

				return reportId.ToString();
			}

			public void Thread_SendReport(object obj)
			{
				SendReportParams pParams = obj as SendReportParams;

				// Log time
				//-----------
				System.DateTime startWS = System.DateTime.Now;
				System.DateTime endWS = System.DateTime.Now;
				System.DateTime dtWSCall = System.DateTime.Now;
				System.DateTime dtWSEnd = System.DateTime.Now;

				string error = string.Empty;

				try
				{
					dtWSCall = System.DateTime.Now;

					// Sends the prepared XML and stores the returned message id; an empty id is
					// only logged, and failures are only logged.
					string messageId = _hcagent.SendPrescriptionHRV_HIReport(pParams.xmlDoc);
					if (messageId == String.Empty)
					{
						log.Fatal("SendResult: messageId is Empty for ReportId: " + pParams.reportGuid.ToString());
					}

					dtWSEnd = System.DateTime.Now;

					// Upiši u sql response message Id
					//-----------------
					SqlMethods.LogPrescReportMessageId(_dbConnStr, pParams.reportGuid, messageId);
				}
				catch (Exception e)
				{
					log.Fatal(e.Message, e.InnerException);
				}
				finally
				{
					endWS = System.DateTime.Now;
					SqlMethods.LogTime("SendReport", startWS, endWS, dtWSCall, dtWSEnd);
				}
 			}

			private string CreateXmlSendPrescriptionHRV_HIReport(System.Guid reportId, string aidResultId, string prescType, string comment, double hzzoPrice, double addPayment, double hzzoPointAmount, double hzzoDebit)
			{
				// Builds ReceptHRVReport with four FinancijskiPodaci blocks in a fixed order. All
				// amounts have two decimals and a dot, and prescType decides the type code of the
				// first and the last block.
				string ret = string.Empty;

				try
				{
					// Kreiranje xml-a za prescription response
					//-----------------
					XmlDocument doc = new XmlDocument();
					XmlNode root = doc.CreateElement("ReceptHRVReport");
					doc.AppendChild(root);
					XmlDeclaration dec = doc.CreateXmlDeclaration("1.0", "UTF-8", null);
					doc.InsertBefore(dec, root);
					
					XmlNode node = null;

					// Identifikator racuna - Text 13
					//--------------
					node = doc.CreateElement("IdentifikatorRacuna");
					node.InnerText = _aid.Substring(_aid.Length - 6) + reportId.ToString();
					root.AppendChild(node);

					// Napomena
					if (comment.Length > 0)
					{
						node = doc.CreateElement("Napomena");
						node.InnerText = GlobalFunctions.Convert2UTF8(comment);
						root.AppendChild(node);
					}

					// Datum Racuna
					//--------------
					DateTime dt = DateTime.Now; // Local Time
					node = doc.CreateElement("DatumRacuna");
					node.InnerText = dt.ToString("yyyyMMddTHHmmss");
					root.AppendChild(node);
					
					XmlNode node1 = null;

					// FinancijskiPodaci
					//--------------
					node = doc.CreateElement("FinancijskiPodaci");
					node1 = doc.CreateElement("VrstaFinancijskogPodatka");
					// Only the exact string "HZZO_DOP" selects code 2; any other value, including
					// null, gives 1.
					if (prescType == "HZZO_DOP") 
					{
						node1.InnerText = "2"; //2: HZZODopunsko
					}
					else
					{
						node1.InnerText = "1"; //1: HZZOOsnovno
					}
					node.AppendChild(node1);
					node1 = doc.CreateElement("Iznos");
					node1.InnerText = hzzoPrice.ToString("0.00", new System.Globalization.CultureInfo("en-US"));
					node.AppendChild(node1);
					root.AppendChild(node);
					
					node = doc.CreateElement("FinancijskiPodaci");
					node1 = doc.CreateElement("VrstaFinancijskogPodatka");
					node1.InnerText = "3"; //3: HZZODioNaknade
					node.AppendChild(node1);
					node1 = doc.CreateElement("Iznos");
					// The third amount is derived: e.g. hzzoPrice 100 and addPayment 20.5 give
					// "79.50".
					node1.InnerText = (hzzoPrice - addPayment).ToString("0.00", new System.Globalization.CultureInfo("en-US"));
					node.AppendChild(node1);
					root.AppendChild(node);
					
					node = doc.CreateElement("FinancijskiPodaci");
					node1 = doc.CreateElement("VrstaFinancijskogPodatka");
					node1.InnerText = "4"; //4: HZZOKuna 
					node.AppendChild(node1);
					node1 = doc.CreateElement("Iznos");
					node1.InnerText = hzzoPointAmount.ToString("0.00", new System.Globalization.CultureInfo("en-US"));
					node.AppendChild(node1);
					root.AppendChild(node);
					
					node = doc.CreateElement("FinancijskiPodaci");
					node1 = doc.CreateElement("VrstaFinancijskogPodatka");
					// Only the exact string "HZZOZZR" selects code 6; any other value gives 5.
					if (prescType == "HZZOZZR") 
					{
						node1.InnerText = "6";  //6: HZZOZauzimanjePrava
					}
					else
					{
						node1.InnerText = "5";  //5: HZZOZaduzenje 
					}
					node.AppendChild(node1);
					node1 = doc.CreateElement("Iznos");
					node1.InnerText = hzzoDebit.ToString("0.00", new System.Globalization.CultureInfo("en-US"));
					node.AppendChild(node1);
					root.AppendChild(node);
					
					// IdentifikatorOdgovoraNaRecept
					//--------------
					node = doc.CreateElement("IdentifikatorOdgovoraNaRecept");
					node.InnerText = aidResultId;
					root.AppendChild(node);
				
					string xmlFile = "Report_" + reportId.ToString() + ".xml";
					LogXml.Log(doc, xmlFile);

					ret = doc.InnerXml;
				}
				catch (Exception exc)
				{
					log.Fatal(exc.Message, exc.InnerException);
					ret = "Greška:" + exc.ToString();
				}
				
				return ret;
			}

			void _hcagent_OnPrescriptionHRV_HIReportResult(object sender, EventArgs e)
			{
				string ErrorText = string.Empty;

				try
				{
					// Reads any error kind from the payload, marks the report 255 when there is an
					// error kind, a text or a non-ack and 1 otherwise, logs it, then saves the
					// payload to a file. A malformed payload throws in GetXmlError before anything
					// is logged.
					IPrescriptionHRV_HIReportResult iResult = (IPrescriptionHRV_HIReportResult)e;
			
					if (iResult.ResultPayload != null)
					{
						// Prepravi xml u utf a string
						//---------------------
						ErrorText = GetXmlError(iResult.ResultPayload);	
					}

					// 1:OK, 255: ERROR
					int messageResult = 1;
					if ((iResult.AckCode != AckTypeCode.atcAppAck) || (iResult.Text != null) || (ErrorText != string.Empty))
					{
						messageResult = 255;
					}
					SqlMethods.LogPrescReportResponse(_dbConnStr, iResult, ErrorText, messageResult);

					// snimi xml odgovora
					//---------------
					if (iResult.ResultPayload != null)
					{
						XmlDocument doc = new XmlDocument();
						doc.XmlResolver = null;
						doc.LoadXml(iResult.ResultPayload);
					
						// snimi xml ack po ispravku recepta HRV response
						//-------------
						string xmlFile = "ReportResponse_" + iResult.RequestId + ".xml";
						LogXml.Log(doc , xmlFile); 
					}

				}
				catch (Exception exc)
				{
					log.Fatal(exc.Message, exc.InnerException);
				}
			}

			private string GetXmlError(string resultPayload)
			{
				// Returns the first VrstaPogreske or VrstaPogreške element's text, checking the
				// spelling without the diacritic first, or an empty string when neither name
				// appears; LoadXml throws on malformed input, which the callers' catch blocks
				// handle.
				string ret = string.Empty;

				XmlDocument doc = new XmlDocument();
				doc.XmlResolver = null;
				doc.LoadXml(resultPayload);

				if (resultPayload.Contains("VrstaPogreske"))
				{
					ret = doc.GetElementsByTagName("VrstaPogreske").Item(0).InnerText.ToString();
				}
				else if (resultPayload.Contains("VrstaPogreške"))
				{
					ret = doc.GetElementsByTagName("VrstaPogreške").Item(0).InnerText.ToString();
				}

				return ret;
			}

			void _hcAgent_OnPrescriptionHRReportResult(object sender, EventArgs e)
			{
				IPrescriptionHRReportResult iResult = (IPrescriptionHRReportResult)e;
			}
			#endregion

			// Storno poruka
			#region StornoMessage
			public string CancelPresc(string g1PrescriptionId, int docType)
			{
				// Returns the new cancel id or an error text. docType 1 cancels a report and 0 a
				// result, each only when its response was received and its stored MBO matches the
				// current session; any other docType skips both checks.
				Guid cancelId = System.Guid.NewGuid();
				string error = string.Empty;

				try
				{
					// Provjeri defaultne vrijednosti
					//------------
					if (!CheckDefaults(out error))
					{
						log.Info(error);
						return error;
					}

					// Ako je response već bio uspješan, send je završio
					//---------------
					System.Guid g1PresciptionId = new System.Guid(g1PrescriptionId);
					System.Guid reportId;
					int reportStatus;
					System.Guid resultId;
					int resultStatus;

					if (docType == 1)
					{
						reportId = System.Guid.Empty;
						reportStatus = SqlMethods.GetReportStatus(g1PrescriptionId, out reportId);
						if (reportStatus != 1)
						{
							error = "Za recept nije primljen \"odgovor na report\" od sustava Cezih. Brisanje nije moguće.";
							log.Info(error);
							return error;
						}

						if (!CheckOwnershipReport(g1PresciptionId, out error))
						{
							log.Info(error);
							return error;
						}
					}
					else if (docType == 0)
					{
						resultId = System.Guid.Empty;
						resultStatus = SqlMethods.GetResultStatus(g1PrescriptionId, out resultId);
						if (resultStatus != 1)
						{
							error = "Za recept nije primljen \"rezultat odgovora na recept\" od sustava Cezih. Brisanje nije moguće.";
							log.Info(error);
							return error;
						}

						if (!CheckOwnershipResult(g1PresciptionId, out error))
						{
							log.Info(error);
							return error;
						}
					}

					// Kreiraj xml za storno
					//-------------------
					string xmlRequest = CreateXmlSendStornoMessage(cancelId, g1PresciptionId, docType);
					// CreateXmlSendStornoMessage writes the cancel request row before building the
					// XML, so that row exists even when building fails afterwards.
					if (xmlRequest.StartsWith("Greška:"))
					{
						log.Fatal(xmlRequest);
						return xmlRequest;
					}

					// Pripremi parametre za thread
					//-------------------
					CancelPrescParams pParams = new CancelPrescParams();
					pParams.CancelGuid = cancelId;
					pParams.g1PrescriptionGuid = g1PresciptionId;
					pParams.xmlDoc = xmlRequest;

					// pokreni thread
					Thread t = new Thread(new ParameterizedThreadStart(Thread_CancelPresc));
					t.TrySetApartmentState(System.Threading.ApartmentState.MTA);
					// Started without waiting; the answer arrives later through
					// OnStornoMessageResult.
					t.Start(pParams);
				}
				catch (Exception e)
				{
					log.Fatal(e.Message, e.InnerException);
					return "Greška:" + e.ToString();
				}

				return cancelId.ToString();
			}

			public void Thread_CancelPresc(object obj)
			{
				CancelPrescParams pParams = obj as CancelPrescParams;

				// Log time
				//-----------
				System.DateTime startWS = System.DateTime.Now;
				System.DateTime endWS = System.DateTime.Now;
				System.DateTime dtWSCall = System.DateTime.Now;
				System.DateTime dtWSEnd = System.DateTime.Now;

				string error = string.Empty;

				try
				{
					dtWSCall = System.DateTime.Now;
					// Sends the storno XML and stores the returned message id under the cancel id;
					// failures are only logged.
					string messageId = _hcagent.SendStornoMessage(pParams.xmlDoc);

					dtWSEnd = System.DateTime.Now;

					// Upiši u sql response message Id
					//-----------------
					SqlMethods.LogPrescCancelMessageId(_dbConnStr, pParams.CancelGuid, messageId);
				}
				catch (Exception e)
				{
					log.Fatal(e.Message, e.InnerException);
				}
				finally
				{
					endWS = System.DateTime.Now;
					SqlMethods.LogTime("CancelPresc", startWS, endWS, dtWSCall, dtWSEnd);
				}
			}

			private string CreateXmlSendStornoMessage(System.Guid cancelId, System.Guid g1PrescriptionGuid, int docType)
			{
				// idMsg receives the stored message id of the result or report being cancelled,
				// looked up by prescription GUID and docType.
				string idMsg = string.Empty;

				try
				{
					// Pohrani odgovor
					//------------
					SqlMethods.LogPrescCancelRequest(_dbConnStr, cancelId, g1PrescriptionGuid, docType);

					// Dohvati prescription/report id
					//------------
					SqlMethods.GetPrescRRByG1PrescriptionId(_dbConnStr, g1PrescriptionGuid, docType, out idMsg);

					//Kreiranje xml-a za request
					//---------------
					XmlDocument request = new XmlDocument();
					XmlNode root = request.CreateElement("Storno");
					request.AppendChild(root);
					XmlDeclaration dec = request.CreateXmlDeclaration("1.0", "UTF-8", null);
					request.InsertBefore(dec, root);
				
					// Identifikator zahtjeva
					//-------------
					XmlNode node = request.CreateElement("IdentifikatorZahtjeva");
					node.InnerText = _aid.Substring(_aid.Length - 6) + cancelId.ToString();
					root.AppendChild(node);

					// Datum i vrijeme slanja zahtjeva
					//-------------
					DateTime dt = DateTime.Now; // Local Time
					node = request.CreateElement("DatumVrijemeSlanjaZahtjeva");
					node.InnerText = dt.ToString("yyyyMMddTHHmmss");
					root.AppendChild(node);

					// Identifikator poruke - OIR
					//------------
					node = request.CreateElement("IdentifikatorPoruke");
					node.InnerText = idMsg;
					root.AppendChild(node);

					// Tip poruke
					//-----------
					node = request.CreateElement("TipPoruke");
					// TipPoruke names the type of message being cancelled; a docType other than 0
					// or 1 leaves it empty.
					if (docType == 0) 
					{
						// OdgovorNaReceptHRV
						//-----------
						node.InnerText = "OdgovorNaReceptHRV";
					}
					else if (docType == 1)
					{
						// ReceptHRVReport
						//-----------
						node.InnerText = "ReceptHRVReport";
					}
					root.AppendChild(node);

					// snimi xml storno za HRV recepte
					//------------
					string xmlFile = "Cancel_" + cancelId.ToString() + ".xml";
					LogXml.Log(request, xmlFile);

					return request.InnerXml;
				}
				catch (Exception e)
				{
					 log.Fatal(e.Message, e.InnerException);
					 return "Greška:" + e.ToString();
				}
			}

			void _hcagent_OnStornoMessageResult(object sender, EventArgs e)
			{
				string ErrorText = string.Empty;

				try
				{
					// Reads the error kind from the payload, stores the response with it, and
					// writes the payload to a file, logging the error kind when present; a null
					// payload skips both the parsing and the file.
					IStornoMessageResult iResult = (IStornoMessageResult)e;
					
					if (iResult.ResponsePayload != null)
					{
						ErrorText = GetXmlError(iResult.ResponsePayload);
					}

					SqlMethods.LogPrescCancelResponse(_dbConnStr, iResult, ErrorText);
					
					// snimi xml odgovora
					//---------------
					if (iResult.ResponsePayload != null)
					{
						XmlDocument doc = new XmlDocument();
						doc.XmlResolver = null;
						doc.LoadXml(iResult.ResponsePayload);
				
						if (ErrorText != string.Empty)
						{
							log.Fatal("Greška: OnStornoMessageResult: " + ErrorText);
						}

						// snimi xml ack po ispravku recepta HRV response
						//-------------
						string xmlFile = "CancelResponse_" + iResult.RequestId.ToString() + ".xml";
						LogXml.Log(doc , xmlFile); 
					}
				}
				catch (Exception exc)
				{
					log.Fatal(exc.Message, exc.InnerException);
				}
			}
			#endregion

			#region ListCertificates
			private void ListCertificatesInfo(X509Certificate2 certificate, XmlDocument doc, XmlNode root)
			{
				// Adds one Certificate element for each certificate whose friendly name has the
				// form "Last, First, MBO"; e.g. "Lastname, Firstname, 123456789" gives LastName
				// "Lastname", FirstName "Firstname" and MBO "123456789" after trimming. With fewer
				// than two commas Substring throws and the certificate is left out.
				int startPos = 0;
				int commaPos = 0;

				string lastName = string.Empty;
				string firstName = string.Empty;
				string mbo = string.Empty;
				
				try
				{
					XmlNode child = doc.CreateElement("Certificate");

					// Ako nema friendly name, bez slanja Active, ignore i return
					//------------------
					if (certificate.FriendlyName == string.Empty)
					{
						log.Info("Greška:Certifikat nema FriendlyName.");
						return;
					}

					string friendlyName = GlobalFunctions.ConvertToHrChar(certificate.FriendlyName);

					
					commaPos = friendlyName.IndexOf(",", startPos);
					lastName = friendlyName.Substring(startPos, commaPos - startPos);
					startPos = commaPos + 1;
					commaPos = friendlyName.IndexOf(",", startPos);
					firstName = friendlyName.Substring(startPos, commaPos - startPos);
					startPos = commaPos + 1;
					commaPos = friendlyName.IndexOf(",", startPos);
					// The MBO is everything after the second comma; the third IndexOf result is
					// not used.
					mbo = friendlyName.Substring(startPos);



					// FriendlyName
					//-------------
					XmlNode childOfChild = doc.CreateElement("FriendlyName");
					childOfChild.InnerText = friendlyName;
		            child.AppendChild(childOfChild);

					childOfChild = doc.CreateElement("LastName");
					childOfChild.InnerText = lastName.Trim();
					child.AppendChild(childOfChild);

					childOfChild = doc.CreateElement("FirstName");
					childOfChild.InnerText = firstName.Trim();
					child.AppendChild(childOfChild);

					childOfChild = doc.CreateElement("MBO");
					childOfChild.InnerText = mbo.Trim();
					child.AppendChild(childOfChild);


					// Issuer
					//-------------
					childOfChild = doc.CreateElement("Issuer");
					childOfChild.InnerText = certificate.IssuerName.Name;
		            child.AppendChild(childOfChild);

					// Subject
					//-------------
					childOfChild = doc.CreateElement("Subject");
					childOfChild.InnerText = certificate.SubjectName.Name;
					child.AppendChild(childOfChild);

					// Version
					//----------------
					childOfChild = doc.CreateElement("Version");
					childOfChild.InnerText = certificate.Version.ToString();
					child.AppendChild(childOfChild);

					// ValidFrom
					//-------------
					childOfChild = doc.CreateElement("ValidFrom");
					childOfChild.InnerText = certificate.NotBefore.ToString();
					child.AppendChild(childOfChild);

					// ValidUntil
					//-------------
					childOfChild = doc.CreateElement("ValidUntil");
					childOfChild.InnerText = certificate.NotAfter.ToString();
					child.AppendChild(childOfChild);

					// SerialNumber
					//-------------
					childOfChild = doc.CreateElement("SerialNumber");
					childOfChild.InnerText = certificate.SerialNumber;
					child.AppendChild(childOfChild);

					// SignatureAlgorithm
					//-----------------
					childOfChild = doc.CreateElement("SignatureAlgorithm");
					childOfChild.InnerText = certificate.SignatureAlgorithm.FriendlyName;
					child.AppendChild(childOfChild);

					// Thumbprint
					//--------------
					childOfChild = doc.CreateElement("Thumbprint");
					childOfChild.InnerText = certificate.Thumbprint;
					child.AppendChild(childOfChild);

					// Appended only after every field is filled, so a failure part-way leaves no
					// partial element in the listing.
					root.AppendChild(child);

				}
				catch(Exception e)
				{
					log.Fatal(e.Message, e.InnerException);
				}
			}
			#endregion
			
			#region Private functions
			//Metoda provjerava da soli kartice i VPN konekcija.
			//-------------
			private bool CheckDefaults(out string error)
			{
				// The reader is checked before the VPN, and the first failing check's error text
				// is returned as SmartCard or VPN gave it.
				error = string.Empty;

				try
				{
					if (!SmartCard.CheckCardReader(_smartCardReader, out error))
					{
						return false;
					}

					if (!VPN.VPNConnected(out error))
					{
						return false;
					}
				}
				catch (Exception exc)
				{
					log.Fatal(exc.Message, exc.InnerException);
					error = "Greška:" + exc.ToString();
					return false;
				}
				
				return true;
			}

			//Metoda dohvaća MBO korisnika čija je kartica u čitaču (_mboFromCard) iz certifikata
			//-------------
			public static string CheckMBOFromSmartCard()
			{
				// Static, but it sets the shared _keyContainerName as a side effect; it returns an
				// empty string when no valid "cezih" certificate has a CSP private key and a
				// non-empty subject.
				X509Store _store = null;
				string _mboFromCard = string.Empty;
				
				int count = 0;

				try
				{
					//My < Certificates / Current User
					//---------------
					_store = new X509Store(StoreName.My, StoreLocation.CurrentUser);
					
					// otvori store
					//------------
					_store.Open(OpenFlags.ReadOnly);

					string _storeName = _store.Name;
					
					count = _store.Certificates.Find(X509FindType.FindBySubjectName, "cezih", true).Count;

					// Iteriraj
					//---------
					foreach (X509Certificate2 cert in _store.Certificates.Find(X509FindType.FindBySubjectName, "cezih", true))
					{
						count--;
						try
						{
							// Nađi private key cerifikata
							//------------
							if (!cert.HasPrivateKey)
							{
								continue;
							}
							
							ICspAsymmetricAlgorithm key = cert.PrivateKey as ICspAsymmetricAlgorithm;
							if (key == null)
							{
								continue;
							}

							// Uzmi MBO jednog od certifikata
							//----------
							string subjectName = cert.Subject;
                            if (subjectName != string.Empty)
							{
                                int start = 0;
                                // Takes the text between the first "=" and the next ",", e.g.
                                // subject "CN=123456789, O=X" gives "123456789"; a subject without
                                // a later comma throws, and the catch moves on to the next
                                // certificate.
                                int end = subjectName.IndexOf("=", start);

                                start = end + 1;
						        end = subjectName.IndexOf(",", start);
						        _mboFromCard = subjectName.Substring(start, end-start).Trim();
								
								// Snimi key container name
								//----------------------
								_keyContainerName = key.CspKeyContainerInfo.KeyContainerName;
								break;
							}
						}
						catch (Exception exc)
						{
							string error = string.Empty;
							// Errors are logged only for the last candidate, so earlier unreadable
							// certificates are skipped without a log entry.
							if (exc.Message.Contains("An internal error") && count == 0)
							{
								error = "Greška:Certifikat ne odgovara kartici u čitaču.";
							}

							if (count == 0)
							{
								log.Fatal(error + exc.Message);
							}
						}
					}
				}
				catch (Exception exc)
				{
					log.Fatal(exc.Message, exc.InnerException);
				}
				finally
				{
					if (_store.StoreHandle != IntPtr.Zero)
					{
						_store.Close();
					}
				}
				
				return _mboFromCard;
			}

			// Provjera pina smart kartice
			//-------------------
			private string CheckCardPin(string pinUserInput, bool forceCheck)
			{
				// Passes the cached PIN and key container; callers treat an empty result as
				// success and any other text as the error.
				return SmartCard.CheckCardPin(pinUserInput, forceCheck, _keyContainerName, _pin);
			}

			// Maskira lozinku u connection stringu za log
			//-------------------
			private static string MaskConnStr(string connStr)
			{
				if (string.IsNullOrEmpty(connStr))
				{
					return connStr;
				}

				// Matches case-insensitively: e.g. "Server=s;PWD = abc;" becomes
				// "Server=s;PWD=*****;", keeping the key as written and removing the spaces before
				// "=".
				return System.Text.RegularExpressions.Regex.Replace(connStr, @"(?i)(password|pwd)\s*=[^;]*", "$1=*****");
			}
			#endregion

			#region Privatne finkcije pomocne
			/// <summary>
			/// Metoda koja dohava vlasnika recepta uz pomoć samog receipta
			/// Usporedi se sa mbo-om smart kartice
			/// </summary>
			private bool CheckOwnershipResult(System.Guid g1PrescriptionId, out string error)
			{
				string _ewMbo = string.Empty;
				string _userName = string.Empty;
				error = string.Empty;

				try
				{
					// Dohvati mbo iz prescription-a
					//---------------
					SqlMethods.GetPrescResultByG1PrescriptionId(_dbConnStr, g1PrescriptionId, out _ewMbo);
					// Only the card holder who sent the result may cancel it; on a mismatch the
					// error names the owner's user name and MBO.
					if (_ewMbo != _mbo)
					{
						SqlMethods.GetUserName(_dbConnStr, _ewMbo, out _userName);
						error = "Greška:Storniranje je dozvoljeno samo s karticom korisnika: " + _userName + ", MBO: " + _ewMbo;
						return false;
					}
				}
				catch (Exception exc)
				{
					log.Fatal(exc.Message, exc.InnerException);
					// An exception returns false with error left empty, so CancelPresc then
					// returns an empty string.
					return false;
				}

				return true;
			}

			/// <summary>
			/// Metoda koja dohava vlasnika reporta uz pomoć samog reporta
			/// Usporedi se sa mbo-om smart kartice
			/// </summary>
			private bool CheckOwnershipReport(System.Guid g1PrescriptionId, out string error)
			{
				string _ewMbo = string.Empty;
				string _userName = string.Empty;
				error = string.Empty;

				try
				{
					// Dohvati mbo iz report-a
					//---------------
					SqlMethods.GetPrescReportByG1PrescriptionId(_dbConnStr, g1PrescriptionId, out _ewMbo);
					if (_ewMbo != _mbo)
					{
						SqlMethods.GetUserName(_dbConnStr, _ewMbo, out _userName);
						error = "Greška:Storniranje je dozvoljeno samo s karticom korisnika: " + _userName + ", MBO: " + _ewMbo;
						return false;
					}
				}
				catch (Exception exc)
				{
					log.Fatal(exc.Message, exc.InnerException);
					return false;
				}

				return true;
			}

			/// <summary>
			/// Metoda vraća error po defaultu za sve generalne hendlove
			/// </summary>
			private ReturnValue HandleExceptions(string methodName, Exception ex, out string error)
			{
                // Starts from a generic message and refines it by substrings of the exception
                // message. The SSL/TLS case returns ERROR_CRITICAL_RESTART at once; an inner
                // name-resolution or closed-connection error, or a timeout, drops the VPN and
                // returns ERROR_INFO; everything else returns ERROR_CRITICAL.
                error = "Greška:Komunikacija sa sustavom je prekinuta.\nPonovo uspostavite VPN konekciju.\nPrijavite se ponovo na sustav CEZIH.";
				log.Fatal(methodName + ex.Message);

				// SmartCard greška
				if (ex.Message.Contains("Unable to sign xml document"))
				{
					error = "Greška:Smart kartica je promijenjena.\nPrijavite se ponovo na sustav CEZIH.";
					// A signing failure is taken as a changed card, so the VPN is dropped as well.
					DisconnectVPN();
				}
				else if (ex.Message.Contains("Unable to insert xml digital signature"))
				{
					error = "Greška:Digitalni potpis nije ispravan.\nPrijavite se ponovo na sustav CEZIH.";
				}
				else if (ex.Message.Contains("SSL certificate providar is not set"))
				{
					error = "Greška:Niste prijavljeni na sustav CEZIH.\nPrijavite se ponovo na sustav CEZIH.";
				}
				else if (ex.Message.Contains("Receiving of new messages is not allowed at the moment"))
				{
					error = "Greška:Trenutno nije moguće primanje poruka sa sustava.";
				}
				else if (ex.Message.Contains("Could not create SSL/TLS secure channel"))
				{
					error = "Greška:Komunikacija sa sustavom je prekinuta.\nPrijavite se ponovo na sustav CEZIH.";
					return ReturnValue.ERROR_CRITICAL_RESTART;
				}

				if (ex.InnerException != null)
				{
					log.Fatal(methodName + ex.Message, ex.InnerException);

					// VPN tunel nije u redu ugasit VPN jer vjerojatno više neće moći komunicirat
					if ((ex.InnerException.Message.Contains("The remote name could not be resolved") ||
						(ex.InnerException.Message.Contains("The underlying connection was closed"))) ||
						(ex.Message.Contains("The operation has timed out")))
					{
						// The timeout test reads the outer message, but it is reached only when
						// there is an inner exception.
						error = "Greška:Greška u komunikaciji sa sustavom.\nPonovo uspostavite VPN konekciju.";
						DisconnectVPN();
						return ReturnValue.ERROR_INFO;
					}

					// Coneection closed
					//-------------
					if (ex.InnerException.Message.Contains("Could not create SSL/TLS secure channel"))
					{
						error = "Greška:Komunikacija sa sustavom je prekinuta.\nPrijavite se na sustav CEZIH.";
						return ReturnValue.ERROR_CRITICAL_RESTART;
					}
				}

				// Kod neznanih grešaka ugasit VPN
				//-----------
				if (error == "Greška:Komunikacija sa sustavom je prekinuta.\nPonovo uspostavite VPN konekciju.\nPrijavite se ponovo na sustav CEZIH.")
				{
					// The VPN is dropped only when no specific message matched, e.g. an unknown
					// exception without an inner exception ends here and returns ERROR_CRITICAL.
					DisconnectVPN();
				}

				return ReturnValue.ERROR_CRITICAL;
			}
			#endregion
			
			#region VPN connections
			//------------
			public string DisconnectVPN()
			{
				// Returns the VPN layer's error text, empty when it reported none.
				string error = string.Empty;
				VPN.DisconnectVPN(out error);
				return error;
			}

			//------------
			public bool ConnectVPN(out string error)
			{
				error = string.Empty;
				string vpnConnection = string.Empty;

				// An existing connection is dropped first, so the connection found for the current
				// card's MBO can be dialed.
				if (VPNConnected())
				{
					VPN.DisconnectVPN(out error);
				}

				// provjerava postoji li VPN konekcija za MBO sa kartice
				//----------
				if (!VPN.GetVPNConnectionByMBO(out vpnConnection, out error))
				{
					log.Fatal(error);
					return false;
				}

				return VPN.ConnectVPN(vpnConnection, out error);
			}

			//----------
			public bool VPNConnected()
			{
				string vpnConnection = string.Empty;
				// The connection name returned by VPN is discarded; only the connected flag is
				// returned.
				return VPN.VPNConnected(out vpnConnection);
			}
			//------------
			public bool CreateVPNConnection(out string error)
			{
				error = string.Empty;
				return VPN.CreateVPNConnection(out error);
			}
			#endregion
		}

		/// <summary>
		/// Public surface of IntegrationComponent. Methods returning int give ReturnValue codes,
		/// and SendResult, SendReport and CancelPresc return either an id or an error text.
		/// </summary>
		public interface IHCAgentCom
		{
			bool ConnectVPN(out string error);
			bool CopyCertificatesToLMUpdateVPNConnections(string mboCard, out string error);
			bool CreateVPNConnection(out string error);
			bool ListCertificates(string connStr, out string xmlDoc, out string error);
			bool VPNConnected();
			string DisconnectVPN();
			string GetHCAgentVersion();
			string GetHCAgentComVersion();
			string ListSmartCardReaders();
			string SendReport(string g1PrescriptionId, string prescType, string comment, double hzzoPrice, double addPayment, double hzzoPointAmount, double hzzoDebit);
			string SendResult(string g1PrescriptionId, string comment, string answer, string atc, double qty);
			string CancelPresc(string g1PrescriptionId, int docType);
			int HCInitParameters(string connStr, string mbo, string pin, out string error);
			int GetPatientPolicyStatus(string mbo, string patientCode, int patientCodeType, int insuranceCompany, out string error);
			int UpdatePatientPolicyStatus(string mbo, string patientCode, int patientCodeType, int insuranceCompany, out string error);
			int GetPrescByPatient(string mbo, int cashRegister, string patientCode, int patientCodeType, out string requestId, out string error);
			int TakeoverPresc(string g1PrescriptionId, out string takeoverId, out string error);
		}
	}
}
