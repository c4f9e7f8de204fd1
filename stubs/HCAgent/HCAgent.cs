// STAND-IN: a plain replacement for Calvalin's HCAgent library (com.calvalin.healthcare) and for CEZIH's answers,
// which can't be had here. It keeps CEZIH's side (e-prescriptions, taken-over marks, insurance policies) in the folder
// that the environment variable CEZIH_DATA names (see README) and answers from it.
using System;
using System.IO;
using System.Net;
using System.Security.Cryptography.X509Certificates;
using System.Security.Cryptography.Xml;
using System.Threading;
using System.Xml;
using com.calvalin.healthcare.security;

namespace com.calvalin.healthcare
{
	public enum AckTypeCode { atcAppAck, Accepted, Reject }

	public enum HCAgentAlarmCode { hcaLogout, hcaProblem }

	public enum OverseerType { SPECIALIST }

	// HL7 interactions of CEZIH's services
	public enum MessageTypeCode { PRPM_AR100100, PORX_AR990008, PORX_AR990012, PORX_AR990010, PORX_AR990004, FICR_AR990030, FICR_AR023001 }

	public enum ReasonCode { NotAvailable }

	public enum QueryResponseCode { OK, NF }

	public class Address
	{
		public string City = string.Empty;
		public string StreetName = string.Empty;
	}

	public class HCOrganization
	{
		public string InstanceIdentifier = string.Empty;
		public string UniqueIdentifier = string.Empty;
		public Address Address = new Address();
	}

	public class HCProvider
	{
		public string FirstName = string.Empty;
		public string LastName = string.Empty;
		public string InstanceIdentifier = string.Empty;
		public string UniqueIdentifier = string.Empty;
		public string RoleCode = string.Empty;
		public HCOrganization HCOrganization = new HCOrganization();
	}

	public class Application
	{
		public string UniqueIdentifier = string.Empty;
		public string TelecommunicationAddress = string.Empty;
	}

	public interface ILoginResult
	{
		AckTypeCode AckCode { get; }
		string LoginResultPayload { get; }
	}

	public interface IBeginSendRequest
	{
		string RequestId { get; }
	}

	public interface IEndSendRequest
	{
		string RequestId { get; }
		AckTypeCode AckCode { get; }
		MessageTypeCode MessageTypeCode { get; }
		ReasonCode ReasonCode { get; }
		string ResponseId { get; }
		string Text { get; }
	}

	public interface IPrescriptionHRV_HIReportResult : IEndSendRequest
	{
		string ResultPayload { get; }
	}

	public interface IPrescriptionHRReportResult
	{
	}

	public interface IStornoMessageResult : IEndSendRequest
	{
		string ResponsePayload { get; }
	}

	public interface IHealthInsuranceResult : IEndSendRequest
	{
		QueryResponseCode QueryResponseCode { get; }
		int TotalResponses { get; }
		string HealthInsuranceResultPayload { get; }
	}

	public interface IPersonRegistryResult
	{
	}

	public interface IHCAgentAlarm
	{
		HCAgentAlarmCode Code { get; }
		string Reason { get; }
	}

	public interface IRecipientResult : IEndSendRequest
	{
		string ResultPayload { get; }
		string RecipientFirstName { get; }
		string RecipientLastName { get; }
		string RecipientID { get; }
		string RecipientMedicalInstitutionId { get; }
		string ResponseSendingTime { get; }
	}

	public interface ITakeoverPrescriptionHRVResult : IRecipientResult
	{
	}

	public interface IRetrievePrescriptionHRVRequestResult : IRecipientResult
	{
		IPrescriptionsInfo PrescriptionsInfo { get; }
	}

	public interface IPrescriptionsInfo
	{
		IPrescriptionHRVRequest[] prescriptionHRVRequest { get; }
		IPrescriptionHRVResponse[] prescriptionHRVResponses { get; }
	}

	public interface IPrescriptionHRVRequest
	{
		string PrescriptionHRVPayload { get; }
		OverseerType overseerType { get; }
		string OverseerId { get; }
		HCProvider Author { get; }
	}

	public interface IPrescriptionHRVResponse
	{
		string ResultPayload { get; }
		string MedicalActivity { get; }
		HCProvider Author { get; }
	}

