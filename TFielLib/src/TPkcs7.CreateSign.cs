/*
 * Builds DER-encoded signed-data structures in the PKCS#7/CMS layout from a file hash or from
 * ready-made parts. The file-based overloads hash the file and get a certificate by name lookup,
 * from a PFX, or as given. They build and sign the authenticated attributes, then pass the pieces
 * to ComplementSign and return its integer code. The byte[] overloads take a caller-supplied
 * digest, or external attributes, signature and certificate, and assemble the whole ContentInfo in
 * a MemoryStream themselves. Every path signs the attributes with first byte 0x31 and switches it
 * to 0xA0 only when placing them inside SignerInfo. The shared members Data, Version and
 * SignedData are read on each build.
 */
using System;
using System.IO;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;

namespace TFielLib
{
    public partial class TPkcs7
    {
        /// <summary>
        /// SHA-1 is fixed for both the file hash and the signature, and the certificate is found
        /// through TX509 by cnSerie. Failures return early in a fixed order: hash (-25),
        /// certificate (Criptográfico), signature (FirmaConClaveIncorrecta). Otherwise the result
        /// is whatever ComplementSign returns.
        /// </summary>
        public int CreateSign(string fileName, string fileTargetName, string cnSerie, string data, string signedData)
        {
            TPkcs1 Pkcs1 = new TPkcs1();

            // The file is hashed before any certificate work, so an unreadable file returns -25
            // without touching the certificate store.
            byte[] MessageDigest = Pkcs1.Digest(fileName, TPkcs1.TDigest.Sha1);
            if (MessageDigest == null)
                return -25;

            TX509 tX509 = new TX509();
            X509Certificate2 Certificate = tX509.Certificate(cnSerie);
            if (Certificate == null)
                return (int)ETFiel.Criptográfico; // -0x20 incompatible certificate

            // The digest goes into the authenticated attributes together with GetDateZ(), data and
            // signedData. These attribute bytes are what gets signed, not the file itself.
            byte[] AuthenticatedAttributes = this.AuthenticatedAttributes(GetDateZ(), MessageDigest, data, signedData);
            // DER requires the signature to cover the attributes encoded as a SET OF (tag 0x31).
            // The first byte is forced to 0x31 before signing so the signed bytes match what a
            // verifier rebuilds.
            AuthenticatedAttributes[0] = 0x31;
            // The signature covers the whole attribute array, tag byte included. Changing any byte
            // of AuthenticatedAttributes after this line, other than the tag switch the assemblers
            // do, makes the signature invalid.
            byte[] Signature = Pkcs1.Signature(Certificate, AuthenticatedAttributes, TPkcs1.TDigest.Sha1);
            if (Signature == null)
                return (int)ETFiel.FirmaConClaveIncorrecta; // Error al firmar
            else
            {
                // The certificate is decoded only to take IssuerBin and Serie, which identify the
                // signer by issuer and serial number inside SignerInfo.
                TX509.CertificateProperties prop = tX509.DecodeCertificate(Certificate.RawData);
                // The raw certificate is wrapped under tag 0xA0, the context-specific [0] slot
                // that holds certificates in signed data.
                byte[] _Certificate = new TDer().EncodeItem(0xA0, 0, Certificate.RawData);

                // The attributes are passed on still tagged 0x31. Null stands for "no OCSP block",
                // and fileTargetName tells ComplementSign where the result goes.
                return ComplementSign(AuthenticatedAttributes, Signature, TPkcs1.TDigest.Sha1, prop.IssuerBin, prop.Serie, fileName, _Certificate, null, fileTargetName);
            }
        }


        /// <summary>
        /// Same flow as the SHA-1 overload, but the caller's digest drives both the file hash and
        /// the signature, so the two always use the same algorithm.
        /// </summary>
        public int CreateSign(string fileName, string fileTargetName, string cnSerie, TPkcs1.TDigest digest, string data, string signedData)
        {
            TPkcs1 Pkcs1 = new TPkcs1();

            byte[] MessageDigest = Pkcs1.Digest(fileName, digest);
            if (MessageDigest == null)
                return -25;

            TX509 tX509 = new TX509();
            X509Certificate2 Certificate = tX509.Certificate(cnSerie);
            if (Certificate == null)
                return (int)ETFiel.Criptográfico; // -0x20 incompatible certificate

            byte[] AuthenticatedAttributes = this.AuthenticatedAttributes(GetDateZ(), MessageDigest, data, signedData);
            AuthenticatedAttributes[0] = 0x31;
            byte[] Signature = Pkcs1.Signature(Certificate, AuthenticatedAttributes, digest);
            if (Signature == null)
                return (int)ETFiel.FirmaConClaveIncorrecta; // Error al firmar
            else
            {
                TX509.CertificateProperties prop = tX509.DecodeCertificate(Certificate.RawData);
                byte[] _Certificate = new TDer().EncodeItem(0xA0, 0, Certificate.RawData);

                return ComplementSign(AuthenticatedAttributes, Signature, digest, prop.IssuerBin, prop.Serie, fileName, _Certificate, null, fileTargetName);
            }
        }


