/*
 * Tests PKCS#10 certificate requests built by TPkcs10 and by TCreateRequerimient, and checks each
 * result with the openssl command line through the shared Pki helper. Requests are made in three
 * ways: with a newly generated key, from a raw encoded subject, and from an outside RSA key whose
 * signature over Compendio is passed in through SetForceSign. Decoding, saving and the small
 * encoding helpers are checked against fixed byte values. One request is then issued by the test
 * CA so that its saved key can be opened by ToPfx and by Pkcs82Pfx.
 */
using System;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using Xunit;

namespace TFielLib.Tests
{
    // J14: certificate requests (PKCS#10), under both names of the class.
    public class RequestTests
    {
        /// <summary>
        /// Every request carries this as its challenge password, and the tests read it back as
        /// "reto" from openssl's text dump and from DecoPkcs10.
        /// </summary>
        static readonly byte[] Challenge = Encoding.ASCII.GetBytes("reto");

        /// <summary>
        /// Builds one subject attribute from a dotted OID and ASCII text. PrintableString is the
        /// default kind; only the e-mail entry uses IA5String, because PrintableString cannot carry
        /// '@'.
        /// </summary>
        static TPkcs10.OidData Oid(string oid, string value, TPkcs10.kindOid kind = TPkcs10.kindOid.PrintableString)
        {
            return new TPkcs10.OidData { Oid = oid, Data = Encoding.ASCII.GetBytes(value), kOid = kind };
        }

        /// <summary>
        /// Order matters here, since the tests index the decoded Oids by position: index 1 is the
        /// organization and index 3 is the e-mail entry.
        /// </summary>
        static readonly TPkcs10.OidData[] Subject =
        {
            Oid("2.5.4.3", "Juan Perez"), Oid("2.5.4.10", "Pruebas SA"), Oid("2.5.4.5", "PEPJ800101HDFRRN09"),
            Oid("1.2.840.113549.1.9.1", "juan@correo.mx", TPkcs10.kindOid.IA5String),
        };

        /// <summary>openssl checks the request's own signature and gives its subject and key.</summary>
        static string OpensslVerify(byte[] request, byte[] publicKey)
        {
            // Both openssl calls name the file relatively, so they depend on Pki.Write and
            // Pki.Openssl using one directory.
            Pki.Write("peticion.req", request);
            string output = Pki.Openssl("req -inform DER -in peticion.req -verify -noout -subject");
            // "verify OK" means the signature checks against the key inside the request. The next
            // line then requires that key, converted from openssl's PEM output by PEM2Bin, to
            // equal the PublicKey bytes the library reports.
            Assert.Contains("verify OK", output);
            Assert.Equal(publicKey, new TBase64().PEM2Bin(Pki.Openssl("req -inform DER -in peticion.req -noout -pubkey")));
            return output;
        }

        /// <summary>A saved key (PKCS#8, pbeWithMD5AndDES-CBC, 2048 rounds) opens in ToPfx beside its certificate.</summary>
        public static void AssertToPfxOpensKey(string cert, string key, string word)
        {
            // 0800 is hex for 2048, the iteration count named above. ToPfx must then return 0 and
            // write the PFX next to the key.
            Assert.Contains("INTEGER           :0800", Pki.Openssl($"asn1parse -inform DER -in {key}"));
            Assert.Equal(0, ToPfxTests.ToPfx(Pki.Path(cert), Pki.Path(key), word, Pki.Path(key + ".pfx")));
        }

