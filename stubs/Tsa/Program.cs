// Stand-in for the trusted time-stamp server (TSA) that WSServices.SignatureFile asks through the TsaUrl setting:
// an RFC 3161 time-stamp server over HTTP on this machine, signing with the TSA certificate and key of a PFX.
// Usage: mono Tsa.exe http://localhost:8089/ tsa.pfx password
using System;
using System.IO;
using System.Linq;
using System.Net;
using Org.BouncyCastle.Math;
using Org.BouncyCastle.Pkcs;
using Org.BouncyCastle.Tsp;
using Org.BouncyCastle.Utilities.Collections;

namespace Tsa
{
    /// <summary>
    /// Serves requests one at a time; serials restart at 1 on each run, and a request that fails to
    /// parse gets a bare HTTP 400, not an RFC 3161 rejection reply.
    /// </summary>
    public static class Program
    {
        public static void Main(string[] args)
        {
            var store = new Pkcs12StoreBuilder().Build();
            using (var pfx = File.OpenRead(args[1]))
                store.Load(pfx, args[2].ToCharArray());
            var alias = store.Aliases.First(store.IsKeyEntry);
            var certificate = store.GetCertificate(alias).Certificate;
            var tokens = new TimeStampTokenGenerator(store.GetKey(alias).Key, certificate, TspAlgorithms.Sha256, "1.3.6.1.4.1.99999.1");
            tokens.SetCertificates(CollectionUtilities.CreateStore(new[] { certificate }));
            var responses = new TimeStampResponseGenerator(tokens, TspAlgorithms.Allowed);
            var listener = new HttpListener();
            listener.Prefixes.Add(args[0]);
            listener.Start();
            Console.WriteLine("TSA dang lang nghe tai " + args[0]);
            for (long serial = 1; ; serial++)
            {
                var context = listener.GetContext();
                try
                {
                    var answer = responses.Generate(new TimeStampRequest(context.Request.InputStream), BigInteger.ValueOf(serial), DateTime.UtcNow).GetEncoded();
                    context.Response.ContentType = "application/timestamp-reply";
                    context.Response.OutputStream.Write(answer, 0, answer.Length);
                }
                catch (Exception ex)
                {
                    Console.WriteLine("Loi: " + ex.Message);
                    context.Response.StatusCode = 400;
                }
                context.Response.Close();
            }
        }
    }
}