        /// <summary>
        /// Adds an OCSP block to the cnSerie flow. Once the signature succeeds, GetOcspExt is
        /// called with the certificate serial and extended, and extended is passed on to
        /// ComplementSign.
        /// </summary>
        public int CreateSign(string fileName, string fileTargetName, string cnSerie, TPkcs1.TDigest digest, string data, string signedData, TExtended extended)
        {
            TPkcs1 Pkcs1 = new TPkcs1();

            byte[] MessageDigest = Pkcs1.Digest(fileName, digest);
            if (MessageDigest == null)
                return -25;

            TX509 tX509 = new TX509();
            X509Certificate2 Certificate = tX509.Certificate(cnSerie);
            if (Certificate == null)
                return (int)ETFiel.Criptográfico; // -0x20 incompatible certificate

            byte[] AuthenticatedAttributes = this.AuthenticatedAttributes(GetDateZ(), MessageDigest, data, signedData);
            AuthenticatedAttributes[0] = 0x31;
            byte[] Signature = Pkcs1.Signature(Certificate, AuthenticatedAttributes, digest);
            if (Signature == null)
                return (int)ETFiel.FirmaConClaveIncorrecta; // Error al firmar
            else
            {
                TX509.CertificateProperties prop = tX509.DecodeCertificate(Certificate.RawData);
                // Null from GetOcspExt aborts with FaltanExtensionesOcsp. An empty array is a
                // valid "nothing to add" answer and only leads to omitting the block.
                byte[] OcspExt = GetOcspExt(prop.Serie, extended);
                if (OcspExt == null)
                {
                    return (int)ETFiel.FaltanExtensionesOcsp;
                }
                TDer Der = new TDer();
                // A non-empty OCSP payload is wrapped under tag 0xA1 ([1]); an empty one becomes
                // null, which ComplementSign receives as "absent".
                byte[] _OcspExt = (OcspExt.Length != 0) ? Der.EncodeItem(0xA1, 0, OcspExt) : null;

                byte[] _Certificate = Der.EncodeItem(0xA0, 0, Certificate.RawData);

                return ComplementSign(AuthenticatedAttributes, Signature, digest, prop.IssuerBin, prop.Serie, fileName, _Certificate, _OcspExt, fileTargetName, extended);
            }
        }


        /// <summary>
        /// Same flow as the SHA-1 cnSerie overload, but the certificate and its private key come
        /// from PFX bytes opened with password instead of a lookup.
        /// </summary>
        public int CreateSign(string fileName, string fileTargetName, byte[] pfx, string password, string data, string signedData)
        {
            TPkcs1 Pkcs1 = new TPkcs1();

            byte[] MessageDigest = Pkcs1.Digest(fileName, TPkcs1.TDigest.Sha1);
            if (MessageDigest == null)
                return -25;

            // An unreadable PFX or wrong password shows up as an exception from this constructor,
            // which propagates to the caller instead of becoming a return code.
            X509Certificate2 Certificate = new X509Certificate2(pfx, password);
            if (Certificate == null)
                return (int)ETFiel.Criptográfico; // -0x20 incompatible certificate

            byte[] AuthenticatedAttributes = this.AuthenticatedAttributes(GetDateZ(), MessageDigest, data, signedData);
            AuthenticatedAttributes[0] = 0x31;
            byte[] Signature = Pkcs1.Signature(Certificate, AuthenticatedAttributes, TPkcs1.TDigest.Sha1);
            if (Signature == null)
                return (int)ETFiel.FirmaConClaveIncorrecta; // Error al firmar
            else
            {
                // TX509 is created only here, because the certificate came from the PFX and is
                // needed only to read IssuerBin and Serie.
                TX509 tX509 = new TX509();
                TX509.CertificateProperties prop = tX509.DecodeCertificate(Certificate.RawData);
                byte[] _Certificate = new TDer().EncodeItem(0xA0, 0, Certificate.RawData);

                return ComplementSign(AuthenticatedAttributes, Signature, TPkcs1.TDigest.Sha1, prop.IssuerBin, prop.Serie, fileName, _Certificate, null, fileTargetName);
            }
        }


        /// <summary>
        /// PFX-based flow with a caller-chosen digest used for both the file hash and the
        /// signature.
        /// </summary>
        public int CreateSign(string fileName, string fileTargetName, byte[] pfx, string password, TPkcs1.TDigest digest, string data, string signedData)
        {
            TPkcs1 Pkcs1 = new TPkcs1();
            byte[] MessageDigest = Pkcs1.Digest(fileName, digest);
            if (MessageDigest == null)
                return -25;

            X509Certificate2 Certificate = new X509Certificate2(pfx, password);
            if (Certificate == null)
                return (int)ETFiel.Criptográfico; // -0x20 incompatible certificate

            byte[] AuthenticatedAttributes = this.AuthenticatedAttributes(GetDateZ(), MessageDigest, data, signedData);
            AuthenticatedAttributes[0] = 0x31;
            byte[] Signature = Pkcs1.Signature(Certificate, AuthenticatedAttributes, digest);
            if (Signature == null)
                return (int)ETFiel.FirmaConClaveIncorrecta; // Error al firmar
            else
            {
                TX509 tX509 = new TX509();
                TX509.CertificateProperties prop = tX509.DecodeCertificate(Certificate.RawData);
                byte[] _Certificate = new TDer().EncodeItem(0xA0, 0, Certificate.RawData);

                return ComplementSign(AuthenticatedAttributes, Signature, digest, prop.IssuerBin, prop.Serie, fileName, _Certificate, null, fileTargetName);
            }
        }


