// Stand-in for the outside signing SDK's Crypto.PDF (not served by any registry): signs and verifies PDF signatures
// for CA_Manager, handing the PDF work on to iTextSharp.LGPLv2.Core and the certificate checks on to Crypto.X509.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Security.Cryptography.X509Certificates;
using Crypto.X509;
using iTextSharp.text;
using iTextSharp.text.pdf;
using iTextSharp.text.pdf.security;
using Org.BouncyCastle.Security;

namespace Crypto.PDF
{
    public enum SignatureValidity
    {
        Valid,
        NotSigned,
        Invalid,
        NoValidityConfirmationCRL,
        NoValidityConfirmationOcsp,
        NoTimeStamp,
        InvalidTimeStamp,
        InvalidTimeStampCertificate,
        UnverifiableTimeStampCertificate,
        NoValidityConfirmationTSA
    }

    public class SignatureInfo
    {
        public string SignatureName { get; set; }
        public X509Certificate2 SigningCertificate { get; set; }
        public DateTime SigningTime { get; set; }
        public bool IsTsp { get; set; }
        public DateTime TimeStampDate { get; set; }
        public X509Certificate2 TimeStampCertificate { get; set; }
        public int PageIndex { get; set; }
        public Dictionary<SignatureValidity, string> ValidityErrors { get; } = new Dictionary<SignatureValidity, string>();
    }

    public class PdfSigner
    {
        private readonly byte[] _pdf;
        private readonly X509Certificate2 _certificate;

        public string Location { get; set; }
        public string Reason { get; set; }
        public string TsaUrl { get; set; }

        public PdfSigner(byte[] pdf, X509Certificate2 certificate)
        {
            _pdf = pdf;
            _certificate = certificate;
        }

        public byte[] SignByFile(int page, float x, float y, float width, float height, int certificationLevel)
        {
            var output = new MemoryStream();
            var appearance = PdfStamper.CreateSignature(new PdfReader(_pdf), output, '\0', null, true).SignatureAppearance;
            appearance.Reason = Reason;
            appearance.Location = Location;
            appearance.CertificationLevel = certificationLevel;
            appearance.SetVisibleSignature(new Rectangle(x, y, x + width, y + height), page, null);
            MakeSignature.SignDetached(appearance, new X509Certificate2Signature(_certificate, "SHA-256"),
                new[] { DotNetUtilities.FromX509Certificate(_certificate) }, null, null,
                string.IsNullOrEmpty(TsaUrl) ? null : new TsaClientBouncyCastle(TsaUrl), 0, CryptoStandard.Cms);
            return output.ToArray();
        }
    }

    public class PdfVerifier
    {
        private readonly PdfReader _reader;

        public bool AllowedOnlineChecking { get; set; }

        public PdfVerifier(string path)
        {
            _reader = new PdfReader(path);
        }

        public PdfVerifier(byte[] pdf)
        {
            _reader = new PdfReader(pdf);
        }

        public List<SignatureInfo> Verify()
        {
            var signatures = new List<SignatureInfo>();
            var fields = _reader.AcroFields;
            foreach (string name in fields.GetSignatureNames())
            {
                var pkcs7 = fields.VerifySignature(name);
                var token = pkcs7.TimeStampToken;
                var si = new SignatureInfo
                {
                    SignatureName = name,
                    SigningCertificate = ToX509(pkcs7.SigningCertificate),
                    SigningTime = pkcs7.SignDate,
                    IsTsp = new PdfName("ETSI.RFC3161").Equals(fields.GetSignatureDictionary(name).GetAsName(PdfName.Subfilter)),
                    PageIndex = (int)fields.GetFieldPositions(name)[0]
                };
                bool verified = pkcs7.Verify();
                if (verified)
                    si.ValidityErrors[SignatureValidity.Valid] = "Chữ ký hợp lệ";
                else
                    si.ValidityErrors[SignatureValidity.NotSigned] = "Nội dung văn bản đã bị thay đổi sau khi ký";
                var extra = new X509Certificate2Collection(pkcs7.Certificates.Select(ToX509).ToArray());
                int code = Check(si.SigningCertificate, token != null ? pkcs7.TimeStampDate : pkcs7.SignDate, false, extra);
                if (code == 5 || code == 6)
                    si.ValidityErrors[SignatureValidity.NoValidityConfirmationCRL] = Message(code);
                else if (!verified || code != 0)
                    si.ValidityErrors[SignatureValidity.Invalid] = verified ? Message(code) : si.ValidityErrors[SignatureValidity.NotSigned];
                if (token == null)
                {
                    si.ValidityErrors[SignatureValidity.NoTimeStamp] = "Chữ ký không có dấu thời gian";
                    signatures.Add(si);
                    continue;
                }
                si.TimeStampDate = pkcs7.TimeStampDate;
                if (!pkcs7.VerifyTimestampImprint())
                    si.ValidityErrors[SignatureValidity.InvalidTimeStamp] = "Dấu thời gian không khớp với chữ ký";
                try
                {
                    var tsaCertificates = token.GetCertificates();
                    si.TimeStampCertificate = ToX509(tsaCertificates.EnumerateMatches(token.SignerID).First());
                    code = Check(si.TimeStampCertificate, si.TimeStampDate, true,
                        new X509Certificate2Collection(tsaCertificates.EnumerateMatches(null).Select(ToX509).ToArray()));
                    if (code == 5 || code == 6 || code == 7)
                        si.ValidityErrors[SignatureValidity.NoValidityConfirmationTSA] = Message(code);
                    else if (code != 0)
                        si.ValidityErrors[SignatureValidity.InvalidTimeStampCertificate] = Message(code);
                }
                catch (Exception ex)
                {
                    si.ValidityErrors[SignatureValidity.UnverifiableTimeStampCertificate] = ex.Message;
                }
                signatures.Add(si);
            }
            return signatures;
        }

        private int Check(X509Certificate2 certificate, DateTime time, bool isTsaCertificate, X509Certificate2Collection extra)
        {
            return new CertChecker(certificate, time, true, isTsaCertificate, extra) { OnlineCheckingAllowed = AllowedOnlineChecking }.Check();
        }

        private static string Message(int code)
        {
            return "Chứng thư số không hợp lệ, mã lỗi " + code;
        }

        private static X509Certificate2 ToX509(Org.BouncyCastle.X509.X509Certificate certificate)
        {
            return new X509Certificate2(certificate.GetEncoded());
        }
    }
}
