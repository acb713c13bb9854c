// Stand-in for the hosts that TTimeStamping and TOcsp talk to: an RFC 3161 time-stamping
// authority (raw HTTP and the SOAP call GeneraEstampilla) and an OCSP responder. It listens on
// 127.0.0.1 only and does the real work from what it receives with BouncyCastle.
//
//   mono TsaOcsp.exe port=8077 tsa=TSA.pfx tsapass=PW user=USER password=PW ca=CA.cer crl=CA.crl responder=RESP.pfx resppass=PW
//
// POST /tsa   application/timestamp-query (any other type is refused with 415), or the SOAP 1.2
//             envelope of GeneraEstampilla
// POST /ocsp  application/ocsp-request
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using Org.BouncyCastle.Asn1.X509;
using Org.BouncyCastle.Crypto;
using Org.BouncyCastle.Crypto.Operators;
using Org.BouncyCastle.Math;
using Org.BouncyCastle.Ocsp;
using Org.BouncyCastle.Pkcs;
using Org.BouncyCastle.Tsp;
using Org.BouncyCastle.Utilities.Collections;
using Org.BouncyCastle.X509;

namespace TsaOcsp
{
    /// <summary>
    /// Answers each connection with one HTTP/1.0 reply and then closes it. Time-stamp tokens and
    /// OCSP responses are signed with keys read once at start from PFX files.
    /// </summary>
    class Program
    {
        static Dictionary<string, string> settings;
        static AsymmetricKeyParameter tsaKey, responderKey;
        static X509Certificate tsaCert, responderCert, caCert;
        static X509Crl crl;
        /// <summary>
        /// Counts from zero on each run, so token serial numbers repeat from one run to the next,
        /// whereas RFC 3161 requires every serial number a TSA issues to be unique.
        /// </summary>
        static int serial;

        static int Main(string[] args)
        {
            settings = args.Select(a => a.Split(new[] { '=' }, 2)).ToDictionary(a => a[0], a => a.Length > 1 ? a[1] : "");
            LoadPfx(Setting("tsa"), Setting("tsapass"), out tsaKey, out tsaCert);
            LoadPfx(Setting("responder"), Setting("resppass"), out responderKey, out responderCert);
            caCert = new X509CertificateParser().ReadCertificate(File.ReadAllBytes(Setting("ca")));
            crl = new X509CrlParser().ReadCrl(File.ReadAllBytes(Setting("crl")));

            TcpListener listener = new TcpListener(IPAddress.Loopback, int.Parse(Setting("port", "8077")));
            listener.Start();
            Console.WriteLine("TsaOcsp listening on 127.0.0.1:" + ((IPEndPoint)listener.LocalEndpoint).Port);
            while (true)
            {
                TcpClient client = listener.AcceptTcpClient();
                new Thread(() => Serve(client)) { IsBackground = true }.Start();
            }
        }

        static string Setting(string name, string fallback = null)
        {
            string value;
            if (settings.TryGetValue(name, out value))
                return value;
            if (fallback == null)
                throw new ArgumentException("missing setting " + name);
            return fallback;
        }

        static void LoadPfx(string file, string password, out AsymmetricKeyParameter key, out X509Certificate cert)
        {
            Pkcs12Store store = new Pkcs12StoreBuilder().Build();
            using (Stream stream = File.OpenRead(file))
                store.Load(stream, password.ToCharArray());
            string alias = store.Aliases.First(a => store.IsKeyEntry(a));
            key = store.GetKey(alias).Key;
            cert = store.GetCertificate(alias).Certificate;
        }

        // One HTTP request a connection: headers up to the blank line, then Content-Length bytes.
        static void Serve(TcpClient client)
        {
            using (client)
            using (NetworkStream stream = client.GetStream())
            {
                try
                {
                    string head = ReadHead(stream);
                    string[] lines = head.Split(new[] { "\r\n" }, StringSplitOptions.None);
                    string path = lines[0].Split(' ')[1];
                    Dictionary<string, string> headers = lines.Skip(1).Where(l => l.Contains(":"))
                        .ToDictionary(l => l.Substring(0, l.IndexOf(':')).Trim().ToLowerInvariant(), l => l.Substring(l.IndexOf(':') + 1).Trim());
                    string value;
                    if (headers.TryGetValue("expect", out value) && value.ToLowerInvariant() == "100-continue")
                        Write(stream, Encoding.ASCII.GetBytes("HTTP/1.1 100 Continue\r\n\r\n"));
                    // Only Content-Length sets the body size. A chunked request body, which an
                    // HTTP/1.1 server must accept, is read here as an empty body and fails as a
                    // request.
                    byte[] body = new byte[headers.TryGetValue("content-length", out value) ? int.Parse(value) : 0];
                    for (int read = 0; read < body.Length;)
                    {
                        int n = stream.Read(body, read, body.Length - read);
                        if (n <= 0)
                            break;
                        read += n;
                    }

                    if (path.StartsWith("/ocsp"))
                        Answer(stream, 200, "application/ocsp-response", Ocsp(body));
                    else if (path.StartsWith("/tsa") && body.Length > 0 && body[0] == '<')
                        Soap(stream, Encoding.UTF8.GetString(body));
                    else if (path.StartsWith("/tsa") && (!headers.TryGetValue("content-type", out value) || value != "application/timestamp-query"))
                        Answer(stream, 415, "text/plain", Encoding.ASCII.GetBytes("unsupported media type"));
                    else if (path.StartsWith("/tsa"))
                        Answer(stream, 200, "application/timestamp-reply", TimeStamp(new TimeStampRequest(body)));
                    else
                        Answer(stream, 404, "text/plain", Encoding.ASCII.GetBytes("not found"));
                }
                catch (Exception error)
                {
                    Console.WriteLine(error.Message);
                    try { Answer(stream, 500, "text/plain", Encoding.UTF8.GetBytes(error.Message)); } catch { }
                }
            }
        }

