using System;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using System.IO;

namespace TFielLib
{
	public partial class TPkcs7
	{
		// Añade una firma
		public int AddSign(string filePkcs7Name, string fileTargetName, byte[] pfx, string password, TPkcs1.TDigest digest,
			string data, string signedData, string fileTmp, TExtended extended)
		{
			// Damos lectura al contenido del Pkcs#7 y lo descomponemos
			TPkcs7V3Descript pkcs7 = DecodePkcs7(filePkcs7Name, fileTmp);
			// After DecodePkcs7 the file at fileTmp is treated as the embedded document content:
			// it is hashed below and later copied byte for byte into the output. Any nonzero State
			// ends the method and is returned as its error code.
			if (pkcs7.State != 0)
				return pkcs7.State;
			// Obtenemos la firma
			X509Certificate2 x509Cer = new X509Certificate2(pfx, password);
			if (x509Cer == null)
				return (int)ETFiel.Criptográfico;
			TPkcs1 pkcs1 = new TPkcs1();
			// Obtenemos el Digest del documento
			byte[] documentDigest = pkcs1.Digest(fileTmp, digest);
			// Obtenemos los Atributos Firmados y
			// generamos la firma de los Atributos con la firma en x509Cer
			byte[] signedAttributes = AuthenticatedAttributes(GetDateZ(), documentDigest, data, signedData);
			signedAttributes[0] = 0x31;
			// A null signature is reported as FirmaConClaveIncorrecta; no output file has been
			// opened yet, so nothing is left half written.
			byte[] signature = pkcs1.Signature(x509Cer, signedAttributes, digest);
			if (signature == null)
			    return (int)ETFiel.FirmaConClaveIncorrecta;

			// IssuerBin and Serie of the signer's own certificate identify it in the new
			// SignerInfo, and Serie also selects the OCSP data GetOcspExt takes from extended.
			TX509.CertificateProperties certificateProperties = new TX509().DecodeCertificate(x509Cer.RawData);
			byte[] extendedValues = GetOcspExt(certificateProperties.Serie, extended);
			if (extendedValues == null)
			    return (int)ETFiel.FaltanExtensionesOcsp;
			TDer der = new TDer();
			// Called with tag 0xA0, the decoded certificate blocks and the signer's raw
			// certificate; the result is written as the certificates block, and its full length
			// enters every enclosing length sum.
			byte[] certificates = der.EncodeUnionBlocks(0xA0, pkcs7.Certificates, x509Cer.RawData);
			byte[] bufferToWrite = der.EncodeUnionBlocks(0xA1, pkcs7.Ocsps, (extendedValues.Length == 0) ? null : extendedValues);
			signedAttributes[0] = 0xA0;
			// Wraps the raw signature in an OCTET STRING (tag 0x04) before SignerInfo places it.
			signature = der.EncodeItem(0x04, 0, signature);
			byte[] signerInfo = SignerInfo(certificateProperties.IssuerBin, certificateProperties.Serie,
				digest, signedAttributes, signature, extended);
			// The new SignerInfo joins the decoded ones under tag 0x31; this SET is the last block
			// written.
			byte[] signerInfos = der.EncodeUnionBlocks(0x31, pkcs7.SignerInfos, signerInfo);

			// Comenzamos a escribir la salida
			long fileLength = 0;
			FileStream fsTmp = null;
			try
			{
				// The intermediate file is opened before any header is built because its size,
				// fileLength, enters every length below. If it cannot be opened, the method
				// returns FicheroIntermedioInaccesible before the target file is created.
				fsTmp = new FileStream(fileTmp, FileMode.Open, FileAccess.Read);
				fileLength = fsTmp.Length;
			}
			catch
			{
				// No se pudo acceder al fichero intermedio
				return (int)ETFiel.FicheroIntermedioInaccesible;
			}
			// With two arguments EncodeItem yields only the tag-and-length header, because the
			// content is streamed from fsTmp later; hence octetString.Length + fileLength is the
			// size of the whole item. For a 1000-byte document a DER header is 0x04 0x82 0x03
			// 0xE8, so documentC0A0 wraps 4 + 1000 = 1004 bytes.
			byte[] octetString = der.EncodeItem(0x04, fileLength);
			byte[] documentC0A0 = der.EncodeItem(0xA0, octetString.Length + fileLength);
			// Headers are built from the inside out: each outer length is the sum of every header,
			// fixed field (Data, Version, SignedData) and content it encloses. Any term added to
			// or removed from one sum must change in all the enclosing sums, and the write order
			// below must match.
			byte[] documentSequence = der.EncodeItem(0x30,
				Data.Length + documentC0A0.Length + octetString.Length + fileLength);
			// The SET of digest algorithms, holding the identifier that GetKindDigest returns for
			// the chosen digest.
			byte[] digestData = der.EncodeItem(0x31, 0, GetKindDigest(digest));
			int bufferToWriteLength = (bufferToWrite == null) ? 0 : bufferToWrite.Length;
			// signedDataSeq encloses version, digest algorithms, the encapsulated content,
			// certificates, the optional OCSP block and the signer infos.
			byte[] signedDataSeq = der.EncodeItem(0x30, 
				 Version.Length + digestData.Length + documentSequence.Length + Data.Length
				 + documentC0A0.Length + octetString.Length + fileLength
				 + certificates.Length + bufferToWriteLength + signerInfos.Length);
			// The [0] wrapper repeats the signedDataSeq sum and adds the signedDataSeq header
			// itself.
			byte[] contentDataSeq = der.EncodeItem(0xA0, 
				signedDataSeq.Length + Version.Length + digestData.Length + documentSequence.Length + Data.Length
				 + documentC0A0.Length + octetString.Length + fileLength
				 + certificates.Length + bufferToWriteLength + signerInfos.Length);
			// The outermost SEQUENCE header; its length adds the SignedData field and the
			// contentDataSeq header to everything inside.
			byte[] buffer = der.EncodeItem(0x30,
				SignedData.Length + contentDataSeq.Length + signedDataSeq.Length + Version.Length + digestData.Length + documentSequence.Length + Data.Length
				 + documentC0A0.Length + octetString.Length + fileLength
				 + certificates.Length + bufferToWriteLength + signerInfos.Length);

			int error;
			FileStream fsTarget = null;
			try
			{
				// FileMode.Create replaces an existing target. Writes follow the order of the
				// length sums: outer headers, fixed fields and inner headers, the content, then
				// certificates, the OCSP block and the signer infos.
				fsTarget = new FileStream(fileTargetName, FileMode.Create, FileAccess.Write);
				fsTarget.Write(buffer, 0, buffer.Length);
				fsTarget.Write(SignedData, 0, SignedData.Length);
				fsTarget.Write(contentDataSeq, 0, contentDataSeq.Length);
				fsTarget.Write(signedDataSeq, 0, signedDataSeq.Length);
				fsTarget.Write(Version, 0, Version.Length);
				fsTarget.Write(digestData, 0, digestData.Length);
				fsTarget.Write(documentSequence, 0, documentSequence.Length);
				fsTarget.Write(Data, 0, Data.Length);
				fsTarget.Write(documentC0A0, 0, documentC0A0.Length);
				fsTarget.Write(octetString, 0, octetString.Length);

				// Copies the content in 9000-byte chunks instead of loading it whole. The loop
				// stops after the first read shorter than the buffer. If fileLength is an exact
				// multiple, e.g. 18000, the third read returns 0, nothing is written and the loop
				// ends.
				byte[] longStreamBuffer = new byte[9000];
				int lIdx = 0;
				do
				{
					lIdx = fsTmp.Read(longStreamBuffer, 0, longStreamBuffer.Length);
					if (lIdx > 0)
						fsTarget.Write(longStreamBuffer, 0, lIdx);
				} while (lIdx >= longStreamBuffer.Length);

				// The trailing blocks come after the content, in the same order in which their
				// lengths were summed.
				fsTarget.Write(certificates, 0, certificates.Length);
				if (bufferToWrite != null)
					fsTarget.Write(bufferToWrite, 0, bufferToWrite.Length);
				fsTarget.Write(signerInfos, 0, signerInfos.Length);
				// 0 means success. Any exception while creating or writing the target becomes
				// AccesoDenegado, and what was already written stays in the target file.
				error = 0;
			}
			catch
			{
				// No se pudo acceder al fichero destino
				error = (int)ETFiel.AccesoDenegado;
			}
			// Both streams are closed after success and after a write failure. The empty catches
			// also absorb the case where fsTarget is still null because the target could not be
			// created.
			try { fsTmp.Close(); }
			catch { }
			try { fsTarget.Close(); }
			catch { }
			return error;
		}

