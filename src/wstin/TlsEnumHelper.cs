/*
 * Converts TLS enumeration values to and from text, checks values against accepted sets, and
 * builds a TlsCipher descriptor from a negotiated version, group and cipher suite. The Validate
 * methods throw Tls13SemanticException, with the value in hex in the message, for anything outside
 * their case lists, while the Is...Defined methods answer the same kind of question with a bool.
 * For named groups, signature schemes and PSK key exchange modes, each string a Get...Id method
 * returns for a listed value is accepted back by the matching Parse method, because parsing
 * lowercases its input first. The class holds no state, so its methods need no particular call
 * order.
 */
using System;
using Rebex.Net;
using Rebex.Net.Tls13;
using Rebex.Net.Tls13.AlertProtocol;
using Rebex.Net.Tls13.HandshakeProtocol.Extensions;
using Rebex.Security.Certificates;

namespace wstin
{
    /// <summary>
    /// The class is static because it holds only lookups and the extension method
    /// ToAlertDescription, which can therefore be called directly on a TlsCertificateAcceptance
    /// value.
    /// </summary>
    internal static class TlsEnumHelper
    {
        /// <summary>
        /// Shorthand for a four-digit hex string: size 0 falls to the default branch of the
        /// overload below, so ToHex(10) gives "0x000A".
        /// </summary>
        private static string ToHex(int value)
        {
            return ToHex(value, 0);
        }

        /// <summary>
        /// Size is a byte count: 1, 2, 3 and 4 request 2, 4, 6 and 8 hex digits, and any other size
        /// requests 4. The digit count is a minimum, not a cap, so ToHex(300, 1) gives "0x12C"
        /// rather than cutting the value to two digits. Most callers cast to byte or ushort before
        /// calling, which keeps the printed value non-negative.
        /// </summary>
        private static string ToHex(int value, int size)
        {
            switch (size)
            {
                case 1:
                    return StringUtil.Format("0x{0:X2}", value);
                case 2:
                    return StringUtil.Format("0x{0:X4}", value);
                case 3:
                    return StringUtil.Format("0x{0:X6}", value);
                case 4:
                    return StringUtil.Format("0x{0:X8}", value);
                default:
                    return StringUtil.Format("0x{0:X4}", value);
            }
        }

        /// <summary>
        /// Builds a TlsCipher descriptor from three independent lookups: the switch below picks
        /// bulk algorithm, mode and key length, GetProtocol maps the version, and
        /// GetKeyExchangeAlgorithm maps the group. An unlisted suite leaves algorithm and mode at
        /// None and the key size at 0 instead of throwing. ValidateCipherSuite accepts exactly the
        /// five suites handled here, so a suite that passes it always reaches one of the named
        /// cases.
        /// </summary>
        public static TlsCipher CreateCipher(ankvf version, tqdln group, StandardCipherSuite cipherSuite)
        {
            TlsBulkCipherAlgorithm tlsBulkCipherAlgorithm = TlsBulkCipherAlgorithm.None;
            TlsBulkCipherMode tlsBulkCipherMode = TlsBulkCipherMode.None;
            // Key size is in bytes: 16 for the 128-bit AES suites and 32 for the others, so
            // TLS_AES_256_GCM_SHA384 yields 32 bytes, that is 256 bits.
            int keySize = 0;
            switch (cipherSuite)
            {
                case StandardCipherSuite.TLS_AES_128_GCM_SHA256:
                    tlsBulkCipherAlgorithm = TlsBulkCipherAlgorithm.AES;
                    tlsBulkCipherMode = TlsBulkCipherMode.GCM;
                    keySize = 16;
                    break;
                case StandardCipherSuite.TLS_AES_256_GCM_SHA384:
                    tlsBulkCipherAlgorithm = TlsBulkCipherAlgorithm.AES;
                    tlsBulkCipherMode = TlsBulkCipherMode.GCM;
                    keySize = 32;
                    break;
                case StandardCipherSuite.TLS_CHACHA20_POLY1305_SHA256:
                    tlsBulkCipherAlgorithm = TlsBulkCipherAlgorithm.Chacha20Poly1305;
                    tlsBulkCipherMode = TlsBulkCipherMode.GCM;
                    keySize = 32;
                    break;
                case StandardCipherSuite.TLS_AES_128_CCM_SHA256:
                    tlsBulkCipherAlgorithm = TlsBulkCipherAlgorithm.AES;
                    keySize = 16;
                    break;
                case StandardCipherSuite.TLS_AES_128_CCM_8_SHA256:
                    tlsBulkCipherAlgorithm = TlsBulkCipherAlgorithm.AES;
                    keySize = 16;
                    break;
                default:
                    break;
            }
            // Both lookups return None for values they do not list, so an unrecognized version or
            // group still produces a cipher rather than an exception.
            TlsProtocol tlsProtocol = GetProtocol(version);
            TlsKeyExchangeAlgorithm tlsKeyExchangeAlgorithm = GetKeyExchangeAlgorithm(group);
            // The same keySize fills two adjacent arguments and every other numeric, MAC, suite-id
            // and hash argument is fixed, so results differ only in algorithm, mode, key size,
            // protocol and key exchange.
            return new TlsCipher(tlsBulkCipherAlgorithm, TlsMacAlgorithm.None, tlsBulkCipherMode, 0, keySize, keySize, 0, 0, 0, 0, tlsProtocol, tlsKeyExchangeAlgorithm, TlsCipherSuiteId.NULL, SignatureHashAlgorithm.MD5, false);
        }

