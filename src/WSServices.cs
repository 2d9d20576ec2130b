/*
 * Runs a WebSocket handler that takes a JSON request, lets the local user pick a certificate from
 * the current user's personal store in a dialog, and then either returns that certificate's
 * details or signs the supplied PDF with it. OnMessage deserializes the request and hands it to
 * startSignProcess. That method checks the certificate through VerifyCert, then either calls
 * SigPDF or builds the details with the subject-parsing helpers. Results go back as a serialized
 * DataResponse whose codeStatus is "200" or "500", and whose ctsInfo is itself a nested JSON
 * string. SignatureFile is a separate path that signs with location, reason and timestamp
 * settings.
 */
using Crypto.PDF;
using Crypto.X509;
using Newtonsoft.Json;
using System;
using System.Collections.Generic;
using System.Configuration;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using System.Windows.Forms;

namespace CA_Manager
{
    /// <summary>
    /// No method here reads an instance field, so each OnMessage call builds its own response and
    /// its own log repository from scratch.
    /// </summary>
    public class WSServices : WebSocketSharp.Server.WebSocketBehavior
    {

        protected string DATA_SIGNED = "";
        /// <summary>
        /// Reply sent to the client: codeStatus is "200" or "500", ctsInfo is a JSON string of a
        /// VerifyDigitalSignDto, and dataSigned is the base64 of the signed PDF, left empty unless
        /// a "sign" request succeeds.
        /// </summary>
        public class DataResponse
        {
            public string codeStatus { get; set; }
            public string messageNotify { get; set; }
            public string ctsInfo { get; set; }
            public string dataSigned { get; set; }
        }

        /// <summary>
        /// Expected request body is an object with a single dataToSign member; if that member is
        /// missing, OnMessage answers with the plain text "Fail".
        /// </summary>
        public class DataRequest
        {
            public DataSign dataToSign { get; set; }
        }

        public class DataSign
        {
            /// <summary>
            /// Base64 of the PDF bytes; OnMessage decodes it for every request type, so a malformed
            /// value fails even an "info" request, while null is treated as empty and passes that
            /// decode.
            /// </summary>
            public string contentB64 { get; set; }
            /// <summary>
            /// "info" returns certificate details and "sign" signs the PDF; any other value falls
            /// through the switch and returns code "200" with empty details and no signed data.
            /// </summary>
            public string type { get; set; }
            /// <summary>
            /// Compared by exact string equality with X509Certificate2.SerialNumber, which is a hex
            /// string, so letter case and leading zeros must match.
            /// </summary>
            public string serial { get; set; }
            public string imgKy { get; set; }
            public string pdfContent { get; set; }
            public PositionSign position { get; set; }
            public string urlCA { get; set; }
            public string isSignTimeStamp { get; set; }
            public string searchText { get; set; }
            /// <summary>
            /// When present, its TenCongTy, Email and ChuThe must all be non-null, because
            /// VerifyCert lowercases each one.
            /// </summary>
            public Dto.VerifyDigitalSignDto ThongTinChuKy { get; set; }
        }
        
        public class PositionSign
        {
            public string typeSign { get; set; }
            public Position position { get; set; }
        }

        public class Position
        {
            public int x { get; set; }
            public int y { get; set; }
            public int w { get; set; }
        }

        /// <summary>
        /// The two failure paths reply with raw text rather than JSON: "Fail" when dataToSign is
        /// missing, and the exception message for JSON or base64 errors. Otherwise the reply is the
        /// serialized DataResponse.
        /// </summary>
        protected override void OnMessage(WebSocketSharp.MessageEventArgs e)
        {

            DataResponse dataResponse = new DataResponse();
            var logRepository = new LogRepository();

            try
            {
                var dataRequest = JsonConvert.DeserializeObject<DataRequest>(e.Data);

                if (dataRequest.dataToSign != null)
                {
                    // The decoded bytes are discarded; the call only makes invalid base64 throw a
                    // FormatException, which the catch below sends back to the client.
                    Convert.FromBase64String(dataRequest.dataToSign.contentB64 ?? "");
                    dataResponse = startSignProcess(dataRequest);
                }
                else
                {
                    logRepository.Save("Ký thất bại: File input = null","","");
                    Send("Fail");
                    return;
                }
            }
            catch (Exception exception)
            {
                Send(exception.Message);
                return;
            }
            
            var data = JsonConvert.SerializeObject(dataResponse);
            // Reached whenever startSignProcess returns, whatever codeStatus it holds, so the
            // client has to read codeStatus to tell success from failure.
            logRepository.Save("Ký thành công","","");
            Send(data);
        }

