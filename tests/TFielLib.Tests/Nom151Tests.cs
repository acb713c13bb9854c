/*
 * Checks the structures TNom151 produces: partials built from single files, expedients that bundle
 * file digests with SFisico or SMoral data and a signature, and constances that wrap an expedient
 * with a time stamp from the local server. Signing uses the signer picked by serial through
 * StoreTests.Signer or, on the compendium path, a TPkcs1 signature that CreateExpedient joins to
 * the compendium. Each decode is checked with the right certificate for state 0 and with another
 * certificate for a nonzero state.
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
    // J16: NOM-151 partials, expedients and constances.
    [Collection("Hosts")]
    public class Nom151Tests
    {
        readonly Hosts hosts;
        /// <summary>
        /// Two files written once: a short PDF header text and 255 zero bytes, so the content sizes
        /// differ.
        /// </summary>
        static readonly string[] Files = { Pki.Write("contrato.pdf", Encoding.ASCII.GetBytes("%PDF-1.4 contrato")), Pki.Write("anexo.bin", new byte[255]) };

        public Nom151Tests(Hosts hosts)
        {
            this.hosts = hosts;
        }

        /// <summary>
        /// Fills both the person's and the representative's fields, so that a decode can check
        /// every one.
        /// </summary>
        static TNom151.SFisico Fisico()
        {
            return new TNom151.SFisico
            {
                Nombre = "Juan", Paterno = "Perez", Materno = "Gomez", TipoId = TNom151.NOMCurp, DescripcionId = "PEPJ800101HDFRRN09",
                RepresentanteNombre = "Ana", RepresentantePaterno = "Ruiz", RepresentanteMaterno = "Diaz", RepresentanteTipoId = TNom151.NOMIFE, RepresentanteDescripcionId = "IFE123",
            };
        }

        static TNom151.SMoral Moral()
        {
            // NoCertificado starts empty; after store signing the decoded value is the signer
            // certificate's serial.
            return new TNom151.SMoral { RazonSocial = "Pruebas SA de CV", TipoId = TNom151.NOMCedulaFiscal, DescripcionId = "PSA010101AB1", NoCertificado = "" };
        }

        [Fact]
        public void PartialHoldsNameKindAndContent()
        {
            TNom151 nom = new TNom151();
            foreach (string file in Files)
            {
                string partial = file + ".parcial";
                Assert.Equal(0, nom.CreateParcial(file, partial));
                string parsed = Pki.Openssl($"asn1parse -inform DER -in {partial} -i");
                // The partial holds the file's name without its directory as a UTF8String.
                Assert.Contains("UTF8STRING        :" + Path.GetFileName(file), parsed);
                Assert.Contains("OBJECT", parsed);
                // The bit string holds the unused-bits byte and the whole content, whatever its size.
                Assert.Matches(@"l=\s*" + (new FileInfo(file).Length + 1) + @" prim:\s+BIT STRING", parsed);
                byte[] all = File.ReadAllBytes(partial);
                // The file content ends the partial, so its last bytes equal the file.
                Assert.Equal(File.ReadAllBytes(file), all.Skip(all.Length - (int)new FileInfo(file).Length));
            }
        }

        [Fact]
        public void ExpedientsAreSignedAndReadBack()
        {
            TNom151 nom = new TNom151();
            X509Certificate2 cert = new X509Certificate2(StoreTests.Signer.Cert);

            // The signer is picked by its serial, and decoding succeeds with the matching
            // certificate.
            byte[] fisico = nom.CreateExpedientFisico("Expediente Juan", Files, Fisico(), StoreTests.Signer.CnSerie);
            TNom151.SExpedient read = nom.DecodeExpedient(fisico, StoreTests.Signer.Cert);
            Assert.Equal(0, read.State);
            Assert.Equal("Expediente Juan", read.NameExpedient);
            Assert.Equal(new[] { "contrato.pdf", "anexo.bin" }, read.Index.Select(i => i.FileName));
            // Each index entry holds the base64 SHA-256 digest of its file, with SHA2 as the
            // digest kind.
            Assert.Equal(Convert.ToBase64String(SHA256.Create().ComputeHash(new byte[255])), read.Index[1].Digest);
            Assert.Equal("SHA2", read.Index[1].KindDigest);
            // NoCertificado in the decoded data is the signer certificate's serial as
            // X509Certificate2 prints it.
            Assert.Equal(new[] { "Juan", "Perez", "Gomez", "PEPJ800101HDFRRN09", cert.GetSerialNumberString() },
                new[] { read.Fisico.Nombre, read.Fisico.Paterno, read.Fisico.Materno, read.Fisico.DescripcionId, read.Fisico.NoCertificado });
            Assert.Equal(TNom151.NOMCurp, read.Fisico.TipoId);
            Assert.Equal(new[] { "Ana", "Ruiz", "Diaz", "IFE123" },
                new[] { read.Fisico.RepresentanteNombre, read.Fisico.RepresentantePaterno, read.Fisico.RepresentanteMaterno, read.Fisico.RepresentanteDescripcionId });
            // Another party's certificate does not verify it, giving a nonzero state.
            Assert.NotEqual(0, nom.DecodeExpedient(fisico, Pki.Other.Cert).State);

            byte[] moral = nom.CreateExpedientMoral("Expediente SA", Files, Moral(), StoreTests.Signer.CnSerie);
            TNom151.SExpedient readMoral = nom.DecodeExpedient(moral, StoreTests.Signer.Cert);
            Assert.Equal(0, readMoral.State);
            Assert.Equal("Pruebas SA de CV", readMoral.Moral.RazonSocial);
            Assert.Equal(TNom151.NOMCedulaFiscal, readMoral.Moral.TipoId);
            Assert.Equal(cert.GetSerialNumberString(), readMoral.Moral.NoCertificado);

            // The compendium signed apart, with TPkcs1.
            TNom151.SFisico apart = Fisico();
            // Here the caller sets NoCertificado, since no store signer fills it in.
            apart.NoCertificado = "1A2B3C";
            // The compendium is the unsigned part; a TPkcs1 signature over it is joined by
            // CreateExpedient, and the result decodes like a store-signed expedient.
            foreach (byte[] compendio in new[] { nom.CreateCompendioFisico("Apartado", Files, apart), nom.CreateCompendioMoral("Apartado", Files, Moral()) })
            {
                byte[] expedient = nom.CreateExpedient(compendio, new TPkcs1().Signature(Pki.User.X509, compendio, TPkcs1.TDigest.Sha2));
                TNom151.SExpedient decoded = nom.DecodeExpedient(expedient, Pki.User.Cert);
                Assert.Equal(0, decoded.State);
                Assert.Equal("Apartado", decoded.NameExpedient);
                Assert.Equal(2, decoded.Index.Length);
            }
        }

        [Fact]
        public void ConstanceCarriesATimeStamp()
        {
            TNom151 nom = new TNom151();
            byte[] expedient = nom.CreateExpedientFisico("Expediente Juan", Files, Fisico(), StoreTests.Signer.CnSerie);
            // The constance wraps the expedient, the SMoral data and a time stamp fetched from the
            // server.
            byte[] constance = nom.CreateConstance("Constancia 1", expedient, Moral(), hosts.Url("/tsa"), StoreTests.Signer.CnSerie);

            TNom151.SConstance read = nom.DecodeConstance(constance, StoreTests.Signer.Cert);
            Assert.Equal(0, read.State);
            Assert.Equal("Constancia 1", read.NameConstane);
            Assert.Equal(expedient, read.Expedient);
            Assert.Equal("Pruebas SA de CV", read.Moral.RazonSocial);
            byte[] token = null, digest = null, time = null;
            // The stored time stamp is a full response, and its token must hold the SHA-1 of the
            // expedient bytes.
            Assert.Equal(0, new TTimeStamping().TimeStampingResponse(read.TimeStamping, ref token));
            new TTimeStamping().DecodeTimeStampingToken(token, ref digest, ref time);
            Assert.Equal(SHA1.Create().ComputeHash(expedient), digest);
            Assert.NotEqual(0, nom.DecodeConstance(constance, Pki.Other.Cert).State);
        }
    }
}