        /// <summary>
        /// Sorts the named groups into two families: the seven members that GetNamedGroupId names
        /// as secp, x25519 or brainpool curves give ECDHE, and the five it names ffdhe give DHE.
        /// </summary>
        private static TlsKeyExchangeAlgorithm GetKeyExchangeAlgorithm(tqdln group)
        {
            switch (group)
            {
                case tqdln.qgmjf:
                case tqdln.loind:
                case tqdln.ikspy:
                case tqdln.zxcuk:
                case tqdln.ozjct:
                case tqdln.nksqt:
                case tqdln.fxevt:
                    return TlsKeyExchangeAlgorithm.ECDHE;
                case tqdln.exvoc:
                case tqdln.cadhy:
                case tqdln.pejdf:
                case tqdln.lxphp:
                case tqdln.eoedx:
                    return TlsKeyExchangeAlgorithm.DHE;
                // Any group not listed, including tqdln.bivgg, which ValidateNamedGroup accepts,
                // yields None here.
                default:
                    return TlsKeyExchangeAlgorithm.None;
            }
        }

        /// <summary>
        /// Maps the four versions that IsProtocolVersionDefined accepts to TLS 1.0 through 1.3 in
        /// order; every other value gives TlsProtocol.None.
        /// </summary>
        private static TlsProtocol GetProtocol(ankvf version)
        {
            switch (version)
            {
                case ankvf.lcvjd:
                    return TlsProtocol.TLS10;
                case ankvf.iicmq:
                    return TlsProtocol.TLS11;
                case ankvf.unmuh:
                    return TlsProtocol.TLS12;
                case ankvf.vsybx:
                    return TlsProtocol.TLS13;
                default:
                    return TlsProtocol.None;
            }
        }

        /// <summary>
        /// Maps a certificate rejection reason to a TLS alert description. Several reasons share
        /// one alert: unknown server name, common-name mismatch, failed revocation check and any
        /// unlisted value all become CertificateUnknown, while UnsupportedSignatureAlgorithm and
        /// Unsupported both become UnsupportedCertificate.
        /// </summary>
        public static AlertDescription ToAlertDescription(this TlsCertificateAcceptance acceptance)
        {
            switch (acceptance)
            {
                // Accept has no matching alert, so this method may only be called for rejected
                // certificates; passing Accept throws InvalidOperationException.
                case TlsCertificateAcceptance.Accept:
                    throw new InvalidOperationException("Invalid use of method.");
                // The default label shares this branch, so any reason without its own case maps to
                // CertificateUnknown rather than throwing.
                case TlsCertificateAcceptance.UnknownServerName:
                default:
                    return AlertDescription.CertificateUnknown;
                case TlsCertificateAcceptance.CommonNameMismatch:
                case TlsCertificateAcceptance.RevocationCheckFailed:
                    return AlertDescription.CertificateUnknown;
                case TlsCertificateAcceptance.UnsupportedSignatureAlgorithm:
                case TlsCertificateAcceptance.Unsupported:
                    return AlertDescription.UnsupportedCertificate;
                case TlsCertificateAcceptance.Bad:
                    return AlertDescription.BadCertificate;
                case TlsCertificateAcceptance.Revoked:
                    return AlertDescription.CertificateRevoked;
                case TlsCertificateAcceptance.Expired:
                    return AlertDescription.CertificateExpired;
                case TlsCertificateAcceptance.UnknownAuthority:
                    return AlertDescription.UnknownCa;
                case TlsCertificateAcceptance.BadCertificateStatusResponse:
                    return AlertDescription.BadCertificateStatusResponse;
            }
        }

        /// <summary>
        /// Accepts exactly the thirteen groups that ParseNamedGroup, GetNamedGroupId and
        /// GetKeyExchangeDescription name, and throws Tls13SemanticException for anything else.
        /// </summary>
        public static void ValidateNamedGroup(tqdln group)
        {
            switch (group)
            {
                case tqdln.qgmjf:
                case tqdln.loind:
                case tqdln.ikspy:
                case tqdln.zxcuk:
                case tqdln.bivgg:
                case tqdln.ozjct:
                case tqdln.nksqt:
                case tqdln.fxevt:
                case tqdln.exvoc:
                case tqdln.cadhy:
                case tqdln.pejdf:
                case tqdln.lxphp:
                case tqdln.eoedx:
                    return;
                default:
                    // The message carries the raw value in hex, so an undefined value can be
                    // identified from the exception text alone.
                    throw new Tls13SemanticException(StringUtil.Format("The value is not defined (0x{0:X}).", group));
            }
        }

        /// <summary>
        /// Turns a group name into its tqdln member, ignoring case: "SECP256R1" and "secp256r1"
        /// both give tqdln.qgmjf. Null, empty and unrecognized names all return tqdln.jjgko rather
        /// than throwing, so the result does not tell an empty name from a misspelled one.
        /// </summary>
        public static tqdln ParseNamedGroup(string name)
        {
            // The null check comes first so ToLowerInvariant is never called on null.
            if (string.IsNullOrEmpty(name))
            {
                return tqdln.jjgko;
            }
            // ToLowerInvariant keeps the match independent of the current culture, and it is what
            // lets the mixed-case "brainpoolP256r1" returned by GetNamedGroupId parse back to
            // tqdln.ozjct.
            string text = name.ToLowerInvariant();
            switch (text)
            {
                case "secp256r1":
                    return tqdln.qgmjf;
                case "secp384r1":
                    return tqdln.loind;
                case "secp521r1":
                    return tqdln.ikspy;
                case "x25519":
                    return tqdln.zxcuk;
                case "x448":
                    return tqdln.bivgg;
                case "ffdhe2048":
                    return tqdln.exvoc;
                case "ffdhe3072":
                    return tqdln.cadhy;
                case "ffdhe4096":
                    return tqdln.pejdf;
                case "ffdhe6144":
                    return tqdln.lxphp;
                case "ffdhe8192":
                    return tqdln.eoedx;
                // Each brainpool curve is accepted both with and without the "tls13" suffix and
                // both spellings map to one member, so "brainpoolP384r1tls13" and
                // "brainpoolp384r1" both give tqdln.nksqt.
                case "brainpoolp256r1tls13":
                case "brainpoolp256r1":
                    return tqdln.ozjct;
                case "brainpoolp384r1tls13":
                case "brainpoolp384r1":
                    return tqdln.nksqt;
                case "brainpoolp512r1tls13":
                case "brainpoolp512r1":
                    return tqdln.fxevt;
                default:
                    return tqdln.jjgko;
            }
        }

