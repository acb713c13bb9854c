/*
 * Reads and writes PKCS#7/CMS SignedData structures as raw DER bytes, using TDer to strip or build
 * tag-length headers. The decode methods split a SignedData into a TPkcs7V3Descript that holds
 * version, certificate, OCSP and signer-info blocks. GetInformation, GetSigners, GetOcsps,
 * GetSigns and GetTimes then walk those blocks, pairing the n-th signer with the n-th certificate
 * and checking signatures through TPkcs1. The ComplementSign and ComplementAddSign overloads go
 * the other way: they work out every nested header length from the parts, then write headers,
 * content and trailing blocks in one fixed order to a file or a memory stream. Many parse errors
 * are caught and become null fields, skipped entries or status codes instead of exceptions.
 */
using System;
using System.Text;
using System.Security.Cryptography.X509Certificates;
using System.Security.Cryptography;
using System.IO;
using System.Collections;

namespace TFielLib
{
	/// <summary>
    /// Clase Pkcs7
    /// Permite el manejo de los digitos pkcs7
	/// </summary>
	public partial class TPkcs7
	{
        /// <summary>
        /// Descompone un digito Pkcs7 sencillo
        /// </summary>
        /// <param name="pkcs7">digito a descomponer</param>
        /// <returns>resultado</returns>
        public TPkcs7V3Descript DecodeSinglePkcs7(byte[] pkcs7) {
            // Strips the outer SEQUENCE header, then splits what remains into the content-type OID
            // and its explicit [0] wrapper. Any OID that differs from SignedDataEx returns state
            // -3 before further parsing.
            TDer der = new TDer();
            pkcs7 = der.DecodeItem(pkcs7);
            byte[] temp = null;
            byte[] temp2 = null;
            der.Separate2Block(pkcs7, out temp, out temp2);
            temp = der.DecodeItem(temp);
            if (!der.CompareArray(temp, SignedDataEx))
                return new TPkcs7V3Descript(-3);

            // Two decodes remove the [0] wrapper and the SignedData SEQUENCE header, which leaves
            // the SignedData elements concatenated in data.
            byte[] data = der.DecodeItem(temp2);
            data = der.DecodeItem(data);
            temp = null;
            temp2 = null;
            der.Separate2Block(data, out temp, out temp2);
            // The first element must be at least three bytes long and have 0x01 as its third byte,
            // otherwise state -6 is returned. A null first element also takes this path.
            if (temp == null || temp.Length < 3 || temp[2] != 0x01)
                return new TPkcs7V3Descript(-6);
            // The element after the checked one is decoded and passed on as version in the result.
            der.Separate2Block(temp2, out temp, out temp2);
            byte[] version = der.DecodeItem(temp);
            byte[] digestAlgorithms = null;
            der.Separate2Block(temp2, out digestAlgorithms, out temp2);
            byte[] certificates = null;
            byte[] ocsps = null;
            byte[] signerInfos = null;
            // Walks the remaining elements by their first byte: context [0] (0xa0) holds
            // certificates, [1] (0xa1) holds OCSP data and a SET (0x31) holds signer infos. A
            // later element with the same tag overwrites an earlier one, and other tags are
            // skipped. The loop ends when Separate2Block throws on what is left.
            while (true) {
                try {
                    der.Separate2Block(temp2, out temp, out temp2);
                }
                catch {
                    break;
                    }
                if (temp[0] == 0xa0) {
                    try {
                        // certificates is assigned before the X509Certificate2 parse. If parsing
                        // throws, the catch continues with the decoded [0] contents still kept. On
                        // success, only the RawData of the constructed certificate is kept.
                        certificates = der.DecodeItem(temp);
                        X509Certificate2 x509 = new X509Certificate2(certificates);
                        certificates = x509.RawData;
                        continue;
                    }
                    catch {
                        continue;
                    }
                }
                else if (temp[0] == 0xa1) {
                    ocsps = der.DecodeItem(temp);
                }
                else if (temp[0] == 0x31) {
                    signerInfos = der.DecodeItem(temp);
                }
                else if (temp.Length < 0) {
                    break;
                }
                    }
            // State 0 marks success. Certificates, signerInfos or ocsps stays null when its tag
            // never appeared.
            return new TPkcs7V3Descript(0, version, certificates, signerInfos, ocsps);
                }

        /// <summary>
        /// Descompone un digito Pkcs7 generado por Intermediario
        /// </summary>
        /// <param name="pkcs7">digito a descomponer</param>
        /// <returns>resultado</returns>
        public TPkcs7V3Descript DecodePkcs7(byte[] pkcs7, ref byte[] information) {
            // Opens the structure exactly as DecodeSinglePkcs7 does. A content type other than
            // SignedDataEx gives -3, and a failed first-element check gives -6.
            TDer der = new TDer();
            pkcs7 = der.DecodeItem(pkcs7);
            byte[] temp = null;
            byte[] temp2 = null;
            der.Separate2Block(pkcs7, out temp, out temp2);
            temp = der.DecodeItem(temp);
            if (!der.CompareArray(temp, SignedDataEx))
                return new TPkcs7V3Descript(-3);

            byte[] data = der.DecodeItem(temp2);
            data = der.DecodeItem(data);
            temp = null;
            temp2 = null;
            der.Separate2Block(data, out temp, out temp2);
            if (temp == null || temp.Length < 3 || temp[2] != 0x01)
                return new TPkcs7V3Descript(-6);

            // As in DecodeSinglePkcs7, the element after the checked one becomes version. The next
            // one is the encapsulated content info, which is opened below.
            der.Separate2Block(temp2, out temp, out temp2);
            byte[] version = der.DecodeItem(temp);
            der.Separate2Block(temp2, out temp, out temp2);
            // Decodes that element, drops its content-type OID and unwraps the rest twice
            // (explicit wrapper, then the inner string) to leave the raw content in information.
            // Any failure is swallowed. information then stays unchanged if the error came before
            // the split, or holds a partly unwrapped value if it came after.
            try {
                byte[] contentType = null;
                temp = der.DecodeItem(temp);
                der.Separate2Block(temp, out contentType, out information);
                information = der.DecodeItem(information);
                information = der.DecodeItem(information);
            }
            catch{
                }
            byte[] certificates = null;
            byte[] ocsps = null;
            byte[] signerInfos = null;
            // The same tag walk as DecodeSinglePkcs7, except that certificates keeps the decoded
            // [0] contents without building an X509Certificate2. Several concatenated certificates
            // therefore stay together for GetSigners or GetInformation to split.
            while (true) {
                try {
                    der.Separate2Block(temp2, out temp, out temp2);
                }
                catch {
                    break;
                    }
                if (temp[0] == 0xa0) {
                    certificates = der.DecodeItem(temp);
                }
                else if (temp[0] == 0xa1) {
                    ocsps = der.DecodeItem(temp);
                }
                else if (temp[0] == 0x31) {
                    signerInfos = der.DecodeItem(temp);
                }
                else if (temp.Length < 0) {
                    break;
                }
                    }
            return new TPkcs7V3Descript(0, version, certificates, signerInfos, ocsps);
                }

