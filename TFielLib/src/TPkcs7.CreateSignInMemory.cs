/*
 * Builds PKCS#7/CMS signed-data envelopes as byte arrays by joining DER pieces in a fixed order.
 * The outer SEQUENCE holds the SignedData bytes and an explicit [0] wrapper. That wrapper holds a
 * SEQUENCE of Version, a SET of digest algorithms, the content block, the signer certificate, an
 * optional [1] OCSP block and a SET around the SignerInfo output. Each overload first makes or
 * receives the signed attributes and a signature. It then computes every header's length by
 * summing the sizes of the parts nested under it, and writes headers and parts into a MemoryStream
 * in exactly that order. The file and buffer overloads embed the document as an OCTET STRING
 * inside the content block, while the others write only the Data bytes there.
 */
using System;
using System.IO;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;



namespace TFielLib
{
   public partial class  TPkcs7
   {
      /// <summary>
      /// Assembles an envelope from signed attributes and a raw signature that were produced
      /// elsewhere. It takes the digest algorithm from the hash value found inside the attributes
      /// rather than from a parameter, and appends a line to trace after each step so a caller can
      /// see how far it got. The caller's authenticatedAttributes array is modified in place (its
      /// first byte becomes 0xa0). If a write fails, whatever had been written so far is still
      /// returned.
      /// </summary>
      public byte[] CreateSignZalvirexBorrar(byte[] authenticatedAttributes, byte[] sign, byte[] certificate, byte[] ocsp, TPkcs7.TExtended extended, ref string trace)
      {

         trace = trace + "Inicio funcion\n";

          try
          {
               // If GetOcspExt throws, ocsp keeps the caller's bytes and processing continues.
               // ocsp is dereferenced for its Length further down, so it has to be non-null either
               // way.
               ocsp = GetOcspExt(ocsp);
          }
          catch
          {
          }

          trace = trace + "GetOcspExt\n";

         byte[] digestValue = null;
         string OID = "";
         TDer der = new TDer();
         TPkcs1.TDigest digest = TPkcs1.TDigest.None;

         // DecodeVectorsDocument fills digestValue and OID from the attributes. digestValue is
         // then passed through DecodeItem before its length is tested, so the length checks below
         // see the unwrapped value.
         DecodeVectorsDocument(authenticatedAttributes, ref digestValue, ref OID);

         trace = trace + "au: " + System.Convert.ToBase64String(authenticatedAttributes) + "\n";
         trace = trace + "DecodeVectorsDocumento" + digestValue.Length + "\n";

         digestValue = der.DecodeItem(digestValue);

         trace = trace + "DecodeItem" + digestValue.Length + "\n";

          // The digest algorithm is inferred only from the digest length: 16 bytes means MD5, 20
          // means SHA-1, 32 SHA-256, 48 SHA-384 and 64 SHA-512.
          if (digestValue.Length == 16)
          {
               digest = TPkcs1.TDigest.Md5;

          }
          else if (digestValue.Length == 20)
          {
               digest = TPkcs1.TDigest.Sha1;
          }
          else if (digestValue.Length == 32)
          {
               digest = TPkcs1.TDigest.Sha256;
          }
          else if (digestValue.Length == 48)
          {
               digest = TPkcs1.TDigest.Sha384;
          }
          else if (digestValue.Length == 64)
          {
               digest = TPkcs1.TDigest.Sha512;
          }
          else
          {
               // Any other length falls back to SHA-1 and leaves a marker in trace. For example, a
               // 28-byte value would be recorded as SHA-1.
               digest = TPkcs1.TDigest.Sha1;
               trace = trace + "Proceso corregido\n";
          }

         TX509.CertificateProperties properties = new TX509().DecodeCertificate(certificate);
         trace = trace + "DecodeCertificate sizeCertifiate: " + certificate.Length + "\n";

         // The certificate is re-encoded from the decoded properties and placed under context tag
         // [0], the slot SignedData uses for its certificate set. The overloads below wrap
         // pfx.RawData directly instead.
         byte[] rawCertificate = der.EncodeItem(0xa0, 0x00, properties.Certificate);
         trace = trace + "EncodeItem sizeCertificates: " + rawCertificate.Length + "\n";

         // An empty ocsp array produces no [1] element, and sizeOscps below then adds 0 to every
         // header length.
         byte[] rowOcsp = (ocsp.Length != 0)? der.EncodeItem(0xa1,0x00,ocsp) : null;

         trace = trace + "EncodeItem sizeOcsps: " + ((rowOcsp == null) ? 0 : rowOcsp.Length) + "\n";

         // Under CMS, signed attributes are hashed and signed with the SET OF tag 0x31 but stored
         // inside SignerInfo with the implicit [0] tag 0xa0. Only the first byte differs, so it is
         // overwritten in place.
         authenticatedAttributes[0] = 0xa0;

         trace = trace + "Size sign: " + sign.Length + "\n";
         // The raw signature becomes an OCTET STRING, the form SignerInfo carries its signature
         // value in.
         sign = der.EncodeItem(0x04, 0x00, sign);
         trace = trace + "EncodeItem sizeSign: " + sign.Length + "\n";

         // The signer is identified by the issuer name and serial number decoded from the
         // certificate. The TExtended value is passed along for SignerInfo to use.
         byte[] signerInfo = SignerInfo(properties.IssuerBin, properties.Serie, digest, authenticatedAttributes, sign,extended);
         trace = trace + "signerInfo sizeSignerInfo: " + signerInfo.Length + "\n";

         // Wrapping the single SignerInfo in a SET gives the signerInfos field, which is written
         // last.
         signerInfo = der.EncodeItem(0x31, 0, signerInfo);
         trace = trace + "EncodeItem sizeSignerInfo: " + signerInfo.Length + "\n";

         // The two-argument EncodeItem yields only a tag and length header. The Data bytes are
         // written right after it, so the length passed here must equal Data.Length exactly.
         byte[] tagData = der.EncodeItem(0x30, Data.Length);
         trace = trace + "data sizeData: " + tagData.Length + "\n";

         // The digestAlgorithms SET is built from the same digest value passed to SignerInfo, so
         // both places name one algorithm.
         byte[] tagDigest = der.EncodeItem(0x31, 0x00, GetKindDigest(digest));
         trace = trace + "enodeItem idDigest: " + tagDigest.Length + "\n";

         int sizeOscps = (rowOcsp == null) ? 0 : rowOcsp.Length;

         trace = trace + "sizeOcsps: " + sizeOscps + "\n";

         // Each outer header takes a length equal to the sum of everything nested inside it. This
         // sum must list exactly the parts written after the signedDataSeq header below. For example, if
         // the contents add up to 300 bytes, the DER header is 30 82 01 2C, which is four bytes.
         byte[] signedDataSeq = der.EncodeItem(0x30, Version.Length + tagDigest.Length + tagData.Length + Data.Length + rawCertificate.Length + sizeOscps + signerInfo.Length);
         trace = trace + "Compendio sizeCompendio: " + signedDataSeq.Length + "\n";

         // The explicit [0] wrapper holds the SEQUENCE, so its length also counts the SEQUENCE's
         // own header (signedDataSeq.Length) on top of the inner contents.
         byte[] tagComendio = der.EncodeItem(0xa0, signedDataSeq.Length + Version.Length + tagDigest.Length + tagData.Length + Data.Length + rawCertificate.Length + sizeOscps + signerInfo.Length);
         trace = trace + "tagComendio: " + tagComendio.Length + "\n";

         // The outer length counts SignedData plus both inner headers plus all contents. Example:
         // if the parts under signedDataSeq total 300 bytes, that header is 4 bytes, so the [0]
         // wrapper holds 304 bytes and gets the header a0 82 01 30. The outer SEQUENCE then holds
         // SignedData.Length + 308 bytes.
         byte[] all = der.EncodeItem(0x30, SignedData.Length + tagComendio.Length + signedDataSeq.Length + Version.Length + tagDigest.Length + tagData.Length + Data.Length + rawCertificate.Length + sizeOscps +  signerInfo.Length);
         trace = trace + "heder: " + all.Length + "\n";

         // Each Write below must follow the same order and cover the same parts that the three
         // sums above count. Otherwise the declared DER lengths stop matching the bytes.
         MemoryStream stream = new MemoryStream();

         try
         {
              stream.Write(all, 0, all.Length);
              stream.Write(SignedData, 0, SignedData.Length);
              stream.Write(tagComendio, 0, tagComendio.Length);
              stream.Write(signedDataSeq, 0, signedDataSeq.Length);
              stream.Write(Version, 0, Version.Length);
              stream.Write(tagDigest, 0, tagDigest.Length);
              stream.Write(tagData, 0, tagData.Length);
              stream.Write(Data, 0, Data.Length);
              stream.Write(rawCertificate, 0, rawCertificate.Length);
              if (rowOcsp != null)
               stream.Write(rowOcsp, 0, rowOcsp.Length);
              stream.Write(signerInfo, 0, signerInfo.Length);
         }
         catch (Exception error)
         {
              // A failed write is logged to trace and not rethrown, so the caller receives the
              // partial envelope.
              trace = trace + error.ToString();
              error.ToString();
         }

         return stream.ToArray();


      } // End function

      
      /// <summary>
      /// Signs attributes built around an already computed messageDigest with the key in pfx and
      /// embeds the certificate from pfx. The content block carries only the Data bytes, not the
      /// document. It returns null when TPkcs1.Signature returns null.
      /// </summary>
      public byte[] CreateSign(byte[] messageDigest, X509Certificate2 pfx, TPkcs1.TDigest digest, string data, string signedData)
      {
         TPkcs1 pkcs1 = new TPkcs1();
         // The attribute block is built from GetDateZ(), the given digest, data and signedData,
         // and its first byte is adjusted before and after signing.
         byte[] authenticatedAttributes = AuthenticatedAttributes(GetDateZ(), messageDigest, data, signedData);

         // The attributes are signed with the SET OF tag, as CMS requires, and later retagged to
         // [0] for storage in SignerInfo.
         authenticatedAttributes[0] = 0x31;
         byte[] signature = pkcs1.Signature(pfx, authenticatedAttributes, digest);

         if (signature == null)
            return null;

         TDer der = new TDer();

         TX509 x509 = new TX509();
         // The certificate is decoded only to get the issuer and serial that SignerInfo needs.
         TX509.CertificateProperties properties = x509.DecodeCertificate(pfx.RawData);

         // The certificate's raw DER from the PFX goes under [0] unchanged.
         byte[] rawCertificate = der.EncodeItem(0xa0, 0x00, pfx.RawData);

         authenticatedAttributes[0] = 0xa0;
         signature = der.EncodeItem(0x04, 0x00, signature);

         // This five-argument SignerInfo call passes no TExtended value, unlike the extended
         // overloads.
         byte[] signerInfo = SignerInfo(properties.IssuerBin, properties.Serie, digest, authenticatedAttributes, signature);

         signerInfo = der.EncodeItem(0x31, 0x00, signerInfo);
         
         byte[] tagData = der.EncodeItem(0x30, Data.Length);
         
         byte[] tagDigest = der.EncodeItem(0x31, 0x00, GetKindDigest(digest));

         // This sum must match the parts written after the signedDataSeq header, from Version through
         // signerInfo.
         byte[] signedDataSeq = der.EncodeItem(0x30, Version.Length + tagDigest.Length + tagData.Length + Data.Length + rawCertificate.Length + signerInfo.Length);

         byte[] tagComendio = der.EncodeItem(0xa0, signedDataSeq.Length + Version.Length + tagDigest.Length + tagData.Length + Data.Length + rawCertificate.Length + signerInfo.Length);

         byte[] all = der.EncodeItem(0x30, SignedData.Length + tagComendio.Length + signedDataSeq.Length + Version.Length + tagDigest.Length + tagData.Length + Data.Length + rawCertificate.Length + signerInfo.Length);

         MemoryStream stream = new MemoryStream();

         try
         {
            stream.Write(all, 0, all.Length);
            stream.Write(SignedData, 0, SignedData.Length);
            stream.Write(tagComendio, 0, tagComendio.Length);
            stream.Write(signedDataSeq, 0, signedDataSeq.Length);
            stream.Write(Version, 0, Version.Length);
            stream.Write(tagDigest, 0, tagDigest.Length);
            stream.Write(tagData, 0, tagData.Length);
            stream.Write(Data, 0, Data.Length);
            stream.Write(rawCertificate, 0, rawCertificate.Length);
            stream.Write(signerInfo, 0, signerInfo.Length);
         }
         catch(Exception error)
         {
            // The exception is swallowed, so a failed write still yields the bytes written before
            // it.
            error.ToString();
         }

         return stream.ToArray();
      } // End function