        /// <summary>
        /// Accepts the same 27 alert descriptions that GetAlertDescriptionName names and throws
        /// Tls13SemanticException with the value in hex for any other.
        /// </summary>
        public static void ValidateAlertDescription(AlertDescription description)
        {
            switch (description)
            {
                case AlertDescription.CloseNotify:
                case AlertDescription.Unexpected_Message:
                case AlertDescription.BadRecordMac:
                case AlertDescription.RecordOverflow:
                case AlertDescription.HandshakeFailure:
                case AlertDescription.BadCertificate:
                case AlertDescription.UnsupportedCertificate:
                case AlertDescription.CertificateRevoked:
                case AlertDescription.CertificateExpired:
                case AlertDescription.CertificateUnknown:
                case AlertDescription.IllegalParameter:
                case AlertDescription.UnknownCa:
                case AlertDescription.AccessDenied:
                case AlertDescription.DecodeError:
                case AlertDescription.DecryptError:
                case AlertDescription.ProtocolVersion:
                case AlertDescription.InsufficientSecurity:
                case AlertDescription.InternalError:
                case AlertDescription.InappropriateFallback:
                case AlertDescription.UserCanceled:
                case AlertDescription.MissingExtension:
                case AlertDescription.UnsupportedExtension:
                case AlertDescription.UnrecognizedName:
                case AlertDescription.BadCertificateStatusResponse:
                case AlertDescription.UnknownPskIdentity:
                case AlertDescription.CertificateRequired:
                case AlertDescription.NoApplicationProtocol:
                    return;
                default:
                    throw new Tls13SemanticException(StringUtil.Format("The value is not defined (0x{0:X}).", description));
            }
        }

        /// <summary>
        /// True only for qngkn.htsmh; every other member, and any undefined value, gives false.
        /// </summary>
        internal static bool IsExpectedValue(qngkn value)
        {
            return value == qngkn.htsmh;
        }

        /// <summary>
        /// Accepts exactly the two levels that GetAlertLevelName calls Warning (ilvpa) and Fatal
        /// (dgike); anything else throws Tls13SemanticException.
        /// </summary>
        public static void ValidateAlertLevel(jzqtm level)
        {
            if (level == jzqtm.ilvpa || level == jzqtm.dgike)
            {
                return;
            }
            throw new Tls13SemanticException(StringUtil.Format("The value is not defined (0x{0:X}).", level));
        }

        /// <summary>
        /// Throwing counterpart of IsContentTypeDefined, so the two always agree on which values
        /// are valid.
        /// </summary>
        public static void ValidateContentType(pjxwv contentType)
        {
            if (!IsContentTypeDefined(contentType))
            {
                throw new Tls13SemanticException(StringUtil.Format("The value is not defined (0x{0:X}).", contentType));
            }
        }

        /// <summary>
        /// The four accepted content types are the ones GetContentTypeName names: vcban
        /// ChangeCipherSpec, lbohf Alert, rindx Handshake and srsbs ApplicationData.
        /// </summary>
        public static bool IsContentTypeDefined(pjxwv contentType)
        {
            return contentType == pjxwv.vcban || contentType == pjxwv.lbohf || contentType == pjxwv.rindx || contentType == pjxwv.srsbs;
        }

        /// <summary>
        /// Returns true for the twelve members listed by name and, failing those, for any value in
        /// two numeric ranges. The listed members are the first twelve that GetExtensionName names;
        /// the other members it names count as defined here only if their numeric value falls in
        /// one of the ranges.
        /// </summary>
        public static bool IsExtensionDefined(yohvm extension)
        {
            switch (extension)
            {
                case yohvm.utxqr:
                case yohvm.gwaun:
                case yohvm.dkful:
                case yohvm.szxzf:
                case yohvm.rtywb:
                case yohvm.jlsoy:
                case yohvm.yxyxl:
                case yohvm.fcaou:
                case yohvm.fhmxe:
                case yohvm.yfzob:
                case yohvm.psfag:
                case yohvm.xwhrx:
                    return true;
                default:
                    // The cast reads the underlying number, so the range test also works for
                    // values that have no enum member.
                    ushort value = (ushort)extension;
                    // The two ranges are 41 to 45 and 47 to 51, both inclusive, so 44 and 47 give
                    // true while 46 and 52 give false.
                    return (value >= 41 && value <= 45) || (value >= 47 && value <= 51);
            }
        }

        /// <summary>
        /// Accepts exactly the nineteen schemes that GetSignatureSchemeId names and
        /// ParseSignatureScheme parses, and throws Tls13SemanticException with the value in hex for
        /// any other.
        /// </summary>
        public static void ValidateSignatureScheme(tistg scheme)
        {
            switch (scheme)
            {
                case tistg.tojpj:
                case tistg.bivyn:
                case tistg.shouy:
                case tistg.barth:
                case tistg.nvyba:
                case tistg.grjkr:
                case tistg.itanj:
                case tistg.fzzme:
                case tistg.qjjdo:
                case tistg.cfpdd:
                case tistg.nzryc:
                case tistg.dhlkd:
                case tistg.pnxrk:
                case tistg.cxluz:
                case tistg.whyrn:
                case tistg.lzexz:
                case tistg.nhqno:
                case tistg.xzypn:
                case tistg.onzqf:
                    return;
                default:
                    throw new Tls13SemanticException(StringUtil.Format("The value is not defined (0x{0:X}).", scheme));
            }
        }

