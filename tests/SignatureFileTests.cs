using System.IO;
using iTextSharp.text.pdf;
using Xunit;

namespace CA_Manager.Tests
{
    [Collection("Pki")]
    public class SignatureFileTests
    {
        [Fact]
        public void SignatureFileSignsWithATrustedTimestamp()
        {
            var picked = Pki.Pick(true);
            var signed = new WSServices().SignatureFile(Pki.MakePdf());
            picked.Wait();
            var signature = new PdfReader(signed).AcroFields.VerifySignature("Signature1");
            var result = new CheckCer().VerifyDigitalSign(signed);
            Assert.Equal("Hà Nội", signature.Location);
            Assert.Equal("Ký test", signature.Reason);
            Assert.Equal("Dấu thời gian hợp lệ", result.DauThoiGian);
            Assert.Equal("Chữ ký hợp lệ", result.NoiDung);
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
