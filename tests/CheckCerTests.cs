/*
 * Tests CheckCer.VerifyDigitalSign on three PDFs: one with no signature, one signed by
 * WSServices.SigPDF with the fixture's signer, and that signed PDF with its text edited. Each test
 * expects exactly one result row and compares its message fields. xUnit constructs the class for
 * every test, so the signed PDF is rebuilt each time.
 */
using System.IO;
using System.Text;
using Xunit;

namespace CA_Manager.Tests
{
    [Collection("Pki")]
    public class CheckCerTests
    {
        private readonly byte[] _signed;

        public CheckCerTests(Pki pki)
        {
            _signed = new WSServices().SigPDF(Pki.MakePdf(), pki.Signer);
        }

        [Fact]
        public void PdfWithoutSignatureIsReportedUnsigned()
        {
            var path = Path.Combine(Pki.Folder, "unsigned.pdf");
            File.WriteAllBytes(path, Pki.MakePdf());
            Assert.Equal("Văn bản chưa được ký số", Assert.Single(new CheckCer().VerifyDigitalSign(path)).NoiDung);
        }

        [Fact]
        public void SignatureWithoutTimestampIsValidButNotConfirmed()
        {
            var result = Assert.Single(new CheckCer().VerifyDigitalSign(_signed));
            Assert.Equal("Signature1: Ky boi Nguyen Van A", result.TenCongTy);
            Assert.Equal("Chữ ký hợp lệ", result.TinhTrang);
            Assert.Equal("Chứng thư số hợp lệ", result.PhapLy);
            Assert.Equal("Chữ ký không được gán dấu thời gian tin cậy", result.DauThoiGian);
            Assert.Equal("Không đủ thông tin xác thực", result.NoiDung);
            Assert.Equal("Chữ ký trên trang 1", result.ViTriKy);
        }

        [Fact]
        public void ChangedPdfIsReportedInvalid()
        {
            var text = Encoding.GetEncoding("ISO-8859-1");
            // ISO-8859-1 maps each byte to one char and back, and the replacement has the same
            // length, so every byte offset stays put while the signed bytes change.
            var changed = text.GetBytes(text.GetString(_signed).Replace("Hop dong", "Hop dang"));
            var result = Assert.Single(new CheckCer().VerifyDigitalSign(changed));
            Assert.Equal("Chữ ký không hợp lệ", result.NoiDung);
            Assert.Equal("Nội dung văn bản đã bị thay đổi sau khi ký", result.TinhTrang);
        }
    }
}