        /// <summary>
        /// Accepts nineteen handshake types and throws Tls13SemanticException for any other.
        /// GetHandshakeTypeName names fourteen of them; pidgv, vqpvi, dtygg, jypcf and iblbc pass
        /// here but that method shows them as "Unknown".
        /// </summary>
        public static void ValidateHandshakeType(uzmgv handshakeType)
        {
            switch (handshakeType)
            {
                case uzmgv.agvvd:
                case uzmgv.gcncd:
                case uzmgv.frjcb:
                case uzmgv.tjodu:
                case uzmgv.zfybd:
                case uzmgv.jigie:
                case uzmgv.csmzi:
                case uzmgv.fhtdt:
                case uzmgv.bnckf:
                case uzmgv.kpjpk:
                case uzmgv.fchvs:
                case uzmgv.kzkgr:
                case uzmgv.hshuw:
                case uzmgv.pidgv:
                case uzmgv.vqpvi:
                case uzmgv.dtygg:
                case uzmgv.jypcf:
                case uzmgv.iblbc:
                case uzmgv.dahqq:
                    return;
                default:
                    throw new Tls13SemanticException(StringUtil.Format("The value is not defined (0x{0:X}).", handshakeType));
            }
        }

        /// <summary>
        /// Lists the same four versions as GetProtocol, GetProtocolVersionId and
        /// GetProtocolVersionName, and returns false rather than throwing for the rest.
        /// </summary>
        public static bool IsProtocolVersionDefined(ankvf version)
        {
            switch (version)
            {
                case ankvf.lcvjd:
                case ankvf.iicmq:
                case ankvf.unmuh:
                case ankvf.vsybx:
                    return true;
                default:
                    return false;
            }
        }

        /// <summary>
        /// Accepts only the two members that GetKeyUpdateRequestName names, nuzol and jmmws;
        /// anything else throws Tls13SemanticException.
        /// </summary>
        internal static void ValidateKeyUpdateRequest(ttvmf request)
        {
            if (request == ttvmf.nuzol || request == ttvmf.jmmws)
            {
                return;
            }
            throw new Tls13SemanticException(StringUtil.Format("The value is not defined (0x{0:X}).", request));
        }

        /// <summary>
        /// Accepts the same five suites that CreateCipher, GetCipherSuiteId and
        /// GetCipherSuiteDescription handle, so a suite that passes here never reaches their
        /// fallback branches.
        /// </summary>
        internal static void ValidateCipherSuite(StandardCipherSuite cipherSuite)
        {
            if (cipherSuite == StandardCipherSuite.TLS_AES_128_GCM_SHA256 || cipherSuite == StandardCipherSuite.TLS_AES_256_GCM_SHA384 || cipherSuite == StandardCipherSuite.TLS_CHACHA20_POLY1305_SHA256 || cipherSuite == StandardCipherSuite.TLS_AES_128_CCM_SHA256 || cipherSuite == StandardCipherSuite.TLS_AES_128_CCM_8_SHA256)
            {
                return;
            }
            throw new Tls13SemanticException(StringUtil.Format("The value is not defined (0x{0:X}).", cipherSuite));
        }

        /// <summary>
        /// Four members have fixed names and any other value reads "Unknown", a different text from
        /// the "Invalid" name given to kvdxd.hlyae.
        /// </summary>
        internal static string GetDirectionName(kvdxd direction)
        {
            switch (direction)
            {
                case kvdxd.hlyae:
                    return "Invalid";
                case kvdxd.bcpha:
                    return "Receive";
                case kvdxd.ioxhe:
                    return "Send";
                case kvdxd.ssjqq:
                    return "Other";
                default:
                    return "Unknown";
            }
        }

        /// <summary>
        /// Returns text for the two members that ValidateKeyUpdateRequest accepts; any other value
        /// reads "Unknown" instead of throwing.
        /// </summary>
        internal static string GetKeyUpdateRequestName(ttvmf request)
        {
            switch (request)
            {
                case ttvmf.nuzol:
                    return "UpdateNoRequested";
                case ttvmf.jmmws:
                    return "UpdateRequested";
                default:
                    return "Unknown";
            }
        }

        /// <summary>
        /// Returns a fixed name for fourteen members and "Unknown" for everything else, with no
        /// numeric code in the text.
        /// </summary>
        internal static string GetHandshakeTypeName(uzmgv handshakeType)
        {
            switch (handshakeType)
            {
                case uzmgv.agvvd:
                    return "ClientHello";
                case uzmgv.gcncd:
                    return "ServerHello";
                case uzmgv.frjcb:
                    return "NewSessionTicket";
                case uzmgv.tjodu:
                    return "EndOfEarlyData";
                case uzmgv.zfybd:
                    return "EncryptedExtensions";
                case uzmgv.jigie:
                    return "Certificate";
                case uzmgv.csmzi:
                    return "CertificateRequest";
                case uzmgv.fhtdt:
                    return "CertificateVerify";
                case uzmgv.bnckf:
                    return "Finished";
                case uzmgv.kpjpk:
                    return "KeyUpdate";
                case uzmgv.dahqq:
                    return "MessageHash";
                case uzmgv.fchvs:
                    return "PseudoClientStartHandshake";
                case uzmgv.kzkgr:
                    return "PseudoClientDisconnect";
                case uzmgv.hshuw:
                    return "PseudoEmpty";
                default:
                    return "Unknown";
            }
        }

