// Stand-in for Windows' certificate enrollment interop (CertEnroll.dll) and for the Athena card's CSP:
// only what CryptoCR calls. The key is made in memory, and System.Security.Cryptography does the work.
using System;
using System.Collections.Generic;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using Bcl = System.Security.Cryptography.X509Certificates;

namespace CERTENROLLLib
{
    public enum X509KeySpec { XCN_AT_KEYEXCHANGE = 1 }
    public enum X509PrivateKeyUsageFlags { XCN_NCRYPT_ALLOW_ALL_USAGES = 0xffffff }
    public enum X509ProviderType { XCN_PROV_RSA_FULL = 1 }
    public enum X509PrivateKeyExportFlags { XCN_NCRYPT_ALLOW_EXPORT_NONE }
    public enum X509KeyUsageFlags
    {
        XCN_CERT_DATA_ENCIPHERMENT_KEY_USAGE = 0x10,
        XCN_CERT_KEY_ENCIPHERMENT_KEY_USAGE = 0x20,
        XCN_CERT_NON_REPUDIATION_KEY_USAGE = 0x40,
        XCN_CERT_DIGITAL_SIGNATURE_KEY_USAGE = 0x80
    }
    public enum X500NameFlags { XCN_CERT_NAME_STR_NONE }
    public enum X509CertificateEnrollmentContext { ContextUser = 1 }
    public enum EncodingType { XCN_CRYPT_STRING_BASE64 = 1 }

    public class CCspInformation
    {
        public string Name { get; private set; }
        /// <summary>
        /// Only stores the name; the Windows class looks the provider up and fails if it is not
        /// installed.
        /// </summary>
        public void InitializeFromName(string name) => Name = name;
    }
    public class CCspInformationClass : CCspInformation { }
    public class CCspInformations : List<CCspInformation> { }
    public class CCspInformationsClass : CCspInformations { }

    public class CX509PrivateKey
    {
        public X509KeySpec KeySpec { get; set; }
        public X509PrivateKeyUsageFlags KeyUsage { get; set; }
        public X509ProviderType ProviderType { get; set; }
        public string ProviderName { get; set; }
        public X509PrivateKeyExportFlags ExportPolicy { get; set; }
        public bool MachineContext { get; set; }
        public int Length { get; set; }
        public string Pin { get; set; }
        public CCspInformations CspInformations { get; set; }
        public string ContainerName { get; set; }
        internal RSA Key;
        /// <summary>
        /// Length, ProviderName, ContainerName and Pin are the only settings read here, so no card,
        /// PIN check or container is involved; the Windows class creates the key inside the named
        /// provider.
        /// </summary>
        public void Create() => Key = RSA.Create(Length);
    }
    public class CX509PrivateKeyClass : CX509PrivateKey { }

    public class CX509Extension { internal X509Extension Value; }
    public class CX509Extensions : List<CX509Extension> { }

    public class CX509ExtensionKeyUsage : CX509Extension
    {
        public void InitializeEncode(X509KeyUsageFlags flags) => Value = new X509KeyUsageExtension((Bcl.X509KeyUsageFlags)flags, false);
    }
    public class CX509ExtensionKeyUsageClass : CX509ExtensionKeyUsage { }

    public class CObjectId
    {
        internal Oid Value;
        public void InitializeFromValue(string value) => Value = new Oid(value);
    }
    public class CObjectIdClass : CObjectId { }
    public class CObjectIds : List<CObjectId> { }
    public class CObjectIdsClass : CObjectIds { }

    public class CX509ExtensionEnhancedKeyUsage : CX509Extension
    {
        public void InitializeEncode(CObjectIds ids)
        {
            var oids = new OidCollection();
            foreach (CObjectId id in ids) oids.Add(id.Value);
            Value = new X509EnhancedKeyUsageExtension(oids, false);
        }
    }
    public class CX509ExtensionEnhancedKeyUsageClass : CX509ExtensionEnhancedKeyUsage { }

    public class CX500DistinguishedName
    {
        internal X500DistinguishedName Value;
        public void Encode(string name, X500NameFlags flags) => Value = new X500DistinguishedName(name);
    }
    public class CX500DistinguishedNameClass : CX500DistinguishedName { }

    public interface IX509CertificateRequestPkcs10
    {
        CX509PrivateKey PrivateKey { get; }
        CX509Extensions X509Extensions { get; }
        CX500DistinguishedName Subject { get; set; }
        void InitializeFromPrivateKey(X509CertificateEnrollmentContext context, CX509PrivateKey key, string template);
    }
    public class CX509CertificateRequestPkcs10Class : IX509CertificateRequestPkcs10
    {
        public CX509PrivateKey PrivateKey { get; private set; }
        public CX509Extensions X509Extensions { get; } = new CX509Extensions();
        public CX500DistinguishedName Subject { get; set; }
        /// <summary>
        /// Context and template are ignored here; the Windows class uses them to set up the
        /// request.
        /// </summary>
        public void InitializeFromPrivateKey(X509CertificateEnrollmentContext context, CX509PrivateKey key, string template) => PrivateKey = key;
    }

    public class CX509EnrollmentClass
    {
        private byte[] request;

        /// <summary>Builds and signs the PKCS#10 from the request as it stands now.</summary>
        public void InitializeFromRequest(IX509CertificateRequestPkcs10 source)
        {
            var csr = new CertificateRequest(source.Subject.Value, source.PrivateKey.Key, HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1);
            foreach (CX509Extension e in source.X509Extensions) csr.CertificateExtensions.Add(e.Value);
            request = csr.CreateSigningRequest();
        }

        /// <summary>
        /// The encoding argument is ignored and the Base64 comes out as one unbroken line, whereas
        /// CertEnroll's XCN_CRYPT_STRING_BASE64 output is broken into lines by CRLF.
        /// </summary>
        public string CreateRequest(EncodingType encoding) => Convert.ToBase64String(request);
    }
}
