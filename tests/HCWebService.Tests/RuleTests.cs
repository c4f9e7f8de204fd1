/*
 * Tests the agent's helper functions, card PIN check and outgoing XML messages.
 * `GlobalFunctionsTests` covers character mapping, CEZIH date parsing and the UCAID format without
 * any setup. `SmartCardTests` checks the PIN against the card reader directly. `XmlMessageTests`
 * derives from `Pharmacy`, so each test gets a freshly seeded database and VPN. It signs in
 * through `ComInit`, seeds a prescription, triggers a send and then inspects the XML that the
 * agent logged, or checks that nothing was logged.
 */
using System;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Xml;
using HCAgentCom;
using Xunit;

namespace HCWebService.Tests
{
	public class GlobalFunctionsTests
	{
		[Fact]
		public void CroatianCharacters()
		{
			// Each substitute character maps to one Croatian letter, in the order given.
			Assert.Equal("ČčĆćĐđŠšŽž", GlobalFunctions.ConvertToHrChar("^~]}\\|[{@'"));
			Assert.Equal("ŠšŽžĆćČč", GlobalFunctions.ConvertToHrChar("©ą®ľÆæÈè"));
			// Characters with no mapping pass through unchanged.
			Assert.Equal("Ivić, Ana", GlobalFunctions.ConvertToHrChar("Ivi}, Ana"));
			// `Convert2UTF8` strips diacritics to plain ASCII letters; Đ and đ become D and d.
			Assert.Equal("SsZzCcCcDd", GlobalFunctions.Convert2UTF8("ŠšŽžĆćČčĐđ"));
		}

		[Fact]
		public void CezihDates()
		{
			// Both the T-separated form and the plain 14-digit form parse to the same moment.
			Assert.Equal(new DateTime(2026, 12, 10, 15, 30, 45), GlobalFunctions.ConvertToDateTime("20261210T153045"));
			Assert.Equal(new DateTime(2026, 12, 10, 15, 30, 45), GlobalFunctions.ConvertToDateTime("20261210153045"));
			Assert.Equal(new DateTime(2026, 12, 10), GlobalFunctions.ConvertToDate("20261210"));
			// Month 13 yields `DateTime.MinValue` rather than an exception, and so does February
			// 30 below.
			Assert.Equal(DateTime.MinValue, GlobalFunctions.ConvertToDateTime("20261310T153045"));
			Assert.Equal(DateTime.MinValue, GlobalFunctions.ConvertToDate("20260230"));
		}

		[Fact]
		public void UcaIdentifier()
		{
			// on a computer in Croatia's time zone: the milliseconds since the epoch are UTC's
			string zone = Environment.GetEnvironmentVariable("TZ");
			// Changing `TZ` and clearing the cache makes the local zone be re-read. The `finally`
			// block restores the old value, null included, even when an assertion fails.
			Environment.SetEnvironmentVariable("TZ", "Europe/Zagreb");
			TimeZoneInfo.ClearCachedData();
			try
			{
				string ucaid = GlobalFunctions.GetUCAID("1.2.3.4.100001");
				// The expected shape is "EDBO_", the last OID segment 100001, 12 hex digits, then
				// 8 hex digits.
				Assert.Matches("^EDBO_100001[0-9A-F]{12}[0-9A-F]{8}$", ucaid);
				double millis = (DateTime.UtcNow - new DateTime(1970, 1, 1)).TotalMilliseconds;
				// Characters 11–22 are milliseconds since the epoch in UTC, created at most 5
				// seconds before `millis` was taken.
				Assert.InRange(long.Parse(ucaid.Substring(11, 12), NumberStyles.HexNumber), millis - 5000, millis);
				// The last 8 hex digits are the local day of the year.
				Assert.Equal(DateTime.Now.DayOfYear, int.Parse(ucaid.Substring(23), NumberStyles.HexNumber));
			}
			finally
			{
				Environment.SetEnvironmentVariable("TZ", zone);
				TimeZoneInfo.ClearCachedData();
			}
		}
	}

	public class SmartCardTests
	{
		// The sign-in checks the PIN on the card (through the card's CSP) for a new user, against the signed-in user's PIN after that.
		[Fact]
		public void PinCheckedByTheCard()
		{
			// When the fourth argument is empty (first sign-in), the card checks the PIN; a wrong
			// PIN returns the error text, a right one returns an empty string.
			Assert.Equal("Greška:Pogrešan PIN.", SmartCard.CheckCardPin("0000", true, "", ""));
			Assert.Equal("", SmartCard.CheckCardPin(Pharmacy.Pin, true, "", ""));
			// Otherwise the PIN is compared with the fourth argument, so "0000" passes and the
			// card's real PIN fails.
			Assert.Equal("", SmartCard.CheckCardPin("0000", false, "", "0000"));
			Assert.Equal("Greška:Pogrešan PIN.", SmartCard.CheckCardPin(Pharmacy.Pin, false, "", "0000"));
		}
	}

	// The XML that the jobs send, as LogXml writes it when G1LogXMLMessage is "1".
	public class XmlMessageTests : Pharmacy
	{
		/// <summary>
		/// The COM component runs inside the test process, so its XML logs are looked for under the
		/// test binaries' folder.
		/// </summary>
		private static readonly string BaseDirectory = AppDomain.CurrentDomain.BaseDirectory;

