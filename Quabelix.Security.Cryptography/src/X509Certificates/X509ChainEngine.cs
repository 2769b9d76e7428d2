/*
 * Wraps a Windows CryptoAPI certificate chain engine and turns managed chain-building options into
 * a native chain request. An instance holds one of two kinds of engine handle: a predefined pseudo
 * handle for the current-user or local-machine engine, or an owned handle to a custom engine
 * created over an exclusive root store. The usesPseudoHandle flag decides which of the two fields
 * every native call reads. GetCertificateChainBuilder hands the engine to X509ChainBuilder.
 * BuildCertificateChain turns the builder's settings into revocation flags, OID arrays and a
 * temporary extra store, asks the native API for a chain context and wraps it in X509Chain. All
 * native buffers and the extra store are released before that call returns, and Dispose frees only
 * the owned handle.
 */
#pragma warning disable SA1507 // Code should not contain multiple blank lines in a row

#pragma warning disable SA1507 // Code should not contain multiple blank lines in a row
#pragma warning disable SA1516 // Elements should be separated by blank line
#pragma warning disable SA1515 // Single-line comment should be preceded by blank line
using System;
using System.Globalization;
using System.Linq;
using System.Runtime.InteropServices;
using System.Runtime.InteropServices.ComTypes;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Security.Permissions;
using System.Text;
using static Quabelix.Security.Cryptography.CAPI;

namespace Quabelix.Security.Cryptography.X509Certificates
{
    public class X509ChainEngine : IX509ChainEngine, IDisposable
    {
        /// <summary>
        /// Every revocation bit that MapRevocationFlags can produce. Callers must not pass any of
        /// them through extraChainFlags, so revocation is set only through the revocation mode and
        /// flag arguments.
        /// </summary>
        private const CertChainFlags MappedChainRevocationFlags =
              CertChainFlags.CERT_CHAIN_REVOCATION_CHECK_END_CERT
            | CertChainFlags.CERT_CHAIN_REVOCATION_CHECK_CHAIN
            | CertChainFlags.CERT_CHAIN_REVOCATION_CHECK_CHAIN_EXCLUDE_ROOT
            | CertChainFlags.CERT_CHAIN_REVOCATION_CHECK_CACHE_ONLY;

        /// <summary>
        /// True when hCertChainEngine holds a predefined engine value and safeCertChainEngineHandle
        /// is null. False when the safe handle is owned and hCertChainEngine stays zero. It is set
        /// once per constructor and read by every native call and by Dispose.
        /// </summary>
        private readonly bool usesPseudoHandle;

        private readonly IntPtr hCertChainEngine = IntPtr.Zero;
        private readonly SafeCertChainEngineHandle safeCertChainEngineHandle = null;

        private bool disposed;

        [System.Security.SecurityCritical]
        public X509ChainEngine()
            : this(false)
        {
        }

        /// <summary>
        /// True passes the value 1 and false the value 0. These are predefined pseudo handles that
        /// the native chain API accepts for the local-machine and current-user engines; they are
        /// not created here, so they are never closed.
        /// </summary>
        [System.Security.SecurityCritical]
        public X509ChainEngine(bool useMachineContext)
            : this(useMachineContext ? new IntPtr(1) : new IntPtr(0))
        {
        }

        /// <summary>
        /// Takes ownership of an engine handle created by CertCreateCertificateChainEngine, which
        /// Dispose releases.
        /// </summary>
        [System.Security.SecurityCritical]
        X509ChainEngine(SafeCertChainEngineHandle safeCertChainEngineHandle)
        {
            this.usesPseudoHandle = false;
            this.safeCertChainEngineHandle = safeCertChainEngineHandle;
        }

        [System.Security.SecurityCritical]
        X509ChainEngine(IntPtr hCertChainEngine)
        {
            this.usesPseudoHandle = true;
            this.hCertChainEngine = hCertChainEngine;
        }