        /// <summary>
        /// Only two compression methods are named; any other value reads "Unknown".
        /// </summary>
        internal static string GetCompressionMethodName(hltzn method)
        {
            switch (method)
            {
                case hltzn.vhdqq:
                    return "null";
                case hltzn.hhtba:
                    return "deflate";
                default:
                    return "Unknown";
            }
        }

        /// <summary>
        /// Gives the identifier string for a named group, which ParseNamedGroup turns back into the
        /// same member. Values with no tqdln case are read as stjyt members, and anything still
        /// unmatched prints as a four-digit hex code.
        /// </summary>
        public static string GetNamedGroupId(tqdln group)
        {
            switch (group)
            {
                case tqdln.qgmjf:
                    return "secp256r1";
                case tqdln.loind:
                    return "secp384r1";
                case tqdln.ikspy:
                    return "secp521r1";
                case tqdln.zxcuk:
                    return "x25519";
                case tqdln.bivgg:
                    return "x448";
                case tqdln.ozjct:
                    return "brainpoolP256r1";
                case tqdln.nksqt:
                    return "brainpoolP384r1";
                case tqdln.fxevt:
                    return "brainpoolP512r1";
                case tqdln.exvoc:
                    return "ffdhe2048";
                case tqdln.cadhy:
                    return "ffdhe3072";
                case tqdln.pejdf:
                    return "ffdhe4096";
                case tqdln.lxphp:
                    return "ffdhe6144";
                case tqdln.eoedx:
                    return "ffdhe8192";
                default:
                    // The same number is read as a stjyt value here, so the three stjyt members
                    // below get lowercase brainpool names; ParseNamedGroup maps those names to
                    // tqdln.ozjct, nksqt and fxevt, not back to the stjyt values.
                    switch ((stjyt)group)
                    {
                        case stjyt.vbjqx:
                            return "brainpoolp256r1";
                        case stjyt.rbysg:
                            return "brainpoolp384r1";
                        case stjyt.wvgtu:
                            return "brainpoolp512r1";
                        default:
                            // The value is cast to ushort and formatted with four hex digits, so
                            // 4660 prints as "0x1234".
                            return ToHex((ushort)group, 2);
                    }
            }
        }

        /// <summary>
        /// Returns the suite's standard name for the five suites ValidateCipherSuite accepts; any
        /// other value prints as four hex digits, so 17 reads "0x0011".
        /// </summary>
        public static string GetCipherSuiteId(StandardCipherSuite cipherSuite)
        {
            switch (cipherSuite)
            {
                case StandardCipherSuite.TLS_AES_128_GCM_SHA256:
                    return "TLS_AES_128_GCM_SHA256";
                case StandardCipherSuite.TLS_AES_256_GCM_SHA384:
                    return "TLS_AES_256_GCM_SHA384";
                case StandardCipherSuite.TLS_CHACHA20_POLY1305_SHA256:
                    return "TLS_CHACHA20_POLY1305_SHA256";
                case StandardCipherSuite.TLS_AES_128_CCM_SHA256:
                    return "TLS_AES_128_CCM_SHA256";
                case StandardCipherSuite.TLS_AES_128_CCM_8_SHA256:
                    return "TLS_AES_128_CCM_8_SHA256";
                default:
                    return ToHex((ushort)cipherSuite, 2);
            }
        }

        /// <summary>
        /// Returns a readable summary for each of the five suites; unlike GetCipherSuiteId, unknown
        /// values read only "Unknown", without their number.
        /// </summary>
        internal static string GetCipherSuiteDescription(StandardCipherSuite cipherSuite)
        {
            switch (cipherSuite)
            {
                case StandardCipherSuite.TLS_AES_128_GCM_SHA256:
                    return "AES with 128-bit key in GCM mode, SHA-256";
                case StandardCipherSuite.TLS_AES_256_GCM_SHA384:
                    return "AES with 256-bit key in GCM mode, SHA-384";
                case StandardCipherSuite.TLS_CHACHA20_POLY1305_SHA256:
                    return "ChaCha20-Poly1305, SHA-256";
                case StandardCipherSuite.TLS_AES_128_CCM_SHA256:
                    return "AES with 128-bit key in CCM mode, SHA-256";
                case StandardCipherSuite.TLS_AES_128_CCM_8_SHA256:
                    return "AES with 128-bit key in CCM-8 mode, SHA-256";
                default:
                    return "Unknown";
            }
        }

        /// <summary>
        /// The identifier form uses underscores, "TLS_1.2", while GetProtocolVersionName uses a
        /// space, "TLS 1.2".
        /// </summary>
        public static string GetProtocolVersionId(ankvf version)
        {
            switch (version)
            {
                case ankvf.lcvjd:
                    return "TLS_1.0";
                case ankvf.iicmq:
                    return "TLS_1.1";
                case ankvf.unmuh:
                    return "TLS_1.2";
                case ankvf.vsybx:
                    return "TLS_1.3";
                default:
                    // ToHex without a size uses four digits, so an unlisted value of 4660 prints
                    // "0x1234".
                    return ToHex((ushort)version);
            }
        }

        internal static string GetProtocolVersionName(ankvf version)
        {
            switch (version)
            {
                case ankvf.lcvjd:
                    return "TLS 1.0";
                case ankvf.iicmq:
                    return "TLS 1.1";
                case ankvf.unmuh:
                    return "TLS 1.2";
                case ankvf.vsybx:
                    return "TLS 1.3";
                default:
                    // Unknown versions keep the "TLS " prefix, so 4660 reads "TLS 0x1234".
                    return StringUtil.Format("TLS {0}", ToHex((ushort)version));
            }
        }

