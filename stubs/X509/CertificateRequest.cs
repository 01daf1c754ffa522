// Replacement for System.Core's CertificateRequest, which Mono 6.8 lacks: compiled into svtoken
// itself, with only the members that AVHttpCertHelper calls, handing the work on to BouncyCastle.
// The certificate that CreateSelfSigned returns exports, as Pfx, a PKCS#12 that BouncyCastle built
// with an empty password, which Mono can import again (Mono's own Pfx export it cannot).
using System.Collections.ObjectModel;
using System.IO;
using Org.BouncyCastle.Asn1;
using Org.BouncyCastle.Asn1.X509;
using Org.BouncyCastle.Crypto.Operators;
using Org.BouncyCastle.Math;
using Org.BouncyCastle.Pkcs;
using Org.BouncyCastle.Security;
using Org.BouncyCastle.X509;

namespace System.Security.Cryptography.X509Certificates
{
    public sealed class CertificateRequest
    {
        private readonly X500DistinguishedName m_subjectName;
        private readonly RSA m_key;
        private readonly HashAlgorithmName m_hashAlgorithm;

        /// <summary>
        /// The padding argument is ignored. Signing uses the hash name plus "WITHRSA", which
        /// BouncyCastle signs with PKCS#1 v1.5, whereas .NET uses the padding it is given.
        /// </summary>
        public CertificateRequest(X500DistinguishedName subjectName, RSA key, HashAlgorithmName hashAlgorithm, RSASignaturePadding padding)
        {
            m_subjectName = subjectName;
            m_key = key;
            m_hashAlgorithm = hashAlgorithm;
        }

        public Collection<X509Extension> CertificateExtensions { get; } = new Collection<X509Extension>();

        /// <summary>
        /// Unlike .NET, which throws ArgumentException when notAfter is earlier than notBefore,
        /// this stub does not check the order of the dates.
        /// </summary>
        public X509Certificate2 CreateSelfSigned(DateTimeOffset notBefore, DateTimeOffset notAfter)
        {
            var random = new SecureRandom();
            var keyPair = DotNetUtilities.GetRsaKeyPair(m_key.ExportParameters(true));
            var name = X509Name.GetInstance(Asn1Object.FromByteArray(m_subjectName.RawData));

            var generator = new X509V3CertificateGenerator();
            generator.SetSerialNumber(new BigInteger(64, random).Add(BigInteger.One));
            generator.SetIssuerDN(name);
            generator.SetSubjectDN(name);
            generator.SetNotBefore(notBefore.UtcDateTime);
            generator.SetNotAfter(notAfter.UtcDateTime);
            generator.SetPublicKey(keyPair.Public);
            foreach (var extension in CertificateExtensions)
            {
                generator.AddExtension(new DerObjectIdentifier(extension.Oid.Value), extension.Critical, Asn1Object.FromByteArray(extension.RawData));
            }
            var certificate = generator.Generate(new Asn1SignatureFactory(m_hashAlgorithm.Name + "WITHRSA", keyPair.Private, random));

            var store = new Pkcs12StoreBuilder().Build();
            store.SetKeyEntry("cert", new AsymmetricKeyEntry(keyPair.Private), new[] { new X509CertificateEntry(certificate) });
            using (var stream = new MemoryStream())
            {
                store.Save(stream, new char[0], random);
                return new Pkcs12Certificate(stream.ToArray());
            }
        }

        private sealed class Pkcs12Certificate : X509Certificate2
        {
            private readonly byte[] m_pkcs12;

            public Pkcs12Certificate(byte[] pkcs12) : base(pkcs12, "", X509KeyStorageFlags.Exportable)
            {
                m_pkcs12 = pkcs12;
            }

            public override byte[] Export(X509ContentType contentType)
            {
                return contentType == X509ContentType.Pfx ? (byte[])m_pkcs12.Clone() : base.Export(contentType);
            }
        }
    }
}