        /// <summary>
        /// Create a <see cref="X509ChainEngine"/> with a restricted trusted certificate store that does not have any AutoUpdate nor AIA capabilities.
        /// </summary>
        /// <param name="store">An <see cref="X509Store"/> that is used for trust verification.</param>
        /// <param name="enableAia">Set to true in order to enable AIA download of intermediate CA's. Default is false.</param>
        /// <returns>A <see cref="X509ChainEngine"/>.</returns>
        public static X509ChainEngine CreateCertificateChainEngineForExclusiveTrustStore(X509Store store, bool enableAia = false)
        {
            using (SafeCertStoreHandle hStore = CAPIHelpers.GetStoreHandle(store))
            {
                // AIA fetching of missing intermediates is off unless requested; flags is 0 when
                // enableAia is true.
                var flags = enableAia ? 0 : CertChainFlags.CERT_CHAIN_DISABLE_AIA;

                CERT_CHAIN_ENGINE_CONFIG config = new CERT_CHAIN_ENGINE_CONFIG
                {
                    cbSize = (uint)Marshal.SizeOf<CERT_CHAIN_ENGINE_CONFIG>(),
                    hRestrictedRoot = IntPtr.Zero,
                    hRestrictedTrust = IntPtr.Zero,
                    hRestrictedOther = IntPtr.Zero,
                    cAdditionalStore = 0,
                    rghAdditionalStore = IntPtr.Zero,

                    // Flags
                    dwFlags = flags,

                    // Timeout for downloading a certificate 
                    dwUrlRetrievalTimeout = 0,

                    // This parameter is used to delete unused sub CA certificates. Default is 0
                    MaximumCachedCertificates = 0,

                    // Used to control how often the cycle detector is run. Default is 0.
                    CycleDetectionModulus = 0,

                    // Added for Exclusive Root
                    hExclusiveRoot = hStore.DangerousGetHandle(),

                    // Not required for a custom root. Not used for our purposes.
                    hExclusiveTrustedPeople = IntPtr.Zero,

                    // There are no defined flags yet. So, this will always be 0.
                    dwExclusiveFlags = 0,
                };

                // The new engine is owned by the returned instance, so the caller must dispose it
                // to free the native engine.
                SafeCertChainEngineHandle handle = CertCreateCertificateChainEngine(config);

                return new X509ChainEngine(handle);
            }
        }

        public void Dispose()
        {
            Dispose(true);
            GC.SuppressFinalize(this);
        }

        public IX509ChainBuilder GetCertificateChainBuilder()
        {
            // Each call returns a new builder tied to this engine. Once the engine is disposed,
            // later builds from it throw ObjectDisposedException.
            return new X509ChainBuilder(this);
        }

        /// <summary>
        /// Revalidate certificates in the chain. 
        /// </summary>
        public void ReSync()
        {
            bool result;

            // Chooses the overload that matches whichever handle this instance holds.
            if (this.usesPseudoHandle)
            {
                result = UnsafeNativeMethods.CertResyncCertificateChainEngine(this.hCertChainEngine);
            }
            else
            {
                result = UnsafeNativeMethods.CertResyncCertificateChainEngine(this.safeCertChainEngineHandle);
            }

            // A false result is turned into a CryptographicException carrying the last Win32 error
            // code.
            if (result == false)
            {
                throw new CryptographicException(Marshal.GetLastWin32Error());
            }
        }

        internal virtual IX509Chain BuildCertificateChain(X509Certificate2 certificate, OidCollection applicationPolicy, OidCollection certificatePolicy,
            X509RevocationMode revocationMode, X509RevocationFlag revocationFlag, DateTime verificationTime, TimeSpan urlRetrievalTimeout,
            X509Certificate2Collection extraStore, CertChainFlags extraChainFlags)
        {
            // The chain context is passed straight to X509Chain, which then holds it; this method
            // keeps no reference to it.
            var hChain = this.BuildCertificateChainContext(certificate, applicationPolicy, certificatePolicy, revocationMode, revocationFlag, verificationTime, urlRetrievalTimeout, extraStore, extraChainFlags);

            return new X509Chain(hChain);
        }

        protected virtual void Dispose(bool disposing)
        {
            // Repeated calls do nothing, so Dispose may be called more than once.
            if (this.disposed)
            {
                return;
            }

            if (disposing)
            {
                // Pseudo handles are predefined and not owned, so only a created engine is
                // released.
                if (this.usesPseudoHandle == false)
                {
                    this.safeCertChainEngineHandle.Dispose();
                }
            }

            this.disposed = true;
        }