        /// <summary>
        /// Obtiene la informaciond e un archivo pkcs7
        /// </summary>
        /// <param name="pkcs7V3Descript">tdescript</param>
        /// <returns>informacion</returns>
        public TPkcs7Information[] GetInformation(TPkcs7V3Descript pkcs7V3Descript) {
            // Certificates are split one element at a time into listCert. Any exception ends the
            // split silently and keeps what was collected, so a malformed block gives a shorter or
            // empty list.
            TDer der = new TDer();
            ArrayList listCert = new ArrayList();
            byte[] temp = pkcs7V3Descript.Certificates;
            byte[] cert = null;
            byte[] temp2 = null;
            try {
            do {
                cert = null;
                temp2 = null;
                der.Separate2Block(temp, out cert, out temp2);
                listCert.Add(cert);
                temp = temp2;
            } while (temp != null && temp.Length > 0);
            }
            catch{
                }

            // OCSP entries are split the same way. Position i in listOcsp later fills the i-th
            // result, so the n-th OCSP entry is paired with the n-th certificate.
            ArrayList listOcsp = new ArrayList();
            byte[] ocsp = null;
            byte[] ocsp2 = null;
            try {
                temp = pkcs7V3Descript.Ocsps;
                do {
                    ocsp = null;
                    ocsp2 = null;
                    der.Separate2Block(temp, out ocsp, out ocsp2);
                    listOcsp.Add(ocsp);
                    temp = ocsp2;
                } while (temp != null && temp.Length > 0);
            }
            catch {
                }

            // Per-signer lists filled in step with each other, so index i of each refers to the
            // i-th signer info.
            ArrayList listBinDateTime = new ArrayList();
            ArrayList listState = new ArrayList();
            ArrayList listSign = new ArrayList();
            ArrayList listDigest = new ArrayList();
            ArrayList listSeal = new ArrayList();
            ArrayList listAutAttr = new ArrayList();
            temp = pkcs7V3Descript.SignerInfos;
            // notCert counts the signer infos seen so far and picks the certificate each signer is
            // verified against: signer 0 uses listCert[0], signer 1 uses listCert[1], and so on.
            int notCert = 0;
            byte[] block = null;
            byte[] blockData = null;
            byte[] sequence = null;
            byte[] integer = null;
            byte[] digestAlgorithm = null;
            byte[] autAttrib = null;
            byte[] attribute = null;
            byte[] temp3 = null;
            byte[] bindata2;
            byte[] signAlgorithm = null;
            byte[] signature = null;
            //recorre los signerinfo
            while (true) {
                block = null;
                blockData = null;
                // Each pass takes one SignerInfo SEQUENCE off the SET and keeps the rest in
                // blockData for the next pass.
                der.Separate2Block(temp, out block, out blockData);

                sequence = der.DecodeItem(block);
                integer = null;
                cert = null;
                digestAlgorithm = null;
                autAttrib = null;
                // The first four elements are split off in order into integer, cert,
                // digestAlgorithm and autAttrib. temp2 keeps whatever follows.
                der.Separate2Block(sequence, out integer, out temp2);
                der.Separate2Block(temp2, out cert, out temp2);
                der.Separate2Block(temp2, out digestAlgorithm, out temp2);
                der.Separate2Block(temp2, out autAttrib, out temp2);
                //obtiene la fecha firma
                int dates = listBinDateTime.Count;
                // These counts are taken before the attribute scan so that the code after it can
                // tell whether this signer added a signing time or a digest.
                int digests = listDigest.Count;
                try {
                    //decodifica todos los atributos
                    block = der.DecodeItem(autAttrib);
                    do {
                        cert = null;
                        temp3 = null;
                        der.Separate2Block(block, out cert, out temp3);
                        // An empty attribute element ends the scan. An exception from a malformed
                        // attribute also ends it through the outer catch, and whatever was
                        // collected is kept.
                        if (cert.Length <= 0)
                            break;

                        block = temp3;
                        cert = der.DecodeItem(cert);

                        der.Separate2Block(cert, out cert, out temp3);
                        attribute = cert;
                        if (der.CompareArray(attribute, SigningTime)) {
                            bindata2 = der.DecodeItem(temp3);
                            bindata2 = der.DecodeItem(bindata2);
                            listBinDateTime.Add(bindata2);
                        }
                        if (der.CompareArray(attribute, MessageDigest)) {
                            try {
                                bindata2 = der.DecodeItem(temp3);
                                bindata2 = der.DecodeItem(bindata2);
                                listDigest.Add(bindata2);
                            }
                            catch{
                                }
                        }
                        }
                    while (block.Length > 0);
                }
                catch (Exception ex) {
                    ex.ToString();
                    }
                //un firmante sin fecha o digest conserva su lugar en las listas
                if (listBinDateTime.Count == dates)
                    listBinDateTime.Add(null);
                if (listDigest.Count == digests)
                    listDigest.Add(null);

                signAlgorithm = null;
                signature = null;
                // After the attributes, an optional SEQUENCE (0x30) is taken as the signature
                // algorithm and an optional OCTET STRING (0x04) as the signature, whose header is
                // removed. Whatever is left, such as unsigned attributes, becomes algSeal.
                if (temp2 != null && temp2.Length > 0 && temp2[0] == 0x30) {
                    der.Separate2Block(temp2, out signAlgorithm, out temp2);
                }
                if (temp2 != null && temp2.Length > 0 && temp2[0] == 0x04) {
                    der.Separate2Block(temp2, out signature, out temp2);
                    signature = der.DecodeItem(signature);
                }
                byte[] algSeal = temp2;
                // A signer with no certificate at its position ends the walk. Its date and digest
                // entries are already added, but it gets no entry in listSign, listState, listSeal
                // or listAutAttr, and later signers are not read.
                if (notCert >= listCert.Count)
                    break;
                cert = (byte[])listCert[notCert];
                GetFormatDigest(digestAlgorithm);
                // The attributes are stored before their first byte changes. The tag is then
                // rewritten from [0] to SET (0x31), because the signature over signed attributes
                // is computed over their SET encoding.
                listAutAttr.Add(autAttrib.Clone());
                autAttrib[0] = 49;
                TPkcs1 rsa = new TPkcs1();
                // Verify is tried with SHA-1, then SHA-256, SHA-384 and SHA-512, and the tries
                // stop at the first one that returns 0. If all fail, the SHA-512 result is kept as
                // the state. Example: a SHA-256 signature fails the first try and gives state 0 on
                // the second.
                int nIndex = -4;
                nIndex = rsa.Verify(cert, autAttrib, signature, TPkcs1.TDigest.Sha1);
                if (nIndex != 0)
                    nIndex = rsa.Verify(cert, autAttrib, signature, TPkcs1.TDigest.Sha256);
                if (nIndex != 0)
                    nIndex = rsa.Verify(cert, autAttrib, signature, TPkcs1.TDigest.Sha384);
                if (nIndex != 0)
                    nIndex = rsa.Verify(cert, autAttrib, signature, TPkcs1.TDigest.Sha512);
                listSign.Add(signature);
                listState.Add(nIndex);
                listSeal.Add(algSeal);

                // The walk ends when no signer infos remain. Otherwise the next signer moves on to
                // the next certificate.
                temp = blockData;
                if (temp == null || temp.Length <= 0)
                    break;
                notCert++;
            }
            // There is one result per certificate, not per signer. Example: with three
            // certificates and two signers, the third entry gets only its certificate and any OCSP
            // entry at index 2, because the other lists are shorter and each index error is
            // caught.
            TPkcs7Information[] listTemp = new TPkcs7Information[listCert.Count];
            for (int i = 0; i < listCert.Count; i++) {
                listTemp[i] = new TPkcs7Information();
                try {
                    listTemp[i].Certificate = (byte[])listCert[i];
                }
                catch{
                    }
                try {
                    // RebuiltOcsp and the raw entry are set in separate try blocks, so a failed
                    // rebuild does not stop the raw Ocsp from being stored.
                    listTemp[i].OcspResponse = RebuiltOcsp((byte[])listOcsp[i]);
                }
                catch {
                    }
                try {
                    listTemp[i].Ocsp = (byte[])listOcsp[i];
                }
                catch {
                    }
                try {
                    listTemp[i].Seal = (byte[])listSeal[i];
                }
                catch{
                    }
                try {
                    // TimeStamping is rebuilt from the leftover seal bytes of the same signer.
                    listTemp[i].TimeStamping = RebuiltTimeStamping((byte[])listSeal[i]);
                }
                catch{
                    }
                try {
                    listTemp[i].Sign = (byte[])listSign[i];
                }
                catch {
                    }
                try {
                    listTemp[i].BinDateTime = (byte[])listBinDateTime[i];
                }
                catch {
                    }
                try {
                    listTemp[i].State = (int)listState[i];
                }
                catch {
                    }
                try {
                    // A null placeholder from a signer without a signing time makes GetString
                    // throw, so DateTime keeps its default value.
                    listTemp[i].DateTime = Encoding.ASCII.GetString((byte[])listBinDateTime[i]);
                }
                catch {
                    }
                try {
                    // StrSign and StrDigest are Base64 forms of the values just assigned. A null
                    // value makes Convert throw and leaves the string unset.
                    listTemp[i].StrSign = Convert.ToBase64String(listTemp[i].Sign);
                }
                catch {
                    }
                try {
                    listTemp[i].Digest = (byte[])listDigest[i];
                }
                catch {
                    }
                try {
                    listTemp[i].StrDigest = Convert.ToBase64String(listTemp[i].Digest);
                }
                catch {
                    }
                try {
                    listTemp[i].AuthenticatedAttributes = (byte[])listAutAttr[i];
                }
                catch {
                    }
                    }
            return listTemp;
                }

