/*
 * Wraps the Windows crypt32 certificate API for the rest of the library. It declares the native
 * constants, flag enums and sequential-layout structs that mirror CryptoAPI data, the P/Invoke
 * entry points, SafeHandle types that free stores, certificate contexts, chains and chain engines,
 * and static wrappers that turn failed calls into CryptographicException. The wrappers that return
 * variable-size data use the native two-call pattern: a first call with no buffer reports the
 * size, the wrapper allocates that much, and a second call fills it. Buffers and handles handed
 * back are owned by the caller and must be disposed, and decoded structs hold pointers into the
 * buffer returned with them.
 */
using System;
using System.Runtime.CompilerServices;
using System.Runtime.ConstrainedExecution;
using System.Runtime.InteropServices;
using System.Runtime.InteropServices.ComTypes;
using FILETIME = System.Runtime.InteropServices.ComTypes.FILETIME;
using System.Security;
using System.Security.Cryptography;
using Microsoft.Win32.SafeHandles;

namespace Quabelix.Security.Cryptography
{
	/// <summary>
	/// Contains report and type definitions for the parts of Crypt32.dll
	/// used by classes within the Quabelix.Security.Cryptography implementation.
	/// </summary>
	internal abstract class CAPI
	{
		/// <summary>
		/// Kept as int because Marshal.GetLastWin32Error returns int. 0x80092004 is above
		/// int.MaxValue, so unchecked reinterprets the bits as -2146885628.
		/// CertGetCertificateContextProperty compares against this value to report a missing
		/// property as false instead of throwing.
		/// </summary>
		internal const int CRYPT_E_NOT_FOUND = unchecked((int)0x80092004);
		/// <summary>
		/// A dotted OID string. The Oid-taking decode and encode overloads below send such text to
		/// crypt32 as an ANSI string through Oid.Value.
		/// </summary>
		internal const string szOID_PKIX_OCSP_BASIC_SIGNED_RESPONSE = "1.3.6.1.5.5.7.48.1.1";
		internal const string szOID_ROOT_PROGRAM_FLAGS = "1.3.6.1.4.1.311.60.1.1";

		/// <summary>
		/// The abstract class plus protected constructor keeps it from being instantiated on its
		/// own, while its static wrappers and nested types are reached through the type name.
		/// </summary>
		protected CAPI()
		{
		}

		/// <summary>
		/// The first four members count up from 0. The explicit 5 restarts counting, so
		/// OCSP_UNAUTHORIZED_RESPONSE is 6. No member is 4, so casting 4 gives an unnamed value
		/// that a switch must handle in its default branch.
		/// </summary>
		internal enum OcspResponseStatus : uint
		{
			OCSP_SUCCESSFUL_RESPONSE,
			OCSP_MALFORMED_REQUEST_RESPONSE,
			OCSP_INTERNAL_ERROR_RESPONSE,
			OCSP_TRY_LATER_RESPONSE,
			OCSP_SIG_REQUIRED_RESPONSE = 5,
			OCSP_UNAUTHORIZED_RESPONSE,
		}

		/// <summary>
		/// Numbered 0 to 2 in order. The uint base matches the width of
		/// OCSP_BASIC_RESPONSE_ENTRY.dwCertStatus, which is typed with this enum.
		/// </summary>
		internal enum OcspCertStatus : uint
		{
			OCSP_BASIC_GOOD_CERT_STATUS,
			OCSP_BASIC_REVOKED_CERT_STATUS,
			OCSP_BASIC_UNKNOWN_CERT_STATUS,
		}

		/// <summary>
		/// Values are explicit because 7 has no member here.
		/// OCSP_BASIC_REVOKED_INFO.dwCrlReasonCode is typed with this enum.
		/// </summary>
		internal enum CrlReasonCode : uint
		{
			CRL_REASON_UNSPECIFIED = 0,
			CRL_REASON_KEY_COMPROMISE = 1,
			CRL_REASON_CA_COMPROMISE = 2,
			CRL_REASON_AFFILIATION_CHANGED = 3,
			CRL_REASON_SUPERSEDED = 4,
			CRL_REASON_CESSATION_OF_OPERATION = 5,
			CRL_REASON_CERTIFICATE_HOLD = 6,
			CRL_REASON_REMOVE_FROM_CRL = 8,
		}

		/// <summary>
		/// Predefined engine values rather than real handles. Passing one through a
		/// SafeCertChainEngineHandle would make ReleaseHandle call CertFreeCertificateChainEngine
		/// on it, so the IntPtr overloads of CertGetCertificateChain take them instead; for example
		/// new IntPtr((int)HCCE_LOCAL_MACHINE) is 1.
		/// </summary>
		internal enum CertChainEngineHandle
		{
			HCCE_CURRENT_USER = 0,
			HCCE_LOCAL_MACHINE = 1,
		}

		/// <summary>
		/// Selects which member of CERT_ALT_NAME_ENTRY.AltNameUnion is meaningful for an entry.
		/// Values 4 and 6 have no member, so other choices arrive as unnamed values.
		/// </summary>
		internal enum CertAltNameChoice : uint
		{
			CERT_ALT_NAME_OTHER_NAME = 1,
			CERT_ALT_NAME_RFC822_NAME = 2,
			CERT_ALT_NAME_DNS_NAME = 3,
			CERT_ALT_NAME_DIRECTORY_NAME = 5,
			CERT_ALT_NAME_URL = 7,
			CERT_ALT_NAME_IP_ADDRESS = 8,
			CERT_ALT_NAME_REGISTERED_ID = 9,
		}

		/// <summary>
		/// Implicit counting gives BASE 1 through SSL_F12 9. CertVerifyCertificateChainPolicy casts
		/// the value to IntPtr and passes it where crypt32 expects the policy OID, so inserting a
		/// member would change the policy sent for every later one.
		/// </summary>
		internal enum CertChainPolicy
		{
			CERT_CHAIN_POLICY_BASE = 1,
			CERT_CHAIN_POLICY_AUTHENTICODE,
			CERT_CHAIN_POLICY_AUTHENTICODE_TS,
			CERT_CHAIN_POLICY_SSL,
			CERT_CHAIN_POLICY_BASIC_CONSTRAINTS,
			CERT_CHAIN_POLICY_NT_AUTH,
			CERT_CHAIN_POLICY_MICROSOFT_ROOT,
			CERT_CHAIN_POLICY_EV,
			CERT_CHAIN_POLICY_SSL_F12,
		}

		/// <summary>
		/// The values are handed to crypt32 as small integers in place of a provider-name string,
		/// through new IntPtr((int)storeProvider) in CertOpenStore, so each number must match the
		/// native provider number exactly.
		/// </summary>
		internal enum CertStoreProvider
		{
			CERT_STORE_PROV_MSG = 1,
			CERT_STORE_PROV_MEMORY,
			CERT_STORE_PROV_FILE,
			CERT_STORE_PROV_REG,
			CERT_STORE_PROV_PKCS7,
			CERT_STORE_PROV_SERIALIZED,
			CERT_STORE_PROV_FILENAME_A,
			CERT_STORE_PROV_FILENAME_W,
			/// <summary>
			/// An alias takes FILENAME_W's value 8, and the next implicit member continues from the
			/// alias, so SYSTEM_A is 9. SYSTEM then aliases 10, COLLECTION is 11, and the registry
			/// and physical pairs land on 12, 13 and 14.
			/// </summary>
			CERT_STORE_PROV_FILENAME = CERT_STORE_PROV_FILENAME_W,
			CERT_STORE_PROV_SYSTEM_A,
			CERT_STORE_PROV_SYSTEM_W,
			CERT_STORE_PROV_SYSTEM = CERT_STORE_PROV_SYSTEM_W,
			CERT_STORE_PROV_COLLECTION,
			CERT_STORE_PROV_SYSTEM_REGISTRY_A,
			CERT_STORE_PROV_SYSTEM_REGISTRY_W,
			CERT_STORE_PROV_SYSTEM_REGISTRY = CERT_STORE_PROV_SYSTEM_REGISTRY_W,
			CERT_STORE_PROV_PHYSICAL_W,
			CERT_STORE_PROV_PHYSICAL = CERT_STORE_PROV_PHYSICAL_W,
			/// <summary>
			/// The explicit 16 skips 15. PKCS12 follows the LDAP alias and comes out as 17; adding
			/// a member above this line shifts only the implicit values before it.
			/// </summary>
			CERT_STORE_PROV_LDAP_W = 16,
			CERT_STORE_PROV_LDAP = CERT_STORE_PROV_LDAP_W,
			CERT_STORE_PROV_PKCS12,
		}

		/// <summary>
		/// Combinable bits: X509_ASN_ENCODING | PKCS_7_ASN_ENCODING is 0x00010001, the form used
		/// when a call handles both certificate and message encodings.
		/// </summary>
		[Flags]
		internal enum CertEncodingType : uint
		{
			X509_ASN_ENCODING = 0x00000001,
			PKCS_7_ASN_ENCODING = 0x00010000,
		}

		/// <summary>
		/// Passed to CertAddCertificateLinkToStore to decide what happens when the store already
		/// holds a matching certificate.
		/// </summary>
		internal enum CertStoreAddDisposition : uint
		{
			CERT_STORE_ADD_NEW = 1,
			CERT_STORE_ADD_USE_EXISTING = 2,
			CERT_STORE_ADD_REPLACE_EXISTING = 3,
			CERT_STORE_ADD_ALWAYS = 4,
			CERT_STORE_ADD_REPLACE_EXISTING_INHERIT_PROPERTIES = 5,
			CERT_STORE_ADD_NEWER = 6,
			CERT_STORE_ADD_NEWER_INHERIT_PROPERTIES = 7,
		}

		/// <summary>
		/// Control codes for CertControlStore; the meaning of the flags and of pvCtrlPara depends
		/// on which code is sent.
		/// </summary>
		internal enum CertStoreCtrlType : uint
		{
			CERT_STORE_CTRL_RESYNC = 1,
			CERT_STORE_CTRL_NOTIFY_CHANGE = 2,
			CERT_STORE_CTRL_COMMIT = 3,
			CERT_STORE_CTRL_AUTO_RESYNC = 4,
			CERT_STORE_CTRL_CANCEL_NOTIFY = 5,
		}

		/// <summary>
		/// INHIBIT_DUPLICATE_HANDLE and COMMIT_FORCE share the value 1, so a flag's meaning comes
		/// from the control type sent with it. The enum lacks [Flags], so a combined value prints
		/// as a number rather than as names.
		/// </summary>
		internal enum CertStoreCtrlFlags : uint
		{
			CERT_STORE_CTRL_INHIBIT_DUPLICATE_HANDLE_FLAG = 0x00000001,
			CERT_STORE_CTRL_COMMIT_FORCE_FLAG = 0x00000001,
			CERT_STORE_CTRL_COMMIT_CLEAR_FLAG = 0x00000002,
		}

		/// <summary>
		/// Used both for CERT_CHAIN_ENGINE_CONFIG.dwFlags and for the dwFlags argument of
		/// CertGetCertificateChain; the revocation bits sit in the high nibble.
		/// </summary>
		[Flags]
		internal enum CertChainFlags : uint
		{
			CERT_CHAIN_CACHE_END_CERT = 0x00000001,
			CERT_CHAIN_CACHE_ONLY_URL_RETRIEVAL = 0x00000004,
			CERT_CHAIN_USE_LOCAL_MACHINE_STORE = 0x00000008,
			CERT_CHAIN_ENABLE_CACHE_AUTO_UPDATE = 0x00000010,
			CERT_CHAIN_ENABLE_SHARE_STORE = 0x00000020,
			CERT_CHAIN_DISABLE_PASS1_QUALITY_FILTERING = 0x00000040,
			CERT_CHAIN_RETURN_LOWER_QUALITY_CONTEXTS = 0x00000080,
			CERT_CHAIN_DISABLE_AUTH_ROOT_AUTO_UPDATE = 0x00000100,
			CERT_CHAIN_TIMESTAMP_TIME = 0x00000200,
			CERT_CHAIN_ENABLE_PEER_TRUST = 0x00000400,
			CERT_CHAIN_DISABLE_MY_PEER_TRUST = 0x00000800,
			CERT_CHAIN_DISABLE_AIA = 0x00002000,
			CERT_CHAIN_REVOCATION_CHECK_OCSP_CERT = 0x04000000,
			CERT_CHAIN_REVOCATION_ACCUMULATIVE_TIMEOUT = 0x08000000,
			CERT_CHAIN_REVOCATION_CHECK_END_CERT = 0x10000000,
			CERT_CHAIN_REVOCATION_CHECK_CHAIN = 0x20000000,
			CERT_CHAIN_REVOCATION_CHECK_CHAIN_EXCLUDE_ROOT = 0x40000000,
			/// <summary>
			/// 0x80000000 fits only because the underlying type is uint; an int-backed enum would
			/// need an unchecked cast here.
			/// </summary>
			CERT_CHAIN_REVOCATION_CHECK_CACHE_ONLY = 0x80000000,
		}

