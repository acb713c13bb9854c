/*
 * Merges several single-signer SignedData encodings into one, and decodes SignedData from a file
 * or from memory. Each FinishSign overload first decodes every input and checks its state,
 * appending certificates, OCSP blocks and signer infos through TDer.UnionBlocks; the overloads
 * that take byte[] data or a file also compare each input's messageDigest attribute with a hash of
 * the payload. Only after every input is accepted are the length headers computed, since they
 * depend on the finished sizes, and emitted to memory or a target file, with file payloads copied
 * in chunks. Instance members Version, Data, SignedData, MessageDigest, SignedDataEx and DataEx
 * supply fixed bytes for encoding and comparison. The DecodePkcs7 overloads return
 * TPkcs7V3Descript, whose State is 0 on success and negative on a parse failure.
 */
using System;
using System.Collections;
using System.IO;

namespace TFielLib
{
    public partial class TPkcs7
    {
        /// <summary>
        /// Builds the result in memory with this.Data under a SEQUENCE header as the encapsulated
        /// content and no payload bytes after it. Any input that throws while decoding, decodes
        /// with a non-zero State, or whose first signer entry has a non-zero State makes the method
        /// return null before anything is emitted.
        /// </summary>
        public byte[] FinishSign(ArrayList pkcs7)
        {
            TDer oDer = new TDer();
            // The accumulators start null and are extended by one UnionBlocks call per input, so
            // after the loop they hold the pieces of every accepted input.
            byte[] Certs = null;
            byte[] SignerInfos = null;
            byte[] Ocsps = null;
            byte[] intKindDigest = null;

            for (int i = 0; i < pkcs7.Count; i++)
            {
                TPkcs7V3Descript info = null;

                try
                {
                    // Decoding exceptions are swallowed; info then stays null and the check below
                    // turns that into a null result.
                    info = DecodeSinglePkcs7((byte[])pkcs7[i]);
                }
                catch
                {
                }

                if (info == null)
                    return null;

                if (info.State != 0)
                    return null;

                Certs = oDer.UnionBlocks(Certs, info.Certificates);

                Ocsps = oDer.UnionBlocks(Ocsps, info.Ocsps);

                SignerInfos = oDer.UnionBlocks(SignerInfos, info.SignerInfos);
                // Overwritten on every pass, so the digestAlgorithms SET of the output carries
                // only the last input's KindDigest.
                intKindDigest = info.KindDigest;

                // Only information[0] is checked here.
                TPkcs7Information[] information = GetInformation(info);
                int state = information[0].State;
                if (state != 0)
                    return null;

                try
                {
                    byte[] pAuthenticated = oDer.DecodeItem(information[0].AuthenticatedAttributes);
                    while (true)
                    {
                        byte[] intProvAuthAtt = null;
                        oDer.Separate2Block(pAuthenticated, out intProvAuthAtt, out pAuthenticated);
                        if (intProvAuthAtt == null || intProvAuthAtt.Length <= 0)
                            break;

                        byte[] pOid = null;
                        byte[] pVal = null;
                        intProvAuthAtt = oDer.DecodeItem(intProvAuthAtt);
                        oDer.Separate2Block(intProvAuthAtt, out pOid, out pVal);
                        if (oDer.CompareArray(pOid, MessageDigest))
                        {
                            pVal = oDer.DecodeItem(pVal);
                            pVal = oDer.DecodeItem(pVal);
                        }
                    }
                }
                catch
                {
                }
            }

            try
            {
                // Wraps the merged certificates under context tag [0] (0xA0); a failed encode is
                // ignored and leaves Certs as it was.
                Certs = oDer.EncodeItem(0xA0, 0x00, Certs);
            }
            catch
            {
            }

            try
            {
                // Same for the OCSP blocks under [1] (0xA1); ilOcsp below counts this block only
                // when Ocsps is non-null.
                Ocsps = oDer.EncodeItem(0xA1, 0x00, Ocsps);
            }
            catch
            {
            }

            try
            {
                // Signer infos become a SET (0x31), the last field written.
                SignerInfos = oDer.EncodeItem(0x31, 0x00, SignerInfos);
            }
            catch
            {
            }



            // Header only: the two-argument EncodeItem form is used for headers whose content is
            // written to the stream after them, here the this.Data bytes.
            byte[] pStrData = oDer.EncodeItem(0x30, (long)this.Data.Length);
            byte[] pArrayDigest = oDer.EncodeItem(0x31, 0x00, intKindDigest);
            int ilOcsp = Ocsps == null ? 0 : Ocsps.Length;
            // Each length is the sum of every byte written after this header. Example: Version 3,
            // pArrayDigest 15, pStrData 2, Data 11, Certs 1000, no Ocsps and SignerInfos 500 give
            // 1531.
            byte[] signedDataSeq = oDer.EncodeItem(0x30, (long)(this.Version.Length + pArrayDigest.Length +
                pStrData.Length + this.Data.Length + Certs.Length + ilOcsp + SignerInfos.Length));
            // The [0] wrapper counts the signedDataSeq header plus the same content; with the
            // 4-byte long-form header that 1531 needs, the example gives 1535.
            byte[] contentDataSeq = oDer.EncodeItem(0xA0, (long)(signedDataSeq.Length + this.Version.Length + pArrayDigest.Length +
                pStrData.Length + this.Data.Length + Certs.Length + ilOcsp + SignerInfos.Length));
            // The outermost SEQUENCE counts SignedData, both inner headers and all content, so
            // every header's length equals the bytes the stream receives after it.
            byte[] daSIG = oDer.EncodeItem(0x30,
                (long)(this.SignedData.Length + contentDataSeq.Length + signedDataSeq.Length + this.Version.Length + pArrayDigest.Length +
                pStrData.Length + this.Data.Length + Certs.Length + ilOcsp + SignerInfos.Length));

            byte[] Bloques = null;
            MemoryStream oMemory = new MemoryStream();
            try
            {
                // The write order must match the nesting the headers describe; moving or dropping
                // a write without changing the sums above makes the lengths disagree with the
                // bytes.
                oMemory.Write(daSIG, 0, daSIG.Length);
                oMemory.Write(this.SignedData, 0, this.SignedData.Length);
                oMemory.Write(contentDataSeq, 0, contentDataSeq.Length);
                oMemory.Write(signedDataSeq, 0, signedDataSeq.Length);
                oMemory.Write(this.Version, 0, this.Version.Length);
                oMemory.Write(pArrayDigest, 0, pArrayDigest.Length);
                oMemory.Write(pStrData, 0, pStrData.Length);
                oMemory.Write(this.Data, 0, this.Data.Length);
                oMemory.Write(Certs, 0, Certs.Length);
                // A null Ocsps is skipped, matching ilOcsp being 0 in the sums.
                if (Ocsps != null)
                    oMemory.Write(Ocsps, 0, Ocsps.Length);
                oMemory.Write(SignerInfos, 0, SignerInfos.Length);
            }
            catch
            {
                // A write failure returns null instead of a partial buffer.
                return null;
            }

            Bloques = oMemory.ToArray();
            oMemory.Close();

            return (Bloques);
        }
        /// <summary>
        /// Embeds data as an OCTET STRING inside [0] after this.Data, and accepts each input only
        /// if its first signer's MessageDigest attribute equals the digest of data, computed with
        /// the algorithm implied by the attribute's length. Every rejection returns null.
        /// </summary>
        public byte[] FinishSign(byte[] data, ArrayList pkcs7)
        {
            TDer oDer = new TDer();
            byte[] Certs = null;
            byte[] SignerInfos = null;
            byte[] Ocsps = null;
            byte[] intKindDigest = null;

            for (int i = 0; i < pkcs7.Count; i++)
            {
                TPkcs7V3Descript info = null;

                try
                {
                    info = DecodeSinglePkcs7((byte[])pkcs7[i]);
                }
                catch
                {
                }

                if (info == null)
                    return null;

                if (info.State != 0)
                    return null;

                Certs = oDer.UnionBlocks(Certs, info.Certificates);

                Ocsps = oDer.UnionBlocks(Ocsps, info.Ocsps);

                SignerInfos = oDer.UnionBlocks(SignerInfos, info.SignerInfos);
                intKindDigest = info.KindDigest;

                TPkcs7Information[] information = GetInformation(info);
                int state = information[0].State;
                if (state != 0)
                    return null;

                // Set only when the MessageDigest attribute is found and equal; anything else,
                // including an exception during the walk, leaves it false.
                bool digestMatched = false;
                try
                {
                    // The attribute block is unwrapped once, then each pass peels the first
                    // attribute off the front with Separate2Block and keeps the remainder in
                    // pAuthenticated; a null or empty head ends the walk.
                    byte[] pAuthenticated = oDer.DecodeItem(information[0].AuthenticatedAttributes);
                    while (true)
                    {
                        byte[] intProvAuthAtt = null;
                        oDer.Separate2Block(pAuthenticated, out intProvAuthAtt, out pAuthenticated);
                        if (intProvAuthAtt == null || intProvAuthAtt.Length <= 0)
                            break;

                        byte[] pOid = null;
                        byte[] pVal = null;
                        // Each attribute is unwrapped and split into its OID and its value.
                        intProvAuthAtt = oDer.DecodeItem(intProvAuthAtt);
                        oDer.Separate2Block(intProvAuthAtt, out pOid, out pVal);
                        if (oDer.CompareArray(pOid, MessageDigest))
                        {
                            // Two unwraps: first the value SET, then the OCTET STRING inside it,
                            // leaving the digest bytes.
                            pVal = oDer.DecodeItem(pVal);
                            pVal = oDer.DecodeItem(pVal);

                            //Calculamos messageDigest
                            TPkcs1.TDigest dig = TPkcs1.TDigest.None;
                            // The algorithm is chosen by digest length; a 32-byte value selects
                            // Sha2, so data is hashed with Sha2 for the comparison, and a length
                            // outside the five listed leaves None.
                            if (pVal.Length == 16)
                                dig = TPkcs1.TDigest.Md5;
                            else if (pVal.Length == 20)
                                dig = TPkcs1.TDigest.Sha1;
                            else if (pVal.Length == 32)
                                dig = TPkcs1.TDigest.Sha2;
                            else if (pVal.Length == 48)
                                dig = TPkcs1.TDigest.Sha384;
                            else if (pVal.Length == 64)
                                dig = TPkcs1.TDigest.Sha512;

                            TPkcs1 pkcs = new TPkcs1();
                            byte[] messageDigest = pkcs.Digest(data, dig);

                            // A mismatch rejects the whole merge at once.
                            if (!oDer.CompareArray(pVal, messageDigest))
                                return null;
                            digestMatched = true;
                            // Only the first MessageDigest attribute is compared; the walk stops
                            // here.
                            break;
                        }
                    }
                }
                catch
                {
                }

                // Rejects inputs whose attributes lack a MessageDigest entry or could not be
                // walked.
                if (!digestMatched)
                    return null;
            }

            try
            {
                Certs = oDer.EncodeItem(0xA0, 0x00, Certs);
            }
            catch
            {
            }

            try
            {
                Ocsps = oDer.EncodeItem(0xA1, 0x00, Ocsps);
            }
            catch
            {
            }

            try
            {
                SignerInfos = oDer.EncodeItem(0x31, 0x00, SignerInfos);
            }
            catch
            {
            }

            // Datos is the OCTET STRING header for data and pStrData wraps it in [0]. Example: 100
            // bytes of data give the short-form header 04 64, so pStrData counts 102.
            byte[] Datos = oDer.EncodeItem(0x04, (long)data.Length);
            byte[] pStrData = oDer.EncodeItem(0xA0, (long)(Datos.Length + data.Length));
            // dataProv is the encapsulated content SEQUENCE: this.Data followed by the [0] block,
            // so its length counts this.Data, both headers and data.
            byte[] dataProv = oDer.EncodeItem(0x30,
                (long)(this.Data.Length + pStrData.Length + Datos.Length + data.Length));
            byte[] pArrayDigest = oDer.EncodeItem(0x31, 0x00, intKindDigest);
            int ilOcsp = Ocsps == null ? 0 : Ocsps.Length;
            byte[] signedDataSeq = oDer.EncodeItem(0x30,
                (long)(this.Version.Length + pArrayDigest.Length + dataProv.Length + this.Data.Length + pStrData.Length
                + Datos.Length + data.Length + Certs.Length + ilOcsp + SignerInfos.Length));
            byte[] contentDataSeq = oDer.EncodeItem(0xA0, (long)(signedDataSeq.Length + this.Version.Length + pArrayDigest.Length + dataProv.Length +
                this.Data.Length + pStrData.Length + Datos.Length + data.Length + Certs.Length + ilOcsp + SignerInfos.Length));
            byte[] daSIG = oDer.EncodeItem(0x30, (long)(this.SignedData.Length + contentDataSeq.Length + signedDataSeq.Length + this.Version.Length + pArrayDigest.Length + dataProv.Length +
                this.Data.Length + pStrData.Length + Datos.Length + data.Length + Certs.Length + ilOcsp + SignerInfos.Length));

            byte[] Bloques = null;
            MemoryStream oMemory = new MemoryStream();
            try
            {
                // Writes follow the header nesting; data itself goes between Datos and Certs.
                oMemory.Write(daSIG, 0, daSIG.Length);
                oMemory.Write(this.SignedData, 0, this.SignedData.Length);
                oMemory.Write(contentDataSeq, 0, contentDataSeq.Length);
                oMemory.Write(signedDataSeq, 0, signedDataSeq.Length);
                oMemory.Write(this.Version, 0, this.Version.Length);
                oMemory.Write(pArrayDigest, 0, pArrayDigest.Length);
                oMemory.Write(dataProv, 0, dataProv.Length);
                oMemory.Write(this.Data, 0, this.Data.Length);
                oMemory.Write(pStrData, 0, pStrData.Length);
                oMemory.Write(Datos, 0, Datos.Length);
                oMemory.Write(data, 0, data.Length);
                oMemory.Write(Certs, 0, Certs.Length);
                if (Ocsps != null)
                    oMemory.Write(Ocsps, 0, Ocsps.Length);
                oMemory.Write(SignerInfos, 0, SignerInfos.Length);
                // ToArray runs inside the try, so a failure there also returns null.
                Bloques = oMemory.ToArray();
            }
            catch
            {
                return null;
            }
            oMemory.Close();
            return (Bloques);
        }