        /// <summary>
        /// Returns the identifier that ParsePskKeyExchangeMode accepts back for the two defined
        /// modes; any other mode prints its byte value in hex.
        /// </summary>
        public static string GetPskKeyExchangeModeId(PskKeyExchangeMode mode)
        {
            if (mode == PskKeyExchangeMode.psk_ke)
            {
                return "psk_ke";
            }
            if (mode != PskKeyExchangeMode.psk_dhe_ke)
            {
                // The byte cast goes through the single-argument ToHex, so the output has four
                // digits even though the value fits in one byte: 5 prints "0x0005".
                return ToHex((byte)mode);
            }
            return "psk_dhe_ke";
        }

        /// <summary>
        /// Follows the same three-way split as GetPskKeyExchangeModeId, but the unknown branch puts
        /// "Unknown " before the hex code.
        /// </summary>
        internal static string GetPskKeyExchangeModeDescription(PskKeyExchangeMode mode)
        {
            if (mode == PskKeyExchangeMode.psk_ke)
            {
                return "PSK-only";
            }
            if (mode != PskKeyExchangeMode.psk_dhe_ke)
            {
                return StringUtil.Format("Unknown {0}", ToHex((byte)mode));
            }
            return "PSK with (EC)DHE";
        }

        /// <summary>
        /// Three certificate types are named; any other value reads "Unknown".
        /// </summary>
        internal static string GetCertificateTypeName(pzytn certificateType)
        {
            switch (certificateType)
            {
                case pzytn.dhlqb:
                    return "X509";
                case pzytn.tpzud:
                    return "OpenPGP";
                case pzytn.cnzgu:
                    return "RawPublicKey";
                default:
                    return "Unknown";
            }
        }

        /// <summary>
        /// Each string here is accepted back by ParseSignatureScheme and maps to the same member
        /// after lowercasing, including the mixed-case brainpool identifiers.
        /// </summary>
        public static string GetSignatureSchemeId(tistg scheme)
        {
            switch (scheme)
            {
                case tistg.tojpj:
                    return "rsa_pkcs1_sha1";
                case tistg.bivyn:
                    return "ecdsa_sha1";
                case tistg.shouy:
                    return "rsa_pkcs1_sha256";
                case tistg.barth:
                    return "ecdsa_secp256r1_sha256";
                case tistg.nvyba:
                    return "rsa_pkcs1_sha384";
                case tistg.grjkr:
                    return "ecdsa_secp384r1_sha384";
                case tistg.itanj:
                    return "rsa_pkcs1_sha512";
                case tistg.fzzme:
                    return "ecdsa_secp521r1_sha512";
                case tistg.qjjdo:
                    return "rsa_pss_rsae_sha256";
                case tistg.cfpdd:
                    return "rsa_pss_rsae_sha384";
                case tistg.nzryc:
                    return "rsa_pss_rsae_sha512";
                case tistg.dhlkd:
                    return "ed25519";
                case tistg.pnxrk:
                    return "ed448";
                case tistg.cxluz:
                    return "rsa_pss_pss_sha256";
                case tistg.whyrn:
                    return "rsa_pss_pss_sha384";
                case tistg.lzexz:
                    return "rsa_pss_pss_sha512";
                case tistg.nhqno:
                    return "ecdsa_brainpoolP256r1tls13_sha256";
                case tistg.xzypn:
                    return "ecdsa_brainpoolP384r1tls13_sha384";
                case tistg.onzqf:
                    return "ecdsa_brainpoolP512r1tls13_sha512";
                default:
                    // Unlisted schemes print as four hex digits through the ushort cast, so 4660
                    // reads "0x1234".
                    return ToHex((ushort)scheme, 2);
            }
        }

        /// <summary>
        /// Names the four chain modes. Unlike the other fallbacks, this one casts to int and asks
        /// for eight digits, so an unlisted value of 5 reads "0x00000005".
        /// </summary>
        public static string GetChainModeName(zeceh mode)
        {
            switch (mode)
            {
                case zeceh.jewoy:
                    return "WithoutRoot";
                case zeceh.udwgi:
                    return "LeafOnly";
                case zeceh.tmuiz:
                    return "CurrentChain";
                case zeceh.ywwdr:
                    return "WithRoot";
                default:
                    return ToHex((int)mode, 4);
            }
        }

        /// <summary>
        /// Names twenty-one yohvm members directly, then reads the value as ixhtj for two more
        /// names, and otherwise prints four hex digits.
        /// </summary>
        internal static string GetExtensionName(yohvm extension)
        {
            switch (extension)
            {
                case yohvm.utxqr:
                    return "ServerName";
                case yohvm.gwaun:
                    return "MaxFragmentLength";
                case yohvm.dkful:
                    return "StatusRequest";
                case yohvm.szxzf:
                    return "SupportedGroups";
                case yohvm.rtywb:
                    return "SignatureAlgorithms";
                case yohvm.jlsoy:
                    return "UseSrtp";
                case yohvm.yxyxl:
                    return "Heartbeat";
                case yohvm.fcaou:
                    return "ApplicationLayerProtocolNegotiation";
                case yohvm.fhmxe:
                    return "SignedCertificateTimestamp";
                case yohvm.yfzob:
                    return "ClientCertificateType";
                case yohvm.psfag:
                    return "ServerCertificateType";
                case yohvm.xwhrx:
                    return "Padding";
                case yohvm.sfbfm:
                    return "KeyShare";
                case yohvm.bgeua:
                    return "PreSharedKey";
                case yohvm.uwfqo:
                    return "EarlyData";
                case yohvm.bcojz:
                    return "SupportedVersions";
                case yohvm.hyoke:
                    return "Cookie";
                case yohvm.rbsmj:
                    return "PskKeyExchangeModes";
                case yohvm.owaoq:
                    return "CertificateAuthorities";
                case yohvm.ehrkf:
                    return "OidFilters";
                case yohvm.mqgrh:
                    return "PostHandshakeAuth";
                default:
                    // Like the fallback in GetNamedGroupId, the same number is checked against
                    // ixhtj members, so values with no yohvm case can still read RenegotiationInfo
                    // or ECPointFormats.
                    switch ((ixhtj)extension)
                    {
                        case ixhtj.ivzjx:
                            return "RenegotiationInfo";
                        case ixhtj.dxkzv:
                            return "ECPointFormats";
                        default:
                            return ToHex((ushort)extension, 2);
                    }
            }
        }