        /// <summary>
        /// Splits the distinguished name on commas and returns everything after the first '=' of
        /// the first field beginning with "cn", in any case. For example, "CN=Root CA, O=X" yields
        /// "Root CA". If no such field exists, the whole DN is returned unchanged.
        /// </summary>
        public string getCN(string DN)
        {
            var listField = DN.Split(',');
            for (int i = 0; i < listField.Count(); i++)
            {
                string val = listField[i].Trim();
                if (val.ToLower().IndexOf("cn") == 0)
                {
                    return val.Substring(val.IndexOf("=") + 1);
                }
            }

            return DN;
        }
        /// <summary>
        /// Works on a lowercased copy with double quotes removed, and returns the trimmed text
        /// after "cn=" in the first comma field that contains it. For example, "CN=\"Demo User\",
        /// O=X" yields "demo user". If the subject has no "cn=", it returns an empty string.
        /// </summary>
        public string getChuThe(string subject)
        {
            subject = subject.ToLower().Replace("\"","");
            string chuThe = "";
            var listField = subject.Split(',');
            try
            {
                var index = subject.IndexOf("cn=");
                if (index < 0)
                {
                    return chuThe;
                }

                for (int i = 0; i < listField.Count(); i++)
                {
                    if (0 > listField[i].IndexOf("cn="))
                    {
                        continue;
                    }
                    // The start index is just past "cn=", and the length is everything that
                    // remains in the field, so the rest of that field becomes the value.
                    chuThe = listField[i].Substring(listField[i].IndexOf("cn=") + 3, listField[i].Length - (listField[i].IndexOf("cn=") + 3)).Trim();
                    break;
                }

            }
            catch (Exception e)
            {
            }

            return chuThe;
        }

        /// <summary>
        /// Returns an empty string unless the subject contains "cn=" somewhere; otherwise it
        /// returns the trimmed text after "ou=" in the first field containing it. For example,
        /// "cn=a, ou=b, o=c" yields "b". The result is lowercased, because the whole subject is.
        /// </summary>
        public string getDonVi(string subject)
        {
            subject = subject.ToLower().Replace("\"","");
            string donVi = "";
            var listField = subject.Split(',');
            try
            {
                var index = subject.IndexOf("cn=");
                if (index < 0)
                {
                    return donVi;
                }

                for (int i = 0; i < listField.Count(); i++)
                {
                    if (0 > listField[i].IndexOf("ou="))
                    {
                        continue;
                    }
                    donVi = listField[i].Substring(listField[i].IndexOf("ou=") + 3, listField[i].Length - (listField[i].IndexOf("ou=") + 3)).Trim();
                    break;
                }

            }
            catch (Exception e)
            {
            }

            return donVi;
        }
        

        /// <summary>
        /// Uses the same "cn=" gate, then takes the first field containing "o=" anywhere in it. In
        /// "cn=a, ou=b, o=c", the field " ou=b" holds "u=" but not "o=", so the result is "c".
        /// </summary>
        public string getCoQuan(string subject)
        {
            subject = subject.ToLower().Replace("\"","");
            string coQuan = "";
            var listField = subject.Split(',');
            try
            {
                var index = subject.IndexOf("cn=");
                if (index < 0)
                {
                    return coQuan;
                }

                for (int i = 0; i < listField.Count(); i++)
                {
                    if (0 > listField[i].IndexOf("o="))
                    {
                        continue;
                    }
                    coQuan = listField[i].Substring(listField[i].IndexOf("o=") + 2, listField[i].Length - (listField[i].IndexOf("o=") + 2)).Trim();
                    break;
                }

            }
            catch (Exception e)
            {
            }
            return coQuan;
        }
        
