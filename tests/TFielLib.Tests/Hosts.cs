/*
 * Sets up the shared servers for the Hosts collection: the constructor writes an openssl CA
 * database and config, issues a CRL from them, launches TsaOcsp.exe under mono on a free port and
 * blocks until its first output line. Tests build URLs from Port, and DeadUrl gives a port with
 * nothing listening for the failure cases. Dispose kills the process.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Net.Sockets;
using Xunit;

namespace TFielLib.Tests
{
    /// <summary>
    /// Starts the stand-in time-stamping authority and OCSP responder (stubs/TsaOcsp) on a free port of
    /// 127.0.0.1, with the test CA, a CRL that revokes Revoked, the TSA's PFX and the SOAP user.
    /// </summary>
    public class Hosts : IDisposable
    {
        public const string User = "operador", Password = "secreto";
        public static readonly Party Revoked = Pki.Make("revoked", "/C=MX/CN=Revocado", Pki.Ca, "user", 0x4D5E6F);
        public static readonly Party Stranger = Pki.Make("stranger", "/C=MX/CN=AC Ajena", null, "ca", 7);
        readonly Process process;
        public readonly int Port;

        public Hosts()
        {
            // An index.txt in openssl ca format: R for revoked, expiry a year ahead, revocation
            // one day back, serial 4D5E6F; HostTests checks that revocation date.
            File.WriteAllText(Pki.Path("index.txt"), "R\t" + DateTime.UtcNow.AddYears(1).ToString("yyMMddHHmmss") + "Z\t" +
                DateTime.UtcNow.AddDays(-1).ToString("yyMMddHHmmss") + "Z\t4D5E6F\tunknown\t/C=MX/CN=Revocado\n");
            File.WriteAllText(Pki.Path("ca.cnf"), "[ca]\ndefault_ca=ac\n[ac]\ndatabase=index.txt\ndefault_md=sha256\ndefault_crl_days=30\n");
            // Generates the CRL the responder answers from, signed with the CA key using SHA-256.
            Pki.Openssl("ca -gencrl -config ca.cnf -keyfile ca.key -cert ca.pem -out ac.crl");

            // The port is found free and released before the process binds it, so the process must
            // claim it in between.
            Port = FreePort();
            string exe = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "TsaOcsp.exe");
            process = Process.Start(new ProcessStartInfo("mono", $"\"{exe}\" port={Port} tsa=tsa.pfx tsapass={Pki.Tsa.Password} " +
                $"user={User} password={Password} ca=ca.cer crl=ac.crl responder=ca.pfx resppass={Pki.Ca.Password}")
            {
                WorkingDirectory = Pki.Dir,
                UseShellExecute = false,
                RedirectStandardOutput = true
            });
            // Reading the first line waits until the process announces it is listening, so no test
            // runs before the server is up.
            Assert.StartsWith("TsaOcsp listening", process.StandardOutput.ReadLine());
        }

        public string Url(string path)
        {
            return "http://127.0.0.1:" + Port + path;
        }

        /// <summary>A port of 127.0.0.1 where nothing listens.</summary>
        public static string DeadUrl(string path)
        {
            return "http://127.0.0.1:" + FreePort() + path;
        }

        /// <summary>
        /// Binds port 0, reads the port the system assigned, then releases it.
        /// </summary>
        static int FreePort()
        {
            TcpListener probe = new TcpListener(IPAddress.Loopback, 0);
            probe.Start();
            int port = ((IPEndPoint)probe.LocalEndpoint).Port;
            probe.Stop();
            return port;
        }

        public void Dispose()
        {
            // Kill can throw if the process has already exited; that is ignored.
            try { process.Kill(); } catch { }
        }
    }

    [CollectionDefinition("Hosts")]
    public class HostsCollection : ICollectionFixture<Hosts>
    {
    }
}