        /// <summary>
        /// Names all 27 descriptions that ValidateAlertDescription accepts. The member
        /// Unexpected_Message is shown without its underscore, as "UnexpectedMessage".
        /// </summary>
        internal static string GetAlertDescriptionName(AlertDescription description)
        {
            switch (description)
            {
                case AlertDescription.CloseNotify:
                    return "CloseNotify";
                case AlertDescription.Unexpected_Message:
                    return "UnexpectedMessage";
                case AlertDescription.BadRecordMac:
                    return "BadRecordMac";
                case AlertDescription.RecordOverflow:
                    return "RecordOverflow";
                case AlertDescription.HandshakeFailure:
                    return "HandshakeFailure";
                case AlertDescription.BadCertificate:
                    return "BadCertificate";
                case AlertDescription.UnsupportedCertificate:
                    return "UnsupportedCertificate";
                case AlertDescription.CertificateRevoked:
                    return "CertificateRevoked";
                case AlertDescription.CertificateExpired:
                    return "CertificateExpired";
                case AlertDescription.CertificateUnknown:
                    return "CertificateUnknown";
                case AlertDescription.IllegalParameter:
                    return "IllegalParameter";
                case AlertDescription.UnknownCa:
                    return "UnknownCa";
                case AlertDescription.AccessDenied:
                    return "AccessDenied";
                case AlertDescription.DecodeError:
                    return "DecodeError";
                case AlertDescription.DecryptError:
                    return "DecryptError";
                case AlertDescription.ProtocolVersion:
                    return "ProtocolVersion";
                case AlertDescription.InsufficientSecurity:
                    return "InsufficientSecurity";
                case AlertDescription.InternalError:
                    return "InternalError";
                case AlertDescription.InappropriateFallback:
                    return "InappropriateFallback";
                case AlertDescription.UserCanceled:
                    return "UserCanceled";
                case AlertDescription.MissingExtension:
                    return "MissingExtension";
                case AlertDescription.UnsupportedExtension:
                    return "UnsupportedExtension";
                case AlertDescription.UnrecognizedName:
                    return "UnrecognizedName";
                case AlertDescription.BadCertificateStatusResponse:
                    return "BadCertificateStatusResponse";
                case AlertDescription.UnknownPskIdentity:
                    return "UnknownPskIdentity";
                case AlertDescription.CertificateRequired:
                    return "CertificateRequired";
                case AlertDescription.NoApplicationProtocol:
                    return "NoApplicationProtocol";
                default:
                    // Unlisted descriptions are cast to byte and printed with two hex digits after
                    // "Unknown ", so a byte of 7 reads "Unknown 0x07". The byte cast keeps only
                    // the low eight bits.
                    return StringUtil.Format("Unknown {0}", ToHex((byte)description, 1));
            }
        }

        /// <summary>
        /// Names the same two levels that ValidateAlertLevel accepts; any other value reads
        /// "Unknown" instead of throwing.
        /// </summary>
        internal static string GetAlertLevelName(jzqtm level)
        {
            if (level == jzqtm.ilvpa)
            {
                return "Warning";
            }
            if (level == jzqtm.dgike)
            {
                return "Fatal";
            }
            return "Unknown";
        }

        /// <summary>
        /// koiee.ictmw reads "Local" and koiee.axgsb reads "Remote"; every other value falls
        /// through to "Unknown".
        /// </summary>
        internal static string GetAlertSourceName(koiee source)
        {
            if (source == koiee.ictmw)
            {
                return "Local";
            }
            if (source != koiee.axgsb)
            {
                return "Unknown";
            }
            return "Remote";
        }

        /// <summary>
        /// Any content type outside the four that IsContentTypeDefined accepts reads "Unknown",
        /// with no numeric code.
        /// </summary>
        internal static string GetContentTypeName(pjxwv contentType)
        {
            switch (contentType)
            {
                case pjxwv.vcban:
                    return "ChangeCipherSpec";
                case pjxwv.lbohf:
                    return "Alert";
                case pjxwv.rindx:
                    return "Handshake";
                case pjxwv.srsbs:
                    return "ApplicationData";
                default:
                    return "Unknown";
            }
        }

