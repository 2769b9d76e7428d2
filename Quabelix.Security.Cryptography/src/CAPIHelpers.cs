/*
 * Wraps Windows CryptoAPI calls so managed X509 certificates, stores, times and keys can be passed
 * to native code. GetCertificateHandle and GetStoreHandle take new native references that the
 * caller must dispose; AddCertificateLinkToStore and CryptVerifyCertificateSignature build on the
 * certificate handle, and GetCertificateCngPrivateKey uses it to reach the private key.
 * DateTimeToFileTime and FileTimeToDateTime convert between DateTime and the split 32-bit FILETIME
 * layout, and CryptSignAndEncodeCertificate picks the native encoding type from the struct's
 * generic type.
 */
using System;
using System.Runtime.InteropServices;
using System.Security;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Security.Permissions;
using Microsoft.Win32.SafeHandles;

namespace Quabelix.Security.Cryptography
{
    internal static class CAPIHelpers
    {
        internal static void AddCertificateLinkToStore(CAPI.SafeCertStoreHandle safeCertStoreHandle, X509Certificate2 cert)
        {
            if (cert == null)
                throw new ArgumentNullException(nameof(cert));

            // The duplicated context is disposed once the link is added, so the caller keeps no
            // extra reference.
            using (CAPI.SafeCertContextHandle h = GetCertificateHandle(cert))
                CAPI.CertAddCertificateLinkToStore(safeCertStoreHandle, h, CAPI.CertStoreAddDisposition.CERT_STORE_ADD_ALWAYS);
        }

        internal static void AddCertificateLinksToStore(CAPI.SafeCertStoreHandle safeCertStoreHandle, X509Certificate2Collection certCollection)
        {
            if (certCollection == null)
                throw new ArgumentNullException(nameof(certCollection));

            // Links are added one by one in collection order; an empty collection leaves the store
            // unchanged.
            foreach (var cert in certCollection)
                AddCertificateLinkToStore(safeCertStoreHandle, cert);
        }

        internal static System.Runtime.InteropServices.ComTypes.FILETIME DateTimeToFileTime(DateTime dateTime)
        {
            // ToFileTime gives UTC ticks of 100 ns since 1601, which is then split into two 32-bit
            // halves.
            long fileTime = dateTime.ToFileTime();
            // For example 0x0000_0001_0000_0002 gives high 1 and low 2; casting to int keeps the
            // bits, so a half above 0x7FFFFFFF becomes negative.
            return new System.Runtime.InteropServices.ComTypes.FILETIME()
            {
                dwHighDateTime = (int)((fileTime >> 32) & 0xFF_FF_FF_FF),
                dwLowDateTime = (int)(fileTime & 0xFF_FF_FF_FF),
            };
        }

        internal static DateTime FileTimeToDateTime(System.Runtime.InteropServices.ComTypes.FILETIME fileTime)
        {
            // Each half goes through uint first; otherwise a negative low word, such as -1, would
            // sign-extend to all ones and overwrite the high 32 bits.
            long fileTimeInt64 =
                (((long)(uint)fileTime.dwHighDateTime) << 32) |
                ((uint)fileTime.dwLowDateTime);
            // FromFileTime returns local time, matching the local-to-UTC step in
            // DateTimeToFileTime.
            return DateTime.FromFileTime(fileTimeInt64);
        }

        [SecuritySafeCritical]
        internal static CAPI.SafeCertContextHandle GetCertificateHandle(X509Certificate2 cert)
        {
            if (cert == null)
                throw new ArgumentNullException(nameof(cert));

            // The duplicate adds a reference owned by the returned handle, so it stays valid after
            // the certificate is disposed.
            var result = CAPI.CertDuplicateCertificateContext(cert.Handle);
            if (result.IsInvalid)
                throw new CryptographicException("Failed to retrieve handle for certificate");

            // Keeps the certificate alive until the raw handle has been duplicated, so its
            // finalizer cannot free the context mid-call.
            GC.KeepAlive(cert);
            return result;
        }

        [SecuritySafeCritical]
        internal static CAPI.SafeCertStoreHandle GetStoreHandle(X509Store store)
        {
            if (store == null)
                throw new ArgumentNullException(nameof(store));

            IntPtr storeHandle;
            try
            {
                // Any CryptographicException from reading the handle is rethrown with a message
                // naming the store, keeping the original as the inner exception.
                storeHandle = store.StoreHandle;
            }
            catch (CryptographicException ex)
            {
                throw new CryptographicException("Failed to retrieve handle for certificate store", ex);
            }

            var result = CAPI.CertDuplicateStore(storeHandle);
            // Like GetCertificateHandle, prevents the store from being collected before its raw
            // handle is duplicated.
            GC.KeepAlive(store);
            return result;
        }