		[Flags]
		internal enum CertChainExclusiveFlags : uint
		{
			CERT_CHAIN_EXCLUSIVE_ENABLE_CA_FLAG = 0x00000001,
		}

		/// <summary>
		/// Bits placed in SSL_EXTRA_CERT_CHAIN_POLICY_PARA.fdwChecks to have the SSL policy skip
		/// individual checks.
		/// </summary>
		[Flags]
		internal enum CertChainPolicySecurityFlags : uint
		{
			SECURITY_FLAG_IGNORE_REVOCATION = 0x00000080,
			SECURITY_FLAG_IGNORE_UNKNOWN_CA = 0x00000100,
			SECURITY_FLAG_IGNORE_WRONG_USAGE = 0x00000200,
			SECURITY_FLAG_IGNORE_CERT_CN_INVALID = 0x00001000,
			SECURITY_FLAG_IGNORE_CERT_DATE_INVALID = 0x00002000,
		}

		/// <summary>
		/// Tells the SSL policy whether the chain belongs to a client or a server, through
		/// SSL_EXTRA_CERT_CHAIN_POLICY_PARA.dwAuthType.
		/// </summary>
		internal enum CertChainPolicyAuthenticationType : uint
		{
			AUTHTYPE_CLIENT = 1,
			AUTHTYPE_SERVER = 2,
		}

		/// <summary>
		/// Passed to CertOpenStore as dwFlags; CREATE_NEW and OPEN_EXISTING choose whether the
		/// store must be new or must already exist.
		/// </summary>
		[Flags]
		internal enum CertStoreOpenFlags : uint
		{
			CERT_STORE_NO_CRYPT_RELEASE_FLAG = 0x00000001,
			CERT_STORE_SET_LOCALIZED_NAME_FLAG = 0x00000002,
			CERT_STORE_DEFER_CLOSE_UNTIL_LAST_FREE_FLAG = 0x00000004,
			CERT_STORE_DELETE_FLAG = 0x00000010,
			CERT_STORE_SHARE_CONTEXT_FLAG = 0x00000080,
			CERT_STORE_ENUM_ARCHIVED_FLAG = 0x00000200,
			CERT_STORE_UPDATE_KEYID_FLAG = 0x00000400,
			CERT_STORE_BACKUP_RESTORE_FLAG = 0x00000800,
			CERT_STORE_MAXIMUM_ALLOWED_FLAG = 0x00001000,
			CERT_STORE_CREATE_NEW_FLAG = 0x00002000,
			CERT_STORE_OPEN_EXISTING_FLAG = 0x00004000,
			CERT_STORE_READONLY_FLAG = 0x00008000,
		}

		/// <summary>
		/// Implicit counting gives EMAIL 1, RDN 2, ATTR 3, SIMPLE_DISPLAY 4, FRIENDLY_DISPLAY 5,
		/// DNS 6, URL 7 and UPN 8, the dwType values CertGetNameString expects.
		/// </summary>
		internal enum CertNameType : uint
		{
			CERT_NAME_EMAIL_TYPE = 1,
			CERT_NAME_RDN_TYPE,
			CERT_NAME_ATTR_TYPE,
			CERT_NAME_SIMPLE_DISPLAY_TYPE,
			CERT_NAME_FRIENDLY_DISPLAY_TYPE,
			CERT_NAME_DNS_TYPE,
			CERT_NAME_URL_TYPE,
			CERT_NAME_UPN_TYPE,
		}

		[Flags]
		internal enum CertNameFlags : uint
		{
			CERT_NAME_ISSUER_FLAG = 0x00000001,
			CERT_NAME_SEARCH_ALL_NAMES_FLAG = 0x00000002,
			CERT_NAME_DISABLE_IE4_UTF8_FLAG = 0x00010000,
			CERT_NAME_STR_ENABLE_PUNYCODE_FLAG = 0x00200000,
		}

		/// <summary>
		/// Property ids for the get and set wrappers; several ids share a number, so compare by
		/// value rather than by name.
		/// </summary>
		internal enum CertPropertyId : uint
		{
			CERT_KEY_PROV_HANDLE_PROP_ID = 1,
			CERT_KEY_PROV_INFO_PROP_ID = 2,
			CERT_HASH_PROP_ID = 3,
			/// <summary>
			/// Same value as CERT_HASH_PROP_ID. With duplicate values, ToString and Enum.GetName
			/// may report either name.
			/// </summary>
			CERT_SHA1_HASH_PROP_ID = 3,
			CERT_MD5_HASH_PROP_ID = 4,
			CERT_KEY_CONTEXT_PROP_ID = 5,
			CERT_KEY_SPEC_PROP_ID = 6,
			CERT_CTL_USAGE_PROP_ID = 9,
			/// <summary>
			/// Shares 9 with CERT_CTL_USAGE_PROP_ID, so a property read under either name returns
			/// the same data.
			/// </summary>
			CERT_ENHKEY_USAGE_PROP_ID = 9,
			CERT_NEXT_UPDATE_LOCATION_PROP_ID = 10,
			CERT_FRIENDLY_NAME_PROP_ID = 11,
			CERT_PVK_FILE_PROP_ID = 12,
			CERT_DESCRIPTION_PROP_ID = 13,
			CERT_ACCESS_STATE_PROP_ID = 14,
			CERT_SIGNATURE_HASH_PROP_ID = 15,
			CERT_SMART_CARD_DATA_PROP_ID = 16,
			CERT_ARCHIVED_PROP_ID = 19,
			CERT_KEY_IDENTIFIER_PROP_ID = 20,
			CERT_AUTO_ENROLL_PROP_ID = 21,
			CERT_PUBKEY_ALG_PARA_PROP_ID = 22,
			CERT_CROSS_CERT_DIST_POINTS_PROP_ID = 23,
			CERT_ISSUER_PUBLIC_KEY_MD5_HASH_PROP_ID = 24,
			CERT_SUBJECT_PUBLIC_KEY_MD5_HASH_PROP_ID = 25,
			CERT_ENROLLMENT_PROP_ID = 26,
			CERT_DATE_STAMP_PROP_ID = 27,
			CERT_ISSUER_SERIAL_NUMBER_MD5_HASH_PROP_ID = 28,
			CERT_SUBJECT_NAME_MD5_HASH_PROP_ID = 29,
			CERT_EXTENDED_ERROR_INFO_PROP_ID = 30,
			CERT_RENEWAL_PROP_ID = 64,
			CERT_ARCHIVED_KEY_HASH_PROP_ID = 65,
			CERT_AIA_URL_RETRIEVED_PROP_ID = 67,
			CERT_AUTHORITY_INFO_ACCESS_PROP_ID = 68,
			CERT_OCSP_RESPONSE_PROP_ID = 70,
			CERT_REQUEST_ORIGINATOR_PROP_ID = 71,
			CERT_SMART_CARD_ROOT_INFO_PROP_ID = 76,
			CERT_NCRYPT_KEY_HANDLE_PROP_ID = 78,
			CERT_HCRYPTPROV_OR_NCRYPT_KEY_HANDLE_PROP_ID = 79,
			CERT_SUBJECT_INFO_ACCESS_PROP_ID = 80,
			CERT_CA_OCSP_AUTHORITY_INFO_ACCESS_PROP_ID = 81,
			CERT_CA_DISABLE_CRL_PROP_ID = 82,
			CERT_ROOT_PROGRAM_CERT_POLICIES_PROP_ID = 83,
			CERT_ROOT_PROGRAM_NAME_CONSTRAINTS_PROP_ID = 84,
			CERT_SUBJECT_OCSP_AUTHORITY_INFO_ACCESS_PROP_ID = 85,
			CERT_SIGN_HASH_CNG_ALG_PROP_ID = 89,
			CERT_SUBJECT_PUB_KEY_BIT_LENGTH_PROP_ID = 92,
			CERT_PUB_KEY_CNG_ALG_BIT_LENGTH_PROP_ID = 93,
			CERT_AUTH_ROOT_SHA256_HASH_PROP_ID = 98,
			CERT_NCRYPT_KEY_HANDLE_TRANSFER_PROP_ID = 99,
			CERT_HCRYPTPROV_TRANSFER_PROP_ID = 100,
			CERT_DISALLOWED_FILETIME_PROP_ID = 104,
			CERT_ROOT_PROGRAM_CHAIN_POLICIES_PROP_ID = 105,
			CERT_SHA256_HASH_PROP_ID = 107,
			CERT_OCSP_MUST_STAPLE_PROP_ID = 121,
			CERT_DISALLOWED_ENHKEY_USAGE_PROP_ID = 122,
			CERT_NONCOMPLIANT_ROOT_URL_PROP_ID = 123,
			CERT_NOT_BEFORE_FILETIME_PROP_ID = 126,
			CERT_NOT_BEFORE_ENHKEY_USAGE_PROP_ID = 127,
		}

		[Flags]
		internal enum CertChainStrongSignFlags : uint
		{
			CERT_CHAIN_STRONG_SIGN_DISABLE_END_CHECK_FLAG = 0x0001,
		}

		/// <summary>
		/// Zero is AND, so a default-initialised CERT_USAGE_MATCH asks for the AND match type.
		/// </summary>
		internal enum CertUsageMatchType : uint
		{
			USAGE_MATCH_TYPE_AND = 0x00000000,
			USAGE_MATCH_TYPE_OR = 0x00000001,
		}

		/// <summary>
		/// CryptAcquireCertificateCngPrivateKey passes CRYPT_ACQUIRE_ONLY_NCRYPT_KEY_FLAG alone, so
		/// the acquired handle is always an NCrypt key handle.
		/// </summary>
		[Flags]
		internal enum CryptAcquireCertificatePrivateKeyFlags : uint
		{
			CRYPT_ACQUIRE_CACHE_FLAG = 0x00000001,
			CRYPT_ACQUIRE_USE_PROV_INFO_FLAG = 0x00000002,
			CRYPT_ACQUIRE_COMPARE_KEY_FLAG = 0x00000004,
			CRYPT_ACQUIRE_NO_HEALING = 0x00000008,
			CRYPT_ACQUIRE_SILENT_FLAG = 0x00000040,
			CRYPT_ACQUIRE_ALLOW_NCRYPT_KEY_FLAG = 0x00010000,
			CRYPT_ACQUIRE_PREFER_NCRYPT_KEY_FLAG = 0x00020000,
			CRYPT_ACQUIRE_ONLY_NCRYPT_KEY_FLAG = 0x00040000,
		}

		internal enum CryptKeySpec : uint
		{
			AT_KEYEXCHANGE = 0x00000001,
			AT_SIGNATURE = 0x00000002,
			/// <summary>
			/// 0xFFFFFFFF marks a key handle as an NCrypt key rather than a legacy AT_ key pair; it
			/// needs the uint base.
			/// </summary>
			CERT_NCRYPT_KEY_SPEC = 0xFFFFFFFF,
		}

		internal enum CtlVersion : uint
		{
			CTL_V1 = 0x00000000,
		}