        /// <summary>
        /// Obtiene la lista de certificados del pkcs7
        /// </summary>
        /// <param name="pkcs7V3Descript">Pkcs7 descompuesto</param>
        /// <returns>lista de certificados</returns>
        public ArrayList GetSigners(TPkcs7V3Descript pkcs7V3Descript) {
            // Only a descriptor with state 0 is read. Any other state returns null instead of an
            // empty list.
            if (pkcs7V3Descript.State != 0)
                return null;
            TDer der = new TDer();
            ArrayList listCert = new ArrayList();
            byte[] temp = pkcs7V3Descript.Certificates;
            // This is a do-while loop, so at least one split is attempted. Each element split off
            // is one encoded certificate.
            do {
                byte[] cert = null;
                der.Separate2Block(temp, out cert, out temp);
                listCert.Add(cert);
            } while (temp != null && temp.Length > 0);
            return listCert;
                }

        /// <summary>
        /// Obtiene la lista de respuestas ocsp
        /// </summary>
        /// <param name="pkcs7V3Descript">Pkcs7 descompuesto</param>
        /// <returns>lista de respuestas ocsp</returns>
        public ArrayList GetOcsps(TPkcs7V3Descript pkcs7V3Descript) {
            // Same state gate as GetSigners.
            if (pkcs7V3Descript.State != 0)
                return null;
            TDer der = new TDer();
            ArrayList listOcsp = new ArrayList();
            byte[] temp = pkcs7V3Descript.Ocsps;
            // Unlike GetSigners, a null or empty Ocsps block simply gives an empty list.
            while (temp != null && temp.Length > 0) {
                byte[] ocsp = null;
                der.Separate2Block(temp, out ocsp, out temp);
                listOcsp.Add(ocsp);
            }
            return listOcsp;
        }

