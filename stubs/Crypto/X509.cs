// Stand-in for the outside signing SDK's Crypto.X509 (not served by any registry): the certificate checks
// that CA_Manager calls, done for real with X509Chain and BouncyCastle CRLs. No OCSP.
using System;
using System.Linq;
using System.Net;
using System.Security.Cryptography.X509Certificates;
using Org.BouncyCastle.Asn1;
using Org.BouncyCastle.Asn1.X509;
using Org.BouncyCastle.Security;
using Org.BouncyCastle.X509;
using Org.BouncyCastle.X509.Extension;

namespace Crypto.X509
{
    public class CertInfo
    {
        private readonly X509Certificate2 _certificate;

        public CertInfo(X509Certificate2 certificate)
        {
            _certificate = certificate;
        }

        public override string ToString()
        {
            return _certificate.GetNameInfo(X509NameType.SimpleName, false);
        }
    }

    public class CertChecker
    {
        private readonly X509Certificate2 _certificate;
        private readonly DateTime _checkingTime;
        private readonly bool _checkingRevocation;
        private readonly bool _isTsaCertificate;
        private readonly X509Certificate2Collection _extraCertificates;

        public bool CheckingViaOcsp { get; set; }
        public bool OnlineCheckingAllowed { get; set; }

        public CertChecker(X509Certificate2 certificate, DateTime checkingTime, bool checkingRevocation, bool isTsaCertificate, X509Certificate2Collection extraCertificates)
        {
            _certificate = certificate;
            _checkingTime = checkingTime;
            _checkingRevocation = checkingRevocation;
            _isTsaCertificate = isTsaCertificate;
            _extraCertificates = extraCertificates;
        }

        public int Check()
        {
            if (_checkingTime > _certificate.NotAfter)
                return 1;
            if (_checkingTime < _certificate.NotBefore)
                return 2;
            var chain = new X509Chain();
            chain.ChainPolicy.RevocationMode = X509RevocationMode.NoCheck;
            chain.ChainPolicy.VerificationTime = _checkingTime;
            if (_extraCertificates != null)
                chain.ChainPolicy.ExtraStore.AddRange(_extraCertificates);
            chain.Build(_certificate);
            // Mono flags any critical extension but key usage and basic constraints (a TSA's extended key usage) as InvalidExtension; Windows does not.
            var faults = chain.ChainStatus.Select(s => s.Status).Where(s => s != X509ChainStatusFlags.InvalidExtension).ToList();
            if (faults.Count > 0)
                return faults.Any(s => s == X509ChainStatusFlags.PartialChain || s == X509ChainStatusFlags.UntrustedRoot) ? 4 : 3;
            if (!_checkingRevocation)
                return 0;
            if (!OnlineCheckingAllowed)
                return _isTsaCertificate ? 7 : 0;
            for (int i = 0; i < chain.ChainElements.Count - 1; i++)
            {
                int code = CheckCrl(chain.ChainElements[i].Certificate, chain.ChainElements[i + 1].Certificate, i == 0 ? 8 : 9);
                if (code != 0)
                    return code;
            }
            return 0;
        }

        private static int CheckCrl(X509Certificate2 certificate, X509Certificate2 issuer, int revokedCode)
        {
            var cert = DotNetUtilities.FromX509Certificate(certificate);
            var extension = cert.GetExtensionValue(X509Extensions.CrlDistributionPoints);
            var url = extension == null ? null : CrlDistPoint.GetInstance(X509ExtensionUtilities.FromExtensionValue(extension))
                .GetDistributionPoints()
                .Where(p => p.DistributionPointName != null && p.DistributionPointName.Type == DistributionPointName.FullName)
                .SelectMany(p => GeneralNames.GetInstance(p.DistributionPointName.Name).GetNames())
                .Where(n => n.TagNo == GeneralName.UniformResourceIdentifier)
                .Select(n => DerIA5String.GetInstance(n.Name).GetString())
                .FirstOrDefault(u => u.StartsWith("http://") || u.StartsWith("file://"));
            if (url == null)
                return 5;
            X509Crl crl;
            try
            {
                crl = new X509CrlParser().ReadCrl(new WebClient().DownloadData(url));
            }
            catch
            {
                return 6;
            }
            try
            {
                crl.Verify(DotNetUtilities.FromX509Certificate(issuer).GetPublicKey());
            }
            catch
            {
                return 10;
            }
            if (crl.NextUpdate.HasValue && crl.NextUpdate.Value < DateTime.UtcNow)
                return 10;
            return crl.IsRevoked(cert) ? revokedCode : 0;
        }
    }
}
