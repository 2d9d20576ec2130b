/*
 * Builds the shared test environment once for every class in the "Pki" collection and gives the
 * tests helpers to use it. The constructor makes a self-signed CA and its CRL, trusts the CA in
 * the user's Root store, imports the signing certificate through certmgr and reads it back with
 * its key, then starts the TSA process, a message loop thread and the WebSocket server. Make
 * issues every certificate with the CA key, Extend adds the CRL point and TSA usage, and Install
 * packs a certificate with the shared key into a pfx file. MakePdf, Ask and Pick let tests build a
 * document, talk to the server and answer the picker.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net.Sockets;
using System.Security.Cryptography.X509Certificates;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Forms;
using iTextSharp.text;
using iTextSharp.text.pdf;
using Org.BouncyCastle.Asn1.Pkcs;
using Org.BouncyCastle.Asn1.X509;
using Org.BouncyCastle.Crypto;
using Org.BouncyCastle.Crypto.Generators;
using Org.BouncyCastle.Crypto.Operators;
using Org.BouncyCastle.Crypto.Parameters;
using Org.BouncyCastle.Math;
using Org.BouncyCastle.Pkcs;
using Org.BouncyCastle.Security;
using Org.BouncyCastle.X509;
using WebSocketSharp;
using Xunit;
using X509Certificate = Org.BouncyCastle.X509.X509Certificate;

namespace CA_Manager.Tests
{
    /// <summary>
    /// xUnit gives every class marked [Collection("Pki")] the same Pki instance and runs those
    /// classes one after another, which matters because they share the server, the stores and the
    /// log file.
    /// </summary>
    [CollectionDefinition("Pki")]
    public class PkiCollection : ICollectionFixture<Pki>
    {
    }

    // A test CA with its CRL at a file:// URL, a signing certificate with its key in the store, the stand-in TSA
    // and the server as Program starts it.
    public class Pki : IDisposable
    {
        public const string CaName = "C=VN,O=Test,CN=Test CA";
        /// <summary>
        /// The CRL written by the constructor lists only this serial, so Leaf(RevokedSerial, ...)
        /// gives a certificate the checker reports as revoked.
        /// </summary>
        public const long RevokedSerial = 66;
        /// <summary>
        /// Protects both pfx files and is passed to certmgr and to Tsa.exe to open them.
        /// </summary>
        private const string Password = "123456";
        private static readonly SecureRandom Random = new SecureRandom();
        /// <summary>
        /// A new Guid per run keeps ca.crl and the pfx files, named by serial, apart from other
        /// runs.
        /// </summary>
        public static readonly string Folder = Path.Combine(Path.GetTempPath(), "ca_manager_tests_" + Guid.NewGuid().ToString("N"));
        /// <summary>
        /// The same path LogRepository writes to, so tests can read what the server logged.
        /// </summary>
        public static readonly string LogFile = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "log.txt");
        /// <summary>
        /// One key pair, _key, serves the signer, the TSA and every Leaf certificate, while _caKey
        /// signs all of them and the CA itself.
        /// </summary>
        private readonly AsymmetricCipherKeyPair _caKey = NewKey(), _key = NewKey();
        private readonly Process _tsa;

        public X509Certificate2 Signer { get; }

        public Pki()
        {
            Directory.CreateDirectory(Folder);
            // Removes log lines from earlier runs so that Contains checks see only this run.
            File.Delete(LogFile);
            // Issuer and subject are both CaName and Make signs with the CA key, so the CA is
            // self-signed; the critical basic constraints mark it as a CA.
            var ca = Make(1, CaName, CaName, _caKey.Public, DateTime.UtcNow.AddYears(1),
                g => g.AddExtension(X509Extensions.BasicConstraints, true, new BasicConstraints(true)));
            var crl = new X509V2CrlGenerator();
            crl.SetIssuerDN(ca.SubjectDN);
            // The CRL starts a day ago and runs seven more days, so CheckCrl's NextUpdate check
            // passes during the run.
            crl.SetThisUpdate(DateTime.UtcNow.AddDays(-1));
            crl.SetNextUpdate(DateTime.UtcNow.AddDays(7));
            crl.AddCrlEntry(BigInteger.ValueOf(RevokedSerial), DateTime.UtcNow.AddDays(-1), CrlReason.KeyCompromise);
            File.WriteAllBytes(Path.Combine(Folder, "ca.crl"), crl.Generate(new Asn1SignatureFactory("SHA256WITHRSA", _caKey.Private)).GetEncoded());
            // With the CA in the user's Root store, chains from certificates naming CaName as
            // issuer build to a trusted root; a certificate naming another issuer finds no issuer
            // and gives a partial chain.
            var root = new X509Store(StoreName.Root, StoreLocation.CurrentUser);
            root.Open(OpenFlags.ReadWrite);
            root.Add(new X509Certificate2(ca.GetEncoded()));
            root.Close();

            // Install returns the pfx path (here 2.pfx), certmgr imports it into My, and the store
            // copy is found by its serial, 2, shown as "02", so Signer carries its private key.
            var signer = Install("C=VN,O=Cong Ty ABC,OU=Phong Ky Thuat,CN=Nguyen Van A,E=nva@abc.vn", 2, false);
            Process.Start("certmgr", "-add -c -p " + Password + " My " + signer).WaitForExit();
            var my = new X509Store(StoreName.My, StoreLocation.CurrentUser);
            my.Open(OpenFlags.ReadOnly);
            // If the import failed, First finds no match and throws, which fails every test in the
            // collection.
            Signer = my.Certificates.Cast<X509Certificate2>().First(c => c.SerialNumber == "02");
            my.Close();

            // Serial 3 with a critical time stamping key usage; its pfx path and the password are
            // passed to Tsa.exe together with the URL on port 8089.
            var tsa = Install("C=VN,O=Test,CN=Test TSA", 3, true);
            _tsa = Process.Start("mono", string.Join(" ", Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "Tsa.exe"), "http://localhost:8089/", tsa, Password));
            // A message loop as in Program.Main, but on a background thread, so the constructor
            // can return and the thread does not keep the process alive.
            new Thread(() => Application.Run()) { IsBackground = true }.Start();
            Program.StartServer();
            // Polls the TSA port up to 50 times, 100 ms apart (about 5 seconds); if it never
            // opens, the constructor still returns without error.
            for (int i = 0; i < 50 && !Listening(8089); i++)
                Thread.Sleep(100);
        }

        public void Dispose()
        {
            _tsa.Kill();
        }

        // A certificate issued by the test CA (or by the named issuer) with the CRL distribution point given.
        public X509Certificate2 Leaf(long serial, string subject, DateTime notAfter, string issuer = CaName, string crl = null)
        {
            // The certificate always uses _key and is signed by the CA key. An issuer other than
            // CaName leaves the chain unable to find a trusted issuer, and a null crl gives the
            // default ca.crl point.
            return new X509Certificate2(Make(serial, issuer, subject, _key.Public, notAfter, g => Extend(g, crl, false)).GetEncoded());
        }

        private string Install(string subject, long serial, bool tsa)
        {
            var certificate = Make(serial, CaName, subject, _key.Public, DateTime.UtcNow.AddYears(1), g => Extend(g, null, tsa));
            // Both the key and the certificate bags are encrypted with SHA and three-key
            // Triple-DES, and the file is written in DER.
            var store = new Pkcs12StoreBuilder().SetKeyAlgorithm(PkcsObjectIdentifiers.PbeWithShaAnd3KeyTripleDesCbc)
                .SetCertAlgorithm(PkcsObjectIdentifiers.PbeWithShaAnd3KeyTripleDesCbc).SetUseDerEncoding(true).Build();
            store.SetKeyEntry("key", new AsymmetricKeyEntry(_key.Private), new[] { new X509CertificateEntry(certificate) });
            var path = Path.Combine(Folder, serial + ".pfx");
            using (var file = File.Create(path))
                store.Save(file, Password.ToCharArray(), Random);
            return path;
        }

        private void Extend(X509V3CertificateGenerator generator, string crl, bool tsa)
        {
            var url = new GeneralName(GeneralName.UniformResourceIdentifier, crl ?? new Uri(Path.Combine(Folder, "ca.crl")).AbsoluteUri);
            generator.AddExtension(X509Extensions.CrlDistributionPoints, false,
                new CrlDistPoint(new[] { new DistributionPoint(new DistributionPointName(new GeneralNames(url)), null, null) }));
            // A critical extended key usage, which the chain check in CertChecker deliberately
            // ignores when Mono reports it as an invalid extension.
            if (tsa)
                generator.AddExtension(X509Extensions.ExtendedKeyUsage, true, new ExtendedKeyUsage(KeyPurposeID.id_kp_timeStamping));
        }

        private X509Certificate Make(long serial, string issuer, string subject, AsymmetricKeyParameter publicKey, DateTime notAfter, Action<X509V3CertificateGenerator> extend)
        {
            var generator = new X509V3CertificateGenerator();
            generator.SetSerialNumber(BigInteger.ValueOf(serial));
            generator.SetIssuerDN(new X509Name(issuer));
            generator.SetSubjectDN(new X509Name(subject));
            // Validity starts 30 days back, so only notAfter decides the result; Leaf with
            // notAfter set to yesterday gives an expired certificate.
            generator.SetNotBefore(DateTime.UtcNow.AddDays(-30));
            generator.SetNotAfter(notAfter);
            generator.SetPublicKey(publicKey);
            extend(generator);
            return generator.Generate(new Asn1SignatureFactory("SHA256WITHRSA", _caKey.Private));
        }

        private static AsymmetricCipherKeyPair NewKey()
        {
            var generator = new RsaKeyPairGenerator();
            generator.Init(new KeyGenerationParameters(Random, 2048));
            AsymmetricCipherKeyPair pair;
            // Mono's store drops a private key whose exponent is shorter than the modulus.
            do
            {
                pair = generator.GenerateKeyPair();
            }
            while (((RsaPrivateCrtKeyParameters)pair.Private).Exponent.BitLength <= 2040);
            return pair;
        }

        private static bool Listening(int port)
        {
            try
            {
                // A successful connect means something is listening; only a SocketException counts
                // as not listening.
                new TcpClient("localhost", port).Close();
                return true;
            }
            catch (SocketException)
            {
                return false;
            }
        }

        public static byte[] MakePdf()
        {
            var output = new MemoryStream();
            var document = new Document();
            PdfWriter.GetInstance(document, output);
            document.Open();
            // "Hop dong" goes into the title and the first words of the text, which CheckCerTests
            // edits to break the signature.
            document.AddTitle("Hop dong");
            document.Add(new Paragraph("Hop dong mua ban"));
            document.Close();
            return output.ToArray();
        }

        // Sends one request to the started server and returns its answers, which must be count in all.
        public static List<string> Ask(string request, int count)
        {
            // Messages arrive on the socket's own thread, and the blocking collection lets the
            // test thread wait for them with a timeout.
            var answers = new BlockingCollection<string>();
            using (var socket = new WebSocket(Program.Url))
            {
                socket.OnMessage += (sender, e) => answers.Add(e.Data);
                socket.Connect();
                socket.Send(request);
                // Waits up to 60 seconds for each of the count answers and fails with "Khong co
                // tra loi" if one is late; ToList runs this while the socket is still open.
                var result = Enumerable.Range(0, count).Select(i =>
                {
                    string answer;
                    Assert.True(answers.TryTake(out answer, 60000), "Khong co tra loi");
                    return answer;
                }).ToList();
                // After the expected answers, waits one more second and requires that nothing else
                // came, so a request answered twice fails.
                Thread.Sleep(1000);
                Assert.Empty(answers);
                return result;
            }
        }

        // Answers the certificate picker once it opens: OK or Cancel.
        public static Task Pick(bool ok)
        {
            // Waits up to 600 × 100 ms = 60 seconds for a form to open; if none opens, indexing
            // OpenForms throws and the task faults, which surfaces at the caller's Wait.
            return Task.Run(() =>
            {
                for (int i = 0; i < 600 && Application.OpenForms.Count == 0; i++)
                    Thread.Sleep(100);
                var form = Application.OpenForms[0];
                // Invoke runs the click on the form's own thread, and clicking a button with a
                // DialogResult closes the modal dialog with that result.
                form.Invoke((Action)(() => (ok ? form.AcceptButton : form.CancelButton).PerformClick()));
            });
        }
    }
}
