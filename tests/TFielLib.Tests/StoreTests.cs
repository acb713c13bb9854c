/*
 * Tests lookups in the Mono CurrentUser/My certificate store and signing with the key that the
 * store holds. The static Signer field runs certmgr once, when the class is first used, so both
 * tests see the same stored certificate and key. A certificate is found by its "CN:serial" label,
 * by a label with its CN and expiry date, or by thumbprint. The same label is passed to TPkcs1 and
 * TPkcs7 to sign.
 */
using System;
using System.IO;
using System.Linq;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using Xunit;

namespace TFielLib.Tests
{
    // J5: Mono's certificate store (CurrentUser/My), and signing by the name the store gives.
    public class StoreTests
    {
        internal static readonly Party Signer = Stored();

        // certmgr puts the certificate and its key in the store, as a user of Mono does.
        static Party Stored()
        {
            // The certificate is added first, and its key is then imported from the PFX with its
            // password; found.HasPrivateKey depends on that second step.
            Pki.Run("certmgr", "-add -c My " + Pki.User.CertFile);
            Pki.Run("certmgr", $"-importKey -c -p {Pki.User.Password} My {Pki.User.PfxFile}");
            return Pki.User;
        }

        [Fact]
        public void StoreListsAndFindsCertificates()
        {
            TX509 x509 = new TX509();
            X509Certificate2 cert = new X509Certificate2(Signer.Cert);
            Assert.Contains(Signer.CnSerie, x509.StrCertificates(TX509.TUser.User, TX509.TStore.My));
            // HexSerie writes the serial bytes as lowercase hex joined by dots.
            Assert.Contains(x509.Certificates(TX509.TUser.User, TX509.TStore.My), c => c.HexSerie == "1a.2b.3c");

            X509Certificate2 found = x509.Certificate(Signer.CnSerie);
            Assert.Equal(Signer.Cert, found.RawData);
            Assert.True(found.HasPrivateKey);
            // NotAfter is formatted as dd/MM/yyyy so that it matches the label the store lookup
            // expects.
            string cnDate = "Juan Perez - fecha vencimiento: " + cert.NotAfter.ToString("dd/MM/yyyy");
            Assert.Equal(Signer.Cert, x509.Certificate(TX509.TUser.User, TX509.TStore.My, cnDate).RawData);
            Assert.Equal(Signer.Cert, x509.CertificateByThumbprint(TX509.TUser.User, TX509.TStore.My, cert.Thumbprint).RawData);

            // A lookup that matches nothing returns null.
            Assert.Null(x509.Certificate("Juan Perez:00"));
            Assert.Null(x509.Certificate(TX509.TUser.User, TX509.TStore.My, "Juan Perez - fecha vencimiento: 01/01/2000"));
            Assert.Null(x509.CertificateByThumbprint(TX509.TUser.User, TX509.TStore.My, "00"));

            // A certificate with no key and serial 0x55 is added, and it is then listed as
            // "Agregado:55".
            Party added = Pki.Make("publica", "/C=MX/CN=Agregado", Pki.Ca, "user", 0x55);
            Assert.Equal(0, x509.PublicCertificate2Store(new X509Certificate2(added.Cert)));
            Assert.Contains("Agregado:55", x509.StrCertificates(TX509.TUser.User, TX509.TStore.My));
        }

        [Fact]
        public void SignsWithTheKeyTheStoreGives()
        {
            byte[] buffer = Encoding.UTF8.GetBytes("firmado con el almacén");
            TPkcs1 pkcs1 = new TPkcs1();
            // A signature made through the store label must verify against the certificate bytes
            // with the same digest.
            Assert.Equal(0, pkcs1.Verify(Signer.Cert, buffer, pkcs1.Signature(Signer.CnSerie, buffer, TPkcs1.TDigest.Sha2), TPkcs1.TDigest.Sha2));
            Assert.Null(pkcs1.Signature("Nadie:01", buffer, TPkcs1.TDigest.Sha2));

            TPkcs7 pkcs7 = new TPkcs7();
            string document = Pki.Write("almacen.txt", buffer);
            TPkcs7.TExtended none = new TPkcs7.TExtended();
            string[] targets = { Pki.Path("almacen1.p7"), Pki.Path("almacen2.p7"), Pki.Path("almacen3.p7") };
            Assert.Equal(0, pkcs7.CreateSign(document, targets[0], Signer.CnSerie, "datos", "firma"));
            Assert.Equal(0, pkcs7.CreateSign(document, targets[1], Signer.CnSerie, TPkcs1.TDigest.Sha2, "datos", "firma"));
            Assert.Equal(0, pkcs7.CreateSign(document, targets[2], Signer.CnSerie, TPkcs1.TDigest.Sha2, "datos", "firma", none));
            foreach (string target in targets)
                Assert.Equal("firmado con el almacén", Pkcs7Tests.OpensslVerify(File.ReadAllBytes(target)));
            // An unknown signer label gives -32, both here and from AddSign below.
            Assert.Equal(-32, pkcs7.CreateSign(document, Pki.Path("nadie.p7"), "Nadie:01", "datos", "firma"));

            // A second signer from the store; the overload without a digest signs with SHA-1.
            string tmp = Pki.Path("almacen.tmp");
            // Another party signs these two files from its own PFX, one with the Sha1 digest and
            // one with Sha2. AddSign then adds the store signer to each file.
            string sha1 = Pki.Write("otro-sha1.p7", pkcs7.CreateSign(document, Pki.Other.Pfx, Pki.Other.Password, TPkcs1.TDigest.Sha1, "datos", "firma"));
            string sha2 = Pki.Write("otro-sha2.p7", pkcs7.CreateSign(document, Pki.Other.Pfx, Pki.Other.Password, TPkcs1.TDigest.Sha2, "datos", "firma"));
            Assert.Equal(0, pkcs7.AddSign(sha1, Pki.Path("dos1.p7"), Signer.CnSerie, "datos", "firma", tmp));
            Assert.Equal(0, pkcs7.AddSign(sha2, Pki.Path("dos2.p7"), Signer.CnSerie, TPkcs1.TDigest.Sha2, "datos", "firma", tmp));
            Assert.Equal(0, pkcs7.AddSign(sha2, Pki.Path("dos3.p7"), Signer.CnSerie, TPkcs1.TDigest.Sha2, "datos", "firma", tmp, none));
            foreach (string name in new[] { "dos1.p7", "dos2.p7", "dos3.p7" })
            {
                byte[] p7 = File.ReadAllBytes(Pki.Path(name));
                Pkcs7Tests.OpensslVerify(p7);
                // Each result must hold two signatures whose State is 0: the existing one and the
                // one added.
                Assert.Equal(2, pkcs7.GetInformation(pkcs7.DecodePkcs7(p7)).Count(i => i.State == 0));
            }
            Assert.Equal(-32, pkcs7.AddSign(sha1, Pki.Path("nadie2.p7"), "Nadie:01", "datos", "firma", tmp));
        }
    }
}