		// Añade una firma
		public int AddSign(string filePkcs7Name, string fileTargetName, X509Certificate2 context, string data, 
			string signedData, string fileTmp)
		{
			// This overload always signs with SHA-1 and adds no OCSP data, so its sums and writes
			// have no bufferToWrite term.
			const TPkcs1.TDigest Digest = TPkcs1.TDigest.Sha1;
			// Damos lectura al contenido del Pkcs#7 y lo descomponemos
			TPkcs7V3Descript pkcs7 = DecodePkcs7(filePkcs7Name, fileTmp);
			// Any State other than ETFiel.Correcto is returned unchanged.
			if (pkcs7.State != (int)ETFiel.Correcto)
				return pkcs7.State;

			// Obtenemos el Digest del documento
			TPkcs1 pkcs1 = new TPkcs1();
			// The SHA-1 digest of the content file goes into the signed attributes; the signature
			// itself is computed over those attributes.
			byte[] documentDigest = pkcs1.Digest(fileTmp, Digest);
			// Obtenemos los Atributos Firmados y
			// generamos la firma de los Atributos con la firma en Context
			byte[] signedAttributes = AuthenticatedAttributes(GetDateZ(), documentDigest, data, signedData);
			signedAttributes[0] = 0x31;
			byte[] signature = pkcs1.Signature(context, signedAttributes, Digest);
			// A null signature ends the method before any file is opened.
			if (signature == null)
			    return (int)ETFiel.FirmaConClaveIncorrecta;
			TDer der = new TDer();
 
			// Seleccionamos pertinentemente los origenes de información
			TX509.CertificateProperties certificateProperties = new TX509().DecodeCertificate(context.RawData);
			signedAttributes[0] = 0xA0;
			// The existing certificate blocks are combined with context.RawData under tag 0xA0, as
			// in the other overloads.
			byte[] certificates = der.EncodeUnionBlocks(0xA0, pkcs7.Certificates, context.RawData);
			signature = der.EncodeItem(0x04, 0, signature);
			// SignerInfo is called without an extended argument here, unlike the overloads that
			// add OCSP data.
			byte[] signerInfo = SignerInfo(certificateProperties.IssuerBin, certificateProperties.Serie, Digest, signedAttributes, signature);
			byte[] signerInfos = der.EncodeUnionBlocks(0x31, pkcs7.SignerInfos, signerInfo);

			// Comenzamos a escribir la salida
			long fileLength = 0;
			FileStream fsTmp = null;
			try
			{
				// The intermediate file must be readable both for its length and for the copy
				// below; it stays open until the end of the method.
				fsTmp = new FileStream(fileTmp, FileMode.Open, FileAccess.Read);
				fileLength = fsTmp.Length;
			}
			catch
			{
				// No se pudo acceder al fichero intermedio
				return (int)ETFiel.FicheroIntermedioInaccesible;
			}
			// Header only, as in the first overload; the fileLength bytes themselves follow it in
			// the output.
			byte[] octetString = der.EncodeItem(0x04, fileLength);
			byte[] documentC0A0 = der.EncodeItem(0xA0, octetString.Length + fileLength);
			byte[] documentSequence = der.EncodeItem(0x30, Data.Length +
				documentC0A0.Length + octetString.Length + fileLength);
			byte[] digestData = der.EncodeItem(0x31, 0, GetKindDigest(Digest));
			// The sums here have no OCSP term; every term still has to match one write in the
			// block below.
			byte[] signedDataSeq = der.EncodeItem(0x30, Version.Length +
				 digestData.Length + documentSequence.Length + Data.Length +
				documentC0A0.Length + octetString.Length + fileLength +
				certificates.Length + signerInfos.Length);
			byte[] contentDataSeq = der.EncodeItem(0xA0, signedDataSeq.Length + Version.Length +
				 digestData.Length + documentSequence.Length + Data.Length +
				documentC0A0.Length + octetString.Length + fileLength +
				certificates.Length + signerInfos.Length);
			byte[] buffer = der.EncodeItem(0x30, SignedData.Length + contentDataSeq.Length + signedDataSeq.Length + 
				Version.Length + digestData.Length + documentSequence.Length + Data.Length +
				documentC0A0.Length + octetString.Length + fileLength +
				certificates.Length + signerInfos.Length);

			int error;
			FileStream fsTarget = null;
			try
			{
				fsTarget = new FileStream(fileTargetName, FileMode.Create, FileAccess.Write);
				fsTarget.Write(buffer, 0, buffer.Length);
				fsTarget.Write(SignedData, 0, SignedData.Length);
				fsTarget.Write(contentDataSeq, 0, contentDataSeq.Length);
				fsTarget.Write(signedDataSeq, 0, signedDataSeq.Length);
				fsTarget.Write(Version, 0, Version.Length);
				fsTarget.Write(digestData, 0, digestData.Length);
				fsTarget.Write(documentSequence, 0, documentSequence.Length);
				fsTarget.Write(Data, 0, Data.Length);
				fsTarget.Write(documentC0A0, 0, documentC0A0.Length);
				fsTarget.Write(octetString, 0, octetString.Length);

				// The same chunked copy: it ends after the first read that returns fewer than 9000
				// bytes.
				byte[] longStreamBuffer = new byte[9000];
				int lIdx = 0;
				do
				{
					lIdx = fsTmp.Read(longStreamBuffer, 0, longStreamBuffer.Length);
					if (lIdx > 0)
						fsTarget.Write(longStreamBuffer, 0, lIdx);
				} while (lIdx >= longStreamBuffer.Length);

				fsTarget.Write(certificates, 0, certificates.Length);
				// signerInfos directly follows certificates because this overload writes no OCSP
				// block.
				fsTarget.Write(signerInfos, 0, signerInfos.Length);
				error = 0;
			}
			catch
			{
				// No se pudo acceder al fichero destino
				error = (int)ETFiel.AccesoDenegado;
			}
			// Closing is attempted in every path that got this far, including when the target was
			// never created.
			try { fsTmp.Close(); }
			catch { }
			try { fsTarget.Close(); }
			catch { }
			return error;
		}

