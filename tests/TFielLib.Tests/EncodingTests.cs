/*
 * Exercises the low-level encoders TBase64, TDer, STime, TSerial, TAttributes and SPublicKey with
 * fixed inputs whose expected bytes are written out, so each assertion doubles as a worked example
 * of the encoding. The tests share no state; only the PEM and public-key checks draw on the test
 * certificates in Pki.
 */
using System;
using System.Linq;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using Xunit;

namespace TFielLib.Tests
{
    // J19: encodings.
    public class EncodingTests
    {
        [Fact]
        public void Base64PemHexAndTextRoundTrip()
        {
            TBase64 b64 = new TBase64();
            // PEM uses CRLF line breaks and wraps the base64 body at 64 characters, which the
            // split check below confirms for every line, header lines included.
            string pem = b64.Bin2PEM(Pki.User.Cert);
            Assert.StartsWith("-----BEGIN CERTIFICATE-----\r\n", pem);
            Assert.True(pem.Split(new[] { "\r\n" }, StringSplitOptions.None).All(line => line.Length <= 64));
            Assert.Equal(Pki.User.Cert, b64.PEM2Bin(pem));
            // PEM2Bin accepts the PEM either as a string or as its ASCII bytes.
            Assert.Equal(Pki.User.Cert, b64.PEM2Bin(Encoding.ASCII.GetBytes(pem)));

            Assert.Equal(new byte[] { 0x1a, 0x2b, 0xff }, b64.HexToBin("1a.2b.ff"));
            Assert.Equal("1a.2b.ff", b64.BinToHex(new byte[] { 0x1a, 0x2b, 0xff }));
            // The leading 2 inserts a CRLF after every two bytes, so three bytes give 01.02. then
            // a break then 03.
            Assert.Equal("01.02.\r\n03", b64.BinToHex(2, new byte[] { 1, 2, 3 }));
            Assert.Equal("", b64.BinToHex(null));

            byte[] latin = b64.StringToBytes("Peña Ávila");
            // The string is stored one byte per character: ñ becomes the single byte 241 at index
            // 2, not a two-byte UTF-8 sequence.
            Assert.Equal(241, latin[2]);
            // The first argument is a DER string tag: 0x13 (PrintableString) and 0x0c (UTF8String)
            // choose the decoding, and 0x03 (BIT STRING) drops the leading unused-bits byte,
            // leaving AB.
            Assert.Equal("Peña", b64.BytesToString(0x13, b64.StringToBytes("Peña")));
            Assert.Equal("Año", b64.BytesToString(0x0c, Encoding.UTF8.GetBytes("Año")));
            Assert.Equal("AB", b64.BytesToString(0x03, new byte[] { 0, 0x41, 0x42 }));
            Assert.Equal("", b64.BytesToString(0x13, null));

            byte[] data = Encoding.ASCII.GetBytes("contenido");
            // The second argument selects the digest: 2 gives SHA-1, 3 gives SHA-256, and 0 hashes
            // nothing and returns the data itself in base64.
            Assert.Equal(Convert.ToBase64String(SHA1.Create().ComputeHash(data)), b64.GetBase64Hash(data, 2));
            Assert.Equal(Convert.ToBase64String(SHA256.Create().ComputeHash(data)), b64.GetBase64Hash(data, 3));
            Assert.Equal(Convert.ToBase64String(data), b64.GetBase64Hash(data, 0));
        }

