// Replacement for System.Core's SubjectAlternativeNameBuilder, which Mono 6.8 lacks: compiled into
// svtoken itself, with only the members that AVHttpCertHelper calls, encoded by BouncyCastle.
using System.Collections.Generic;
using System.Net;
using Org.BouncyCastle.Asn1.X509;

namespace System.Security.Cryptography.X509Certificates
{
    public sealed class SubjectAlternativeNameBuilder
    {
        private readonly List<GeneralName> m_names = new List<GeneralName>();

        public void AddIpAddress(IPAddress ipAddress)
        {
            m_names.Add(new GeneralName(GeneralName.IPAddress, ipAddress.ToString()));
        }

        public void AddDnsName(string dnsName)
        {
            m_names.Add(new GeneralName(GeneralName.DnsName, dnsName));
        }

        public X509Extension Build(bool critical = false)
        {
            return new X509Extension("2.5.29.17", new GeneralNames(m_names.ToArray()).GetEncoded(), critical);
        }
    }
}
