// Test data: a certificate authority, its users, their keys and PFX files, made with openssl in a
// temporary folder the first time a test asks for them.
using System;
using System.Diagnostics;
using System.IO;
using System.Security.Cryptography.X509Certificates;

namespace TFielLib.Tests
{
    /// <summary>
    /// One identity made by Pki.Make. It holds its DER certificate, its PFX and its encrypted
    /// PKCS#8 key, all under the same password, plus the paths of the openssl files it came from.
    /// </summary>
    public class Party
    {
        public string Name;
        public string Password = "clave123";
        public byte[] Cert;
        public byte[] Pfx;
        public byte[] Pkcs8;
        public string CertPem => Pki.Path(Name + ".pem");
        public string KeyPem => Pki.Path(Name + ".key");
        public string CertFile => Pki.Path(Name + ".cer");
        public string PfxFile => Pki.Path(Name + ".pfx");
        /// <summary>
        /// Builds a new instance from the PFX on each access. Exportable lets tests export the
        /// private parameters, as Pkcs1Tests does.
        /// </summary>
        public X509Certificate2 X509 => new X509Certificate2(Pfx, Password, X509KeyStorageFlags.Exportable);
        public byte[] Serial => new TOcsp().GetSerieCertificate(Cert);
        /// <summary>
        /// Simple name of the subject, a colon, then the serial in hex as TX509 reports it.
        /// </summary>
        public string CnSerie => new X509Certificate2(Cert).GetNameInfo(X509NameType.SimpleName, false) + ":" + new TX509().DecodeCertificate(Cert).HexSerie;
    }

    public static class Pki
    {
        /// <summary>
        /// A fresh folder per run, named with a GUID and created when the class is first touched.
        /// </summary>
        public static readonly string Dir = Directory.CreateDirectory(System.IO.Path.Combine(System.IO.Path.GetTempPath(), "tfiel-" + Guid.NewGuid().ToString("N"))).FullName;
        public static readonly Party Ca, User, Other, Tsa;

        static Pki()
        {
            // Mono's certificate store (CurrentUser/My) for this run lives under a HOME of its own.
            Environment.SetEnvironmentVariable("HOME", Path("home"));
            Environment.SetEnvironmentVariable("XDG_CONFIG_HOME", Path("home/.config"));
            // Extension sections for the CA, the end users and the time-stamping party; Make picks
            // one by name.
            File.WriteAllText(Path("ext.cnf"),
                "[ca]\nbasicConstraints=critical,CA:TRUE\nkeyUsage=critical,keyCertSign,cRLSign,digitalSignature\nsubjectKeyIdentifier=hash\n" +
                "[user]\nbasicConstraints=CA:FALSE\nkeyUsage=critical,digitalSignature,nonRepudiation,keyEncipherment,dataEncipherment\n" +
                "subjectKeyIdentifier=hash\nauthorityKeyIdentifier=keyid\nauthorityInfoAccess=OCSP;URI:http://ocsp.pruebas.mx/ocsp\n" +
                "crlDistributionPoints=URI:http://crl.pruebas.mx/ac.crl\n" +
                "[tsa]\nbasicConstraints=CA:FALSE\nkeyUsage=critical,digitalSignature,nonRepudiation\nextendedKeyUsage=critical,timeStamping\n");
            // The CA is made first because every other party is issued from its files. Each party
            // gets its own serial.
            Ca = Make("ca", "/C=MX/O=Servicio de Pruebas/CN=AC de Pruebas", null, "ca", 1);
            User = Make("user", "/C=MX/O=Pruebas SA/serialNumber=PEPJ800101HDFRRN09/CN=Juan Perez", Ca, "user", 0x1A2B3C);
            Other = Make("other", "/C=MX/O=Pruebas SA/CN=Maria Lopez", Ca, "user", 0x2B3C4D);
            Tsa = Make("tsa", "/C=MX/O=Servicio de Pruebas/CN=Sellos de Tiempo", Ca, "tsa", 0x3C4D5E);
        }

        public static string Path(string name)
        {
            return System.IO.Path.Combine(Dir, name);
        }

