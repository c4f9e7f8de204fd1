//------------------------------------------------------------------------------
// Web reference na HZZO osiginfo servis (osigInfoForPharmacy): status osnovnog i dopunskog osiguranja osigurane osobe.
//------------------------------------------------------------------------------

namespace HCWebService.hzzoWebService {
    using System;
    using System.ComponentModel;
    using System.Web.Services;
    using System.Web.Services.Protocols;
    using System.Xml.Serialization;


    [System.Diagnostics.DebuggerStepThroughAttribute()]
    [System.ComponentModel.DesignerCategoryAttribute("code")]
    [System.Web.Services.WebServiceBindingAttribute(Name="osiginfoSoap", Namespace="http://www.hzzo-net.hr/osiginfo")]
    public partial class osiginfo : System.Web.Services.Protocols.SoapHttpClientProtocol {

        /// <summary>
        /// Callers can change Url after construction.
        /// </summary>
        public osiginfo() {
            this.Url = "https://servis.hzzo-net.hr/osiginfo-2";
        }

        /// <summary>
        /// Wrapped document-literal means MBO is sent inside an osigInfoForPharmacy element in the
        /// hzzo-net namespace, with this SOAPAction header.
        /// </summary>
        [System.Web.Services.Protocols.SoapDocumentMethodAttribute("http://www.hzzo-net.hr/osiginfo/osigInfoForPharmacy", RequestNamespace="http://www.hzzo-net.hr/osiginfo", ResponseNamespace="http://www.hzzo-net.hr/osiginfo", Use=System.Web.Services.Description.SoapBindingUse.Literal, ParameterStyle=System.Web.Services.Protocols.SoapParameterStyle.Wrapped)]
        [return: System.Xml.Serialization.XmlElementAttribute("osigInfoForPharmacyOutput")]
        public osigInfoForPharmacyResponseOsigInfoForPharmacyOutput osigInfoForPharmacy(object MBO) {
            // Invoke serializes the one argument, posts the request and deserializes the reply;
            // results[0] is the osigInfoForPharmacyOutput element.
            object[] results = this.Invoke("osigInfoForPharmacy", new object[] {
                        MBO});
            return ((osigInfoForPharmacyResponseOsigInfoForPharmacyOutput)(results[0]));
        }
    }

    [System.SerializableAttribute()]
    [System.Xml.Serialization.XmlTypeAttribute(AnonymousType=true, Namespace="http://www.hzzo-net.hr/osiginfo")]
    public partial class osigInfoForPharmacyResponseOsigInfoForPharmacyOutput {

        /// <summary>
        /// The insured person's MBO as echoed in the reply.
        /// </summary>
        private string mBOsiguraneOsobeField;

        /// <summary>
        /// The XmlElement attribute maps the array to repeated AktivnaPolicaOsnovno elements with
        /// no wrapper; the array is null when the reply has none.
        /// </summary>
        private osigInfoForPharmacyResponseOsigInfoForPharmacyOutputAktivnaPolicaOsnovno[] aktivnaPolicaOsnovnoField;

        /// <summary>
        /// Holds at most one supplementary policy; it is null when the element is absent.
        /// </summary>
        private osigInfoForPharmacyResponseOsigInfoForPharmacyOutputAktivnaPolicaDopunsko aktivnaPolicaDopunskoField;

        public string MBOsiguraneOsobe {
            get { return this.mBOsiguraneOsobeField; }
            set { this.mBOsiguraneOsobeField = value; }
        }

        [System.Xml.Serialization.XmlElementAttribute("AktivnaPolicaOsnovno")]
        public osigInfoForPharmacyResponseOsigInfoForPharmacyOutputAktivnaPolicaOsnovno[] AktivnaPolicaOsnovno {
            get { return this.aktivnaPolicaOsnovnoField; }
            set { this.aktivnaPolicaOsnovnoField = value; }
        }

        public osigInfoForPharmacyResponseOsigInfoForPharmacyOutputAktivnaPolicaDopunsko AktivnaPolicaDopunsko {
            get { return this.aktivnaPolicaDopunskoField; }
            set { this.aktivnaPolicaDopunskoField = value; }
        }
    }

    [System.SerializableAttribute()]
    [System.Xml.Serialization.XmlTypeAttribute(AnonymousType=true, Namespace="http://www.hzzo-net.hr/osiginfo")]
    public partial class osigInfoForPharmacyResponseOsigInfoForPharmacyOutputAktivnaPolicaOsnovno {

        /// <summary>
        /// Policy number of one active basic insurance policy.
        /// </summary>
        private string brojField;

        public string Broj {
            get { return this.brojField; }
            set { this.brojField = value; }
        }
    }

    [System.SerializableAttribute()]
    [System.Xml.Serialization.XmlTypeAttribute(AnonymousType=true, Namespace="http://www.hzzo-net.hr/osiginfo")]
    public partial class osigInfoForPharmacyResponseOsigInfoForPharmacyOutputAktivnaPolicaDopunsko {

        /// <summary>
        /// Policy number of the active supplementary insurance policy.
        /// </summary>
        private string brojField;

        public string Broj {
            get { return this.brojField; }
            set { this.brojField = value; }
        }
    }

    public partial class osigInfoForPharmacyCompletedEventArgs : System.ComponentModel.AsyncCompletedEventArgs {

        private object[] results;

        /// <summary>
        /// Event data for an asynchronous call, holding the same results array as the synchronous
        /// call.
        /// </summary>
        internal osigInfoForPharmacyCompletedEventArgs(object[] results, System.Exception exception, bool cancelled, object userState) :
                base(exception, cancelled, userState) {
            this.results = results;
        }

        public osigInfoForPharmacyResponseOsigInfoForPharmacyOutput Result {
            get {
                // Reading Result throws if the call failed or was cancelled, so handlers should
                // check Error or Cancelled first.
                this.RaiseExceptionIfNecessary();
                return ((osigInfoForPharmacyResponseOsigInfoForPharmacyOutput)(this.results[0]));
            }
        }
    }
}
