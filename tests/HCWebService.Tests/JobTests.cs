/*
 * Runs each job of the pharmacy integration twice: once through SOAP calls to the web service, and
 * once through IntegrationComponent loaded in-process the way the pharmacy application uses it.
 * Results are checked through return values, rows read back with Sql, and XML files logged to
 * disk. The helpers inherited from Pharmacy make the SOAP calls, find elements, query the
 * database, wait for rows written later, and wait for a prescription's messages to be
 * acknowledged. Several tests change shared state (Users, the ComputersOnLan reader, the VPN
 * connection, the card's crypt32 properties) and put it back with Connect, SoapInit or a finally
 * block. Failures come back as strings beginning "Greška:", not as exceptions.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Reflection;
using System.Security.Cryptography.X509Certificates;
using System.Xml;
using Xunit;
using IntegrationComponent = global::HCAgentCom.HCAgentCom.IntegrationComponent;

namespace HCWebService.Tests
{
	// One test a job: the web service over SOAP in its host, the COM component as the pharmacy application loads it.
	public class JobTests : Pharmacy
	{
		[Fact]
		public void Versions()
		{
			const string version = @"^\d+\. \d+\. \d+\. \d+$";
			Assert.Matches(version, Text(Soap("GetHCWebServiceVersion"), "GetHCWebServiceVersionResult"));
			Assert.Matches(version, Text(Soap("GetHCAgentVersion"), "GetHCAgentVersionResult"));
			// The COM component has to report its own version and the agent's version in the same
			// format as the web service.
			IntegrationComponent com = new IntegrationComponent();
			Assert.Matches(version, com.GetHCAgentComVersion());
			Assert.Matches(version, com.GetHCAgentVersion());
		}

		[Fact]
		public void SmartCardReaders()
		{
			XmlDocument readers = new XmlDocument();
			readers.LoadXml(Text(Soap("ListSmartCardReaders"), "ListSmartCardReadersResult"));
			// These are the two readers of the virtual PC/SC driver, and they must come back in
			// this order and no others.
			Assert.Equal(new[] { "Virtual PCD 00 00", "Virtual PCD 00 01" }, Texts(readers, "SmartCardReader"));
			// The COM component must return exactly the same XML text that the SOAP result parses
			// to.
			Assert.Equal(readers.InnerXml, new IntegrationComponent().ListSmartCardReaders());

			// each list is logged, none over another
			SoapInit();
			// Logs go into a folder named after today's date. CreateDirectory lets the count start
			// at zero when no list has been logged yet today.
			string logged = Path.Combine(WebLog, "Log", "Xml", DateTime.Now.ToString("yyyy.MM.dd"));
			// Counting the existing files first means earlier runs don't matter. For example, if 4
			// files exist now, 17 are expected after the loop.
			int lists = Directory.CreateDirectory(logged).GetFiles("SmartCardReaders.xml*").Length;
			for (int i = 0; i < 13; i++) Soap("ListSmartCardReaders");
			Assert.Equal(lists + 13, Directory.GetFiles(logged, "SmartCardReaders.xml*").Length);

			// the card's context (a connection to pcscd) is released after each list and check
			int open = Directory.GetFiles("/proc/self/fd").Length;
			string error;
			for (int i = 0; i < 20; i++)
			{
				SmartCard.ListSmartCardReaders();
				Assert.True(SmartCard.CheckCardReader("Virtual PCD 00 00", out error), error);
			}
			// A slack of 5 allows small noise. Leaking one descriptor per round would add at least
			// 20 and fail the check.
			Assert.InRange(Directory.GetFiles("/proc/self/fd").Length, 0, open + 5);
		}

		[Fact]
		public void Certificates()
		{
			XmlElement response = Soap("ListCertificates", "connStr", ConnStr);
			Assert.Equal("true", Text(response, "ListCertificatesResult"));
			Assert.Contains("<ListCertificates", Text(response, "xmlDoc"));
			string xmlDoc, error;
			// The COM call gets the same connection string, with an OLE DB provider prefix added.
			Assert.True(new IntegrationComponent().ListCertificates("Provider=sqloledb;" + ConnStr, out xmlDoc, out error), error);
			Assert.Contains("<ListCertificates", xmlDoc);
		}

		[Fact]
		public void CopyCertificatesToLocalMachine()
		{
			Assert.Equal("true", Text(Soap("CopyCertificatesToLMUpdateVPNConnections"), "CopyCertificatesToLMUpdateVPNConnectionsResult"));
			string error;
			Assert.True(new IntegrationComponent().CopyCertificatesToLMUpdateVPNConnections(Mbo, out error), error);
			// The store is opened read-write so the copies can be removed at the end.
			X509Store machine = new X509Store(StoreName.My, StoreLocation.LocalMachine);
			machine.Open(OpenFlags.ReadWrite);
			// validOnly is true, so only certificates that pass validation are returned. If none
			// match, copied[0] throws and the test fails.
			X509Certificate2Collection copied = machine.Certificates.Find(X509FindType.FindBySubjectName, "cezih", true);
			Assert.StartsWith("SERIALNUMBER=" + Mbo + ", ", copied[0].Subject);
			// Mono has no friendly name, from which CreateVPNConnection names a profile for each of these
			machine.RemoveRange(copied);
			machine.Close();
		}

		[Fact]
		public void VpnDisconnectConnectAndProfiles()
		{
			SoapInit();
			IntegrationComponent com = new IntegrationComponent();
			Assert.Equal("true", Text(Soap("DisconnectVPN"), "DisconnectVPNResult"));
			Assert.False(com.VPNConnected());
			// While the VPN is down, a takeover is refused with the VPN message instead of being
			// sent.
			Assert.Equal("Greška:Nije uspostavljena VPN konekcija.", Text(Soap("TakeoverPresc", "g1PrescriptionId", Guid.NewGuid()), "TakeoverPrescResult"));

			string error;
			// The error is ignored; the only check is that a profile that doesn't exist leaves the
			// VPN disconnected.
			VPN.ConnectVPN("Nepostojeći profil", out error);
			Assert.False(com.VPNConnected());
			Connect();
			Assert.True(com.VPNConnected());

			// On success, the COM DisconnectVPN returns an empty string.
			Assert.Equal("", com.DisconnectVPN());
			Assert.False(com.VPNConnected());
			Assert.Equal("true", Text(Soap("ConnectVPN"), "ConnectVPNResult"));
			Assert.True(com.VPNConnected());
			Assert.Contains("<ListVPNConnections", Text(Soap("GetActiveVPNConnection"), "xmlDoc"));
			Assert.Equal("true", Text(Soap("CreateVPNConnection"), "CreateVPNConnectionResult"));
			Assert.True(com.CreateVPNConnection(out error), error);
		}

		[Fact]
		public void SignIn()
		{
			// With Users empty there is no HzzoUserCode for Mbo, so sign-in returns 1 with that
			// error.
			Sql("DELETE FROM Users");
			XmlElement response = Soap("HCInitParameters", "connStr", ConnStr, "mbo", Mbo, "pin", Pin);
			Assert.Equal("1", Text(response, "HCInitParametersResult"));
			Assert.Equal("Greška:Ne postoji HzzoUserCode za MBO: " + Mbo, Text(response, "error"));

			// Two pharmacists are added. The computer is then pointed at the second reader, where
			// this test expects no card.
			Sql("INSERT INTO Users VALUES ('" + Mbo + "', 'Ana Kovač', 'HZ1234'), ('987654321', 'Marko Horvat', 'HZ9876'); " +
				"UPDATE ComputersOnLan SET G1SmartCardReader = 'Virtual PCD 00 01'");
			IntegrationComponent com = new IntegrationComponent();
			string error;
			Assert.Equal(1, com.HCInitParameters(ConnStr, Mbo, Pin, out error));
			Assert.StartsWith("Greška:Smart kartica nije u čitaču. ", error);

			Sql("UPDATE ComputersOnLan SET G1SmartCardReader = 'Virtual PCD 00 00'");
			// The card in the first reader belongs to Mbo, so signing in as 987654321 returns -1
			// with "card changed".
			Assert.Equal(-1, com.HCInitParameters(ConnStr, "987654321", Pin, out error));
			Assert.StartsWith("Greška:Kartica u čitaču je promijenjena.", error);
			Assert.False(com.VPNConnected());
			// That failure leaves the VPN disconnected, as just asserted, so Connect restores it
			// before the next call. The same applies to the Connect after the SOAP attempt.
			Connect();
			response = Soap("HCInitParameters", "connStr", ConnStr, "mbo", "987654321", "pin", Pin);
			Assert.Equal("-1", Text(response, "HCInitParametersResult"));
			Assert.StartsWith("Greška:Kartica u čitaču je promijenjena.", Text(response, "error"));
			Connect();

			// The virtual card answers VERIFY with 63 C0 when the data differs from its PIN, and
			// this surfaces as "Pogrešan PIN".
			Assert.Equal(-1, com.HCInitParameters(ConnStr, Mbo, "4321", out error));
			Assert.Equal("Greška:Pogrešan PIN.", error);

			// a first sign-in with a card whose friendly name is not "Prezime, Ime, MBO"
			string prop = Directory.GetFiles(Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.UserProfile), ".config", "crypt32", "My"), "*.prop").Single();
			string props = File.ReadAllText(prop);
			// Clearing the static _mbo field through reflection makes the next call a first
			// sign-in.
			typeof(IntegrationComponent).GetField("_mbo", BindingFlags.NonPublic | BindingFlags.Static).SetValue(null, "");
			// The friendly name changes from "Kovač, Ana, MBO" to "Ana Kovač MBO", so it no longer
			// has the "Prezime, Ime, MBO" form.
			File.WriteAllText(prop, props.Replace("friendlyname=Kovač, Ana, ", "friendlyname=Ana Kovač "));
			try
			{
				Assert.Equal(-1, com.HCInitParameters(ConnStr, Mbo, Pin, out error));
				Assert.StartsWith("Greška:", error);
			}
			finally
			{
				// The original properties are written back even if the assertions above fail, so
				// later tests still find the card's name.
				File.WriteAllText(prop, props);
			}
			// With the name restored, the same sign-in succeeds and returns 0.
			Assert.Equal(0, com.HCInitParameters(ConnStr, Mbo, Pin, out error));
			SoapInit();
		}

		[Fact]
		public void InsuranceStatusFromHzzo()
		{
			SoapInit();
			foreach (string patient in new[] { "100000001", "100000002", "100000003" })
				Assert.Equal("0", Text(Soap("GetPatientPolicyStatusHzzo", "patientCode", patient), "GetPatientPolicyStatusHzzoResult"));
			Assert.Equal("10000000101 Aktivna D-100000001 Aktivna", Sql("SELECT concat_ws(' ', InsuranceNo, InsuranceStatus, AddInsNo, AddInsStatus) FROM G1PatientInsuranceDetails WHERE PatientCode = '100000001'"));
			// NULLIF turns empty policy numbers into NULL, which concat_ws skips. An expired
			// patient with blank numbers therefore yields "Istekla Istekla".
			Assert.Equal("Istekla Istekla", Sql("SELECT concat_ws(' ', NULLIF(InsuranceNo, ''), InsuranceStatus, NULLIF(AddInsNo, ''), AddInsStatus) FROM G1PatientInsuranceDetails WHERE PatientCode = '100000002'"));
			// The third patient is unknown to HZZO, and both statuses record that.
			Assert.Equal("Nepoznato Nepoznato", Sql("SELECT concat_ws(' ', InsuranceStatus, AddInsStatus) FROM G1PatientInsuranceDetails WHERE PatientCode = '100000003'"));

			string error;
			Assert.Equal(0, ComInit().UpdatePatientPolicyStatusHzzo("100000002", out error));
			// After the COM update, the expired patient's row must carry ResponseStatus 1.
			Assert.Equal(1, Convert.ToInt32(Sql("SELECT ResponseStatus FROM G1PatientInsuranceDetails WHERE PatientCode = '100000002' AND InsuranceStatus = 'Istekla'")));

			// at HZZO's own address (https://servis.hzzo-net.hr/osiginfo-2 and :8446)
			Sql("DELETE FROM G1PatientInsuranceDetails");
			// The table was emptied just before, so these rows can only come from the two calls at
			// HZZO's own addresses.
			Assert.Equal("0", Text(Soap("WS_UpdatePatientPolicyStatus", "patientCode", "100000001"), "WS_UpdatePatientPolicyStatusResult"));
			Assert.Equal("0", Text(Soap("WS_UpdatePatientPolicyStatus8446", "patientCode", "100000002"), "WS_UpdatePatientPolicyStatus8446Result"));
			Assert.Equal("10000000101 Aktivna D-100000001 Aktivna", Sql("SELECT concat_ws(' ', InsuranceNo, InsuranceStatus, AddInsNo, AddInsStatus) FROM G1PatientInsuranceDetails WHERE PatientCode = '100000001'"));
			Assert.Equal("Istekla Istekla", Sql("SELECT concat_ws(' ', NULLIF(InsuranceNo, ''), InsuranceStatus, NULLIF(AddInsNo, ''), AddInsStatus) FROM G1PatientInsuranceDetails WHERE PatientCode = '100000002'"));
		}

		// CEZIH answers with one message a policy, through the agent's event.
		[Fact]
		public void InsuranceStatusFromCezih()
		{
			// Setting EPrescriptionInsuranceHZZO to '0' before the calls sends the policy lookups
			// the CEZIH way this test covers.
			Sql("UPDATE Parameter SET Value = '0' WHERE ParameterName = 'EPrescriptionInsuranceHZZO'");
			Directory.CreateDirectory(Path.Combine(CezihData, "policies"));
			SoapInit();
			IntegrationComponent com = ComInit();
			string[] patients = { "200000001", "200000002", "200000003", "200000004" };
			// Each patient gets a file with a basic and a supplementary policy. For 200000001, the
			// numbers are 1200000001 and D-200000001.
			foreach (string patient in patients)
				File.WriteAllText(Path.Combine(CezihData, "policies", patient + ".xml"), "<Police>" + Policy("Osnovno", "1" + patient) + Policy("Dopunsko", "D-" + patient) + "</Police>");

			string error;
			// Two patients go through SOAP and two through COM, with patient code type 1 and
			// insurer 1.
			Assert.Equal("0", Text(Soap("GetPatientPolicyStatus", "mbo", Mbo, "patientCode", patients[0], "patientCodeType", 1, "insuranceCompany", 1), "GetPatientPolicyStatusResult"));
			Assert.Equal("0", Text(Soap("UpdatePatientPolicyStatus", "mbo", Mbo, "patientCode", patients[1], "patientCodeType", 1, "insuranceCompany", 1), "UpdatePatientPolicyStatusResult"));
			Assert.Equal(0, com.GetPatientPolicyStatus(Mbo, patients[2], 1, 1, out error));
			Assert.Equal(0, com.UpdatePatientPolicyStatus(Mbo, patients[3], 1, 1, out error));
			// The WHERE clause needs both numbers to be non-null, so a row whose numbers are not
			// yet filled in does not satisfy WaitFor's query.
			foreach (string patient in patients)
				Assert.Equal("1" + patient + " Aktivna D-" + patient + " Aktivna", WaitFor("SELECT concat_ws(' ', InsuranceNo, InsuranceStatus, AddInsNo, AddInsStatus) " +
					"FROM G1PatientInsuranceDetails WHERE AddInsNo IS NOT NULL AND InsuranceNo IS NOT NULL AND PatientCode = '" + patient + "'"));
		}

		private static string Policy(string type, string number)
		{
			// The insurer element is "HZZO" followed by the type, for example "HZZOOsnovno". Each
			// policy is marked Aktivna.
			return "<Polica><OsiguravateljITipPolice>HZZO" + type + "</OsiguravateljITipPolice><BrojPolice>" + number + "</BrojPolice><TipPoliceOsiguranja>" + type +
				"</TipPoliceOsiguranja><StatusPolice>Aktivna</StatusPolice><Od>20260101</Od><Do>20271231</Do><Osiguravatelj>HZZO</Osiguravatelj></Polica>";
		}

		[Fact]
		public void PrescriptionsByPatient()
		{
			SoapInit();
			CezihPrescription("RP-PATIENT-1", "300000001");
			XmlElement response = Soap("GetPrescByPatient", "mbo", Mbo, "cashRegister", 1, "patientCode", "300000001", "patientCodeType", 1);
			Assert.Equal("0", Text(response, "GetPrescByPatientResult"));
			// The requestId returned in the response is the key to the prescription row written
			// for this patient.
			Assert.Equal("RP-PATIENT-1", Sql("SELECT PrescriptionCode FROM G1Prescription WHERE RequestId = '" + Text(response, "requestId") + "'"));

			CezihPrescription("RP-PATIENT-2", "300000002");
			string requestId, error;
			IntegrationComponent com = ComInit();
			// The card belongs to Mbo, so asking as 987654321 is refused; Connect then restores
			// the VPN for the retry.
			Assert.Equal(-1, com.GetPrescByPatient("987654321", 1, "300000002", 1, out requestId, out error));
			Assert.StartsWith("Greška:Kartica u čitaču je promijenjena.", error);
			Connect();
			Assert.Equal(0, com.GetPrescByPatient(Mbo, 1, "300000002", 1, out requestId, out error));
			// The row for the COM request is awaited rather than read once.
			Assert.Equal("RP-PATIENT-2", WaitFor("SELECT PrescriptionCode FROM G1Prescription WHERE RequestId = '" + requestId + "'"));
		}

		[Fact]
		public void TakeoverOnce()
		{
			SoapInit();
			string id = Prescription("RP-TAKE-1");
			// Guid.Parse throws unless the first takeover returns an identifier.
			Guid.Parse(Text(Soap("TakeoverPresc", "g1PrescriptionId", id), "TakeoverPrescResult"));
			Assert.Equal("Greška:Recept RP-TAKE-1 je već preuzet.", Text(Soap("TakeoverPresc", "g1PrescriptionId", id), "TakeoverPrescResult"));
			// After the refused repeat, the prescription stays marked as taken over.
			Assert.Equal(1, Sql("SELECT TakeOverStatus FROM G1Prescription WHERE G1PrescriptionId = '" + id + "'"));

			IntegrationComponent com = ComInit();
			id = Prescription("RP-TAKE-2");
			string takeoverId, error;
			com.DisconnectVPN();
			// With the VPN down, COM returns 1 and the VPN error instead of sending.
			Assert.Equal(1, com.TakeoverPresc(id, out takeoverId, out error));
			Assert.Equal("Greška:Nije uspostavljena VPN konekcija.", error);
			Connect();
			Assert.Equal(0, com.TakeoverPresc(id, out takeoverId, out error));
			Assert.Equal("atcAppAck", WaitFor("SELECT AckCode FROM G1PrescTakeover WHERE TakeoverId = '" + takeoverId + "'"));
			Assert.Equal(1, WaitFor("SELECT TakeOverStatus FROM G1Prescription WHERE TakeOverStatus = 1 AND G1PrescriptionId = '" + id + "'"));
			// A second COM takeover still returns 0, but the refusal is recorded in the new
			// takeover row.
			Assert.Equal(0, com.TakeoverPresc(id, out takeoverId, out error));
			// NULLIF turns an empty description into NULL, so the query returns a value only once
			// the refusal text is written.
			Assert.Equal("Recept RP-TAKE-2 je već preuzet.", WaitFor("SELECT NULLIF(ErrorDescription, '') FROM G1PrescTakeover WHERE TakeoverId = '" + takeoverId + "'"));
		}

		// CEZIH's acknowledgement of the answer arrives through the agent's event, which then sends the report.
		[Fact]
		public void DispensingAnswer()
		{
			SoapInit();
			string id = Prescription("RP-RESULT-1");
			// SendResult returns the new result's id, which keys both the row and the logged
			// response file.
			string resultId = Text(Soap("SendResult", "g1PrescriptionId", id, "comment", "", "answer", "presc_result_ok", "atc", "N02BE01", "qty", 2), "SendResultResult");
			Assert.Equal("100001 RP-RESULT-1", Sql("SELECT Aid || ' ' || PrescriptionCode FROM G1PrescResult WHERE MessageId IS NOT NULL AND ResultId = '" + resultId + "'"));
			XmlDocument answer = Logged(WebLog, "SendPrescriptionHRVResponse_" + resultId + ".xml");
			// Each of the four elements must occur exactly once. The answer code is upper-cased,
			// and qty 2 is written as "2.00" with unit "kom".
			Assert.Equal(new[] { "PRESC_RESULT_OK", "N02BE01", "2.00", "kom" }, new[] { "InformacijaOIzdavanjuLijeka", "SifraLijekaSupstance", "Kolicina", "Jedinica" }.Select(e => Texts(answer, e).Single()));
			Assert.Equal(resultId, Acknowledged(id, "Result"));
			// Once the answer is acknowledged, sending it again returns the same result id.
			Assert.Equal(resultId, Text(Soap("SendResult", "g1PrescriptionId", id, "comment", "", "answer", "presc_result_ok", "atc", "N02BE01", "qty", 2), "SendResultResult"));
			Acknowledged(id, "Report");
			// Passing the prescription code instead of its id is refused.
			Assert.StartsWith("Greška:", Text(Soap("SendResult", "g1PrescriptionId", "RP-RESULT-1", "comment", "", "answer", "presc_result_ok", "atc", "N02BE01", "qty", 2), "SendResultResult"));

			IntegrationComponent com = ComInit();
			id = Prescription("RP-RESULT-2");
			Assert.StartsWith("Greška:", com.SendResult("RP-RESULT-2", "", "presc_result_ok", "N02BE01", 1));
			// the smart-card service stopped
			Process.Start("bash", "-c 'pkill -x pcscd; while pgrep -x pcscd >/dev/null; do sleep 0.1; done'").WaitForExit();
			try
			{
				// With pcscd stopped, the error names this computer's host name as having no card
				// reader.
				Assert.Equal("Greška:Na računalu " + Dns.GetHostName() + " nije instaliran čitač smart kartica.", com.SendResult(id, "", "presc_result_ok", "N02BE01", 1));
			}
			finally
			{
				// pcscd is restarted in finally, so later tests still have the readers.
				Process.Start("pcscd").WaitForExit();
			}
			string error;
			// This waits up to 100 × 100 ms, about ten seconds, for the reader to answer again;
			// giving up just lets the next call fail.
			for (int i = 0; i < 100 && !SmartCard.CheckCardReader("Virtual PCD 00 00", out error); i++) System.Threading.Thread.Sleep(100);
			resultId = com.SendResult(id, "", "presc_result_ok", "N02BE01", 1);
			Assert.Equal("RP-RESULT-2", WaitFor("SELECT PrescriptionCode FROM G1PrescResult WHERE MessageId IS NOT NULL AND ResultId = '" + resultId + "'"));
			Assert.Equal(resultId, Acknowledged(id, "Result"));
			Assert.Equal(resultId, com.SendResult(id, "", "presc_result_ok", "N02BE01", 1));
			Acknowledged(id, "Report");
		}

		// The report goes once the answer is acknowledged, with what the pharmacy charged; CEZIH's response through the event.
		[Fact]
		public void Report()
		{
			SoapInit();
			string id = Prescription("RP-REPORT-1");
			// Price 20, additional payment 5, point amount 1 and debit 14 are sent for an HZZO
			// prescription.
			object[] report = { "g1PrescriptionId", id, "prescType", "HZZO", "comment", "", "hzzoPrice", 20, "addPayment", 5, "hzzoPointAmount", 1, "hzzoDebit", 14 };
			// A report is refused while the answer has not been sent, and the error names
			// SendResultStatus 0.
			Assert.StartsWith("Greška:System.Exception: U tablici G1Prescription SendResultStatus: 0", Text(Soap("SendReport", report), "SendReportResult"));
			Soap("SendResult", "g1PrescriptionId", id, "comment", "", "answer", "presc_result_ok", "atc", "N02BE01", "qty", 2);
			string reportId = Acknowledged(id, "Report");
			// Once the report is acknowledged, repeating SendReport returns its id.
			Assert.Equal(reportId, Text(Soap("SendReport", report), "SendReportResult"));
			Assert.Equal("atcAppAck", Sql("SELECT AckCode FROM G1PrescReport WHERE MessageId IS NOT NULL AND ReportId = '" + reportId + "'"));
			XmlDocument xml = Logged(WebLog, "Report_" + reportId + ".xml");
			Assert.Equal(new[] { "1", "3", "4", "5" }, Texts(xml, "VrstaFinancijskogPodatka"));
			// The four amounts pair with kinds 1, 3, 4 and 5. The 15.00 under kind 3 equals price
			// minus additional payment, 20 − 5.
			Assert.Equal(new[] { "20.00", "15.00", "1.00", "14.00" }, Texts(xml, "Iznos"));

			IntegrationComponent com = ComInit();
			id = Prescription("RP-REPORT-2");
			// The COM path must refuse an unsent answer with the same message.
			Assert.StartsWith("Greška:System.Exception: U tablici G1Prescription SendResultStatus: 0", com.SendReport(id, "HZZO", "", 20, 5, 1, 14));
			com.SendResult(id, "", "presc_result_ok", "N02BE01", 1);
			reportId = Acknowledged(id, "Report");
			Assert.Equal(reportId, com.SendReport(id, "HZZO", "", 20, 5, 1, 14));
			Assert.Equal("atcAppAck", Sql("SELECT AckCode FROM G1PrescReport WHERE MessageId IS NOT NULL AND ReportId = '" + reportId + "'"));
		}

		[Fact]
		public void Storno()
		{
			SoapInit();
			string id = Prescription("RP-STORNO-1");
			// The prescription code is not accepted where the id is expected.
			Assert.StartsWith("Greška:", Text(Soap("CancelPresc", "g1PrescriptionId", "RP-STORNO-1", "docType", 0), "CancelPrescResult"));
			// For docType 0, cancelling requires CEZIH to have acknowledged the answer first.
			Assert.Equal("Za recept nije primljen \"rezultat odgovora na recept\" od sustava Cezih. Brisanje nije moguće.",
				Text(Soap("CancelPresc", "g1PrescriptionId", id, "docType", 0), "CancelPrescResult"));
			Soap("SendResult", "g1PrescriptionId", id, "comment", "", "answer", "presc_result_ok", "atc", "N02BE01", "qty", 2);
			Acknowledged(id, "Result");
			string cancelId = Text(Soap("CancelPresc", "g1PrescriptionId", id, "docType", 0), "CancelPrescResult");
			Assert.Equal("atcAppAck", WaitFor("SELECT AckCode FROM G1PrescCancel WHERE MessageId IS NOT NULL AND DocType = 0 AND CancelId = '" + cancelId + "'"));
			// A docType 0 cancellation refers to the answer message, OdgovorNaReceptHRV.
			Assert.Equal("OdgovorNaReceptHRV", Texts(Logged(WebLog, "Cancel_" + cancelId + ".xml"), "TipPoruke").Single());
			// an answer that another pharmacist's card sent
			Sql("INSERT INTO Users VALUES ('987654321', 'Marko Horvat', 'HZ9876'); UPDATE G1PrescResult SET Mbo = '987654321' WHERE G1PrescriptionId = '" + id + "'");
			// Cancellation is allowed only with the card of the user recorded on the answer, and
			// that user's name and MBO come from Users.
			Assert.Equal("Greška:Storniranje je dozvoljeno samo s karticom korisnika: Marko Horvat, MBO: 987654321",
				Text(Soap("CancelPresc", "g1PrescriptionId", id, "docType", 0), "CancelPrescResult"));

			IntegrationComponent com = ComInit();
			id = Prescription("RP-STORNO-2");
			Assert.StartsWith("Greška:", com.CancelPresc("RP-STORNO-2", 1));
			// For docType 1, cancelling requires the report's acknowledgement instead.
			Assert.Equal("Za recept nije primljen \"odgovor na report\" od sustava Cezih. Brisanje nije moguće.", com.CancelPresc(id, 1));
			com.SendResult(id, "", "presc_result_ok", "N02BE01", 1);
			Acknowledged(id, "Report");
			cancelId = com.CancelPresc(id, 1);
			Assert.Equal("atcAppAck", WaitFor("SELECT AckCode FROM G1PrescCancel WHERE MessageId IS NOT NULL AND DocType = 1 AND CancelId = '" + cancelId + "'"));
			// The COM path logs under the test process's base directory, not under WebLog.
			XmlDocument storno = Logged(AppDomain.CurrentDomain.BaseDirectory, "Cancel_" + cancelId + ".xml");
			Assert.Equal("ReceptHRVReport", Texts(storno, "TipPoruke").Single());
			// The cancellation must identify the report by the MessageId stored for it.
			Assert.Equal(Sql("SELECT MessageId FROM G1PrescReport WHERE G1PrescriptionId = '" + id + "'"), Texts(storno, "IdentifikatorPoruke").Single());
			Sql("UPDATE G1PrescReport SET Mbo = '987654321' WHERE G1PrescriptionId = '" + id + "'");
			// Reassigning the report to another MBO blocks cancellation with this card, just as
			// for the answer.
			Assert.StartsWith("Greška:Storniranje je dozvoljeno samo s karticom korisnika: Marko Horvat", com.CancelPresc(id, 1));
		}
	}
}