        /// <summary>
        /// File variant: the payload is read from fileName, its digest is taken from the file, and
        /// the SignedData is written to targetName. Returns 0 on success or a negative code: -162
        /// for an empty file, -163 when an input cannot be decoded, -164 for a non-zero decode
        /// State, -101 for a missing or mismatching digest, -166 or -165 for copy or write
        /// failures; a non-zero signer state is returned unchanged.
        /// </summary>
        public int FinishSign(string fileName, ArrayList pkcs7, string targetName)
        {
            TDer oDer = new TDer();
            // FileInfo.Length throws FileNotFoundException for a missing file, and nothing here
            // catches it.
            System.IO.FileInfo file = new System.IO.FileInfo(fileName);
            long lenData = file.Length;
            if (lenData <= 0)
                return (-162);
            byte[] Ocsps = null;
            byte[] Certs = null;
            byte[] SignerInfos = null;
            byte[] intKindDigest = null;
            for (int i = 0; i < pkcs7.Count; i++)
            {
                TPkcs7V3Descript info = null;

                try
                {
                    info = DecodeSinglePkcs7((byte[])pkcs7[i]);
                }
                catch
                {
                }

                if (info == null)
                    return (-163);

                if (info.State != 0)
                    return (-164);

                // Console output only; the number printed is the byte length of this input's
                // certificate block.
                Console.WriteLine("Analizando certificado: " + info.Certificates.Length);

                Certs = oDer.UnionBlocks(Certs, info.Certificates);

                Ocsps = oDer.UnionBlocks(Ocsps, info.Ocsps);

                SignerInfos = oDer.UnionBlocks(SignerInfos, info.SignerInfos);
                intKindDigest = info.KindDigest;

                TPkcs7Information[] information = GetInformation(info);
                int state = information[0].State;
                if (state != 0)
                    return (state);

                bool digestMatched = false;
                try
                {
                    byte[] pAuthenticated = oDer.DecodeItem(information[0].AuthenticatedAttributes);
                    while (true)
                    {
                        byte[] intProvAuthAtt = null;
                        oDer.Separate2Block(pAuthenticated, out intProvAuthAtt, out pAuthenticated);
                        if (intProvAuthAtt == null || intProvAuthAtt.Length <= 0)
                            break;

                        byte[] pOid = null;
                        byte[] pVal = null;
                        intProvAuthAtt = oDer.DecodeItem(intProvAuthAtt);
                        oDer.Separate2Block(intProvAuthAtt, out pOid, out pVal);
                        if (oDer.CompareArray(pOid, MessageDigest))
                        {
                            pVal = oDer.DecodeItem(pVal);
                            pVal = oDer.DecodeItem(pVal);

                            //Calculamos messageDigest
                            TPkcs1.TDigest dig = TPkcs1.TDigest.None;
                            if (pVal.Length == 16)
                                dig = TPkcs1.TDigest.Md5;
                            else if (pVal.Length == 20)
                                dig = TPkcs1.TDigest.Sha1;
                            else if (pVal.Length == 32)
                                dig = TPkcs1.TDigest.Sha2;
                            else if (pVal.Length == 48)
                                dig = TPkcs1.TDigest.Sha384;
                            else if (pVal.Length == 64)
                                dig = TPkcs1.TDigest.Sha512;

                            TPkcs1 pkcs = new TPkcs1();
                            // The digest is taken from fileName, once for each input.
                            byte[] messageDigest = pkcs.Digest(fileName, dig);

                            if (!oDer.CompareArray(pVal, messageDigest))
                                return (-101);
                            digestMatched = true;
                            break;
                        }
                    }
                }
                catch
                {
                }

                if (!digestMatched)
                    return (-101);
            }
            try
            {
                Certs = oDer.EncodeItem(0xA0, 0x00, Certs);
            }
            catch
            {
            }

            try
            {
                Ocsps = oDer.EncodeItem(0xA1, 0x00, Ocsps);
            }
            catch
            {
            }

            try
            {
                SignerInfos = oDer.EncodeItem(0x31, 0x00, SignerInfos);
            }
            catch
            {
            }

            // lenData is a long, so these header sums are computed in long arithmetic.
            byte[] Datos = oDer.EncodeItem(0x04, lenData);
            byte[] pStrData = oDer.EncodeItem(0xA0, Datos.Length + lenData);
            byte[] dataProv = oDer.EncodeItem(0x30, this.Data.Length + pStrData.Length + Datos.Length + lenData);
            byte[] pArrayDigest = oDer.EncodeItem(0x31, 0x00, intKindDigest);
            int ilOcsp = Ocsps == null ? 0 : Ocsps.Length;
            byte[] signedDataSeq = oDer.EncodeItem(0x30,
                this.Version.Length + pArrayDigest.Length + dataProv.Length + this.Data.Length
                + pStrData.Length + Datos.Length + lenData + Certs.Length + ilOcsp + SignerInfos.Length);
            byte[] contentDataSeq = oDer.EncodeItem(0xA0, signedDataSeq.Length + this.Version.Length + pArrayDigest.Length + dataProv.Length +
                this.Data.Length + pStrData.Length + Datos.Length + lenData + Certs.Length + ilOcsp + SignerInfos.Length);
            byte[] daSIG = oDer.EncodeItem(0x30, this.SignedData.Length + contentDataSeq.Length + signedDataSeq.Length + this.Version.Length + pArrayDigest.Length + dataProv.Length +
                this.Data.Length + pStrData.Length + Datos.Length + lenData + Certs.Length + ilOcsp + SignerInfos.Length);

            int ret = 0;
            FileStream fsTarget = null;
            try
            {
                // FileMode.Create truncates an existing target, so a failed run can leave it
                // partly written.
                fsTarget = new FileStream(targetName, FileMode.Create, FileAccess.Write);
                fsTarget.Write(daSIG, 0, daSIG.Length);
                fsTarget.Write(this.SignedData, 0, this.SignedData.Length);
                fsTarget.Write(contentDataSeq, 0, contentDataSeq.Length);
                fsTarget.Write(signedDataSeq, 0, signedDataSeq.Length);
                fsTarget.Write(this.Version, 0, this.Version.Length);
                fsTarget.Write(pArrayDigest, 0, pArrayDigest.Length);
                fsTarget.Write(dataProv, 0, dataProv.Length);
                fsTarget.Write(this.Data, 0, this.Data.Length);
                fsTarget.Write(pStrData, 0, pStrData.Length);
                fsTarget.Write(Datos, 0, Datos.Length);
                // The payload goes after its headers in 9000-byte chunks rather than as one array.
                FileStream src = null;
                try
                {
                    byte[] buf = new byte[9000];
                    src = new FileStream(fileName, FileMode.Open, FileAccess.Read);
                    int len;
                    do
                    {
                        len = src.Read(buf, 0, buf.Length);
                        if (len > 0)
                            fsTarget.Write(buf, 0, len);
                    } while (len >= buf.Length);
                }
                catch
                {
                    // A copy failure records -166 but writing continues with the trailing blocks;
                    // a later outer failure replaces it with -165.
                    ret = -166;
                }
                try
                {
                    // If the source never opened, src is null and the resulting exception is
                    // swallowed here.
                    src.Close();
                }
                catch
                {
                }

                fsTarget.Write(Certs, 0, Certs.Length);
                if (Ocsps != null)
                    fsTarget.Write(Ocsps, 0, Ocsps.Length);
                fsTarget.Write(SignerInfos, 0, SignerInfos.Length);
            }
            catch
            {
                // -165 covers failures opening or writing the target, including ones after the
                // payload copy.
                ret = -165;
            }
            try
            {
                // Close runs even after a failure; if the target never opened, fsTarget is null
                // and the exception is swallowed.
                fsTarget.Close();
            }
            catch
            {
            }

            return (ret);
        }