      /// <summary>
      /// Same as the overload above, plus OCSP data looked up by the certificate's serial number
      /// and the extended settings. A null lookup aborts with null. An empty lookup simply omits
      /// the [1] block.
      /// </summary>
      public byte[] CreateSign(byte[] messageDigest, X509Certificate2 pfx, TPkcs1.TDigest digest, string data, string signedData,TPkcs7.TExtended extended)
      {
         TPkcs1 pkcs1 = new TPkcs1();
         byte[] authenticatedAttributes = AuthenticatedAttributes(GetDateZ(), messageDigest, data, signedData);

         authenticatedAttributes[0] = 0x31;
         byte[] signature = pkcs1.Signature(pfx, authenticatedAttributes, digest);

         if (signature == null)
            return null;

         TX509 x509 = new TX509();
         TX509.CertificateProperties properties = x509.DecodeCertificate(pfx.RawData);

         // GetOcspExt is called after signing has succeeded, so a null here discards a signature
         // that was already made.
         byte[] ocsp = GetOcspExt(properties.Serie,extended);

         if (ocsp == null)
            return null;



         TDer der = new TDer();

         byte[] rawCertificate = der.EncodeItem(0xa0, 0x00, pfx.RawData);

         // A non-empty OCSP payload goes under context tag [1], the SignedData field after the
         // certificates that holds revocation information.
         byte[] bOscp = (ocsp.Length != 0) ? der.EncodeItem(0xa1,0x00,ocsp) : null;

         authenticatedAttributes[0] = 0xa0;
         signature = der.EncodeItem(0x04, 0x00, signature);

         byte[] signerInfo = SignerInfo(properties.IssuerBin, properties.Serie, digest, authenticatedAttributes, signature,extended);

         signerInfo = der.EncodeItem(0x31, 0x00, signerInfo);

         byte[] tagData = der.EncodeItem(0x30, Data.Length);

         byte[] tagDigest = der.EncodeItem(0x31, 0x00, GetKindDigest(digest));

         // sizeOcsps is added to all three header sums so the declared lengths cover the [1] block
         // whenever it is written.
         int sizeOcsps = (bOscp == null) ? 0 : bOscp.Length;

         byte[] signedDataSeq = der.EncodeItem(0x30, Version.Length + tagDigest.Length + tagData.Length + Data.Length + rawCertificate.Length + sizeOcsps + signerInfo.Length);

         byte[] tagComendio = der.EncodeItem(0xa0, signedDataSeq.Length + Version.Length + tagDigest.Length + tagData.Length + Data.Length + rawCertificate.Length + sizeOcsps + signerInfo.Length);

         byte[] all = der.EncodeItem(0x30, SignedData.Length + tagComendio.Length + signedDataSeq.Length + Version.Length + tagDigest.Length + tagData.Length + Data.Length + rawCertificate.Length + sizeOcsps + signerInfo.Length);

         MemoryStream stream = new MemoryStream();

          try
          {
               stream.Write(all, 0, all.Length);
               stream.Write(SignedData, 0, SignedData.Length);
               stream.Write(tagComendio, 0, tagComendio.Length);
               stream.Write(signedDataSeq, 0, signedDataSeq.Length);
               stream.Write(Version, 0, Version.Length);
               stream.Write(tagDigest, 0, tagDigest.Length);
               stream.Write(tagData, 0, tagData.Length);
               stream.Write(Data, 0, Data.Length);
               stream.Write(rawCertificate, 0, rawCertificate.Length);
               // The [1] block sits between the certificate and the signerInfos, matching where
               // its size was counted.
               if (bOscp != null)
                    stream.Write(bOscp, 0, bOscp.Length);            
               stream.Write(signerInfo, 0, signerInfo.Length);
          }
         catch(Exception error)
         {
            error.ToString();
         }

         return stream.ToArray();
      } // End function






