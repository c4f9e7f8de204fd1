using System;
using System.Security.Cryptography.X509Certificates;

using System.ComponentModel;
using com.calvalin.healthcare.security; 

namespace com.calvalin.security
{
    [global::System.Runtime.InteropServices.ComVisibleAttribute(false)]
    public class SimpleSecurityProvider : Component, ISSLCertificateProviderExt
    {
        X509Certificate _certificate;
        string _certificateName;
        private string _pin;
        /// <summary>
        /// Keeps the state of the last lookup; the getters below read from it.
        /// </summary>
        DecryptTo decryptTo = new DecryptTo();

        #region Constructors
        #region class constructor ================================================================
        /// <summary>
        /// Constructs the SimpleSecurityProvider instance with the X509 certificate
        /// found in the store under the given name.
        /// </summary>
        /// <param name="certificateName">Name of the certificate in the store</param>
        /// <param name="pin">Smart card PIN</param>
        public SimpleSecurityProvider(string certificateName, string pin)
        {
            // The setter runs the store lookup, so a missing certificate makes the constructor
            // throw. _pin is still unset while it runs.
            X509CertificateFromStore = certificateName;
            _pin = pin;
        }

        #endregion class constructor


        #endregion Constructors
        #region private helper method ============================================================
        private void showMessageBox(String message_)
        {
        }

        #endregion private helper method

        #region ISSLCertificateProvider implementation ===========================================
        /// <summary>
        /// Gets the stored x509 certificate. Used by the webservice proxy to create an Client side 
        /// ssl session. 
        /// </summary>
        /// <returns>X509 certificate.</returns>
        public X509Certificate SSLCertificate()
        {
            // Set only by a successful lookup in X509CertificateFromStore.
            return _certificate;
        }


        #endregion ISSLCertificateProvider implementation
        #region ISSLCertificateProviderExt implementation ========================================
        /// <summary>
        /// get hzzo user code
        /// </summary>
        /// <returns>Key container name.</returns>
        public String GetHzzoUserCode()
        {
            // Returns the same value as GetKeyContainer.
            return decryptTo.GetKeyContainer;
        }
        /// <summary>
        /// get FriendlyName
        /// </summary>
        /// <returns>Certificate friendly name.</returns>
        public String GetFriendlyName()
        {
            return decryptTo.GetFriendlyName;
        }
        /// <summary>
        /// get GetKeyContainer
        /// </summary>
        /// <returns>Key container name.</returns>
        public String GetKeyContainer()
        {  
            return decryptTo.GetKeyContainer;
        }
        #endregion properties
        #region Properties
        /// <summary>
        /// certificate name from store.
        /// </summary>
        public string X509CertificateFromStore
        {
            set
            {
                try
                {
                    // A false result becomes an exception so it goes through the same catch and
                    // wrapping as a thrown error.
                    if (!decryptTo.GetRecipientPVKProps(value))
                        throw new Exception("Can not find that X509Certificate.");
                    _certificate = decryptTo.GetX509Certificate;
                        // The name is stored only after the certificate, so a failed lookup leaves
                        // the previous name and certificate in place.
                        _certificateName = value;
                }
                catch (Exception ex)
                {
                    showMessageBox(ex.Message);
                    // The original exception text, including its stack trace, becomes part of the
                    // message, but it is not set as InnerException.
                    throw new Exception("Error in SimpleSecurityProvider." + ex);
                }
            }
            get{return _certificateName;}
        }
        #endregion Properties
    }
}