		// Añade una firma
		public int AddSign(string filePkcs7Name, string fileTargetName, X509Certificate2 context, string data, 
			string signedData, string fileTmp, TExtended extended)
		{
			// SHA-1 is fixed here as well, but this overload takes OCSP data from extended and so
			// includes the bufferToWrite term.
			const TPkcs1.TDigest Digest = TPkcs1.TDigest.Sha1;
			// Damos lectura al contenido del Pkcs#7 y lo descomponemos
			TPkcs7V3Descript pkcs7 = DecodePkcs7(filePkcs7Name, fileTmp);
			if (pkcs7.State != (int)ETFiel.Correcto)
				return pkcs7.State;

			// Obtenemos el Digest del documento
			TPkcs1 pkcs1 = new TPkcs1();
			// The digest is taken of the content that DecodePkcs7 left at fileTmp.
			byte[] documentDigest = pkcs1.Digest(fileTmp, Digest);
			// Obtenemos los Atributos Firmados y
			// generamos la firma de los Atributos con la firma en Context
			byte[] signedAttributes = AuthenticatedAttributes(GetDateZ(), documentDigest, data, signedData);
			signedAttributes[0] = 0x31;
			byte[] signature = pkcs1.Signature(context, signedAttributes, Digest);
			if (signature == null)
			    return (int)ETFiel.FirmaConClaveIncorrecta;

			TX509.CertificateProperties certificateProperties = new TX509().DecodeCertificate(context.RawData);
			// Serie picks the OCSP entry for this certificate; null stops the method with
			// FaltanExtensionesOcsp before any file is touched.
			byte[] extendedValues = GetOcspExt(certificateProperties.Serie, extended);
			if (extendedValues == null)
			    return (int)ETFiel.FaltanExtensionesOcsp;
			TDer der = new TDer();
			byte[] certificates = der.EncodeUnionBlocks(0xA0, pkcs7.Certificates, context.RawData);
			// An empty extendedValues becomes null, so only the decoded OCSP blocks are combined.
			byte[] bufferToWrite = der.EncodeUnionBlocks(0xA1, pkcs7.Ocsps, (extendedValues.Length == 0)? null : extendedValues);
			signedAttributes[0] = 0xA0;
			signature = der.EncodeItem(0x04, 0, signature);
			byte[] signerInfo = SignerInfo(certificateProperties.IssuerBin, certificateProperties.Serie,
				Digest, signedAttributes, signature, extended);
			byte[] signerInfos = der.EncodeUnionBlocks(0x31, pkcs7.SignerInfos, signerInfo);

			// Comenzamos a escribir la salida
			long fileLength = 0;
			FileStream fsTmp = null;
			try
			{
				fsTmp = new FileStream(fileTmp, FileMode.Open, FileAccess.Read);
				fileLength = fsTmp.Length;
			}
			catch
			{
				// No se pudo acceder al fichero intermedio
				return (int)ETFiel.FicheroIntermedioInaccesible;
			}
			byte[] octetString = der.EncodeItem(0x04, fileLength);
			byte[] documentC0A0 = der.EncodeItem(0xA0, octetString.Length + fileLength);
			byte[] documentSequence = der.EncodeItem(0x30, Data.Length +
				documentC0A0.Length + octetString.Length + fileLength);
			byte[] digestData = der.EncodeItem(0x31, 0, GetKindDigest(Digest));
			int bufferToWriteLength = (bufferToWrite == null) ? 0 : bufferToWrite.Length;
			byte[] signedDataSeq = der.EncodeItem(0x30, 
				 Version.Length + digestData.Length + documentSequence.Length + Data.Length
				 + documentC0A0.Length + octetString.Length + fileLength
				 + certificates.Length + bufferToWriteLength + signerInfos.Length);
			byte[] contentDataSeq = der.EncodeItem(0xA0, 
				 signedDataSeq.Length + Version.Length + digestData.Length + documentSequence.Length + Data.Length
				 + documentC0A0.Length + octetString.Length + fileLength
				 + certificates.Length + bufferToWriteLength + signerInfos.Length);
			byte[] buffer = der.EncodeItem(0x30,
				SignedData.Length + contentDataSeq.Length + signedDataSeq.Length + Version.Length + digestData.Length + documentSequence.Length + Data.Length
				 + documentC0A0.Length + octetString.Length + fileLength
				 + certificates.Length + bufferToWriteLength + signerInfos.Length);

			int error;
			FileStream fsTarget = null;
			try
			{
				fsTarget = new FileStream(fileTargetName, FileMode.Create, FileAccess.Write);
				fsTarget.Write(buffer, 0, buffer.Length);
				fsTarget.Write(SignedData, 0, SignedData.Length);
				fsTarget.Write(contentDataSeq, 0, contentDataSeq.Length);
				fsTarget.Write(signedDataSeq, 0, signedDataSeq.Length);
				fsTarget.Write(Version, 0, Version.Length);
				fsTarget.Write(digestData, 0, digestData.Length);
				fsTarget.Write(documentSequence, 0, documentSequence.Length);
				fsTarget.Write(Data, 0, Data.Length);
				fsTarget.Write(documentC0A0, 0, documentC0A0.Length);
				fsTarget.Write(octetString, 0, octetString.Length);

				// The content is streamed from the file; its length was already counted in every
				// header.
				byte[] longStreamBuffer = new byte[9000];
				int lIdx = 0;
				do
				{
					lIdx = fsTmp.Read(longStreamBuffer, 0, longStreamBuffer.Length);
					if (lIdx > 0)
						fsTarget.Write(longStreamBuffer, 0, lIdx);
				} while (lIdx >= longStreamBuffer.Length);

				fsTarget.Write(certificates, 0, certificates.Length);
				// The OCSP block goes between certificates and signer infos, the position at which
				// its length was counted.
				if (bufferToWrite != null)
					fsTarget.Write(bufferToWrite, 0, bufferToWrite.Length);
				fsTarget.Write(signerInfos, 0, signerInfos.Length);
				error = 0;
			}
			catch
			{
				// No se pudo acceder al fichero destino
				error = (int)ETFiel.AccesoDenegado;
			}
			try { fsTmp.Close(); }
			catch { }
			try { fsTarget.Close(); }
			catch { }
			return error;
		}

