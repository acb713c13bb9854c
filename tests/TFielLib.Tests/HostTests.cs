/*
 * Runs the time-stamp and OCSP clients against the local servers started by the Hosts fixture, and
 * against one-shot sockets that send hand-built HTTP replies. Every time-stamp response goes
 * through AssertToken, which parses it with each TimeStampingResponse overload and confirms the
 * token carries the digest sent and a time within a minute of now. The last test feeds both
 * services into TPkcs7 signing, checks the evidence each signer carries, and checks the codes
 * returned when a service cannot be reached. Membership in the Hosts collection means one server
 * process serves all of these tests.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading.Tasks;
using Xunit;

namespace TFielLib.Tests
{
    // J11: time stamps; J12: certificate status (OCSP); J13: PKCS#7 with both, through the stand-ins.
    [Collection("Hosts")]
    public class HostTests
    {
        /// <summary>
        /// Injected by xUnit from the collection fixture; supplies the base URL of the running
        /// servers.
        /// </summary>
        readonly Hosts hosts;
        static readonly byte[] Data = Encoding.UTF8.GetBytes("documento sellado");

        public HostTests(Hosts hosts)
        {
            this.hosts = hosts;
        }

        /// <summary>
        /// Every overload must return 0 and agree on the token; the overloads with a certificate
        /// argument also hand back the signing certificate, which must be the TSA's.
        /// </summary>
        static void AssertToken(byte[] response, byte[] digest)
        {
            TTimeStamping ts = new TTimeStamping();
            byte[] token = null, certificate = null, sign = null;
            Assert.Equal(0, ts.TimeStampingResponse(response, ref token));
            Assert.Equal(0, ts.TimeStampingResponse(response, ref certificate, ref token));
            Assert.Equal(Pki.Tsa.Cert, certificate);
            Assert.Equal(0, ts.TimeStampingResponse(response, ref certificate, ref token, ref sign));
            Assert.Equal(0, ts.TimeStampingResponseSearchinDigest(response, ref certificate, ref token, ref sign));

            byte[] found = null, time = null;
            Assert.Equal(0, ts.DecodeTimeStampingToken(token, ref found, ref time));
            Assert.Equal(digest, found);
            // The token time is a GeneralizedTime such as yyyyMMddHHmmssZ, parsed as UTC so it can
            // be compared with DateTime.UtcNow.
            DateTime stamped = DateTime.ParseExact(Encoding.ASCII.GetString(time), "yyyyMMddHHmmssZ", CultureInfo.InvariantCulture, DateTimeStyles.AdjustToUniversal);
            Assert.InRange(stamped, DateTime.UtcNow.AddMinutes(-1), DateTime.UtcNow.AddMinutes(1));
            long index = 0;
            // The overload with an index also reports a position inside the token; only that it is
            // positive is checked.
            Assert.Equal(0, ts.DecodeTimeStampingToken(token, ref found, ref time, ref index));
            Assert.True(index > 0);
        }

        [Fact]
        public void TimeStampsComeBackForTheDigestSent()
        {
            TTimeStamping ts = new TTimeStamping();
            // The SHA-1 digest of the data is what gets stamped, and each token must echo it back.
            byte[] digest = SHA1.Create().ComputeHash(Data);
            byte[] response = null;
            Assert.Equal(0, ts.ConnectTSA(hosts.Url("/tsa"), digest, ref response));
            AssertToken(response, digest);
            // The overloads differ in transport and credentials, and each must yield a token for
            // the same digest; the Sha2 form hashes the raw data itself, so its token holds the
            // SHA-256 digest.
            Assert.Equal(0, ts.ConnectTSA(hosts.Url("/tsa"), digest, Hosts.User, Hosts.Password, ref response));
            AssertToken(response, digest);
            Assert.Equal(0, ts.ConnectTSASecure(hosts.Url("/tsa"), digest, ref response));
            AssertToken(response, digest);
            Assert.Equal(0, ts.ConnectTSASecure(hosts.Url("/tsa"), Data, TPkcs1.TDigest.Sha2, ref response));
            AssertToken(response, SHA256.Create().ComputeHash(Data));
            Assert.Equal(0, ts.ConnectTSAAdv(hosts.Url("/tsa"), digest, Hosts.User, Hosts.Password, ref response));
            AssertToken(response, digest);

            // A wrong password must fail; the exact code is not fixed.
            Assert.NotEqual(0, ts.ConnectTSAAdv(hosts.Url("/tsa"), digest, Hosts.User, "otra", ref response));
            // A null digest gives -48, and an address with no listener gives -131.
            Assert.Equal(-48, ts.ConnectTSA(hosts.Url("/tsa"), null, ref response));
            Assert.Equal(-131, ts.ConnectTSASecure(Hosts.DeadUrl("/tsa"), digest, ref response));
            Assert.StartsWith("0: Estampilla correcta", ts.GetError(0));
            Assert.StartsWith("-6:", ts.GetError(-6));

            // A token changed after it was signed no longer has the digest its signer signed.
            byte[] tampered = (byte[])response.Clone();
            // Finds the first place the digest occurs in the response and flips its lowest bit,
            // after which TimeStampingResponse returns -6.
            tampered[Enumerable.Range(0, tampered.Length - digest.Length).First(i => tampered.Skip(i).Take(digest.Length).SequenceEqual(digest))] ^= 1;
            byte[] certificate = null, token = null;
            Assert.Equal(-6, ts.TimeStampingResponse(tampered, ref certificate, ref token));

            // The request itself is RFC 3161: openssl reads it back.
            Pki.Write("consulta.tsq", ts.RequestTimeStamping(digest, 0, true));
            Assert.Contains("Certificate required: yes", Pki.Openssl("ts -query -in consulta.tsq -text"));
        }

        /// <summary>A host on a port of 127.0.0.1 that reads one request and answers it with these bytes.</summary>
        static string OneReply(string head, byte[] body)
        {
            // Port 0 lets the system pick a free port, read back from LocalEndpoint to build the
            // URL.
            TcpListener listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            Task.Run(() =>
            {
                using (Socket peer = listener.AcceptSocket())
                using (NetworkStream stream = new NetworkStream(peer))
                {
                    string request = "";
                    int b;
                    // Reads one byte at a time until the blank line that ends the headers, or
                    // until the client closes.
                    while (!request.EndsWith("\r\n\r\n") && (b = stream.ReadByte()) >= 0)
                        request += (char)b;
                    // A client that sent Expect: 100-continue may hold the body until this interim
                    // reply; 25 is the length of that status line and its blank line.
                    if (request.Contains("100-continue"))
                        stream.Write(Encoding.ASCII.GetBytes("HTTP/1.1 100 Continue\r\n\r\n"), 0, 25);
                    // The body is drained by its Content-Length before replying, so the request
                    // must carry that header, or int.Parse of the empty group throws inside the
                    // task.
                    for (int left = int.Parse(Regex.Match(request, "Content-Length: (\\d+)").Groups[1].Value); left > 0; left--)
                        stream.ReadByte();
                    byte[] reply = Encoding.ASCII.GetBytes(head).Concat(body).ToArray();
                    stream.Write(reply, 0, reply.Length);
                    // Shutting down after the write marks the end of the stream, which is how the
                    // early-close cases end their reply.
                    peer.Shutdown(SocketShutdown.Both);
                }
                // One exchange per listener: it stops after serving a single connection.
                listener.Stop();
            });
            return "http://127.0.0.1:" + ((IPEndPoint)listener.LocalEndpoint).Port + "/tsa";
        }

        [Fact]
        public void TimeStampRepliesThatCloseEarlyComeInChunksOrCompressed()
        {
            TTimeStamping ts = new TTimeStamping();
            byte[] digest = SHA1.Create().ComputeHash(Data);
            byte[] reply = null, response = null;
            // A real reply is fetched first so that it can be replayed in the cases below.
            Assert.Equal(0, ts.ConnectTSA(hosts.Url("/tsa"), digest, ref reply));

            // Closed before the headers, or before the length announced: an error, not a wait without end.
            Task<int> call = Task.Run(() => ts.ConnectTSA(OneReply("", new byte[0]), digest, ref response));
            Assert.True(call.Wait(10000));
            Assert.Equal(-144, call.Result);
            // Here the headers announce 5000 bytes, a length the body sent does not reach before
            // the close; this also gives -144.
            call = Task.Run(() => ts.ConnectTSASecure(OneReply("HTTP/1.1 200 OK\r\nContent-Length: 5000\r\n\r\n", reply), digest, ref response));
            Assert.True(call.Wait(10000));
            Assert.Equal(-144, call.Result);

            // Chunked framing: the reply length in hex and CRLF, the bytes, then CRLF, a
            // zero-length chunk and a blank line to end it.
            string chunked = "HTTP/1.1 200 OK\r\nTransfer-Encoding: chunked\r\n\r\n" + reply.Length.ToString("x") + "\r\n";
            Assert.Equal(0, ts.ConnectTSASecure(OneReply(chunked, reply.Concat(Encoding.ASCII.GetBytes("\r\n0\r\n\r\n")).ToArray()), digest, ref response));
            Assert.Equal(reply, response);

            MemoryStream soap = new MemoryStream();
            using (GZipStream zip = new GZipStream(soap, CompressionMode.Compress))
            {
                // A SOAP envelope whose result element holds the reply in base64; it is gzipped
                // and sent with Content-Encoding gzip, and ConnectTSAAdv must unzip it, read the
                // element and decode the same bytes back.
                byte[] envelope = Encoding.UTF8.GetBytes("<soap:Envelope><soap:Body><GeneraEstampillaResponse><GeneraEstampillaResult>" +
                    Convert.ToBase64String(reply) + "</GeneraEstampillaResult></GeneraEstampillaResponse></soap:Body></soap:Envelope>");
                zip.Write(envelope, 0, envelope.Length);
            }
            // The using block closes the gzip stream and so flushes it before its length is taken;
            // MemoryStream.ToArray still works after the stream is closed.
            string compressed = "HTTP/1.1 200 OK\r\nContent-Encoding: gzip\r\nContent-Length: " + soap.ToArray().Length + "\r\n\r\n";
            Assert.Equal(0, ts.ConnectTSAAdv(OneReply(compressed, soap.ToArray()), digest, Hosts.User, Hosts.Password, ref response));
            Assert.Equal(reply, response);
        }

        [Fact]
        public void OcspGivesGoodRevokedAndUnknown()
        {
            TOcsp ocsp = new TOcsp();
            string url = hosts.Url("/ocsp");
            // The four RequestStateCertificate overloads go through the same checks below; the
            // extra numbers are passed as given.
            var states = new List<Func<byte[], byte[], TOcsp.TOcspState>>
            {
                (serial, ca) => ocsp.RequestStateCertificate(url, serial, ca, 1234),
                (serial, ca) => ocsp.RequestStateCertificate(url, serial, ca),
                (serial, ca) => ocsp.RequestStateCertificate(url, serial, ca, 1234, (byte)3),
                (serial, ca) => ocsp.RequestStateCertificate(url, serial, ca, (byte)1),
            };
            foreach (var request in states)
            {
                // A good status gives 0 and returns the responder certificate, here the CA's.
                TOcsp.TOcspState good = request(Pki.User.Serial, Pki.Ca.Cert);
                Assert.Equal(0, good.State);
                Assert.Equal(Pki.Ca.Cert, good.Certificate);
                TOcsp.TOcspState revoked = request(Hosts.Revoked.Serial, Pki.Ca.Cert);
                // The CRL behind the responder revokes this serial with a date one day back, so
                // -129 comes with that date, matched on its yyyyMMdd prefix.
                Assert.Equal(-129, revoked.State);
                Assert.Equal(DateTime.UtcNow.AddDays(-1).ToString("yyyyMMdd"), Encoding.ASCII.GetString(revoked.DateRevocate).Substring(0, 8));
                // The responder answers for the test CA only, so the stranger's status is not trusted.
                TOcsp.TOcspState stranger = request(Pki.User.Serial, Hosts.Stranger.Cert);
                Assert.Equal(-1, stranger.State);
                // The request-level state is -1, while decoding the kept response on its own gives
                // -130, so the two levels report different codes.
                Assert.Equal(-130, ocsp.DecodeResponse(stranger.Response).State);
            }

            TOcsp.TOcspState state = ocsp.RequestStateCertificate(url, Pki.User.Serial, Pki.Ca.Cert, 1234);
            byte[] changed = (byte[])state.Response.Clone();
            // Flips one bit 20 bytes before a tail the length of the CA certificate; the altered
            // response decodes to -1.
            changed[changed.Length - Pki.Ca.Cert.Length - 20] ^= 1;
            Assert.Equal(-1, ocsp.DecodeResponse(changed).State);
            // An address with no listener gives -36 for both overloads.
            Assert.Equal(-36, ocsp.RequestStateCertificate(Hosts.DeadUrl("/ocsp"), Pki.User.Serial, Pki.Ca.Cert, 1234).State);
            Assert.Equal(-36, ocsp.RequestStateCertificate(Hosts.DeadUrl("/ocsp"), Pki.User.Serial, Pki.Ca.Cert).State);

            // RequestOCSP builds the request bytes by themselves, and openssl parses them and
            // finds the user's serial.
            Pki.Write("consulta.ocsp", ocsp.RequestOCSP(Pki.Ca.Cert, Pki.User.Serial, 1234));
            Assert.Contains("Serial Number: 1A2B3C", Pki.Openssl("ocsp -reqin consulta.ocsp -req_text"));
        }

        [Fact]
        public void Pkcs7CarriesTimeStampAndOcspEvidence()
        {
            TPkcs7 pkcs7 = new TPkcs7();
            string document = Pki.Write("evidencia.txt", Data);
            // The first signer asks for a time stamp in Mode 1 and an OCSP status from the CA's
            // responder; the second asks only for a time stamp, sent with the SOAP credentials.
            TPkcs7.TExtended secure = new TPkcs7.TExtended { TsRequest = true, TsUrl = hosts.Url("/tsa"), Mode = 1, OcspRequest = true, OcspUrl = hosts.Url("/ocsp"), OcspAc = Pki.Ca.Cert };
            TPkcs7.TExtended soap = new TPkcs7.TExtended { TsRequest = true, TsUrl = hosts.Url("/tsa"), user = Hosts.User, password = Hosts.Password };
            string first = Pki.Path("evidencia1.p7"), second = Pki.Path("evidencia2.p7");
            Assert.Equal(0, pkcs7.CreateSign(document, first, Pki.User.Pfx, Pki.User.Password, TPkcs1.TDigest.Sha2, "datos", "firma", secure));
            // AddSign reads the first signed file and writes a second one holding both signers,
            // using a temporary path in between.
            Assert.Equal(0, pkcs7.AddSign(first, second, Pki.Other.Pfx, Pki.Other.Password, TPkcs1.TDigest.Sha2, "datos", "firma", Pki.Path("evidencia.tmp"), soap));

            byte[] p7 = File.ReadAllBytes(second);
            Assert.Equal(Encoding.UTF8.GetString(Data), Pkcs7Tests.OpensslVerify(p7));
            TPkcs7.TPkcs7V3Descript descript = pkcs7.DecodePkcs7(p7);
            TPkcs7.TPkcs7Information[] info = pkcs7.GetInformation(descript);
            foreach (TPkcs7.TPkcs7Information signer in info)
            {
                Assert.Equal(0, signer.State);
                // The stamped digest is the SHA-1 of the signer's signature value wrapped as an
                // OCTET STRING, not of the document.
                AssertToken(signer.TimeStamping, SHA1.Create().ComputeHash(new TDer().EncodeItem(0x04, 0, signer.Sign)));
            }
            // Only the first signer requested OCSP, so exactly one response is collected.
            Assert.Equal(0, new TOcsp().DecodeResponse(info[0].OcspResponse).State);
            Assert.Single(pkcs7.GetOcsps(descript));

            TPkcs7.TExtended dead = new TPkcs7.TExtended { OcspRequest = true, OcspUrl = Hosts.DeadUrl("/ocsp"), OcspAc = Pki.Ca.Cert };
            // With OCSP requested but unreachable, signing fails with -64; with the time stamp
            // unreachable in Mode 1, it fails with -65.
            Assert.Equal(-64, pkcs7.CreateSign(document, Pki.Path("sin-ocsp.p7"), Pki.User.Pfx, Pki.User.Password, TPkcs1.TDigest.Sha2, "datos", "firma", dead));
            TPkcs7.TExtended noTsa = new TPkcs7.TExtended { TsRequest = true, TsUrl = Hosts.DeadUrl("/tsa"), Mode = 1 };
            Assert.Equal(-65, pkcs7.CreateSign(document, Pki.Path("sin-sello.p7"), Pki.User.Pfx, Pki.User.Password, TPkcs1.TDigest.Sha2, "datos", "firma", noTsa));
            byte[] hash = SHA256.Create().ComputeHash(Data);
            byte[] single = pkcs7.CreateSign(hash, Pki.User.X509, TPkcs1.TDigest.Sha2, "datos", "firma");
            // The in-memory AddSign gives null when the time stamp cannot be obtained.
            Assert.Null(pkcs7.AddSign(single, hash, Pki.Other.X509, TPkcs1.TDigest.Sha2, "datos", "firma", noTsa));
        }
    }
}