		[Flags]
		internal enum CryptDecodeFlags : uint
		{
			CRYPT_DECODE_NOCOPY_FLAG = 0x00000001,
			CRYPT_DECODE_TO_BE_SIGNED_FLAG = 0x00000002,
			CRYPT_DECODE_SHARE_OID_STRING_FLAG = 0x00000004,
			CRYPT_DECODE_NO_SIGNATURE_BYTE_REVERSAL_FLAG = 0x00000008,
			/// <summary>
			/// Both CryptDecodeObjectEx wrappers reject this flag because they pass their own
			/// buffer in pvStructInfo; with it, crypt32 would allocate memory itself and write a
			/// pointer there.
			/// </summary>
			CRYPT_DECODE_ALLOC_FLAG = 0x00008000,
			CRYPT_UNICODE_NAME_DECODE_DISABLE_IE4_UTF8_FLAG = 0x01000000,
			CRYPT_DECODE_ENABLE_PUNYCODE_FLAG = 0x02000000,
		}

		[Flags]
		internal enum CryptEncodeFlags : uint
		{
			/// <summary>
			/// Rejected by both CryptEncodeObjectEx wrappers, which size and supply the output
			/// array themselves.
			/// </summary>
			CRYPT_ENCODE_ALLOC_FLAG = 0x00008000,
			CRYPT_ENCODE_ENABLE_PUNYCODE_FLAG = 0x00020000,

			CRYPT_UNICODE_NAME_ENCODE_FORCE_UTF8_UNICODE_FLAG = 0x10000000,
			CRYPT_UNICODE_NAME_ENCODE_ENABLE_UTF8_UNICODE_FLAG = 0x20000000,
			CRYPT_UNICODE_NAME_ENCODE_DISABLE_CHECK_TYPE_FLAG = 0x40000000,
			CRYPT_UNICODE_NAME_ENCODE_ENABLE_T61_UNICODE_FLAG = 0x80000000,
		}

		/// <summary>
		/// The numbers go to crypt32 as small integers cast to IntPtr in place of a struct-type
		/// string. Implicit counting starts at 1, and each alias resets the counter to its own
		/// value, as the trailing comments show.
		/// </summary>
		internal enum CryptEncodeStructType
		{
			X509_CERT = 1,
			X509_CERT_TO_BE_SIGNED,
			X509_CERT_CRL_TO_BE_SIGNED,
			X509_CERT_REQUEST_TO_BE_SIGNED,
			X509_EXTENSIONS,
			X509_NAME_VALUE,
			X509_ANY_STRING = X509_NAME_VALUE,  // 6
			X509_NAME,
			X509_PUBLIC_KEY_INFO,
			X509_AUTHORITY_KEY_ID,
			X509_KEY_ATTRIBUTES,
			X509_KEY_USAGE_RESTRICTION,
			X509_ALTERNATE_NAME,
			X509_BASIC_CONSTRAINTS,
			X509_KEY_USAGE,
			X509_BASIC_CONSTRAINTS2,
			X509_CERT_POLICIES,
			PKCS_UTC_TIME,
			PKCS_TIME_REQUEST,
			RSA_CSP_PUBLICKEYBLOB,
			X509_UNICODE_NAME,
			X509_KEYGEN_REQUEST_TO_BE_SIGNED,
			PKCS_ATTRIBUTE,
			PKCS_CONTENT_INFO_SEQUENCE_OF_ANY,
			X509_UNICODE_NAME_VALUE,
			X509_UNICODE_ANY_STRING = X509_UNICODE_NAME_VALUE,  // 24
			X509_OCTET_STRING,
			X509_BITS,
			X509_INTEGER,
			X509_MULTI_BYTE_INTEGER,
			X509_ENUMERATED,
			X509_CRL_REASON_CODE = X509_ENUMERATED,  // 29
			X509_CHOICE_OF_TIME,
			X509_AUTHORITY_KEY_ID2,
			X509_AUTHORITY_INFO_ACCESS,
			X509_SUBJECT_INFO_ACCESS = X509_AUTHORITY_INFO_ACCESS,  // 32
			PKCS_CONTENT_INFO,
			X509_SEQUENCE_OF_ANY,
			X509_CRL_DIST_POINTS,
			X509_ENHANCED_KEY_USAGE,
			PKCS_CTL,
			X509_MULTI_BYTE_UINT,
			X509_DSS_PUBLICKEY = X509_MULTI_BYTE_UINT,  // 38
			X509_DSS_PARAMETERS,
			X509_DSS_SIGNATURE,
			PKCS_RC2_CBC_PARAMETERS,
			PKCS_SMIME_CAPABILITIES,
			PKCS_RSA_PRIVATE_KEY,
			PKCS_PRIVATE_KEY_INFO,
			/// <summary>
			/// Counting on from X509_DSS_PUBLICKEY at 38 puts this at 45. The next member is an
			/// explicit 47, so 46 has no name.
			/// </summary>
			PKCS_ENCRYPTED_PRIVATE_KEY_INFO,

			X509_ECC_SIGNATURE = 47,
			X509_CERT_PAIR = 53,
			X509_ISSUING_DIST_POINT = 54,
			X509_NAME_CONSTRAINTS = 55,
			X509_POLICY_MAPPINGS = 56,
			X509_POLICY_CONSTRAINTS = 57,
			X509_CROSS_CERT_DIST_POINTS = 58,
			CMC_DATA = 59,
			CMC_RESPONSE = 60,
			CMC_STATUS = 61,
			CMC_ADD_EXTENSIONS = 62,
			CMC_ADD_ATTRIBUTES = 63,
			X509_CERTIFICATE_TEMPLATE = 64,
			OCSP_SIGNED_REQUEST = 65,
			OCSP_REQUEST = 66,
			OCSP_RESPONSE = 67,
			OCSP_BASIC_SIGNED_RESPONSE = 68,
			OCSP_BASIC_RESPONSE = 69,
			X509_LOGOTYPE_EXT = 70,
			X509_BIOMETRIC_EXT = 71,

			CNG_RSA_PUBLIC_KEY_BLOB = 72,

			X509_OBJECT_IDENTIFIER = 73,
			X509_ALGORITHM_IDENTIFIER = 74,
			PKCS_RSA_SSA_PSS_PARAMETERS = 75,
			PKCS_RSAES_OAEP_PARAMETERS = 76,
			ECC_CMS_SHARED_INFO = 77,

			X509_ECC_PRIVATE_KEY = 82,
			CNG_RSA_PRIVATE_KEY_BLOB = 83,

			/// <summary>
			/// Passed through the same IntPtr cast as the smaller values, so these two are also
			/// plain numbers rather than strings.
			/// </summary>
			PKCS7_SIGNER_INFO = 500,
			CMS_SIGNER_INFO = 501,
		}

		/// <summary>
		/// Bits for EV_EXTRA_CERT_CHAIN_POLICY_PARA.dwRootProgramQualifierFlags.
		/// </summary>
		[Flags]
		internal enum CertRootProgramQualifierFlags : uint
		{
			CERT_ROOT_PROGRAM_FLAG_SUBJECT_LOGO = 0x00000020,
			CERT_ROOT_PROGRAM_FLAG_LSC = 0x00000040,
			CERT_ROOT_PROGRAM_FLAG_ORG = 0x00000080,
		}