        /// <summary>
        /// PFX-based flow with digest choice and the OCSP step. The OCSP block is fetched after
        /// signing, so a missing OCSP answer is reported after the signature work is already done.
        /// </summary>
        public int CreateSign(string fileName, string fileTargetName, byte[] pfx, string password, TPkcs1.TDigest digest, string data, string signedData, TExtended extended)
        {
            TPkcs1 Pkcs1 = new TPkcs1();
            byte[] MessageDigest = Pkcs1.Digest(fileName, digest);
            if (MessageDigest == null)
                return -25;

            X509Certificate2 Certificate = new X509Certificate2(pfx, password);
            if (Certificate == null)
                return (int)ETFiel.Criptográfico; // -0x20 incompatible certificate

            byte[] AuthenticatedAttributes = this.AuthenticatedAttributes(GetDateZ(), MessageDigest, data, signedData);
            AuthenticatedAttributes[0] = 0x31;
            byte[] Signature = Pkcs1.Signature(Certificate, AuthenticatedAttributes, digest);
            if (Signature == null)
                return (int)ETFiel.FirmaConClaveIncorrecta; // Error al firmar
            else
            {
                TX509 tX509 = new TX509();
                TX509.CertificateProperties prop = tX509.DecodeCertificate(Certificate.RawData);
                byte[] OcspExt = GetOcspExt(prop.Serie, extended);
                if (OcspExt == null)
                {
                    return (int)ETFiel.FaltanExtensionesOcsp;
                }
                TDer Der = new TDer();
                byte[] _OcspExt = (OcspExt.Length != 0) ? Der.EncodeItem(0xA1, 0, OcspExt) : null;

                byte[] _Certificate = Der.EncodeItem(0xA0, 0, Certificate.RawData);

                return ComplementSign(AuthenticatedAttributes, Signature, digest, prop.IssuerBin, prop.Serie, fileName, _Certificate, _OcspExt, fileTargetName, extended);
            }
        }


        /// <summary>
        /// The caller supplies the X509Certificate2 directly; the signature is made with whatever
        /// key context carries, with SHA-1 fixed.
        /// </summary>
        public int CreateSign(string fileName, string fileTargetName, X509Certificate2 context, string data, string signedData)
        {
            TPkcs1 Pkcs1 = new TPkcs1();
            byte[] MessageDigest = Pkcs1.Digest(fileName, TPkcs1.TDigest.Sha1);
            if (MessageDigest == null)
                return -25;

            byte[] AuthenticatedAttributes = this.AuthenticatedAttributes(GetDateZ(), MessageDigest, data, signedData);
            AuthenticatedAttributes[0] = 0x31;
            byte[] Signature = Pkcs1.Signature(context, AuthenticatedAttributes, TPkcs1.TDigest.Sha1);
            if (Signature == null)
                return (int)ETFiel.FirmaConClaveIncorrecta; // Error al firmar
            else
            {
                TX509 tX509 = new TX509();
                TX509.CertificateProperties prop = tX509.DecodeCertificate(context.RawData);
                byte[] _Certificate = new TDer().EncodeItem(0xA0, 0, context.RawData);

                return ComplementSign(AuthenticatedAttributes, Signature, TPkcs1.TDigest.Sha1, prop.IssuerBin, prop.Serie, fileName, _Certificate, null, fileTargetName);
            }
        }


        /// <summary>
        /// Direct-certificate flow with a caller-chosen digest. There is no certificate lookup
        /// step, so the only early returns are -25 and FirmaConClaveIncorrecta.
        /// </summary>
        public int CreateSign(string fileName, string fileTargetName, X509Certificate2 context, TPkcs1.TDigest digest, string data, string signedData)
        {
            TPkcs1 Pkcs1 = new TPkcs1();
            byte[] MessageDigest = Pkcs1.Digest(fileName, digest);
            if (MessageDigest == null)
                return -25;

            byte[] AuthenticatedAttributes = this.AuthenticatedAttributes(GetDateZ(), MessageDigest, data, signedData);
            AuthenticatedAttributes[0] = 0x31;
            byte[] Signature = Pkcs1.Signature(context, AuthenticatedAttributes, digest);
            if (Signature == null)
                return (int)ETFiel.FirmaConClaveIncorrecta; // Error al firmar
            else
            {
                TX509 tX509 = new TX509();
                TX509.CertificateProperties prop = tX509.DecodeCertificate(context.RawData);
                byte[] _Certificate = new TDer().EncodeItem(0xA0, 0, context.RawData);

                return ComplementSign(AuthenticatedAttributes, Signature, digest, prop.IssuerBin, prop.Serie, fileName, _Certificate, null, fileTargetName);
            }
        }