        /// <summary>
        /// Same as the three-argument overload, except that checkDigest false accepts inputs
        /// without hashing the file or requiring a MessageDigest attribute.
        /// </summary>
        public int FinishSign(string fileName, ArrayList pkcs7, string targetName, bool checkDigest)
        {
            TDer oDer = new TDer();
            System.IO.FileInfo file = new System.IO.FileInfo(fileName);
            long lenData = file.Length;
            if (lenData <= 0)
                return (-162);
            byte[] Ocsps = null;
            byte[] Certs = null;
            byte[] SignerInfos = null;
            byte[] intKindDigest = null;

            for (int i = 0; i < pkcs7.Count; i++)
            {
                TPkcs7V3Descript info = null;

                try
                {
                    info = DecodeSinglePkcs7((byte[])pkcs7[i]);
                }
                catch
                {
                }

                if (info == null)
                    return (-163);

                if (info.State != 0)
                    return (-164);

                Certs = oDer.UnionBlocks(Certs, info.Certificates);

                Ocsps = oDer.UnionBlocks(Ocsps, info.Ocsps);

                SignerInfos = oDer.UnionBlocks(SignerInfos, info.SignerInfos);
                intKindDigest = info.KindDigest;

                TPkcs7Information[] information = GetInformation(info);
                int state = information[0].State;
                if (state != 0)
                    return (state);

                bool digestMatched = false;
                try
                {
                    byte[] pAuthenticated = oDer.DecodeItem(information[0].AuthenticatedAttributes);
                    while (true)
                    {
                        byte[] intProvAuthAtt = null;
                        oDer.Separate2Block(pAuthenticated, out intProvAuthAtt, out pAuthenticated);
                        if (intProvAuthAtt == null || intProvAuthAtt.Length <= 0)
                            break;

                        byte[] pOid = null;
                        byte[] pVal = null;
                        intProvAuthAtt = oDer.DecodeItem(intProvAuthAtt);
                        oDer.Separate2Block(intProvAuthAtt, out pOid, out pVal);
                        if (oDer.CompareArray(pOid, MessageDigest))
                        {
                            // With checkDigest false the walk still stops at the MessageDigest
                            // attribute but neither hashes nor compares.
                            if (checkDigest)
                            {
                                pVal = oDer.DecodeItem(pVal);
                                pVal = oDer.DecodeItem(pVal);

                                //Calculamos messageDigest
                                TPkcs1.TDigest dig = TPkcs1.TDigest.None;
                                if (pVal.Length == 16)
                                    dig = TPkcs1.TDigest.Md5;
                                else if (pVal.Length == 20)
                                    dig = TPkcs1.TDigest.Sha1;
                                else if (pVal.Length == 32)
                                    dig = TPkcs1.TDigest.Sha2;
                                else if (pVal.Length == 48)
                                    dig = TPkcs1.TDigest.Sha384;
                                else if (pVal.Length == 64)
                                    dig = TPkcs1.TDigest.Sha512;

                                TPkcs1 pkcs = new TPkcs1();
                                byte[] messageDigest = pkcs.Digest(fileName, dig);

                                if (!oDer.CompareArray(pVal, messageDigest))
                                    return (-101);
                                digestMatched = true;
                            }
                            break;
                        }
                    }
                }
                catch
                {
                }

                // The rejection applies only when checking was requested; with checkDigest false
                // even a walk that threw is accepted.
                if (checkDigest && !digestMatched)
                    return (-101);
            }

            try
            {
                Certs = oDer.EncodeItem(0xA0, 0x00, Certs);
            }
            catch
            {
            }

            try
            {
                Ocsps = oDer.EncodeItem(0xA1, 0x00, Ocsps);
            }
            catch
            {
            }

            try
            {
                SignerInfos = oDer.EncodeItem(0x31, 0x00, SignerInfos);
            }
            catch
            {
            }

            byte[] Datos = oDer.EncodeItem(0x04, lenData);
            byte[] pStrData = oDer.EncodeItem(0xA0, Datos.Length + lenData);
            byte[] dataProv = oDer.EncodeItem(0x30, this.Data.Length + pStrData.Length + Datos.Length + lenData);
            byte[] pArrayDigest = oDer.EncodeItem(0x31, 0x00, intKindDigest);
            int ilOcsp = Ocsps == null ? 0 : Ocsps.Length;
            byte[] signedDataSeq = oDer.EncodeItem(0x30,
                this.Version.Length + pArrayDigest.Length + dataProv.Length + this.Data.Length
                + pStrData.Length + Datos.Length + lenData + Certs.Length + ilOcsp + SignerInfos.Length);
            byte[] contentDataSeq = oDer.EncodeItem(0xA0, signedDataSeq.Length + this.Version.Length + pArrayDigest.Length + dataProv.Length +
                this.Data.Length + pStrData.Length + Datos.Length + lenData + Certs.Length + ilOcsp + SignerInfos.Length);
            byte[] daSIG = oDer.EncodeItem(0x30, this.SignedData.Length + contentDataSeq.Length + signedDataSeq.Length + this.Version.Length + pArrayDigest.Length + dataProv.Length +
                this.Data.Length + pStrData.Length + Datos.Length + lenData + Certs.Length + ilOcsp + SignerInfos.Length);

            int ret = 0;
            FileStream fsTarget = null;
            try
            {
                fsTarget = new FileStream(targetName, FileMode.Create, FileAccess.Write);
                fsTarget.Write(daSIG, 0, daSIG.Length);
                fsTarget.Write(this.SignedData, 0, this.SignedData.Length);
                fsTarget.Write(contentDataSeq, 0, contentDataSeq.Length);
                fsTarget.Write(signedDataSeq, 0, signedDataSeq.Length);
                fsTarget.Write(this.Version, 0, this.Version.Length);
                fsTarget.Write(pArrayDigest, 0, pArrayDigest.Length);
                fsTarget.Write(dataProv, 0, dataProv.Length);
                fsTarget.Write(this.Data, 0, this.Data.Length);
                fsTarget.Write(pStrData, 0, pStrData.Length);
                fsTarget.Write(Datos, 0, Datos.Length);
                FileStream src = null;
                try
                {
                    byte[] buf = new byte[9000];
                    src = new FileStream(fileName, FileMode.Open, FileAccess.Read);
                    int len;
                    do
                    {
                        len = src.Read(buf, 0, buf.Length);
                        if (len > 0)
                            fsTarget.Write(buf, 0, len);
                    } while (len >= buf.Length);
                }
                catch
                {
                    ret = -166;
                }
                try
                {
                    src.Close();
                }
                catch
                {
                }

                fsTarget.Write(Certs, 0, Certs.Length);
                if (Ocsps != null)
                    fsTarget.Write(Ocsps, 0, Ocsps.Length);
                fsTarget.Write(SignerInfos, 0, SignerInfos.Length);
            }
            catch
            {
                ret = -165;
            }
            try
            {
                fsTarget.Close();
            }
            catch
            {
            }

            return (ret);
        }

