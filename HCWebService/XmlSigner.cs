/*
 * Produces an XML-DSig signature over one element of an XmlDocument, using the private key of a
 * certificate kept in a CSP key container. The constructor resolves the certificate name through
 * DecryptTo and caches the certificate, container name, key number, provider name and provider
 * type. SignXml later builds CspParameters from those cached fields and the PIN, so it depends on
 * the setter having succeeded. The result is a new document whose root is the Signature element;
 * the input document is left unchanged.
 */
using System;
using System.Xml;
using System.Security.Cryptography;
using System.Security.Cryptography.Xml;
using System.Security.Cryptography.X509Certificates;
using System.ComponentModel;
using com.calvalin.healthcare.security;


namespace com.calvalin.security
{
	[System.Runtime.InteropServices.ComVisible(false)]
	public class XmlDigitalSignatureProviderExtImpl : System.ComponentModel.Component, IXmlDigitalSignatureProviderExt
	{
        private void showMessageBox(string message_)
        {
           
        }

		/// <summary>
		/// A single DecryptTo instance serves every lookup; its properties are read right after
		/// GetRecipientPVKProps returns true.
		/// </summary>
		DecryptTo decryptTo = new DecryptTo();

		private string _keyContainer;
		private int _keyNumber;
		private X509Certificate _certificate; 
		private string _certificateName;
        private string _provName;
        private int _provType;
        private string _pin;


		/// <summary>
		/// Will be invoked when XmlDigitalSignatureProviderExtImpl will be constructed.
		/// This constructor looks up the certificate with the given name and its key container.
		/// </summary>
        public XmlDigitalSignatureProviderExtImpl(string certificateName, string pin)
		{
			// Create cryptographic for this certificate
            X509CertificateFromStore = certificateName;
            _pin = pin;
		}

        /// <summary>
        /// In the setter, a failed lookup throws a wrapped exception. The cached fields are
        /// assigned only after the lookup succeeds, and _certificateName is set last.
        /// </summary>
        public string X509CertificateFromStore
        {
            get
            {
                return _certificateName;
            }
            set
            {
                try
                {
                    if (!decryptTo.GetRecipientPVKProps(value))
                        throw new Exception("Can not find that X509Certificate.");
                    this._certificate = decryptTo.GetX509Certificate;
                    this._keyContainer = decryptTo.GetKeyContainer;
                    this._keyNumber = decryptTo.GetKeyNumber;
                    this._provName = decryptTo.ProviderName;
                    this._provType = decryptTo.ProviderType;
                    this._certificateName = value;
                }
                catch (Exception ex)
                {
                    showMessageBox(ex.Message);
                    throw (new Exception("Error in XmlDigitalSignatureProviderExtImpl." + ex.ToString(), ex));
                }
            }
        }

        /// <summary>
        /// Converts the certificate's hexadecimal serial into the decimal form used for
        /// X509IssuerSerial, with BigInteger so that long serials do not overflow. Lowercase input
        /// is accepted through ToUpper, and any non-hex character throws. Example: "1F" gives
        /// 15·16⁰ + 1·16¹ = 31, and an empty string gives "0".
        /// </summary>
        private string HexToDecimal(string hexstr)
        {
            try
            {
                System.Numerics.BigInteger val = 0;
                hexstr = hexstr.ToUpper();
                char[] hexvalues = hexstr.ToCharArray();
                for (int i = hexvalues.Length - 1; i >= 0; --i)
                {
                    if (hexvalues[i] >= '0' && hexvalues[i] <= '9')
                        val += (hexvalues[i] - '0') * System.Numerics.BigInteger.Pow(16, hexvalues.Length - 1 - i);
                    else if (hexvalues[i] >= 'A' && hexvalues[i] <= 'F')
                        val += (hexvalues[i] - 'A' + 10) * System.Numerics.BigInteger.Pow(16, hexvalues.Length - 1 - i);
                    else
                        throw (new Exception("This is not hexadecimal value."));
                }
                return val.ToString();
            }
            catch (Exception ex)
            {
                throw (new Exception("Error in XmlDigitalSignatureProviderExtImpl." + ex.ToString()));
            }
        }


        /// <summary>
        /// Will be invoked by client.
        /// This method signs the referenced part of the XmlDocument and returns the signature
        /// </summary>
        /// <param name="doc_">signing XmlDocument</param>
        /// <param name="part_">part name which need to be signed</param>
        /// <returns>XmlDocument holding the signature element</returns>
        public XmlDocument SignXml(XmlDocument doc_, string part_)
        {
            RSACryptoServiceProvider key = null;
            try
            {
                CspParameters csp = new CspParameters();
                csp.KeyContainerName = _keyContainer;
                csp.KeyNumber = _keyNumber;
                csp.ProviderName = _provName;
                csp.ProviderType = _provType;
                // The PIN is copied one character at a time into a SecureString and set as
                // KeyPassword, which supplies it to the provider when the key is opened.
                System.Security.SecureString pass = new System.Security.SecureString();
                for (int i = 0; i < _pin.Length; i++)
                    pass.AppendChar(_pin.ToCharArray(i, 1)[0]);
                csp.KeyPassword = pass;
                
                try
                {
                    // Constructing the provider with these parameters opens the named key
                    // container. A CryptographicException is logged and rethrown wrapped.
                    key = new RSACryptoServiceProvider(csp);
                }
                catch (CryptographicException e)
                {
                    string test = e.ToString();
                    HCWebService.HCWebService.log.Fatal("CryptographicException: " + e.Message, e.InnerException);
                    throw (new Exception("Error in XmlDigitalSignatureProviderExtImpl::SignXml.", e));
                }

                KeyInfo KeyInfo = new KeyInfo();
                KeyInfoX509Data keyInfoData = new KeyInfoX509Data();

                // KeyInfo gets two clauses: the RSA public key value, and X509Data holding the
                // certificate, its issuer and decimal serial, and its subject name.
                KeyInfo.AddClause(new RSAKeyValue(key));
                keyInfoData.AddCertificate(_certificate);
                keyInfoData.AddIssuerSerial(_certificate.Issuer, HexToDecimal(_certificate.GetSerialNumberString()));
                keyInfoData.AddSubjectName(_certificate.Subject);

                KeyInfo.AddClause(keyInfoData);

                SignedXml signedXml = new SignedXml(doc_);

                signedXml.SigningKey = key;
                signedXml.KeyInfo = KeyInfo;
                signedXml.SignedInfo.CanonicalizationMethod = SignedXml.XmlDsigC14NTransformUrl;

                Reference XMLDSigReference = new Reference();
                // The "#" prefix makes this a same-document reference to the element whose Id
                // matches part_; no transforms are added to it.
                XMLDSigReference.Uri = "#" + part_;
                
                signedXml.AddReference(XMLDSigReference);

                // this should only be called once after all keyinfoclauses,reference are setup...
                signedXml.ComputeSignature();

                XmlDocument returnValue = new XmlDocument();
                XmlElement signature = signedXml.GetXml();
                // The signature element's XML is copied into a fresh document, so the caller
                // receives only the signature.
                returnValue.InnerXml = signature.OuterXml;

                return returnValue;
            }
            catch (Exception ex)
            {
                string test = ex.ToString();
                HCWebService.HCWebService.log.Fatal("Exception: " + ex.Message, ex.InnerException);
                throw (new Exception("Error in XmlDigitalSignatureProviderExtImpl::SignXml.", ex));
            }
            finally
            {
                // The key is disposed after signing on both the success and the failure paths.
                if (key != null) key.Dispose();
            }
       }
    }  
    
}
