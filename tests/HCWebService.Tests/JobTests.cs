using System;
using System.Linq;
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
			IntegrationComponent com = new IntegrationComponent();
			Assert.Matches(version, com.GetHCAgentComVersion());
			Assert.Matches(version, com.GetHCAgentVersion());
		}

		[Fact]
		public void SmartCardReaders()
		{
			XmlDocument readers = new XmlDocument();
			readers.LoadXml(Text(Soap("ListSmartCardReaders"), "ListSmartCardReadersResult"));
			Assert.Equal(new[] { "Virtual PCD 00 00", "Virtual PCD 00 01" }, Texts(readers, "SmartCardReader"));
			Assert.Equal(readers.InnerXml, new IntegrationComponent().ListSmartCardReaders());
		}

		[Fact]
		public void Certificates()
		{
			XmlElement response = Soap("ListCertificates", "connStr", ConnStr);
			Assert.Equal("true", Text(response, "ListCertificatesResult"));
			Assert.Contains("<ListCertificates", Text(response, "xmlDoc"));
			string xmlDoc, error;
			Assert.True(new IntegrationComponent().ListCertificates("Provider=sqloledb;" + ConnStr, out xmlDoc, out error), error);
			Assert.Contains("<ListCertificates", xmlDoc);
		}

		[Fact]
		public void CopyCertificatesToLocalMachine()
		{
			Assert.Equal("true", Text(Soap("CopyCertificatesToLMUpdateVPNConnections"), "CopyCertificatesToLMUpdateVPNConnectionsResult"));
			string error;
			Assert.True(new IntegrationComponent().CopyCertificatesToLMUpdateVPNConnections(Mbo, out error), error);
		}

		[Fact]
		public void VpnDisconnectConnectAndProfiles()
		{
			SoapInit();
			IntegrationComponent com = new IntegrationComponent();
			Assert.Equal("true", Text(Soap("DisconnectVPN"), "DisconnectVPNResult"));
			Assert.False(com.VPNConnected());
			Assert.Equal("Greška:Nije uspostavljena VPN konekcija.", Text(Soap("TakeoverPresc", "g1PrescriptionId", Guid.NewGuid()), "TakeoverPrescResult"));

			string error;
			VPN.ConnectVPN("Nepostojeći profil", out error);
			Assert.False(com.VPNConnected());
			Connect();
			Assert.True(com.VPNConnected());

			Assert.Equal("", com.DisconnectVPN());
			Assert.False(com.VPNConnected());
			Assert.Equal("true", Text(Soap("ConnectVPN"), "ConnectVPNResult"));
			Assert.True(com.VPNConnected());
			Assert.Contains("<ListVPNConnections", Text(Soap("GetActiveVPNConnection"), "xmlDoc"));
			Assert.Equal("true", Text(Soap("CreateVPNConnection"), "CreateVPNConnectionResult"));
			Assert.True(com.CreateVPNConnection(out error), error);
		}

		[Fact]
		public void SignInStopsAtTheCardCheck()
		{
			Sql("DELETE FROM Users");
			XmlElement response = Soap("HCInitParameters", "connStr", ConnStr, "mbo", Mbo, "pin", Pin);
			Assert.Equal("1", Text(response, "HCInitParametersResult"));
			Assert.Equal("Greška:Ne postoji HzzoUserCode za MBO: " + Mbo, Text(response, "error"));

			Sql("INSERT INTO Users VALUES ('" + Mbo + "', 'Ana Kovač', 'HZ1234'); UPDATE ComputersOnLan SET G1SmartCardReader = 'Virtual PCD 00 01'");
			IntegrationComponent com = new IntegrationComponent();
			string error;
			Assert.Equal(1, com.HCInitParameters(ConnStr, Mbo, Pin, out error));
			Assert.StartsWith("Greška:Smart kartica nije u čitaču. ", error);

			Sql("UPDATE ComputersOnLan SET G1SmartCardReader = 'Virtual PCD 00 00'");
			Assert.Equal(-1, com.HCInitParameters(ConnStr, Mbo, Pin, out error));
			Assert.StartsWith("Greška:Kartica u čitaču je promijenjena.", error);
			Assert.False(com.VPNConnected());
		}

		[Fact]
		public void InsuranceStatusFromHzzo()
		{
			SoapInit();
			foreach (string patient in new[] { "100000001", "100000002", "100000003" })
				Assert.Equal("0", Text(Soap("GetPatientPolicyStatusHzzo", "patientCode", patient), "GetPatientPolicyStatusHzzoResult"));
			Assert.Equal("10000000101 Aktivna D-100000001 Aktivna", Sql("SELECT concat_ws(' ', InsuranceNo, InsuranceStatus, AddInsNo, AddInsStatus) FROM G1PatientInsuranceDetails WHERE PatientCode = '100000001'"));
			Assert.Equal("Istekla Istekla", Sql("SELECT concat_ws(' ', NULLIF(InsuranceNo, ''), InsuranceStatus, NULLIF(AddInsNo, ''), AddInsStatus) FROM G1PatientInsuranceDetails WHERE PatientCode = '100000002'"));
			Assert.Equal("Nepoznato Nepoznato", Sql("SELECT concat_ws(' ', InsuranceStatus, AddInsStatus) FROM G1PatientInsuranceDetails WHERE PatientCode = '100000003'"));

			string error;
			Assert.Equal(0, ComInit().UpdatePatientPolicyStatusHzzo("100000002", out error));
			Assert.Equal(1, Convert.ToInt32(Sql("SELECT ResponseStatus FROM G1PatientInsuranceDetails WHERE PatientCode = '100000002' AND InsuranceStatus = 'Istekla'")));
		}

		[Fact]
		public void TakeoverOnce()
		{
			SoapInit();
			string id = Prescription("RP-TAKE-1");
			Guid.Parse(Text(Soap("TakeoverPresc", "g1PrescriptionId", id), "TakeoverPrescResult"));
			Assert.Equal("Greška:Recept RP-TAKE-1 je već preuzet.", Text(Soap("TakeoverPresc", "g1PrescriptionId", id), "TakeoverPrescResult"));
			Assert.Equal(1, Sql("SELECT TakeOverStatus FROM G1Prescription WHERE G1PrescriptionId = '" + id + "'"));

			IntegrationComponent com = ComInit();
			id = Prescription("RP-TAKE-2");
			string takeoverId, error;
			Assert.Equal(0, com.TakeoverPresc(id, out takeoverId, out error));
			Assert.Equal("atcAppAck", WaitFor("SELECT AckCode FROM G1PrescTakeover WHERE TakeoverId = '" + takeoverId + "'"));
			Assert.Equal(1, WaitFor("SELECT TakeOverStatus FROM G1Prescription WHERE TakeOverStatus = 1 AND G1PrescriptionId = '" + id + "'"));
			Assert.Equal(0, com.TakeoverPresc(id, out takeoverId, out error));
			Assert.Equal("Recept RP-TAKE-2 je već preuzet.", WaitFor("SELECT NULLIF(ErrorDescription, '') FROM G1PrescTakeover WHERE TakeoverId = '" + takeoverId + "'"));
		}

		[Fact]
		public void DispensingAnswer()
		{
			SoapInit();
			string id = Prescription("RP-RESULT-1");
			string resultId = Text(Soap("SendResult", "g1PrescriptionId", id, "comment", "", "answer", "presc_result_ok", "atc", "N02BE01", "qty", 2), "SendResultResult");
			Assert.Equal("100001 RP-RESULT-1", Sql("SELECT Aid || ' ' || PrescriptionCode FROM G1PrescResult WHERE MessageId IS NOT NULL AND ResultId = '" + resultId + "'"));
			XmlDocument answer = Logged(WebLog, "SendPrescriptionHRVResponse_" + resultId + ".xml");
			Assert.Equal(new[] { "PRESC_RESULT_OK", "N02BE01", "2.00", "kom" }, new[] { "InformacijaOIzdavanjuLijeka", "SifraLijekaSupstance", "Kolicina", "Jedinica" }.Select(e => Texts(answer, e).Single()));
			Confirmed(id, "Result");
			Assert.Equal(resultId, Text(Soap("SendResult", "g1PrescriptionId", id, "comment", "", "answer", "presc_result_ok", "atc", "N02BE01", "qty", 2), "SendResultResult"));

			IntegrationComponent com = ComInit();
			id = Prescription("RP-RESULT-2");
			resultId = com.SendResult(id, "", "presc_result_ok", "N02BE01", 1);
			Assert.Equal("RP-RESULT-2", WaitFor("SELECT PrescriptionCode FROM G1PrescResult WHERE MessageId IS NOT NULL AND ResultId = '" + resultId + "'"));
			Confirmed(id, "Result");
			Assert.Equal(resultId, com.SendResult(id, "", "presc_result_ok", "N02BE01", 1));
		}

		[Fact]
		public void Report()
		{
			SoapInit();
			string id = Prescription("RP-REPORT-1");
			object[] report = { "g1PrescriptionId", id, "prescType", "HZZO", "comment", "", "hzzoPrice", 20, "addPayment", 5, "hzzoPointAmount", 1, "hzzoDebit", 14 };
			Soap("SendResult", "g1PrescriptionId", id, "comment", "", "answer", "presc_result_ok", "atc", "N02BE01", "qty", 2);
			Assert.Equal("", Text(Soap("SendReport", report), "SendReportResult"));
			Confirmed(id, "Result");
			string reportId = Text(Soap("SendReport", report), "SendReportResult");
			Assert.Equal(1L, Sql("SELECT count(*) FROM G1PrescReport WHERE MessageId IS NOT NULL AND ReportId = '" + reportId + "'"));
			XmlDocument xml = Logged(WebLog, "Report_" + reportId + ".xml");
			Assert.Equal(new[] { "1", "3", "4", "5" }, Texts(xml, "VrstaFinancijskogPodatka"));
			Assert.Equal(new[] { "20.00", "15.00", "1.00", "14.00" }, Texts(xml, "Iznos"));

			IntegrationComponent com = ComInit();
			id = Prescription("RP-REPORT-2");
			com.SendResult(id, "", "presc_result_ok", "N02BE01", 1);
			WaitFor("SELECT MessageId FROM G1PrescResult WHERE G1PrescriptionId = '" + id + "'");
			Assert.Equal("", com.SendReport(id, "HZZO", "", 20, 5, 1, 14));
			Confirmed(id, "Result");
			reportId = com.SendReport(id, "HZZO", "", 20, 5, 1, 14);
			WaitFor("SELECT MessageId FROM G1PrescReport WHERE ReportId = '" + reportId + "'");
		}

		[Fact]
		public void Storno()
		{
			SoapInit();
			string id = Prescription("RP-STORNO-1");
			Soap("SendResult", "g1PrescriptionId", id, "comment", "", "answer", "presc_result_ok", "atc", "N02BE01", "qty", 2);
			Assert.Equal("Za recept nije primljen \"rezultat odgovora na recept\" od sustava Cezih. Brisanje nije moguće.",
				Text(Soap("CancelPresc", "g1PrescriptionId", id, "docType", 0), "CancelPrescResult"));
			Confirmed(id, "Result");
			string cancelId = Text(Soap("CancelPresc", "g1PrescriptionId", id, "docType", 0), "CancelPrescResult");
			Assert.Equal(1L, Sql("SELECT count(*) FROM G1PrescCancel WHERE MessageId IS NOT NULL AND DocType = 0 AND CancelId = '" + cancelId + "'"));
			Assert.Equal("OdgovorNaReceptHRV", Texts(Logged(WebLog, "Cancel_" + cancelId + ".xml"), "TipPoruke").Single());
			Confirmed(id, "Result", Mbo);
			Assert.Equal("Greška:Storniranje je dozvoljeno samo s karticom korisnika: Ana Kovač, MBO: " + Mbo,
				Text(Soap("CancelPresc", "g1PrescriptionId", id, "docType", 0), "CancelPrescResult"));

			IntegrationComponent com = ComInit();
			id = Prescription("RP-STORNO-2");
			com.SendResult(id, "", "presc_result_ok", "N02BE01", 1);
			WaitFor("SELECT MessageId FROM G1PrescResult WHERE G1PrescriptionId = '" + id + "'");
			Confirmed(id, "Result");
			Assert.Equal("Za recept nije primljen \"odgovor na report\" od sustava Cezih. Brisanje nije moguće.", com.CancelPresc(id, 1));
			com.SendReport(id, "HZZO", "", 20, 5, 1, 14);
			WaitFor("SELECT MessageId FROM G1PrescReport WHERE G1PrescriptionId = '" + id + "'");
			Confirmed(id, "Report");
			cancelId = com.CancelPresc(id, 1);
			WaitFor("SELECT MessageId FROM G1PrescCancel WHERE DocType = 1 AND CancelId = '" + cancelId + "'");
			XmlDocument storno = Logged(AppDomain.CurrentDomain.BaseDirectory, "Cancel_" + cancelId + ".xml");
			Assert.Equal("ReceptHRVReport", Texts(storno, "TipPoruke").Single());
			Assert.Equal(Sql("SELECT MessageId FROM G1PrescReport WHERE G1PrescriptionId = '" + id + "'"), Texts(storno, "IdentifikatorPoruke").Single());
			Confirmed(id, "Report", Mbo);
			Assert.StartsWith("Greška:Storniranje je dozvoljeno samo s karticom korisnika: Ana Kovač", com.CancelPresc(id, 1));
		}
	}
}