        /// <summary>
        /// A null group gets its own fixed text. The thirteen groups that ValidateNamedGroup
        /// accepts get a family and size description, and anything else reads "Unknown" plus four
        /// hex digits.
        /// </summary>
        internal static string GetKeyExchangeDescription(tqdln? group)
        {
            if (group == null)
            {
                return "No key exchange";
            }
            // The null case has already returned, so GetValueOrDefault always sees the real value
            // here.
            switch (group.GetValueOrDefault())
            {
                case tqdln.qgmjf:
                    return "ECDH with secp256r1";
                case tqdln.loind:
                    return "ECDH with secp384r1";
                case tqdln.ikspy:
                    return "ECDH with secp521r1";
                case tqdln.zxcuk:
                    return "ECDH with X25519";
                case tqdln.bivgg:
                    return "ECDH with X448";
                case tqdln.exvoc:
                    return "Diffie-Hellman with 2048-bit prime";
                case tqdln.cadhy:
                    return "Diffie-Hellman with 3072-bit prime";
                case tqdln.pejdf:
                    return "Diffie-Hellman with 4096-bit prime";
                case tqdln.lxphp:
                    return "Diffie-Hellman with 6144-bit prime";
                case tqdln.eoedx:
                    return "Diffie-Hellman with 8192-bit prime";
                case tqdln.ozjct:
                    return "ECDH with brainpoolp256r1";
                case tqdln.nksqt:
                    return "ECDH with brainpoolp384r1";
                case tqdln.fxevt:
                    return "ECDH with brainpoolp512r1";
                default:
                    break;
            }
            // Reached only through the default break above; null returned earlier, so group.Value
            // cannot throw, and 4660 gives "Unknown 0x1234".
            return StringUtil.Format("Unknown {0}", ToHex((ushort)group.Value, 2));
        }

        /// <summary>
        /// True only for psk_ke and psk_dhe_ke, the same two modes that the Get and Parse methods
        /// for PSK modes recognise.
        /// </summary>
        public static bool IsPskKeyExchangeModeDefined(PskKeyExchangeMode mode)
        {
            if (mode == PskKeyExchangeMode.psk_ke || mode == PskKeyExchangeMode.psk_dhe_ke)
            {
                return true;
            }
            return false;
        }

        /// <summary>
        /// Parses "psk_ke" and "psk_dhe_ke" without regard to case, using the explicit conversion
        /// from the mode to guolq&lt;PskKeyExchangeMode&gt;. Null, empty and any other text return
        /// guolq&lt;PskKeyExchangeMode&gt;.sigdf, so "PSK_KE" parses while "psk-ke" does not.
        /// </summary>
        public static guolq<PskKeyExchangeMode> ParsePskKeyExchangeMode(string name)
        {
            if (string.IsNullOrEmpty(name))
            {
                return guolq<PskKeyExchangeMode>.sigdf;
            }
            string text = name.ToLowerInvariant();
            // The test is inverted, so psk_ke is handled in the else branch; text that matches
            // neither name drops out of both branches to the sigdf return below.
            if (!(text == "psk_ke"))
            {
                if (text == "psk_dhe_ke")
                {
                    return (guolq<PskKeyExchangeMode>)PskKeyExchangeMode.psk_dhe_ke;
                }
            }
            else
            {
                return (guolq<PskKeyExchangeMode>)PskKeyExchangeMode.psk_ke;
            }
            return guolq<PskKeyExchangeMode>.sigdf;
        }

        /// <summary>
        /// Parses the nineteen identifiers that GetSignatureSchemeId returns, ignoring case. Null,
        /// empty or unknown text returns guolq&lt;tistg&gt;.sigdf instead of throwing: "ED25519"
        /// gives tistg.dhlkd, while "ed-25519" gives sigdf.
        /// </summary>
        public static guolq<tistg> ParseSignatureScheme(string name)
        {
            if (string.IsNullOrEmpty(name))
            {
                return guolq<tistg>.sigdf;
            }
            string text = name.ToLowerInvariant();
            switch (text)
            {
                case "rsa_pkcs1_sha256":
                    return (guolq<tistg>)tistg.shouy;
                case "rsa_pkcs1_sha384":
                    return (guolq<tistg>)tistg.nvyba;
                case "rsa_pkcs1_sha512":
                    return (guolq<tistg>)tistg.itanj;
                case "ecdsa_secp256r1_sha256":
                    return (guolq<tistg>)tistg.barth;
                case "ecdsa_secp384r1_sha384":
                    return (guolq<tistg>)tistg.grjkr;
                case "ecdsa_secp521r1_sha512":
                    return (guolq<tistg>)tistg.fzzme;
                case "rsa_pss_rsae_sha256":
                    return (guolq<tistg>)tistg.qjjdo;
                case "rsa_pss_rsae_sha384":
                    return (guolq<tistg>)tistg.cfpdd;
                case "rsa_pss_rsae_sha512":
                    return (guolq<tistg>)tistg.nzryc;
                case "ed25519":
                    return (guolq<tistg>)tistg.dhlkd;
                case "ed448":
                    return (guolq<tistg>)tistg.pnxrk;
                case "rsa_pss_pss_sha256":
                    return (guolq<tistg>)tistg.cxluz;
                case "rsa_pss_pss_sha384":
                    return (guolq<tistg>)tistg.whyrn;
                case "rsa_pss_pss_sha512":
                    return (guolq<tistg>)tistg.lzexz;
                case "rsa_pkcs1_sha1":
                    return (guolq<tistg>)tistg.tojpj;
                case "ecdsa_sha1":
                    return (guolq<tistg>)tistg.bivyn;
                // The brainpool names are matched in lowercase, which is how the mixed-case
                // "ecdsa_brainpoolP256r1tls13_sha256" from GetSignatureSchemeId gets back to
                // tistg.nhqno.
                case "ecdsa_brainpoolp256r1tls13_sha256":
                    return (guolq<tistg>)tistg.nhqno;
                case "ecdsa_brainpoolp384r1tls13_sha384":
                    return (guolq<tistg>)tistg.xzypn;
                case "ecdsa_brainpoolp512r1tls13_sha512":
                    return (guolq<tistg>)tistg.onzqf;
                default:
                    return guolq<tistg>.sigdf;
            }
        }
    }
}
