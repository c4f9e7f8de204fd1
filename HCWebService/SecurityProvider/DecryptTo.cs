/*
 * Finds a certificate in the current user's personal ("MY") system store by a subject substring,
 * using CryptoAPI calls through Win32. It copies the certificate's private-key provider data,
 * friendly name and encoded bytes into fields that the getters return. GetRecipientPVKProps must
 * return true before the getters hold real values. GetProperty reads one context property into an
 * unmanaged buffer that the caller frees. Every buffer, context and store handle is released in a
 * finally block, and an exception is logged and returned as false.
 */
using System;
using System.Runtime.InteropServices;
using System.Security.Cryptography.X509Certificates;

namespace com.calvalin.security
{
    /// <summary>
    /// Nalazi certifikat po imenu u osobnom spremniku trenutnog korisnika i čita svojstva njegovog ključa
    /// (key container, key number, CSP, FriendlyName).
    /// </summary>
    public class DecryptTo
    {
        private const uint X509_ASN_ENCODING = 0x00000001;
        private const uint PKCS_7_ASN_ENCODING = 0x00010000;
        private const uint CERT_SYSTEM_STORE_CURRENT_USER = 0x00010000;
        /// <summary>
        /// Matches the given text as a case-insensitive substring of the subject, and returns the
        /// first certificate that matches.
        /// </summary>
        private const uint CERT_FIND_SUBJECT_STR = 0x00080007;
        private const uint CERT_KEY_PROV_INFO_PROP_ID = 2;
        private const uint CERT_FRIENDLY_NAME_PROP_ID = 11;

        /// <summary>
        /// Sequential Unicode layout mirrors the native structure, so PtrToStructure reads its
        /// LPWSTR fields as managed strings.
        /// </summary>
        [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
        private struct CRYPT_KEY_PROV_INFO
        {
            public string pwszContainerName;
            public string pwszProvName;
            public uint dwProvType;
            public uint dwFlags;
            public uint cProvParam;
            public IntPtr rgProvParam;
            public uint dwKeySpec;
        }

        private X509Certificate _certificate;
        private string _keyContainer = string.Empty;
        private int _keyNumber;
        private string _friendlyName = string.Empty;
        private string _providerName = string.Empty;
        private int _providerType;

        public X509Certificate GetX509Certificate { get { return _certificate; } }
        public string GetKeyContainer { get { return _keyContainer; } }
        public int GetKeyNumber { get { return _keyNumber; } }
        public string GetFriendlyName { get { return _friendlyName; } }
        public string ProviderName { get { return _providerName; } }
        public int ProviderType { get { return _providerType; } }

        public bool GetRecipientPVKProps(string name)
        {
            IntPtr store = IntPtr.Zero;
            IntPtr context = IntPtr.Zero;
            try
            {
                store = Win32.CertOpenStore("System", 0, IntPtr.Zero, CERT_SYSTEM_STORE_CURRENT_USER, "MY");
                if (store == IntPtr.Zero) return false;

                context = Win32.CertFindCertificateInStore(store, X509_ASN_ENCODING | PKCS_7_ASN_ENCODING, 0, CERT_FIND_SUBJECT_STR, name, IntPtr.Zero);
                if (context == IntPtr.Zero) return false;

                IntPtr data = GetProperty(context, CERT_KEY_PROV_INFO_PROP_ID);
                // A certificate without key provider info has no associated private key, so the
                // lookup fails here; the outer finally still frees the context and store.
                if (data == IntPtr.Zero) return false;
                try
                {
                    // The strings are copied into managed memory before the buffer is freed just
                    // below, so reading them later is not affected.
                    CRYPT_KEY_PROV_INFO info = (CRYPT_KEY_PROV_INFO)Marshal.PtrToStructure(data, typeof(CRYPT_KEY_PROV_INFO));
                    _keyContainer = info.pwszContainerName;
                    _providerName = info.pwszProvName;
                    _providerType = (int)info.dwProvType;
                    // dwKeySpec is 1 for AT_KEYEXCHANGE and 2 for AT_SIGNATURE.
                    _keyNumber = (int)info.dwKeySpec;
                }
                finally
                {
                    Marshal.FreeHGlobal(data);
                }

                // A friendly name is optional, and without one _friendlyName keeps its earlier
                // value.
                data = GetProperty(context, CERT_FRIENDLY_NAME_PROP_ID);
                if (data != IntPtr.Zero)
                {
                    _friendlyName = Marshal.PtrToStringUni(data);
                    Marshal.FreeHGlobal(data);
                }

                // CERT_CONTEXT: dwCertEncodingType, pbCertEncoded, cbCertEncoded, ...
                byte[] encoded = new byte[Marshal.ReadInt32(context, 2 * IntPtr.Size)];
                // The encoding type is padded to pointer size, so pbCertEncoded is at offset
                // IntPtr.Size and cbCertEncoded is at 2 * IntPtr.Size (4 and 8 in a 32-bit
                // process, 8 and 16 in a 64-bit one).
                Marshal.Copy(Marshal.ReadIntPtr(context, IntPtr.Size), encoded, 0, encoded.Length);
                // The managed certificate is built from a copied array, so it remains usable after
                // the native context is freed in the finally block.
                _certificate = new X509Certificate(encoded);
            }
            catch (Exception ex)
            {
                HCWebService.HCWebService.log.Fatal(ex.Message, ex);
                return false;
            }
            finally
            {
                // The context is freed before its store is closed.
                if (context != IntPtr.Zero) Win32.CertFreeCertificateContext(context);
                if (store != IntPtr.Zero) Win32.CertCloseStore(store, 0);
            }
            return true;
        }

        private static IntPtr GetProperty(IntPtr context, uint propId)
        {
            uint size = 0;
            // The first call passes no buffer and only gets the size; false here means the
            // property is absent.
            if (!Win32.CertGetCertificateContextProperty(context, propId, IntPtr.Zero, ref size)) return IntPtr.Zero;
            // The caller owns this buffer and must release it with FreeHGlobal.
            IntPtr data = Marshal.AllocHGlobal((int)size);
            if (!Win32.CertGetCertificateContextProperty(context, propId, data, ref size))
            {
                Marshal.FreeHGlobal(data);
                return IntPtr.Zero;
            }
            return data;
        }
    }
}
