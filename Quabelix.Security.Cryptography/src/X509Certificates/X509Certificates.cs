/*
 * Wraps Windows CryptoAPI certificate work behind managed helpers. CertificateUtil searches an
 * open X509Store, keeps or disposes each match through an optional predicate, and copies out a
 * single result before the search collection is disposed. It also reads a certificate's DNS names
 * from a double-null-terminated native buffer, and converts DNS names to and from punycode by
 * encoding and decoding a one-entry alternate-name structure. The factory classes open stores and
 * create X509ChainEngine instances. X509ChainBuilderBase holds the chain-building settings,
 * X509ChainBuilder turns them into native chain flags for its engine, and X509Chain owns the
 * resulting native chain handle and checks it against the base or SSL policy until disposed.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics.CodeAnalysis;
using System.Globalization;
using System.Linq;
using System.Runtime.InteropServices;
using System.Security.AccessControl;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;

namespace Quabelix.Security.Cryptography.X509Certificates {
  /// <summary>
  /// Various certificates utilities and helpers.
  /// </summary>
  public static class CertificateUtil {
    /// <summary>
    /// Destroys data in a certificate collection and sets the variable to null.
    /// </summary>
    /// <param name="certificates">reference to a certificate collection to clean up, can be null,
    /// will be set to null</param>
    public static void DisposeCertificateCollection(
      ref X509Certificate2Collection certificates
    ) {
      // A null reference is left unchanged, so the method can run from finally blocks whether or
      // not the collection was ever assigned.
      if (certificates == null) {
        return;
      }

      // Each certificate is disposed in turn but stays in the collection; nulling the caller's
      // reference afterwards keeps the disposed objects from being reached through that variable.
      var enumerator = certificates.GetEnumerator();
      while (enumerator.MoveNext()) {
        var cert = enumerator.Current;
        cert.Dispose();
      }

      certificates = null;
    }

    /// <summary>
    /// <para>
    /// Finds all certificates matching the specified criteria, optionally filtering
    /// with the specified <paramref name="filterPredicate"/>.
    /// </para>
    /// <para>Calls <see cref="X509Certificate2Collection.Find(X509FindType, object, bool)"/> on the
    /// <paramref name="store"/>.</para>
    /// </summary>
    /// <param name="store">the certificate store to search, cannot be null, must be open</param>
    /// <param name="findType">the criteria to locate a certificate</param>
    /// <param name="findValue">the search value</param>
    /// <param name="filterPredicate">optional predicate to filter the matching certificates by</param>
    /// <returns>all certificates found in the certificate store, may be
    /// empty; the certificates rejected by a <paramref name="filterPredicate"/>
    /// are disposed during the filtering pass</returns>
    /// <seealso cref="X509Certificate2Collection.Find(X509FindType, object, bool)"/>
    public static X509Certificate2Collection FindCertificatesInStore(
      X509Store store, X509FindType findType, object findValue,
      Predicate<X509Certificate2> filterPredicate = null
    ) {
      // The store must be open before this call; the method never opens or closes it.
      if (store == null) {
        throw new ArgumentNullException("store");
      }

      // open a heap-allocated copy of CERT_CONTEXT for each found certificate
      X509Certificate2Collection result = null;
      // The store's collection and the find result exist side by side. The finally block disposes
      // every certificate of the store's collection whether the method returns or throws, so only
      // matchingCerts or its filtered subset reaches the caller.
      try {
        result = store.Certificates;
        // validOnly is false, so expired or otherwise invalid certificates match too. No match
        // gives an empty collection rather than an exception.
        var matchingCerts = result.Find(findType, findValue, false);
        // Mono's Find hands back the store collection's own objects, disposed below; copy them.
        matchingCerts = new X509Certificate2Collection(matchingCerts.Cast<X509Certificate2>().Select(c => new X509Certificate2(c)).ToArray());

        if (filterPredicate != null) {
          // filter the result set - keep matching certs, dispose everything else
          var matchingMatching = new X509Certificate2Collection();
          var matchingCertEnumerator = matchingCerts.GetEnumerator();
          while (matchingCertEnumerator.MoveNext()) {
            var matchingCert = matchingCertEnumerator.Current;
            // A predicate returning true keeps the certificate. For example, with three matches
            // where only the second passes, the first and third are disposed and a one-item
            // collection is returned.
            if (filterPredicate(matchingCert)) {
              matchingMatching.Add(matchingCert);
            } else {
              matchingCert.Dispose();
            }
          }

          // got the final result set
          matchingCerts = matchingMatching;
        }

        // The caller owns the returned collection and its certificates;
        // DisposeCertificateCollection releases them in one call.
        return matchingCerts;
      } finally {
        // always clean up any heap-allocated copies of CERT_CONTEXT
        DisposeCertificateCollection(ref result);
      }
    }

    /// <summary>
    /// Fetches a certificate from the specified store.
    /// </summary>
    /// <param name="store">the certificate store to search, cannot be null, must be open</param>
    /// <param name="findType">the criteria to locate a certificate</param>
    /// <param name="findValue">the search value</param>
    /// <param name="throwIfMultipleOrNoMatch">true to throw an exception if
    /// there are no matching certificates or more than one certificates match
    /// the criteria in <paramref name="findType"/>; use false to simply return null</param>
    /// <param name="filterPredicate">optional predicate to filter the matching certificates by</param>
    /// <returns>the matching certificate</returns>
    /// <exception cref="InvalidOperationException">if
    /// <paramref name="throwIfMultipleOrNoMatch"/> is true and there is not exactly one matching
    /// certificate in the specified store</exception>
    public static X509Certificate2 GetCertificateFromStore(
      X509Store store, X509FindType findType, object findValue, bool throwIfMultipleOrNoMatch,
      Predicate<X509Certificate2> filterPredicate = null
    ) {
      if (store == null) {
        throw new ArgumentNullException("store");
      }

      // Any location other than the two named values is shown as a placeholder in the error
      // messages below.
      var storeLocationString =
        store.Location == StoreLocation.CurrentUser || store.Location == StoreLocation.LocalMachine ?
        store.Location.ToString() :
        "<unknown store location>";

      // open a heap-allocated copy of CERT_CONTEXT for each found certificate
      X509Certificate2Collection matchingCertCollection = null;
      try {
        // Certificates rejected by the predicate are already disposed by FindCertificatesInStore,
        // so only the survivors are counted here.
        matchingCertCollection =
          FindCertificatesInStore(store, findType, findValue, filterPredicate);
        // Exactly one match returns a copy. Zero or two matches throw when
        // throwIfMultipleOrNoMatch is true, and otherwise return null.
        if (matchingCertCollection.Count == 1) {
          // return a copy of the matching cert since all the certificate objects
          // in the certificate collection, including the matching
          // certificate, are about to be disposed
          return new X509Certificate2(matchingCertCollection[0]);
        } else if (throwIfMultipleOrNoMatch) {
          // matching cert count not equal 1, but the caller expects exactly
          // one matching certificate
          if (matchingCertCollection.Count == 0) {
            // The message carries store name, location, find type and find value, so a failed
            // lookup can be told apart from other lookups in logs.
            throw new InvalidOperationException(
              string.Format(
                CultureInfo.InvariantCulture,
                "Cannot find the requested X.509 certificate (StoreName='{0}', StoreLocation='{1}', FindType='{2}', FindValue='{3}')",
                store.Name ?? "<unnamed store>", storeLocationString, findType, findValue
              )
            );
          } else {
            throw new InvalidOperationException(
              string.Format(
                CultureInfo.InvariantCulture,
                "Found more than one X.509 certificate (StoreName='{0}', StoreLocation='{1}', FindType='{2}', FindValue='{3}')",
                store.Name ?? "<unnamed store>", storeLocationString, findType, findValue
              )
            );
          }
        } else {
          // With throwIfMultipleOrNoMatch false, both zero and several matches give null, so the
          // caller cannot tell the two cases apart.
          return null;
        }
      } finally {
        // always clean up any heap-allocated copies of CERT_CONTEXT
        DisposeCertificateCollection(ref matchingCertCollection);
      }
    }

    /// <summary>
    /// Fetches all DNS names from the subject alternative name certificate extension and
    /// optionally decodes any punycoded domains.
    /// </summary>
    /// <param name="cert">the certificate to get the DNS names from</param>
    /// <param name="decodePunycode">true to decode punycoded domains, use false to keep the punycode domaines as-is</param>
    /// <returns>the DNS names</returns>
    /// <exception cref="ArgumentNullException">if <paramref name="cert"/> is null</exception>
    /// <exception cref="CryptographicException">if there are any errors while getting
    /// the certificate names</exception>
    public static IList<string> GetSubjectDnsNames(
      X509Certificate2 cert, bool decodePunycode = false
    ) {
      // The certificate is only read; it stays owned by the caller and is not disposed here.
      if (cert == null) {
        throw new ArgumentNullException("cert");
      }

      // The native context is released when the using block ends, after the names have been copied
      // into managed strings.
      using (var certContext = CAPIHelpers.GetCertificateHandle(cert)) {
        // get the number of characters in the subject DNS buffer
        var flags = CAPI.CertNameFlags.CERT_NAME_SEARCH_ALL_NAMES_FLAG;
        // Adds punycode decoding, so names stored as ASCII punycode come back in Unicode; without
        // it they are returned as stored.
        if (decodePunycode) {
          flags |= CAPI.CertNameFlags.CERT_NAME_STR_ENABLE_PUNYCODE_FLAG;
        }
        // The first call passes a null buffer and a length of zero to learn the needed size in
        // characters, terminators included.
        var charCount = CAPI.SafeNativeMethods.CertGetNameString(
          certContext, CAPI.CertNameType.CERT_NAME_DNS_TYPE,
          flags | CAPI.CertNameFlags.CERT_NAME_SEARCH_ALL_NAMES_FLAG,
          IntPtr.Zero, null, 0
        );
        // Zero is treated as failure, since even a certificate with no DNS names takes one
        // terminating character.
        if (charCount == 0) {
          throw new CryptographicException(
            string.Format(
              CultureInfo.InvariantCulture,
              "{0} failed: returned character count is 0", "CertGetNameString"
            )
          );
        }

        // allocate a buffer to hold the certificate DNS names
        var buf = new char[charCount];

        // write the subject DNS names to the buffer
        var charCount2 = CAPI.SafeNativeMethods.CertGetNameString(
          certContext, CAPI.CertNameType.CERT_NAME_DNS_TYPE,
          flags | CAPI.CertNameFlags.CERT_NAME_SEARCH_ALL_NAMES_FLAG,
          IntPtr.Zero, buf, charCount
        );

        // the string must be nullterminated - an invariant from CertGetNameString
        if (charCount2 != charCount) {
          // A different count on the second call means the data did not match the size just
          // queried, so the buffer is rejected rather than parsed.
          throw new CryptographicException(
            string.Format(
              CultureInfo.InvariantCulture,
              "{0} failed: returned character count changed across invocations",
              "CertGetNameString"
            )
          );
        }
        // Index charCount2 - 1 is in range because charCount2 equals charCount, which is at least
        // one here.
        if (buf[charCount2 - 1] != '\0') {
          throw new CryptographicException(
            string.Format(
              CultureInfo.InvariantCulture,
              "{0} failed: returned string was not null-terminated", "CertGetNameString"
            )
          );
        }

        // empty names
        if (charCount2 == 1) {
          // A one-character buffer holds only the terminator, so the certificate has no DNS names.
          return new List<string>();
        }

        // Several names come as null-terminated strings closed by an extra null. For example,
        // 'a.example\0b.example\0\0' is 21 characters with nulls at indexes 19 and 20.
        if (buf[charCount2 - 2] != '\0') {
          throw new CryptographicException(
            string.Format(
              CultureInfo.InvariantCulture,
              "{0} failed: returned string was not double null-terminated", "CertGetNameString"
            )
          );
        }

        // new char[1] is a one-element array holding '\0', so Split breaks on terminators and
        // RemoveEmptyEntries drops the empty pieces at the end; the example above yields a.example
        // and b.example.
        var nameList =
          new string(buf)
          .Split(
            new char[1], StringSplitOptions.RemoveEmptyEntries
          ).ToList();
        return nameList;
      }
    }

    /// <summary>
    /// Opens a new, in-memory certificate store with an unspecified name.
    /// </summary>
    /// <returns>the new memory store</returns>
    public static X509Store OpenMemoryStore() {
      // resultHandle is released as soon as the X509Store has been built from its raw handle; the
      // caller disposes the returned store.
      using (var resultHandle = CAPIHelpers.OpenMemoryStore()) {
        return new X509Store(resultHandle.DangerousGetHandle());
      }
    }

    /// <summary>
    /// Encodes the specified Unicode DNS name to its punycoded ASCII variant.
    /// </summary>
    /// <param name="s">the Unicode string</param>
    /// <returns>the punycoded, fully ASCII version of the Unicode string</returns>
    public static string PunycodeEncodeDnsName(string s) {
      return PunycodeDnsNameEncodeDecode(s, decode: false);
    }

    /// <summary>
    /// Decodes a punycoded, ASCII-encoded DNS string to its Unicode representation.
    /// </summary>
    /// <param name="s">the ASCII punycoded version of the Unicode string</param>
    /// <returns>the Unicode version of the specified ASCII string</returns>
    public static string PunycodeDecodeDnsName(string s) {
      return PunycodeDnsNameEncodeDecode(s, decode: true);
    }

    /// <summary>
    /// Round-trips s through the ASN.1 encoding of a one-entry alternate name. Encoding always
    /// applies punycode, so a Unicode name is stored in ASCII form. Decoding applies punycode only
    /// when decode is true. With decode false the result is that ASCII form; with decode true an
    /// ASCII punycoded input comes back in Unicode.
    /// </summary>
    private static string PunycodeDnsNameEncodeDecode(string s, bool decode) {
      // Null is rejected before any unmanaged memory is allocated, so nothing needs freeing on
      // this path.
      if (s == null) {
        throw new ArgumentNullException("s");
      }

      // P/Invoke doesn't handle nested structures well, use manual marshaling instead
      var hUniicodeHostName = IntPtr.Zero;
      // Each pointer stays zero until its memory is allocated or written, so the finally block
      // only destroys or frees what exists on the path that was taken.
      var hAltNameInfo = IntPtr.Zero;
      var hAltNameInfoStructure = IntPtr.Zero;
      var hAltNameEntry = IntPtr.Zero;
      byte[] encodedBytes;
      try {
        // The UTF-16 copy lives in unmanaged memory so the native entry can point at it until the
        // finally block frees it.
        hUniicodeHostName = Marshal.StringToHGlobalUni(s);

        // build the native certificate alt name info data structure
        var allocatedSize = Marshal.SizeOf<CAPI.CERT_ALT_NAME_INFO>()
          + // size of the outer structure
          Marshal.SizeOf<CAPI.CERT_ALT_NAME_ENTRY>(); // size of the single alt name entry
        // One block holds both structures: the outer info at offset 0 and the single entry right
        // after it. For example, if the info took 16 bytes, the entry would start at byte 16.
        hAltNameInfo = Marshal.AllocHGlobal(allocatedSize);

        // the alt name entry is stored right after the outer structure in the hAltNameInfo buffer
        var altNameEntry = new CAPI.CERT_ALT_NAME_ENTRY {
          dwAltNameChoice = CAPI.CertAltNameChoice.CERT_ALT_NAME_DNS_NAME, // see wincrypt.h,
          // CERT_ALT_NAME_DNS_NAME
          AltName = {
            pwszDNSName = hUniicodeHostName
          }
        };
        // fDeleteOld is false because the freshly allocated block holds no earlier structure to
        // release.
        Marshal.StructureToPtr(
          altNameEntry,
          IntPtr.Add(hAltNameInfo, Marshal.SizeOf<CAPI.CERT_ALT_NAME_INFO>()),
          false
        );
        // Set only after the entry has been written, so DestroyStructure in the finally block
        // never runs on memory that was never filled.
        hAltNameEntry = IntPtr.Add(hAltNameInfo, Marshal.SizeOf<CAPI.CERT_ALT_NAME_INFO>());

        // cAltEntry of 1 matches the single entry placed after the outer structure, and rgAltEntry
        // points at that entry.
        var altNameInfo = new CAPI.CERT_ALT_NAME_INFO {
          cAltEntry = 1,
          rgAltEntry = hAltNameEntry
        };
        Marshal.StructureToPtr(
          altNameInfo,
          hAltNameInfo,
          false
        );
        // Tracks that the outer structure has been written, separate from hAltNameInfo, which
        // tracks only that the block was allocated.
        hAltNameInfoStructure = hAltNameInfo;

        // encode the certificate alt name info structure, punycoding the DNS name
        encodedBytes = CAPI.CryptEncodeObjectEx(
          CAPI.CertEncodingType.X509_ASN_ENCODING,
          CAPI.CryptEncodeStructType.X509_ALTERNATE_NAME,
          altNameInfo,
          CAPI.CryptEncodeFlags.CRYPT_ENCODE_ENABLE_PUNYCODE_FLAG
        );
      } finally {
        // Structures are destroyed before the block holding them is freed, and the host name is
        // freed last because the entry pointed at it.
        if (hAltNameInfoStructure != IntPtr.Zero) {
          Marshal.DestroyStructure<CAPI.CERT_ALT_NAME_INFO>(hAltNameInfoStructure);
        }

        if (hAltNameEntry != IntPtr.Zero) {
          Marshal.DestroyStructure<CAPI.CERT_ALT_NAME_ENTRY>(hAltNameEntry);
        }

        Marshal.FreeHGlobal(hAltNameInfo);
        Marshal.FreeHGlobal(hUniicodeHostName);
      }

      // decode the certificate alt name info structure again, optionally decoding punycode
      var decodeOptions = decode ?
        CAPI.CryptDecodeFlags.CRYPT_DECODE_ENABLE_PUNYCODE_FLAG :
        (CAPI.CryptDecodeFlags)0;
      // The decoded handle owns the native output and is released on leaving the using block;
      // PtrToStringUni copies the name into a managed string before that happens.
      using (
        var decodedHandle = CAPI.CryptDecodeObjectEx(
          CAPI.CertEncodingType.X509_ASN_ENCODING,
          CAPI.CryptEncodeStructType.X509_ALTERNATE_NAME,
          encodedBytes,
          decodeOptions,
          out CAPI.CERT_ALT_NAME_INFO decodedStructObject
        )) {
        // Only the first entry is read, since exactly one entry was encoded.
        var decodedAltEntry = Marshal.PtrToStructure<CAPI.CERT_ALT_NAME_ENTRY>(decodedStructObject.rgAltEntry);
        return Marshal.PtrToStringUni(decodedAltEntry.AltName.pwszDNSName);
      }
    }
  }

  /// <summary>
  /// Defines a default <see cref="IX509ChainEngineFactory"/> that returns instances of
  /// <see cref="X509ChainEngine"/>.
  /// </summary>
  [ExcludeFromCodeCoverage]
  public class DefaultX509ChainEngineFactory : IX509ChainEngineFactory {
    #region IX509ChainEngineFactory implementation

    /// <summary>
    /// Returns a new, local computer-scoped certificate chain engine by creating and returning a
    /// new <see cref="X509ChainEngine"/> instance.
    /// </summary>
    /// <returns>the new certificate chain engine</returns>
    public IX509ChainEngine CreateCertificateChainEngine() {
      return new X509ChainEngine();
    }

    /// <summary>
    /// Creates and returns a new <see cref="X509ChainEngine"/> instance.
    /// </summary>
    /// <param name="useMachineContext">whether to use a local computer-scoped context or a
    /// user-scoped cetificate chain engine context</param>
    /// <returns>the new certificate chain engine</returns>
    public IX509ChainEngine CreateCertificateChainEngine(bool useMachineContext) {
      return new X509ChainEngine(useMachineContext);
    }

    #endregion
  }

  /// <summary>
  /// Defines a default <see cref="IX509StoreProvider"/> that creates new instances of
  /// <see cref="X509Store"/>.
  /// </summary>
  [ExcludeFromCodeCoverage]
  public class DefaultX509StoreProvider : IX509StoreProvider {
    #region IX509StoreProvider implementation

    /// <summary>
    /// Returns a new, open <see cref="X509Store"/> instance.
    /// </summary>
    /// <param name="storeLocation">the store location</param>
    /// <param name="storeName">the store name</param>
    /// <param name="openFlags">the store open flags</param>
    /// <returns>a new, open certificate store</returns>
    public X509Store OpenStore(
      StoreLocation storeLocation, StoreName storeName, OpenFlags openFlags
    ) {
      // The store is opened before it is returned, so the caller receives an open store and is
      // responsible for closing or disposing it.
      var store = new X509Store(storeName, storeLocation);
      store.Open(openFlags);
      return store;
    }

    #endregion
  }

  /// <summary>
  /// Default X.509 certificate chain implementation in managed code using
  /// P/Invoke and safe handles where necessary.
  /// </summary>
  public class X509Chain : IX509Chain {
    #region Private fields

    /// <summary>
    /// Owns the native chain context. parsedX509Chain reads the same chain through the raw handle,
    /// so this handle has to outlive every use of parsedX509Chain.
    /// </summary>
    private readonly CAPI.SafeCertChainContextHandle safeCertChainContextHandle;
    private readonly System.Security.Cryptography.X509Certificates.X509Chain parsedX509Chain;
    /// <summary>
    /// Set once by Dispose(bool); both policy checks test it before touching the handle.
    /// </summary>
    private bool disposed;

    #endregion

    internal X509Chain(
      CAPI.SafeCertChainContextHandle safeCertChainContextHandle
    ) {
      // A null or invalid handle is rejected before anything else is stored, so a constructed
      // instance always holds a valid chain context.
      if (safeCertChainContextHandle == null ||
          safeCertChainContextHandle.IsInvalid) {
        throw new ArgumentNullException(
          "safeCertChainContextHandle", "Invalid certificate chain"
        );
      }

      // The instance takes ownership of the handle and releases it in Dispose.
      this.safeCertChainContextHandle = safeCertChainContextHandle;

      // decode the context handle to something more usable
      // note: beware of the object lifetime issues!
      parsedX509Chain =
        new System.Security.Cryptography.X509Certificates.X509Chain(
          safeCertChainContextHandle.DangerousGetHandle()
        );
    }

    #region IX509Chain implementation

    /// <inheritdoc cref="IX509Chain.ChainStatus"/>
    public X509ChainStatus[] ChainStatus {
      get => parsedX509Chain.ChainStatus;
    }

    /// <inheritdoc cref="IX509Chain.ChainElements"/>
    public X509ChainElementCollection ChainElements {
      get => parsedX509Chain.ChainElements;
    }

    /// <summary>
    /// Disposes the safe certificate chain handle. Subsequent method calls on this
    /// instance throw an <see cref="ObjectDisposedException"/>. If omitted, the chain
    /// handles will be disposed at finalization.
    /// </summary>
    public void Dispose() {
      Dispose(true);
      GC.SuppressFinalize(this);
    }

    /// <inheritdoc cref="IX509Chain.VerifyBasePolicy"/>
    public bool VerifyBasePolicy(
      X509VerificationFlags verificationFlags, out uint dwError
    ) {
      if (disposed) {
        throw new ObjectDisposedException(GetType().FullName);
      }

      // No extra policy data is passed for the base policy; verificationFlags go straight into
      // dwFlags as their numeric value.
      var certChainPolicyParams = new CAPI.CERT_CHAIN_POLICY_PARA {
        cbSize = (uint)Marshal.SizeOf<CAPI.CERT_CHAIN_POLICY_PARA>(),
        dwFlags = (uint)verificationFlags,
        pvExtraPolicyPara = IntPtr.Zero
      };
      var certChainPolicyStatus = new CAPI.CERT_CHAIN_POLICY_STATUS {
        cbSize = (uint)Marshal.SizeOf<CAPI.CERT_CHAIN_POLICY_STATUS>()
      };
      // The outcome is read from the status structure, not from the call's return value.
      CAPI.CertVerifyCertificateChainPolicy(
        CAPI.CertChainPolicy.CERT_CHAIN_POLICY_BASE,
        safeCertChainContextHandle,
        certChainPolicyParams,
        ref certChainPolicyStatus
      );

      dwError = certChainPolicyStatus.dwError;

      // dwError of zero means the chain passed. Any other value is handed back through dwError,
      // and the method returns false.
      return certChainPolicyStatus.dwError == (uint)0;
    }

    /// <inheritdoc cref="IX509Chain.VerifySslPolicy"/>
    public bool VerifySslPolicy(
      bool isClient, string identity,
      X509VerificationFlags verificationFlags, out uint dwError
    ) {
      if (disposed) {
        throw new ObjectDisposedException(GetType().FullName);
      }

      // isClient maps to 1 and server use to 2, the authentication type values that the SSL policy
      // parameters expect.
      var authType = (CAPI.CertChainPolicyAuthenticationType)(uint)(isClient ? 1 : 2);
      // fdwChecks of zero ignores no errors; pwszServerName carries identity, so the policy can
      // match it against the chain's end certificate.
      var sslCertChainPolicyParams = new CAPI.SSL_EXTRA_CERT_CHAIN_POLICY_PARA {
        cbSize = (uint)Marshal.SizeOf<CAPI.SSL_EXTRA_CERT_CHAIN_POLICY_PARA>(),
        dwAuthType = authType,
        fdwChecks = 0,
        pwszServerName = identity
      };

      // get a global copy of the custom parameters - we need something that *persists* in memory
      // until CAPI.CertVerifyCertificateChainPolicy returns
      var sslCertChainPolicyParamsCopy = MarshalHelpers.MarshalStructureToHGlobalCopy(sslCertChainPolicyParams);
      // Everything after the copy runs inside try, so the unmanaged copy is freed on every path,
      // including a throwing policy call.
      try {
        // point the policy parameters at the unmanaged copy of the SSL extra policy parameters
        var certChainPolicyParams = new CAPI.CERT_CHAIN_POLICY_PARA {
          cbSize = (uint)Marshal.SizeOf<CAPI.CERT_CHAIN_POLICY_PARA>(),
          dwFlags = (uint)verificationFlags,
          pvExtraPolicyPara = sslCertChainPolicyParamsCopy
        };
        var certChainPolicyStatus = new CAPI.CERT_CHAIN_POLICY_STATUS {
          cbSize = (uint)Marshal.SizeOf<CAPI.CERT_CHAIN_POLICY_STATUS>()
        };
        CAPI.CertVerifyCertificateChainPolicy(
          CAPI.CertChainPolicy.CERT_CHAIN_POLICY_SSL,
          safeCertChainContextHandle,
          certChainPolicyParams,
          ref certChainPolicyStatus
        );

        // As in VerifyBasePolicy, dwError of zero means success and any other value is reported
        // through dwError.
        dwError = certChainPolicyStatus.dwError;

        return certChainPolicyStatus.dwError == (uint)0;
      } finally {
        // Frees the HGlobal copy only after CertVerifyCertificateChainPolicy has returned, since
        // the policy call reads it through pvExtraPolicyPara.
        MarshalHelpers.FreeHGlobalStructure<CAPI.SSL_EXTRA_CERT_CHAIN_POLICY_PARA>(sslCertChainPolicyParamsCopy);
      }
    }

    #endregion

    #region Disposal pattern

    /// <summary>
    /// Internal dispose function, supports the
    /// <see cref="System.IDisposable.Dispose"/> implementation.
    /// </summary>
    /// <param name="disposing">true if this method is called from
    /// <see cref="Dispose()"/> or false if this method is called from
    /// a finalizer</param>
    protected virtual void Dispose(bool disposing) {
      // Repeated calls return at once, so disposing twice does nothing more.
      if (disposed) {
        return;
      }

      // On the finalizer path only the flag is set; the handle is a SafeHandle, which has its own
      // finalization.
      if (disposing) {
        safeCertChainContextHandle.Dispose();
        // The managed wrapper is disposed as well, since it refers to the same chain context.
        parsedX509Chain.Dispose();
      }

      disposed = true;
    }

    #endregion
  }

  /// <summary>
  /// X.509 certificate chain builder implementation based the native Windows Certificate Store
  /// API.
  /// </summary>
  internal class X509ChainBuilder : X509ChainBuilderBase {
    #region Construction and destruction

    /// <summary>
    /// The engine that builds every chain from this builder's settings; the constructor stores it
    /// without a null check.
    /// </summary>
    private readonly X509ChainEngine chainEngine;

    protected internal X509ChainBuilder(X509ChainEngine chainEngine) {
      this.chainEngine = chainEngine;
    }

    #endregion

    #region X509ChainBuilderBase implementation

    public override IX509Chain Build(
      X509Certificate2 certificate
    ) {
      // The boolean settings are first turned into native flags; all other settings are passed
      // through unchanged.
      var extraChainFlags = GetExtraChainFlags();

      return chainEngine.BuildCertificateChain(
        certificate,
        ApplicationPolicy,
        CertificatePolicy,
        RevocationMode,
        RevocationFlag,
        VerificationTime,
        UrlRetrievalTimeout,
        ExtraStore,
        extraChainFlags
      );
    }

    private CAPI.CertChainFlags GetExtraChainFlags() {
      // For example, CacheEndCertificate and DisableAIA set to true give CERT_CHAIN_CACHE_END_CERT
      // | CERT_CHAIN_DISABLE_AIA, and all four false give 0.
      var chainFlags = (CAPI.CertChainFlags)0;

      if (CacheEndCertificate) {
        chainFlags |= CAPI.CertChainFlags.CERT_CHAIN_CACHE_END_CERT;
      }

      if (DisableAuthRootAutoUpdate) {
        chainFlags |= CAPI.CertChainFlags.CERT_CHAIN_DISABLE_AUTH_ROOT_AUTO_UPDATE;
      }

      if (UseVerificationTimeAsEndCertificateTimeStampTime) {
        chainFlags |= CAPI.CertChainFlags.CERT_CHAIN_TIMESTAMP_TIME;
      }

      if (DisableAIA) {
        chainFlags |= CAPI.CertChainFlags.CERT_CHAIN_DISABLE_AIA;
      }

      return chainFlags;
    }

    #endregion
  }

  /// <summary>
  /// Base class for X.509 certificate chain builders. Implements all source-code compatible
  /// setters that'd have been available if it was implemented in native code (as opposed to
  /// being a managed implementation).
  /// </summary>
  public abstract class X509ChainBuilderBase : IX509ChainBuilder {
    #region IX509ChainBuilder implementation

    /// <summary>
    /// Each subclass builds a chain for certificate from the settings below; X509ChainBuilder
    /// passes them to its X509ChainEngine.
    /// </summary>
    public abstract IX509Chain Build(
      X509Certificate2 certificate
    );

    /// <inheritdoc cref="IX509ChainBuilder.ApplicationPolicy"/>
    public OidCollection ApplicationPolicy { get; } = new OidCollection();

    /// <inheritdoc cref="IX509ChainBuilder.CertificatePolicy"/>
    public OidCollection CertificatePolicy { get; } = new OidCollection();

    /// <summary>
    /// Defaults to online revocation checking until a caller sets another mode.
    /// </summary>
    private X509RevocationMode revocationMode = X509RevocationMode.Online;

    /// <inheritdoc cref="IX509ChainBuilder.RevocationMode"/>
    public X509RevocationMode RevocationMode {
      get => revocationMode; set {
        // Only declared members are accepted. For example, (X509RevocationMode)42 throws
        // ArgumentException and leaves the previous value in place.
        if (Enum
          .GetValues(typeof(X509RevocationMode))
          .Cast<X509RevocationMode>()
          .All(x => value != x)) {
          throw new ArgumentException("Illegal enum value");
        }
        revocationMode = value;
      }
    }

    /// <summary>
    /// Defaults to ExcludeRoot until a caller sets another flag.
    /// </summary>
    private X509RevocationFlag revocationFlag = X509RevocationFlag.ExcludeRoot;

    /// <inheritdoc cref="IX509ChainBuilder.RevocationFlag"/>
    public X509RevocationFlag RevocationFlag {
      get => revocationFlag; set {
        // Same check as RevocationMode: a value that is not a declared X509RevocationFlag member
        // throws and the stored value is kept.
        if (Enum
          .GetValues(typeof(X509RevocationFlag))
          .Cast<X509RevocationFlag>()
          .All(x => value != x)) {
          throw new ArgumentException("Illegal enum value");
        }
        revocationFlag = value;
      }
    }

    /// <inheritdoc cref="IX509ChainBuilder.VerificationTime"/>
    public DateTime VerificationTime { get; set; } = DateTime.Now;

    /// <inheritdoc cref="IX509ChainBuilder.UrlRetrievalTimeout"/>
    public TimeSpan UrlRetrievalTimeout { get; set; } = new TimeSpan(0, 0, 0);

    /// <inheritdoc cref="IX509ChainBuilder.ExtraStore"/>
    public X509Certificate2Collection ExtraStore { get; } = new X509Certificate2Collection();

    /// <inheritdoc cref="IX509ChainBuilder.CacheEndCertificate"/>
    public bool CacheEndCertificate { get; set; } = false;

    /// <inheritdoc cref="IX509ChainBuilder.DisableAuthRootAutoUpdate"/>
    public bool DisableAuthRootAutoUpdate { get; set; } = false;

    /// <inheritdoc cref="IX509ChainBuilder.UseVerificationTimeAsEndCertificateTimeStampTime"/>
    public bool UseVerificationTimeAsEndCertificateTimeStampTime { get; set; } = false;

    /// <inheritdoc cref="IX509ChainBuilder.DisableAIA"/>
    public bool DisableAIA { get; set; } = false;

    #endregion
  }
}
