/*
 * Builds PKCS#7 signatures with TPkcs7's many CreateSign, AddSign and FinishSign overloads and
 * checks each with openssl cms -verify. It then reads them back with DecodePkcs7 and its
 * accessors. Attached signatures must give the original Content back from openssl, while detached
 * ones are verified against the Document file. Helpers share a static counter that names every
 * scratch file in the Pki folder. Sign runs a file-writing overload and returns the bytes it
 * wrote, Base makes a one-signer attached PKCS#7 for the user, and Ber rewrites a PKCS#7 in
 * indefinite-length form so the reader meets BER input.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using Xunit;

namespace TFielLib.Tests
{
    // J7 to J10: create, add to, join and read PKCS#7 signatures.
    public class Pkcs7Tests
    {
        /// <summary>
        /// The accented letter makes the UTF-8 bytes differ from plain ASCII; openssl's output is
        /// compared against this same UTF-8 decoding.
        /// </summary>
        static readonly byte[] Content = Encoding.UTF8.GetBytes("Contrato de prueba: el firmante acepta los términos.\n");
        /// <summary>
        /// Written once, when the class is first used. Pki's static constructor runs first and
        /// creates the folder and the identities.
        /// </summary>
        static readonly string Document = Pki.Write("contrato.txt", Content);
        static int count;

        /// <summary>
        /// Each call takes the next number, giving names such as sig1.p7 and then sig2.out.
        /// Interlocked keeps the numbers distinct even if calls overlap on several threads.
        /// </summary>
        static string NewName(string ext = ".p7")
        {
            return Pki.Path("sig" + System.Threading.Interlocked.Increment(ref count) + ext);
        }

        /// <summary>openssl cms -verify on the PKCS#7; returns the signed content it found.</summary>
        public static string OpensslVerify(byte[] pkcs7, string detachedContent = null)
        {
            string file = NewName();
            File.WriteAllBytes(file, pkcs7);
            string output = NewName(".out");
            // -noverify skips the chain check so only the signatures count, -binary keeps the
            // bytes unchanged, and -content supplies the data of a detached signature. A failed
            // verify makes Pki.Run throw, which fails the test.
            Pki.Openssl($"cms -verify -inform DER -in {file} -binary -noverify -out {output}" + (detachedContent == null ? "" : " -content " + detachedContent));
            return File.ReadAllText(output);
        }

        /// <summary>
        /// The overload under test must return 0 and write its PKCS#7 to the fresh path it
        /// receives.
        /// </summary>
        static byte[] Sign(Func<string, int> create)
        {
            string target = NewName();
            Assert.Equal(0, create(target));
            return File.ReadAllBytes(target);
        }

        [Theory]
        [InlineData(TPkcs1.TDigest.Sha1)]
        [InlineData(TPkcs1.TDigest.Sha2)]
        public void CreateSignMakesPkcs7ThatOpensslVerifies(TPkcs1.TDigest digest)
        {
            TPkcs7 pkcs7 = new TPkcs7();
            byte[] pfx = Pki.User.Pfx;
            string pw = Pki.User.Password;
            X509Certificate2 cert = Pki.User.X509;
            // An empty TExtended for the overloads that take one. Their output must pass openssl
            // just like the overloads without it.
            TPkcs7.TExtended none = new TPkcs7.TExtended();
            byte[] hash = new TPkcs1().Digest(Content, digest);
            byte[] target = null;

            var attached = new List<byte[]>
            {
                Sign(t => pkcs7.CreateSign(Document, t, pfx, pw, "datos", "firma")),
                Sign(t => pkcs7.CreateSign(Document, t, pfx, pw, digest, "datos", "firma")),
                Sign(t => pkcs7.CreateSign(Document, t, pfx, pw, digest, "datos", "firma", none)),
                Sign(t => pkcs7.CreateSign(Document, t, cert, "datos", "firma")),
                Sign(t => pkcs7.CreateSign(Document, t, cert, digest, "datos", "firma")),
                Sign(t => pkcs7.CreateSign(Document, t, cert, digest, "datos", "firma", none)),
                pkcs7.CreateSign(Document, pfx, pw, digest, "datos", "firma"),
                pkcs7.CreateSign(Document, pfx, pw, digest, "datos", "firma", none),
                pkcs7.CreateSign(Content, pfx, pw, digest, "datos", "firma", 0),
                pkcs7.CreateSign(Content, pfx, pw, digest, "datos", "firma", 0, none),
                pkcs7.CreateSign(Content, cert, digest, "datos", "firma", 0),
                pkcs7.CreateSign(Content, cert, digest, "datos", "firma", 0, none),
            };
            // The ref overloads return 0 and put the PKCS#7 bytes in target. Each call overwrites
            // target, so its value is added to the list straight away.
            Assert.Equal(0, pkcs7.CreateSign(Document, ref target, cert, digest, "datos", "firma"));
            attached.Add(target);
            Assert.Equal(0, pkcs7.CreateSign(Document, ref target, cert, digest, "datos", "firma", none));
            attached.Add(target);
            // A signature made outside over the content itself, without signed attributes.
            byte[] raw = new TPkcs1().Signature(cert, Content, digest);
            // Wraps the ready signature and the certificate into a PKCS#7 without signing again.
            attached.Add(pkcs7.CreateSign(Content, raw, Pki.User.Cert, digest));
            string error = "";
            attached.Add(pkcs7.CreateSign(Content, raw, Pki.User.Cert, digest, ref error));
            // openssl must accept each attached signature and return exactly the signed text.
            foreach (byte[] p7 in attached)
                Assert.Equal(Encoding.UTF8.GetString(Content), OpensslVerify(p7));

            // Detached: from a digest, or with no data.
            byte[] attributes = new TPkcs7().GetVectorsDocument(hash, digest, "");
            byte[] outside = new TPkcs1().Signature(cert, attributes, digest);
            var detached = new List<byte[]>
            {
                Sign(t => pkcs7.CreateSignNoData(Document, t, cert, digest, "datos", "firma", none)),
                pkcs7.CreateSign(hash, pfx, pw, digest, "datos", "firma"),
                pkcs7.CreateSign(hash, pfx, pw, digest, "datos", "firma", none),
                pkcs7.CreateSign(hash, cert, digest, "datos", "firma"),
                pkcs7.CreateSign(hash, cert, digest, "datos", "firma", none),
                pkcs7.CreateSign((byte[])attributes.Clone(), outside, Pki.User.Cert),
                pkcs7.CreateSign((byte[])attributes.Clone(), outside, Pki.User.Cert, new byte[0]),
                pkcs7.CreateSign((byte[])attributes.Clone(), outside, Pki.User.Cert, new byte[0], none),
            };
            // Only openssl's acceptance matters here; the returned text is not checked.
            foreach (byte[] p7 in detached)
                OpensslVerify(p7, Document);
        }

        [Fact]
        public void CreateSignFailsWithoutFileOnBadInput()
        {
            TPkcs7 pkcs7 = new TPkcs7();
            string target = NewName();
            // A wrong PFX password throws instead of returning a code. A missing document gives
            // -25, and a certificate without its private key gives -24.
            Assert.ThrowsAny<CryptographicException>(() => pkcs7.CreateSign(Document, target, Pki.User.Pfx, "otra", "datos", "firma"));
            Assert.Equal(-25, pkcs7.CreateSign(Pki.Path("no-existe.txt"), target, Pki.User.Pfx, Pki.User.Password, "datos", "firma"));
            Assert.Equal(-24, pkcs7.CreateSign(Document, target, new X509Certificate2(Pki.User.Cert), "datos", "firma"));
            // None of the failures leaves a target file behind.
            Assert.False(File.Exists(target));
        }

        static byte[] Base(TPkcs1.TDigest digest = TPkcs1.TDigest.Sha2)
        {
            // One signer, the user, with the content attached; SHA-256 unless another digest is
            // given.
            return Sign(t => new TPkcs7().CreateSign(Document, t, Pki.User.Pfx, Pki.User.Password, digest, "datos", "firma"));
        }

        static void AssertTwoSigners(byte[] pkcs7)
        {
            Assert.Equal(Encoding.UTF8.GetString(Content), OpensslVerify(pkcs7));
            TPkcs7 reader = new TPkcs7();
            // Signers come back in the order they were added: the user first, then the other
            // party, each with state 0.
            TPkcs7.TPkcs7Information[] info = reader.GetInformation(reader.DecodePkcs7(pkcs7));
            Assert.Equal(2, info.Length);
            Assert.Equal(Pki.User.Cert, info[0].Certificate);
            Assert.Equal(Pki.Other.Cert, info[1].Certificate);
            Assert.All(info, i => Assert.Equal(0, i.State));
        }

        [Fact]
        public void AddSignAddsASecondSigner()
        {
            TPkcs7 pkcs7 = new TPkcs7();
            // The overloads without a digest sign with SHA-1, so they add to a SHA-1 PKCS#7.
            string first1 = Pki.Write("base1.p7", Base(TPkcs1.TDigest.Sha1));
            // SHA-256 base for the overloads that take a digest. tmp is a scratch path handed to
            // the file overloads.
            string first = Pki.Write("base.p7", Base());
            string tmp = Pki.Path("base.tmp");
            byte[] pfx = Pki.Other.Pfx;
            string pw = Pki.Other.Password;
            X509Certificate2 cert = Pki.Other.X509;
            TPkcs7.TExtended none = new TPkcs7.TExtended();
            TPkcs1.TDigest sha2 = TPkcs1.TDigest.Sha2;

            // Every overload must give a PKCS#7 that openssl accepts and that reads back as the
            // user followed by the other party.
            var results = new List<byte[]>
            {
                Sign(t => pkcs7.AddSign(first1, t, pfx, pw, "datos", "firma", tmp)),
                Sign(t => pkcs7.AddSign(first1, t, pfx, pw, "datos", "firma", tmp, none)),
                Sign(t => pkcs7.AddSign(first, t, pfx, pw, sha2, "datos", "firma", tmp)),
                Sign(t => pkcs7.AddSign(first, t, pfx, pw, sha2, "datos", "firma", tmp, none)),
                Sign(t => pkcs7.AddSign(first1, t, cert, "datos", "firma", tmp)),
                Sign(t => pkcs7.AddSign(first1, t, cert, "datos", "firma", tmp, none)),
                Sign(t => pkcs7.AddSign(first, t, cert, sha2, "datos", "firma", tmp)),
                Sign(t => pkcs7.AddSign(first, t, cert, sha2, "datos", "firma", tmp, none)),
            };
            byte[] added = null;
            // The byte overloads take the PKCS#7 in memory and fill added, which the next call
            // overwrites.
            Assert.Equal(0, pkcs7.AddSign(Base(), ref added, cert, sha2, "datos", "firma", none));
            results.Add(added);
            Assert.Equal(0, pkcs7.AddSign(Base(), ref added, pfx, pw, sha2, "datos", "firma", none));
            results.Add(added);
            foreach (byte[] p7 in results)
                AssertTwoSigners(p7);

            // Detached: a PKCS#7 made from the digest gets a second signer over the same digest.
            byte[] hash = new TPkcs1().Digest(Content, sha2);
            byte[] single = pkcs7.CreateSign(hash, Pki.User.X509, sha2, "datos", "firma");
            // The second signer is added over the same hash, so the result stays detached and is
            // verified against the document.
            OpensslVerify(pkcs7.AddSign(single, hash, cert, sha2, "datos", "firma"), Document);
            OpensslVerify(pkcs7.AddSign(single, hash, cert, sha2, "datos", "firma", none), Document);

            // A missing PKCS#7 file gives -1. A file that is not a PKCS#7 gives some nonzero code.
            Assert.Equal(-1, pkcs7.AddSign(Pki.Path("no-existe.p7"), NewName(), cert, "datos", "firma", tmp));
            Assert.NotEqual(0, pkcs7.AddSign(Document, NewName(), cert, "datos", "firma", tmp));
        }

        [Fact]
        public void FinishSignJoinsSignaturesMadeApart()
        {
            TPkcs7 pkcs7 = new TPkcs7();
            TPkcs1.TDigest sha2 = TPkcs1.TDigest.Sha2;
            byte[] hash = new TPkcs1().Digest(Content, sha2);
            // Two detached signatures over the same SHA-256 hash, one from each party, made
            // independently of each other.
            ArrayList parts = new ArrayList
            {
                pkcs7.CreateSign(hash, Pki.User.Pfx, Pki.User.Password, sha2, "datos", "firma"),
                pkcs7.CreateSign(hash, Pki.Other.X509, sha2, "datos", "firma"),
            };

            // Joined with the content, in memory or from the document file, the result carries
            // both signers and the attached text.
            AssertTwoSigners(pkcs7.FinishSign(Content, parts));
            AssertTwoSigners(Sign(t => pkcs7.FinishSign(Document, parts, t)));
            AssertTwoSigners(Sign(t => pkcs7.FinishSign(Document, parts, t, true)));
            AssertTwoSigners(Sign(t => pkcs7.FinishSignRespaldo(Document, parts, t)));
            // Without content the joined PKCS#7 stays detached, and both signers are still found.
            byte[] detached = pkcs7.FinishSign(parts);
            OpensslVerify(detached, Document);
            Assert.Equal(2, pkcs7.GetSigners(pkcs7.DecodePkcs7(detached)).Count);

            byte[] other = Encoding.UTF8.GetBytes("otro documento");
            // Content whose digest does not match the signatures gives null in memory and -101
            // from the file overload.
            Assert.Null(pkcs7.FinishSign(other, parts));
            Assert.Equal(-101, pkcs7.FinishSign(Pki.Write("otro.txt", other), parts, NewName()));

            // The signed attributes of a document, made apart and read back.
            byte[] vectors = pkcs7.GetVectorsDocument(Document, sha2, "261214101500Z");
            Assert.Equal(vectors, pkcs7.GetVectorsDocument(hash, sha2, "261214101500Z"));
            byte[] digest = null;
            string time = "";
            // DecodeVectorsDocument pulls the message digest and the signing time back out of the
            // attributes.
            pkcs7.DecodeVectorsDocument(vectors, ref digest, ref time);
            Assert.Equal(hash, new TDer().DecodeItem(digest)); // still with its DER header
            Assert.Equal("261214101500Z", time);
        }

        /// <summary>
        /// The PKCS#7 rewritten with its content info in indefinite-length form around the primitive
        /// OCTET STRING, and with a block put before the signer infos.
        /// </summary>
        static byte[] Ber(byte[] pkcs7, byte[] block)
        {
            TDer der = new TDer();
            byte[] oid, signedData, version, algorithms, contentInfo, certificates, signers, type, content;
            // Strips the outer SEQUENCE and splits the content type OID from the [0] that holds
            // SignedData.
            der.Separate2Block(der.DecodeItem(pkcs7), out oid, out signedData);
            // Strips that [0] and the SignedData SEQUENCE, then takes the version. Each later
            // split takes the next element and keeps the rest.
            der.Separate2Block(der.DecodeItem(der.DecodeItem(signedData)), out version, out signedData);
            der.Separate2Block(signedData, out algorithms, out signedData);
            der.Separate2Block(signedData, out contentInfo, out signedData);
            // Whatever follows the certificates is treated as the signer infos.
            der.Separate2Block(signedData, out certificates, out signers);
            // Splits the content info into its type and its [0] wrapper.
            der.Separate2Block(der.DecodeItem(contentInfo), out type, out content);
            // Rebuilds the content info with indefinite-length SEQUENCE and [0] headers around the
            // unchanged OCTET STRING. The four zero bytes are the two end-of-contents markers
            // those two headers need.
            contentInfo = new byte[] { 0x30, 0x80 }.Concat(type).Concat(new byte[] { 0xA0, 0x80 }).Concat(der.DecodeItem(content)).Concat(new byte[4]).ToArray();
            // The block goes between the certificates and the signer infos, and SignedData gets a
            // new definite length that covers the longer content info.
            signedData = der.EncodeItem(0x30, 0, version.Concat(algorithms).Concat(contentInfo).Concat(certificates).Concat(block).Concat(signers).ToArray());
            // Wrapped again in the [0] and the outer SEQUENCE with the original OID.
            return der.EncodeUnionBlocks(0x30, oid, der.EncodeItem(0xA0, 0, signedData));
        }

        /// <summary>
        /// Decodes a PKCS#7 file and writes its content to a fresh file. It then checks the
        /// content, the first signer (the user, with state 0) and the number of OCSP responses
        /// found.
        /// </summary>
        static void AssertFileReads(string file, byte[] content, int ocsps)
        {
            TPkcs7 pkcs7 = new TPkcs7();
            string extracted = NewName(".txt");
            TPkcs7.TPkcs7V3Descript descript = pkcs7.DecodePkcs7(file, extracted);
            Assert.Equal(0, descript.State);
            Assert.Equal(content, File.ReadAllBytes(extracted));
            TPkcs7.TPkcs7Information signer = pkcs7.GetInformation(descript)[0];
            Assert.Equal(Pki.User.Cert, signer.Certificate);
            Assert.Equal(0, signer.State);
            Assert.Equal(ocsps, pkcs7.GetOcsps(descript).Count);
        }

        [Fact]
        public void DecodePkcs7FileReadsLongAndIndefiniteLengths()
        {
            // Content of exactly 128 bytes: its OCTET STRING has the long-form length 81 80.
            byte[] content = Enumerable.Repeat((byte)'a', 128).ToArray();
            string document = Pki.Write("doc128.txt", content);
            string signed = NewName();
            // SHA-256 signature over the 128-byte document, written to a file so that the file
            // reader is exercised.
            Assert.Equal(0, new TPkcs7().CreateSign(document, signed, Pki.User.Pfx, Pki.User.Password, TPkcs1.TDigest.Sha2, "datos", "firma"));
            AssertFileReads(signed, content, 0);

            // BER: an indefinite content info, and an indefinite OCSP block of two responses.
            byte[] ocsps = { 0xA1, 0x80, 0x30, 0x03, 0x02, 0x01, 0x00, 0x30, 0x03, 0x02, 0x01, 0x01, 0x00, 0x00 };
            // GetOcsps must count both responses in the inserted block.
            AssertFileReads(Pki.Write("ber.p7", Ber(Base(), ocsps)), Content, 2);
        }

        [Fact]
        public void DecodePkcs7ReadsEachSigner()
        {
            TPkcs7 pkcs7 = new TPkcs7();
            // Two seconds of slack on each side, since signing times have one-second resolution.
            DateTime before = DateTime.UtcNow.AddSeconds(-2);
            string twoSigners = NewName();
            string first = Pki.Write("lectura.p7", Base(TPkcs1.TDigest.Sha1));
            // The second signer also uses SHA-1, so both signers carry the same digest checked
            // below.
            Assert.Equal(0, pkcs7.AddSign(first, twoSigners, Pki.Other.Pfx, Pki.Other.Password, TPkcs1.TDigest.Sha1, "datos", "firma", Pki.Path("lectura.tmp")));
            byte[] bytes = File.ReadAllBytes(twoSigners);

            string extracted = NewName(".txt");
            // The file decoder also writes the content out. The two byte decoders below, with and
            // without returning the content, must give the same results.
            TPkcs7.TPkcs7V3Descript fromFile = pkcs7.DecodePkcs7(twoSigners, extracted);
            Assert.Equal(0, fromFile.State);
            Assert.Equal(Content, File.ReadAllBytes(extracted));
            byte[] information = null;
            TPkcs7.TPkcs7V3Descript withInformation = pkcs7.DecodePkcs7(bytes, ref information);
            Assert.Equal(Content, information);

            foreach (TPkcs7.TPkcs7V3Descript descript in new[] { fromFile, pkcs7.DecodePkcs7(bytes), withInformation })
            {
                TPkcs7.TPkcs7Information[] info = pkcs7.GetInformation(descript);
                Assert.Equal(new[] { Pki.User.Cert, Pki.Other.Cert }, new[] { info[0].Certificate, info[1].Certificate });
                foreach (TPkcs7.TPkcs7Information signer in info)
                {
                    Assert.Equal(0, signer.State);
                    Assert.Equal(SHA1.Create().ComputeHash(Content), signer.Digest);
                    // Signing times are UTC strings of the form yyMMddHHmmssZ.
                    DateTime signed = DateTime.ParseExact(signer.DateTime, "yyMMddHHmmssZ", null, System.Globalization.DateTimeStyles.AdjustToUniversal);
                    Assert.InRange(signed, before, DateTime.UtcNow.AddSeconds(2));
                }
                Assert.Equal(2, pkcs7.GetSigners(descript).Count);
                // The signer list and the signature list each have one entry per signer. A plain
                // signature holds no OCSP responses.
                Assert.Equal(2, pkcs7.GetSigns(descript).Count);
                Assert.Empty(pkcs7.GetOcsps(descript));
                Assert.Equal(info[1].DateTime, pkcs7.GetTimes(descript)[1]);
            }
            // DecodeSinglePkcs7 reads a one-signer PKCS#7 the same way.
            Assert.Equal(Pki.User.Cert, pkcs7.GetInformation(pkcs7.DecodeSinglePkcs7(Base()))[0].Certificate);

            // A changed signature is seen as such.
            byte[] broken = (byte[])bytes.Clone();
            // The byte ten from the end is expected to fall inside the second signer's info, so
            // that signer must report a nonzero state.
            broken[broken.Length - 10] ^= 1;
            Assert.NotEqual(0, pkcs7.GetInformation(pkcs7.DecodePkcs7(broken))[1].State);

            // A text file and bare certificate bytes are not PKCS#7, and give a nonzero state
            // rather than an exception.
            Assert.NotEqual(0, pkcs7.DecodePkcs7(Document, "").State);
            Assert.NotEqual(0, pkcs7.DecodePkcs7(Pki.User.Cert).State);
            Assert.NotEqual(0, pkcs7.DecodeSinglePkcs7(Pki.User.Cert).State);
        }
    }
}