        /// <summary>
        /// Only fields that begin with "e=" after trimming are matched; the value is the rest of
        /// that field, lowercased.
        /// </summary>
        public string getEmail(string subject)
        {
            subject = subject.ToLower().Replace("\"","");
            string email = "";
            var listField = subject.Split(',');
            try
            {
                var index = subject.IndexOf("cn=");
                if (index < 0)
                {
                    return email;
                }

                var field = listField.Select(f => f.Trim()).FirstOrDefault(f => f.StartsWith("e="));
                email = field == null ? email : field.Substring(2);

            }
            catch (Exception e)
            {
            }

            return email;
        }
        /// <summary>
        /// Always ends with a DataResponse rather than throwing. Failures at any stage are logged
        /// where caught and mapped to code "500" with a message for the user.
        /// </summary>
        public DataResponse startSignProcess(DataRequest dataRequest)
        {
            var logRepository = new LogRepository();
            var codeRes = "200";
            var messageNoti = "";
            string dataSigned = "";
            Dto.VerifyDigitalSignDto ctsInfo = new Dto.VerifyDigitalSignDto();
            // Đưa ra dialog chọn chứng thư số.
            try
            {
                // Copies the personal store's certificates into a collection, so the dialog can
                // still use them after the store is closed.
                var collection = new X509Certificate2Collection();
                X509Store store = new X509Store(StoreName.My, StoreLocation.CurrentUser);
                store.Open(OpenFlags.ReadOnly);
                collection.AddRange(store.Certificates);
                store.Close();
                X509Certificate2 certificate = null;
                Console.WriteLine("Chon chung thu so ky");
                // If the dialog returns no certificate, indexing [0] throws, and the outer catch
                // turns that into a "500" response.
                certificate = X509Certificate2UI.SelectFromCollection(collection, "Chứng thư số ký", "Chọn chứng thư số ký",
                    X509SelectionFlag.SingleSelection)[0];

                ctsInfo = new Dto.VerifyDigitalSignDto();
                VerifyCert(certificate, dataRequest.dataToSign.ThongTinChuKy);
                switch (dataRequest.dataToSign.type)
                {
                    case "info":
                        if (certificate == null)
                        {
                            Console.WriteLine("Chua chon chung thu so ky");
                            logRepository.Save("Chưa chọn chứng thư số","","");
                            messageNoti = "Có lỗi xảy ra vui lòng thử lại";
                            codeRes = "500";
                            return new DataResponse()
                            {
                                ctsInfo = JsonConvert.SerializeObject(ctsInfo),
                                codeStatus = codeRes,
                                messageNotify = messageNoti,
                                dataSigned = dataSigned
                            };
                        }

                        // Signs a fixed text with the chosen key; the bytes are not sent, but a
                        // key that cannot sign throws here, which fails the request through the
                        // outer catch.
                        byte[] arrSignText = SignText("Text",certificate);
                        byte[] arrCert = certificate.Export(X509ContentType.Cert);

                        // TenCongTy joins the "ou=" and "o=" values with a hyphen, so "ou=b, o=c"
                        // gives "b-c". cert is the base64 of the DER-encoded certificate.
                        ctsInfo = new Dto.VerifyDigitalSignDto()
                        {
                            ChuThe = getChuThe(certificate.Subject),
                            NgayHetHan = certificate.NotAfter.ToString("dd/MM/yyyy"),
                            NgayHieuLuc = certificate.NotBefore.ToString("dd/MM/yyyy"),
                            Serial = certificate.SerialNumber,
                            PublicKey = certificate.GetPublicKeyString(),
                            cert = Convert.ToBase64String(arrCert),
                            NhaCungCap = getCN(certificate.Issuer),
                            Email = getEmail(certificate.Subject),
                            TenCongTy = getDonVi(certificate.Subject)+"-"+getCoQuan(certificate.Subject)
                        };
                        messageNoti = "Lấy thông tin cts thành công";
                        break;
                    case "sign":
                        try
                        {
                            // A non-empty message from VerifyCert returns at once with only
                            // codeStatus and messageNotify set, so ctsInfo and dataSigned
                            // serialize as null.
                            var validCts = VerifyCert(certificate,dataRequest.dataToSign.ThongTinChuKy);
                            if (!string.IsNullOrEmpty(validCts))
                            {
                                return new DataResponse()
                                {
                                    codeStatus = "500",
                                    messageNotify = validCts,
                                };
                            }
                            // A serial mismatch sets code "500" and breaks out, so the normal
                            // return still follows, with empty details and no signed data.
                            if (certificate.SerialNumber != dataRequest.dataToSign.serial )
                            {
                                messageNoti = "Serial không đúng với serial đã đăng ký!";
                                codeRes = "500";
                                break;
                            }
                            var contentData = Convert.FromBase64String(dataRequest.dataToSign.contentB64);
                            var fileData = SigPDF(contentData,certificate);
                            dataSigned = Convert.ToBase64String(fileData);
                        }
                        catch (Exception e)
                        {
                            // Catches both base64 decode errors and signing errors for the "sign"
                            // branch, and keeps the method on its normal return path with code
                            // "500".
                            logRepository.Save(
                                "Có lỗi xảy ra vui lòng thử lại",
                                e.Message,
                                e.StackTrace);
                            //Có lỗi khi ký pdf
                            messageNoti = "Ký số không thành công!";
                            codeRes = "500";
                        }
                        
                        break;
                }
        
                
            }
            catch (Exception e)
            {
                // Catches failures from the store, the dialog, SignText and the "info" details;
                // the log entry uses the same fixed text whatever the cause.
                logRepository.Save("Chưa chọn chứng thư số",e.Message,e.StackTrace);
                messageNoti = "Có lỗi xảy ra vui lòng thử lại";
                codeRes = "500";
            }
            
            return new DataResponse(){
                ctsInfo = JsonConvert.SerializeObject(ctsInfo),
                codeStatus = codeRes,
                messageNotify = messageNoti,
                dataSigned = dataSigned
            };
        }