      /// <summary>
      /// Signs a file with a certificate loaded from PFX bytes and a password. The file contents
      /// are embedded in the envelope. Returns null when the digest cannot be computed, signing
      /// fails, or the file cannot be opened or read.
      /// </summary>
      public byte[] CreateSign(string fileName, byte[] pfx, string password, TPkcs1.TDigest digest, string data, string signedData)
      {
         // Signs a file named by path with a certificate loaded from PFX bytes and a password, and
         // embeds the file's contents.
         TPkcs1 pkcs1 = new TPkcs1();

         // The file is read once here to compute the digest, and read again further down to copy
         // its bytes into the envelope.
         byte[] messageDigest = pkcs1.Digest(fileName, digest);

         if (messageDigest == null)
            return null;

         // A wrong password or malformed PFX makes the X509Certificate2 constructor throw. That
         // happens outside any try, so the exception reaches the caller.
         X509Certificate2 x509 = new X509Certificate2(pfx, password);

         if (x509 == null)
            return null;


         byte[] authenticatedAttributes = AuthenticatedAttributes(GetDateZ(), messageDigest, data, signedData);

         authenticatedAttributes[0] = 0x31;
         byte[] signature = pkcs1.Signature(x509, authenticatedAttributes, digest);

         if (signature == null)
            return null;

         TDer der = new TDer();

         byte[] rawCertificate = der.EncodeItem(0xa0, 0x00, x509.RawData);

         TX509 rx509 = new TX509();
         TX509.CertificateProperties properties = rx509.DecodeCertificate(x509.RawData);
         
         authenticatedAttributes[0] = 0xa0;
         signature = der.EncodeItem(0x04, 0x00, signature);

         byte[] signerInfo = SignerInfo(properties.IssuerBin, properties.Serie, digest, authenticatedAttributes, signature);

         signerInfo = der.EncodeItem(0x31, 0x00, signerInfo);
         
         long length = 0x00;
         FileStream stream = null;
            
         try
         {
            // The file is opened only after signing has succeeded. If it cannot be opened, null is
            // returned and nothing is built.
            stream = new FileStream(fileName, FileMode.Open, FileAccess.Read);
            length = stream.Length; 
         }
         catch(Exception error)
         {
            error.ToString();
            return null;
         }

         // Only the OCTET STRING header is built here, from the file length; the bytes themselves
         // are streamed in later. Example: a 1000-byte file gives 04 82 03 E8 (4 bytes), the [0]
         // wrapper below gives A0 82 03 EC, and tagData then covers Data.Length + 4 + 4 + 1000.
         byte[] tagDataDocument = der.EncodeItem(0x04, length);
         // An explicit [0] wraps the OCTET STRING, so its length counts the OCTET STRING header as
         // well as the file bytes.
         byte[] tagDataComendio = der.EncodeItem(0xA0, tagDataDocument.Length + length);         
         // tagData here spans Data, the [0] wrapper, the OCTET STRING header and the file. That
         // makes it larger than in the overloads where the content block carries only Data.
         byte[] tagData = der.EncodeItem(0x30, Data.Length + tagDataComendio.Length + tagDataDocument.Length + length);         
         byte[] tagDigest = der.EncodeItem(0x31, 0x00, GetKindDigest(digest));

         // Every sum from here outward repeats the document terms, because the file bytes sit
         // inside all three enclosing headers.
         byte[] signedDataSeq = der.EncodeItem(0x30, Version.Length + tagDigest.Length + tagData.Length + Data.Length + tagDataComendio.Length + tagDataDocument.Length + length + rawCertificate.Length + signerInfo.Length);

         byte[] tagComendio = der.EncodeItem(0xa0, signedDataSeq.Length + Version.Length + tagDigest.Length + tagData.Length + Data.Length + tagDataComendio.Length + tagDataDocument.Length + length + rawCertificate.Length + signerInfo.Length);

         byte[] all = der.EncodeItem(0x30, SignedData.Length + tagComendio.Length + signedDataSeq.Length + Version.Length + tagDigest.Length + tagData.Length + Data.Length + tagDataComendio.Length + tagDataDocument.Length + length + rawCertificate.Length + signerInfo.Length);

         MemoryStream memoryStream = new MemoryStream();

         try
         {
            memoryStream.Write(all, 0, all.Length);
            memoryStream.Write(SignedData, 0, SignedData.Length);
            memoryStream.Write(tagComendio, 0, tagComendio.Length);
            memoryStream.Write(signedDataSeq, 0, signedDataSeq.Length);
            memoryStream.Write(Version, 0, Version.Length);
            memoryStream.Write(tagDigest, 0, tagDigest.Length);
            memoryStream.Write(tagData, 0, tagData.Length);
            memoryStream.Write(Data, 0, Data.Length);
            memoryStream.Write(tagDataComendio, 0, tagDataComendio.Length);
            memoryStream.Write(tagDataDocument, 0, tagDataDocument.Length);

            // The file is copied in 9000-byte chunks, and the loop repeats only while a read fills
            // the buffer. Example: a 20000-byte file reads 9000, 9000, then 2000 and stops. An
            // 18000-byte file reads 9000, 9000, then 0 and stops without writing.
            byte[] buffer = new byte[9000];
            int read = 0x00;

            do
            {
               read = stream.Read(buffer, 0, buffer.Length);

               if (read > 0x00)
                  memoryStream.Write(buffer, 0, read);

            }while(read >= buffer.Length);

            memoryStream.Write(rawCertificate, 0, rawCertificate.Length);
            memoryStream.Write(signerInfo, 0, signerInfo.Length);
         }
         catch(Exception error)
         {
            error.ToString();
            // Setting memoryStream to null makes the method return null rather than a partial
            // envelope.
            memoryStream = null;
         }
         
         try
         {
         // The file is closed whether or not copying succeeded. stream is non-null here because a
         // failed open already returned.
         stream.Close();
         }
         catch(Exception error)
         {
         error.ToString();
         }

         return memoryStream == null ? null : memoryStream.ToArray();
      } // End function




