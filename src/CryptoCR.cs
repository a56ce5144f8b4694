/*
 * Builds a base64 PKCS#10 certificate request through the Windows certificate enrollment COM
 * library. CreateRequest is the only public entry point. It gets a one-provider CSP list, creates
 * a 2048-bit RSA key in the named container, attaches key usage and enhanced key usage extensions,
 * sets the subject and has the enrollment object encode the result. The helpers share no state,
 * and each call builds fresh COM objects.
 */
using CERTENROLLLib;
using System;

namespace CRgenerator
{
    public class CryptoCR
    {
        /// <summary>
        /// The provider name here must stay the same as the ProviderName in CreatePrivateKey,
        /// because the key is created against this list.
        /// </summary>
        private static CCspInformations CreateCSP()
        {
            CCspInformation csp = new CCspInformationClass();
            CCspInformations coll = new CCspInformationsClass();
            string cryptoProv = "Athena ASECard Crypto CSP";
            csp.InitializeFromName(cryptoProv);
            coll.Add(csp);
            return coll;
        }

        /// <summary>
        /// The PIN and container name go to the provider unchanged. The non-exportable key-exchange
        /// key is generated under the current user, not the machine.
        /// </summary>
        private static CX509PrivateKey CreatePrivateKey(CCspInformations csps, string Pin, string ContainerName)
        {
            CX509PrivateKeyClass privateKey = new CX509PrivateKeyClass();
            privateKey.KeySpec = X509KeySpec.XCN_AT_KEYEXCHANGE;
            privateKey.KeyUsage = X509PrivateKeyUsageFlags.XCN_NCRYPT_ALLOW_ALL_USAGES;
            privateKey.ProviderType = X509ProviderType.XCN_PROV_RSA_FULL;
            privateKey.ProviderName = "Athena ASECard Crypto CSP";
            privateKey.ExportPolicy = X509PrivateKeyExportFlags.XCN_NCRYPT_ALLOW_EXPORT_NONE;
            privateKey.MachineContext = false;
            privateKey.Length = 2048;
            privateKey.Pin = Pin;
            privateKey.CspInformations = csps;
            privateKey.ContainerName = ContainerName;
            // Create generates the key pair, so every property above must be set before this call.
            privateKey.Create();
            return privateKey;
        }

        private static CX509ExtensionKeyUsage CreateExtensionKeyUsage()
        {
            CX509ExtensionKeyUsageClass keyUsage = new CX509ExtensionKeyUsageClass();
            X509KeyUsageFlags flags =
                X509KeyUsageFlags.XCN_CERT_DIGITAL_SIGNATURE_KEY_USAGE |
                X509KeyUsageFlags.XCN_CERT_NON_REPUDIATION_KEY_USAGE |
                X509KeyUsageFlags.XCN_CERT_KEY_ENCIPHERMENT_KEY_USAGE |
                X509KeyUsageFlags.XCN_CERT_DATA_ENCIPHERMENT_KEY_USAGE;
            // The four flags are encoded into one key usage extension.
            keyUsage.InitializeEncode(flags);
            return keyUsage;

        }
        private static CX509ExtensionEnhancedKeyUsage CreateExtensionEnhancedKeyUsage()
        {
            CObjectIds coll = new CObjectIdsClass();
            CObjectId objid = new CObjectIdClass();
            CX509ExtensionEnhancedKeyUsageClass eu = new CX509ExtensionEnhancedKeyUsageClass();
            // Only this single extended usage OID is put in the extension.
            string usage = "1.3.6.1.5.5.7.3.2";
            objid.InitializeFromValue(usage);
            coll.Add(objid);
            eu.InitializeEncode(coll);
            return eu;
        }
        
        private static CX500DistinguishedName CreateDN(string subject)
        {
            CX500DistinguishedName dn = new CX500DistinguishedNameClass();
            // A null or empty CN falls back to CN=Test, so the request always has a subject.
            if (string.IsNullOrEmpty(subject))
            {
                subject = "CN=Test";
            }
            dn.Encode(subject, X500NameFlags.XCN_CERT_NAME_STR_NONE);
            return dn;
        }

        public static string CreateRequest(string CN, string Pin, string ContainerName)
        {
            IX509CertificateRequestPkcs10 request = new CX509CertificateRequestPkcs10Class();
            try
            {
                CX509EnrollmentClass enrollment = new CX509EnrollmentClass();

                // The user context matches MachineContext = false on the key. The empty string
                // means no template is named.
                request.InitializeFromPrivateKey(X509CertificateEnrollmentContext.ContextUser, CreatePrivateKey(CreateCSP(), Pin, ContainerName), string.Empty);
                request.X509Extensions.Add((CX509Extension)CreateExtensionKeyUsage());
                request.X509Extensions.Add((CX509Extension)CreateExtensionEnhancedKeyUsage());
                request.Subject = CreateDN(CN);

                enrollment.InitializeFromRequest(request);
                // Returns plain base64 without BEGIN/END header lines.
                return enrollment.CreateRequest(EncodingType.XCN_CRYPT_STRING_BASE64);
            }
            catch (Exception e)
            {
                throw e;
            }
        }
    }
}