        [Fact]
        public void DerEncodesAndSplitsItems()
        {
            TDer der = new TDer();
            byte[] content = Enumerable.Range(0, 300).Select(i => (byte)i).ToArray();
            byte[] item = der.EncodeItem(0x04, 0, content);
            // 300 content bytes need the long length form: 0x82 says two length bytes follow, and
            // 0x012C is 300.
            Assert.Equal(new byte[] { 0x04, 0x82, 0x01, 0x2C }, item.Take(4));
            Assert.Equal(content, der.DecodeItem(item));
            // The offset argument skips that many leading content bytes.
            Assert.Equal(content.Skip(1), der.DecodeItem(item, 1));
            // Given a length instead of content, only the header is written, for content appended
            // afterwards.
            Assert.Equal(new byte[] { 0x30, 0x82, 0x01, 0x2C }, der.EncodeItem(0x30, 300L));
            // A leading byte of 0x80 would read as negative, so a 0x00 is prepended and the length
            // grows from 2 to 3.
            Assert.Equal(new byte[] { 0x02, 0x03, 0x00, 0x80, 0x01 }, der.EncodeInteger(0x02, new byte[] { 0x80, 0x01 }));

            byte[] pair = der.UnionBlocks(der.EncodeItem(0x02, 0, new byte[] { 5 }), item);
            byte[] first, rest;
            // Separate2Block splits a concatenation of DER items into the first whole item and all
            // the bytes after it.
            der.Separate2Block(pair, out first, out rest);
            Assert.Equal(new byte[] { 0x02, 0x01, 0x05 }, first);
            Assert.Equal(item, rest);
            // A truncated item, and a header announcing far more bytes than exist, both raise
            // ArgumentException instead of reading past the end.
            Assert.Throws<ArgumentException>(() => der.DecodeItem(item.Take(100).ToArray()));
            Assert.Throws<ArgumentException>(() => der.Separate2Block(new byte[] { 0x30, 0x84, 0x7f, 0xff, 0xff, 0xff, 0x00 }, out first, out rest));

            // The first byte packs the first two arcs as 40 times the first plus the second (0x2A
            // is 42, so 1.2), and bytes with the high bit set continue a base-128 arc: 86 48 gives
            // 840.
            Assert.Equal("1.2.840.113549.1.7.2", der.GetOidPublic(new byte[] { 0x2A, 0x86, 0x48, 0x86, 0xF7, 0x0D, 0x01, 0x07, 0x02 }));
            Assert.Equal("0.4.0.127.0.7", der.GetOidPublic(new byte[] { 0x04, 0x00, 0x7F, 0x00, 0x07 }));
            // Text made only of printable characters maps to PrintableString (0x13), while the @
            // in an address forces IA5String (0x16).
            Assert.Equal(0x13, der.GetKindData(Encoding.ASCII.GetBytes("Juan Perez")));
            Assert.Equal(0x16, der.GetKindData(Encoding.ASCII.GetBytes("juan@correo.mx")));
            // Reads two bytes starting at index 1, big-endian: 0x12 then 0x34.
            Assert.Equal(0x1234, der.ByteToInt(new byte[] { 0, 0x12, 0x34 }, 1, 2));
        }

        [Fact]
        public void TimeSerialOidAndPublicKey()
        {
            STime time = new STime(new DateTime(2026, 3, 4, 5, 6, 7));
            byte[] utc = time.EncodeDate();
            // EncodeDate emits a UTCTime item: a two-digit year, five more two-digit fields and a
            // Z.
            Assert.Equal("260304050607Z", Encoding.ASCII.GetString(new TDer().DecodeItem(utc)));
            STime back = new STime(utc, STime.KindDate.GMT);
            Assert.Equal("2026-03-04 05:06:07", back.EncodeDate(0));
            Assert.Equal(0, back.Compare("260304050607Z"));
            Assert.True(back.Compare("270101000000Z") < 0);
            // A malformed time string makes Compare return -10 rather than throw.
            Assert.Equal(-10, back.Compare("x"));
            byte[] generalized = new TDer().EncodeItem(0x18, 0, Encoding.ASCII.GetBytes("20251214103000Z"));
            // Extended reads a GeneralizedTime, whose year has four digits.
            Assert.Equal(new STime(2025, 12, 14, 10, 30, 0), new STime(generalized, STime.KindDate.Extended));

            TSerial serial = new TSerial("0a.ff");
            Assert.Equal(new byte[] { 0x0a, 0xff }, serial.serial);
            Assert.Equal("0a.ff", new TSerial(new byte[] { 0x0a, 0xff }).HexSerial);

            TDer der = new TDer();
            byte[] attributes = der.UnionBlocks(
                der.EncodeUnionBlocks(0x30, new byte[] { 0x06, 0x03, 0x55, 0x04, 0x03 }, der.EncodeItem(0x13, 0, Encoding.ASCII.GetBytes("Juan"))),
                der.EncodeUnionBlocks(0x30, new byte[] { 0x06, 0x03, 0x55, 0x04, 0x0A }, der.EncodeItem(0x13, 0, Encoding.ASCII.GetBytes("SAT"))));
            // GetOid scans a concatenation of SEQUENCEs of OID and value and returns the content
            // bytes of the value whose OID matches, or null when none does.
            Assert.Equal("SAT", Encoding.ASCII.GetString(TAttributes.GetOid(attributes, new byte[] { 0x06, 0x03, 0x55, 0x04, 0x0A })));
            Assert.Null(TAttributes.GetOid(attributes, new byte[] { 0x06, 0x03, 0x55, 0x04, 0x07 }));

            X509Certificate2 cert = new X509Certificate2(Pki.User.Cert);
            SPublicKey key = new SPublicKey();
            // CodedPublicKey wraps the raw RSA key into a SubjectPublicKeyInfo that must equal the
            // one TDecoCert reads from the certificate; the modulus is compared after dropping its
            // leading sign-padding zeros.
            byte[] spki = key.CodedPublicKey(cert.PublicKey.EncodedKeyValue.RawData);
            key.PublicKey = spki;
            RSAParameters rsa = ((RSA)cert.PublicKey.Key).ExportParameters(false);
            Assert.Equal(rsa.Modulus, der.DecodeItem(key.Modulus).SkipWhile(b => b == 0));
            Assert.Equal(rsa.Exponent, der.DecodeItem(key.Exponent));
            Assert.Equal(new TDecoCert(Pki.User.Cert).PublicKey.PublicKey, spki);
        }
    }
}