        /// <summary>
        /// Obtiene la lista de firmas del pkcs7
        /// </summary>
        /// <param name="pkcs7V3Descript">Pkcs7 descompuesto</param>
        /// <returns>lista de firmas del pkcs7</returns>
        public ArrayList GetSigns(TPkcs7V3Descript pkcs7V3Descript) {
            if (pkcs7V3Descript.State != 0)
                return null;
            TDer der = new TDer();
            ArrayList listSign = new ArrayList();
            ArrayList listCert = new ArrayList();
            // Certificates are split first so that each signer can be matched with the certificate
            // at its own position.
            byte[] temp = pkcs7V3Descript.Certificates;
            do {
                byte[] cert = null;
                der.Separate2Block(temp, out cert, out temp);
                listCert.Add(cert);
            } while (temp != null && temp.Length > 0);

            temp = pkcs7V3Descript.SignerInfos;

            ArrayList listBase64 = new ArrayList();
            int notCert = 0;
            while (true) {
                byte[] block = null;
                // Each signer info is unwrapped and its five leading elements are split off. If
                // nothing follows the fifth, the fifth itself is treated as the signature;
                // otherwise the sixth is.
                der.Separate2Block(temp, out block, out temp);
                block = der.DecodeItem(block);
                byte[] temp2 = null;
                byte[] integer = null;
                byte[] cert = null, digestAlgorithm = null;
                byte[] autAttrib = null;
                byte[] sign = null;
                byte[] temp3 = null;
                der.Separate2Block(block, out temp2, out block);
                der.Separate2Block(block, out integer, out block);
                der.Separate2Block(block, out cert, out block);
                der.Separate2Block(block, out digestAlgorithm, out block);
                der.Separate2Block(block, out autAttrib, out block);
                if (block.Length > 0) {
                    der.Separate2Block(block, out sign, out block);
                }
                else
                    sign = autAttrib;
                sign = der.DecodeItem(sign);
                TPkcs1 rsa = new TPkcs1();
                // The digest is chosen by GetFormatDigest from the third element. The fourth
                // element gets its first byte rewritten to 0x31 and is then verified with the
                // signature against the certificate at this signer's position.
                TPkcs1.TDigest s = GetFormatDigest(cert);
                // Running out of certificates makes the whole call return null and discards the
                // Base64 signatures already gathered.
                if (notCert >= listCert.Count)
                    return null;
                byte[] dig1 = (byte[])listCert[notCert];
                digestAlgorithm[0] = 49;
                int nIndex = rsa.Verify(dig1, digestAlgorithm, sign, s);
                // The Base64 signature is added before the check, but a failed check still returns
                // null. The list is returned only when every signer verifies.
                listBase64.Add(Convert.ToBase64String(sign));
                if (nIndex != 0) return null;

                if (temp == null || temp.Length <= 0)
                    break;
                notCert++;
            }
            return listBase64;
                }

        /// <summary>
        /// Obtiene la lista de fechas de firmado
        /// </summary>
        /// <param name="pkcs7V3Descript">Pkcs7 descompuesto</param>
        /// <returns>fechas firmados de los certificados</returns>
        public ArrayList GetTimes(TPkcs7V3Descript pkcs7V3Descript) {
            if (pkcs7V3Descript.State != 0)
                return null;
            TDer der = new TDer();
            // Only signing times are collected. A signer without a signing-time attribute adds
            // nothing, so the list can be shorter than the number of signers, and list positions
            // need not match signer order.
            byte[] temp = pkcs7V3Descript.SignerInfos;
            ArrayList listTimes = new ArrayList();

            int notCert = 0;
            while (true) {
                byte[] block = null;
                der.Separate2Block(temp, out block, out temp);
                block = der.DecodeItem(block);
                byte[] integer = null;
                byte[] cert = null, digestAlgorithm = null;
                byte[] autAttrib = null;
                // The first four elements are split off; the fourth is read as the signed
                // attributes.
                der.Separate2Block(block, out integer, out block);
                der.Separate2Block(block, out cert, out block);
                der.Separate2Block(block, out digestAlgorithm, out block);
                der.Separate2Block(block, out autAttrib, out block);
                // The attribute loop leaves on an empty element or when a call throws. Either way,
                // the empty catch keeps the times already found and the next signer is read.
                try {
                    byte[] autd = der.DecodeItem(autAttrib);
                    byte[] cert2 = null;
                    byte[] temp3 = null;
                    do {
                        der.Separate2Block(autd, out cert2, out temp3);
                        if (cert2.Length <= 0 || cert2 == null)
                            break;

                        autd = temp3;
                        cert2 = der.DecodeItem(cert2);
                        byte[] cert3 = null;
                        der.Separate2Block(cert2, out cert3, out temp3);

                        if (der.CompareArray(cert3, SigningTime)) {
                            byte[] bindata = der.DecodeItem(temp3);
                            bindata = der.DecodeItem(bindata);
                            // The time is stored as the ASCII text of the raw value, for example
                            // the characters of a UTCTime string.
                            listTimes.Add(Encoding.ASCII.GetString(bindata));
                        }

                    } while (true);
                }
                catch { }

                if (temp == null || temp.Length <= 0)
                    break;
                notCert++;
            }
            return listTimes;
        }