		// Añade una firma
		public int AddSign(string filePkcs7Name, string fileTargetName, X509Certificate2 context, 
			TPkcs1.TDigest digest, string data, string signedData, string fileTmp)
		{
			// Damos lectura al contenido del Pkcs#7 y lo descomponemos
			TPkcs7V3Descript pkcs7 = DecodePkcs7(filePkcs7Name, fileTmp);
			// Like the SHA-1-only overload without OCSP, except that the caller chooses digest;
			// the same value drives the document hash, the signature and GetKindDigest.
			if (pkcs7.State != (int)ETFiel.Correcto)
				return pkcs7.State;

			// Obtenemos el Digest del documento
			TPkcs1 pkcs1 = new TPkcs1();
			byte[] documentDigest = pkcs1.Digest(fileTmp, digest);
			// Obtenemos los Atributos Firmados y
			// generamos la firma de los Atributos con la firma en Context
			byte[] signedAttributes = AuthenticatedAttributes(GetDateZ(), documentDigest, data, signedData);
			signedAttributes[0] = 0x31;
			byte[] signature = pkcs1.Signature(context, signedAttributes, digest);
			if (signature == null)
			    return (int)ETFiel.FirmaConClaveIncorrecta;
			TDer der = new TDer();
 
			// Seleccionamos pertinentemente los origenes de información
			TX509.CertificateProperties certificateProperties = new TX509().DecodeCertificate(context.RawData);
			signedAttributes[0] = 0xA0;
			byte[] certificates = der.EncodeUnionBlocks(0xA0, pkcs7.Certificates, context.RawData);
			signature = der.EncodeItem(0x04, 0, signature);
			// No extended argument, so SignerInfo gets no OCSP-related input here.
			byte[] signerInfo = SignerInfo(certificateProperties.IssuerBin, certificateProperties.Serie, digest, signedAttributes, signature);
			byte[] signerInfos = der.EncodeUnionBlocks(0x31, pkcs7.SignerInfos, signerInfo);

			// Comenzamos a escribir la salida
			long fileLength = 0;
			FileStream fsTmp = null;
			try
			{
				fsTmp = new FileStream(fileTmp, FileMode.Open, FileAccess.Read);
				fileLength = fsTmp.Length;
			}
			catch
			{
				// No se pudo acceder al fichero intermedio
				return (int)ETFiel.FicheroIntermedioInaccesible;
			}
			byte[] octetString = der.EncodeItem(0x04, fileLength);
			byte[] documentC0A0 = der.EncodeItem(0xA0, octetString.Length + fileLength);
			byte[] documentSequence = der.EncodeItem(0x30, Data.Length +
				documentC0A0.Length + octetString.Length + fileLength);
			// The identifier for the caller's digest, written as the digest algorithms SET.
			byte[] digestData = der.EncodeItem(0x31, 0, GetKindDigest(digest));
			byte[] signedDataSeq = der.EncodeItem(0x30, Version.Length +
				 digestData.Length + documentSequence.Length + Data.Length +
				documentC0A0.Length + octetString.Length + fileLength +
				certificates.Length + signerInfos.Length);
			byte[] contentDataSeq = der.EncodeItem(0xA0, signedDataSeq.Length + Version.Length +
				 digestData.Length + documentSequence.Length + Data.Length +
				documentC0A0.Length + octetString.Length + fileLength +
				certificates.Length + signerInfos.Length);
			byte[] buffer = der.EncodeItem(0x30, SignedData.Length + contentDataSeq.Length + signedDataSeq.Length + 
				Version.Length + digestData.Length + documentSequence.Length + Data.Length +
				documentC0A0.Length + octetString.Length + fileLength +
				certificates.Length + signerInfos.Length);

			int error;
			FileStream fsTarget = null;
			try
			{
				fsTarget = new FileStream(fileTargetName, FileMode.Create, FileAccess.Write);
				fsTarget.Write(buffer, 0, buffer.Length);
				fsTarget.Write(SignedData, 0, SignedData.Length);
				fsTarget.Write(contentDataSeq, 0, contentDataSeq.Length);
				fsTarget.Write(signedDataSeq, 0, signedDataSeq.Length);
				fsTarget.Write(Version, 0, Version.Length);
				fsTarget.Write(digestData, 0, digestData.Length);
				fsTarget.Write(documentSequence, 0, documentSequence.Length);
				fsTarget.Write(Data, 0, Data.Length);
				fsTarget.Write(documentC0A0, 0, documentC0A0.Length);
				fsTarget.Write(octetString, 0, octetString.Length);

				// The same chunked copy of the content file.
				byte[] longStreamBuffer = new byte[9000];
				int lIdx = 0;
				do
				{
					lIdx = fsTmp.Read(longStreamBuffer, 0, longStreamBuffer.Length);
					if (lIdx > 0)
						fsTarget.Write(longStreamBuffer, 0, lIdx);
				} while (lIdx >= longStreamBuffer.Length);

				fsTarget.Write(certificates, 0, certificates.Length);
				fsTarget.Write(signerInfos, 0, signerInfos.Length);
				error = 0;
			}
			catch
			{
				// No se pudo acceder al fichero destino
				error = (int)ETFiel.AccesoDenegado;
			}
			try { fsTmp.Close(); }
			catch { }
			try { fsTarget.Close(); }
			catch { }
			return error;
		}

