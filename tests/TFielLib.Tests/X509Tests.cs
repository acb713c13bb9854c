/*
 * Tests reading certificates with TX509, TDecoCert and TOcsp, and validating them against an
 * issuer. Pki.Make builds two extra parties once per class: an expired certificate from the test
 * CA, and a second CA made with no issuer that shares the test CA's common name. Validation
 * results are integer codes, with 0 for success and a distinct negative value for each failure.
 */
using System;
using System.IO;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using Xunit;

namespace TFielLib.Tests
{
    // J2: read a certificate; J3: validate it.
    public class X509Tests
    {
        /// <summary>
        /// The tests rely on the trailing -1 producing a certificate already past its NotAfter,
        /// which the validity checks report as -6.
        /// </summary>
        static readonly Party Expired = Pki.Make("expired", "/C=MX/CN=Vencido", Pki.Ca, "user", 0x77, -1);
        static readonly Party OtherCa = Pki.Make("ca2", "/C=MX/O=Servicio de Pruebas/CN=AC de Pruebas", null, "ca", 2);

        [Fact]
        public void DecodeCertificateReadsDerPemAndBase64()
        {
            TX509 x509 = new TX509();
            TX509.CertificateProperties der = x509.DecodeCertificate(Pki.User.Cert);
            Assert.Equal("1a.2b.3c", der.HexSerie);
            Assert.Equal("Juan Perez", der.Subject.CommonName);
            Assert.Equal("PEPJ800101HDFRRN09", der.Subject.Curp);
            Assert.Equal("Pruebas SA", der.Subject.Organization);
            Assert.Equal("MX", der.Subject.Country);
            Assert.Equal("AC de Pruebas", der.Issuer.CommonName);
            Assert.Equal(new X509Certificate2(Pki.User.Cert).NotAfter, der.End);
            Assert.Equal(3, der.kSing); // sha256WithRSAEncryption

            // PEM bytes, Base64 text given as bytes and Base64 given as a string must all decode
            // to the same DER certificate.
            foreach (TX509.CertificateProperties other in new[] {
                x509.DecodeCertificate(File.ReadAllBytes(Pki.User.CertPem)),
                x509.DecodeCertificate(Encoding.ASCII.GetBytes(Convert.ToBase64String(Pki.User.Cert))),
                x509.DecodeCertificate(Convert.ToBase64String(Pki.User.Cert)) })
            {
                Assert.Equal(Pki.User.Cert, other.Certificate);
                Assert.Equal("Juan Perez", other.Subject.CommonName);
            }
            // Empty or non-Base64 text gives null. A well-formed SEQUENCE holding only INTEGER 1
            // (0x30 0x03, then 0x02 0x01 0x01) still returns an object, with empty strings for the
            // missing fields.
            Assert.Null(x509.DecodeCertificate(""));
            Assert.Null(x509.DecodeCertificate("no es base64"));
            Assert.Equal("", x509.DecodeCertificate(new byte[] { 0x30, 0x03, 0x02, 0x01, 0x01 }).HexSerie);
            Assert.Equal("", x509.DecodeCertificate(new byte[] { 0x30, 0x03, 0x02, 0x01, 0x01 }).Subject.CommonName);

            Assert.True(x509.CheckCertificate(Pki.User.Cert));
            Assert.False(x509.CheckCertificate(Pki.User.Pkcs8));
        }