        static string ReadHead(Stream stream)
        {
            StringBuilder head = new StringBuilder();
            while (!head.ToString().EndsWith("\r\n\r\n"))
            {
                int b = stream.ReadByte();
                if (b < 0)
                    throw new IOException("connection closed in the headers");
                head.Append((char)b);
            }
            return head.ToString();
        }

        static void Answer(Stream stream, int status, string type, byte[] body)
        {
            string head = string.Format("HTTP/1.0 {0} {1}\r\nContent-Type: {2}\r\nContent-Length: {3}\r\nConnection: close\r\n\r\n",
                status, status == 200 ? "OK" : "Error", type, body.Length);
            Write(stream, Encoding.ASCII.GetBytes(head));
            Write(stream, body);
        }

        static void Write(Stream stream, byte[] data)
        {
            stream.Write(data, 0, data.Length);
            stream.Flush();
        }

        static byte[] TimeStamp(TimeStampRequest request)
        {
            TimeStampTokenGenerator tokens = new TimeStampTokenGenerator(tsaKey, tsaCert, TspAlgorithms.Sha256, "1.3.6.1.4.1.13762.3");
            tokens.SetCertificates(CollectionUtilities.CreateStore(new[] { tsaCert }));
            TimeStampResponseGenerator responses = new TimeStampResponseGenerator(tokens, TspAlgorithms.Allowed);
            return responses.Generate(request, BigInteger.ValueOf(Interlocked.Increment(ref serial)), DateTime.UtcNow).GetEncoded();
        }

        // GeneraEstampilla(usuario, clave = base64 of the MD5 of the password, digestion = base64 of the digest).
        static void Soap(Stream stream, string envelope)
        {
            string user = Field(envelope, "usuario"), key = Field(envelope, "clave");
            byte[] digest = Convert.FromBase64String(Field(envelope, "digestion"));
            string expected = Convert.ToBase64String(MD5.Create().ComputeHash(Encoding.UTF8.GetBytes(Setting("password"))));
            if (user != Setting("user") || key != expected)
            {
                Answer(stream, 401, "text/plain", Encoding.ASCII.GetBytes("usuario o clave incorrectos"));
                return;
            }
            string algorithm = digest.Length == 16 ? TspAlgorithms.MD5 : digest.Length == 20 ? TspAlgorithms.Sha1 : TspAlgorithms.Sha256;
            TimeStampRequestGenerator requests = new TimeStampRequestGenerator();
            requests.SetCertReq(true);
            string result = Convert.ToBase64String(TimeStamp(requests.Generate(algorithm, digest)));
            string reply = "<soap:Envelope xmlns:soap=\"http://www.w3.org/2003/05/soap-envelope\"><soap:Body>" +
                "<GeneraEstampillaResponse xmlns=\"http://tempuri.org/\"><GeneraEstampillaResult>" + result +
                "</GeneraEstampillaResult></GeneraEstampillaResponse></soap:Body></soap:Envelope>";
            Answer(stream, 200, "application/soap+xml; charset=utf-8", Encoding.UTF8.GetBytes(reply));
        }

        static string Field(string envelope, string name)
        {
            Match match = Regex.Match(envelope, "<(?:\\w+:)?" + name + ">([^<]*)</");
            return match.Success ? match.Groups[1].Value : "";
        }

        // Revoked when the serial is in the CRL, good when the issuer hashes are the CA's, unknown otherwise.
        static byte[] Ocsp(byte[] body)
        {
            OcspReq request = new OcspReq(body);
            BasicOcspRespGenerator generator = new BasicOcspRespGenerator(new RespID(responderCert.SubjectDN));
            foreach (Req one in request.GetRequestList())
            {
                CertificateID id = one.GetCertID();
                CertificateStatus status = new UnknownStatus();
                if (id.MatchesIssuer(caCert))
                {
                    X509CrlEntry entry = crl.GetRevokedCertificate(id.SerialNumber);
                    // The reason code on the CRL entry is not carried over; every revoked serial
                    // is reported with the reason unspecified.
                    status = entry == null ? CertificateStatus.Good : new RevokedStatus(entry.RevocationDate, CrlReason.Unspecified);
                }
                generator.AddResponse(id, status);
            }
            BasicOcspResp basic = generator.Generate(new Asn1SignatureFactory("SHA256WITHRSA", responderKey), new[] { responderCert }, DateTime.UtcNow);
            return new OCSPRespGenerator().Generate(OcspRespStatus.Successful, basic).GetEncoded();
        }
    }
}