        internal static CAPI.SafeCertStoreHandle OpenMemoryStore()
        {
            // Creates a new, empty in-memory store that also lists archived certificates and stays
            // open until its last context is freed.
            return CAPI.CertOpenStore(
                CAPI.CertStoreProvider.CERT_STORE_PROV_MEMORY,
                CAPI.CertEncodingType.X509_ASN_ENCODING | CAPI.CertEncodingType.PKCS_7_ASN_ENCODING,
                CAPI.CertStoreOpenFlags.CERT_STORE_CREATE_NEW_FLAG |
                    CAPI.CertStoreOpenFlags.CERT_STORE_DEFER_CLOSE_UNTIL_LAST_FREE_FLAG |
                    CAPI.CertStoreOpenFlags.CERT_STORE_ENUM_ARCHIVED_FLAG,
                null);
        }

        internal static byte[] CryptSignAndEncodeCertificate<T>(
            SafeNCryptKeyHandle key, CAPI.CryptKeySpec keySpec, T structInfo, CAPI.CRYPT_ALGORITHM_IDENTIFIER signatureAlgorithm)
        {
            CAPI.CryptEncodeStructType structType;
            // Only CRL_INFO and CERT_INFO are accepted; any other T throws before native code is
            // called.
            if (typeof(T) == typeof(CAPI.CRL_INFO))
            {
                structType = CAPI.CryptEncodeStructType.X509_CERT_CRL_TO_BE_SIGNED;
            }
            else if (typeof(T) == typeof(CAPI.CERT_INFO))
            {
                structType = CAPI.CryptEncodeStructType.X509_CERT_TO_BE_SIGNED;
            }
            else
            {
                throw new CryptographicException("Unknown struct type");
            }

            return CAPI.CryptSignAndEncodeCertificate(
                key, keySpec,
                CAPI.CertEncodingType.X509_ASN_ENCODING,
                structType,
                structInfo,
                signatureAlgorithm);
        }

        internal static bool CryptVerifyCertificateSignature(
            CAPI.CertEncodingType certEncodingType, byte[] encodedBytes, X509Certificate2 signerCertificate, out uint error)
        {
            if (signerCertificate == null)
                throw new ArgumentNullException(nameof(signerCertificate));

            using (CAPI.SafeCertContextHandle signerCertContextHandle = GetCertificateHandle(signerCertificate))
            {
                // The context and its CERT_INFO are read while the duplicated handle is still
                // open, because both pointers live in memory owned by that context.
                var certContext = Marshal.PtrToStructure<CAPI.CERT_CONTEXT>(signerCertContextHandle.DangerousGetHandle());
                var certInfo = Marshal.PtrToStructure<CAPI.CERT_INFO>(certContext.pCertInfo);
                return CAPI.CryptVerifyCertificateSignature(
                    certEncodingType,
                    encodedBytes,
                    certInfo.SubjectPublicKeyInfo,
                    out error);
            }
        }

        [SecuritySafeCritical]
        [SecurityPermission(SecurityAction.Assert, UnmanagedCode = true)]
        public static CngKey GetCertificateCngPrivateKey(X509Certificate2 cert)
        {
            // The certificate context stays open until CngKey.Open returns, because a key handle
            // taken from the property is tied to it.
            using (CAPI.SafeCertContextHandle certContext = GetCertificateHandle(cert))
            {
                SafeNCryptKeyHandle keyHandle;
                CngKeyHandleOpenOptions cngHandleOptions = CngKeyHandleOpenOptions.None;

                // First try CERT_NCRYPT_KEY_HANDLE_PROP_ID, then acquire the private key from the certificate
                bool hasKeyHandle = CAPI.CertGetCertificateContextProperty(certContext, CAPI.CertPropertyId.CERT_NCRYPT_KEY_HANDLE_PROP_ID, out SafeAllocHGlobalHandle ptr);
                using (ptr)
                {
                    if (hasKeyHandle)
                    {
                        // The property holds a pointer-sized NCRYPT handle; it is wrapped with
                        // certContext as parent, so it shares that context's lifetime.
                        IntPtr rawKeyHandle = Marshal.ReadIntPtr(ptr.DangerousGetHandle());
                        keyHandle = new SafeNCryptKeyHandle(rawKeyHandle, certContext);

                        // Only a key taken from the property is opened as EphemeralKey; an
                        // acquired key keeps None.
                        cngHandleOptions = CngKeyHandleOpenOptions.EphemeralKey;
                    }
                    else
                    {
                        // The key spec returned here is not used.
                        keyHandle = CAPI.CryptAcquireCertificateCngPrivateKey(certContext, out CAPI.CryptKeySpec keySpec);
                    }
                }

                // Open the key
                using (keyHandle)
                    return CngKey.Open(keyHandle, cngHandleOptions);
            }
        }
    }
}