      /// <summary>
      /// File-embedding overload with OCSP support. It builds the same layout as the overload
      /// above, adds a [1] block when OCSP data is non-empty, and returns null if the OCSP lookup
      /// yields null.
      /// </summary>
      public byte[] CreateSign(string fileName, byte[] pfx, string password, TPkcs1.TDigest digest, string data, string signedData, TPkcs7.TExtended extended)
      {
         TPkcs1 pkcs1 = new TPkcs1();

         byte[] messageDigest = pkcs1.Digest(fileName, digest);

         if (messageDigest == null)
            return null;

         X509Certificate2 x509 = new X509Certificate2(pfx, password);

         if (x509 == null)
            return null;


         byte[] authenticatedAttributes = AuthenticatedAttributes(GetDateZ(), messageDigest, data, signedData);

         authenticatedAttributes[0] = 0x31;
         byte[] signature = pkcs1.Signature(x509, authenticatedAttributes, digest);

         if (signature == null)
            return null;

         TX509 rx509 = new TX509();
         TX509.CertificateProperties properties = rx509.DecodeCertificate(x509.RawData);


         // A null result stops the method before the file is opened, so no file handle is left
         // behind.
         byte[] ocsp = GetOcspExt(properties.Serie,extended);

         if (ocsp == null)
            return null;



         TDer der = new TDer();


         byte[] rawCertificate = der.EncodeItem(0xa0, 0x00, x509.RawData);
         // A non-empty OCSP payload becomes a [1] element, and an empty one adds nothing to the
         // lengths or the output.
         byte[] bOcsps = (ocsp.Length != 0) ? der.EncodeItem(0xa1,0x00,ocsp) : null;
         
         authenticatedAttributes[0] = 0xa0;
         signature = der.EncodeItem(0x04, 0x00, signature);

         byte[] signerInfo = SignerInfo(properties.IssuerBin, properties.Serie, digest, authenticatedAttributes, signature,extended);

         signerInfo = der.EncodeItem(0x31, 0x00, signerInfo);
         
         long length = 0x00;
         FileStream stream = null;
            
         try
         {
            stream = new FileStream(fileName, FileMode.Open, FileAccess.Read);
            length = stream.Length; 
         }
         catch(Exception error)
         {
            error.ToString();
            return null;
         }

         byte[] tagDataDocument = der.EncodeItem(0x04, length);
         byte[] tagDataComendio = der.EncodeItem(0xA0, tagDataDocument.Length + length);         
         byte[] tagData = der.EncodeItem(0x30, Data.Length + tagDataComendio.Length + tagDataDocument.Length + length);         
         byte[] tagDigest = der.EncodeItem(0x31, 0x00, GetKindDigest(digest));

         // The OCSP size is added to all three header sums, in step with the conditional write
         // below.
         int osizeOcsps = (bOcsps == null) ? 0 : bOcsps.Length;

         byte[] signedDataSeq = der.EncodeItem(0x30, Version.Length + tagDigest.Length + tagData.Length + Data.Length + tagDataComendio.Length + tagDataDocument.Length + length + rawCertificate.Length + osizeOcsps+ signerInfo.Length);

         byte[] tagComendio = der.EncodeItem(0xa0, signedDataSeq.Length + Version.Length + tagDigest.Length + tagData.Length + Data.Length + tagDataComendio.Length + tagDataDocument.Length + length + rawCertificate.Length + osizeOcsps+ signerInfo.Length);

         byte[] all = der.EncodeItem(0x30, SignedData.Length + tagComendio.Length + signedDataSeq.Length + Version.Length + tagDigest.Length + tagData.Length + Data.Length + tagDataComendio.Length + tagDataDocument.Length + length + rawCertificate.Length + osizeOcsps + signerInfo.Length);

         MemoryStream memoryStream = new MemoryStream();

         try
         {
            memoryStream.Write(all, 0, all.Length);
            memoryStream.Write(SignedData, 0, SignedData.Length);
            memoryStream.Write(tagComendio, 0, tagComendio.Length);
            memoryStream.Write(signedDataSeq, 0, signedDataSeq.Length);
            memoryStream.Write(Version, 0, Version.Length);
            memoryStream.Write(tagDigest, 0, tagDigest.Length);
            memoryStream.Write(tagData, 0, tagData.Length);
            memoryStream.Write(Data, 0, Data.Length);
            memoryStream.Write(tagDataComendio, 0, tagDataComendio.Length);
            memoryStream.Write(tagDataDocument, 0, tagDataDocument.Length);

            byte[] buffer = new byte[9000];
            int read = 0x00;

            do
            {
               read = stream.Read(buffer, 0, buffer.Length);

               if (read > 0x00)
                  memoryStream.Write(buffer, 0, read);

            }while(read >= buffer.Length);

            memoryStream.Write(rawCertificate, 0, rawCertificate.Length);
            // The OCSP block goes after the certificate and before the signerInfos, the position
            // its size was counted for.
            if (bOcsps != null)
               memoryStream.Write(bOcsps, 0, bOcsps.Length);
            memoryStream.Write(signerInfo, 0, signerInfo.Length);
         }
         catch(Exception error)
         {
            error.ToString();
            memoryStream = null;
         }
         
         try
         {
         stream.Close();
         }
         catch(Exception error)
         {
         error.ToString();
         }

         return memoryStream == null ? null : memoryStream.ToArray();
      } // End function







