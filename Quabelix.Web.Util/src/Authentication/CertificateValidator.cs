/*
 * Decides whether a peer's TLS certificate is accepted. Validate rebuilds the chain through the
 * injected chain engine, using the peer-supplied certificates and the settings from
 * CertAuthConfig. The rebuilt chain must pass base policy with no ignore flags, and the
 * certificate is then accepted as soon as one configured FQDN passes the SSL policy check. Every
 * rejection is logged with a reason.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Net.Security;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using Quabelix.Logging;
using Quabelix.Security.Cryptography.X509Certificates;
using X509Chain = System.Security.Cryptography.X509Certificates.X509Chain;

namespace Quabelix.Web.Util.Authentication
{
    /// <summary>
    /// This class is an implementation of the ICertificateValidator interface providing
    /// a method for validating X509 certificates.
    /// </summary>
    public class CertificateValidator : ICertificateValidator
    {
        /// <summary>
        /// Subject and authority key identifier extension OIDs, used only to add these values to
        /// the log of a failed chain.
        /// </summary>
        private const string SubjectKeyIdentifierOid = "2.5.29.14";
        private const string AuthorityKeyIdentifierOid = "2.5.29.35";

        /// <summary>
        /// Extended key usage OIDs for TLS server and client authentication; one of them is
        /// required when VerifyCertUsage is set.
        /// </summary>
        private const string ServerAuthKeyUsageOid = "1.3.6.1.5.5.7.3.1";
        private const string ClientAuthKeyUsageOid = "1.3.6.1.5.5.7.3.2";

        private const string LogErrorMessage = "X.509 certificate validation error";

        private readonly CertAuthConfig authConfig;
        /// <summary>
        /// When true, the peer is treated as a client, so the client authentication usage is
        /// required instead of the server one.
        /// </summary>
        private readonly bool verifyClientCerts;
        private readonly IX509ChainEngine certificateChainEngine;

        /// <summary>
        /// Defaults to NullLogger, so the logging calls need no null checks.
        /// </summary>
        public ILogger Logger { get; set; } = NullLogger.Instance;

        public CertificateValidator(
            CertAuthConfig authConfig,
            IX509ChainEngine certificateChainEngine,
            bool verifyClientCerts)
        {
            this.authConfig = authConfig;
            this.certificateChainEngine = certificateChainEngine;
            this.verifyClientCerts = verifyClientCerts;
        }

        public bool Validate(
            X509Certificate2 certificate,
            X509Chain fxChain,
            SslPolicyErrors sslPolicyErrors)
        {
            // A disabled setting returns before any other check, even for a null certificate.
            if (!authConfig.EnableCertAuth)
            {
                Logger.Debug("Allowing request because Cert Authentication is disabled");
                return true;
            }

            if (certificate == null)
            {
                Logger.Error()
                    .Message(LogErrorMessage)
                    .Add("Reason", "No certificate was presented")
                    .Write();
                return false;
            }

            if (fxChain == null)
            {
                Logger.Error()
                    .Message(LogErrorMessage)
                    .Add("Reason", "Certificate chain was null")
                    .Write();
                return false;
            }

            // Copies the certificates the framework already chained into the builder's extra
            // store; because AIA download is disabled, the builder may otherwise lack the
            // intermediates.
            var chainCerts = new X509Certificate2Collection();
            foreach (var chainElement in fxChain.ChainElements)
            {
                chainCerts.Add(chainElement.Certificate);
            }

            try
            {
                var chainBuilder = GetCertificateChainBuilder(chainCerts);
                // The rebuilt chain is disposed when validation ends, whatever the outcome.
                using (var chain = chainBuilder.Build(certificate))
                {
                    var chainValid = ValidateCertificateChain(chain);
                    if (chainValid)
                    {
                        // Written by every identity check; only the last one is kept.
                        uint chainErrorStatus = 0;
                        // Identities are tried in list order, and the first one that passes
                        // returns true. An empty list, or no match, falls through to the error
                        // entry below.
                        foreach (var identity in authConfig.FQDNs)
                        {
                            // The chain's trust was already required with no ignore flags in
                            // ValidateCertificateChain; this call adds the per-identity check for
                            // each configured FQDN.
                            var policyErrors = chain.VerifySslPolicy(
                                true,
                                identity,
                                // continue verifying as many chain errors as possible,
                                // including invalid certificate usages which must be
                                // skipped with individually configured flags
                                X509VerificationFlags.IgnoreNotTimeValid
                                    | X509VerificationFlags.IgnoreCtlNotTimeValid
                                    | X509VerificationFlags.IgnoreNotTimeNested
                                    | X509VerificationFlags.IgnoreInvalidBasicConstraints
                                    | X509VerificationFlags.AllowUnknownCertificateAuthority
                                    | X509VerificationFlags.IgnoreWrongUsage
                                    | X509VerificationFlags.IgnoreInvalidPolicy
                                    | X509VerificationFlags.IgnoreEndRevocationUnknown
                                    | X509VerificationFlags.IgnoreCtlSignerRevocationUnknown
                                    | X509VerificationFlags.IgnoreCertificateAuthorityRevocationUnknown
                                    | X509VerificationFlags.IgnoreRootRevocationUnknown,
                                out chainErrorStatus);

                            if (policyErrors)
                            {
                                return true;
                            }
                        }

                        // Gathered only for the error entry, so the configured names and the
                        // certificate's names can be compared in the log.
                        var certDnsNames = CertificateUtil.GetSubjectDnsNames(certificate, false);

                        Logger.Error()
                            .Message(LogErrorMessage)
                            .Add("Reason", "No matching identities found")
                            .Add("ConfiguredIdentifiers", GetIdentifiersLogProperty(authConfig.FQDNs))
                            .Add("CertificateIdentifiers", GetIdentifiersLogProperty(certDnsNames))
                            .Write();
                    }
                }
            }
            catch (CryptographicException e)
            {
                // Only CryptographicException is caught and turned into a rejection; any other
                // exception propagates to the caller.
                Logger.Error()
                    .Message(LogErrorMessage)
                    .Exception(e)
                    .Add("Reason", "CryptographicException while validating cert")
                    .Write();
            }

            // Reached when the chain fails, no identity matches, or building the chain threw.
            return false;
        }

        /// <summary>
        /// Quotes and comma-joins the names, so a.com and b.com become 'a.com','b.com'.
        /// </summary>
        private static string GetIdentifiersLogProperty(IEnumerable<string> values)
            => string.Join(",", values.Select(x => string.Format(CultureInfo.InvariantCulture, "'{0}'", x)));

        /// <summary>
        /// Formats each status as (Code=..., Details="...") with StatusInformation trimmed of
        /// surrounding whitespace.
        /// </summary>
        private static string GetChainStatusErrorsLogString(IList<X509ChainStatus> chainStatusList) =>
            LoggingUtil.GetCollectionLogString(
                chainStatusList,
                "    ",
                true,
                chainStatus => string.Format(CultureInfo.InvariantCulture, "(Code={0}, Details=\"{1}\")", chainStatus.Status, chainStatus.StatusInformation.Trim()));

        /// <summary>
        /// Checks the chain with NoFlag and logs nothing on success. On failure it writes a warning
        /// with the chain-level errors, then one info entry per element, all tagged with the same
        /// LogID so they can be gathered from the log.
        /// </summary>
        private bool ValidateCertificateChain(IX509Chain chain)
        {
            if (chain.VerifyBasePolicy(X509VerificationFlags.NoFlag, out _))
            {
                return true;
            }

            var localMessageId = Guid.NewGuid().ToString();

            Logger.Warn()
                .Message(LogErrorMessage)
                .Add("Reason", "Certificate chain failed validation. The chain is logged below")
                .Add("SystemTime", DateTime.UtcNow.ToString("s", DateTimeFormatInfo.InvariantInfo))
                .Add("ChainLength", chain.ChainElements.Count)
                .Add("LogID", localMessageId)
                .Add("Errors", GetChainStatusErrorsLogString(chain.ChainStatus))
                .Write();

            // Depth is the element's position in ChainElements, starting at 0.
            foreach (var (element, depth) in chain.ChainElements.Cast<X509ChainElement>()
                                                  .Select((x, idx) => (x, idx)))
            {
                var elementCert = element.Certificate;
                var errorStatusCodes = element.ChainElementStatus
                                              .Select(x => x.Status.ToString())
                                              .ToArray();

                var subjectKeyIdentifier = string.Empty;
                var skidExt = elementCert.Extensions[SubjectKeyIdentifierOid];
                if (skidExt != null)
                {
                    // Logged as the extension's hex key identifier string.
                    subjectKeyIdentifier = ((X509SubjectKeyIdentifierExtension)skidExt)
                        .SubjectKeyIdentifier;
                }

                var authorityKeyIdentifier = string.Empty;
                var akidExt = elementCert.Extensions[AuthorityKeyIdentifierOid];
                if (akidExt != null)
                {
                    // Rendered as single-line text with Format(false), since .NET Framework has no
                    // typed extension class for the authority key identifier.
                    authorityKeyIdentifier = akidExt.Format(false);
                }

                Logger.Info()
                    .Message("Details of certificate in chain")
                    .Add("Depth", depth)
                    .Add("ErrorStatusCodes", string.Join(",", errorStatusCodes))
                    .Add("Subject", elementCert.Subject)
                    .Add("Issuer", elementCert.Issuer)
                    .Add("Thumbprint", elementCert.Thumbprint)
                    .Add("Serial", elementCert.SerialNumber)
                    .Add("SKID", subjectKeyIdentifier)
                    .Add("AKID", authorityKeyIdentifier)
                    .Add("NotBefore", elementCert.NotBefore.ToUniversalTime().ToString("s", DateTimeFormatInfo.InvariantInfo))
                    .Add("NotAfter", elementCert.NotAfter.ToUniversalTime().ToString("s", DateTimeFormatInfo.InvariantInfo))
                    .Add("LogID", localMessageId)
                    .Write();
            }

            return false;
        }

        /// <summary>
        /// Applies the configuration to the builder obtained from the engine before each build.
        /// </summary>
        private IX509ChainBuilder GetCertificateChainBuilder(
            X509Certificate2Collection chainCerts)
        {
            var chainBuilder = certificateChainEngine.GetCertificateChainBuilder();

            if (authConfig.VerifyCertUsage)
            {
                var usage = verifyClientCerts ? ClientAuthKeyUsageOid : ServerAuthKeyUsageOid;
                // Adds the required usage to the application policy the chain is built against.
                chainBuilder.ApplicationPolicy.Add(new Oid(usage));
            }

            // Online mode contacts the issuers' revocation sources; NoCheck skips revocation
            // entirely.
            chainBuilder.RevocationMode = authConfig.CheckCertificateRevocation
                ? X509RevocationMode.Online
                : X509RevocationMode.NoCheck;
            // Revocation covers every certificate except the root.
            chainBuilder.RevocationFlag = X509RevocationFlag.ExcludeRoot;
            // Caps each online retrieval, such as fetching revocation data, at 10 seconds.
            chainBuilder.UrlRetrievalTimeout = TimeSpan.FromSeconds(10);
            // Missing issuers are never downloaded, so the chain can use only the certificate
            // stores and the certificates added below.
            chainBuilder.DisableAIA = true;

            chainBuilder.ExtraStore.AddRange(chainCerts);

            return chainBuilder;
        }
    }
}
