<%@ WebService Language="C#" Class="Hzzo.osiginfo" %>
// STAND-IN: HZZO's osiginfo web service (a server outside, which can't be had here). It answers osigInfoForPharmacy in the
// contract of the project's proxy (HCWebService/Web References/hzzoWebService/Reference.cs) from its own data file, insured.xml:
// the active basic (osnovno) policies and the supplementary (dopunsko) policy of an insured person (MBO). A person with no
// active policy gets an answer with none; an MBO it doesn't know gets a SOAP fault.
using System;
using System.Linq;
using System.Web.Services;
using System.Web.Services.Protocols;
using System.Xml;
using System.Xml.Serialization;

namespace Hzzo
{
	[WebService(Namespace = "http://www.hzzo-net.hr/osiginfo")]
	[WebServiceBinding(Name = "osiginfoSoap", Namespace = "http://www.hzzo-net.hr/osiginfo")]
	public class osiginfo : WebService
	{
		[WebMethod]
		[SoapDocumentMethod("http://www.hzzo-net.hr/osiginfo/osigInfoForPharmacy", Binding = "osiginfoSoap")]
		[return: XmlElement("osigInfoForPharmacyOutput")]
		public OsigInfo osigInfoForPharmacy(object MBO)
		{
			string mbo = Convert.ToString(MBO);
			XmlDocument data = new XmlDocument();
			data.Load(Server.MapPath("insured.xml"));
			XmlElement person = data.DocumentElement.ChildNodes.OfType<XmlElement>().FirstOrDefault(e => e.GetAttribute("MBO") == mbo);
			if (person == null)
				throw new SoapException("Osigurana osoba s MBO " + mbo + " nije poznata.", SoapException.ClientFaultCode);

			OsigInfo output = new OsigInfo { MBOsiguraneOsobe = mbo };
			XmlElement[] basic = person.GetElementsByTagName("Osnovno").OfType<XmlElement>().ToArray();
			if (basic.Length > 0) output.AktivnaPolicaOsnovno = basic.Select(e => new Polica { Broj = e.InnerText }).ToArray();
			XmlNode supplementary = person.GetElementsByTagName("Dopunsko").Item(0);
			if (supplementary != null) output.AktivnaPolicaDopunsko = new Polica { Broj = supplementary.InnerText };
			return output;
		}
	}

	[XmlType(Namespace = "http://www.hzzo-net.hr/osiginfo")]
	public class OsigInfo
	{
		public string MBOsiguraneOsobe;
		[XmlElement("AktivnaPolicaOsnovno")]
		public Polica[] AktivnaPolicaOsnovno;
		public Polica AktivnaPolicaDopunsko;
	}

	[XmlType(Namespace = "http://www.hzzo-net.hr/osiginfo")]
	public class Polica
	{
		public string Broj;
	}
}