        /// <summary>
        /// Direct-certificate flow with digest choice and the OCSP step. It follows the same
        /// null/empty rules as the other extended overloads.
        /// </summary>
        public int CreateSign(string fileName, string fileTargetName, X509Certificate2 context, TPkcs1.TDigest digest, string data, string signedData, TExtended extended)
        {
            TPkcs1 Pkcs1 = new TPkcs1();
            byte[] MessageDigest = Pkcs1.Digest(fileName, digest);
            if (MessageDigest == null)
                return -25;

            byte[] AuthenticatedAttributes = this.AuthenticatedAttributes(GetDateZ(), MessageDigest, data, signedData);
            AuthenticatedAttributes[0] = 0x31;
            byte[] Signature = Pkcs1.Signature(context, AuthenticatedAttributes, digest);
            if (Signature == null)
                return (int)ETFiel.FirmaConClaveIncorrecta; // Error al firmar
            else
            {
                TX509 tX509 = new TX509();
                TX509.CertificateProperties prop = tX509.DecodeCertificate(context.RawData);
                // The bytes come from GetOcspExt, as in the other extended overloads; only the
                // variable name differs.
                byte[] OcspServer = GetOcspExt(prop.Serie, extended);
                if (OcspServer == null)
                {
                    return (int)ETFiel.FaltanExtensionesOcsp;
                }
                TDer Der = new TDer();
                byte[] _OcspServer = (OcspServer.Length != 0) ? Der.EncodeItem(0xA1, 0, OcspServer) : null;
                byte[] _Certificate = Der.EncodeItem(0xA0, 0, context.RawData);

                return ComplementSign(AuthenticatedAttributes, Signature, digest, prop.IssuerBin, prop.Serie, fileName, _Certificate, _OcspServer, fileTargetName, extended);
            }
        }


        /// <summary>
        /// Same as the direct-certificate extended overload except for the final call: fileName is
        /// used only to hash the file and is not passed to ComplementSign.
        /// </summary>
        public int CreateSignNoData(string fileName, string fileTargetName, X509Certificate2 context, TPkcs1.TDigest digest, string data, string signedData, TExtended extended)
        {
            TPkcs1 Pkcs1 = new TPkcs1();
            byte[] MessageDigest = Pkcs1.Digest(fileName, digest);
            if (MessageDigest == null)
                return -25;

            byte[] AuthenticatedAttributes = this.AuthenticatedAttributes(GetDateZ(), MessageDigest, data, signedData);
            AuthenticatedAttributes[0] = 0x31;
            byte[] Signature = Pkcs1.Signature(context, AuthenticatedAttributes, digest);
            if (Signature == null)
                return (int)ETFiel.FirmaConClaveIncorrecta; // Error al firmar
            else
            {
                TX509 tX509 = new TX509();
                TX509.CertificateProperties prop = tX509.DecodeCertificate(context.RawData);
                byte[] OcspServer = GetOcspExt(prop.Serie, extended);
                if (OcspServer == null)
                {
                    return (int)ETFiel.FaltanExtensionesOcsp;
                }
                TDer Der = new TDer();
                byte[] _OcspServer = (OcspServer.Length != 0) ? Der.EncodeItem(0xA1, 0, OcspServer) : null;
                byte[] _Certificate = Der.EncodeItem(0xA0, 0, context.RawData);

                // This ComplementSign overload gets no fileName, so the file's content is not
                // handed to it.
                return ComplementSign(AuthenticatedAttributes, Signature, digest, prop.IssuerBin, prop.Serie, _Certificate, _OcspServer, fileTargetName, extended);
            }
        }


