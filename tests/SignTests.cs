/*
 * Drives the server's signing requests end to end. Each test starts Pki.Pick to press OK in the
 * certificate picker, sends one JSON request wrapping dataToSign through Pki.Ask, waits for the
 * picker task and parses the answer as WSServices.DataResponse. The tests cover the info request,
 * signing a PDF with the signer's serial, and a sign request with a serial that does not match.
 */
using System;
using System.Security.Cryptography.X509Certificates;
using CA_Manager.Dto;
using Newtonsoft.Json;
using Xunit;

namespace CA_Manager.Tests
{
    [Collection("Pki")]
    public class SignTests
    {
        private readonly Pki _pki;

        public SignTests(Pki pki)
        {
            _pki = pki;
        }

        private static WSServices.DataResponse Request(string dataToSign)
        {
            // Pick runs on its own task before Ask, because Ask blocks the test thread until an
            // answer comes or 60 seconds pass.
            var picked = Pki.Pick(true);
            var answer = Pki.Ask("{\"dataToSign\":" + dataToSign + "}", 1)[0];
            // Wait rethrows any failure of the picker task, such as no form ever opening.
            picked.Wait();
            return JsonConvert.DeserializeObject<WSServices.DataResponse>(answer);
        }

        [Fact]
        public void InfoReturnsTheChosenCertificate()
        {
            var response = Request("{\"type\":\"info\"}");
            var info = JsonConvert.DeserializeObject<VerifyDigitalSignDto>(response.ctsInfo);
            Assert.Equal("200", response.codeStatus);
            Assert.Equal("Lấy thông tin cts thành công", response.messageNotify);
            // The expected subject is the signer's CN in lower case.
            Assert.Equal("nguyen van a", info.ChuThe);
            Assert.Equal("nva@abc.vn", info.Email);
            Assert.Equal(_pki.Signer.SerialNumber, info.Serial);
            Assert.Equal(_pki.Signer.Thumbprint, new X509Certificate2(Convert.FromBase64String(info.cert)).Thumbprint);
        }

        [Fact]
        public void SignReturnsThePdfSignedByTheChosenCertificate()
        {
            var response = Request("{\"type\":\"sign\",\"serial\":\"" + _pki.Signer.SerialNumber + "\",\"contentB64\":\"" + Convert.ToBase64String(Pki.MakePdf()) + "\"}");
            var result = Assert.Single(new CheckCer().VerifyDigitalSign(Convert.FromBase64String(response.dataSigned)));
            Assert.Equal("200", response.codeStatus);
            Assert.Equal("Signature1: Ky boi Nguyen Van A", result.TenCongTy);
            Assert.Equal("Chữ ký trên trang 1", result.ViTriKy);
        }

        [Fact]
        public void SignWithAnotherSerialIsRefused()
        {
            // Serial "99" is not the signer's "02", so a 500 code and an empty dataSigned are
            // expected even though the picker was answered OK.
            var response = Request("{\"type\":\"sign\",\"serial\":\"99\",\"contentB64\":\"" + Convert.ToBase64String(Pki.MakePdf()) + "\"}");
            Assert.Equal("500", response.codeStatus);
            Assert.Equal("Serial không đúng với serial đã đăng ký!", response.messageNotify);
            Assert.Equal("", response.dataSigned);
        }
    }
}