      /// <summary>
      /// Embeds a file like the byte[]-returning overloads but reports the outcome as an int and
      /// hands the envelope back through target. It returns -25 when the digest fails,
      /// FirmaConClaveIncorrecta when signing returns null, FicheroIntermedioInaccesible when the
      /// file will not open, -3 when copying fails, and 0 on success. target is left untouched on
      /// every early return.
      /// </summary>
      public int CreateSign(string fileName, ref byte[] target, X509Certificate2 pfx, TPkcs1.TDigest digest, string data, string signedData)
      {
         TPkcs1 pkcs1 = new TPkcs1();
         byte[] messageDigest = pkcs1.Digest(fileName, digest);

         if (messageDigest == null)
            return -25;
            
         byte[] authenticatedAttributes = AuthenticatedAttributes(GetDateZ(), messageDigest, data, signedData);

         authenticatedAttributes[0] = 0x31;         
         byte[] signature = pkcs1.Signature(pfx, authenticatedAttributes, digest);

         // A null signature is reported as an enum code cast to int rather than as null, so
         // callers must check the return value.
         if (signature == null)
            return (int)ETFiel.FirmaConClaveIncorrecta;

         TDer der = new TDer();

         byte[] rawCertificate = der.EncodeItem(0xa0, 0x00, pfx.RawData);

         TX509 rx509 = new TX509();
         TX509.CertificateProperties properties = rx509.DecodeCertificate(pfx.RawData);
         
         authenticatedAttributes[0] = 0xa0;
         signature = der.EncodeItem(0x04, 0x00, signature);

         byte[] signerInfo = SignerInfo(properties.IssuerBin, properties.Serie, digest, authenticatedAttributes, signature);

         signerInfo = der.EncodeItem(0x31, 0x00, signerInfo);
         
         long length = 0x00;
         FileStream stream = null;
            
         try
         {
            stream = new FileStream(fileName, FileMode.Open, FileAccess.Read);
            length = stream.Length; 
         }
         catch(Exception error)
         {
            error.ToString();
            // No envelope is built on this path, and target keeps whatever the caller passed in.
            return (int)ETFiel.FicheroIntermedioInaccesible;
         }

         byte[] tagDataDocument = der.EncodeItem(0x04, length);
         byte[] tagDataComendio = der.EncodeItem(0xA0, tagDataDocument.Length + length);         
         byte[] tagData = der.EncodeItem(0x30, Data.Length + tagDataComendio.Length + tagDataDocument.Length + length);         
         byte[] tagDigest = der.EncodeItem(0x31, 0x00, GetKindDigest(digest));

         byte[] signedDataSeq = der.EncodeItem(0x30, Version.Length + tagDigest.Length + tagData.Length + Data.Length + tagDataComendio.Length + tagDataDocument.Length + length + rawCertificate.Length + signerInfo.Length);

         byte[] tagComendio = der.EncodeItem(0xa0, signedDataSeq.Length + Version.Length + tagDigest.Length + tagData.Length + Data.Length + tagDataComendio.Length + tagDataDocument.Length + length + rawCertificate.Length + signerInfo.Length);

         byte[] all = der.EncodeItem(0x30, SignedData.Length + tagComendio.Length + signedDataSeq.Length + Version.Length + tagDigest.Length + tagData.Length + Data.Length + tagDataComendio.Length + tagDataDocument.Length + length + rawCertificate.Length + signerInfo.Length);

         // state stays 0 unless a write or read throws inside the block below.
         int state = 0x00;
         MemoryStream memoryStream = new MemoryStream();

         try
         {
            memoryStream.Write(all, 0, all.Length);
            memoryStream.Write(SignedData, 0, SignedData.Length);
            memoryStream.Write(tagComendio, 0, tagComendio.Length);
            memoryStream.Write(signedDataSeq, 0, signedDataSeq.Length);
            memoryStream.Write(Version, 0, Version.Length);
            memoryStream.Write(tagDigest, 0, tagDigest.Length);
            memoryStream.Write(tagData, 0, tagData.Length);
            memoryStream.Write(Data, 0, Data.Length);
            memoryStream.Write(tagDataComendio, 0, tagDataComendio.Length);
            memoryStream.Write(tagDataDocument, 0, tagDataDocument.Length);

            byte[] buffer = new byte[9000];
            int read = 0x00;

            do
            {
               read = stream.Read(buffer, 0, buffer.Length);

               if (read > 0x00)
                  memoryStream.Write(buffer, 0, read);

            }while(read >= buffer.Length);

            memoryStream.Write(rawCertificate, 0, rawCertificate.Length);
            memoryStream.Write(signerInfo, 0, signerInfo.Length);
         }
         catch(Exception error)
         {
            error.ToString();
            // -3 records a failure while writing or copying, but execution continues so the file
            // still gets closed.
            state = -3;
         }
         
         try
         {
         stream.Close();
         }
         catch(Exception error)
         {
         error.ToString();
         }

         // target is assigned even when state is -3, and then holds only the bytes written before
         // the failure.
         target = memoryStream.ToArray();
         return state;
         
      } // End function