	// One answer of the agent: it is handed back, or raised with an event (hence EventArgs).
	public class AgentResult : EventArgs, ILoginResult, IBeginSendRequest, IPrescriptionHRV_HIReportResult, IPrescriptionHRReportResult, IStornoMessageResult, IHealthInsuranceResult,
		IPersonRegistryResult, IHCAgentAlarm, ITakeoverPrescriptionHRVResult, IRetrievePrescriptionHRVRequestResult, IPrescriptionsInfo,
		IPrescriptionHRVRequest, IPrescriptionHRVResponse
	{
		public AckTypeCode AckCode { get; set; }
		public string LoginResultPayload { get; set; }
		public string RequestId { get; set; }
		public MessageTypeCode MessageTypeCode { get; set; }
		public ReasonCode ReasonCode { get; set; }
		public string ResponseId { get; set; }
		public string Text { get; set; }
		public string ResultPayload { get; set; }
		public string ResponsePayload { get; set; }
		public QueryResponseCode QueryResponseCode { get; set; }
		public int TotalResponses { get; set; }
		public string HealthInsuranceResultPayload { get; set; }
		public HCAgentAlarmCode Code { get; set; }
		public string Reason { get; set; }
		public string RecipientFirstName { get; set; }
		public string RecipientLastName { get; set; }
		public string RecipientID { get; set; }
		public string RecipientMedicalInstitutionId { get; set; }
		public string ResponseSendingTime { get; set; }
		public IPrescriptionsInfo PrescriptionsInfo { get; set; }
		public IPrescriptionHRVRequest[] prescriptionHRVRequest { get; set; }
		public IPrescriptionHRVResponse[] prescriptionHRVResponses { get; set; }
		public string PrescriptionHRVPayload { get; set; }
		public OverseerType overseerType { get; set; }
		public string OverseerId { get; set; }
		public string MedicalActivity { get; set; }
		public HCProvider Author { get; set; }
	}

	public class HCAgent
	{
		public string HCAVersion { get { return typeof(HCAgent).Assembly.GetName().Version.ToString(); } }
		public HCProvider HCProvider = new HCProvider();
		public Application SendingApplication = new Application();
		public Application ReceivingApplication = new Application();
		public string InstanceIdentifier = string.Empty;

		public string LoginWebServiceUrl;
		public string RetrievePrescriptionHRVUrl;
		public string TakeoverPrescriptionHRVUrl;
		public string PrescriptionHRVResponseUrl;
		public string PrescriptionHRV_HIReportUrl;
		public string StornoMessageAsyncUrl;
		public string StornoMessageSyncUrl;
		public string PatientRegistryWebServiceUrl;
		public string HealthInsuranceEligibilityWebServiceUrl;
		public string CompletedTransactionsWebServiceUrl;

		public ISSLCertificateProviderExt SSLCertificateProviderExt;
		public IXmlDigitalSignatureProviderExt XmlDigitalSignatureProviderExt;

		public event EventHandler OnBeginSendRequest;
		public event EventHandler OnEndSendRequest;
		public event EventHandler OnPrescriptionHRV_HIReportResult;
		public event EventHandler OnStornoMessageResult;
		public event EventHandler OnHealthInsuranceResult;
		public event EventHandler OnPatientInformationResult;
		public event EventHandler OnHCAgentAlarm;

		private static readonly object _sync = new object();
		private bool _signedIn;

		// CEZIH's side: <CEZIH_DATA>/prescriptions/<IdentifikatorRecepta>.xml, <CEZIH_DATA>/taken/<IdentifikatorRecepta>,
		// <CEZIH_DATA>/policies/<MBO>.xml
		private static string DataPath(string folder)
		{
			string root = Environment.GetEnvironmentVariable("CEZIH_DATA");
			if (string.IsNullOrEmpty(root)) root = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "cezih");
			string path = Path.Combine(root, folder);
			Directory.CreateDirectory(path);
			return path;
		}

		private static string Text(XmlDocument doc, string name)
		{
			XmlNodeList list = doc.GetElementsByTagName(name);
			return list.Count > 0 ? list[0].InnerText : string.Empty;
		}

		private static XmlDocument Load(string xml)
		{
			XmlDocument doc = new XmlDocument();
			doc.LoadXml(xml);
			return doc;
		}

		private AgentResult NewResult(MessageTypeCode type)
		{
			// CEZIH refuses a session that has not signed in
			if (type != MessageTypeCode.PRPM_AR100100 && !_signedIn) throw new WebException("The request failed with HTTP status 403: Forbidden.");
			AgentResult result = new AgentResult { AckCode = AckTypeCode.atcAppAck, MessageTypeCode = type, ReasonCode = ReasonCode.NotAvailable };
			result.RequestId = Guid.NewGuid().ToString();
			result.ResponseId = Guid.NewGuid().ToString();
			result.ResponseSendingTime = DateTime.Now.ToString("yyyyMMddTHHmmss");
			result.RecipientFirstName = HCProvider.FirstName;
			result.RecipientLastName = HCProvider.LastName;
			result.RecipientID = HCProvider.InstanceIdentifier;
			result.RecipientMedicalInstitutionId = HCProvider.HCOrganization.InstanceIdentifier;
			EventHandler begin = OnBeginSendRequest;
			if (begin != null) begin(this, new AgentResult { RequestId = result.RequestId });
			return result;
		}