		/// <summary>
		/// Extra input for the SSL chain policy, reached through
		/// CERT_CHAIN_POLICY_PARA.pvExtraPolicyPara. The caller sets cbSize to Marshal.SizeOf of
		/// this struct before the call.
		/// </summary>
		[StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
		internal struct SSL_EXTRA_CERT_CHAIN_POLICY_PARA
		{
			internal uint cbSize;
			internal CertChainPolicyAuthenticationType dwAuthType;
			internal CertChainPolicySecurityFlags fdwChecks;
			/// <summary>
			/// Marshaled as a pointer to a native UTF-16 copy of the host name, which the SSL
			/// policy compares against the certificate; a null string becomes a null pointer.
			/// </summary>
			[MarshalAs(UnmanagedType.LPWStr)]
			internal string pwszServerName;
		}

		/// <summary>
		/// Extra input for the EV policy, reached through pvExtraPolicyPara like the SSL variant.
		/// </summary>
		[StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
		internal struct EV_EXTRA_CERT_CHAIN_POLICY_PARA
		{
			internal uint cbSize;
			internal CertRootProgramQualifierFlags dwRootProgramQualifierFlags;
		}

		/// <summary>
		/// Filled by the EV policy through CERT_CHAIN_POLICY_STATUS.pvExtraPolicyStatus. cbSize
		/// must be set before the call so crypt32 knows how much it may write.
		/// </summary>
		[StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
		internal struct EV_EXTRA_CERT_CHAIN_POLICY_STATUS
		{
			internal uint cbSize;
			internal uint dwQualifiers;
			internal uint dwIssuanceUsageIndex;
		}

		/// <summary>
		/// One alternative name, such as a DNS name, e-mail address, URL or IP address, read from a
		/// CERT_ALT_NAME_INFO array.
		/// </summary>
		[StructLayout(LayoutKind.Sequential)]
		internal struct CERT_ALT_NAME_ENTRY
		{
			/// <summary>
			/// Decides which union member below is valid. For example, CERT_ALT_NAME_DNS_NAME (3)
			/// means pwszDNSName points to a null-terminated UTF-16 string, readable with
			/// Marshal.PtrToStringUni.
			/// </summary>
			internal CertAltNameChoice dwAltNameChoice;
			internal AltNameUnion AltName;

			/// <summary>
			/// Every member starts at offset 0, mirroring the native union, so reading any member
			/// other than the one dwAltNameChoice names yields reinterpreted bits.
			/// </summary>
			[StructLayout(LayoutKind.Explicit)]
			internal struct AltNameUnion
			{
				// pOtherName | pwszRfc822Name | pwszDNSName | pwszURL | pszRegisteredID
				[FieldOffset(0)] internal IntPtr pOtherName;
				[FieldOffset(0)] internal IntPtr pwszRfc822Name;
				[FieldOffset(0)] internal IntPtr pwszDNSName;
				/// <summary>
				/// The blob members overlap the pointer members. The union's size is that of
				/// CRYPTOAPI_BLOB, the largest member, so Marshal.SizeOf&lt;CERT_ALT_NAME_ENTRY&gt;
				/// gives the stride between native entries.
				/// </summary>
				[FieldOffset(0)] internal CRYPTOAPI_BLOB DirectoryName;
				[FieldOffset(0)] internal IntPtr pwszURL;
				[FieldOffset(0)] internal CRYPTOAPI_BLOB IPAddress;
				[FieldOffset(0)] internal IntPtr pszRegisteredID;
			}
		}

		/// <summary>
		/// rgAltEntry points to cAltEntry consecutive CERT_ALT_NAME_ENTRY structs; walk it by
		/// adding Marshal.SizeOf of the entry for each index up to cAltEntry - 1.
		/// </summary>
		[StructLayout(LayoutKind.Sequential)]
		internal struct CERT_ALT_NAME_INFO
		{
			internal uint cAltEntry;
			internal IntPtr rgAltEntry;
		}

		/// <summary>
		/// Read from the pointer held by a SafeCertChainContextHandle. The data belongs to the
		/// native chain and is valid only while that handle is open.
		/// </summary>
		[StructLayout(LayoutKind.Sequential)]
		internal struct CERT_CHAIN_CONTEXT
		{
			internal uint cbSize;
			internal CERT_TRUST_STATUS TrustStatus;
			internal uint cChain;
			/// <summary>
			/// Points to an array of cChain pointers, each to a simple chain, so indexing reads an
			/// IntPtr first and then follows it.
			/// </summary>
			internal IntPtr rgpChain;
			internal uint cLowerQualityChainContext;
			internal IntPtr rgpLowerQualityChainContext;
			internal uint fHasRevocationFreshnessTime;
			internal uint dwRevocationFreshnessTime;
		}

		/// <summary>
		/// Passed by reference to CertCreateCertificateChainEngine. cbSize must hold Marshal.SizeOf
		/// of this struct, and the store handle fields are raw IntPtr values that the caller keeps
		/// alive while the engine is created.
		/// </summary>
		[StructLayout(LayoutKind.Sequential)]
		internal struct CERT_CHAIN_ENGINE_CONFIG
		{
			internal uint cbSize;
			internal IntPtr hRestrictedRoot;
			internal IntPtr hRestrictedTrust;
			internal IntPtr hRestrictedOther;
			internal uint cAdditionalStore;
			internal IntPtr rghAdditionalStore;
			internal CertChainFlags dwFlags;
			internal uint dwUrlRetrievalTimeout;
			internal uint MaximumCachedCertificates;
			internal uint CycleDetectionModulus;
			internal IntPtr hExclusiveRoot;
			internal IntPtr hExclusiveTrustedPeople;
			internal CertChainExclusiveFlags dwExclusiveFlags;
		}

		/// <summary>
		/// Passed to CertGetCertificateChain; cbSize must be set, and RequestedUsage limits which
		/// usages the built chain must allow.
		/// </summary>
		[StructLayout(LayoutKind.Sequential)]
		internal struct CERT_CHAIN_PARA
		{
			internal uint cbSize;
			internal CERT_USAGE_MATCH RequestedUsage;
			internal CERT_USAGE_MATCH RequestedIssuancePolicy;
			internal uint dwUrlRetrievalTimeout;
			/// <summary>
			/// Marshaled as a 4-byte Win32 BOOL so the struct layout matches the native field
			/// width.
			/// </summary>
			[MarshalAs(UnmanagedType.Bool)]
			internal bool fCheckRevocationFreshnessTime;
			internal uint dwRevocationFreshnessTime;
			internal IntPtr pftCacheResync;
			internal IntPtr pStrongSignPara;
			internal CertChainStrongSignFlags dwStrongSignFlags;
		}

		/// <summary>
		/// Input to CertVerifyCertificateChainPolicy. pvExtraPolicyPara points to a policy-specific
		/// struct such as SSL_EXTRA_CERT_CHAIN_POLICY_PARA, or is zero when the policy needs none.
		/// </summary>
		[StructLayout(LayoutKind.Sequential)]
		internal struct CERT_CHAIN_POLICY_PARA
		{
			internal uint cbSize;
			internal uint dwFlags;
			internal IntPtr pvExtraPolicyPara;
		}

		/// <summary>
		/// Filled in by CertVerifyCertificateChainPolicy, which the wrapper passes by ref so the
		/// caller sees the result.
		/// </summary>
		[StructLayout(LayoutKind.Sequential)]
		internal struct CERT_CHAIN_POLICY_STATUS
		{
			internal uint cbSize;
			/// <summary>
			/// Holds the policy result: zero means the chain passed. A non-zero value here does not
			/// make the wrapper throw, since only the call itself failing does.
			/// </summary>
			internal uint dwError;
			/// <summary>
			/// Together with lElementIndex, locates the chain and element that caused dwError.
			/// </summary>
			internal int lChainIndex;
			internal int lElementIndex;
			internal IntPtr pvExtraPolicyStatus;
		}

		/// <summary>
		/// Mirrors the native certificate context. pCertInfo points to a CERT_INFO owned by the
		/// context, so it is readable only while a reference to the context is held.
		/// </summary>
		[StructLayout(LayoutKind.Sequential)]
		internal struct CERT_CONTEXT
		{
			internal uint dwCertEncodingType;
			internal IntPtr pbCertEncoded;
			internal uint cbCertEncoded;
			internal IntPtr pCertInfo;
			internal IntPtr hCertStore;
		}

		[StructLayout(LayoutKind.Sequential)]
		internal struct CERT_EXTENSION
		{
			/// <summary>
			/// An ANSI OID string; like the other LPStr fields, it makes the struct non-blittable,
			/// so marshaling it allocates or copies a native string.
			/// </summary>
			[MarshalAs(UnmanagedType.LPStr)]
			internal string pszObjId;
			[MarshalAs(UnmanagedType.Bool)]
			internal bool fCritical;
			internal CRYPTOAPI_BLOB Value;
		}

		/// <summary>
		/// Parsed certificate fields. rgExtension points to cExtension consecutive CERT_EXTENSION
		/// structs.
		/// </summary>
		[StructLayout(LayoutKind.Sequential)]
		internal struct CERT_INFO
		{
			internal uint dwVersion;
			internal CRYPTOAPI_BLOB SerialNumber;
			internal CRYPT_ALGORITHM_IDENTIFIER SignatureAlgorithm;
			internal CRYPTOAPI_BLOB Issuer;
			/// <summary>
			/// FILETIME here is the ComTypes alias chosen in the using directives, which keeps it
			/// unambiguous with both InteropServices namespaces imported.
			/// </summary>
			internal FILETIME NotBefore;
			internal FILETIME NotAfter;
			internal CRYPTOAPI_BLOB Subject;
			internal CERT_PUBLIC_KEY_INFO SubjectPublicKeyInfo;
			internal CRYPT_BIT_BLOB IssuerUniqueId;
			internal CRYPT_BIT_BLOB SubjectUniqueId;
			internal uint cExtension;
			internal IntPtr rgExtension;
		}

		/// <summary>
		/// Decoded certificate policies: rgPolicyInfo points to cPolicyInfo CERT_POLICY_INFO
		/// structs.
		/// </summary>
		[StructLayout(LayoutKind.Sequential)]
		internal struct CERT_POLICIES_INFO
		{
			internal uint cPolicyInfo;
			internal IntPtr rgPolicyInfo;
		}

		/// <summary>
		/// Each policy in turn points to cPolicyQualifier CERT_POLICY_QUALIFIER_INFO structs
		/// through rgPolicyQualifier.
		/// </summary>
		[StructLayout(LayoutKind.Sequential)]
		internal struct CERT_POLICY_INFO
		{
			[MarshalAs(UnmanagedType.LPStr)]
			internal string pszPolicyIdentifier;
			internal uint cPolicyQualifier;
			internal IntPtr rgPolicyQualifier;
		}

		[StructLayout(LayoutKind.Sequential)]
		internal struct CERT_POLICY_QUALIFIER_INFO
		{
			[MarshalAs(UnmanagedType.LPStr)]
			internal string pszPolicyQualifierId;
			/// <summary>
			/// Still-encoded qualifier bytes whose format depends on pszPolicyQualifierId.
			/// </summary>
			internal CRYPTOAPI_BLOB Qualifier;
		}

		[StructLayout(LayoutKind.Sequential)]
		internal struct CERT_PUBLIC_KEY_INFO
		{
			internal CRYPT_ALGORITHM_IDENTIFIER Algorithm;
			internal CRYPT_BIT_BLOB PublicKey;
		}

		[StructLayout(LayoutKind.Sequential)]
		internal struct CERT_SIGNED_CONTENT_INFO
		{
			internal CRYPTOAPI_BLOB ToBeSigned;
			internal CRYPT_ALGORITHM_IDENTIFIER SignatureAlgorithm;
			internal CRYPT_BIT_BLOB Signature;
		}

		/// <summary>
		/// Bit masks of chain errors and information; zero in dwErrorStatus means no error bit is
		/// set.
		/// </summary>
		[StructLayout(LayoutKind.Sequential)]
		internal struct CERT_TRUST_STATUS
		{
			internal uint dwErrorStatus;
			internal uint dwInfoStatus;
		}

		[StructLayout(LayoutKind.Sequential)]
		internal struct CERT_USAGE_MATCH
		{
			internal CertUsageMatchType dwType;
			internal CTL_USAGE Usage;
		}

		/// <summary>
		/// One revoked serial number in a CRL; rgCRLEntry in CRL_INFO points to cCRLEntry of these.
		/// </summary>
		[StructLayout(LayoutKind.Sequential)]
		internal struct CRL_ENTRY
		{
			internal CRYPTOAPI_BLOB SerialNumber;
			internal FILETIME RevocationDate;
			internal uint cExtension;
			internal IntPtr rgExtension;
		}

		internal enum CrlVersion : uint
		{
			CRL_V1 = 0,
			CRL_V2 = 1,
		}

		[StructLayout(LayoutKind.Sequential)]
		internal struct CRL_INFO
		{
			internal CrlVersion dwVersion;
			internal CRYPT_ALGORITHM_IDENTIFIER SignatureAlgorithm;
			internal CRYPTOAPI_BLOB Issuer;
			internal FILETIME ThisUpdate;
			internal FILETIME NextUpdate;
			internal uint cCRLEntry;
			internal IntPtr rgCRLEntry;
			internal uint cExtension;
			internal IntPtr rgExtension;
		}

		/// <summary>
		/// A length and pointer pair. Its marshaled size is 8 bytes in a 32-bit process and 16 in a
		/// 64-bit one, because the uint is padded before the pointer;
		/// CertSetCertificateContextProperty relies on Marshal.SizeOf for that.
		/// </summary>
		[StructLayout(LayoutKind.Sequential)]
		internal struct CRYPTOAPI_BLOB
		{
			internal uint cbData;
			internal IntPtr pbData;
		}

		/// <summary>
		/// The LPStr OID makes this struct non-blittable. Marshaling it to unmanaged memory
		/// allocates a native ANSI copy that must be released with Marshal.DestroyStructure.
		/// </summary>
		[StructLayout(LayoutKind.Sequential)]
		internal struct CRYPT_ALGORITHM_IDENTIFIER
		{
			[MarshalAs(UnmanagedType.LPStr)]
			internal string pszObjId;
			internal CRYPTOAPI_BLOB Parameters;
		}

		[StructLayout(LayoutKind.Sequential)]
		internal struct CRYPT_BIT_BLOB
		{
			internal uint cbData;
			internal IntPtr pbData;
			/// <summary>
			/// The number of unused low-order bits in the last byte of pbData; for example, 3 means
			/// only the top 5 bits of the final byte belong to the value.
			/// </summary>
			internal uint cUnusedBits;
		}

		/// <summary>
		/// Mirrors a native certificate trust list context; pCtlInfo points to its CTL_INFO.
		/// </summary>
		[StructLayout(LayoutKind.Sequential)]
		internal struct CTL_CONTEXT
		{
			internal CertEncodingType dwMsgAndCertEncodingType;
			internal IntPtr pbCtlEncoded;
			internal uint cbCtlEncoded;
			internal IntPtr pCtlInfo;
			internal IntPtr hCertStore;
			internal IntPtr hCryptMsg;
			internal IntPtr pbCtlContent;
			internal uint cbCtlContent;
		}

		[StructLayout(LayoutKind.Sequential)]
		internal struct CTL_ENTRY
		{
			internal CRYPTOAPI_BLOB SubjectIdentifier;
			internal uint cAttribute;
			internal IntPtr rgAttribute;
		}

		[StructLayout(LayoutKind.Sequential)]
		internal struct CTL_INFO
		{
			internal CtlVersion dwVersion;
			internal CTL_USAGE SubjectUsage;
			internal CRYPTOAPI_BLOB ListIdentifier;
			internal CRYPTOAPI_BLOB SequenceNumber;
			internal FILETIME ThisUpdate;
			internal FILETIME NextUpdate;
			internal CRYPT_ALGORITHM_IDENTIFIER SubjectAlgorithm;
			internal uint cCTLEntry;
			internal IntPtr rgCTLEntry;
			internal uint cExtension;
			internal IntPtr rgExtension;
		}

		/// <summary>
		/// rgpszUsageIdentifier points to an array of cUsageIdentifier pointers, each to an ANSI
		/// OID string, not to the strings themselves.
		/// </summary>
		[StructLayout(LayoutKind.Sequential)]
		internal struct CTL_USAGE
		{
			internal uint cUsageIdentifier;
			internal IntPtr rgpszUsageIdentifier;
		}

		/// <summary>
		/// One certificate's status in an OCSP basic response; dwCertStatus says which status
		/// applies, and CertId identifies the certificate by issuer hashes and serial number.
		/// </summary>
		[StructLayout(LayoutKind.Sequential)]
		internal struct OCSP_BASIC_RESPONSE_ENTRY
		{
			internal OCSP_CERT_ID CertId;
			internal OcspCertStatus dwCertStatus;
			internal IntPtr pRevokedInfo;
			internal FILETIME ThisUpdate;
			internal FILETIME NextUpdate;
			internal uint cExtension;
			internal IntPtr rgExtension;
		}

		/// <summary>
		/// Decoded basic OCSP response: rgResponseEntry points to cResponseEntry
		/// OCSP_BASIC_RESPONSE_ENTRY structs.
		/// </summary>
		[StructLayout(LayoutKind.Sequential)]
		internal struct OCSP_BASIC_RESPONSE_INFO
		{
			internal uint dwVersion;
			internal uint dwResponderIdChoice;
			internal CRYPTOAPI_BLOB ResponderId;
			internal FILETIME ProducedAt;
			internal uint cResponseEntry;
			internal IntPtr rgResponseEntry;
			internal uint cExtension;
			internal IntPtr rgExtension;
		}

		[StructLayout(LayoutKind.Sequential)]
		internal struct OCSP_BASIC_REVOKED_INFO
		{
			internal FILETIME RevocationDate;
			internal CrlReasonCode dwCrlReasonCode;
		}

		/// <summary>
		/// The signed wrapper around a basic response: ToBeSigned holds the encoded response info
		/// that the signature covers.
		/// </summary>
		[StructLayout(LayoutKind.Sequential)]
		internal struct OCSP_BASIC_SIGNED_RESPONSE_INFO
		{
			internal CRYPTOAPI_BLOB ToBeSigned;
			internal OCSP_SIGNATURE_INFO SignatureInfo;
		}

		[StructLayout(LayoutKind.Sequential)]
		internal struct OCSP_CERT_ID
		{
			internal CRYPT_ALGORITHM_IDENTIFIER HashAlgorithm;
			internal CRYPTOAPI_BLOB IssuerNameHash;
			internal CRYPTOAPI_BLOB IssuerKeyHash;
			internal CRYPTOAPI_BLOB SerialNumber;
		}

		[StructLayout(LayoutKind.Sequential)]
		internal struct OCSP_REQUEST_ENTRY
		{
			internal OCSP_CERT_ID CertId;
			internal uint cExtension;
			internal IntPtr rgExtension;
		}

		[StructLayout(LayoutKind.Sequential)]
		internal struct OCSP_REQUEST_INFO
		{
			internal uint dwVersion;
			internal IntPtr pRequestorName;
			internal uint cRequestEntry;
			internal IntPtr rgRequestEntry;
			internal uint cExtension;
			internal IntPtr rgExtension;
		}

		/// <summary>
		/// pszObjId names the type of the encoded bytes in Value;
		/// szOID_PKIX_OCSP_BASIC_SIGNED_RESPONSE above is one such type.
		/// </summary>
		[StructLayout(LayoutKind.Sequential)]
		internal struct OCSP_RESPONSE_INFO
		{
			internal OcspResponseStatus dwStatus;
			[MarshalAs(UnmanagedType.LPStr)]
			internal string pszObjId;
			internal CRYPTOAPI_BLOB Value;
		}

		[StructLayout(LayoutKind.Sequential)]
		internal struct OCSP_SIGNATURE_INFO
		{
			internal CRYPT_ALGORITHM_IDENTIFIER SignatureAlgorithm;
			internal CRYPT_BIT_BLOB Signature;
			internal uint cCertEncoded;
			internal IntPtr rgCertEncoded;
		}

		/// <summary>
		/// pOptionalSignatureInfo is zero for an unsigned request and otherwise points to an
		/// OCSP_SIGNATURE_INFO.
		/// </summary>
		[StructLayout(LayoutKind.Sequential)]
		internal struct OCSP_SIGNED_REQUEST_INFO
		{
			internal CRYPTOAPI_BLOB ToBeSigned;
			internal IntPtr pOptionalSignatureInfo;
		}

		/// <summary>
		/// Imports that set the Win32 last error, so the wrappers below can read it with
		/// Marshal.GetLastWin32Error right after a failed call. SuppressUnmanagedCodeSecurity skips
		/// the per-call code access security stack walk.
		/// </summary>
		[SuppressUnmanagedCodeSecurity]
		internal abstract class UnsafeNativeMethods
		{
			protected UnsafeNativeMethods()
			{
			}

			/// <summary>
			/// Returns the new store context through an out SafeCertContextHandle that the caller
			/// must dispose.
			/// </summary>
			[DllImport("crypt32.dll", SetLastError = true, ExactSpelling = true)]
			internal static extern bool CertAddCertificateLinkToStore([In] SafeCertStoreHandle hCertStore, [In] SafeCertContextHandle pCertContext, [In] CertStoreAddDisposition dwAddDisposition, out SafeCertContextHandle ppStoreContext);

			/// <summary>
			/// Overload for callers that want no context back: IntPtr.Zero is passed so crypt32
			/// returns nothing to free.
			/// </summary>
			[DllImport("crypt32.dll", SetLastError = true, ExactSpelling = true)]
			internal static extern bool CertAddCertificateLinkToStore([In] SafeCertStoreHandle hCertStore, [In] SafeCertContextHandle pCertContext, [In] CertStoreAddDisposition dwAddDisposition, [In] IntPtr ppStoreContext);

			[DllImport("crypt32.dll", SetLastError = true, ExactSpelling = true)]
			internal static extern bool CertControlStore([In] SafeCertStoreHandle hCertStore, [In] CertStoreCtrlFlags dwFlags, [In] CertStoreCtrlType dwCtrlType, [In] IntPtr pvCtrlPara);

			[DllImport("crypt32.dll", SetLastError = true, ExactSpelling = true)]
			internal static extern bool CertCreateCertificateChainEngine([In] ref CERT_CHAIN_ENGINE_CONFIG pConfig, out SafeCertChainEngineHandle phChainEngine);

			/// <summary>
			/// Takes the engine as a raw IntPtr so predefined values from CertChainEngineHandle, or
			/// zero, can be passed without a SafeHandle trying to free them.
			/// </summary>
			[DllImport("crypt32.dll", SetLastError = true, ExactSpelling = true)]
			internal static extern bool CertGetCertificateChain([In] IntPtr hChainEngine, [In] SafeCertContextHandle pCertContext, [In] ref FILETIME pTime, [In] SafeCertStoreHandle hAdditionalStore, [In] ref CERT_CHAIN_PARA pChainPara, [In] CertChainFlags dwFlags, [In] IntPtr pvReserved, out SafeCertChainContextHandle ppChainContext);

			// See CERT_CHAIN_ENGINE_CONFIG
			[DllImport("crypt32.dll", SetLastError = true, ExactSpelling = true)]
			internal static extern bool CertGetCertificateChain([In] SafeCertChainEngineHandle hChainEngine, [In] SafeCertContextHandle pCertContext, [In] ref FILETIME pTime, [In] SafeCertStoreHandle hAdditionalStore, [In] ref CERT_CHAIN_PARA pChainPara, [In] CertChainFlags dwFlags, [In] IntPtr pvReserved, out SafeCertChainContextHandle ppChainContext);

			/// <summary>
			/// A zero pvData asks only for the size, which is written to pcbData; the wrapper uses
			/// this for its first call.
			/// </summary>
			[DllImport("crypt32.dll", SetLastError = true, ExactSpelling = true)]
			internal static extern bool CertGetCertificateContextProperty([In] SafeCertContextHandle pCertContext, [In] CertPropertyId dwPropId, [In] IntPtr pvData, [In, Out] ref uint pcbData);

			[DllImport("crypt32.dll", SetLastError = true, ExactSpelling = true)]
			internal static extern bool CertSetCertificateContextProperty([In] SafeCertContextHandle pCertContext, [In] CertPropertyId dwPropId, [In] uint dwFlags, [In] IntPtr pvData);

			/// <summary>
			/// Returns the store as a SafeCertStoreHandle, so the marshaler wraps the native handle
			/// and it is closed on dispose.
			/// </summary>
			[DllImport("crypt32.dll", SetLastError = true, ExactSpelling = true)]
			internal static extern SafeCertStoreHandle CertOpenStore([In] IntPtr lpszStoreProvider, [In] CertEncodingType dwEncodingType, [In] IntPtr hCryptProv, [In] CertStoreOpenFlags dwFlags, [In][MarshalAs(UnmanagedType.LPWStr)] string pvPara);

			[DllImport("crypt32.dll", SetLastError = true, ExactSpelling = true)]
			internal static extern bool CertResyncCertificateChainEngine([In] IntPtr hChainEngine);

			// See CERT_CHAIN_ENGINE_CONFIG
			[DllImport("crypt32.dll", SetLastError = true, ExactSpelling = true)]
			internal static extern bool CertResyncCertificateChainEngine([In] SafeCertChainEngineHandle hChainEngine);

			/// <summary>
			/// The policy is passed as an IntPtr holding a CertChainPolicy number in place of an
			/// OID string pointer.
			/// </summary>
			[DllImport("crypt32.dll", SetLastError = true, ExactSpelling = true)]
			internal static extern bool CertVerifyCertificateChainPolicy([In] IntPtr pszPolicyOID, [In] SafeCertChainContextHandle pChainContext, [In] ref CERT_CHAIN_POLICY_PARA pPolicyPara, [In, Out] ref CERT_CHAIN_POLICY_STATUS pPolicyStatus);

			/// <summary>
			/// The out bool is marshaled as a 4-byte BOOL and reports whether the caller must free
			/// the key; CryptAcquireCertificateCngPrivateKey handles that case.
			/// </summary>
			[DllImport("crypt32.dll", SetLastError = true, ExactSpelling = true)]
			internal static extern bool CryptAcquireCertificatePrivateKey([In] SafeCertContextHandle pCert, [In] CryptAcquireCertificatePrivateKeyFlags dwFlags, [In] IntPtr pvParameters, out SafeNCryptKeyHandle phCryptProvOrNCryptKey, out CryptKeySpec pdwKeySpec, out bool pfCallerFreeProvOrNCryptKey);

			/// <summary>
			/// BestFitMapping off with ThrowOnUnmappableChar makes a struct-type string with
			/// characters outside the ANSI code page throw, instead of being mapped to a different
			/// string.
			/// </summary>
			[DllImport("crypt32.dll", SetLastError = true, ExactSpelling = true, BestFitMapping = false, ThrowOnUnmappableChar = true)]
			internal static extern bool CryptDecodeObjectEx([In] CertEncodingType dwCertEncodingType, [In, MarshalAs(UnmanagedType.LPStr)] string lpszStructType, [In] byte[] pbEncoded, [In] uint cbEncoded, [In] CryptDecodeFlags dwFlags, [In] IntPtr pDecodePara, [In] IntPtr pvStructInfo, [In, Out] ref uint pcbStructInfo);

			[DllImport("crypt32.dll", SetLastError = true, ExactSpelling = true)]
			internal static extern bool CryptDecodeObjectEx([In] CertEncodingType dwCertEncodingType, [In] IntPtr lpszStructType, [In] byte[] pbEncoded, [In] uint cbEncoded, [In] CryptDecodeFlags dwFlags, [In] IntPtr pDecodePara, [In] IntPtr pvStructInfo, [In, Out] ref uint pcbStructInfo);

			/// <summary>
			/// SizeParamIndex 6 refers to pcbEncoded, counting parameters from zero, so the
			/// marshaler copies back that many bytes. A null array is passed as a null pointer for
			/// the size query.
			/// </summary>
			[DllImport("crypt32.dll", SetLastError = true, ExactSpelling = true, BestFitMapping = false, ThrowOnUnmappableChar = true)]
			internal static extern bool CryptEncodeObjectEx([In] CertEncodingType dwCertEncodingType, [In, MarshalAs(UnmanagedType.LPStr)] string lpszStructType, [In] IntPtr pvStructInfo, [In] CryptEncodeFlags dwFlags, [In] IntPtr pEncodePara, [In, Out, MarshalAs(UnmanagedType.LPArray, SizeParamIndex = 6)] byte[] pbEncoded, [In, Out] ref uint pcbEncoded);

			[DllImport("crypt32.dll", SetLastError = true, ExactSpelling = true)]
			internal static extern bool CryptEncodeObjectEx([In] CertEncodingType dwCertEncodingType, [In] IntPtr lpszStructType, [In] IntPtr pvStructInfo, [In] CryptEncodeFlags dwFlags, [In] IntPtr pEncodePara, [In, Out, MarshalAs(UnmanagedType.LPArray, SizeParamIndex = 6)] byte[] pbEncoded, [In, Out] ref uint pcbEncoded);

			/// <summary>
			/// SizeParamIndex 8 refers to pcbEncoded, the ninth parameter counted from zero.
			/// </summary>
			[DllImport("crypt32.dll", SetLastError = true, ExactSpelling = true)]
			internal static extern bool CryptSignAndEncodeCertificate([In] SafeNCryptKeyHandle hBCryptKey, [In] CryptKeySpec dwKeySpec, [In] CertEncodingType dwCertEncodingType, [In] IntPtr lpszStructType, [In] IntPtr pvStructInfo, [In] ref CRYPT_ALGORITHM_IDENTIFIER pSignatureAlgorithm, [In] IntPtr pvHashAuxInfo, [In, Out, MarshalAs(UnmanagedType.LPArray, SizeParamIndex = 8)] byte[] pbEncoded, [In, Out] ref uint pcbEncoded);

			/// <summary>
			/// hCryptProv is passed as IntPtr.Zero by the wrapper, letting crypt32 pick its default
			/// provider.
			/// </summary>
			[DllImport("crypt32.dll", SetLastError = true, ExactSpelling = true)]
			internal static extern bool CryptVerifyCertificateSignature([In] IntPtr hCryptProv, [In] CertEncodingType dwCertEncodingType, [In] byte[] pbEncoded, [In] uint cbEncoded, [In] ref CERT_PUBLIC_KEY_INFO pPublicKey);

			/// <summary>
			/// Called from SafeCertStoreHandle.ReleaseHandle. The reliability contract marks it as
			/// callable inside a constrained execution region, where handle release runs.
			/// </summary>
			[SuppressUnmanagedCodeSecurity]
			[DllImport("crypt32.dll", SetLastError = true, ExactSpelling = true)]
			[ReliabilityContract(Consistency.WillNotCorruptState, Cer.Success)]
			internal static extern bool CertCloseStore(IntPtr hCertStore, uint dwFlags);

			/// <summary>
			/// Returns void, which is why SafeCertChainContextHandle.ReleaseHandle reports success
			/// unconditionally.
			/// </summary>
			[SuppressUnmanagedCodeSecurity]
			[DllImport("crypt32.dll", SetLastError = true, ExactSpelling = true)]
			[ReliabilityContract(Consistency.WillNotCorruptState, Cer.Success)]
			internal static extern void CertFreeCertificateChain(IntPtr handle);

			[SuppressUnmanagedCodeSecurity]
			[DllImport("crypt32.dll", SetLastError = true, ExactSpelling = true)]
			[ReliabilityContract(Consistency.WillNotCorruptState, Cer.Success)]
			internal static extern void CertFreeCertificateChainEngine(IntPtr handle);

			[SuppressUnmanagedCodeSecurity]
			[DllImport("crypt32.dll", SetLastError = true, ExactSpelling = true)]
			[ReliabilityContract(Consistency.WillNotCorruptState, Cer.Success)]
			internal static extern bool CertFreeCertificateContext(IntPtr pCertContext);
		}

		/// <summary>
		/// These imports lack SetLastError, so the CertDuplicate wrappers throw with a fixed
		/// message rather than reading the last Win32 error.
		/// </summary>
		[SuppressUnmanagedCodeSecurity]
		internal abstract class SafeNativeMethods
		{
			protected SafeNativeMethods()
			{
			}

			/// <summary>
			/// Duplicating adds a reference to the native chain; the returned handle releases that
			/// reference on its own, separately from the source.
			/// </summary>
			[SuppressUnmanagedCodeSecurity]
			[DllImport("crypt32.dll", ExactSpelling = true)]
			[ReliabilityContract(Consistency.WillNotCorruptState, Cer.Success)]
			internal static extern SafeCertChainContextHandle CertDuplicateCertificateChain([In] IntPtr pChainContext);

			[SuppressUnmanagedCodeSecurity]
			[DllImport("crypt32.dll", ExactSpelling = true)]
			[ReliabilityContract(Consistency.WillNotCorruptState, Cer.Success)]
			internal static extern SafeCertChainContextHandle CertDuplicateCertificateChain([In] SafeCertChainContextHandle pChainContext);

			[SuppressUnmanagedCodeSecurity]
			[DllImport("crypt32.dll", ExactSpelling = true)]
			[ReliabilityContract(Consistency.WillNotCorruptState, Cer.Success)]
			internal static extern SafeCertContextHandle CertDuplicateCertificateContext([In] IntPtr pCertContext);

			[SuppressUnmanagedCodeSecurity]
			[DllImport("crypt32.dll", ExactSpelling = true)]
			[ReliabilityContract(Consistency.WillNotCorruptState, Cer.Success)]
			internal static extern SafeCertContextHandle CertDuplicateCertificateContext([In] SafeCertContextHandle pCertContext);

			[SuppressUnmanagedCodeSecurity]
			[DllImport("crypt32.dll", ExactSpelling = true)]
			[ReliabilityContract(Consistency.WillNotCorruptState, Cer.Success)]
			internal static extern SafeCertStoreHandle CertDuplicateStore([In] IntPtr hCertStore);

			[SuppressUnmanagedCodeSecurity]
			[DllImport("crypt32.dll", ExactSpelling = true)]
			[ReliabilityContract(Consistency.WillNotCorruptState, Cer.Success)]
			internal static extern SafeCertStoreHandle CertDuplicateStore([In] SafeCertStoreHandle hCertStore);

			/// <summary>
			/// Calls the UTF-16 entry point directly. It returns the character count including the
			/// terminator; calling with a null buffer and zero gets the size. SizeParamIndex 5 is
			/// cchNameString, so that many characters are copied back.
			/// </summary>
			[DllImport("crypt32.dll", EntryPoint = "CertGetNameStringW", SetLastError = true, CharSet = CharSet.Unicode, ExactSpelling = true)]
			internal static extern uint CertGetNameString([In] SafeCertContextHandle pCertContext, [In] CertNameType dwType, [In] CertNameFlags dwFlags, [In]IntPtr pvTypePara, [In, Out][MarshalAs(UnmanagedType.LPArray, SizeParamIndex = 5)] char[] pszNameString, [In] uint cchNameString);
		}

		internal abstract class Global
		{
			internal const string CRYPT32 = "crypt32.dll";
			protected Global()
			{
			}
		}

		/// <summary>
		/// Owns one reference to a native chain context and frees it with CertFreeCertificateChain.
		/// A value of 0 or -1 counts as invalid, and ReleaseHandle is not run for invalid handles.
		/// </summary>
		[SecurityCritical]
		internal sealed class SafeCertChainContextHandle : SafeHandleZeroOrMinusOneIsInvalid
		{
			internal SafeCertChainContextHandle(IntPtr handle)
				: base(true)
			{
				// Takes ownership of an existing native pointer, so the caller must not free it
				// again.
				this.SetHandle(handle);
			}

			/// <summary>
			/// Creates an "empty" SafeCertChainContextHandle, which is needed for alloc-from-CAPI scenarios.
			/// </summary>
			private SafeCertChainContextHandle() : base(true) { }

			internal static SafeCertChainContextHandle InvalidHandle
			{
				// Each read builds a new zero-valued handle. Passing it to a P/Invoke sends a
				// native NULL, whereas a null SafeHandle argument makes the marshaler throw.
				get { return new SafeCertChainContextHandle(IntPtr.Zero); }
			}

			[SecurityCritical]
			protected override bool ReleaseHandle()
			{
				// Always returns true because the native free returns nothing to check.
				UnsafeNativeMethods.CertFreeCertificateChain(this.handle);
				return true;
			}
		}

		/// <summary>
		/// Owns a chain engine created by CertCreateCertificateChainEngine; it must not wrap
		/// predefined engine values, since release would try to free them.
		/// </summary>
		[SecurityCritical]
		internal sealed class SafeCertChainEngineHandle : SafeHandleZeroOrMinusOneIsInvalid
		{
			internal SafeCertChainEngineHandle(IntPtr handle)
				: base(true)
			{
				this.SetHandle(handle);
			}

			/// <summary>
			/// Creates an "empty" SafeCertChainEngineHandle, which is needed for alloc-from-CAPI scenarios.
			/// </summary>
			private SafeCertChainEngineHandle() : base(true) { }

			internal static SafeCertChainEngineHandle InvalidHandle
			{
				// A zero-valued engine handle. Its ReleaseHandle never runs, so disposing it is
				// harmless.
				get { return new SafeCertChainEngineHandle(IntPtr.Zero); }
			}

			[SecurityCritical]
			protected override bool ReleaseHandle()
			{
				UnsafeNativeMethods.CertFreeCertificateChainEngine(this.handle);
				return true;
			}
		}

		/// <summary>
		/// Owns one reference to a native certificate context; each duplicate adds a reference and
		/// each release drops one.
		/// </summary>
		[SecurityCritical]
		internal sealed class SafeCertContextHandle : SafeHandleZeroOrMinusOneIsInvalid
		{
			internal SafeCertContextHandle(IntPtr handle)
				: base(true)
			{
				this.SetHandle(handle);
			}

			/// <summary>
			/// Creates an "empty" SafeCertContextHandle, which is needed for alloc-from-CAPI scenarios.
			/// </summary>
			private SafeCertContextHandle() : base(true) { }

			internal static SafeCertContextHandle InvalidHandle
			{
				// Returned by the duplicate wrappers when their input is zero or invalid, so the
				// caller always gets a disposable object rather than null.
				get { return new SafeCertContextHandle(IntPtr.Zero); }
			}

			[SecurityCritical]
			protected override bool ReleaseHandle()
			{
				// Passes on CertFreeCertificateContext's result, so a failed free is reported back
				// to the SafeHandle machinery.
				return UnsafeNativeMethods.CertFreeCertificateContext(this.handle);
			}
		}

		[SecurityCritical]
		internal sealed class SafeCertStoreHandle : SafeHandleZeroOrMinusOneIsInvalid
		{
			internal SafeCertStoreHandle(IntPtr handle)
				: base(true)
			{
				this.SetHandle(handle);
			}

			/// <summary>
			/// Creates an "empty" SafeCertStoreHandle, which is needed for alloc-from-CAPI scenarios.
			/// </summary>
			private SafeCertStoreHandle() : base(true) { }

			internal static SafeCertStoreHandle InvalidHandle
			{
				// A zero-valued store handle; passed as additionalStore to
				// CertGetCertificateChain, it means no extra store is searched.
				get { return new SafeCertStoreHandle(IntPtr.Zero); }
			}

			[SecurityCritical]
			protected override bool ReleaseHandle()
			{
				// Closes with no flags, so the native store stays open while contexts taken from
				// it still hold references.
				return UnsafeNativeMethods.CertCloseStore(this.handle, 0);
			}
		}

		/// <summary>
		/// Opens a store with no crypto provider handle. pvPara is the provider-specific parameter,
		/// such as a store name, and may be null for providers that need none.
		/// </summary>
		internal static SafeCertStoreHandle CertOpenStore(CertStoreProvider storeProvider, CertEncodingType encodingType, CertStoreOpenFlags flags, string pvPara)
		{
			// The provider number is placed in the pointer-sized argument in place of a
			// provider-name string.
			SafeCertStoreHandle certStoreHandle = UnsafeNativeMethods.CertOpenStore(new IntPtr((int)storeProvider), encodingType, IntPtr.Zero, flags, pvPara);
			// A zero or -1 handle means failure; the last Win32 error is read at once so no later
			// call can overwrite it.
			if (certStoreHandle == null || certStoreHandle.IsInvalid)
				throw new CryptographicException(Marshal.GetLastWin32Error());

			return certStoreHandle;
		}

		/// <summary>
		/// On success, storeContext holds the linked context in the target store, which the caller
		/// owns and must dispose.
		/// </summary>
		internal static void CertAddCertificateLinkToStore(SafeCertStoreHandle certStore,
														   SafeCertContextHandle certContext,
														   CertStoreAddDisposition addDisposition,
														   out SafeCertContextHandle storeContext)
		{
			bool success = UnsafeNativeMethods.CertAddCertificateLinkToStore(
							certStore, certContext, addDisposition, out storeContext);

			if (!success)
			{
				throw new CryptographicException(Marshal.GetLastWin32Error());
			}
		}

		internal static void CertAddCertificateLinkToStore(SafeCertStoreHandle certStore,
														   SafeCertContextHandle certContext,
														   CertStoreAddDisposition addDisposition)
		{
			// Passing IntPtr.Zero for the out context means crypt32 hands back nothing that would
			// need freeing.
			bool success = UnsafeNativeMethods.CertAddCertificateLinkToStore(certStore, certContext, addDisposition, IntPtr.Zero);

			if (!success)
			{
				throw new CryptographicException(Marshal.GetLastWin32Error());
			}
		}

		/// <summary>
		/// The config is taken by value and passed by ref to a local copy, so the caller's struct
		/// is never changed. cbSize must be set beforehand.
		/// </summary>
		internal static SafeCertChainEngineHandle CertCreateCertificateChainEngine(CERT_CHAIN_ENGINE_CONFIG certChainEngineConfig)
		{
			SafeCertChainEngineHandle chainEngineHandle;
			bool success = UnsafeNativeMethods.CertCreateCertificateChainEngine(ref certChainEngineConfig, out chainEngineHandle);

			// Success alone is not trusted: an invalid engine handle also throws, so callers
			// always get a usable engine.
			if (!success || chainEngineHandle == null || chainEngineHandle.IsInvalid)
			{
				throw new CryptographicException(Marshal.GetLastWin32Error());
			}

			return chainEngineHandle;
		}

		[SecuritySafeCritical]
		internal static SafeCertContextHandle CertDuplicateCertificateContext(IntPtr hCertContext)
		{
			// A zero pointer yields an invalid handle rather than an exception, so callers can
			// pass through a missing context.
			if (hCertContext == IntPtr.Zero)
				return SafeCertContextHandle.InvalidHandle;

			// Adds a reference to the context. The new SafeHandle releases that reference
			// independently, so the source pointer's own lifetime is unchanged.
			SafeCertContextHandle duplicate = SafeNativeMethods.CertDuplicateCertificateContext(hCertContext);
			if (duplicate == null || duplicate.IsInvalid)
				throw new CryptographicException("Failed to duplicate certificate context");

			return duplicate;
		}

		[SecuritySafeCritical]
		internal static SafeCertContextHandle CertDuplicateCertificateContext(SafeCertContextHandle hCertContext)
		{
			// Null and invalid differ here: null throws, while an invalid handle yields
			// InvalidHandle with no native call.
			if (hCertContext == null)
				throw new ArgumentNullException(nameof(hCertContext));

			if (hCertContext.IsInvalid)
				return SafeCertContextHandle.InvalidHandle;

			SafeCertContextHandle duplicate = SafeNativeMethods.CertDuplicateCertificateContext(hCertContext);
			if (duplicate == null || duplicate.IsInvalid)
				throw new CryptographicException("Failed to duplicate certificate context");

			return duplicate;
		}

		[SecuritySafeCritical]
		internal static SafeCertStoreHandle CertDuplicateStore(IntPtr hStore)
		{
			// Mirrors the certificate-context overload: zero gives InvalidHandle, and any other
			// value is duplicated.
			if (hStore == IntPtr.Zero)
				return SafeCertStoreHandle.InvalidHandle;

			SafeCertStoreHandle duplicate = SafeNativeMethods.CertDuplicateStore(hStore);
			if (duplicate == null || duplicate.IsInvalid)
				throw new CryptographicException("Failed to duplicate certificate store");

			return duplicate;
		}

		[SecuritySafeCritical]
		internal static SafeCertStoreHandle CertDuplicateStore(SafeCertStoreHandle hStore)
		{
			if (hStore == null)
				throw new ArgumentNullException(nameof(hStore));

			if (hStore.IsInvalid)
				return SafeCertStoreHandle.InvalidHandle;

			// The result holds its own reference to the store, so disposing it does not close the
			// store held by hStore.
			SafeCertStoreHandle duplicate = SafeNativeMethods.CertDuplicateStore(hStore);
			if (duplicate == null || duplicate.IsInvalid)
				throw new CryptographicException("Failed to duplicate certificate store");

			return duplicate;
		}

		/// <summary>
		/// Uses the raw engine value, for example zero or a CertChainEngineHandle value. time is
		/// always passed by reference, so the native call never receives a null time and the caller
		/// must supply the validation time explicitly.
		/// </summary>
		internal static SafeCertChainContextHandle CertGetCertificateChain(IntPtr chainEngine,
																		   SafeCertContextHandle certContext,
																		   FILETIME time,
																		   SafeCertStoreHandle additionalStore,
																		   CERT_CHAIN_PARA chainPara,
																		   CertChainFlags flags)
		{
			SafeCertChainContextHandle chainContext;

			bool success = UnsafeNativeMethods.CertGetCertificateChain(
				chainEngine, certContext, ref time, additionalStore, ref chainPara, flags, IntPtr.Zero, out chainContext);

			// An invalid chain handle after a reported success also throws, so a returned chain is
			// always readable.
			if (!success || chainContext == null || chainContext.IsInvalid)
				throw new CryptographicException(Marshal.GetLastWin32Error());

			return chainContext;
		}

		/// <summary>
		/// Same flow as the IntPtr overload, for an engine created by
		/// CertCreateCertificateChainEngine; the SafeHandle keeps the engine alive during the call.
		/// </summary>
		internal static SafeCertChainContextHandle CertGetCertificateChain(SafeCertChainEngineHandle chainEngine,
																		   SafeCertContextHandle certContext,
																		   FILETIME time,
																		   SafeCertStoreHandle additionalStore,
																		   CERT_CHAIN_PARA chainPara,
																		   CertChainFlags flags)
		{
			SafeCertChainContextHandle chainContext;

			bool success = UnsafeNativeMethods.CertGetCertificateChain(
				chainEngine, certContext, ref time, additionalStore, ref chainPara, flags, IntPtr.Zero, out chainContext);

			if (!success || chainContext == null || chainContext.IsInvalid)
				throw new CryptographicException(Marshal.GetLastWin32Error());

			return chainContext;
		}

		/// <summary>
		/// Returns false only when the property is absent (CRYPT_E_NOT_FOUND), leaving memHandle as
		/// InvalidHandle. Other failures throw, and on true the caller owns memHandle and must
		/// dispose it.
		/// </summary>
		internal static bool CertGetCertificateContextProperty(SafeCertContextHandle certContext, CertPropertyId propertyId, out SafeAllocHGlobalHandle memHandle)
		{
			uint cbData = 0;
			// Set before the first native call so that memHandle is defined even on the early
			// false return or a throw.
			memHandle = SafeAllocHGlobalHandle.InvalidHandle;

			// Size query: a zero buffer makes crypt32 write the required byte count into cbData.
			if (!UnsafeNativeMethods.CertGetCertificateContextProperty(
				certContext,
				propertyId,
				IntPtr.Zero,
				ref cbData))
			{
				int error = Marshal.GetLastWin32Error();

				if (error == CRYPT_E_NOT_FOUND)
				{
					return false;
				}

				throw new CryptographicException(error);
			}

			// Allocates exactly the reported size; for example, a 20-byte hash property gives a
			// 20-byte block.
			memHandle = MarshalHelpers.SafeAllocHGlobal((int)cbData);

			// The second call fills the block and may update cbData to the byte count actually
			// written.
			if (!UnsafeNativeMethods.CertGetCertificateContextProperty(
				certContext,
				propertyId,
				memHandle.DangerousGetHandle(),
				ref cbData))
			{
				throw new CryptographicException(Marshal.GetLastWin32Error());
			}

			return true;
		}

		/// <summary>
		/// Passes data straight through with no flags; what data must point to depends on
		/// propertyId.
		/// </summary>
		internal static void CertSetCertificateContextProperty(SafeCertContextHandle certContext, CertPropertyId propertyId, IntPtr data)
		{
			bool success = UnsafeNativeMethods.CertSetCertificateContextProperty(
							certContext, propertyId, 0, data);

			if (!success)
			{
				throw new CryptographicException(Marshal.GetLastWin32Error());
			}
		}

		/// <summary>
		/// Builds a CRYPTOAPI_BLOB and its bytes in one unmanaged block, the header first and the
		/// data right after, then sets the property from it. A null array throws before any
		/// allocation, when its Length is read.
		/// </summary>
		internal static void CertSetCertificateContextProperty(SafeCertContextHandle certContext, CertPropertyId propertyId, byte[] blobDataBytes)
		{
			int structSize = Marshal.SizeOf<CRYPTOAPI_BLOB>();
			// For example, 32 data bytes in a 64-bit process give 16 + 32 = 48 bytes, with pbData
			// starting at offset 16.
			int blobSize = structSize + blobDataBytes.Length;

			using (SafeAllocHGlobalHandle blobDataBlock = MarshalHelpers.SafeAllocHGlobal(blobSize))
			{
				IntPtr pBlobData = blobDataBlock.DangerousGetHandle();
				// pbData points inside the same block, so the single using scope frees header and
				// data together.
				IntPtr pbData = IntPtr.Add(pBlobData, structSize);

				Marshal.Copy(blobDataBytes, 0, pbData, blobDataBytes.Length);

				CRYPTOAPI_BLOB blobData = new CRYPTOAPI_BLOB
				{
					cbData = (uint)blobDataBytes.Length,
					pbData = pbData
				};

				// fDeleteOld is false because the block is freshly allocated and holds no earlier
				// structure to release.
				Marshal.StructureToPtr(blobData, pBlobData, false);

				try
				{
					CertSetCertificateContextProperty(certContext, propertyId, pBlobData);
				}
				finally
				{
					// Runs in finally so it happens whether the set succeeds or throws, before the
					// using block frees the memory.
					Marshal.DestroyStructure<CRYPTOAPI_BLOB>(pBlobData);
				}
			}
		}

		/// <summary>
		/// Throws only when the call itself fails. A chain that fails the policy comes back through
		/// policyStatus.dwError, which the caller must check, with cbSize set before the call.
		/// </summary>
		internal static void CertVerifyCertificateChainPolicy(CertChainPolicy policy, SafeCertChainContextHandle chainContext, CERT_CHAIN_POLICY_PARA policyPara, ref CERT_CHAIN_POLICY_STATUS policyStatus)
		{
			// The policy number goes in the OID pointer slot, as for CERT_CHAIN_POLICY_SSL (4).
			bool success = UnsafeNativeMethods.CertVerifyCertificateChainPolicy(new IntPtr((int)policy), chainContext, ref policyPara, ref policyStatus);

			if (!success)
			{
				throw new CryptographicException(Marshal.GetLastWin32Error());
			}
		}

		/// <summary>
		/// Decodes encodedBytes as the structure named by the OID into a fresh unmanaged buffer
		/// that the caller owns. Without the no-copy flag, the decoded struct's pointers point
		/// inside that same buffer, so it must outlive any use of them.
		/// </summary>
		internal static SafeAllocHGlobalHandle CryptDecodeObjectEx(
			CertEncodingType encodingType,
			Oid structType,
			byte[] encodedBytes,
			CryptDecodeFlags flags)
		{
			if ((flags & CryptDecodeFlags.CRYPT_DECODE_ALLOC_FLAG) != 0)
				throw new ArgumentException("Invalid flags", nameof(flags));

			uint decodedBytesLength = 0;
			// First call with a zero output buffer: crypt32 writes only the size the decoded
			// structure needs into decodedBytesLength.
			bool success = UnsafeNativeMethods.CryptDecodeObjectEx(
				encodingType, structType.Value, encodedBytes, (uint)encodedBytes.Length,
				flags, IntPtr.Zero, IntPtr.Zero, ref decodedBytesLength);

			if (!success)
			{
				throw new CryptographicException(Marshal.GetLastWin32Error());
			}

			// The size is cast to int for the allocator; the decoded struct sits at the start of
			// the block, followed by its variable data.
			SafeAllocHGlobalHandle decodedBytesHandle = MarshalHelpers.SafeAllocHGlobal((int)decodedBytesLength);

			success = UnsafeNativeMethods.CryptDecodeObjectEx(
				encodingType, structType.Value, encodedBytes, (uint)encodedBytes.Length,
				flags, IntPtr.Zero, decodedBytesHandle.DangerousGetHandle(), ref decodedBytesLength);

			if (!success)
			{
				throw new CryptographicException(Marshal.GetLastWin32Error());
			}

			return decodedBytesHandle;
		}

		/// <summary>
		/// Same two-call decode, but the struct type is a CryptEncodeStructType number passed in
		/// the pointer slot, for example X509_ALTERNATE_NAME (12).
		/// </summary>
		internal static SafeAllocHGlobalHandle CryptDecodeObjectEx(
			CertEncodingType encodingType,
			CryptEncodeStructType structType,
			byte[] encodedBytes,
			CryptDecodeFlags flags)
		{
			if ((flags & CryptDecodeFlags.CRYPT_DECODE_ALLOC_FLAG) != 0)
				throw new ArgumentException("Invalid flags", nameof(flags));

			uint decodedBytesLength = 0;
			bool success = UnsafeNativeMethods.CryptDecodeObjectEx(
				encodingType, new IntPtr((int)structType), encodedBytes, (uint)encodedBytes.Length,
				flags, IntPtr.Zero, IntPtr.Zero, ref decodedBytesLength);

			if (!success)
				throw new CryptographicException(Marshal.GetLastWin32Error());

			SafeAllocHGlobalHandle decodedBytesHandle = MarshalHelpers.SafeAllocHGlobal((int)decodedBytesLength);

			success = UnsafeNativeMethods.CryptDecodeObjectEx(
				encodingType, new IntPtr((int)structType), encodedBytes, (uint)encodedBytes.Length,
				flags, IntPtr.Zero, decodedBytesHandle.DangerousGetHandle(), ref decodedBytesLength);

			if (!success)
				throw new CryptographicException(Marshal.GetLastWin32Error());

			return decodedBytesHandle;
		}

		/// <summary>
		/// Decodes and also copies the struct at the start of the buffer into structInfo. The
		/// returned handle must stay undisposed while structInfo's IntPtr fields are read, since
		/// they point into it.
		/// </summary>
		internal static SafeAllocHGlobalHandle CryptDecodeObjectEx<T>(
			CertEncodingType encodingType,
			Oid structType,
			byte[] encodedBytes,
			CryptDecodeFlags flags,
			out T structInfo)
		{
			SafeAllocHGlobalHandle decodedBytesHandle = CryptDecodeObjectEx(encodingType, structType, encodedBytes, flags);
			// Copies only the top-level struct; nested arrays and strings it points to stay in the
			// unmanaged buffer.
			structInfo = MarshalHelpers.PtrToStructureSafe<T>(decodedBytesHandle);
			return decodedBytesHandle;
		}

		internal static SafeAllocHGlobalHandle CryptDecodeObjectEx<T>(
			CertEncodingType encodingType,
			CryptEncodeStructType structType,
			byte[] encodedBytes,
			CryptDecodeFlags flags,
			out T structInfo)
		{
			// Same as the Oid overload, with the numeric struct type.
			SafeAllocHGlobalHandle decodedBytesHandle = CryptDecodeObjectEx(encodingType, structType, encodedBytes, flags);
			structInfo = MarshalHelpers.PtrToStructureSafe<T>(decodedBytesHandle);
			return decodedBytesHandle;
		}

		/// <summary>
		/// Marshals structInfo into unmanaged memory, asks crypt32 for the encoded size, then
		/// encodes into a byte array of that size. The unmanaged copy is freed in finally on every
		/// path.
		/// </summary>
		internal static byte[] CryptEncodeObjectEx<T>(CertEncodingType encodingType, Oid structType, T structInfo, CryptEncodeFlags flags)
		{
			if ((flags & CryptEncodeFlags.CRYPT_ENCODE_ALLOC_FLAG) != 0)
				throw new ArgumentException("Invalid flags", nameof(flags));

			// The copy is needed because crypt32 reads the input struct through a pointer; fields
			// such as LPStr OIDs are converted to native strings in it.
			IntPtr structInfoPtr = MarshalHelpers.MarshalStructureToHGlobalCopy(structInfo);

			try
			{
				uint encodedBytesLength = 0;
				// A null output array makes this a size query whose result lands in
				// encodedBytesLength.
				bool success = UnsafeNativeMethods.CryptEncodeObjectEx(
					encodingType, structType.Value, structInfoPtr, flags,
					IntPtr.Zero, null, ref encodedBytesLength);

				if (!success)
					throw new CryptographicException(Marshal.GetLastWin32Error());

				// The array takes its length from the first call, so the second call writes into a
				// buffer at least as large as reported.
				byte[] encodedBytes = new byte[encodedBytesLength];

				success = UnsafeNativeMethods.CryptEncodeObjectEx(
					encodingType, structType.Value, structInfoPtr, flags,
					IntPtr.Zero, encodedBytes, ref encodedBytesLength);

				if (!success)
					throw new CryptographicException(Marshal.GetLastWin32Error());

				return encodedBytes;
			}
			finally
			{
				// Runs even when an encode call throws, so the marshaled input is always released.
				MarshalHelpers.FreeHGlobalStructure<T>(structInfoPtr);
			}
		}

		/// <summary>
		/// Numeric-type twin of the Oid overload; structType is sent as a number in the pointer
		/// slot.
		/// </summary>
		internal static byte[] CryptEncodeObjectEx<T>(CertEncodingType encodingType, CryptEncodeStructType structType, T structInfo, CryptEncodeFlags flags)
		{
			if ((flags & CryptEncodeFlags.CRYPT_ENCODE_ALLOC_FLAG) != 0)
				throw new ArgumentException("Invalid flags", nameof(flags));

			IntPtr structInfoPtr = MarshalHelpers.MarshalStructureToHGlobalCopy(structInfo);

			try
			{
				uint encodedBytesLength = 0;
				bool success = UnsafeNativeMethods.CryptEncodeObjectEx(
					encodingType, new IntPtr((int)structType), structInfoPtr, flags,
					IntPtr.Zero, (byte[])null, ref encodedBytesLength);

				if (!success)
					throw new CryptographicException(Marshal.GetLastWin32Error());

				byte[] encodedBytes = new byte[encodedBytesLength];

				success = UnsafeNativeMethods.CryptEncodeObjectEx(
					encodingType, new IntPtr((int)structType), structInfoPtr, flags,
					IntPtr.Zero, encodedBytes, ref encodedBytesLength);

				if (!success)
					throw new CryptographicException(Marshal.GetLastWin32Error());

				return encodedBytes;
			}
			finally
			{
				MarshalHelpers.FreeHGlobalStructure<T>(structInfoPtr);
			}
		}

		/// <summary>
		/// Encodes structInfo and signs it with key in one native step, using the same
		/// size-then-fill sequence. No hash auxiliary info is passed, and signatureAlgorithm is
		/// sent by reference to a local copy.
		/// </summary>
		internal static byte[] CryptSignAndEncodeCertificate<T>(SafeNCryptKeyHandle key, CryptKeySpec keySpec, CertEncodingType certEncodingType,
																CryptEncodeStructType structType, T structInfo, CRYPT_ALGORITHM_IDENTIFIER signatureAlgorithm)
		{
			IntPtr structInfoPtr = MarshalHelpers.MarshalStructureToHGlobalCopy(structInfo);

			try
			{
				uint encodedBytesLength = 0;
				// First pass with a null buffer returns only the required length of the signed
				// encoding.
				bool success = UnsafeNativeMethods.CryptSignAndEncodeCertificate(
					key, keySpec, certEncodingType, new IntPtr((int)structType), structInfoPtr, ref signatureAlgorithm, IntPtr.Zero, null, ref encodedBytesLength);

				if (!success)
					throw new CryptographicException(Marshal.GetLastWin32Error());

				byte[] encodedBytes = new byte[encodedBytesLength];

				success = UnsafeNativeMethods.CryptSignAndEncodeCertificate(
					key, keySpec, certEncodingType, new IntPtr((int)structType), structInfoPtr, ref signatureAlgorithm, IntPtr.Zero, encodedBytes, ref encodedBytesLength);

				if (!success)
					throw new CryptographicException(Marshal.GetLastWin32Error());

				return encodedBytes;
			}
			finally
			{
				MarshalHelpers.FreeHGlobalStructure<T>(structInfoPtr);
			}
		}

		/// <summary>
		/// Reports failure through the return value and error instead of throwing. error stays 0 on
		/// success and holds the last Win32 error code, as a uint, when the signature does not
		/// verify.
		/// </summary>
		internal static bool CryptVerifyCertificateSignature(CertEncodingType certEncodingType,
															 byte[] encodedBytes,
															 CERT_PUBLIC_KEY_INFO publicKey,
															 out uint error)
		{
			error = 0;
			// A zero provider handle lets crypt32 choose its default provider for the check.
			bool success = UnsafeNativeMethods.CryptVerifyCertificateSignature(IntPtr.Zero,
																			   certEncodingType,
																			   encodedBytes,
																			   (uint)encodedBytes.Length,
																			   ref publicKey);

			if (!success)
				error = (uint)Marshal.GetLastWin32Error();

			return success;
		}

		/// <summary>
		/// Acquires only a CNG private key for the certificate and returns it with its key spec.
		/// Ownership is fixed in a constrained finally block: when crypt32 keeps ownership, the
		/// handle is rewrapped so it does not free the key and instead keeps the certificate
		/// context alive.
		/// </summary>
		[SecuritySafeCritical]
		internal static SafeNCryptKeyHandle CryptAcquireCertificateCngPrivateKey(SafeCertContextHandle certContext, out CryptKeySpec keySpec)
		{
			bool success = false;
			// Starts true so a handle is treated as caller-owned unless crypt32 says otherwise.
			bool needFree = true;
			SafeNCryptKeyHandle privateKey = null;

			// Marks the following try and finally as a constrained region, so the ownership fix in
			// finally runs even if an asynchronous exception interrupts the call.
			RuntimeHelpers.PrepareConstrainedRegions();
			try
			{
				success = UnsafeNativeMethods.CryptAcquireCertificatePrivateKey(
							  certContext,
							  CryptAcquireCertificatePrivateKeyFlags.CRYPT_ACQUIRE_ONLY_NCRYPT_KEY_FLAG,
							  IntPtr.Zero,
							  out privateKey,
							  out keySpec,
							  out needFree);

				// On failure the finally block does nothing, because success is false, and the
				// exception carries the last Win32 error.
				if (!success)
					throw new CryptographicException(Marshal.GetLastWin32Error());
			}
			finally
			{
				// Only a valid handle from a successful call is adjusted; when needFree is true,
				// the handle is returned as is and frees the key when disposed.
				if (success && privateKey != null && !privateKey.IsInvalid)
				{
					// needFree false means crypt32 still owns the key, so disposing the original
					// wrapper would free a key the certificate context relies on.
					if (!needFree)
					{
						IntPtr copiedHandle = privateKey.DangerousGetHandle();

						// Avoid decref'ing twice by clearing out the current handle.
						privateKey.SetHandleAsInvalid();

						// Replace the current (invalid) handle with a copy of that handle which has a
						// reference to the certContext, to ensure the key is not destroyed prior to this
						// object's destruction.
						privateKey = new SafeNCryptKeyHandle(copiedHandle, certContext);
					}
				}
			}

			// When the call throws, the method exits before this line, so any returned handle came
			// from a successful acquisition.
			return privateKey;
		}
	}
}