      /// <summary>
      /// Same as the int-returning overload above, with OCSP support. It returns
      /// FaltanExtensionesOcsp when GetOcspExt yields null, and adds a [1] block when the OCSP data
      /// is non-empty.
      /// </summary>
      public int CreateSign(string fileName, ref byte[] target, X509Certificate2 pfx, TPkcs1.TDigest digest, string data, string signedData, TPkcs7.TExtended extended)
      {
         TPkcs1 pkcs1 = new TPkcs1();
         byte[] messageDigest = pkcs1.Digest(fileName, digest);

         if (messageDigest == null)
              return -25;
            
         byte[] authenticatedAttributes = AuthenticatedAttributes(GetDateZ(), messageDigest, data, signedData);

         authenticatedAttributes[0] = 0x31;         
         byte[] signature = pkcs1.Signature(pfx, authenticatedAttributes, digest);

         if (signature == null)
              return (int)ETFiel.FirmaConClaveIncorrecta;


         TX509 rx509 = new TX509();
         TX509.CertificateProperties properties = rx509.DecodeCertificate(pfx.RawData);

         byte[] ocsp = GetOcspExt(properties.Serie,extended);

         // This check comes after signing and before the file is opened, so no handle needs
         // closing on this path.
         if (ocsp == null)
              return (int)ETFiel.FaltanExtensionesOcsp;

         TDer der = new TDer();

         byte[] rawCertificate = der.EncodeItem(0xa0, 0x00, pfx.RawData);
         byte[] bocsps = (ocsp.Length != 0) ? der.EncodeItem(0xa1,0x00,ocsp) : null;
         
         authenticatedAttributes[0] = 0xa0;
         signature = der.EncodeItem(0x04, 0x00, signature);

         byte[] signerInfo = SignerInfo(properties.IssuerBin, properties.Serie, digest, authenticatedAttributes, signature,extended);

         signerInfo = der.EncodeItem(0x31, 0x00, signerInfo);
         
         long length = 0x00;
         FileStream stream = null;
            
         try
         {
            stream = new FileStream(fileName, FileMode.Open, FileAccess.Read);
            length = stream.Length; 
         }
         catch(Exception error)
         {
            error.ToString();
            return (int)ETFiel.FicheroIntermedioInaccesible;
         }

         byte[] tagDataDocument = der.EncodeItem(0x04, length);
         byte[] tagDataComendio = der.EncodeItem(0xA0, tagDataDocument.Length + length);         
         byte[] tagData = der.EncodeItem(0x30, Data.Length + tagDataComendio.Length + tagDataDocument.Length + length);         
         byte[] tagDigest = der.EncodeItem(0x31, 0x00, GetKindDigest(digest));

         // sizeOcsps feeds all three header sums, in step with the conditional write of bocsps
         // below.
         int sizeOcsps = (bocsps == null) ? 0 : bocsps.Length;

         byte[] signedDataSeq = der.EncodeItem(0x30, Version.Length + tagDigest.Length + tagData.Length + Data.Length + tagDataComendio.Length + tagDataDocument.Length + length + rawCertificate.Length + sizeOcsps + signerInfo.Length);

         byte[] tagComendio = der.EncodeItem(0xa0, signedDataSeq.Length + Version.Length + tagDigest.Length + tagData.Length + Data.Length + tagDataComendio.Length + tagDataDocument.Length + length + rawCertificate.Length + sizeOcsps + signerInfo.Length);

         byte[] all = der.EncodeItem(0x30, SignedData.Length + tagComendio.Length + signedDataSeq.Length + Version.Length + tagDigest.Length + tagData.Length + Data.Length + tagDataComendio.Length + tagDataDocument.Length + length + rawCertificate.Length + sizeOcsps +  signerInfo.Length);

         int state = 0x00;
         MemoryStream memoryStream = new MemoryStream();

         try
         {
            memoryStream.Write(all, 0, all.Length);
            memoryStream.Write(SignedData, 0, SignedData.Length);
            memoryStream.Write(tagComendio, 0, tagComendio.Length);
            memoryStream.Write(signedDataSeq, 0, signedDataSeq.Length);
            memoryStream.Write(Version, 0, Version.Length);
            memoryStream.Write(tagDigest, 0, tagDigest.Length);
            memoryStream.Write(tagData, 0, tagData.Length);
            memoryStream.Write(Data, 0, Data.Length);
            memoryStream.Write(tagDataComendio, 0, tagDataComendio.Length);
            memoryStream.Write(tagDataDocument, 0, tagDataDocument.Length);

            byte[] buffer = new byte[9000];
            int read = 0x00;

            do
            {
               read = stream.Read(buffer, 0, buffer.Length);

               if (read > 0x00)
                  memoryStream.Write(buffer, 0, read);

            }while(read >= buffer.Length);

            memoryStream.Write(rawCertificate, 0, rawCertificate.Length);
            if (bocsps != null)
                memoryStream.Write(bocsps, 0, bocsps.Length);
            
            memoryStream.Write(signerInfo, 0, signerInfo.Length);
         }
         catch(Exception error)
         {
            error.ToString();
            state = -3;
         }
         
         try
         {
         stream.Close();
         }
         catch(Exception error)
         {
         error.ToString();
         }

         // As in the overload above, target receives the stream contents regardless of state.
         target = memoryStream.ToArray();
         return state;
         
      } // End function