		// The agent calls back from its own thread, once CEZIH has answered (after the request has returned), one answer after another.
		private void Raise(EventHandler handler, params AgentResult[] results)
		{
			if (handler != null) ThreadPool.QueueUserWorkItem(state =>
			{
				foreach (AgentResult result in results)
				{
					Thread.Sleep(500);
					handler(this, result);
				}
			});
		}

		public ILoginResult LoginHCProvider()
		{
			if (SSLCertificateProviderExt == null) throw new Exception("SSL certificate providar is not set");
			XmlDocument login = Load("<PrijavaKorisnika Id=\"Prijava\"><Korisnik>" + Escape(HCProvider.InstanceIdentifier) +
				"</Korisnik><Ustanova>" + Escape(HCProvider.HCOrganization.InstanceIdentifier) + "</Ustanova></PrijavaKorisnika>");
			XmlDocument signature;
			try
			{
				signature = XmlDigitalSignatureProviderExt.SignXml(login, "Prijava");
			}
			catch (Exception ex)
			{
				throw new Exception("Unable to sign xml document", ex);
			}
			// CEZIH approves the login when its signature verifies with the certificate that signed it
			SignedXml signed = new SignedXml(login);
			signed.LoadXml(signature.DocumentElement);
			X509Certificate2 signer = null;
			foreach (object clause in signed.KeyInfo)
				if (clause is KeyInfoX509Data && ((KeyInfoX509Data)clause).Certificates != null)
					signer = new X509Certificate2((X509Certificate)((KeyInfoX509Data)clause).Certificates[0]);
			_signedIn = signer != null && signed.CheckSignature(signer, true);
			AgentResult result = NewResult(MessageTypeCode.PRPM_AR100100);
			if (!_signedIn) result.AckCode = AckTypeCode.Reject;
			result.LoginResultPayload = "<OdgovorNaPrijavu><Korisnik>" + Escape(HCProvider.InstanceIdentifier) + "</Korisnik><Status>" +
				(_signedIn ? "Odobreno" : "Odbijeno") + "</Status></OdgovorNaPrijavu>";
			return result;
		}

		private static string Escape(string text)
		{
			return System.Security.SecurityElement.Escape(text ?? string.Empty);
		}

		public string GetHealthInsuranceStatus(string xml)
		{
			XmlDocument request = Load(xml);
			string patient = Text(request, "MBOsiguraneOsobe");
			if (patient == string.Empty) patient = Text(request, "BrojPolice");
			AgentResult result = NewResult(MessageTypeCode.FICR_AR023001);
			string file = Path.Combine(DataPath("policies"), patient + ".xml");
			XmlNodeList policies = File.Exists(file) ? Load(File.ReadAllText(file)).DocumentElement.ChildNodes : null;
			int total = policies == null ? 0 : policies.Count;
			AgentResult[] answers = new AgentResult[Math.Max(total, 1)];
			result.QueryResponseCode = QueryResponseCode.NF;
			result.HealthInsuranceResultPayload = string.Empty;
			answers[0] = result;
			for (int i = 0; i < total; i++)
			{
				answers[i] = new AgentResult { AckCode = result.AckCode, RequestId = result.RequestId, ResponseId = Guid.NewGuid().ToString(),
					MessageTypeCode = result.MessageTypeCode, ReasonCode = result.ReasonCode, QueryResponseCode = QueryResponseCode.OK,
					TotalResponses = total, HealthInsuranceResultPayload = policies[i].OuterXml };
			}
			Raise(OnHealthInsuranceResult, answers);
			return result.RequestId;
		}

