/*
 * Calls WSServices.VerifyCert on certificates from the fixture and checks the message it returns:
 * empty for the signer, and one text each for expired, revoked, untrusted-issuer and
 * unreadable-CRL leaves. The second test passes a registered unit and checks that only the
 * matching unit name is accepted.
 */
using System;
using CA_Manager.Dto;
using Xunit;

namespace CA_Manager.Tests
{
    [Collection("Pki")]
    public class VerifyCertTests
    {
        private readonly Pki _pki;
        private readonly WSServices _services = new WSServices();

        public VerifyCertTests(Pki pki)
        {
            _pki = pki;
        }

        [Fact]
        public void CertificateFaultsAreReported()
        {
            var year = DateTime.UtcNow.AddYears(1);
            Assert.Equal("", _services.VerifyCert(_pki.Signer, null));
            Assert.Equal("Chứng thư số đã hết hạn sử dụng", _services.VerifyCert(_pki.Leaf(10, "CN=Het Han", DateTime.UtcNow.AddDays(-1)), null));
            // RevokedSerial is the one serial listed on ca.crl.
            Assert.Equal("Chứng thư số đã bị thu hồi", _services.VerifyCert(_pki.Leaf(Pki.RevokedSerial, "CN=Thu Hoi", year), null));
            Assert.Equal("Chứng thư số không tin cậy", _services.VerifyCert(_pki.Leaf(11, "CN=Khac", year, "CN=Other CA"), null));
            // A file URL to a CRL that does not exist, so downloading the revocation list fails.
            Assert.Equal("Lỗi tải danh sách chứng thư thu hồi", _services.VerifyCert(_pki.Leaf(12, "CN=Khong CRL", year, crl: "file:///khong/co.crl"), null));
        }

        [Fact]
        public void CertificateOfAnotherUnitIsRefused()
        {
            // The accepted TenCongTy is the signer's OU and O in lower case, joined by a hyphen.
            var registered = new VerifyDigitalSignDto { TenCongTy = "phong ky thuat-cong ty abc", Email = "nva@abc.vn", ChuThe = "Nguyen Van A" };
            Assert.Equal("", _services.VerifyCert(_pki.Signer, registered));
            registered.TenCongTy = "phong ke toan-cong ty abc";
            Assert.Equal("Tên đơn vị không đúng với tên đăng ký", _services.VerifyCert(_pki.Signer, registered));
        }
    }
}