		// Añade una firma
		public int AddSign(string filePkcs7Name, string fileTargetName, X509Certificate2 context,
			TPkcs1.TDigest digest, string data, string signedData, string fileTmp, TExtended extended)
		{
			// Damos lectura al contenido del Pkcs#7 y lo descomponemos
			TPkcs7V3Descript pkcs7 = DecodePkcs7(filePkcs7Name, fileTmp);
			// The caller chooses the digest, and OCSP data from extended is included.
			if (pkcs7.State != (int)ETFiel.Correcto)
				return pkcs7.State;

			// Obtenemos el Digest del documento

			TPkcs1 pkcs1 = new TPkcs1();
			// The document digest uses the caller-chosen algorithm.
			byte[] documentDigest = pkcs1.Digest(fileTmp, digest);
			// Obtenemos los Atributos Firmados y
			// generamos la firma de los Atributos con la firma en Context
			byte[] signedAttributes = AuthenticatedAttributes(GetDateZ(), documentDigest, data, signedData);
			signedAttributes[0] = 0x31;
			byte[] signature = pkcs1.Signature(context, signedAttributes, digest);
			if (signature == null)
			    return (int)ETFiel.FirmaConClaveIncorrecta;

			TX509.CertificateProperties certificateProperties = new TX509().DecodeCertificate(context.RawData);
			byte[] extendedValues = GetOcspExt(certificateProperties.Serie, extended);
			if (extendedValues == null)
			    return (int)ETFiel.FaltanExtensionesOcsp;
			TDer der = new TDer();
			byte[] certificates = der.EncodeUnionBlocks(0xA0, pkcs7.Certificates, context.RawData);
			// null for an empty extendedValues, as in the other OCSP overloads.
			byte[] bufferToWrite = der.EncodeUnionBlocks(0xA1, pkcs7.Ocsps, (extendedValues.Length == 0) ? null : extendedValues);
			signedAttributes[0] = 0xA0;
			signature = der.EncodeItem(0x04, 0, signature);
			byte[] signerInfo = SignerInfo(certificateProperties.IssuerBin, certificateProperties.Serie,
				digest, signedAttributes, signature, extended);
			byte[] signerInfos = der.EncodeUnionBlocks(0x31, pkcs7.SignerInfos, signerInfo);

			// Comenzamos a escribir la salida
			long fileLength = 0;
			FileStream fsTmp = null;
			try
			{
				fsTmp = new FileStream(fileTmp, FileMode.Open, FileAccess.Read);
				fileLength = fsTmp.Length;
			}
			catch
			{
				// No se pudo acceder al fichero intermedio
				return (int)ETFiel.FicheroIntermedioInaccesible;
			}
			byte[] octetString = der.EncodeItem(0x04, fileLength);
			byte[] documentC0A0 = der.EncodeItem(0xA0, octetString.Length + fileLength);
			byte[] documentSequence = der.EncodeItem(0x30, Data.Length +
				documentC0A0.Length + octetString.Length + fileLength);
			byte[] digestData = der.EncodeItem(0x31, 0, GetKindDigest(digest));
			int bufferToWriteLength = (bufferToWrite == null) ? 0 : bufferToWrite.Length;
			byte[] signedDataSeq = der.EncodeItem(0x30, Version.Length +
				 digestData.Length + documentSequence.Length + Data.Length + 
				documentC0A0.Length + octetString.Length + fileLength +
				certificates.Length + bufferToWriteLength + signerInfos.Length);
			byte[] contentDataSeq = der.EncodeItem(0xA0, signedDataSeq.Length + Version.Length +
				 digestData.Length + documentSequence.Length + Data.Length +
				documentC0A0.Length + octetString.Length + fileLength +
				certificates.Length + bufferToWriteLength + signerInfos.Length);
			byte[] buffer = der.EncodeItem(0x30, 
				SignedData.Length + contentDataSeq.Length + signedDataSeq.Length + Version.Length + digestData.Length + documentSequence.Length + Data.Length + 
				documentC0A0.Length + octetString.Length + fileLength +
				certificates.Length + bufferToWriteLength + signerInfos.Length);

			int error;
			FileStream fsTarget = null;
			try
			{
				fsTarget = new FileStream(fileTargetName, FileMode.Create, FileAccess.Write);
				fsTarget.Write(buffer, 0, buffer.Length);
				fsTarget.Write(SignedData, 0, SignedData.Length);
				fsTarget.Write(contentDataSeq, 0, contentDataSeq.Length);
				fsTarget.Write(signedDataSeq, 0, signedDataSeq.Length);
				fsTarget.Write(Version, 0, Version.Length);
				fsTarget.Write(digestData, 0, digestData.Length);
				fsTarget.Write(documentSequence, 0, documentSequence.Length);
				fsTarget.Write(Data, 0, Data.Length);
				fsTarget.Write(documentC0A0, 0, documentC0A0.Length);
				fsTarget.Write(octetString, 0, octetString.Length);

				// The same chunked copy; a document of 0 bytes makes the first read return 0 and
				// nothing is copied.
				byte[] longStreamBuffer = new byte[9000];
				int lIdx = 0;
				do
				{
					lIdx = fsTmp.Read(longStreamBuffer, 0, longStreamBuffer.Length);
					if (lIdx > 0)
						fsTarget.Write(longStreamBuffer, 0, lIdx);
				} while (lIdx >= longStreamBuffer.Length);

				fsTarget.Write(certificates, 0, certificates.Length);
				if (bufferToWrite != null)
					fsTarget.Write(bufferToWrite, 0, bufferToWrite.Length);
				fsTarget.Write(signerInfos, 0, signerInfos.Length);
				error = 0;
			}
			catch
			{
				// No se pudo acceder al fichero destino
				error = (int)ETFiel.AccesoDenegado;
			}
			try { fsTmp.Close(); }
			catch { }
			try { fsTarget.Close(); }
			catch { }
			return error;
		}