        /// <summary>
        /// Builds the complete signed-data structure in memory from a digest the caller already
        /// computed and a PFX. It returns the DER bytes, or null when the signature cannot be made.
        /// </summary>
        public byte[] CreateSign(byte[] messageDigest, byte[] pfx, string password, TPkcs1.TDigest digest, string data, string signedData)
        {
            X509Certificate2 Certificate = new X509Certificate2(pfx, password);
            if (Certificate == null)
                return null; // -0x20 incompatible certificate

            TPkcs1 Pkcs1 = new TPkcs1();
            // messageDigest goes into the attributes as given and nothing is hashed here. Its
            // length and algorithm are the caller's responsibility relative to digest.
            byte[] AuthenticatedAttributes = this.AuthenticatedAttributes(GetDateZ(), messageDigest, data, signedData);
            AuthenticatedAttributes[0] = 0x31;
            byte[] Signature = Pkcs1.Signature(Certificate, AuthenticatedAttributes, digest);
            if (Signature == null)
                return null;

            TDer Der = new TDer();
            TX509 tX509 = new TX509();
            TX509.CertificateProperties prop = tX509.DecodeCertificate(Certificate.RawData);
            byte[] _Certificate = Der.EncodeItem(0xA0, 0, Certificate.RawData);
            // The raw signature is wrapped as an OCTET STRING (tag 0x04), the form SignerInfo
            // carries.
            byte[] _Signature = Der.EncodeItem(0x04, 0, Signature);
            // After signing, the attributes' tag is switched from SET (0x31) to [0] (0xA0), the
            // implicit tag they carry inside SignerInfo. Doing this before signing would change
            // the signed bytes.
            AuthenticatedAttributes[0] = 0x0a0;
            byte[] _SignerInfo = SignerInfo(prop.IssuerBin, prop.Serie, digest, AuthenticatedAttributes, _Signature);
            // The single SignerInfo is wrapped in a SET (0x31) to form the signerInfos collection.
            _SignerInfo = Der.EncodeItem(0x31, 0, _SignerInfo);

            // This two-argument call is used as a header only: its declared length is
            // this.Data.Length, and this.Data is written right after it.
            byte[] Data = Der.EncodeItem(0x30, this.Data.Length);

            // The digest algorithm identifier from GetKindDigest is wrapped in a SET (0x31) as the
            // digestAlgorithms field.
            byte[] KindDigest = Der.EncodeItem(0x31, 0, GetKindDigest(digest));
            // Each header declares the total length of everything written after it inside its
            // scope. For example, with Version 3, KindDigest 15, Data header 2, this.Data 11,
            // certificate 1204 and SignerInfo 450 bytes, this SEQUENCE declares 1685. The headers
            // are built innermost first because each outer length includes the inner header's own
            // size.
            byte[] _Version = Der.EncodeItem(0x30, (long)(this.Version.Length + KindDigest.Length +
                                                                Data.Length + this.Data.Length + _Certificate.Length + _SignerInfo.Length));
            // The [0] explicit wrapper covers the SEQUENCE header plus all its content. In the
            // example that is _Version.Length (4 for a 1685 length in long form) + 1685 = 1689.
            byte[] _SignedData = Der.EncodeItem(0xa0, (long)(_Version.Length + this.Version.Length + KindDigest.Length +
                                                                   Data.Length + this.Data.Length + _Certificate.Length + _SignerInfo.Length));
            // The outermost SEQUENCE counts this.SignedData and the [0] header as well, so any
            // field added to the write list must also be added to all three sums.
            byte[] contentInfoData = Der.EncodeItem(0x30, (long)(this.SignedData.Length + _SignedData.Length + _Version.Length + this.Version.Length + KindDigest.Length +
                                                                       Data.Length + this.Data.Length + _Certificate.Length + _SignerInfo.Length));

            // Headers and contents are written in exactly the order the length sums assume: outer
            // headers first, then version, digest algorithms, content, certificate, signer infos.
            MemoryStream ms = new MemoryStream();
            try
            {
                ms.Write(contentInfoData, 0, contentInfoData.Length);
                ms.Write(this.SignedData, 0, this.SignedData.Length);
                ms.Write(_SignedData, 0, _SignedData.Length);
                ms.Write(_Version, 0, _Version.Length);
                ms.Write(this.Version, 0, this.Version.Length);
                ms.Write(KindDigest, 0, KindDigest.Length);
                ms.Write(Data, 0, Data.Length);
                ms.Write(this.Data, 0, this.Data.Length);
                ms.Write(_Certificate, 0, _Certificate.Length);
                ms.Write(_SignerInfo, 0, _SignerInfo.Length);
            }
            catch (Exception e)
            {
                e.ToString();
            }

            // The buffer is returned as written. If a write failed, the exception is swallowed and
            // the result is whatever was written before it.
            return ms.ToArray();
        }


