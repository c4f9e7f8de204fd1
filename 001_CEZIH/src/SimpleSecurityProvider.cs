using System;
using System.Security.Cryptography.X509Certificates;
using System.ComponentModel;

//
// SimpleSecurityProvider is a utility class that is responsible for providing the SSL
// and encrypt/decrypt certificates and key-containers. The certificates
// are looked up by name.
//
namespace com.calvalin.security
{
	[System.Runtime.InteropServices.ComVisible(false)]
	public class SimpleSecurityProvider : Component, com.calvalin.healthcare.security.ISSLCertificateProviderExt
	{
        private DecryptTo decryptTo = new DecryptTo();
		private X509Certificate _certificate = null;
		private string _certificateName = null;
		private string _pin = null;

		public SimpleSecurityProvider(string certificateName, string pin)
		{
            this.X509CertificateFromStore = certificateName;
			_pin = pin;
		}
		private void showMessageBox(string message_)
		{
        }

		#region ISSLCertificateProvider Members

        public X509Certificate SSLCertificate()
		{
            return _certificate;
        }
        public string GetHzzoUserCode()
        {
            return this.decryptTo.GetKeyContainer;
        }
        public string GetFriendlyName()
        {
            return this.decryptTo.GetFriendlyName;
        }
        public string GetKeyContainer()
        {
            return this.decryptTo.GetKeyContainer;
        }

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
                    //
                    // najdi friendlyname (pinname), ali se pomocu klase moze dobiti i key_containerName certifikata i friendlyname
                    //
                    if (!decryptTo.GetRecipientPVKProps(value))
                        throw new Exception("Can not find that X509Certificate.");

                    _certificate = decryptTo.GetX509Certificate;
                    _certificateName = value;
                }
				catch (Exception exc)
				{
                    showMessageBox(exc.Message);
                    throw new Exception("Error in SimpleSecurityProvider." + exc);
                }
			}
		}
		#endregion
	}
}