		// Añade una firma
		public int AddSign(byte[] pkcs7, ref byte[] newPkcs7, X509Certificate2 context,
			TPkcs1.TDigest digest, string data, string signedData, TExtended extended)
		{
			// Damos lectura al contenido del Pkcs#7 y lo descomponemos
			byte[] fileTmp = null;
			// This DecodePkcs7 overload fills fileTmp with the embedded content bytes instead of a
			// file path, so everything below works in memory.
			TPkcs7V3Descript pkcs7Descript = DecodePkcs7(pkcs7, ref fileTmp);
			if (pkcs7Descript.State != (int)ETFiel.Correcto)
				return pkcs7Descript.State;

			// Obtenemos el Digest del documento
			TPkcs1 pkcs1 = new TPkcs1();
			// Hashes the content bytes directly.
			byte[] documentDigest = pkcs1.Digest(fileTmp, digest);
			// Obtenemos los Atributos Firmados y
			// generamos la firma de los Atributos con la firma en Context
			byte[] signedAttributes = AuthenticatedAttributes(GetDateZ(), documentDigest, data, signedData);
			signedAttributes[0] = 0x31;
			byte[] signature = pkcs1.Signature(context, signedAttributes, digest);
			if (signature == null)
			    return (int)ETFiel.FirmaConClaveIncorrecta;

			TX509.CertificateProperties certificateProperties = new TX509().DecodeCertificate(context.RawData);
			// A null result returns FaltanExtensionesOcsp before anything is assembled.
			byte[] extendedValues = GetOcspExt(certificateProperties.Serie, extended);
			if (extendedValues == null)
			    return (int)ETFiel.FaltanExtensionesOcsp;
			TDer der = new TDer();
			byte[] certificates = der.EncodeUnionBlocks(0xA0, pkcs7Descript.Certificates, context.RawData);
			byte[] bufferToWrite = der.EncodeUnionBlocks(0xA1, pkcs7Descript.Ocsps, (extendedValues.Length == 0) ? null : extendedValues);
			signedAttributes[0] = 0xA0;
			signature = der.EncodeItem(0x04, 0, signature);
			byte[] signerInfo = SignerInfo(certificateProperties.IssuerBin, certificateProperties.Serie,
				digest, signedAttributes, signature, extended);
			byte[] signerInfos = der.EncodeUnionBlocks(0x31, pkcs7Descript.SignerInfos, signerInfo);

			// Comenzamos a escribir la salida
			long fileLength = fileTmp.Length;
			// fileLength comes from the content array; the header arithmetic is the same as in the
			// file overloads.
			byte[] octetString = der.EncodeItem(0x04, fileLength);
			byte[] documentC0A0 = der.EncodeItem(0xA0, octetString.Length + fileLength);
			byte[] documentSequence = der.EncodeItem(0x30, Data.Length + 
				documentC0A0.Length + octetString.Length + fileLength);
			byte[] digestData = der.EncodeItem(0x31, 0, GetKindDigest(digest));
			int bufferToWriteLength = (bufferToWrite == null) ? 0 : bufferToWrite.Length;
			byte[] signedDataSeq = der.EncodeItem(0x30, 
				 Version.Length + digestData.Length + documentSequence.Length + Data.Length
				 + documentC0A0.Length + octetString.Length + fileLength
				 + certificates.Length + bufferToWriteLength + signerInfos.Length);
			byte[] contentDataSeq = der.EncodeItem(0xA0, 
				signedDataSeq.Length + Version.Length + digestData.Length + documentSequence.Length + Data.Length
				 + documentC0A0.Length + octetString.Length + fileLength
				 + certificates.Length + bufferToWriteLength + signerInfos.Length);
			byte[] buffer = der.EncodeItem(0x30,
				SignedData.Length + contentDataSeq.Length + signedDataSeq.Length + Version.Length + digestData.Length + documentSequence.Length + Data.Length
				 + documentC0A0.Length + octetString.Length + fileLength
				 + certificates.Length + bufferToWriteLength + signerInfos.Length);

			int error;
			// The output is collected in a MemoryStream, so there is no target file and no
			// intermediate file to open or close.
			MemoryStream memoryStream = new MemoryStream();
			try
			{
				memoryStream.Write(buffer, 0, buffer.Length);
				memoryStream.Write(SignedData, 0, SignedData.Length);
				memoryStream.Write(contentDataSeq, 0, contentDataSeq.Length);
				memoryStream.Write(signedDataSeq, 0, signedDataSeq.Length);
				memoryStream.Write(Version, 0, Version.Length);
				memoryStream.Write(digestData, 0, digestData.Length);
				memoryStream.Write(documentSequence, 0, documentSequence.Length);
				memoryStream.Write(Data, 0, Data.Length);
				memoryStream.Write(documentC0A0, 0, documentC0A0.Length);
				memoryStream.Write(octetString, 0, octetString.Length);
				// The whole content is written in one call instead of chunks.
				memoryStream.Write(fileTmp, 0, fileTmp.Length);
				memoryStream.Write(certificates, 0, certificates.Length);
				if (bufferToWrite != null)
					memoryStream.Write(bufferToWrite, 0, bufferToWrite.Length);
				memoryStream.Write(signerInfos, 0, signerInfos.Length);

				// newPkcs7 is assigned only after every write succeeded; on an exception it keeps
				// the value the caller passed in.
				newPkcs7 = memoryStream.ToArray();
				error = 0;
			}
			catch
			{
				// No se pudo acceder al memoryStream destino
				error = (int)ETFiel.AccesoDenegado;
			}
			return error;
		}