        /// <summary>
        /// Extended in-memory variant: it adds the OCSP block and extended to SignerInfo. It
        /// reports failure by throwing ArgumentException whose message is a code string ("-0x18",
        /// "-0x21", "-0x22", "-0x23") instead of returning null.
        /// </summary>
        public byte[] CreateSign(byte[] messageDigest, byte[] pfx, string password, TPkcs1.TDigest digest, string data, string signedData, TExtended extended)
        {
            X509Certificate2 Certificate = new X509Certificate2(pfx, password);
            if (Certificate == null)
                throw new ArgumentException("-0x19", "Context"); // -0x20 incompatible certificate

            TPkcs1 Pkcs1 = new TPkcs1();
            byte[] AuthenticatedAttributes = this.AuthenticatedAttributes(GetDateZ(), messageDigest, data, signedData);
            AuthenticatedAttributes[0] = 0x31;
            byte[] Signature = Pkcs1.Signature(Certificate, AuthenticatedAttributes, digest);
            if (Signature == null)
                throw new ArgumentException("-0x18", "Signature");

            TDer Der = new TDer();
            TX509 tX509 = new TX509();
            TX509.CertificateProperties prop = tX509.DecodeCertificate(Certificate.RawData);
            // Null from GetOcspExt throws "-0x21"; an empty result leaves _OcspServer null so the
            // block is left out.
            byte[] OcspServer = GetOcspExt(prop.Serie, extended);
            if (OcspServer == null)
                throw new ArgumentException("-0x21", "Ocsp");

            byte[] _Certificate = Der.EncodeItem(0xA0, 0, Certificate.RawData);
            byte[] _OcspServer = (OcspServer.Length != 0) ? Der.EncodeItem(0xA1, 0, OcspServer) : null;
            // The tag switch to [0] happens after signing, as in the other assemblers.
            AuthenticatedAttributes[0] = 0x0a0;
            byte[] _Signature = Der.EncodeItem(0x04, 0, Signature);
            // The extended flavor of SignerInfo is used, and extended travels into the signer info
            // here.
            byte[] _SignerInfo = SignerInfo(prop.IssuerBin, prop.Serie, digest, AuthenticatedAttributes, _Signature, extended);
            try
            {
                // A failure while wrapping the SignerInfo in its SET is swallowed here; the null
                // check below is the only failure signal that follows it.
                _SignerInfo = Der.EncodeItem(0x31, 0, _SignerInfo);
            }
            catch { }

            if (_SignerInfo == null)
                throw new ArgumentException("-0x22", "TimeStamping");

            byte[] Data = Der.EncodeItem(0x30, this.Data.Length);

            byte[] KindDigest = Der.EncodeItem(0x31, 0, GetKindDigest(digest));
            // A missing OCSP block counts as zero bytes, so the three length sums stay equal to
            // what is written whether or not the block exists.
            int OcspServerLength = (_OcspServer == null) ? 0 : _OcspServer.Length;
            byte[] _Version = Der.EncodeItem(0x30, (long)(this.Version.Length + KindDigest.Length +
                                                                Data.Length + this.Data.Length + _Certificate.Length + OcspServerLength + _SignerInfo.Length));
            byte[] _SignedData = Der.EncodeItem(0xa0, (long)(_Version.Length + this.Version.Length + KindDigest.Length +
                                                                   Data.Length + this.Data.Length + _Certificate.Length + OcspServerLength + _SignerInfo.Length));
            byte[] contentInfoData = Der.EncodeItem(0x30, (long)(this.SignedData.Length + _SignedData.Length + _Version.Length + this.Version.Length + KindDigest.Length +
                                                                       Data.Length + this.Data.Length + _Certificate.Length + OcspServerLength + _SignerInfo.Length));


            MemoryStream ms = new MemoryStream();
            try
            {
                ms.Write(contentInfoData, 0, contentInfoData.Length);
                ms.Write(this.SignedData, 0, this.SignedData.Length);
                ms.Write(_SignedData, 0, _SignedData.Length);
                ms.Write(_Version, 0, _Version.Length);
                ms.Write(this.Version, 0, this.Version.Length);
                ms.Write(KindDigest, 0, KindDigest.Length);
                ms.Write(Data, 0, Data.Length);
                ms.Write(this.Data, 0, this.Data.Length);
                ms.Write(_Certificate, 0, _Certificate.Length);
                // The [1] OCSP block sits between the certificate [0] and the signer infos,
                // matching its place in the length sums.
                if (_OcspServer != null)
                {
                    ms.Write(_OcspServer, 0, _OcspServer.Length);
                }
                ms.Write(_SignerInfo, 0, _SignerInfo.Length);
            }
            catch (Exception e)
            {
                e.ToString();
                // Unlike the non-extended overload, a write failure is rethrown as "-0x23" rather
                // than returning a partial buffer.
                throw new ArgumentException("-0x23", "outputStream");
            }

            return ms.ToArray();
        }


        /// <summary>
        /// Assembles signed data from attributes, a signature and a certificate produced elsewhere.
        /// The digest algorithm is not passed in; it is inferred from the length of the message
        /// digest found inside authenticatedAttributes.
        /// </summary>
        public byte[] CreateSign(byte[] authenticatedAttributes, byte[] sign, byte[] certificate)
        {
            byte[] Digest = null;
            string Error = "";

            TDer Der = new TDer();
            // Obtenemos el tipo de algoritmo
            TPkcs1.TDigest alg = TPkcs1.TDigest.None;
            // DecodeVectorsDocument fills Digest through ref; the Error text it may fill is not
            // checked here.
            DecodeVectorsDocument(authenticatedAttributes, ref Digest, ref Error);
            // Only the decoded length matters for the algorithm choice: 16 bytes MD5, 20 SHA-1, 32
            // SHA-256, 48 SHA-384, 64 SHA-512. A 32-byte digest therefore selects Sha256. Any
            // other length leaves alg as None, which is passed on unchanged.
            Digest = Der.DecodeItem(Digest);
            if (Digest.Length == 0x10)
                alg = TPkcs1.TDigest.Md5;
            else if (Digest.Length == 0x14)
                alg = TPkcs1.TDigest.Sha1;
            else if (Digest.Length == 0x20)
                alg = TPkcs1.TDigest.Sha256;
            else if (Digest.Length == 0x30)
                alg = TPkcs1.TDigest.Sha384;
            else if (Digest.Length == 0x40)
                alg = TPkcs1.TDigest.Sha512;

            // Preparamos los datos
            TX509 tX509 = new TX509();
            // The certificate placed in [0] is prop.Certificate from the decoder, not the caller's
            // array directly.
            TX509.CertificateProperties prop = tX509.DecodeCertificate(certificate);
            byte[] _Certificate = Der.EncodeItem(0xA0, 0, prop.Certificate);
            // This writes into the caller's array, so after the call their authenticatedAttributes
            // starts with 0xA0 instead of its previous tag.
            authenticatedAttributes[0] = 0x0a0;
            // The sign parameter is replaced locally by its OCTET STRING wrapping; the caller's
            // array itself is not changed by this assignment.
            sign = Der.EncodeItem(0x04, 0, sign);
            byte[] _SignerInfo = SignerInfo(prop.IssuerBin, prop.Serie, alg, authenticatedAttributes, sign);
            _SignerInfo = Der.EncodeItem(0x31, 0, _SignerInfo);

            // Construimos los datos firmados.
            byte[] _Data = Der.EncodeItem(0x30, Data.Length);
            // The algorithm inferred from the digest length picks both the digestAlgorithms entry
            // and the algorithm named in SignerInfo.
            byte[] KindDigest = Der.EncodeItem(0x31, 0, GetKindDigest(alg));
            // The length sums follow the same nesting as the PFX-based assembler, using _Data for
            // the header and Data for the content.
            byte[] _Version = Der.EncodeItem(0x30, (long)(Version.Length + KindDigest.Length + _Data.Length + Data.Length + _Certificate.Length + _SignerInfo.Length));
            byte[] _SignedData = Der.EncodeItem(0xa0, (long)(_Version.Length + Version.Length + KindDigest.Length + _Data.Length + Data.Length + _Certificate.Length + _SignerInfo.Length));
            byte[] contentInfoSigned_Data = Der.EncodeItem(0x30, (long)(SignedData.Length + _SignedData.Length + _Version.Length + Version.Length + KindDigest.Length + _Data.Length + Data.Length + _Certificate.Length + _SignerInfo.Length));

            MemoryStream ms = new MemoryStream();
            try
            {
                ms.Write(contentInfoSigned_Data, 0, contentInfoSigned_Data.Length);
                ms.Write(SignedData, 0, SignedData.Length);
                ms.Write(_SignedData, 0, _SignedData.Length);
                ms.Write(_Version, 0, _Version.Length);
                ms.Write(Version, 0, Version.Length);
                ms.Write(KindDigest, 0, KindDigest.Length);
                ms.Write(_Data, 0, _Data.Length);
                ms.Write(Data, 0, Data.Length);
                ms.Write(_Certificate, 0, _Certificate.Length);
                ms.Write(_SignerInfo, 0, _SignerInfo.Length);
            }
            catch (Exception e)
            {
                e.ToString();
            }
            return ms.ToArray();
        }


