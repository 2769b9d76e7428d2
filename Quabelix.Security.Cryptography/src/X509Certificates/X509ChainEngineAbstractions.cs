/*
 * Declares the contracts callers use: an engine that hands out chain builders and can be resynced,
 * and a disposable built chain that exposes its elements and status and runs base or SSL policy
 * checks.
 */
using System;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;

namespace Quabelix.Security.Cryptography.X509Certificates
{
    public interface IX509ChainEngine
    {
        /// <summary>
        /// Create the prerequisites to build a certificate chain.
        /// </summary>
        /// <returns>A <see cref="IX509ChainBuilder"/>.</returns>
        IX509ChainBuilder GetCertificateChainBuilder();

        /// <summary>
        /// Revalidate certificates in the chain. 
        /// See <see href="https://docs.microsoft.com/en-us/windows/win32/api/wincrypt/nf-wincrypt-certresynccertificatechainengine">CertResyncCertificateChainEngine</see>.
        /// </summary>
        void ReSync();
    }

    // https://devblogs.microsoft.com/dotnet/avoid-returning-interfaces-and-tuples-from-apis/
    public interface IX509Chain : IDisposable
    {
        X509ChainStatus[] ChainStatus { get; }
        X509ChainElementCollection ChainElements { get; }

        /// <summary>
        /// Both policy checks report a bool and return the native error code through dwError.
        /// VerifySslPolicy also takes the client-side flag and an identity string.
        /// </summary>
        bool VerifyBasePolicy(
            X509VerificationFlags verificationFlags,
            out uint dwError);
        bool VerifySslPolicy(
            bool isClient,
            string identity,
            X509VerificationFlags verificationFlags,
            out uint dwError);
    }
}