		// Añade una firma
		public int AddSign(byte[] pkcs7, ref byte[] newPkcs7, byte[] pfx, 
			string password, TPkcs1.TDigest digest, string data, string signedData, TExtended extended)
		{
			// Obtenemos la firma
			X509Certificate2 x509Cer = new X509Certificate2(pfx, password);
			// The certificate is loaded from the PFX before the container is decoded; otherwise
			// this overload matches the previous one.
			if (x509Cer == null)
				return (int)ETFiel.Criptográfico;

			// Damos lectura al contenido del Pkcs#7 y lo descomponemos
			byte[] fileTmp = null;
			// fileTmp receives the embedded content bytes here as well.
			TPkcs7V3Descript pkcs7Descript = DecodePkcs7(pkcs7, ref fileTmp);
			if (pkcs7Descript.State != (int)ETFiel.Correcto)
				return pkcs7Descript.State;
			// Obtenemos el Digest del documento
			TPkcs1 pkcs1 = new TPkcs1();
			// Hashes the content bytes with the chosen digest.
			byte[] documentDigest = pkcs1.Digest(fileTmp, digest);
			// Obtenemos los Atributos Firmados y
			// generamos la firma de los Atributos con la firma en x509Cer
			byte[] signedAttributes = AuthenticatedAttributes(GetDateZ(), documentDigest, data, signedData);
			signedAttributes[0] = 0x31;
			byte[] signature = pkcs1.Signature(x509Cer, signedAttributes, digest);
			if (signature == null)
				return (int)ETFiel.FirmaConClaveIncorrecta;

			TX509.CertificateProperties certificateProperties = new TX509().DecodeCertificate(x509Cer.RawData);
			byte[] extendedValues = GetOcspExt(certificateProperties.Serie, extended);
			if (extendedValues == null)
			    return (int)ETFiel.FaltanExtensionesOcsp;
			TDer der = new TDer();
			byte[] certificates = der.EncodeUnionBlocks(0xA0, pkcs7Descript.Certificates, x509Cer.RawData);
			// The decoded OCSP blocks, plus the new ones when extendedValues is not empty.
			byte[] bufferToWrite = der.EncodeUnionBlocks(0xA1, pkcs7Descript.Ocsps, (extendedValues.Length == 0) ? null : extendedValues);
			signedAttributes[0] = 0xA0;
			signature = der.EncodeItem(0x04, 0, signature);
			byte[] signerInfo = SignerInfo(certificateProperties.IssuerBin, certificateProperties.Serie,
				digest, signedAttributes, signature, extended);
			byte[] signerInfos = der.EncodeUnionBlocks(0x31, pkcs7Descript.SignerInfos, signerInfo);

			// Comenzamos a escribir la salida
			long fileLength = fileTmp.Length;
			byte[] octetString = der.EncodeItem(0x04, fileLength);
			byte[] documentC0A0 = der.EncodeItem(0xA0, octetString.Length + fileLength);
			byte[] documentSequence = der.EncodeItem(0x30, Data.Length +
				documentC0A0.Length + octetString.Length + fileLength);
			byte[] digestData = der.EncodeItem(0x31, 0, GetKindDigest(digest));
			int bufferToWriteLength = (bufferToWrite == null) ? 0 : bufferToWrite.Length;
			byte[] signedDataSeq = der.EncodeItem(0x30, Version.Length +
				 digestData.Length + documentSequence.Length + Data.Length +
				documentC0A0.Length + octetString.Length + fileLength +
				certificates.Length + bufferToWriteLength + signerInfos.Length);
			byte[] contentDataSeq = der.EncodeItem(0xA0, signedDataSeq.Length + Version.Length +
				 digestData.Length + documentSequence.Length + Data.Length +
				documentC0A0.Length + octetString.Length + fileLength +
				certificates.Length + bufferToWriteLength + signerInfos.Length);
			byte[] buffer = der.EncodeItem(0x30, SignedData.Length + contentDataSeq.Length + signedDataSeq.Length +
				Version.Length + digestData.Length + documentSequence.Length + Data.Length + 
				documentC0A0.Length + octetString.Length + fileLength +
				certificates.Length + bufferToWriteLength + signerInfos.Length);

			int error;
			MemoryStream memoryStream = new MemoryStream();
			try
			{
				memoryStream.Write(buffer, 0, buffer.Length);
				memoryStream.Write(SignedData, 0, SignedData.Length);
				memoryStream.Write(contentDataSeq, 0, contentDataSeq.Length);
				memoryStream.Write(signedDataSeq, 0, signedDataSeq.Length);
				memoryStream.Write(Version, 0, Version.Length);
				memoryStream.Write(digestData, 0, digestData.Length);
				memoryStream.Write(documentSequence, 0, documentSequence.Length);
				memoryStream.Write(Data, 0, Data.Length);
				memoryStream.Write(documentC0A0, 0, documentC0A0.Length);
				memoryStream.Write(octetString, 0, octetString.Length);
				// The content bytes sit between the OCTET STRING header and the certificates, as
				// counted in the sums.
				memoryStream.Write(fileTmp, 0, fileTmp.Length);
				memoryStream.Write(certificates, 0, certificates.Length);
				if (bufferToWrite != null)
					memoryStream.Write(bufferToWrite, 0, bufferToWrite.Length);
				memoryStream.Write(signerInfos, 0, signerInfos.Length);

				// Assigned only on success, as in the previous overload.
				newPkcs7 = memoryStream.ToArray();
				error = 0;
			}
			catch
			{
				// No se pudo acceder al memoryStream destino
				error = (int)ETFiel.AccesoDenegado;
			}
			return error;
		}