        /// <summary>
        /// Rebuilds each signer instead of copying it: inputs go through DecodePkcs7(byte[]), and
        /// for each the first signer's certificate, signature, authenticated attributes and Ocsp
        /// come from GetInformation and are reassembled with SignerInfo. Return codes match the
        /// file FinishSign overloads.
        /// </summary>
        public int FinishSignRespaldo(string fileName, ArrayList pkcs7, string targetName)
        {
            TDer oDer = new TDer();
            System.IO.FileInfo file = new System.IO.FileInfo(fileName);
            long lenData = file.Length;
            if (lenData <= 0)
                return (-162);
            byte[] ocsps = null;
            byte[] certificates = null;
            byte[] signerInfos = null;
            byte[] intKindDigest = null;

            for (int i = 0; i < pkcs7.Count; i++)
            {
                TPkcs7V3Descript info = null;

                try
                {
                    info = DecodePkcs7((byte[])pkcs7[i]);
                }
                catch
                {
                }

                if (info == null)
                    return (-163);

                if (info.State != 0)
                    return (-164);

                // As elsewhere, the last input's KindDigest becomes the output digestAlgorithms.
                intKindDigest = info.KindDigest;

                TPkcs7Information[] information = GetInformation(info);
                byte[] protoCert = information[0].Certificate;
                // The raw signature is wrapped as an OCTET STRING before it is passed to
                // SignerInfo.
                byte[] sign = oDer.EncodeItem(0x04, 0x00, information[0].Sign);
                string sellingTime = information[0].DateTime;
                string strData = information[0].StrData;
                string strSign = information[0].StrSign;
                byte[] ocsp = information[0].Ocsp;
                byte[] authenticatedAtt = information[0].AuthenticatedAttributes;
                int state = information[0].State;
                if (state != 0)
                    return (state);

                // Declared outside the walk because the algorithm picked from the attribute length
                // is also passed to SignerInfo below.
                TPkcs1.TDigest dig = TPkcs1.TDigest.None;

                bool digestMatched = false;
                try
                {
                    byte[] pAuthenticated = oDer.DecodeItem(authenticatedAtt);
                    while (true)
                    {
                        byte[] intProvAuthAtt = null;
                        oDer.Separate2Block(pAuthenticated, out intProvAuthAtt, out pAuthenticated);
                        if (intProvAuthAtt == null || intProvAuthAtt.Length <= 0)
                            break;

                        byte[] pOid = null;
                        byte[] pVal = null;
                        intProvAuthAtt = oDer.DecodeItem(intProvAuthAtt);
                        oDer.Separate2Block(intProvAuthAtt, out pOid, out pVal);
                        if (oDer.CompareArray(pOid, MessageDigest))
                        {
                            pVal = oDer.DecodeItem(pVal);
                            pVal = oDer.DecodeItem(pVal);

                            if (pVal.Length == 16)
                                dig = TPkcs1.TDigest.Md5;
                            else if (pVal.Length == 20)
                                dig = TPkcs1.TDigest.Sha1;
                            else if (pVal.Length == 32)
                                dig = TPkcs1.TDigest.Sha2;
                            else if (pVal.Length == 48)
                                dig = TPkcs1.TDigest.Sha384;
                            else if (pVal.Length == 64)
                                dig = TPkcs1.TDigest.Sha512;

                            //Calculamos messageDigest
                            TPkcs1 pkcs = new TPkcs1();

                            byte[] messageDigest = messageDigest = pkcs.Digest(fileName, dig);

                            if (!oDer.CompareArray(pVal, messageDigest))
                                return (-101);
                            digestMatched = true;
                            break;
                        }
                    }
                }
                catch
                {
                }

                if (!digestMatched)
                    return (-101);

                TX509 x509 = new TX509();
                // The certificate is decoded to obtain IssuerBin and Serie for SignerInfo; this
                // one certificate per input is what the output's certificate block receives.
                TX509.CertificateProperties prop = x509.DecodeCertificate(protoCert);
                certificates = oDer.UnionBlocks(certificates, protoCert);

                byte[] signerInfo = SignerInfo(prop.IssuerBin, prop.Serie, dig, authenticatedAtt, sign);
                signerInfos = oDer.UnionBlocks(signerInfos, signerInfo);

                // The first signer's Ocsp is merged once per input.
                ocsps = oDer.UnionBlocks(ocsps, ocsp);
            }

            // These encodes are not wrapped in try, so an exception here reaches the caller.
            certificates = oDer.EncodeItem(0xA0, 0x00, certificates);
            signerInfos = oDer.EncodeItem(0x31, 0x00, signerInfos);
            // When ocsps is null no [1] block is built, and ilOcsp below is 0.
            ocsps = ocsps == null ? null : oDer.EncodeItem(0xA1, 0x00, ocsps);

            byte[] Datos = oDer.EncodeItem(0x04, lenData);
            byte[] pStrData = oDer.EncodeItem(0xA0, Datos.Length + lenData);
            byte[] dataProv = oDer.EncodeItem(0x30, this.Data.Length + pStrData.Length + Datos.Length + lenData);
            byte[] pArrayDigest = oDer.EncodeItem(0x31, 0x00, intKindDigest);
            int ilOcsp = ocsps == null ? 0 : ocsps.Length;
            byte[] signedDataSeq = oDer.EncodeItem(0x30,
                this.Version.Length + pArrayDigest.Length + dataProv.Length + this.Data.Length
                + pStrData.Length + Datos.Length + lenData + certificates.Length + ilOcsp + signerInfos.Length);
            byte[] contentDataSeq = oDer.EncodeItem(0xA0, signedDataSeq.Length + this.Version.Length + pArrayDigest.Length + dataProv.Length +
                this.Data.Length + pStrData.Length + Datos.Length + lenData + certificates.Length + ilOcsp + signerInfos.Length);
            byte[] daSIG = oDer.EncodeItem(0x30, this.SignedData.Length + contentDataSeq.Length + signedDataSeq.Length + this.Version.Length + pArrayDigest.Length + dataProv.Length +
                this.Data.Length + pStrData.Length + Datos.Length + lenData + certificates.Length + ilOcsp + signerInfos.Length);

            int ret = 0;
            FileStream os = null;

            try
            {
                os = new FileStream(targetName, FileMode.Create, FileAccess.Write);
                os.Write(daSIG, 0, daSIG.Length);
                os.Write(this.SignedData, 0, this.SignedData.Length);
                os.Write(contentDataSeq, 0, contentDataSeq.Length);
                os.Write(signedDataSeq, 0, signedDataSeq.Length);
                os.Write(this.Version, 0, this.Version.Length);
                os.Write(pArrayDigest, 0, pArrayDigest.Length);
                os.Write(dataProv, 0, dataProv.Length);
                os.Write(this.Data, 0, this.Data.Length);
                os.Write(pStrData, 0, pStrData.Length);
                os.Write(Datos, 0, Datos.Length);

                FileStream path = null;
                try
                {
                    byte[] buf = new byte[9000];
                    path = new FileStream(fileName, FileMode.Open, FileAccess.Read);
                    int len;
                    do
                    {
                        len = path.Read(buf, 0, buf.Length);
                        if (len > 0)
                            os.Write(buf, 0, len);
                    } while (len >= buf.Length);
                }
                catch
                {
                    ret = -166;
                }
                try
                {
                    path.Close();
                }
                catch
                {
                }

                os.Write(certificates, 0, certificates.Length);
                if (ocsps != null)
                    os.Write(ocsps, 0, ocsps.Length);
                os.Write(signerInfos, 0, signerInfos.Length);
            }
            catch
            {
                ret = -165;
            }
            try
            {
                os.Close();
            }
            catch
            {
            }

            return (ret);
        }