        /// <summary>
        /// Same as the external-parts assembler, plus an OCSP block built from the ocsp argument.
        /// </summary>
        public byte[] CreateSign(byte[] authenticatedAttributes, byte[] sign, byte[] certificate, byte[] ocsp)
        {
            try
            {
                // The ocsp bytes are first passed through GetOcspExt. If that throws, the
                // exception is ignored and the caller's original bytes are used as the block
                // content.
                ocsp = GetOcspExt(ocsp);
            }
            catch { }

            byte[] Digest = null;
            string Error = "";

            TDer Der = new TDer();
            // Obtenemos el tipo de algoritmo
            TPkcs1.TDigest alg = TPkcs1.TDigest.None;
            DecodeVectorsDocument(authenticatedAttributes, ref Digest, ref Error);
            Digest = Der.DecodeItem(Digest);
            if (Digest.Length == 0x10)
                alg = TPkcs1.TDigest.Md5;
            else if (Digest.Length == 0x14)
                alg = TPkcs1.TDigest.Sha1;
            else if (Digest.Length == 0x20)
                alg = TPkcs1.TDigest.Sha256;
            else if (Digest.Length == 0x30)
                alg = TPkcs1.TDigest.Sha384;
            else if (Digest.Length == 0x40)
                alg = TPkcs1.TDigest.Sha512;

            // Preparamos los datos
            TX509 tX509 = new TX509();
            TX509.CertificateProperties prop = tX509.DecodeCertificate(certificate);
            byte[] _Certificate = Der.EncodeItem(0xA0, 0, prop.Certificate);
            // An empty ocsp array leaves the [1] block out entirely, and its length counts as zero
            // in every sum.
            byte[] _OcspServer = (ocsp.Length != 0) ? Der.EncodeItem(0xA1, 0, ocsp) : null;
            authenticatedAttributes[0] = 0x0a0;
            sign = Der.EncodeItem(0x04, 0, sign);
            // The non-extended SignerInfo is used here even though an OCSP block is present.
            byte[] _SignerInfo = SignerInfo(prop.IssuerBin, prop.Serie, alg, authenticatedAttributes, sign);
            _SignerInfo = Der.EncodeItem(0x31, 0, _SignerInfo);

            // Construimos los datos firmados.
            byte[] _Data = Der.EncodeItem(0x30, Data.Length);
            byte[] KindDigest = Der.EncodeItem(0x31, 0, GetKindDigest(alg));
            int OcspServerLength = (_OcspServer == null) ? 0 : _OcspServer.Length;
            byte[] _Version = Der.EncodeItem(0x30, (long)(Version.Length + KindDigest.Length + _Data.Length + Data.Length + _Certificate.Length + OcspServerLength + _SignerInfo.Length));
            byte[] _SignedData = Der.EncodeItem(0xa0, (long)(_Version.Length + Version.Length + KindDigest.Length + _Data.Length + Data.Length + _Certificate.Length + OcspServerLength + _SignerInfo.Length));
            byte[] contentInfoSigned_Data = Der.EncodeItem(0x30, (long)(SignedData.Length + _SignedData.Length + _Version.Length + Version.Length + KindDigest.Length + _Data.Length + Data.Length + _Certificate.Length + OcspServerLength + _SignerInfo.Length));

            MemoryStream ms = new MemoryStream();
            try
            {
                ms.Write(contentInfoSigned_Data, 0, contentInfoSigned_Data.Length);
                ms.Write(SignedData, 0, SignedData.Length);
                ms.Write(_SignedData, 0, _SignedData.Length);
                ms.Write(_Version, 0, _Version.Length);
                ms.Write(Version, 0, Version.Length);
                ms.Write(KindDigest, 0, KindDigest.Length);
                ms.Write(_Data, 0, _Data.Length);
                ms.Write(Data, 0, Data.Length);
                ms.Write(_Certificate, 0, _Certificate.Length);
                if (_OcspServer != null)
                {
                    ms.Write(_OcspServer, 0, _OcspServer.Length);
                }
                ms.Write(_SignerInfo, 0, _SignerInfo.Length);
            }
            catch (Exception e)
            {
                e.ToString();
            }
            return ms.ToArray();
        }