        /// <summary>
        /// Agrega una firma al archivo pkcs7 openssl
        /// </summary>
        /// <param name="authenticatedAttributes">Authenticated Attributes</param>
        /// <param name="sign">digito a agregar</param>
        /// <param name="digest">Algoritmo</param>
        /// <param name="issuerBin">Datos del Certificado</param>
        /// <param name="serie">serie del certificado</param>
        /// <param name="fileName">nombre de archivo Pkcs1</param>
        /// <param name="certificates">lista de certificados</param>
        /// <param name="fileTargetName">archivo resultado</param>
        /// <returns>-3 no se pueda reescribir en el archivo</returns>
        private int ComplementSign(byte[] authenticatedAttributes, byte[] sign, TPkcs1.TDigest digest, byte[] issuerBin,
            byte[] serie, string fileName, byte[] certificates, byte[] ocsps,
            string fileTargetName) {
            // A null ocsps becomes an empty array, so the length sums and the final write can use
            // ocsps.Length directly.
            ocsps = ocsps == null ? new byte[0] : ocsps;
            TDer der = new TDer();
            // The attribute block's first byte is set to 0xA0 so that it sits in the signer info
            // under the implicit [0] tag. This changes the caller's array.
            authenticatedAttributes[0] = 0xA0;
            // The raw signature is wrapped as an OCTET STRING (tag 4). The signer info built from
            // it is then wrapped in a SET (49) to form the single-signer signerInfos field.
            sign = der.EncodeItem(4, 0, sign);
            byte[] signer = SignerInfo(issuerBin, serie, digest, authenticatedAttributes, sign);
            signer = der.EncodeItem(49, 0, signer);
            long lDigest = 0;
            FileStream fsDigest = null;
            // The content file is opened first because its length is needed to size every
            // enclosing header. If it cannot be opened, the method returns
            // FicheroIntermedioInaccesible without creating the target file.
            try {
                fsDigest = new FileStream(fileName, FileMode.Open, FileAccess.Read);
                lDigest = fsDigest.Length;
                    }
            catch {
                return (int)ETFiel.FicheroIntermedioInaccesible;
                    }

            // Dig is only the OCTET STRING header for lDigest bytes. The file's bytes are streamed
            // after it instead of being loaded into memory.
            byte[] Dig = der.EncodeItem(4, lDigest);

            // Each header's length is the sum of everything written after it inside it, built from
            // the inside out. Example: for a 1000-byte content file, content covers Dig.Length +
            // 1000, Content2 covers Data.Length + content.Length + Dig.Length + 1000, and each
            // outer header adds the next inner header's own length to the same total.
            byte[] content = der.EncodeItem(0xa0, Dig.Length + lDigest);
            byte[] Content2 = der.EncodeItem(48, Data.Length + content.Length + Dig.Length + lDigest);
            byte[] alg = der.EncodeItem(49, 0, GetKindDigest(digest));
            byte[] Sequence = der.EncodeItem(48, Version.Length + alg.Length + Content2.Length + Data.Length + content.Length + Dig.Length + lDigest + certificates.Length + ocsps.Length + signer.Length);
            byte[] ContentS = der.EncodeItem(0xa0, Sequence.Length + Version.Length + alg.Length + Content2.Length + Data.Length + content.Length + Dig.Length + lDigest + certificates.Length + ocsps.Length + signer.Length);
            byte[] SignedS = der.EncodeItem(48, SignedData.Length + ContentS.Length + Sequence.Length + Version.Length + alg.Length + Content2.Length + Data.Length + content.Length + Dig.Length + lDigest + certificates.Length + ocsps.Length + signer.Length);

            // The writes below must follow exactly the order assumed by the length sums: outer
            // SEQUENCE, SignedData OID, [0], SignedData SEQUENCE, Version, algorithm SET, content
            // info, file bytes, certificates, OCSP data and signer SET.
            int nResult = 0;
            FileStream fs = null;
            try {
                fs = new FileStream(fileTargetName, FileMode.Create, FileAccess.Write);
                fs.Write(SignedS, 0, SignedS.Length);
                fs.Write(SignedData, 0, SignedData.Length);
                fs.Write(ContentS, 0, ContentS.Length);
                fs.Write(Sequence, 0, Sequence.Length);
                fs.Write(Version, 0, Version.Length);
                fs.Write(alg, 0, alg.Length);
                fs.Write(Content2, 0, Content2.Length);
                fs.Write(Data, 0, Data.Length);
                fs.Write(content, 0, content.Length);
                fs.Write(Dig, 0, Dig.Length);
                byte[] buf = new byte[9000];
                int lengRead = 0;
                // Copies the content in 9000-byte chunks. The loop continues while a read fills
                // the whole buffer and stops after the first shorter read.
                do {

                    lengRead = fsDigest.Read(buf, 0, buf.Length);
                    if (lengRead > 0)
                        fs.Write(buf, 0, lengRead);
                } while (lengRead >= buf.Length);
                fs.Write(certificates, 0, certificates.Length);
                fs.Write(ocsps, 0, ocsps.Length);
                fs.Write(signer, 0, signer.Length);
            }
            catch {
                // Any write failure gives -3, and the partly written target file stays on disk.
                nResult = -3;
                }
            // Each stream is closed in its own try block, so a failure closing one does not skip
            // the other. fs is null if creating the target failed, and the empty catch absorbs
            // that case.
            try {
                fsDigest.Close();
            }
            catch { }
            try {
                fs.Close();
            }
            catch { }
            return nResult;

            }