        /// <summary>
        /// Parses a SignedData from a file one item at a time, copying the embedded payload to
        /// tmpData so it is not held as one array. Each structural mismatch closes the file and
        /// returns a descriptor with its own negative State; from -8 on, the digest algorithm block
        /// read so far is included.
        /// </summary>
        public TPkcs7V3Descript DecodePkcs7(string fileName, string tmpData)
        {
            FileStream ptr = null;
            try
            {
                ptr = new System.IO.FileStream(fileName, System.IO.FileMode.Open, System.IO.FileAccess.Read);
            }
            catch
            {
                // -1: the file could not be opened.
                return (new TPkcs7V3Descript(-1));
            }
            TItem item = DecodeFileItem(ptr);
            // The outer item must be a SEQUENCE (48, that is 0x30), else -2.
            if (item.Id != 48)
            {
                try
                {
                    ptr.Close();
                }
                catch
                {
                }
                return (new TPkcs7V3Descript(-2));
            }
            TDer oDer = new TDer();
            byte[] contentDataSeq = DecodeFileBuffer(ptr);
            // The content type bytes must equal SignedDataEx, else -3.
            if (!oDer.CompareArray(contentDataSeq, SignedDataEx))
            {
                try
                {
                    ptr.Close();
                }
                catch
                {
                }
                return (new TPkcs7V3Descript(-3));
            }
            // Next come the [0] wrapper (160, that is 0xA0, else -4) and the SignedData SEQUENCE
            // (48, else -5).
            item = DecodeFileItem(ptr);
            if (item.Id != 160)
            {
                try
                {
                    ptr.Close();
                }
                catch
                {
                }
                return (new TPkcs7V3Descript(-4));
            }
            item = DecodeFileItem(ptr);
            if (item.Id != 48)
            {
                try
                {
                    ptr.Close();
                }
                catch
                {
                }
                return (new TPkcs7V3Descript(-5));
            }
            byte[] signedDataSeq = DecodeFileBuffer(ptr);
            // The first buffer read here is the version; its first byte must be 1, else -6.
            if (signedDataSeq[0] != 1)
            {
                try
                {
                    ptr.Close();
                }
                catch
                {
                }
                return (new TPkcs7V3Descript(-6));
            }
            int idsd = 0;
            // The digestAlgorithms block is kept as read and returned with every later result.
            byte[] pArrayDigest = DecodeFileBuffer(ptr);
            item = DecodeFileItem(ptr);
            if (item.Id != 48)
            {
                try
                {
                    ptr.Close();
                }
                catch
                {
                }
                return (new TPkcs7V3Descript(-8, pArrayDigest));
            }
            // A zero SizeBuffer marks an item whose end is not given by a length; idsd counts such
            // items so that many closing buffers are consumed after the payload.
            if (item.SizeBuffer == 0)
                idsd++;
            byte[] dataProv = DecodeFileBuffer(ptr);
            // The encapsulated content type must equal DataEx, else -9.
            if (!oDer.CompareArray(dataProv, DataEx))
            {
                try
                {
                    ptr.Close();
                }
                catch
                {
                }
                return (new TPkcs7V3Descript(-9, pArrayDigest));
            }
            item = DecodeFileItem(ptr);
            // An Id of 0 here skips the payload section; otherwise it must be the [0] wrapper
            // (160), else -10.
            if (item.Id != 00)
            {
                if (item.Id != 160)
                {
                    try
                    {
                        ptr.Close();
                    }
                    catch
                    {
                    }
                    return (new TPkcs7V3Descript(-10, pArrayDigest));
                }
                if (item.SizeBuffer == 0)
                    idsd++;
                FileStream fs = null;
                try
                {
                    // With an empty tmpData no file is created and the payload is read and
                    // discarded; a failure creating the file returns -13.
                    if (tmpData != "")
                        fs = new FileStream(tmpData, FileMode.Create, FileAccess.Write);
                }
                catch (Exception e)
                {
                    e.ToString();
                    try
                    {
                        ptr.Close();
                    }
                    catch
                    {
                    }
                    return (new TPkcs7V3Descript(-13, pArrayDigest));
                }
                item = DecodeFileItem(ptr);
                // Tag 04 is a primitive OCTET STRING of known length, copied in chunks of at most
                // 9000 bytes. Example: 20000 bytes are read as 9000, 9000 and 2000, and flen
                // reaches 0.
                if (item.Id == 04)
                {
                    int flen = item.SizeBuffer;
                    byte[] buf = new byte[flen >= 9000 ? 9000 : flen];
                    int tamBuf;
                    do
                    {
                        tamBuf = flen > buf.Length ? 9000 : flen;
                        int bufLen = 0;
                        try
                        {
                            bufLen = ptr.Read(buf, 0, tamBuf);
                        }
                        catch
                        {
                        }
                        // A read that returns nothing before flen reaches 0 closes both streams
                        // and returns -14; a zero-length OCTET STRING, whose first read asks for 0
                        // bytes, also takes this exit.
                        if (bufLen <= 0)
                        {
                            try
                            {
                                ptr.Close();
                            }
                            catch
                            {
                            }
                            try
                            {
                                if (fs != null)
                                    fs.Close();
                            }
                            catch
                            {
                            }
                            return (new TPkcs7V3Descript(-14, pArrayDigest));
                        }
                        if (fs != null)
                        {
                            try
                            {
                                fs.Write(buf, 0, bufLen);
                            }
                            catch
                            {
                            }
                        }
                        flen -= bufLen;
                    } while (flen != 0);
                    // Consumes the closing buffers counted in idsd for the open-ended wrappers
                    // around the payload.
                    for (int i = 0; i < idsd; i++)
                        DecodeFileBuffer(ptr);
                }
                // Tag 0x24 is a constructed OCTET STRING: segments are read one at a time until an
                // empty buffer, each written to tmpData.
                if (item.Id == 0x24)
                {
                    while (true)
                    {
                        byte[] Item = DecodeFileBuffer(ptr);
                        if (Item.Length == 0)
                            break;

                        if (fs != null)
                        {
                            try
                            {
                                fs.Write(Item, 0, Item.Length);
                            }
                            catch
                            {
                            }
                        }
                    }
                    for (int i = 0; i < idsd; i++)
                        DecodeFileBuffer(ptr);
                }
                if (fs != null)
                {
                    try
                    {
                        fs.Close();
                    }
                    catch
                    {
                    }
                }
            }
            // idsd is reset; the trailing blocks below handle their open-ended form through
            // SizeBuffer directly.
            idsd = 0;
            byte[] Certs = null;
            byte[] SignerInfos = null;
            byte[] Ocsps = null;
            // Reads trailing blocks until a tag other than 160, 161 or 49 appears, which also ends
            // the parse.
            while (true)
            {
                item = DecodeFileItem(ptr);
                if (item.Id == 160)
                {
                    // Open-ended form: each inner item is read, re-wrapped under a SEQUENCE header
                    // (0x30) and appended to any value already collected.
                    if (item.SizeBuffer == 0)
                    {
                        while (true)
                        {
                            byte[] Item = DecodeFileBuffer(ptr);
                            if (Item.Length == 0)
                                break;
                            Item = oDer.EncodeItem(0x30, 0x00, Item);
                            Certs = oDer.UnionBlocks(Certs, Item);
                        }
                    }
                    else
                    {
                        // Definite form: the content is read as one array of SizeBuffer bytes,
                        // replacing any earlier value.
                        Certs = new byte[item.SizeBuffer];
                        try
                        {
                            ptr.Read(Certs, 0, item.SizeBuffer);
                        }
                        catch
                        {
                        }
                    }
                }
                else if (item.Id == 161)
                {
                    // Tag 161 (0xA1) holds the OCSP blocks, handled the same way.
                    if (item.SizeBuffer == 0)
                    {
                        while (true)
                        {
                            byte[] Item = DecodeFileBuffer(ptr);
                            if (Item.Length == 0)
                                break;
                            Item = oDer.EncodeItem(0x30, 0x00, Item);
                            Ocsps = oDer.UnionBlocks(Ocsps, Item);
                        }
                    }
                    else
                    {
                        Ocsps = new byte[item.SizeBuffer];
                        try
                        {
                            ptr.Read(Ocsps, 0, item.SizeBuffer);
                        }
                        catch
                        {
                        }
                    }
                }
                else if (item.Id == 49)
                {
                    // Tag 49 (0x31) is the signerInfos SET, handled the same way.
                    if (item.SizeBuffer == 0)
                    {
                        while (true)
                        {
                            byte[] Item = DecodeFileBuffer(ptr);
                            if (Item.Length == 0)
                                break;
                            Item = oDer.EncodeItem(0x30, 0x00, Item);
                            SignerInfos = oDer.UnionBlocks(SignerInfos, Item);
                        }
                    }
                    else
                    {
                        SignerInfos = new byte[item.SizeBuffer];
                        try
                        {
                            ptr.Read(SignerInfos, 0, item.SizeBuffer);
                        }
                        catch
                        {
                        }
                    }
                }
                else
                    break;
            }
            try
            {
                ptr.Close();
            }
            catch
            {
            }
            // State 0 with the digest algorithms and the contents of the three trailing blocks; a
            // block absent from the file stays null.
            return (new TPkcs7V3Descript(0, pArrayDigest, Certs, SignerInfos, Ocsps));
        }