        /// <summary>
        /// Kinds 1 and 2 are the signing kinds that the outside-signature test pairs with MD5 and
        /// SHA-1.
        /// </summary>
        [Theory]
        [InlineData(1)]
        [InlineData(2)]
        public void RequestIsSignedWithItsNewKey(byte kindSign)
        {
            TPkcs10 request = new TPkcs10(1024, Subject, Challenge, "palabra", kindSign);
            Assert.Equal(0, request.SaveRequeriment(Pki.Path("p10.req")));
            string output = OpensslVerify(File.ReadAllBytes(Pki.Path("p10.req")), request.PublicKey);
            Assert.Contains("CN = Juan Perez", output);
            Assert.Contains("serialNumber = PEPJ800101HDFRRN09", output);
            Assert.Contains("challengePassword        :reto", Pki.Openssl("req -inform DER -in p10.req -noout -text"));

            TPkcs10.Pkcs10Properties read = request.DecoPkcs10(request.Requerimient);
            Assert.Equal("Juan Perez", read.Subject.CommonName);
            Assert.Equal("PEPJ800101HDFRRN09", read.Subject.Curp);
            Assert.Equal("juan@correo.mx", read.Subject.Email);
            Assert.Equal("2.5.4.10", read.Oids[1].Oid);
            Assert.Equal("Pruebas SA", read.Oids[1].info);
            Assert.Equal(TPkcs10.kindOid.IA5String, read.Oids[3].kOid);
            Assert.Equal(request.PublicKey, read.PublicKey);
            Assert.Equal("reto", read.ChallengePassword.ChallengePassword);
            // HashPkcs10 must equal the SHA-1 digest of the whole encoded request.
            Assert.Equal(SHA1.Create().ComputeHash(request.Requerimient), read.HashPkcs10);

            Assert.Equal(0, request.SavePublicKey(Pki.Path("p10.pub")));
            Assert.Equal(request.PublicKey, File.ReadAllBytes(Pki.Path("p10.pub")));
            // Saving into a directory that does not exist returns -1 rather than throwing.
            Assert.Equal(-1, request.SavePrivateKey(Pki.Path("no-existe/p10.key")));

            // A request that cannot be signed is not made.
            Assert.Equal(-1, new TPkcs10(1024, Subject, Challenge, "palabra", 9).SaveRequeriment(Pki.Path("sin-firma.req")));
        }

        [Fact]
        public void RequestFromRawSubjectOrOutsideSignature()
        {
            // This instance serves only for helpers; EncodeOids turns the attribute array into the
            // encoded subject bytes that the other constructors take.
            TPkcs10 helper = new TPkcs10();
            byte[] subject = helper.EncodeOids(Subject);
            TPkcs10 made = new TPkcs10(1024, subject, Challenge, "palabra", 2);
            OpensslVerify(made.Requerimient, made.PublicKey);

            // Only the public part of this outside key goes into the request. The key signs
            // Compendio itself, and SetForceSign stores that signature together with the matching
            // kind.
            RSACryptoServiceProvider outside = new RSACryptoServiceProvider(1024);
            RSAParameters key = outside.ExportParameters(false);
            TPkcs10 byModulus = new TPkcs10(subject, Challenge, key.Modulus, key.Exponent);
            byModulus.SetForceSign(2, outside.SignData(byModulus.Compendio, "SHA1"));
            Assert.Contains("CN = Juan Perez", OpensslVerify(byModulus.Requerimient, byModulus.PublicKey));
            TPkcs10 byKey = new TPkcs10(subject, Challenge, byModulus.PublicKey);
            byKey.SetForceSign(1, outside.SignData(byKey.Compendio, "MD5"));
            OpensslVerify(byKey.Requerimient, byModulus.PublicKey);

            // The classic package: the request followed by its subject and challenge.
            TDer der = new TDer();
            // Whether the subject is given as attributes or as encoded bytes, each package's
            // decoded content must start with the bare request's decoded content and continue with
            // 0x04, the DER OCTET STRING tag.
            byte[] inner = der.DecodeItem(made.Requerimient);
            foreach (TPkcs10 package in new[] { new TPkcs10(made.Requerimient, Subject, "reto"), new TPkcs10(made.Requerimient, subject, "reto") })
            {
                byte[] content = der.DecodeItem(package.Requerimient);
                Assert.Equal(inner, content.Take(inner.Length));
                Assert.Equal(0x04, content[inner.Length]);
            }

            // OID bytes become numbers separated by spaces, with a trailing space. 0x55 = 85 =
            // 40*2+5 gives "2 5"; 0x2A = 42 = 40*1+2; 0x86 0x48 is base-128 6*128+72 = 840.
            Assert.Equal("2 5 4 3 ", helper.GetPublicName(new byte[] { 0x55, 0x04, 0x03 }));
            Assert.Equal("1 2 840 113549 1 9 1 ", helper.GetPublicName(new byte[] { 0x2A, 0x86, 0x48, 0x86, 0xF7, 0x0D, 0x01, 0x09, 0x01 }));
            // These are the ASN.1 string tags: 19 for PrintableString with plain letters and
            // spaces, and 22 for IA5String once '@' appears.
            Assert.Equal(19, helper.GetKindData(Encoding.ASCII.GetBytes("Juan Perez")));
            Assert.Equal(22, helper.GetKindData(Encoding.ASCII.GetBytes("juan@correo.mx")));
            // StringToBytes writes one byte per character, so ñ is the single byte 0xF1 rather
            // than two UTF-8 bytes. BytesToString reverses this for tag 19 and decodes UTF-8 for
            // tag 12, the UTF8String tag.
            Assert.Equal(new byte[] { 0x50, 0x65, 0xF1, 0x61 }, TPkcs10.StringToBytes("Peña"));
            Assert.Equal("Peña", helper.BytesToString(19, TPkcs10.StringToBytes("Peña")));
            Assert.Equal("Año", helper.BytesToString(12, Encoding.UTF8.GetBytes("Año")));
        }