        /// <summary>
        /// Returns an empty string when every check passes, and otherwise the message for the last
        /// check that failed.
        /// </summary>
        public string VerifyCert(X509Certificate2 cert, Dto.VerifyDigitalSignDto thongTin)
        {
            CertChecker certChecker = new CertChecker(cert, DateTime.Now, true, false, null);
            certChecker.CheckingViaOcsp = false;
            certChecker.OnlineCheckingAllowed = true;
            // Check returns an integer code: 1 through 11 map to fixed messages below, and any
            // other value leaves result empty, so it counts as passing.
            var response = certChecker.Check();
           
            string result = "";
            try
            {
                switch (response)
                {
                    case 1:
                        result = "Chứng thư số đã hết hạn sử dụng";
                        break;
                    case 2:
                        result = "Chứng thư số chưa có hiệu lực";
                        break;
                    case 3:
                        result = "Đường dẫn chứng thực không hợp lệ";
                        break;
                    case 4:
                        result = "Chứng thư số không tin cậy";
                        break;
                    case 5:
                        result = "Lỗi cấu trúc CTS - đường dẫn danh sách CTS thu hồi không hợp lệ";
                        break;
                    case 6:
                        result = "Lỗi tải danh sách chứng thư thu hồi";
                        break;
                    case 7:
                        result = "Không kiểm tra tình trạng hủy bỏ của chứng thư số máy chủ cấp dấu thời gian.";
                        break;
                    case 8:
                        result = "Chứng thư số đã bị thu hồi";
                        break;
                    case 9:
                        result = "Chứng thư số CA đã thu hồi";
                        break;
                    case 10:
                        result = "Danh sách CTS thu hồi không hợp lệ";
                        break;
                    case 11:
                        result = "Dịch vụ OCSP trả về kết quả UNKNOWN";
                        break;
                }
            }
            catch (Exception e)
            {
                return "Có lỗi xảy ra, vui lòng kiểm tra lại";
            }

            // These comparisons are case-insensitive substring tests, and each failure overwrites
            // the previous message, so a ChuThe mismatch wins over an Email mismatch, which wins
            // over a TenCongTy mismatch. For example, an expected TenCongTy of "b" matches the
            // composed "b-c".
            if (thongTin != null )
            {
                if (!(getDonVi(cert.Subject) + "-" + getCoQuan(cert.Subject) ).ToLower().Contains(thongTin.TenCongTy.ToLower()))
                {
                    result = "Tên đơn vị không đúng với tên đăng ký";
                }

                if (!getEmail(cert.Subject).ToLower().Contains(thongTin.Email.ToLower()))
                {
                    result = "Email không đúng với tên đăng ký";
                }
                if (!getChuThe(cert.Subject).ToLower().Contains(thongTin.ChuThe.ToLower()))
                {
                    result = "Tên chữ ký số không đúng với tên đăng ký";
                }

            }
            return result;


        }
        /// <summary>
        /// Hashes the UTF-16LE bytes of the text with SHA-1 and signs the hash with the
        /// certificate's RSA private key. The cast requires an RSACryptoServiceProvider key, so any
        /// other key type throws. Every failure is replaced by one generic exception, and the
        /// original cause is dropped.
        /// </summary>
        public byte[] SignText(string text, X509Certificate2 cert)
        {
            try
            {
                X509Store store = new X509Store(StoreName.My, StoreLocation.CurrentUser);
                store.Open(OpenFlags.ReadOnly);
                store.Close();
                
                RSACryptoServiceProvider rsa = (RSACryptoServiceProvider)cert.PrivateKey;
                if (rsa == null)
                {
                    throw new Exception("Có lỗi xảy ra trong quá trình thực hiện");
                }
                SHA1Managed sha1 = new SHA1Managed();
                UnicodeEncoding encoding = new UnicodeEncoding();
                byte[] data = encoding.GetBytes(text);
                byte[] hash = sha1.ComputeHash(data);
                return rsa.SignHash(hash,CryptoConfig.MapNameToOID("SHA1"));
            }
            catch (Exception ex)
            {
                throw new Exception("Có lỗi xảy ra trong quá trình thực hiện");
            }
        }