        /// <summary>
        /// Parses a SignedData held in memory by repeated unwrap and split, with no payload
        /// extraction. Only the content type (-3) and version (-6) checks produce a negative State.
        /// </summary>
        public TPkcs7V3Descript DecodePkcs7(byte[] pkcs7)
        {
            TDer oDer = new TDer();

            pkcs7 = oDer.DecodeItem(pkcs7);
            byte[] pOid = null;
            byte[] pVal = null;
            oDer.Separate2Block(pkcs7, out pOid, out pVal);
            // The first element is unwrapped before comparison with SignedDataEx, so only its
            // content bytes are compared.
            pOid = oDer.DecodeItem(pOid);
            if (!oDer.CompareArray(pOid, SignedDataEx))
                return (new TPkcs7V3Descript(-3));

            // Two unwraps: the [0] wrapper, then the SignedData SEQUENCE.
            byte[] daSd = oDer.DecodeItem(pVal);
            daSd = oDer.DecodeItem(daSd);
            pOid = null;
            pVal = null;
            oDer.Separate2Block(daSd, out pOid, out pVal);
            // pOid still holds the version's tag and length, so index 2 is its first content byte
            // when the length fits in one byte; it must be 1.
            if (pOid[2] != 1)
                return (new TPkcs7V3Descript(-6));

            oDer.Separate2Block(pVal, out pOid, out pVal);
            // The digest algorithm SET is unwrapped, so its content bytes are returned.
            byte[] pArrayDigest = oDer.DecodeItem(pOid);

            byte[] dataProv = null;
            // The encapsulated content is taken off the front so the loop starts at the optional
            // blocks.
            oDer.Separate2Block(pVal, out dataProv, out pVal);

            byte[] Features = null;
            byte[] Ocsps = null;
            byte[] SignerInfos = null;

            // Classifies the remaining blocks by their first tag byte; each is unwrapped, and a
            // later block with the same tag replaces an earlier one. The loop ends through the
            // catch when splitting fails.
            while (true)
            {
                try
                {
                    oDer.Separate2Block(pVal, out pOid, out pVal);
                }
                catch
                {
                    break;
                }

                if (pOid[0] == 0xA0)
                {
                    Features = oDer.DecodeItem(pOid);
                    continue;
                }
                if (pOid[0] == 0xA1)
                {
                    Ocsps = oDer.DecodeItem(pOid);
                    continue;
                }
                if (pOid[0] == 0x31)
                {
                    SignerInfos = oDer.DecodeItem(pOid);
                    continue;
                }
                else if (pOid.Length < 0)
                    break;
            }
            // Features holds the certificate block contents and fills the certificates slot of the
            // descriptor.
            return (new TPkcs7V3Descript(0, pArrayDigest, Features, SignerInfos, Ocsps));
        }
    }
}
