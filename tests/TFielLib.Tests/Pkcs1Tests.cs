/*
 * Checks key loading and PKCS#1 signing against the openssl-made identities in Pki. TX509 and
 * TCrypto open PFX files, TX509.Pkcs82Pfx pairs a saved PKCS#8 or plain RSA key with its
 * certificate, and TPkcs1 hashes, signs and verifies. Signatures from different overloads are
 * compared byte for byte, since PKCS#1 v1.5 signing gives the same bytes for one key, digest and
 * input. All fixtures sign the static Buffer. A key pair is proved by signing with the private
 * half and verifying with the certificate alone.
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
    // J4: PFX and PKCS#8 keys; J6: digest, sign and verify (PKCS#1).
    public class Pkcs1Tests
    {
        /// <summary>
        /// Every test signs or hashes these same bytes, so results from different overloads can be
        /// compared directly.
        /// </summary>
        static readonly byte[] Buffer = Encoding.UTF8.GetBytes("Documento de prueba para firmar");

        [Fact]
        public void PfxGivesCertificateAndKey()
        {
            TX509 x509 = new TX509();
            // The right password returns the DER certificate bytes. A wrong one ("otra") returns
            // null rather than throwing, for both TX509 and TCrypto.
            Assert.Equal(Pki.User.Cert, x509.X509FromPkcs12(Pki.User.Pfx, Pki.User.Password));
            Assert.Null(x509.X509FromPkcs12(Pki.User.Pfx, "otra"));
            Assert.Equal(Pki.User.Cert, new TCrypto().GetX509FromPkcs12(Pki.User.Pfx, Pki.User.Password));
            Assert.Null(new TCrypto().GetX509FromPkcs12(Pki.User.Pfx, "otra"));
            // The returned certificate keeps its private key, which the signing tests below rely
            // on.
            X509Certificate2 cert = x509.Certificate(Pki.User.Pfx, Pki.User.Password);
            Assert.True(cert.HasPrivateKey);
            Assert.Equal(Pki.User.Cert, cert.RawData);
        }

        [Fact]
        public void Pkcs82PfxJoinsASavedRequestKeyWithItsCertificate()
        {
            TPkcs10.OidData[] subject = { new TPkcs10.OidData { Oid = "2.5.4.3", Data = Encoding.ASCII.GetBytes("Llave Nueva"), kOid = TPkcs10.kindOid.PrintableString } };
            TPkcs10 request;
            // Keys are regenerated until every private value is full length, the same limit
            // Pki.Make applies to its openssl keys.
            do
                request = new TPkcs10(1024, subject, Encoding.ASCII.GetBytes("reto"), "palabra", 2);
            while (!FullLength(request.XmlPrivateKey));
            // Both saves return 0 on success. The key is saved protected by "palabra", the
            // password Pkcs82Pfx needs below.
            Assert.Equal(0, request.SaveRequeriment(Pki.Path("nueva.req")));
            Assert.Equal(0, request.SavePrivateKey(Pki.Path("nueva.key")));
            // openssl turns the DER request into PEM and issues it from the test CA, giving a DER
            // certificate that matches the saved key.
            Pki.Openssl("req -inform DER -in nueva.req -out nueva.csr");
            Pki.Openssl("x509 -req -in nueva.csr -CA ca.pem -CAkey ca.key -set_serial 99 -days 30 -outform DER -out nueva.cer");
            byte[] cert = File.ReadAllBytes(Pki.Path("nueva.cer"));
            byte[] key = File.ReadAllBytes(Pki.Path("nueva.key"));
            RequestTests.AssertToPfxOpensKey("nueva.cer", "nueva.key", "palabra");

            TX509 x509 = new TX509();
            byte[] pfx = null;
            X509Certificate2 instance = null;
            // With the right key password the call returns 0. It fills pfx, which opens below with
            // the new password "nueva", and it fills instance.
            Assert.Equal(0, x509.Pkcs82Pfx(cert, key, "palabra", "nueva", ref pfx, ref instance));
            AssertKeyPair(new X509Certificate2(pfx, "nueva"), cert);
            AssertKeyPair(instance, cert);

            byte[] pfx2 = null;
            Assert.Equal(0, x509.Pkcs82Pfx(cert, key, "palabra", "otra", ref pfx2));
            AssertKeyPair(new X509Certificate2(pfx2, "otra"), cert);

            // Error codes: -4 for a wrong key password; -1 when the certificate argument is not a
            // certificate (the key is passed twice); -3 when the key bytes are PEM text instead of
            // DER.
            Assert.Equal(-4, x509.Pkcs82Pfx(cert, key, "mala", "nueva", ref pfx, ref instance));
            Assert.Equal(-1, x509.Pkcs82Pfx(key, key, "palabra", "nueva", ref pfx, ref instance));
            Assert.Equal(-3, x509.Pkcs82Pfx(cert, Encoding.ASCII.GetBytes("-----BEGIN"), "palabra", "nueva", ref pfx, ref instance));

            // A key that openssl encrypted with the same scheme and its usual 2048 rounds.
            Pki.Openssl("pkcs8 -topk8 -v1 PBE-MD5-DES -iter 2048 -in user.key -outform DER -out user.md5 -passout pass:clave123 -provider legacy -provider default");
            // Pkcs82Pfx also reads this older encryption scheme, with the user's usual password.
            Assert.Equal(0, x509.Pkcs82Pfx(Pki.User.Cert, File.ReadAllBytes(Pki.Path("user.md5")), Pki.User.Password, "nueva", ref pfx, ref instance));
            AssertKeyPair(instance, Pki.User.Cert);

            // The key already decrypted, in the RSAPrivateKey form that GetPrivateKey reads.
            Pki.Openssl("rsa -in user.key -traditional -outform DER -out user.rsa");
            RSACryptoServiceProvider rsa = new RSACryptoServiceProvider();
            // GetPrivateKey returns the key as an XML string. Its private exponent must equal the
            // one in the user's PFX.
            rsa.FromXmlString(x509.GetPrivateKey(File.ReadAllBytes(Pki.Path("user.rsa"))));
            Assert.Equal(((RSA)Pki.User.X509.PrivateKey).ExportParameters(true).D, rsa.ExportParameters(true).D);
            X509Certificate2 plain = null;
            // This overload takes an unencrypted key, so no passwords are passed and only the
            // certificate instance comes back.
            Assert.Equal(0, x509.Pkcs82Pfx(Pki.User.Cert, File.ReadAllBytes(Pki.Path("user.rsa")), ref plain));
            AssertKeyPair(plain, Pki.User.Cert);
        }

        // See Pki.FullLength.
        static bool FullLength(string xmlKey)
        {
            RSACryptoServiceProvider rsa = new RSACryptoServiceProvider();
            rsa.FromXmlString(xmlKey);
            RSAParameters p = rsa.ExportParameters(true);
            // A zero first byte in any private value marks a value shorter than its full length.
            // Such a key makes the loop in the test try again.
            return new[] { p.D, p.P, p.Q, p.DP, p.DQ, p.InverseQ }.All(v => v[0] != 0);
        }

        /// <summary>
        /// Proves that pfx holds the private key matching cert. The certificate bytes must be
        /// equal, and a SHA-1 signature made with pfx must verify against cert alone.
        /// </summary>
        static void AssertKeyPair(X509Certificate2 pfx, byte[] cert)
        {
            Assert.Equal(cert, pfx.RawData);
            byte[] signature = new TPkcs1().Signature(pfx, Buffer, TPkcs1.TDigest.Sha1);
            Assert.Equal(0, new TPkcs1().Verify(cert, Buffer, signature, TPkcs1.TDigest.Sha1));
        }

        [Fact]
        public void DigestOfFileAndBuffer()
        {
            TPkcs1 pkcs1 = new TPkcs1();
            string file = Pki.Write("digest.txt", Buffer);
            // Md5, Sha1 and Sha2 go through the file overload, which hashes the file's bytes. Sha2
            // and Sha256 both give SHA-256.
            Assert.Equal(MD5.Create().ComputeHash(Buffer), pkcs1.Digest(file, TPkcs1.TDigest.Md5));
            Assert.Equal(SHA1.Create().ComputeHash(Buffer), pkcs1.Digest(file, TPkcs1.TDigest.Sha1));
            Assert.Equal(SHA256.Create().ComputeHash(Buffer), pkcs1.Digest(file, TPkcs1.TDigest.Sha2));
            Assert.Equal(SHA384.Create().ComputeHash(Buffer), pkcs1.Digest(Buffer, TPkcs1.TDigest.Sha384));
            Assert.Equal(SHA512.Create().ComputeHash(Buffer), pkcs1.Digest(Buffer, TPkcs1.TDigest.Sha512));
            Assert.Equal(SHA256.Create().ComputeHash(Buffer), pkcs1.Digest(Buffer, TPkcs1.TDigest.Sha256));
            // A missing file and the None digest both give null instead of an exception.
            Assert.Null(pkcs1.Digest(Pki.Path("no-existe.txt"), TPkcs1.TDigest.Sha1));
            Assert.Null(pkcs1.Digest(Buffer, TPkcs1.TDigest.None));
        }

        [Theory]
        [InlineData(TPkcs1.TDigest.Md5)]
        [InlineData(TPkcs1.TDigest.Sha1)]
        [InlineData(TPkcs1.TDigest.Sha2)]
        public void SignatureAndVerifyAgree(TPkcs1.TDigest digest)
        {
            TPkcs1 pkcs1 = new TPkcs1();
            X509Certificate2 cert = Pki.User.X509;
            byte[] signature = pkcs1.Signature(cert, Buffer, digest);
            Assert.Equal(0, pkcs1.Verify(Pki.User.Cert, Buffer, signature, digest));
            // Without a digest argument, Verify still returns 0 for each of the three theory
            // digests.
            Assert.Equal(0, pkcs1.Verify(Pki.User.Cert, Buffer, signature));

            string error = "";
            // Every overload must return the very same bytes: signing from the certificate, from
            // the PFX and password, from the bare key, and from a precomputed hash.
            Assert.Equal(signature, pkcs1.Signature(cert, Buffer, digest, ref error));
            Assert.Equal(signature, pkcs1.Signature(Pki.User.Pfx, Pki.User.Password, Buffer, digest));
            Assert.Equal(signature, pkcs1.Signature((RSACryptoServiceProvider)cert.PrivateKey, Buffer, digest));
            byte[] hash = pkcs1.Digest(Buffer, digest);
            Assert.Equal(signature, pkcs1.Signature(cert, hash));
            Assert.Equal(signature, pkcs1.SignatureExt(cert, hash));
            Assert.Equal(0, pkcs1.VerifyExt(cert, hash, signature));
            byte[] found = null;
            // This overload also hands back the digest found in the signature, which equals the
            // hash of Buffer.
            Assert.Equal(0, pkcs1.Verify(cert, Buffer, signature, ref found));
            Assert.Equal(hash, found);

            byte[] changed = (byte[])Buffer.Clone();
            changed[0] ^= 1;
            // A one-bit change in the data, or a different signer, gives -4. Bytes that are not a
            // certificate give -5.
            Assert.Equal(-4, pkcs1.Verify(Pki.User.Cert, changed, signature, digest));
            Assert.Equal(-4, pkcs1.Verify(Pki.User.Cert, changed, signature));
            Assert.Equal(-4, pkcs1.Verify(Pki.Other.Cert, Buffer, signature, digest));
            Assert.Equal(-5, pkcs1.Verify(Buffer, Buffer, signature, digest));
            Assert.Equal(-5, pkcs1.Verify(Buffer, Buffer, signature));
        }

        [Fact]
        public void HeaderSignWrapsTheDigestInDigestInfo()
        {
            byte[] hash = SHA1.Create().ComputeHash(Buffer);
            byte[] prefix = { 0x30, 0x21, 0x30, 0x09, 0x06, 0x05, 0x2B, 0x0E, 0x03, 0x02, 0x1A, 0x05, 0x00, 0x04, 0x14 };
            // The result must be the fixed prefix followed directly by the SHA-1 hash.
            byte[] info = new TPkcs1().HeaderSign(hash, 2);
            Assert.Equal(prefix, info.Take(prefix.Length));
            Assert.Equal(hash, info.Skip(prefix.Length));
            // For a SHA-256 hash with argument 3, only the opening four bytes are checked.
            Assert.Equal(new byte[] { 0x30, 0x31, 0x30, 0x0D }, new TPkcs1().HeaderSign(SHA256.Create().ComputeHash(Buffer), 3).Take(4));
        }
    }
}
