/*
 * Verifies the digital signatures in a PDF, given as a file path or as bytes, and returns one
 * VerifyDigitalSignDto per signature found. Both public overloads build a PdfVerifier and pass it
 * to HandlingVerify, which turns on online checking, runs Verify, and maps each SignatureInfo's
 * ValidityErrors entries to display strings. Each block that reads signature or certificate data
 * catches its own exceptions. A failure in one field writes "N/A" or an error message and does not
 * stop the other fields or signatures.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Crypto.X509;
using Crypto.PDF;
using CA_Manager.Dto;

namespace CA_Manager
{
    public class CheckCer
    {
        public List<VerifyDigitalSignDto> VerifyDigitalSign(string path)
        {
            return HandlingVerify(new PdfVerifier(path));
        }


        public List<VerifyDigitalSignDto> VerifyDigitalSign(byte[] pdf)
        {
            return HandlingVerify(new PdfVerifier(pdf));
        }

        /// <summary>
        /// The returned list is in the same order as the signatures from Verify. It holds exactly
        /// one entry when the document has no signatures.
        /// </summary>
        private List<VerifyDigitalSignDto> HandlingVerify(PdfVerifier verifier)
        {
            List<VerifyDigitalSignDto> result = new List<VerifyDigitalSignDto>();
            // This first instance is used only when there are no signatures. The loop replaces it
            // for each signature.
            VerifyDigitalSignDto verifyDigitalSignDto = new VerifyDigitalSignDto();
             
            // Set before Verify so that the checks it runs may use online sources. The CRL, OCSP
            // and TSA "no confirmation" results read below are reported in ValidityErrors.
            verifier.AllowedOnlineChecking = true;

            List<SignatureInfo> signatures = verifier.Verify();


            // With an empty list, the loop below does not run, so the result is this single DTO
            // with only NoiDung set.
            if (signatures.Count <= 0)
            {
                verifyDigitalSignDto.NoiDung = "Văn bản chưa được ký số";
                result.Add(verifyDigitalSignDto);
            }

            foreach (SignatureInfo si in signatures)
            {
                verifyDigitalSignDto = new VerifyDigitalSignDto();
                // The DTO is added before it is filled, so it stays in the result even when some
                // fields end up unset or hold error text.
                result.Add(verifyDigitalSignDto);
                //Hiển thị thông tin chữ ký
                //Subject
                string subject = string.Empty;
                CertInfo cer = null;
                // These two flags collect the outcome of the checks below and decide the summary
                // in NoiDung. inValidSignature is set only by an Invalid entry.
                // noConfirmInformation is set by any missing-confirmation or timestamp problem.
                bool inValidSignature = false;
                bool noConfirmInformation = false;
                try
                {
                    // If the signing certificate cannot be read, the subject falls back to "N/A"
                    // and the DTO is still filled.
                    cer = new CertInfo(si.SigningCertificate);
                    subject = cer.ToString();
                }
                catch (Exception ex)
                {
                    subject = "N/A";
                }
                verifyDigitalSignDto.TenCongTy = string.Format("{0}: Ky boi {1}", si.SignatureName, subject);
                  
                //Signature validity
                try
                {
                    // TinhTrang takes the message stored under Valid if present, otherwise the one
                    // under NotSigned. If neither key exists, the indexer lookup throws and the
                    // catch writes the exception message instead.
                    if (si.ValidityErrors.ContainsKey(SignatureValidity.Valid))
                        verifyDigitalSignDto.TinhTrang = si.ValidityErrors[SignatureValidity.Valid];
                    else
                    {
                        verifyDigitalSignDto.TinhTrang = si.ValidityErrors[SignatureValidity.NotSigned];
                        inValidSignature = false;
                    }
                }
                catch (Exception ex)
                {
                    verifyDigitalSignDto.TinhTrang = "Lấy thông tin tình trạng thất bại. Lỗi: " + ex.Message;
                }
                //Certificate validity
                try
                {


                    // Invalid takes precedence. When it is present, the CRL and OCSP confirmation
                    // entries are not examined at all.
                    if (si.ValidityErrors.ContainsKey(SignatureValidity.Invalid))
                    {
                        verifyDigitalSignDto.PhapLy = si.ValidityErrors[SignatureValidity.Invalid];
                        inValidSignature = true;
                    }
                    else //Check signer information, however, this information may not be displayed for user 
                    {
                        // CRL is checked before OCSP, so when both are missing only the CRL
                        // message is shown. Either one sets noConfirmInformation.
                        if (si.ValidityErrors.ContainsKey(SignatureValidity.NoValidityConfirmationCRL))
                        {
                            verifyDigitalSignDto.PhapLy = si.ValidityErrors[SignatureValidity.NoValidityConfirmationCRL];
                            noConfirmInformation = true;
                        }
                        else if (si.ValidityErrors.ContainsKey(SignatureValidity.NoValidityConfirmationOcsp))
                        {
                            verifyDigitalSignDto.PhapLy = si.ValidityErrors[SignatureValidity.NoValidityConfirmationOcsp];
                            noConfirmInformation = true;
                        }
                        else
                            verifyDigitalSignDto.PhapLy = "Chứng thư số hợp lệ";
                    }
                }
                catch (Exception ex)
                {
                    verifyDigitalSignDto.PhapLy = "Lấy thông tin pháp lý thất bại. Lỗi: " + ex.Message;
                }
                //TimeStamp validity (for signatures with TimeStamp only)
                try
                {
                    // The timestamp conditions are tested in a fixed priority order, and only the
                    // first match is reported. For example, an entry set holding both NoTimeStamp
                    // and InvalidTimeStamp shows only the NoTimeStamp text. Every branch except
                    // the last sets noConfirmInformation.
                    if (si.ValidityErrors.ContainsKey(SignatureValidity.NoTimeStamp))
                    {
                        verifyDigitalSignDto.DauThoiGian = "Chữ ký không được gán dấu thời gian tin cậy";
                        noConfirmInformation = true;
                    }
                    else if (si.ValidityErrors.ContainsKey(SignatureValidity.InvalidTimeStamp))
                    {
                        verifyDigitalSignDto.DauThoiGian = "Dấu thời gian không hợp lệ";
                        noConfirmInformation = true;
                    }
                    else if (si.ValidityErrors.ContainsKey(SignatureValidity.InvalidTimeStampCertificate))
                    {
                        verifyDigitalSignDto.DauThoiGian = "Chứng thư số TSA không hợp lệ:" + si.ValidityErrors[SignatureValidity.InvalidTimeStampCertificate];
                        noConfirmInformation = true;
                    }
                    else if (si.ValidityErrors.ContainsKey(SignatureValidity.UnverifiableTimeStampCertificate))
                    {
                        verifyDigitalSignDto.DauThoiGian = "Lỗi kiểm tra chứng thư số TSA: " + si.ValidityErrors[SignatureValidity.UnverifiableTimeStampCertificate];
                        noConfirmInformation = true;
                    }
                    else if (si.ValidityErrors.ContainsKey(SignatureValidity.NoValidityConfirmationTSA))
                    {
                        verifyDigitalSignDto.DauThoiGian = "Chứng thư số TSA không được kiểm tra trạng thái trực tuyến";
                        noConfirmInformation = true;
                    }
                    else
                        verifyDigitalSignDto.DauThoiGian = "Dấu thời gian hợp lệ";
                }
                catch (Exception ex)
                {
                    verifyDigitalSignDto.DauThoiGian = "Lấy thông tin Dấu thời gian thất bại. Lỗi:" + ex.Message;
                }
                //Summary
                if (!inValidSignature && !noConfirmInformation)
                {
                    verifyDigitalSignDto.NoiDung = "Chữ ký hợp lệ";
                }
                else if (inValidSignature)
                    verifyDigitalSignDto.NoiDung = "Chữ ký không hợp lệ";
                else
                    verifyDigitalSignDto.NoiDung = "Không đủ thông tin xác thực";
                //Signing time
                if (!si.IsTsp)
                {
                    try
                    {
                        DateTime dt = si.SigningTime;
                        // subject is reused here as a scratch string for the formatted time.
                        subject = dt.ToString("dd/MM/yyyy HH:mm:ss zzz");//Note: 'zzz' format shows GMT offset, such as "-07:00", "+07:00"
                    }
                    catch (Exception ex)
                    {
                        subject = "N/A";
                    }
                    verifyDigitalSignDto.ThoiGianKy = string.Format(": {0}", subject);
                }
                else//TimeStamp
                {
                    verifyDigitalSignDto.ThoiGianKy = "Chữ ký là dấu thời gian";
                }
                //TimeStamp time
                if (!si.ValidityErrors.ContainsKey(SignatureValidity.NoTimeStamp))
                {
                    try
                    {
                        DateTime dt = si.TimeStampDate;
                        subject = dt.ToString("dd/MM/yyyy HH:mm:ss zzz");//Note: 'zzz' format shows GMT offset, such as "-07:00", "+07:00"
                    }
                    catch (Exception ex)
                    {
                        subject = "N/A";
                    }
                    verifyDigitalSignDto.NgayDongDauThoiGian = string.Format("Giá trị dấu thời gian : {0}", subject);
                    //TimeStamp certificate information
                    if (!si.IsTsp)
                    {
                        try
                        {
                            subject = (new CertInfo(si.TimeStampCertificate)).ToString();
                        }
                        catch (Exception ex)
                        {
                            subject = "N/A";
                        }
                        verifyDigitalSignDto.NgayDongDauThoiGian += string.Format(", Chứng thư số TSA: {0}", subject);
                    }
                }
                //Page of the signature
                try
                {
                    // If reading PageIndex throws, the empty catch leaves ViTriKy unset.
                    verifyDigitalSignDto.ViTriKy = string.Format("Chữ ký trên trang {0}", si.PageIndex.ToString());
                }
                catch
                {
                    //Do nothing
                }
            }
            return result;
        }
    }
}