		// The report that the acknowledged answer sends carries what the pharmacy charged, by the kind of prescription.
		[Fact]
		public void ReportFinancialKinds()
		{
			var com = ComInit();
			string id = Prescription("RP-XML-REPORT");
			// These rows should become amounts 20.50, 15.25 (20.5 − 5.25), 1.00 and 14.00, always
			// with two decimals, and the note "Račun" is sent as "Racun".
			Sql("UPDATE G1Prescription SET PrescType = 'HZZO_DOP', Note = 'Račun', HzzoPrice = 20.5, AddPayment = 5.25 WHERE G1PrescriptionId = '" + id + "'");
			com.SendResult(id, "", "presc_result_ok", "N02BE01", 1);
			// Waits until the report has a `MessageId`. The logged file is named
			// `Report_<ReportId>.xml`.
			XmlDocument report = Logged(BaseDirectory, "Report_" + WaitFor("SELECT ReportId FROM G1PrescReport WHERE MessageId IS NOT NULL AND G1PrescriptionId = '" + id + "'") + ".xml");
			Assert.Equal(new[] { "2", "3", "4", "5" }, Texts(report, "VrstaFinancijskogPodatka"));
			Assert.Equal(new[] { "20.50", "15.25", "1.00", "14.00" }, Texts(report, "Iznos"));
			Assert.Equal("Racun", Texts(report, "Napomena").Single());
			// The report refers to the answer as "100001" followed by its `ResultId`.
			Assert.Equal("100001" + Sql("SELECT ResultId FROM G1PrescResult WHERE G1PrescriptionId = '" + id + "'"), Texts(report, "IdentifikatorOdgovoraNaRecept").Single());

			id = Prescription("RP-XML-REPORT-ZZR");
			// For `HZZOZZR` the kinds change to 1, 3, 4, 6. The empty `Note` leaves out `Napomena`
			// entirely.
			Sql("UPDATE G1Prescription SET PrescType = 'HZZOZZR', AddPayment = 0, HzzoPointAmount = 0, HzzoDebit = 0 WHERE G1PrescriptionId = '" + id + "'");
			com.SendResult(id, "", "presc_result_ok", "N02BE01", 1);
			report = Logged(BaseDirectory, "Report_" + WaitFor("SELECT ReportId FROM G1PrescReport WHERE MessageId IS NOT NULL AND G1PrescriptionId = '" + id + "'") + ".xml");
			Assert.Equal(new[] { "1", "3", "4", "6" }, Texts(report, "VrstaFinancijskogPodatka"));
			Assert.Empty(Texts(report, "Napomena"));
		}

		[Fact]
		public void RefusedAnswerHasNoDispensedDrug()
		{
			var com = ComInit();
			// `SendResult` returns the answer's id, and that id names the logged file.
			string resultId = com.SendResult(Prescription("RP-XML-REFUSED"), "Nije izdano", "presc_result_not_issued", "N02BE01", 1);
			XmlDocument answer = Logged(BaseDirectory, "SendPrescriptionHRVResponse_" + resultId + ".xml");
			Assert.Equal("PRESC_RESULT_NOT_ISSUED", Texts(answer, "InformacijaOIzdavanjuLijeka").Single());
			// The identifier and serial number come from the seeded `G1Prescription` row.
			Assert.Equal(new[] { "RP-XML-REFUSED", "S-1" }, new[] { "IdentifikatorRecepta", "SerijskiBrojRecepta" }.Select(e => Texts(answer, e).Single()));
			Assert.Empty(Texts(answer, "PotvrdanOdgovor"));
		}

		[Fact]
		public void RetrieveRequestIdentification()
		{
			var com = ComInit();
			// Calls the private request builder by reflection. Arguments 3 and 4 are its out
			// parameters: the request XML and the error text used as the failure message.
			MethodInfo create = com.GetType().GetMethod("CreateXmlSendRetrievePrescriptionHRV", BindingFlags.NonPublic | BindingFlags.Instance);
			string[] kinds = { "MBOsiguraneOsobe", "BrojBolesnickogListaINO", "BrojPutovnice", "BrojEuropskeKarteZO", "HZZOBrojOsiguraneOsobe" };
			// The loop index is the identification type, so 0–4 must match the order of `kinds`.
			for (int type = 0; type < kinds.Length; type++)
			{
				Guid requestId = Guid.NewGuid();
				object[] arguments = { requestId, type, "100000001", null, null };
				Assert.True((bool)create.Invoke(com, arguments), (string)arguments[4]);
				XmlDocument request = new XmlDocument();
				request.LoadXml((string)arguments[3]);
				Assert.Equal(kinds[type], Texts(request, "TipIdentifikacije").Single());
				Assert.Equal("100001" + requestId, Texts(request, "IdentifikatorZahtjeva").Single());
			}
		}

		[Fact]
		public void NoXmlLogUnlessSwitchedOn()
		{
			var com = ComInit();
			// Logging is switched off after sign-in and before the send.
			Sql("UPDATE Parameter SET Value = '0' WHERE ParameterName = 'G1LogXMLMessage'");
			string resultId = com.SendResult(Prescription("RP-XML-OFF"), "", "presc_result_ok", "N02BE01", 1);
			// A 36-character id shows the send itself still succeeded; only the log file is
			// absent.
			Assert.Matches("^[0-9a-f-]{36}$", resultId);
			Assert.False(File.Exists(Path.Combine(BaseDirectory, "Log", "Xml", DateTime.Now.ToString("yyyy.MM.dd"), "SendPrescriptionHRVResponse_" + resultId + ".xml")));
		}
	}
}
