/*
 * Covers CMS enveloped data in both directions: making envelopes through TEnvelope and TCrypto,
 * whose public-key paths return error codes in these tests, and opening envelopes that openssl
 * made for two recipients. For opening, the content key is decrypted with the recipient's RSA key
 * outside the library and passed in, so GetRecipients, KeyEncryptUnenvelop and the Unenvelop
 * methods are checked without going through TCrypto.
 */
using System;
using System.IO;
using System.Security.Cryptography;
using System.Text;
using Xunit;

namespace TFielLib.Tests
{
    // J17: envelopes; J18: TCrypto, over the Crypt32.dll stand-in (stubs/Crypt32).
    public class EnvelopeTests
    {
        static readonly byte[] Content = Encoding.UTF8.GetBytes("Contenido confidencial del sobre.\n");

        [Fact]
        public void CertificateContextsAndRc2()
        {
            TCrypto crypto = new TCrypto();
            IntPtr context = crypto.GetCertificate(Pki.User.Cert);
            Assert.Equal(Pki.User.Cert, crypto.GetBinaryCertificate(context));
            // A well-formed DER item that is not a certificate yields IntPtr.Zero rather than an
            // exception.
            Assert.Equal(IntPtr.Zero, crypto.GetCertificate(new byte[] { 0x30, 0x03, 0x02, 0x01, 0x01 }));

            IntPtr pfx = crypto.GetPfxMy(Pki.User.Pfx, Pki.User.Password);
            Assert.Equal(Pki.User.Cert, crypto.GetBinaryCertificate(pfx));
            // A wrong password, and a certificate passed where a PFX is expected, both give
            // IntPtr.Zero.
            Assert.Equal(IntPtr.Zero, crypto.GetPfxMy(Pki.User.Pfx, Pki.User.Password.Substring(1)));
            Assert.Equal(IntPtr.Zero, crypto.GetPfxMy(Pki.User.Cert, Pki.User.Password));

            // Behind the licence check.
            byte[] encrypted = null;
            // Both calls return -145 and the ref output stays null; the overloads that return
            // arrays give null instead of a code.
            Assert.Equal(-145, crypto.AddPfxMy(Pki.User.Pfx, Pki.User.Password));
            Assert.Equal(-145, crypto.PublicEncrypt(context, Content, ref encrypted));
            Assert.Null(encrypted);
            Assert.Null(crypto.PublicEncrypt(Content, context));
            Assert.Null(crypto.PrivateDecrypt(Content, pfx));
            // Handles from GetCertificate and GetPfxMy are released explicitly once the test is
            // done with them.
            crypto.CloseCertificate(context);
            crypto.CloseCertificate(pfx);

            byte[] key = { 1, 2, 3, 4, 5, 6, 7, 8 };
            // RC2 with an 8-byte key round-trips the content, and a null input gives null rather
            // than an empty array.
            byte[] rc2 = crypto.Rc2Encrypt(key, Content);
            Assert.NotEqual(Content, rc2);
            Assert.Equal(Content, crypto.Rc2Decrypt(key, rc2));
            Assert.Null(crypto.Rc2Encrypt(key, null));
        }

        [Fact]
        public void MakingAnEnvelopeEndsAtTheLicenceCheck()
        {
            TEnvelope envelope = new TEnvelope();
            string document = Pki.Write("sobre.txt", Content);
            string target = Pki.Path("sobre-nuevo.p7m"), tmp = Pki.Path("sobre.tmp");
            TEnvelope.RecipientCerts[] recipients = { new TEnvelope.RecipientCerts { certificate = Pki.User.Cert } };
            TCrypto crypto = new TCrypto();
            IntPtr context = crypto.GetCertificate(Pki.User.Cert);
            // With a certificate context EnvelopFile returns -1, while the recipient-list
            // overloads, the AES and buffer ones included, return -2; none of them writes the
            // target or fills the buffer.
            Assert.Equal(-1, envelope.EnvelopFile(document, context, Pki.User.Cert, target, tmp));
            crypto.CloseCertificate(context);
            Assert.Equal(-2, envelope.EnvelopFile(document, recipients, target, tmp));
            Assert.Equal(-2, envelope.EnvelopFileAes(document, recipients, target, tmp));
            byte[] buffer = null;
            Assert.Equal(-2, envelope.EnvelopBuffer(Content, ref buffer, recipients));
            Assert.Null(buffer);
            Assert.False(File.Exists(target));
            // A recipient whose certificate bytes are not a certificate gives -1 instead of -2.
            Assert.Equal(-1, envelope.EnvelopFile(document, new[] { new TEnvelope.RecipientCerts { certificate = Content } }, target, tmp));
        }

        [Theory]
        [InlineData("des3")]
        [InlineData("aes128")]
        public void EnvelopeMadeOutsideIsRead(string cipher)
        {
            TEnvelope envelope = new TEnvelope();
            Pki.Write("sobre-" + cipher + ".txt", Content);
            // openssl encrypts to two recipients, so the envelope holds two encrypted keys, listed
            // below in the order the certificates were given.
            Pki.Openssl($"cms -encrypt -binary -{cipher} -in sobre-{cipher}.txt -outform DER -out sobre-{cipher}.p7m user.pem other.pem");
            string file = Pki.Path("sobre-" + cipher + ".p7m");
            byte[] bytes = File.ReadAllBytes(file);

            TEnvelope.KeyEnvelop[] keys = envelope.GetRecipients(file);
            Assert.Equal(new[] { "1a.2b.3c", "2b.3c.4d" }, envelope.GetSerialsEnvelopers(keys).ToArray());
            // KeyEncryptUnenvelop returns the first recipient's encrypted key, whether it is given
            // the path or the file's bytes.
            byte[] encryptedKey = envelope.KeyEncryptUnenvelop(file);
            Assert.Equal(keys[0].keyEnvelop, encryptedKey);
            Assert.Equal(encryptedKey, envelope.KeyEncryptUnenvelop(bytes));

            // The user's private RSA key unwraps that key with PKCS#1 v1.5 padding; the result is
            // the symmetric content key the Unenvelop methods take.
            byte[] key = ((RSA)Pki.User.X509.PrivateKey).Decrypt(encryptedKey, RSAEncryptionPadding.Pkcs1);
            string opened = Pki.Path("abierto-" + cipher + ".txt");
            Assert.Equal(0, envelope.UnenvelopFile(file, key, opened));
            Assert.Equal(Content, File.ReadAllBytes(opened));
            byte[] buffer = null;
            Assert.Equal(0, envelope.UnenvelopBuffer(bytes, key, ref buffer));
            Assert.Equal(Content, buffer);
            if (cipher == "des3")
            {
                // Only the des3 case also tries the overload that takes an IntPtr.Zero handle.
                Assert.Equal(0, envelope.UnenvelopFile(file, key, IntPtr.Zero, opened + "2"));
                Assert.Equal(Content, File.ReadAllBytes(opened + "2"));
            }
            // A file holding a plain certificate, not an envelope, gives null.
            Assert.Null(envelope.GetRecipients(Pki.User.CertFile));
        }
    }
}
