/*
 * Builds a revocation list from a table of hex serials and local date strings, signs its
 * to-be-signed part with the test CA's key through TPkcs1, and checks the DER both with openssl
 * and by parsing it back through TCrl. CreateCompendio must run before CreateCrl, which wraps the
 * signature around the compendium it made; the empty case reads that compendium back through the
 * Compendio property. Dates are compared through Utc, because the library takes local input and
 * writes UTC time strings.
 */
using System;
using System.Data;
using System.IO;
using Xunit;

namespace TFielLib.Tests
{
    // J15: revocation lists.
    public class CrlTests
    {
        [Fact]
        public void CrlIsSignedAndReadBack()
        {
            // Each row gives a dot-separated hex serial and a local date-time string, so 1a.2b.3c
            // becomes the bytes 1A 2B 3C that openssl later prints as 1A2B3C.
            DataTable table = new DataTable();
            table.Columns.Add("serie");
            table.Columns.Add("fecha");
            table.Rows.Add("1a.2b.3c", "2026-12-01 10:20:30");
            table.Rows.Add("4d.5e.6f", "2026-11-15 08:00:05");

            TCrl crl = new TCrl(table);
            byte[] issuer = new TX509().DecodeCertificate(Pki.Ca.Cert).SubjectBin;
            // The last two numbers go in as 3 and 300; only 300 is checked, as the CRL Number
            // extension.
            byte[] tbs = crl.CreateCompendio(issuer, "2026-12-14 00:00:00", "2027-01-14 00:00:00", 3, 300);
            byte[] der = crl.CreateCrl(new TPkcs1().Signature(Pki.Ca.X509, tbs, TPkcs1.TDigest.Sha2));
            Pki.Write("tcrl.crl", der);
            Assert.Contains("verify OK", Pki.Openssl("crl -inform DER -in tcrl.crl -CAfile ca.pem -noout"));
            string text = Pki.Openssl("crl -inform DER -in tcrl.crl -noout -text");
            Assert.Contains("Serial Number: 1A2B3C", text);
            Assert.Contains("Serial Number: 4D5E6F", text);
            // openssl prints the CRL number on the line after its label, indented, hence the
            // embedded newline and spaces.
            Assert.Contains("X509v3 CRL Number: \n                300", text);
            Assert.Contains("Signature Algorithm: sha256WithRSAEncryption", text);

            TCrl read = new TCrl(der);
            Assert.Equal(Utc("2026-12-14 00:00:00"), read.DateNow);
            Assert.Equal(Utc("2027-01-14 00:00:00"), read.DateNext);
            TCrl.RevocateCert[] revoked = read.GetRevocateList();
            Assert.Equal(2, revoked.Length);
            Assert.Equal(new byte[] { 0x1a, 0x2b, 0x3c }, revoked[0].serial);
            Assert.Equal(new[] { 2026, 12, 1, 10, 20, 30 }, new[] { revoked[0].year, revoked[0].month, revoked[0].day, revoked[0].hour, revoked[0].min, revoked[0].sec });
            Assert.Equal(new byte[] { 0x4d, 0x5e, 0x6f }, revoked[1].serial);
            Assert.Equal(5, revoked[1].sec);

            // A list with nobody revoked.
            TCrl empty = new TCrl((DataTable)null);
            empty.CreateCompendio(issuer, "2026-12-14 00:00:00", "2027-01-14 00:00:00", 1, 2);
            byte[] md5 = empty.CreateCrl(new TPkcs1().Signature(Pki.Ca.X509, empty.Compendio, TPkcs1.TDigest.Md5));
            Assert.Empty(new TCrl(md5).GetRevocateList());
            Pki.Write("vacia.crl", md5);
            Assert.Contains("No Revoked Certificates", Pki.Openssl("crl -inform DER -in vacia.crl -noout -text"));
        }

        // The library takes dates as local time and writes them as UTC.
        static string Utc(string local)
        {
            // Example: with a local zone six hours behind UTC, a local midnight string comes out
            // with hour 06 in yyMMddHHmmss form followed by Z, the UTCTime layout.
            return DateTime.SpecifyKind(DateTime.Parse(local), DateTimeKind.Local).ToUniversalTime().ToString("yyMMddHHmmss") + "Z";
        }
    }
}