      /// <summary>
      /// Signs a document already held in memory with a certificate loaded from PFX bytes and a
      /// password. The digest is computed over bufferDocument, and the same bytes are embedded
      /// whole. It returns null when the digest or signature is null.
      /// </summary>
      public byte[] CreateSign(byte[] bufferDocument, byte[] pfx, string password, TPkcs1.TDigest digest, string data, string signedData, int x)
      {
         TPkcs1 pkcs1 = new TPkcs1();

         // The digest is computed over the same array that is embedded further down, so the hashed
         // and stored content match.
         byte[] messageDigest = pkcs1.Digest(bufferDocument, digest);

         if (messageDigest == null)
            return null;

         // As with the file overloads, a wrong password makes this constructor throw instead of
         // returning null.
         X509Certificate2 x509 = new X509Certificate2(pfx, password);

         if (x509 == null)
            return null;


         byte[] authenticatedAttributes = AuthenticatedAttributes(GetDateZ(), messageDigest, data, signedData);

         authenticatedAttributes[0] = 0x31;
         byte[] signature = pkcs1.Signature(x509, authenticatedAttributes, digest);

         if (signature == null)
            return null;

         TDer der = new TDer();

         byte[] rawCertificate = der.EncodeItem(0xa0, 0x00, x509.RawData);

         TX509 rx509 = new TX509();
         TX509.CertificateProperties properties = rx509.DecodeCertificate(x509.RawData);
         
         authenticatedAttributes[0] = 0xa0;
         signature = der.EncodeItem(0x04, 0x00, signature);

         byte[] signerInfo = SignerInfo(properties.IssuerBin, properties.Serie, digest, authenticatedAttributes, signature);

         signerInfo = der.EncodeItem(0x31, 0x00, signerInfo);
         
         // The embedded length comes from the buffer, so the header arithmetic is the same as in
         // the file overloads. Example: a 200-byte buffer gives 04 81 C8, a 3-byte header.
         long length = bufferDocument.Length;       

         byte[] tagDataDocument = der.EncodeItem(0x04, length);
         byte[] tagDataComendio = der.EncodeItem(0xA0, tagDataDocument.Length + length);         
         byte[] tagData = der.EncodeItem(0x30, Data.Length + tagDataComendio.Length + tagDataDocument.Length + length);         
         byte[] tagDigest = der.EncodeItem(0x31, 0x00, GetKindDigest(digest));

         byte[] signedDataSeq = der.EncodeItem(0x30, Version.Length + tagDigest.Length + tagData.Length + Data.Length + tagDataComendio.Length + tagDataDocument.Length + length + rawCertificate.Length + signerInfo.Length);

         byte[] tagComendio = der.EncodeItem(0xa0, signedDataSeq.Length + Version.Length + tagDigest.Length + tagData.Length + Data.Length + tagDataComendio.Length + tagDataDocument.Length + length + rawCertificate.Length + signerInfo.Length);

         byte[] all = der.EncodeItem(0x30, SignedData.Length + tagComendio.Length + signedDataSeq.Length + Version.Length + tagDigest.Length + tagData.Length + Data.Length + tagDataComendio.Length + tagDataDocument.Length + length + rawCertificate.Length + signerInfo.Length);

         MemoryStream memoryStream = new MemoryStream();

         try
         {
            memoryStream.Write(all, 0, all.Length);
            memoryStream.Write(SignedData, 0, SignedData.Length);
            memoryStream.Write(tagComendio, 0, tagComendio.Length);
            memoryStream.Write(signedDataSeq, 0, signedDataSeq.Length);
            memoryStream.Write(Version, 0, Version.Length);
            memoryStream.Write(tagDigest, 0, tagDigest.Length);
            memoryStream.Write(tagData, 0, tagData.Length);
            memoryStream.Write(Data, 0, Data.Length);
            memoryStream.Write(tagDataComendio, 0, tagDataComendio.Length);
            memoryStream.Write(tagDataDocument, 0, tagDataDocument.Length);
            // The buffer is written in one call, so no chunked copy loop is needed.
            memoryStream.Write(bufferDocument, 0, bufferDocument.Length);
            memoryStream.Write(rawCertificate, 0, rawCertificate.Length);
            memoryStream.Write(signerInfo, 0, signerInfo.Length);
         }
         catch(Exception error)
         {
            error.ToString();
         }
         
         // A swallowed write exception still leads here, returning whatever the stream holds.
         return memoryStream.ToArray();
      } // End function
   }
}