        [Fact]
        public void TCreateRequerimientMakesTheSameRequests()
        {
            TCreateRequerimient.OidData[] oids =
            {
                new TCreateRequerimient.OidData { Oid = "2.5.4.3", Data = Encoding.ASCII.GetBytes("Maria Lopez"), kOid = TCreateRequerimient.kindOid.PrintableString },
                new TCreateRequerimient.OidData { Oid = "2.5.4.10", Data = Encoding.ASCII.GetBytes("Pruebas SA"), kOid = TCreateRequerimient.kindOid.Auto },
            };
            TCreateRequerimient helper = new TCreateRequerimient();
            byte[] subject = helper.EncodeOids(oids);
            // TCreateRequerimient takes the same constructor forms as TPkcs10, and TPkcs10's
            // decoder reads its output.
            TCreateRequerimient made = new TCreateRequerimient(1024, oids, Challenge, "secreta", 2);
            Assert.Contains("CN = Maria Lopez", OpensslVerify(made.Requerimient, made.PublicKey));
            TCreateRequerimient md5 = new TCreateRequerimient(1024, subject, Challenge, "secreta", 1);
            OpensslVerify(md5.Requerimient, md5.PublicKey);
            Assert.Equal("reto", new TPkcs10().DecoPkcs10(made.Requerimient).ChallengePassword.ChallengePassword);

            RSACryptoServiceProvider outside = new RSACryptoServiceProvider(1024);
            RSAParameters key = outside.ExportParameters(false);
            TCreateRequerimient byModulus = new TCreateRequerimient(subject, Challenge, key.Modulus, key.Exponent);
            byModulus.SetForceSign(2, outside.SignData(byModulus.Compendio, "SHA1"));
            OpensslVerify(byModulus.Requerimient, byModulus.PublicKey);
            TCreateRequerimient byKey = new TCreateRequerimient(subject, Challenge, byModulus.PublicKey);
            // Building from the encoded public key gives the same bytes to sign as building from
            // modulus and exponent.
            Assert.Equal(byModulus.Compendio, byKey.Compendio);

            // The saved key opens with the secret word once a certificate is issued for the request.
            Assert.Equal(0, made.SaveRequeriment(Pki.Path("cr.req")));
            Assert.Equal(0, made.SavePrivateKey(Pki.Path("cr.key")));
            // The DER request is converted to PEM for openssl x509 -req, which issues a 30-day
            // certificate with serial 98, signed by the test CA.
            Pki.Openssl("req -inform DER -in cr.req -out cr.csr");
            Pki.Openssl("x509 -req -in cr.csr -CA ca.pem -CAkey ca.key -set_serial 98 -days 30 -outform DER -out cr.cer");
            AssertToPfxOpensKey("cr.cer", "cr.key", "secreta");
            byte[] pfx = null;
            X509Certificate2 instance = null;
            TX509 x509 = new TX509();
            // With a wrong password Pkcs82Pfx returns -4, the same code ToPfx gives.
            Assert.Equal(0, x509.Pkcs82Pfx(File.ReadAllBytes(Pki.Path("cr.cer")), File.ReadAllBytes(Pki.Path("cr.key")), "secreta", "nueva", ref pfx, ref instance));
            Assert.Equal(-4, x509.Pkcs82Pfx(File.ReadAllBytes(Pki.Path("cr.cer")), File.ReadAllBytes(Pki.Path("cr.key")), "otra", "nueva", ref pfx, ref instance));

            Assert.Equal("2 5 4 3 ", helper.GetPublicName(new byte[] { 0x55, 0x04, 0x03 }));
            // 0x16 is 22, the IA5String tag, just as TPkcs10 chooses for text containing '@'.
            Assert.Equal(0x16, helper.GetKindData(Encoding.ASCII.GetBytes("a@b")));
            Assert.Equal(new byte[] { 0x50, 0x65, 0xF1, 0x61 }, TCreateRequerimient.StringToBytes("Peña"));
        }
    }
}
