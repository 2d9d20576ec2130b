/*
 * Calls WSServices.SignatureFile directly on a PDF that SigPDF has already signed, with Pki.Pick
 * pressing OK or Cancel in the picker. After OK, the second signature must carry its location,
 * reason and a trusted timestamp from the TSA, while the first stays without one. After Cancel,
 * nothing is returned and the log records that no certificate was chosen.
 */
using System.IO;
using iTextSharp.text.pdf;
using Xunit;

namespace CA_Manager.Tests
{
    [Collection("Pki")]
    public class SignatureFileTests
    {
        private readonly Pki _pki;

        public SignatureFileTests(Pki pki)
        {
            _pki = pki;
        }

        [Fact]
        public void SignatureFileSignsWithATrustedTimestamp()
        {
            var picked = Pki.Pick(true);
            var signed = new WSServices().SignatureFile(new WSServices().SigPDF(Pki.MakePdf(), _pki.Signer));
            picked.Wait();
            // iText names signature fields Signature1, Signature2 and so on, so the field added by
            // SignatureFile is Signature2.
            var signature = new PdfReader(signed).AcroFields.VerifySignature("Signature2");
            var result = new CheckCer().VerifyDigitalSign(signed);
            Assert.Equal("Hà Nội", signature.Location);
            Assert.Equal("Ký test", signature.Reason);
            Assert.Equal(2, result.Count);
            Assert.Equal("Chữ ký không được gán dấu thời gian tin cậy", result[0].DauThoiGian);
            Assert.Null(result[0].NgayDongDauThoiGian);
            Assert.Equal("Dấu thời gian hợp lệ", result[1].DauThoiGian);
            Assert.Equal("Chữ ký hợp lệ", result[1].NoiDung);
            // The timestamp text is a dd/MM/yyyy date followed by any time text, then the CN of
            // the TSA certificate that Pki installs.
            Assert.Matches(@"^Giá trị dấu thời gian : \d\d/\d\d/\d{4} .*, Chứng thư số TSA: Test TSA$", result[1].NgayDongDauThoiGian);
        }

        [Fact]
        public void CancelledPickerSignsNothing()
        {
            var picked = Pki.Pick(false);
            Assert.Null(new WSServices().SignatureFile(Pki.MakePdf()));
            picked.Wait();
            Assert.Contains("Chưa chọn chứng thư số", File.ReadAllText(Pki.LogFile));
        }
    }
}
