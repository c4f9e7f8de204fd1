/*
 * Declares P/Invoke signatures for crypt32.dll functions that decode encoded structures, open and
 * close certificate stores, search a store for a certificate, read a certificate context property
 * and free a context. Each call goes straight to the native library. Callers own any store handle
 * or context it returns and release it with CertCloseStore or CertFreeCertificateContext.
 */
using System;
using System.Runtime.InteropServices;

namespace com.calvalin.security
{
    internal class Win32
    {
        [DllImport("crypt32.dll")]
        public static extern Boolean CryptDecodeObject(
            uint CertEncodingType,
            uint lpszStructType,
            byte[] pbEncoded,
            uint cbEncoded,
            uint flags,
            [In, Out] byte[] pvStructInfo,
            ref uint cbStructInfo
            );

        [DllImport("crypt32.dll", SetLastError = true)]
        public static extern IntPtr CertFindCertificateInStore(
            IntPtr hCertStore,
            uint dwCertEncodingType,
            uint dwFindFlags,
            uint dwFindType,
            [In, MarshalAs(UnmanagedType.LPWStr)] string pszFindString,
            IntPtr pPrevCertCntxt
            );

        [DllImport("crypt32.dll", SetLastError = true)]
        public static extern bool CertFreeCertificateContext(
            IntPtr hCertStore
            );

        /// <summary>
        /// Passing IntPtr.Zero as pvData makes the call write the needed buffer size into pcbData,
        /// so the property can be sized first and read second.
        /// </summary>
        [DllImport("crypt32.dll", SetLastError = true)]
        public static extern bool CertGetCertificateContextProperty(
            IntPtr pCertContext,
            uint dwPropId,
            IntPtr pvData,
            ref uint pcbData
            );

        /// <summary>
        /// The store provider is marshalled as an ANSI string, while CharSet.Auto decides how the
        /// last string parameter is passed.
        /// </summary>
        [DllImport("crypt32.dll", CharSet = CharSet.Auto, SetLastError = true)]
        public static extern IntPtr CertOpenStore(
            [MarshalAs(UnmanagedType.LPStr)]
										string storeProvider,
            uint dwMsgAndCertEncodingType,
            IntPtr hCryptProv,
            uint dwFlags,
            string cchNameString
            );

        [DllImport("crypt32.dll", SetLastError = true)]
        public static extern bool CertCloseStore(IntPtr hCertStore, uint dwFlags);

    }
}