        /// <summary>
        /// Builds one native block holding an array of pointers to null-terminated ASCII OID
        /// strings, with the strings packed right after the array. For example, with 8-byte
        /// pointers and the OIDs "1.2.3" and "1.2", arrLength is 16 and blobLength is 6 + 4 = 10,
        /// so 26 bytes are allocated; slot 0 points to offset 16 and slot 1 to offset 22. Returns
        /// zero for a null or empty collection; the caller frees the block with FreeOidArray.
        /// </summary>
        private static IntPtr MarshalOidArray(OidCollection oidCollection)
        {
            if (oidCollection == null || oidCollection.Count == 0)
            {
                return IntPtr.Zero;
            }

            // Exception fallbacks make a non-ASCII OID value throw during encoding, before any
            // native memory is allocated, instead of being silently replaced.
            var enc = Encoding.GetEncoding("us-ascii",
                new EncoderExceptionFallback(),
                new DecoderExceptionFallback());

            var oidBlobs = oidCollection.Cast<Oid>().Select(oid => enc.GetBytes(oid.Value)).ToList();
            var arrLength = IntPtr.Size * oidBlobs.Count;
            var blobLength = oidBlobs.Select(buf => buf.Length + 1).Sum();

            var ptr = Marshal.AllocHGlobal(arrLength + blobLength);

            var ptrOffsetForNextBlob = arrLength;
            foreach (var (blob, index) in oidBlobs.Select((x, idx) => (x, idx)))
            {
                var ptrToBlob = IntPtr.Add(ptr, ptrOffsetForNextBlob);

                Marshal.WriteIntPtr(ptr, IntPtr.Size * index, ptrToBlob);
                Marshal.Copy(blob, 0, ptrToBlob, blob.Length);
                // Writes the terminating zero after each string; that extra byte is why each blob
                // is counted as Length + 1.
                Marshal.WriteByte(ptrToBlob, blob.Length, 0);

                ptrOffsetForNextBlob += blob.Length + 1;
            }

            return ptr;
        }

        private static void FreeOidArray(IntPtr oidArray)
        {
            // FreeHGlobal does nothing for IntPtr.Zero, so callers may free an array that was
            // never built.
            Marshal.FreeHGlobal(oidArray);
        }

        /// <summary>
        /// NoCheck returns no flags at all and ignores revocationFlag. Otherwise the mode picks the
        /// cache-only bit for Offline, or no bit for Online and unknown values. The flag then adds
        /// the scope bit, and unknown values fall back to ExcludeRoot. For example, Offline with
        /// EntireChain gives CACHE_ONLY | CHECK_CHAIN.
        /// </summary>
        private static CertChainFlags MapRevocationFlags(X509RevocationMode revocationMode, X509RevocationFlag revocationFlag)
        {
            CertChainFlags flags;

            switch (revocationMode)
            {
                case X509RevocationMode.NoCheck:
                    return 0;

                case X509RevocationMode.Online:
                    flags = 0;
                    break;

                case X509RevocationMode.Offline:
                    flags = CertChainFlags.CERT_CHAIN_REVOCATION_CHECK_CACHE_ONLY;
                    break;

                default:
                    flags = 0;
                    break;
            }

            switch (revocationFlag)
            {
                case X509RevocationFlag.EndCertificateOnly:
                    flags |= CertChainFlags.CERT_CHAIN_REVOCATION_CHECK_END_CERT;
                    break;

                case X509RevocationFlag.EntireChain:
                    flags |= CertChainFlags.CERT_CHAIN_REVOCATION_CHECK_CHAIN;
                    break;

                case X509RevocationFlag.ExcludeRoot:
                    flags |= CertChainFlags.CERT_CHAIN_REVOCATION_CHECK_CHAIN_EXCLUDE_ROOT;
                    break;

                default:
                    flags |= CertChainFlags.CERT_CHAIN_REVOCATION_CHECK_CHAIN_EXCLUDE_ROOT;
                    break;
            }

            return flags;
        }