        /// <summary>
        /// Regenerates the key until FullLength accepts it. With no issuer the certificate is
        /// self-signed for 3650 days; otherwise the issuer signs it for the given days. DER, PFX
        /// and PKCS#8 copies are then exported.
        /// </summary>
        public static Party Make(string name, string subject, Party issuer, string section, long serial, int days = 365)
        {
            Party p = new Party { Name = name };
            do
                Openssl($"req -new -newkey rsa:2048 -nodes -keyout {name}.key -out {name}.csr -subj \"{subject}\"");
            while (!FullLength(name + ".key"));
            if (issuer == null)
                Openssl($"x509 -req -in {name}.csr -signkey {name}.key -days 3650 -set_serial {serial} -extfile ext.cnf -extensions {section} -out {name}.pem");
            else
                Openssl($"x509 -req -in {name}.csr -CA {issuer.Name}.pem -CAkey {issuer.Name}.key -days {days} -set_serial {serial} -extfile ext.cnf -extensions {section} -out {name}.pem");
            Openssl($"x509 -in {name}.pem -outform DER -out {name}.cer");
            // The PFX uses SHA-1 and 3DES for the key, the certificate and the MAC.
            Openssl($"pkcs12 -export -keypbe PBE-SHA1-3DES -certpbe PBE-SHA1-3DES -macalg sha1 -inkey {name}.key -in {name}.pem -out {name}.pfx -passout pass:{p.Password}");
            Openssl($"pkcs8 -topk8 -v2 des3 -in {name}.key -outform DER -out {name}.p8 -passout pass:{p.Password}");
            p.Cert = File.ReadAllBytes(Path(name + ".cer"));
            p.Pfx = File.ReadAllBytes(Path(name + ".pfx"));
            p.Pkcs8 = File.ReadAllBytes(Path(name + ".p8"));
            return p;
        }

        /// <summary>
        /// Mono's PKCS#12 writer pads a private exponent or CRT value shorter than full length into
        /// a DER integer that Mono then refuses to read (about one key in ten): the tests use keys
        /// without such values.
        /// </summary>
        public static bool FullLength(string key)
        {
            // The key's integers in RSAPrivateKey order. Version, modulus and public exponent come
            // first and are not checked. The rest are d, p, q, dp, dq and qinv, with their minimum
            // lengths in bytes for a 2048-bit key.
            int[] full = { 0, 0, 0, 256, 128, 128, 128, 128, 128 };
            string[] integers = Array.FindAll(Openssl($"asn1parse -in {key} -strparse 22").Split('\n'), l => l.Contains("INTEGER"));
            for (int i = 3; i < full.Length; i++)
                if (int.Parse(integers[i].Split(new[] { " l=" }, StringSplitOptions.None)[1].Trim().Split(' ')[0]) < full[i])
                    return false;
            return true;
        }

        public static string Openssl(string args)
        {
            return Run("openssl", args);
        }

        /// <summary>Runs a program in the data folder and returns its output; throws when it fails.</summary>
        public static string Run(string program, string args, string home = null)
        {
            string output;
            // A nonzero exit code becomes an exception that holds the command, the code and all
            // output.
            int code = Exec(program, args, out output, home);
            if (code != 0)
                throw new Exception($"{program} {args}: {code}\n{output}");
            return output;
        }

        public static int Exec(string program, string args, out string output, string home = null)
        {
            ProcessStartInfo info = new ProcessStartInfo(program, args)
            {
                WorkingDirectory = Dir,
                UseShellExecute = false,
                RedirectStandardOutput = true,
                RedirectStandardError = true
            };
            // home overrides HOME for this one process only.
            if (home != null)
                info.EnvironmentVariables["HOME"] = home;
            using (Process process = Process.Start(info))
            {
                // Standard error is drained in the background while standard output is read, so
                // neither pipe can fill and stall the process. The error text is appended after
                // the output.
                var error = process.StandardError.ReadToEndAsync();
                output = process.StandardOutput.ReadToEnd();
                process.WaitForExit();
                output += error.Result;
                return process.ExitCode;
            }
        }

        public static string Write(string name, byte[] data)
        {
            File.WriteAllBytes(Path(name), data);
            // Returns the full path of the written file.
            return Path(name);
        }
    }
}
