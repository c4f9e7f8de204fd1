/*
 * Sets up a shared starting state for integration tests of the agent, and gives them helpers to
 * drive it and check what it did. The constructor clears and reseeds the database, writes a VPN
 * profile and connects. xUnit builds a new instance for each test, so every test in a derived
 * class starts from the same rows. Tests then sign in through SOAP to the hosted web service
 * (`Soap`) or the in-process COM component (`ComInit`). They seed prescriptions both as XML files
 * under `CezihData` and as database rows, poll with `WaitFor` for rows the agent writes later, and
 * read the agent's logged XML with `Logged` and `Texts`. Parallel runs are switched off because
 * all tests share one database, one VPN profile and process environment variables.
 */
using System;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Net;
using System.Security;
using System.Text;
using System.Threading;
using System.Xml;
using Npgsql;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace HCWebService.Tests
{
	// The pharmacy's state for each test: the database anew with the pharmacy's parameters, this computer (card in
	// "Virtual PCD 00 00") and its user, and the VPN tunnel up. The services, and the card's certificate, are those that
	// scripts/start.sh starts and registers.
	public abstract class Pharmacy
	{
		/// <summary>
		/// This string is handed to the agent's `HCInitParameters`. `Sql` opens its own connection
		/// with a differently keyed string to the same database.
		/// </summary>
		public const string ConnStr = "Data Source=127.0.0.1;Initial Catalog=ljekarna;User Id=ljekarna;Password=ljekarna";
		public const string Mbo = "123456789";
		public const string Pin = "1234";
		public const string Profile = "Ljekarna";
		private const string Ns = "http://healthcare.cynonia.hr/";
		/// <summary>
		/// Defaults to 8080 unless `HC_PORT` is set. It is used both for the web service URL and
		/// for the insurance URL written into `Parameter`, so both calls go to the same local host.
		/// </summary>
		private static readonly string Port = Environment.GetEnvironmentVariable("HC_PORT") ?? "8080";
		/// <summary>
		/// Climbs five folders up from the test binaries to the repository root. `WebLog` and the
		/// default `CezihData` are built from it.
		/// </summary>
		protected static readonly string Root = Path.GetFullPath(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "../../../../.."));
		protected static readonly string CezihData = Environment.GetEnvironmentVariable("CEZIH_DATA") ?? Path.Combine(Root, "run/cezih");

		protected Pharmacy()
		{
			// Puts the chosen folder, from the environment or the default, into this process's
			// `CEZIH_DATA`, so it matches where the helpers write prescriptions.
			Environment.SetEnvironmentVariable("CEZIH_DATA", CezihData);
			// One `TRUNCATE` empties every listed table before the inserts, so only these rows
			// exist when a test starts. `ComputersOnLan` ties this host's name to the card reader
			// and to the value `1.2.3.4.100001`, whose last segment reappears in the agent's
			// identifiers.
			Sql("TRUNCATE Parameter, Parameters, Users, ComputersOnLan, G1Prescription, G1RequestByPatient, G1PrescReissue, G1PrescTakeover, " +
				"G1PrescResult, G1PrescReport, G1PrescCancel, G1PatientPolicyStatus, G1PatientInsuranceDetails, G1TimeLog;" +
				"INSERT INTO Parameter VALUES ('EPrescriptionCezihURL', 'cezih.example'), ('EPrescriptionInsuranceHZZO', '1'), ('G1LogXMLMessage', '1'), " +
				"('G1TimeLog', '1'), ('EPrescriptionInsuranceHZZOURL', 'http://127.0.0.1:" + Port + "/osiginfo-2/osiginfo.asmx');" +
				"INSERT INTO Parameters VALUES ('1234567', 'Ljekarna Centar', 'Zagreb', 'Ilica 1');" +
				"INSERT INTO Users VALUES ('" + Mbo + "', 'Ana Kovač', 'HZ1234');" +
				"INSERT INTO ComputersOnLan VALUES ('" + Dns.GetHostName() + "', 'Virtual PCD 00 00', '1.2.3.4.100001')");
			// The profile folder is found under the VPN client's install path, read from the
			// `LocalMachine` registry.
			string profiles = Path.Combine(Microsoft.Win32.Registry.LocalMachine.OpenSubKey("SOFTWARE\\Cisco Systems\\VPN Client").GetValue("InstallPath").ToString(), "Profiles");
			// Each MBO character is written as two lowercase hex digits of its code, so "123"
			// would become "313233".
			File.WriteAllText(Path.Combine(profiles, Profile + ".pcf"), "[main]\nHost=pvpri.cezih.hr\nCertSubjectName=2.5.4.5=#1309" +
				string.Concat(Mbo.Select(c => ((int)c).ToString("x2"))) + ",cn=ana kovač cezih,c=hr\n");
			Connect();
		}

		protected static void Connect()
		{
			string error;
			// The test fails with the returned error text whenever `ConnectVPN` reports false.
			Assert.True(VPN.ConnectVPN(Profile, out error), error);
		}

		// The sign-in to CEZIH with the card (the first one of a process logs in, later ones check the PIN).
		protected static void SoapInit()
		{
			// The parameters alternate name and value, as `Soap` expects.
			XmlElement response = Soap("HCInitParameters", "connStr", ConnStr, "mbo", Mbo, "pin", Pin);
			// Sign-in counts as successful only when the result text is "0".
			Assert.Equal("0", Text(response, "HCInitParametersResult"));
		}

		protected static global::HCAgentCom.HCAgentCom.IntegrationComponent ComInit()
		{
			// Runs the same sign-in in-process through the COM class. The returned instance is
			// what tests then call `SendResult` and private builders on.
			global::HCAgentCom.HCAgentCom.IntegrationComponent com = new global::HCAgentCom.HCAgentCom.IntegrationComponent();
			string error;
			Assert.Equal(0, com.HCInitParameters(ConnStr, Mbo, Pin, out error));
			return com;
		}

		protected static object Sql(string sql)
		{
			// Opens a new connection for each call. `ExecuteScalar` gives the first column of the
			// first row: null when there is no row, `DBNull` when that column is null.
			using (NpgsqlConnection connection = new NpgsqlConnection("Host=127.0.0.1;Database=ljekarna;Username=ljekarna;Password=ljekarna"))
			{
				connection.Open();
				using (NpgsqlCommand command = new NpgsqlCommand(sql, connection))
					return command.ExecuteScalar();
			}
		}

		// A prescription that CEZIH keeps for a patient.
		protected static void CezihPrescription(string code, string patient)
		{
			// Removes any "taken" entry for this code so the prescription reads as not yet taken.
			Directory.CreateDirectory(Path.Combine(CezihData, "prescriptions"));
			File.Delete(Path.Combine(CezihData, "taken", code));
			// Writes a minimal prescription document holding only its identifier and the patient
			// number.
			File.WriteAllText(Path.Combine(CezihData, "prescriptions", code + ".xml"), "<ReceptHRV><IdentifikatorRecepta>" + code +
				"</IdentifikatorRecepta><Pacijent><IdentifikacijskiBroj>" + patient + "</IdentifikacijskiBroj></Pacijent></ReceptHRV>");
		}

		// A prescription that CEZIH keeps and that the pharmacy has fetched, with what the pharmacy charged for it.
		protected static string Prescription(string code)
		{
			// Every prescription seeded this way belongs to patient 100000001.
			CezihPrescription(code, "100000001");
			// Amounts seeded: `HzzoPrice` 20, `AddPayment` 5, `HzzoPointAmount` 1, `HzzoDebit` 14.
			// `RETURNING` gives back the new id as text.
			return Sql("INSERT INTO G1Prescription (PrescriptionCode, SerialNo, DrugType, Application, Unit, DoctorFirstName, DoctorLastName, DoctorCode, " +
				"DoctorFirmCode, PrescType, Note, HzzoPrice, AddPayment, HzzoPointAmount, HzzoDebit) VALUES ('" + code + "', 'S-1', 'LIJEK', '1x1', 'kom', " +
				"'Ivo', 'Ivić', 'D-1', 'F-1', 'HZZO', '', 20, 5, 1, 14) RETURNING G1PrescriptionId").ToString();
		}

		// CEZIH's acknowledgement of the answer (or report), saved through the agent's event: the answer's (report's) id.
		protected static string Acknowledged(string g1PrescriptionId, string kind)
		{
			// `kind` is spliced into column names, so "Result" selects `ResultId` from rows whose
			// `SendResultStatus` is 1.
			return WaitFor("SELECT " + kind + "Id::text FROM G1Prescription WHERE Send" + kind + "Status = 1 AND G1PrescriptionId = '" + g1PrescriptionId + "'").ToString();
		}

		protected static object WaitFor(string sql)
		{
			// Up to 100 tries, 100 ms apart, so roughly 10 seconds plus query time before giving
			// up.
			for (int i = 0; i < 100; i++)
			{
				object value = Sql(sql);
				// Both null (no row yet) and `DBNull` (column not yet filled) count as not ready.
				if (value != null && value != DBNull.Value) return value;
				Thread.Sleep(100);
			}
			// The timeout message is the query that never returned a value.
			throw new TimeoutException(sql);
		}

		// The XML message that LogXml wrote for a job.
		protected static XmlDocument Logged(string baseDirectory, string fileName)
		{
			XmlDocument doc = new XmlDocument();
			// Looks under `Log/Xml/<today as yyyy.MM.dd>` using the local date, so a test running
			// across midnight looks in the new day's folder.
			doc.Load(Path.Combine(baseDirectory, "Log", "Xml", DateTime.Now.ToString("yyyy.MM.dd"), fileName));
			return doc;
		}

		protected static string[] Texts(XmlDocument doc, string name)
		{
			// Matches the qualified name at any depth in document order. The array is empty when
			// there is no match, which tests rely on with `Single` and `Empty`.
			XmlNodeList list = doc.GetElementsByTagName(name);
			string[] texts = new string[list.Count];
			for (int i = 0; i < list.Count; i++) texts[i] = list[i].InnerText;
			return texts;
		}

		// A SOAP 1.1 call of the web service in its host, as the pharmacy application makes it; the response element.
		protected static XmlElement Soap(string method, params object[] namesAndValues)
		{
			StringBuilder body = new StringBuilder();
			// Takes pairs of name and value, so an odd count throws `IndexOutOfRangeException`.
			// Values are formatted with the invariant culture and escaped; names go in unescaped.
			for (int i = 0; i < namesAndValues.Length; i += 2)
				body.Append("<" + namesAndValues[i] + ">" + SecurityElement.Escape(Convert.ToString(namesAndValues[i + 1], CultureInfo.InvariantCulture)) +
					"</" + namesAndValues[i] + ">");
			using (WebClient client = new WebClient { Encoding = Encoding.UTF8 })
			{
				client.Headers["Content-Type"] = "text/xml; charset=utf-8";
				// `SOAPAction` is the namespace followed by the method name, wrapped in double
				// quotes.
				client.Headers["SOAPAction"] = "\"" + Ns + method + "\"";
				// `UploadString` posts the envelope and throws `WebException` if the service
				// answers with an HTTP error status.
				string response = client.UploadString("http://127.0.0.1:" + Port + "/HCWebService.asmx",
					"<?xml version=\"1.0\" encoding=\"utf-8\"?><soap:Envelope xmlns:soap=\"http://schemas.xmlsoap.org/soap/envelope/\"><soap:Body><" +
					method + " xmlns=\"" + Ns + "\">" + body + "</" + method + "></soap:Body></soap:Envelope>");
				XmlDocument doc = new XmlDocument();
				doc.LoadXml(response);
				// Returns the first `<method>Response` element in the service namespace, or null
				// if the response has none.
				return (XmlElement)doc.GetElementsByTagName(method + "Response", Ns)[0];
			}
		}

		protected static string Text(XmlElement response, string name)
		{
			// Looks up a direct child by local name in the service namespace.
			return response[name, Ns].InnerText;
		}

		protected static string WebLog
		{
			get { return Path.Combine(Root, "web"); }
		}
	}
}