        /// <summary>
        /// Same layout as the ComplementSign above, but the signer info comes from the SignerInfo
        /// overload that takes extended. If that returns null, the method returns -65 before
        /// touching any file.
        /// </summary>
        private int ComplementSign(byte[] authenticatedAttributes, byte[] sign, TPkcs1.TDigest digest, byte[] issuerBin, byte[] serie, string fileName, byte[] certificates, byte[] ocsps, string fileTargetName, TExtended extended) {
            ocsps = ocsps == null ? new byte[0] : ocsps;
            TDer der = new TDer();
            authenticatedAttributes[0] = 0xA0;
            sign = der.EncodeItem(4, 0, sign);
            byte[] signer = SignerInfo(issuerBin, serie, digest, authenticatedAttributes, sign, extended);
            if (signer == null)
                return -65;
            signer = der.EncodeItem(49, 0, signer);
            long lDigest = 0;
            FileStream fsDigest = null;
            try {
                fsDigest = new FileStream(fileName, FileMode.Open, FileAccess.Read);
                lDigest = fsDigest.Length;
            }
            catch {
                return (int)ETFiel.FicheroIntermedioInaccesible;
            }

            // As above, the content file's bytes follow this header directly and are counted
            // through lDigest in every enclosing length.
            byte[] Dig = der.EncodeItem(4, lDigest);

            byte[] content = der.EncodeItem(0xa0, Dig.Length + lDigest);
            byte[] Content2 = der.EncodeItem(48, Data.Length + content.Length + Dig.Length + lDigest);
            byte[] alg = der.EncodeItem(49, 0, GetKindDigest(digest));
            int clen = (ocsps == null) ? 0 : ocsps.Length;
            byte[] Sequence = der.EncodeItem(48, Version.Length + alg.Length + Content2.Length + Data.Length + content.Length + Dig.Length + lDigest + certificates.Length + clen + signer.Length);
            byte[] ContentS = der.EncodeItem(0xa0, Sequence.Length + Version.Length + alg.Length + Content2.Length + Data.Length + content.Length + Dig.Length + lDigest + certificates.Length + clen + signer.Length);
            byte[] SignedS = der.EncodeItem(48, SignedData.Length + ContentS.Length + Sequence.Length + Version.Length + alg.Length + Content2.Length + Data.Length + content.Length + Dig.Length + lDigest + certificates.Length + clen + signer.Length);

            int nResult = 0;
            FileStream fs = null;
            try {
                fs = new FileStream(fileTargetName, FileMode.Create, FileAccess.Write);
                fs.Write(SignedS, 0, SignedS.Length);
                fs.Write(SignedData, 0, SignedData.Length);
                fs.Write(ContentS, 0, ContentS.Length);
                fs.Write(Sequence, 0, Sequence.Length);
                fs.Write(Version, 0, Version.Length);
                fs.Write(alg, 0, alg.Length);
                fs.Write(Content2, 0, Content2.Length);
                fs.Write(Data, 0, Data.Length);
                fs.Write(content, 0, content.Length);
                fs.Write(Dig, 0, Dig.Length);
                byte[] buf = new byte[9000];
                int lengRead = 0;
                do {

                    lengRead = fsDigest.Read(buf, 0, buf.Length);
                    if (lengRead > 0)
                        fs.Write(buf, 0, lengRead);
                } while (lengRead >= buf.Length);
                fs.Write(certificates, 0, certificates.Length);
                if (ocsps != null)
                    fs.Write(ocsps, 0, ocsps.Length);
                fs.Write(signer, 0, signer.Length);
            }
            catch {
                nResult = -3;
            }
            try {
                fsDigest.Close();
            }
            catch { }
            try {
                fs.Close();
            }
            catch { }
            return nResult;

        }

        /// <summary>
        /// Builds the same structure without embedded content: Content2 is only the header for the
        /// Data OID, so no source file is opened and no content octets are written. A null signer
        /// info from SignerInfo gives -65.
        /// </summary>
        private int ComplementSign(byte[] authenticatedAttributes, byte[] sign, TPkcs1.TDigest digest, byte[] issuerBin, byte[] serie, byte[] certificates, byte[] ocsps, string fileTargetName, TExtended extended) {
            ocsps = ocsps == null ? new byte[0] : ocsps;
            TDer der = new TDer();
            authenticatedAttributes[0] = 0xA0;
            sign = der.EncodeItem(4, 0, sign);
            byte[] signer = SignerInfo(issuerBin, serie, digest, authenticatedAttributes, sign, extended);
            if (signer == null)
                return -65;
            signer = der.EncodeItem(49, 0, signer);
            byte[] Content2 = der.EncodeItem(48, Data.Length );
            byte[] alg = der.EncodeItem(49, 0, GetKindDigest(digest));
            int clen = (ocsps == null ) ? 0 : ocsps.Length;
            // The lengths follow the same inside-out rule without the content parts. For example,
            // Sequence covers Version, alg, Content2, Data, certificates, OCSP data and the signer
            // SET.
            byte[] Sequence = der.EncodeItem(48, Version.Length + alg.Length + Content2.Length + Data.Length  + certificates.Length + clen + signer.Length);
            byte[] ContentS = der.EncodeItem(0xa0, Sequence.Length + Version.Length + alg.Length + Content2.Length + Data.Length + certificates.Length + clen + signer.Length);
            byte[] SignedS = der.EncodeItem(48, SignedData.Length + ContentS.Length + Sequence.Length + Version.Length + alg.Length + Content2.Length + Data.Length + certificates.Length + clen + signer.Length);
            int nResult = 0;
            FileStream fs = null;
            try {
                fs = new FileStream(fileTargetName, FileMode.Create, FileAccess.Write);
                fs.Write(SignedS, 0, SignedS.Length);
                fs.Write(SignedData, 0, SignedData.Length);
                fs.Write(ContentS, 0, ContentS.Length);
                fs.Write(Sequence, 0, Sequence.Length);
                fs.Write(Version, 0, Version.Length);
                fs.Write(alg, 0, alg.Length);
                fs.Write(Content2, 0, Content2.Length);
                fs.Write(Data, 0, Data.Length);
                fs.Write(certificates, 0, certificates.Length);
                if (ocsps != null)
                    fs.Write(ocsps, 0, ocsps.Length);
                fs.Write(signer, 0, signer.Length);
            }
            catch {
                nResult = -3;
            }
            // fs is null if the target could not be created; the empty catch absorbs the failed
            // Close.
            try {
                fs.Close();
            }
            catch { }
            return nResult;

        }