        [Fact]
        public void TDecoCertReadsFieldsAndExtensions()
        {
            X509Certificate2 cert = new X509Certificate2(Pki.User.Cert);
            foreach (byte[] input in new[] { Pki.User.Cert, File.ReadAllBytes(Pki.User.CertPem) })
            {
                TDecoCert deco = new TDecoCert(input);
                Assert.Equal("1a.2b.3c", deco.Serial.HexSerial);
                Assert.Equal("Juan Perez", deco.Subject.StrAttribute.commonName);
                Assert.Equal("PEPJ800101HDFRRN09", deco.Subject.StrAttribute.Curp);
                Assert.Equal("AC de Pruebas", deco.Issuer.StrAttribute.commonName);
                // NotAfter is compared in UTC, field by field down to the minute, since TDecoCert
                // keeps separate fields from year to minute.
                DateTime end = cert.NotAfter.ToUniversalTime();
                Assert.Equal(new[] { end.Year, end.Month, end.Day, end.Hour, end.Minute },
                    new[] { deco.Expiration.NotAfter.year, deco.Expiration.NotAfter.month, deco.Expiration.NotAfter.day, deco.Expiration.NotAfter.hour, deco.Expiration.NotAfter.min });
                Assert.Equal(2048, deco.PublicKey.SizePublicKey);
                Assert.Equal("http://ocsp.pruebas.mx/ocsp", deco.Extended.Ocsp);
                Assert.Equal("http://crl.pruebas.mx/ac.crl", deco.Extended.Crl);
                // .NET gives the key identifier as uppercase hex with no separators, while
                // BinToHex joins lowercase pairs with dots, as in "1a.2b.3c"; hence Replace and
                // ToUpper.
                Assert.Equal(((X509SubjectKeyIdentifierExtension)cert.Extensions["2.5.29.14"]).SubjectKeyIdentifier,
                    new TBase64().BinToHex(deco.Extended.IdSubject).Replace(".", "").ToUpper());
                Assert.Contains("BEGIN CERTIFICATE", deco.PemCertificate);
            }
            // A null input leaves Serial unset instead of throwing.
            Assert.Null(new TDecoCert(null).Serial);
        }

        [Fact]
        public void OcspReadsResponderAddressAndSerial()
        {
            TOcsp ocsp = new TOcsp();
            Assert.Equal("http://ocsp.pruebas.mx/ocsp", ocsp.GetExtensionCertificate(Pki.User.Cert));
            // The CA certificate carries no OCSP address, so the result is an empty string.
            Assert.Equal("", ocsp.GetExtensionCertificate(Pki.Ca.Cert));
            // These are the raw serial bytes that HexSerie shows as 1a.2b.3c.
            Assert.Equal(new byte[] { 0x1a, 0x2b, 0x3c }, ocsp.GetSerieCertificate(Pki.User.Cert));
        }

        [Fact]
        public void CertificateValidityChecksIssuerAndExpiry()
        {
            TX509 x509 = new TX509();
            Assert.Equal(0, x509.CertificateValidity(Pki.User.Cert, Pki.Ca.Cert));
            Assert.Equal(-1, x509.CertificateValidity(new byte[] { 1, 2 }, Pki.Ca.Cert));
            Assert.Equal(-2, x509.CertificateValidity(Pki.User.Cert, new byte[] { 1, 2 }));
            // -3 is returned for an unrelated certificate and also for OtherCa, whose common name
            // matches the user certificate's issuer, so a matching name is not enough.
            Assert.Equal(-3, x509.CertificateValidity(Pki.User.Cert, Pki.Other.Cert));
            Assert.Equal(-3, x509.CertificateValidity(Pki.User.Cert, OtherCa.Cert));
            Assert.Equal(-6, x509.CertificateValidity(Expired.Cert, Pki.Ca.Cert));

            // With no issuer given, an unreadable certificate still gives -1 and an expired one
            // still gives -6.
            Assert.Equal(0, x509.CertificateValidity(Pki.User.Cert));
            Assert.Equal(-6, x509.CertificateValidity(Expired.Cert));
            Assert.Equal(-1, x509.CertificateValidity(new byte[] { 1, 2 }));
        }

        [Fact]
        public void ValidateX509IntegrityVerifiesTheIssuerSignature()
        {
            TX509 x509 = new TX509();
            Assert.Equal(0, x509.ValidateX509Integrity(Pki.User.Cert, Pki.Ca.Cert));
            // -4 marks an issuer whose key does not verify the certificate's signature.
            Assert.Equal(-4, x509.ValidateX509Integrity(Pki.User.Cert, OtherCa.Cert));
        }
    }
}