        private SafeCertChainContextHandle BuildCertificateChainContext(X509Certificate2 certificate, OidCollection applicationPolicy, OidCollection certificatePolicy,
            X509RevocationMode revocationMode, X509RevocationFlag revocationFlag, DateTime verificationTime, TimeSpan urlRetrievalTimeout,
            X509Certificate2Collection extraStore, CertChainFlags extraChainFlags)
        {
            if (this.disposed)
            {
                throw new ObjectDisposedException(GetType().FullName);
            }

            // Revocation bits inside extraChainFlags would merge with the mapped ones, so any
            // overlap is rejected.
            if ((extraChainFlags & MappedChainRevocationFlags) != 0)
            {
                string message = string.Format(CultureInfo.InvariantCulture,
                    "Revocation flags should be specified using the {0} and {1} arguments", nameof(revocationMode), nameof(revocationFlag));
                throw new ArgumentException(message, nameof(extraChainFlags));
            }

            using (SafeCertContextHandle certificateHandle = CAPIHelpers.GetCertificateHandle(certificate))
            {
                // Handles and buffers start in an empty state so the finally block can release
                // them whether or not they were created.
                SafeCertStoreHandle extraCertStoreHandle = SafeCertStoreHandle.InvalidHandle;
                IntPtr applicationPolicyArray = IntPtr.Zero;
                IntPtr certificatePolicyArray = IntPtr.Zero;

                try
                {
                    System.Runtime.InteropServices.ComTypes.FILETIME fileTime = CAPIHelpers.DateTimeToFileTime(verificationTime);

                    CertChainFlags flags = MapRevocationFlags(revocationMode, revocationFlag);
                    flags |= extraChainFlags;

                    // The timeout is truncated to whole milliseconds, so 1.9 ms becomes 1, and a
                    // zero TimeSpan passes 0.
                    CERT_CHAIN_PARA parameters = new CERT_CHAIN_PARA
                    {
                        cbSize = (uint)Marshal.SizeOf<CERT_CHAIN_PARA>(),
                        dwUrlRetrievalTimeout = (uint)Math.Floor(urlRetrievalTimeout.TotalMilliseconds),
                    };

                    // Extra certificates are linked into a temporary in-memory store used only for
                    // this chain build. The store is left invalid when there are no extra
                    // certificates.
                    if (extraStore != null && extraStore.Count > 0)
                    {
                        extraCertStoreHandle = CAPIHelpers.OpenMemoryStore();
                        CAPIHelpers.AddCertificateLinksToStore(extraCertStoreHandle, extraStore);
                    }

                    if (applicationPolicy != null && applicationPolicy.Count > 0)
                    {
                        applicationPolicyArray = MarshalOidArray(applicationPolicy);

                        // USAGE_MATCH_TYPE_AND asks that the chain satisfy every listed usage OID,
                        // not just one of them.
                        parameters.RequestedUsage = new CERT_USAGE_MATCH
                        {
                            dwType = CertUsageMatchType.USAGE_MATCH_TYPE_AND,
                            Usage = new CTL_USAGE
                            {
                                cUsageIdentifier = (uint)applicationPolicy.Count,
                                rgpszUsageIdentifier = applicationPolicyArray,
                            },
                        };
                    }

                    if (certificatePolicy != null && certificatePolicy.Count > 0)
                    {
                        certificatePolicyArray = MarshalOidArray(certificatePolicy);

                        parameters.RequestedIssuancePolicy = new CERT_USAGE_MATCH
                        {
                            dwType = CertUsageMatchType.USAGE_MATCH_TYPE_AND,
                            Usage = new CTL_USAGE
                            {
                                cUsageIdentifier = (uint)certificatePolicy.Count,
                                rgpszUsageIdentifier = certificatePolicyArray,
                            },
                        };
                    }

                    // Returning inside try still runs finally, but only after the native call has
                    // finished with the OID arrays and the extra store.
                    if (this.usesPseudoHandle)
                    {
                        return CertGetCertificateChain(this.hCertChainEngine, certificateHandle, fileTime, extraCertStoreHandle, parameters, flags);
                    }
                    else
                    {
                        return CertGetCertificateChain(this.safeCertChainEngineHandle, certificateHandle, fileTime, extraCertStoreHandle, parameters, flags);
                    }
                }
                finally
                {
                    FreeOidArray(certificatePolicyArray);
                    FreeOidArray(applicationPolicyArray);
                    extraCertStoreHandle.Dispose();
                }
            }
        }
    }
}
