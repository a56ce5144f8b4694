/*
 * Round-trips the base64 text from CryptoCR.CreateRequest through .NET's PKCS#10 parser and checks
 * the subject, key size and usages it carries, plus how an empty or malformed subject is handled.
 */
using System;
using System.Linq;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using CRgenerator;
using Xunit;

public class CryptoCRTests
{
    /// <summary>
    /// UnsafeLoadCertificateExtensions makes the parser load the requested extensions into
    /// CertificateExtensions, which the usage checks below read.
    /// </summary>
    private static CertificateRequest Load(string subject) => CertificateRequest.LoadSigningRequest(
        Convert.FromBase64String(CryptoCR.CreateRequest(subject, "1234", "card1")), HashAlgorithmName.SHA256,
        CertificateRequestLoadOptions.UnsafeLoadCertificateExtensions);

    [Fact]
    public void RequestCarriesSubjectKeyAndUsages()
    {
        CertificateRequest request = Load("CN=client1,O=Acme");
        // Name renders the parsed DN with ", " between parts, so the input "CN=client1,O=Acme"
        // comes back as "CN=client1, O=Acme".
        Assert.Equal("CN=client1, O=Acme", request.SubjectName.Name);
        Assert.Equal(2048, request.PublicKey.GetRSAPublicKey().KeySize);
        Assert.Equal(X509KeyUsageFlags.DigitalSignature | X509KeyUsageFlags.NonRepudiation | X509KeyUsageFlags.KeyEncipherment |
            X509KeyUsageFlags.DataEncipherment, request.CertificateExtensions.OfType<X509KeyUsageExtension>().Single().KeyUsages);
        // This OID is the standard client-authentication purpose.
        Assert.Equal("1.3.6.1.5.5.7.3.2", request.CertificateExtensions.OfType<X509EnhancedKeyUsageExtension>().Single()
            .EnhancedKeyUsages.Cast<Oid>().Single().Value);
    }

    [Fact]
    public void EmptySubjectGivesTest() => Assert.Equal("CN=Test", Load("").SubjectName.Name);

    [Fact]
    public void MalformedSubjectThrows() => Assert.ThrowsAny<CryptographicException>(() => CryptoCR.CreateRequest("client3", "1234", "card1"));
}