        /// <summary>
        /// Signs with fixed SignByFile arguments and sets no location, reason or timestamp URL on
        /// the signer. Errors are logged and rethrown, so the caller's inner catch returns "500".
        /// </summary>
        public byte[] SigPDF(byte[] fi, X509Certificate2 cert)
        {
            PdfSigner pdfSigner = new PdfSigner(fi, cert);
            try
            {
                return pdfSigner.SignByFile(1, 450, 700, 70, 70, 0);
            }
            catch (Exception exception)
            {
                Console.WriteLine("Loi: " + exception.Message);
                var log = new LogRepository();
                log.Save("Ký PDF lỗi",exception.Message,exception.StackTrace);
                throw exception;
            }
        }
        /// <summary>
        /// Returns null when the dialog fails or nothing is chosen. Otherwise it signs with a fixed
        /// location and reason, and with the TsaUrl app setting, which ConfigurationManager returns
        /// as null if that key is absent. Signing errors are logged and rethrown.
        /// </summary>
        public byte[] SignatureFile(byte[] fi)
        {
            var collection = new X509Certificate2Collection();
            X509Store store = new X509Store(StoreName.My, StoreLocation.CurrentUser);
            store.Open(OpenFlags.ReadOnly);
            collection.AddRange(store.Certificates);
            store.Close();
            X509Certificate2 certificate = null;
            Console.WriteLine("Chon chung thu so ky");
            try
            {
                certificate = X509Certificate2UI.SelectFromCollection(collection, "Chứng thư số ký", "Chọn chứng thư số ký",
                    X509SelectionFlag.SingleSelection)[0];
                Console.WriteLine(certificate.Subject);
            }
            catch
            {
            }

            if (certificate == null)
            {
                Console.WriteLine("Chua chon chung thu so ky");
                var logRepository = new LogRepository();
                logRepository.Save("Chưa chọn chứng thư số","","");
                return null;
            }

            PdfSigner pdfSigner = new PdfSigner(fi, certificate);
            pdfSigner.Location = "Hà Nội";
            pdfSigner.Reason = "Ký test";
            pdfSigner.TsaUrl = ConfigurationManager.AppSettings["TsaUrl"];
            try
            {
               return pdfSigner.SignByFile(1, 450, 700, 70, 70, 0);
            }
            catch (Exception exception)
            {
                Console.WriteLine("Loi: " + exception.Message);
                var log = new LogRepository();
                log.Save("Ký PDF lỗi",exception.Message,exception.StackTrace);
                throw exception;
            }
        }
    }
}