        /// <summary>
        /// Same as the OCSP assembler but with the extended SignerInfo. It also normalizes the
        /// certificate bytes before decoding.
        /// </summary>
        public byte[] CreateSign(byte[] authenticatedAttributes, byte[] sign, byte[] certificate, byte[] ocsp, TExtended extended)
        {
            // The certificate bytes are parsed by X509Certificate2 and replaced by its RawData, so
            // later steps see that encoding; data the constructor cannot parse throws here.
            X509Certificate2 Certificate = new X509Certificate2(certificate);
            certificate = Certificate.RawData;

            try
            {
                ocsp = GetOcspExt(ocsp);
            }
            catch { }

            byte[] Digest = null;
            string Error = "";

            TDer Der = new TDer();
            // Obtenemos el tipo de algoritmo
            TPkcs1.TDigest alg = TPkcs1.TDigest.None;
            DecodeVectorsDocument(authenticatedAttributes, ref Digest, ref Error);
            Digest = Der.DecodeItem(Digest);
            if (Digest.Length == 0x10)
                alg = TPkcs1.TDigest.Md5;
            else if (Digest.Length == 0x14)
                alg = TPkcs1.TDigest.Sha1;
            else if (Digest.Length == 0x20)
                alg = TPkcs1.TDigest.Sha256;
            else if (Digest.Length == 0x30)
                alg = TPkcs1.TDigest.Sha384;
            else if (Digest.Length == 0x40)
                alg = TPkcs1.TDigest.Sha512;

            // Preparamos los datos
            TX509 tX509 = new TX509();
            TX509.CertificateProperties prop = tX509.DecodeCertificate(certificate);
            byte[] _Certificate = Der.EncodeItem(0xA0, 0, prop.Certificate);
            byte[] _OcspServer = (ocsp.Length != 0) ? Der.EncodeItem(0xA1, 0, ocsp) : null;
            authenticatedAttributes[0] = 0x0a0;
            sign = Der.EncodeItem(0x04, 0, sign);
            // extended reaches the signer info only through this call; the outer layout and length
            // sums are the same as in the non-extended OCSP assembler.
            byte[] _SignerInfo = SignerInfo(prop.IssuerBin, prop.Serie, alg, authenticatedAttributes, sign, extended);
            _SignerInfo = Der.EncodeItem(0x31, 0, _SignerInfo);

            // Construimos los datos firmados.
            byte[] _Data = Der.EncodeItem(0x30, Data.Length);
            byte[] KindDigest = Der.EncodeItem(0x31, 0, GetKindDigest(alg));
            int OcspServerLength = (_OcspServer == null) ? 0 : _OcspServer.Length;
            byte[] _Version = Der.EncodeItem(0x30, (long)(Version.Length + KindDigest.Length + _Data.Length + Data.Length + _Certificate.Length + OcspServerLength + _SignerInfo.Length));
            byte[] _SignedData = Der.EncodeItem(0xa0, (long)(_Version.Length + Version.Length + KindDigest.Length + _Data.Length + Data.Length + _Certificate.Length + OcspServerLength + _SignerInfo.Length));
            byte[] contentInfoSigned_Data = Der.EncodeItem(0x30, (long)(SignedData.Length + _SignedData.Length + _Version.Length + Version.Length + KindDigest.Length + _Data.Length + Data.Length + _Certificate.Length + OcspServerLength + _SignerInfo.Length));

            MemoryStream ms = new MemoryStream();
            try
            {
                ms.Write(contentInfoSigned_Data, 0, contentInfoSigned_Data.Length);
                ms.Write(SignedData, 0, SignedData.Length);
                ms.Write(_SignedData, 0, _SignedData.Length);
                ms.Write(_Version, 0, _Version.Length);
                ms.Write(Version, 0, Version.Length);
                ms.Write(KindDigest, 0, KindDigest.Length);
                ms.Write(_Data, 0, _Data.Length);
                ms.Write(Data, 0, Data.Length);
                ms.Write(_Certificate, 0, _Certificate.Length);
                if (_OcspServer != null)
                {
                    ms.Write(_OcspServer, 0, _OcspServer.Length);
                }
                ms.Write(_SignerInfo, 0, _SignerInfo.Length);
            }
            catch (Exception e)
            {
                e.ToString();
            }
            return ms.ToArray();
        }
    }
}