        /// <summary>
        /// Adds a signer to an existing signature. The new signer info is merged with the
        /// SignerInfos already in pkcs7V3Descript into one SET (49) by EncodeUnionBlocks, and the
        /// content from fileTmp is embedded again around them.
        /// </summary>
        private int ComplementAddSign(byte[] authenticatedAttributes, byte[] sign, TPkcs1.TDigest digest, byte[] issuerBin,
            byte[] serie, byte[] certificates, byte[] ocsps, TPkcs7V3Descript pkcs7V3Descript, string fileTmp, string fileTargetName) {
            ocsps = ocsps == null ? new byte[0] : ocsps;
            TDer der = new TDer();
            authenticatedAttributes[0] = 0xA0;
            sign = der.EncodeItem(4, 0, sign);
            byte[] signer = SignerInfo(issuerBin, serie, digest, authenticatedAttributes, sign);
            // From here on, the merged SET takes the place of a single signer, so its length, not
            // the new signer's, enters every header sum and the final write.
            byte[] otroSigners = der.EncodeUnionBlocks(49, pkcs7V3Descript.SignerInfos, signer);
            long lDigest = 0;
            FileStream fsDigest = null;
            try {
                // fileTmp supplies the content bytes. If it cannot be opened, the method returns
                // FicheroIntermedioInaccesible before the target is created.
                fsDigest = new FileStream(fileTmp, FileMode.Open, FileAccess.Read);
                lDigest = fsDigest.Length;
            }
            catch {
                return (int)ETFiel.FicheroIntermedioInaccesible;
            }

            byte[] Dig = der.EncodeItem(4, lDigest);

            byte[] content = der.EncodeItem(0xa0, Dig.Length + lDigest);
            byte[] Content2 = der.EncodeItem(48, Data.Length + content.Length + Dig.Length + lDigest);
            byte[] alg = der.EncodeItem(49, 0, GetKindDigest(digest));
            byte[] Sequence = der.EncodeItem(48, Version.Length + alg.Length + Content2.Length + Data.Length + content.Length + Dig.Length + lDigest + certificates.Length + ocsps.Length + otroSigners.Length);
            byte[] ContentS = der.EncodeItem(0xa0, Sequence.Length + Version.Length + alg.Length + Content2.Length + Data.Length + content.Length + Dig.Length + lDigest + certificates.Length + ocsps.Length + otroSigners.Length);
            byte[] SignedS = der.EncodeItem(48, SignedData.Length + ContentS.Length + Sequence.Length + Version.Length + alg.Length + Content2.Length + Data.Length + content.Length + Dig.Length + lDigest + certificates.Length + ocsps.Length + otroSigners.Length);

            int nResult = 0;
            FileStream fs = null;
            try {
                fs = new FileStream(fileTargetName, FileMode.Create, FileAccess.Write);
                fs.Write(SignedS, 0, SignedS.Length);
                fs.Write(SignedData, 0, SignedData.Length);
                fs.Write(ContentS, 0, ContentS.Length);
                fs.Write(Sequence, 0, Sequence.Length);
                fs.Write(Version, 0, Version.Length);
                fs.Write(alg, 0, alg.Length);
                fs.Write(Content2, 0, Content2.Length);
                fs.Write(Data, 0, Data.Length);
                fs.Write(content, 0, content.Length);
                fs.Write(Dig, 0, Dig.Length);
                byte[] buf = new byte[9000];
                int lengRead = 0;
                do {

                    lengRead = fsDigest.Read(buf, 0, buf.Length);
                    if (lengRead > 0)
                        fs.Write(buf, 0, lengRead);
                } while (lengRead >= buf.Length);
                fs.Write(certificates, 0, certificates.Length);
                fs.Write(ocsps, 0, ocsps.Length);
                fs.Write(otroSigners, 0, otroSigners.Length);
            }
            catch {
                // Any write failure gives -3, as in ComplementSign.
                nResult = -3;
            }
            try {
                fsDigest.Close();
            }
            catch { }
            try {
                fs.Close();
            }
            catch { }
            return nResult;

        }

