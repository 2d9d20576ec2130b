/*
 * Plain data shapes exchanged as JSON. ResponseDto carries an error code, a message and a result
 * string. VerifyDigitalSignDto holds certificate details that WSServices builds for "info"
 * requests, and the expected values that VerifyCert compares against. Every field is a string,
 * including the dates, which are formatted dd/MM/yyyy. RequestDto has no members.
 */
namespace CA_Manager.Dto
{
    public class RequestDto
    {
        
    }

    public class ResponseDto
    {
        public string error_code { get; set; }
        public string message { get; set; }
        public string result { get; set; }
    }
    public class VerifyDigitalSignDto
    {
        public string TenCongTy { get; set; }
        public string TinhTrang { get; set; }
        public string PhapLy { get; set; }
        public string DauThoiGian { get; set; }
        public string ThoiGianKy { get; set; }
        public string NgayDongDauThoiGian { get; set; }
        public string ViTriKy { get; set; }
        public string NoiDung { get; set; }
        public string ChuThe { get; set; }
        public string Serial { get; set; }
        public string NhaCungCap { get; set; }
        public string NgayHieuLuc { get; set; }
        public string NgayHetHan { get; set; }
        public string TrangThaiHieuLuc { get; set; }
        public string PublicKey { get; set; }
        public string cert { get; set; }
        public string Email { get; set; }
    }
}