		public IRetrievePrescriptionHRVRequestResult SendRetrievePrescriptionHRV(string xml)
		{
			string patient = Text(Load(xml), "IdentifikacijskiBroj");
			AgentResult result = NewResult(MessageTypeCode.PORX_AR990008);
			System.Collections.Generic.List<IPrescriptionHRVRequest> found = new System.Collections.Generic.List<IPrescriptionHRVRequest>();
			foreach (string file in Directory.GetFiles(DataPath("prescriptions"), "*.xml"))
			{
				XmlDocument prescription = Load(File.ReadAllText(file));
				XmlNodeList patients = prescription.GetElementsByTagName("Pacijent");
				if (patients.Count == 0 || ((XmlElement)patients[0]).GetElementsByTagName("IdentifikacijskiBroj")[0].InnerText != patient) continue;
				if (File.Exists(Path.Combine(DataPath("taken"), Path.GetFileNameWithoutExtension(file)))) continue;
				XmlElement doctor = (XmlElement)prescription.GetElementsByTagName("Propisivac")[0];
				HCProvider author = new HCProvider();
				if (doctor != null)
				{
					author.FirstName = doctor.GetAttribute("ime");
					author.LastName = doctor.GetAttribute("prezime");
					author.InstanceIdentifier = doctor.GetAttribute("sifra");
					author.HCOrganization.InstanceIdentifier = doctor.GetAttribute("ustanova");
				}
				found.Add(new AgentResult { PrescriptionHRVPayload = prescription.OuterXml, overseerType = OverseerType.SPECIALIST,
					OverseerId = doctor == null ? string.Empty : doctor.GetAttribute("specijalist"), Author = author });
			}
			result.ResultPayload = "<OdgovorNaZahtjevZaReceptHRV><PostojeRecepti>" + (found.Count > 0 ? "true" : "false") + "</PostojeRecepti></OdgovorNaZahtjevZaReceptHRV>";
			result.PrescriptionsInfo = new AgentResult { prescriptionHRVRequest = found.ToArray() };
			return result;
		}

		public ITakeoverPrescriptionHRVResult SendTakeoverPrescriptionHRV(string xml)
		{
			string id = Text(Load(xml), "IdentifikatorRecepta");
			AgentResult result = NewResult(MessageTypeCode.PORX_AR990012);
			string error = null;
			lock (_sync)
			{
				string taken = Path.Combine(DataPath("taken"), id);
				if (id == string.Empty || !File.Exists(Path.Combine(DataPath("prescriptions"), id + ".xml")))
					error = "Recept " + id + " ne postoji.";
				else if (File.Exists(taken))
					error = "Recept " + id + " je već preuzet.";
				else
					File.WriteAllText(taken, InstanceIdentifier);
			}
			result.ResultPayload = "<OdgovorNaZahtjevZaPreuzimanjemReceptHRV><IdentifikatorRecepta>" + Escape(id) + "</IdentifikatorRecepta>" +
				(error == null ? "<Preuzet>true</Preuzet>" : "<Greska>" + Escape(error) + "</Greska>") + "</OdgovorNaZahtjevZaPreuzimanjemReceptHRV>";
			return result;
		}

		public string SendPrescriptionHRVResponse(string xml, string recipientRoleCode, string recipientId, string recipientFirstName,
			string recipientLastName, string recipientMedicalInstitutionId)
		{
			Load(xml);
			AgentResult result = NewResult(MessageTypeCode.PORX_AR990010);
			result.RecipientID = recipientId;
			result.RecipientFirstName = recipientFirstName;
			result.RecipientLastName = recipientLastName;
			result.RecipientMedicalInstitutionId = recipientMedicalInstitutionId;
			Raise(OnEndSendRequest, result);
			return result.RequestId;
		}

		public string SendPrescriptionHRV_HIReport(string xml)
		{
			XmlDocument report = Load(xml);
			AgentResult result = NewResult(MessageTypeCode.PORX_AR990004);
			result.ResultPayload = "<PotvrdaReceptHRVReport><IdentifikatorRacuna>" + Escape(Text(report, "IdentifikatorRacuna")) +
				"</IdentifikatorRacuna></PotvrdaReceptHRVReport>";
			Raise(OnPrescriptionHRV_HIReportResult, result);
			return result.RequestId;
		}

		public string SendStornoMessage(string xml)
		{
			XmlDocument storno = Load(xml);
			AgentResult result = NewResult(MessageTypeCode.FICR_AR990030);
			string message = Text(storno, "IdentifikatorPoruke");
			result.ResponsePayload = "<PotvrdaStorno><IdentifikatorZahtjeva>" + Escape(Text(storno, "IdentifikatorZahtjeva")) + "</IdentifikatorZahtjeva>" +
				(message == string.Empty ? "<VrstaPogreske>Nepoznata poruka za storno.</VrstaPogreske>" : "<IdentifikatorPoruke>" + Escape(message) + "</IdentifikatorPoruke>") +
				"</PotvrdaStorno>";
			Raise(OnStornoMessageResult, result);
			return result.RequestId;
		}
	}
}

namespace com.calvalin.healthcare.security
{
	public interface ISSLCertificateProviderExt
	{
		System.Security.Cryptography.X509Certificates.X509Certificate SSLCertificate();
	}

	public interface IXmlDigitalSignatureProviderExt
	{
		XmlDocument SignXml(XmlDocument doc_, string part_);
	}
}