		// Añade una firma
		public byte[] AddSign(byte[] pkcs7, byte[] messageDigest, X509Certificate2 pfx,
			TPkcs1.TDigest digest, string data, string signedData)
		{
			// Damos lectura al contenido del Pkcs#7 y lo descomponemos
			TPkcs7V3Descript pkcs7Descript = DecodePkcs7(pkcs7);
			// The caller supplies messageDigest, so the content is not hashed here; every failure
			// in this overload is reported as null.
			if (pkcs7Descript.State != (int)ETFiel.Correcto)
                return null;
			TPkcs1 pkcs1 = new TPkcs1();
			// Obtenemos los Atributos Firmados y
			// generamos la firma de los Atributos con la firma en pfx
			byte[] signedAttributes = AuthenticatedAttributes(GetDateZ(), messageDigest, data, signedData);
			// The attributes are signed in their 0x31 form.
			signedAttributes[0] = 0x31;
			byte[] signature = pkcs1.Signature(pfx, signedAttributes, digest);
			if (signature == null)
			    return null;

			TDer der = new TDer();
			TX509.CertificateProperties certificateProperties = new TX509().DecodeCertificate(pfx.RawData);
			byte[] certificates = der.EncodeUnionBlocks(0xA0, pkcs7Descript.Certificates, pfx.RawData);
			// No OCSP data: null is passed for the OCSP block, and signedAttributes is handed over
			// still tagged 0x31, as signed.
			return ComplementAddSign(signedAttributes, signature, digest, 
				certificateProperties.IssuerBin, certificateProperties.Serie, certificates, null, pkcs7Descript);
		}

		// Añade una firma
		public byte[] AddSign(byte[] pkcs7, byte[] messageDigest, X509Certificate2 pfx,
			TPkcs1.TDigest digest, string data, string signedData, TExtended extended)
		{
			// Damos lectura al contenido del Pkcs#7 y lo descomponemos
			TPkcs7V3Descript pkcs7Descript = DecodePkcs7(pkcs7);
			// Same as the previous overload but with OCSP data; any failure returns null.
			if (pkcs7Descript.State != (int)ETFiel.Correcto)
                return null;
			TPkcs1 pkcs1 = new TPkcs1();
			// Obtenemos los Atributos Firmados y
			// generamos la firma de los Atributos con la firma en pfx
			byte[] signedAttributes = AuthenticatedAttributes(GetDateZ(), messageDigest, data, signedData);
			signedAttributes[0] = 0x31;
			byte[] signature = pkcs1.Signature(pfx, signedAttributes, digest);
			if (signature == null)
			    return null;

			TX509.CertificateProperties certificateProperties = new TX509().DecodeCertificate(pfx.RawData);
			// A null OCSP result returns null here instead of an error code.
			byte[] extendedValues = GetOcspExt(certificateProperties.Serie, extended);
			if (extendedValues == null)
			    return null;
			TDer der = new TDer();
			byte[] certificates = der.EncodeUnionBlocks(0xA0, pkcs7Descript.Certificates, pfx.RawData);
			byte[] bufferToWrite = der.EncodeUnionBlocks(0xA1, pkcs7Descript.Ocsps, (extendedValues.Length == 0) ? null : extendedValues);
			// The OCSP block and extended are passed on for ComplementAddSign to build the result.
			return ComplementAddSign(signedAttributes, signature, digest,
				certificateProperties.IssuerBin, certificateProperties.Serie, certificates, bufferToWrite, pkcs7Descript, extended);
		}

		// Obtener los atributos firmados de un documento
		public byte[] GetVectorsDocument(string fileName, TPkcs1.TDigest digest, string strDateTime)
		{
			// Builds the attribute bytes that the AddSign overloads sign, for signing done
			// elsewhere.
			TPkcs1 pkcs1 = new TPkcs1();
			// Obtenemos el Digest del documento
			byte[] documentDigest = pkcs1.Digest(fileName, digest);
			// null when the file could not be hashed.
			if (documentDigest == null)
				return null;
			// Obtenemos los Atributos Firmados y
			byte[] signedAttributes = AuthenticatedAttributes(strDateTime, documentDigest, ".", ".");
			// The result carries the 0x31 tag, the form that gets signed; "." is passed for data
			// and signedData.
			signedAttributes[0] = 0x31;
			return signedAttributes;
		}

		// Obtener los atributos firmados de un documento, DatosFirmados y DatosAFirmar
		public byte[] GetVectorsDocument(byte[] messageDigest, TPkcs1.TDigest digest, string strDateTime)
		{
			// Obtenemos los Atributos Firmados 
			if (strDateTime == "")
				strDateTime = GetDateZ();

			// An empty strDateTime has just been replaced with GetDateZ(); a null one is passed on
			// unchanged.
			byte[] attributeSequence = AuthenticatedAttributes(strDateTime, messageDigest, ".", ".");
			// Returned in the 0x31 form, ready to be signed.
			attributeSequence[0] = 0x31;
			return attributeSequence;
		}

		// Obtener la fecha y el digest del documento de los atributos firmados
		public void DecodeVectorsDocument(byte[] vectorsDocument, ref byte[] digest, ref string strDateTime)
		{
			TDer der = new TDer();
			// Each DecodeItem call below removes one tag-and-length header, and each
			// Separate2Block splits a block into a first element and the rest.
			vectorsDocument = der.DecodeItem(vectorsDocument);
			byte[] strDate = null;
			byte[] authenticatedAttributes = null;
			der.Separate2Block(vectorsDocument, out strDate, out vectorsDocument);
			strDate = der.DecodeItem(strDate);
			der.Separate2Block(strDate, out authenticatedAttributes, out strDate);
			strDate = der.DecodeItem(strDate);
			strDate = der.DecodeItem(strDate);
			// The time bytes are read as ASCII.
			strDateTime = Encoding.ASCII.GetString(strDate);

			byte[] messageDigest = null;
			byte[] attributesSequence = null;
			// The element after the time lands in messageDigest and is not used; the remainder
			// holds the element whose value supplies digest.
			der.Separate2Block(vectorsDocument, out messageDigest, out attributesSequence);
			byte[] attributesSequence76 = null;
			// The remainder is unwrapped and split; its second part is then unwrapped into digest.
			attributesSequence = der.DecodeItem(attributesSequence);
			der.Separate2Block(attributesSequence, out attributesSequence76, out attributesSequence);
			digest = der.DecodeItem(attributesSequence);
			digest = der.DecodeItem(attributesSequence);
		}
	}
}