        /// <summary>
        /// Variant of the method above that uses the SignerInfo overload with extended. A null
        /// signer info returns -65 before the merge or any file access.
        /// </summary>
        private int ComplementAddSign(byte[] authenticatedAttributes, byte[] sign, TPkcs1.TDigest digest, byte[] issuerBin,
            byte[] serie, byte[] certificates, byte[] ocsps, TPkcs7V3Descript pkcs7V3Descript, string fileTmp, string fileTargetName, TExtended extended) {
            ocsps = ocsps == null ? new byte[0] : ocsps;
            TDer der = new TDer();
            authenticatedAttributes[0] = 0xA0;
            sign = der.EncodeItem(4, 0, sign);
            byte[] signer = SignerInfo(issuerBin, serie, digest, authenticatedAttributes, sign, extended);
            if (signer == null)
                return -65;
            byte[] otroSigners = der.EncodeUnionBlocks(49, pkcs7V3Descript.SignerInfos, signer);
            long lDigest = 0;
            FileStream fsDigest = null;
            try {
                fsDigest = new FileStream(fileTmp, FileMode.Open, FileAccess.Read);
                lDigest = fsDigest.Length;
            }
            catch {
                return (int)ETFiel.FicheroIntermedioInaccesible;
            }

            byte[] Dig = der.EncodeItem(4, lDigest);

            byte[] content = der.EncodeItem(0xa0, Dig.Length + lDigest);
            byte[] Content2 = der.EncodeItem(48, Data.Length + content.Length + Dig.Length + lDigest);
            byte[] alg = der.EncodeItem(49, 0, GetKindDigest(digest));
            int clen = (ocsps == null) ? 0 : ocsps.Length;
            byte[] Sequence = der.EncodeItem(48, Version.Length + alg.Length + Content2.Length + Data.Length + content.Length + Dig.Length + lDigest + certificates.Length + clen + otroSigners.Length);
            byte[] ContentS = der.EncodeItem(0xa0, Sequence.Length + Version.Length + alg.Length + Content2.Length + Data.Length + content.Length + Dig.Length + lDigest + certificates.Length + clen + otroSigners.Length);
            byte[] SignedS = der.EncodeItem(48, SignedData.Length + ContentS.Length + Sequence.Length + Version.Length + alg.Length + Content2.Length + Data.Length + content.Length + Dig.Length + lDigest + certificates.Length + clen + otroSigners.Length);

            int nResult = 0;
            FileStream fs = null;
            try {
                fs = new FileStream(fileTargetName, FileMode.Create, FileAccess.Write);
                fs.Write(SignedS, 0, SignedS.Length);
                fs.Write(SignedData, 0, SignedData.Length);
                fs.Write(ContentS, 0, ContentS.Length);
                fs.Write(Sequence, 0, Sequence.Length);
                fs.Write(Version, 0, Version.Length);
                fs.Write(alg, 0, alg.Length);
                fs.Write(Content2, 0, Content2.Length);
                fs.Write(Data, 0, Data.Length);
                fs.Write(content, 0, content.Length);
                fs.Write(Dig, 0, Dig.Length);
                byte[] buf = new byte[9000];
                int lengRead = 0;
                do {

                    lengRead = fsDigest.Read(buf, 0, buf.Length);
                    if (lengRead > 0)
                        fs.Write(buf, 0, lengRead);
                } while (lengRead >= buf.Length);
                fs.Write(certificates, 0, certificates.Length);
                if (ocsps != null)
                    fs.Write(ocsps, 0, ocsps.Length);
                fs.Write(otroSigners, 0, otroSigners.Length);
            }
            catch {
                nResult = -3;
            }
            try {
                fsDigest.Close();
            }
            catch { }
            try {
                fs.Close();
            }
            catch { }
            return nResult;

                }

        /// <summary>
        /// Builds the multi-signer structure in memory without embedded content, merging the
        /// existing SignerInfos with the new one as above, and returns the bytes instead of writing
        /// a file.
        /// </summary>
        private byte[] ComplementAddSign(byte[] authenticatedAttributes, byte[] sign, TPkcs1.TDigest digest, byte[] issuerBin, byte[] serie, byte[] certificates, byte[] ocsps, TPkcs7V3Descript pkcs7V3Descript) {
            ocsps = ocsps == null ? new byte[0] : ocsps;
            TDer der = new TDer();
            authenticatedAttributes[0] = 0xA0;
            sign = der.EncodeItem(4, 0, sign);
            byte[] signer = SignerInfo(issuerBin, serie, digest, authenticatedAttributes, sign);
            byte[] otroSigners = der.EncodeUnionBlocks(49, pkcs7V3Descript.SignerInfos, signer);
            byte[] Content2 = der.EncodeItem(48, Data.Length );
            byte[] alg = der.EncodeItem(49, 0, GetKindDigest(digest));
            byte[] Sequence = der.EncodeItem(48, Version.Length + alg.Length + Content2.Length + Data.Length + certificates.Length + ocsps.Length + otroSigners.Length);
            byte[] ContentS = der.EncodeItem(0xa0, Sequence.Length + Version.Length + alg.Length + Content2.Length + Data.Length + certificates.Length + ocsps.Length + otroSigners.Length);
            byte[] SignedS = der.EncodeItem(48, SignedData.Length + ContentS.Length + Sequence.Length + Version.Length + alg.Length + Content2.Length + Data.Length + certificates.Length + ocsps.Length + otroSigners.Length);

            // Write errors are caught and ignored, so the returned array holds whatever was
            // written before any failure.
            MemoryStream fs = new MemoryStream();
            try {
                fs.Write(SignedS, 0, SignedS.Length);
                fs.Write(SignedData, 0, SignedData.Length);
                fs.Write(ContentS, 0, ContentS.Length);
                fs.Write(Sequence, 0, Sequence.Length);
                fs.Write(Version, 0, Version.Length);
                fs.Write(alg, 0, alg.Length);
                fs.Write(Content2, 0, Content2.Length);
                fs.Write(Data, 0, Data.Length);
                fs.Write(certificates, 0, certificates.Length);
                fs.Write(ocsps, 0, ocsps.Length);
                fs.Write(otroSigners, 0, otroSigners.Length);
            }
            catch (Exception ex) {
                ex.ToString();

            }
            return fs.ToArray();

        }
    }
}
