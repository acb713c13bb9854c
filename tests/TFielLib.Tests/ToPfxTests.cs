/*
 * Runs ToPfx.exe under mono and checks its exit codes. A good certificate, PKCS#8 key and password
 * give 0 and a PFX that can sign, and each kind of failure has its own negative code.
 */
using System;
using System.IO;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using Xunit;

namespace TFielLib.Tests
{
    // J1: mono ToPfx.exe CERT KEY PASSWORD TARGET
    public class ToPfxTests
    {
        public static int ToPfx(params string[] args)
        {
            string exe = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "ToPfx.exe");
            string output;
            // The cast keeps the low byte as a signed value, so an exit status of 239 becomes -17.
            return (sbyte)Pki.Exec("mono", "\"" + exe + "\" " + string.Join(" ", args), out output);
        }

        [Fact]
        public void TurnsCertificateAndEncryptedKeyIntoPfx()
        {
            string target = Pki.Path("topfx.pfx");
            Assert.Equal(0, ToPfx(Pki.User.CertFile, Pki.Path("user.p8"), Pki.User.Password, target));

            X509Certificate2 pfx = new X509Certificate2(target, Pki.User.Password);
            Assert.Equal(Pki.User.Cert, pfx.RawData);
            Assert.True(pfx.HasPrivateKey);
            byte[] signature = ((RSA)pfx.PrivateKey).SignData(new byte[] { 1, 2, 3 }, HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1);
            Assert.True(((RSA)pfx.PublicKey.Key).VerifyData(new byte[] { 1, 2, 3 }, signature, HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1));
        }

        [Fact]
        public void EachFailureHasItsOwnCode()
        {
            string target = Pki.Path("bad.pfx");
            // The codes are -17 for a missing target argument, -18 and -19 for a missing
            // certificate or key file, -1 when the certificate argument is a key, -3 for the PEM
            // key file, and -4 for a wrong password.
            Assert.Equal(-17, ToPfx(Pki.User.CertFile, Pki.Path("user.p8"), Pki.User.Password));
            Assert.Equal(-18, ToPfx(Pki.Path("none.cer"), Pki.Path("user.p8"), Pki.User.Password, target));
            Assert.Equal(-19, ToPfx(Pki.User.CertFile, Pki.Path("none.p8"), Pki.User.Password, target));
            Assert.Equal(-1, ToPfx(Pki.Path("user.p8"), Pki.Path("user.p8"), Pki.User.Password, target));
            Assert.Equal(-3, ToPfx(Pki.User.CertFile, Pki.User.KeyPem, Pki.User.Password, target));
            Assert.Equal(-4, ToPfx(Pki.User.CertFile, Pki.Path("user.p8"), "otra", target));
            // None of the failed runs may leave the target file behind.
            Assert.False(File.Exists(target));
            Assert.Equal(-20, ToPfx(Pki.User.CertFile, Pki.Path("user.p8"), Pki.User.Password, Pki.Path("no-existe/bad.pfx")));
        }
    }
}
