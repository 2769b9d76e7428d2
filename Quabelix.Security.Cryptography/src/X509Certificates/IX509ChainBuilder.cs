using System;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;

namespace Quabelix.Security.Cryptography.X509Certificates
{
    // https://devblogs.microsoft.com/dotnet/avoid-returning-interfaces-and-tuples-from-apis/
    public interface IX509ChainBuilder
    {
        /// <summary>
        /// Any applications or Enhanced Key Usage restrictions.
        /// </summary>
        OidCollection ApplicationPolicy { get; }
        /// <summary>
        /// Any certificate policy restrictions.
        /// </summary>
        OidCollection CertificatePolicy { get; }
        /// <summary>
        /// Set the revocation mode. See <see cref="X509ChainBuilder.RevocationMode"/>. Defaults to <see cref="X509RevocationMode.Online"/>
        /// </summary>
#pragma warning disable SA1623 // Property summary documentation should match accessors
        X509RevocationMode RevocationMode { get; set; }
#pragma warning restore SA1623 // Property summary documentation should match accessors
        /// <summary>
        /// Determines if more verification checks should be done after the chain has been build. Default to <see cref="X509RevocationFlag.ExcludeRoot"/>
        /// </summary>
#pragma warning disable SA1623 // Property summary documentation should match accessors
        X509RevocationFlag RevocationFlag { get; set; }
#pragma warning restore SA1623 // Property summary documentation should match accessors
        /// <summary>
        /// Set the reference time for certificate vierification checks. Defaults to <see cref="DateTime.Now"/>
        /// </summary>
#pragma warning disable SA1623 // Property summary documentation should match accessors
        DateTime VerificationTime { get; set; }
#pragma warning restore SA1623 // Property summary documentation should match accessors
        /// <summary>
        /// Set the timeout for downloading missing CA certificates while building the certificate chain. Defaults to 0 meaning it is turned off.
        /// </summary>
#pragma warning disable SA1623 // Property summary documentation should match accessors
        TimeSpan UrlRetrievalTimeout { get; set; }
#pragma warning restore SA1623 // Property summary documentation should match accessors
        /// <summary>
        /// Extra certificates that are not included in the installed certificate store.
        /// </summary>
        X509Certificate2Collection ExtraStore { get; }
        /// <summary>
        /// Set to true in order to cache the end certificate. Default is false
        /// </summary>
#pragma warning disable SA1623 // Property summary documentation should match accessors
        bool CacheEndCertificate { get; set; }
#pragma warning restore SA1623 // Property summary documentation should match accessors
        /// <summary>
        /// Disable the automatic upgrading of trusted <see href="https://en.wikipedia.org/wiki/X.509">X.509</see> certificates. Default is false.
        /// </summary>
#pragma warning disable SA1623 // Property summary documentation should match accessors
        bool DisableAuthRootAutoUpdate { get; set; }
#pragma warning restore SA1623 // Property summary documentation should match accessors
        /// <summary>
        /// Set to false if turning off 'Time Stampling'. Default is true.
        /// </summary>
#pragma warning disable SA1623 // Property summary documentation should match accessors
        bool UseVerificationTimeAsEndCertificateTimeStampTime { get; set; }
#pragma warning restore SA1623 // Property summary documentation should match accessors
        /// <summary>
        /// Set to true in order to disable download of AIA extensions. Default is false.
        /// </summary>
#pragma warning disable SA1623 // Property summary documentation should match accessors
        bool DisableAIA { get; set; }
#pragma warning restore SA1623 // Property summary documentation should match accessors

        /// <summary>
        /// Builds an X.509 certificate chain.
        /// </summary>
        /// <param name="certificate">An <see cref="X509Certificate2"/> for which a chain will be built.</param>
        /// <returns>An <see cref="IX509Chain"/> holding the built chain.</returns>
        IX509Chain Build(X509Certificate2 certificate);
    }
}
