/*
 * Creates and checks RSA signatures made with X.509 certificates or RSA providers, and computes
 * the hashes they depend on. The signing methods take the certificate's private key and describe
 * its key container in a CspParameters. OpenKey then either reopens that container or copies the
 * key into a temporary provider. They sign a ready-made hash, choosing the algorithm by its
 * length, or raw data, choosing it by TDigest. The verification methods use the certificate's
 * public key and report integer codes instead of throwing: 0 means valid, -4 means no match, -3
 * means an exception was caught and -5 means the certificate bytes could not be parsed. Overloads
 * that start from a common name, PFX bytes or certificate bytes build an X509Certificate2 and hand
 * off to the certificate overloads, and no state is shared between calls.
 */
using System;
using System.Security.Cryptography;
using System.IO;
using System.Security.Cryptography.X509Certificates;

namespace TFielLib
{
    /// <summary>
    /// Has no fields, so every method works only on its arguments and calls may come in any order.
    /// </summary>
    public class TPkcs1
    {

        /// <summary>
        /// Names a hash algorithm. Sha2 and Sha256 both mean SHA-256 everywhere in this class. None
        /// matches no branch, so signing gets an empty algorithm name and Digest returns null.
        /// </summary>
        public enum TDigest
        {
            None,
            Md5,
            Sha1,
            Sha2,
            Sha256,
            Sha384,
            Sha512
        }

        // Without a container to reopen (a key loaded from a PFX under Mono) the key itself signs,
        // through a copy that is not persisted.
        private static bool HasContainer(CspParameters csp)
        {
            return !string.IsNullOrEmpty(csp.KeyContainerName);
        }

        /// <summary>
        /// Returns a provider that the caller must dispose. When csp names a container, it is a new
        /// handle onto that container. Otherwise it is an in-memory copy built from key's exported
        /// parameters. The copy path asks for the private part, so it needs a key whose private
        /// parameters can be exported.
        /// </summary>
        private static RSACryptoServiceProvider OpenKey(RSACryptoServiceProvider key, CspParameters csp)
        {
            if (HasContainer(csp))
                return new RSACryptoServiceProvider(csp);
            RSACryptoServiceProvider copy = new RSACryptoServiceProvider();
            copy.ImportParameters(key.ExportParameters(true));
            return copy;
        }

        public byte[] SignatureExt(X509Certificate2 instance, byte[] digest)
        {
            byte[] signature = null;

            try
            {

                // The cast throws when the private key is some other type, and a missing key fails
                // on the next line. The catch below turns either case into a null result.
                RSACryptoServiceProvider rsaCsp = (RSACryptoServiceProvider)instance.PrivateKey;
                
                // Unlike the Signature overloads, this method copies the provider name and type
                // whatever the provider is.
                CspParameters csp = new CspParameters();
                csp.KeyContainerName = rsaCsp.CspKeyContainerInfo.KeyContainerName;                
                csp.KeyNumber = (int)rsaCsp.CspKeyContainerInfo.KeyNumber;
                csp.ProviderName = rsaCsp.CspKeyContainerInfo.ProviderName;
                csp.ProviderType = rsaCsp.CspKeyContainerInfo.ProviderType;

                string oidDigest = "";
                // The hash algorithm is inferred from the digest length alone: 16 bytes gives MD5,
                // 20 SHA1, 32 SHA256, 48 SHA384 and 64 SHA512. Any other length leaves the name
                // empty.
                if (digest.Length == 16)
                    oidDigest = "MD5";
                else if (digest.Length == 20)
                    oidDigest = "SHA1";
                else if (digest.Length == 32)
                    oidDigest = "SHA256";
                else if (digest.Length == 48)
                    oidDigest = "SHA384";
                else if (digest.Length == 64)
                    oidDigest = "SHA512";

                // The using block disposes the reopened or copied provider. The certificate's own
                // key object is not touched.
                using (RSACryptoServiceProvider rsa = OpenKey(rsaCsp, csp))
                {
                    // This is true for a reopened container, so disposing the provider keeps the
                    // stored key. It is false for the temporary copy, which is not meant to be
                    // kept.
                    rsa.PersistKeyInCsp = HasContainer(csp);
                    signature = rsa.SignHash(digest, CryptoConfig.MapNameToOID(oidDigest));
                }

            }
            catch (Exception ex)
            {
                // The exception text is discarded, so callers see only a null signature.
                ex.ToString();
            }
            
            return signature;
        }

        /// <summary>
        /// Signs a ready-made digest, as SignatureExt does, but copies the provider details
        /// selectively, as described below.
        /// </summary>
        public byte[] Signature(X509Certificate2 instance, byte[] digest)
        {
            byte[] signature = null;

            try
            {

                RSACryptoServiceProvider rsaCsp = (RSACryptoServiceProvider)instance.PrivateKey;

                CspParameters csp = new CspParameters();
                csp.KeyContainerName = rsaCsp.CspKeyContainerInfo.KeyContainerName;

                // For these three named providers only the key number is copied, and the provider
                // name and type stay at the CspParameters defaults. For any other provider the
                // name and type are copied too, so the container is reopened in the provider that
                // reported it.
                if (
                    rsaCsp.CspKeyContainerInfo.ProviderName == "Microsoft Strong Cryptographic Provider" ||
                    rsaCsp.CspKeyContainerInfo.ProviderName == "Microsoft Enhanced Cryptographic Provider v1.0" ||
                    rsaCsp.CspKeyContainerInfo.ProviderName == "Microsoft Base Cryptographic Provider v1.0"
                    )
                {
                    csp.KeyNumber = (int)rsaCsp.CspKeyContainerInfo.KeyNumber;
                }
                else
                {
                    csp.KeyNumber = (int)rsaCsp.CspKeyContainerInfo.KeyNumber;
                    csp.ProviderName = rsaCsp.CspKeyContainerInfo.ProviderName;
                    csp.ProviderType = rsaCsp.CspKeyContainerInfo.ProviderType;
                }

                // Uses the same length rule as SignatureExt; for example, a 32-byte digest is
                // signed as SHA256.
                string oidDigest = "";
                if (digest.Length == 16)
                    oidDigest = "MD5";
                else if (digest.Length == 20)
                    oidDigest = "SHA1";
                else if (digest.Length == 32)
                    oidDigest = "SHA256";
                else if (digest.Length == 48)
                    oidDigest = "SHA384";
                else if (digest.Length == 64)
                    oidDigest = "SHA512";

                using (RSACryptoServiceProvider rsa = OpenKey(rsaCsp, csp))
                {
                    rsa.PersistKeyInCsp = HasContainer(csp);
                    signature = rsa.SignHash(digest, CryptoConfig.MapNameToOID(oidDigest));
                }

            }
            catch (Exception ex)
            {
                ex.ToString();
            }

            return signature;
        }

        /// <summary>
        /// Hashes and signs buffer in one step with SignData, so the caller passes raw data rather
        /// than a digest. The algorithm comes from the enum instead of from a length.
        /// </summary>
        public byte[] Signature(X509Certificate2 instance, byte[] buffer, TDigest digest)
        {
            byte[] signature = null;

            try
            {

                RSACryptoServiceProvider rsaCsp = (RSACryptoServiceProvider)instance.PrivateKey;

                CspParameters csp = new CspParameters();
                csp.KeyContainerName = rsaCsp.CspKeyContainerInfo.KeyContainerName;

                if (
                    rsaCsp.CspKeyContainerInfo.ProviderName == "Microsoft Strong Cryptographic Provider" ||
                    rsaCsp.CspKeyContainerInfo.ProviderName == "Microsoft Enhanced Cryptographic Provider v1.0" ||
                    rsaCsp.CspKeyContainerInfo.ProviderName == "Microsoft Base Cryptographic Provider v1.0"
                    )
                {
                    csp.KeyNumber = (int)rsaCsp.CspKeyContainerInfo.KeyNumber;
                }
                else
                {
                    csp.KeyNumber = (int)rsaCsp.CspKeyContainerInfo.KeyNumber;
                    csp.ProviderName = rsaCsp.CspKeyContainerInfo.ProviderName;
                    csp.ProviderType = rsaCsp.CspKeyContainerInfo.ProviderType;
                }

                string oidDigest = "";
                // Sha2 and Sha256 both select SHA256. None matches no branch and leaves the name
                // empty.
                if (digest == TDigest.Md5)
                    oidDigest = "MD5";
                else if (digest == TDigest.Sha1)
                    oidDigest = "SHA1";
                else if (digest == TDigest.Sha2)
                    oidDigest = "SHA256";
                else if (digest == TDigest.Sha256)
                    oidDigest = "SHA256";
                else if (digest == TDigest.Sha384)
                    oidDigest = "SHA384";
                else if (digest == TDigest.Sha512)
                    oidDigest = "SHA512";

                using (RSACryptoServiceProvider rsa = OpenKey(rsaCsp, csp))
                {
                    rsa.PersistKeyInCsp = HasContainer(csp);
                    signature = rsa.SignData(buffer, oidDigest);
                }

            }
            catch (Exception ex)
            {
                ex.ToString();
            }

            return signature;
        }

        /// <summary>
        /// Works like the certificate overload but starts from a provider the caller already holds.
        /// The caller keeps ownership of rsaCsp, and only the provider returned by OpenKey is
        /// disposed here.
        /// </summary>
        public byte[] Signature(RSACryptoServiceProvider rsaCsp, byte[] buffer, TDigest digest)
        {
            byte[] signature = null;

            try
            {

                CspParameters csp = new CspParameters();
                csp.KeyContainerName = rsaCsp.CspKeyContainerInfo.KeyContainerName;

                if (
                    rsaCsp.CspKeyContainerInfo.ProviderName == "Microsoft Strong Cryptographic Provider" ||
                    rsaCsp.CspKeyContainerInfo.ProviderName == "Microsoft Enhanced Cryptographic Provider v1.0" ||
                    rsaCsp.CspKeyContainerInfo.ProviderName == "Microsoft Base Cryptographic Provider v1.0"
                    )
                {
                    csp.KeyNumber = (int)rsaCsp.CspKeyContainerInfo.KeyNumber;
                }
                else
                {
                    csp.KeyNumber = (int)rsaCsp.CspKeyContainerInfo.KeyNumber;
                    csp.ProviderName = rsaCsp.CspKeyContainerInfo.ProviderName;
                    csp.ProviderType = rsaCsp.CspKeyContainerInfo.ProviderType;
                }

                string oidDigest = "";
                if (digest == TDigest.Md5)
                    oidDigest = "MD5";
                else if (digest == TDigest.Sha1)
                    oidDigest = "SHA1";
                else if (digest == TDigest.Sha2)
                    oidDigest = "SHA256";
                else if (digest == TDigest.Sha256)
                    oidDigest = "SHA256";
                else if (digest == TDigest.Sha384)
                    oidDigest = "SHA384";
                else if (digest == TDigest.Sha512)
                    oidDigest = "SHA512";

                using (RSACryptoServiceProvider rsa = OpenKey(rsaCsp, csp))
                {
                    rsa.PersistKeyInCsp = HasContainer(csp);
                    signature = rsa.SignData(buffer, oidDigest);
                }

            }
            catch (Exception ex)
            {
                ex.ToString();
            }

            return signature;
        }

        /// <summary>
        /// Works like the certificate overload but reports failures. error receives the exception
        /// text, and it keeps whatever value the caller passed in when signing succeeds.
        /// </summary>
        public byte[] Signature(X509Certificate2 instance, byte[] buffer, TDigest digest, ref string error)
        {
            byte[] signature = null;

            try
            {

                RSACryptoServiceProvider rsaCsp = (RSACryptoServiceProvider)instance.PrivateKey;

                CspParameters csp = new CspParameters();
                csp.KeyContainerName = rsaCsp.CspKeyContainerInfo.KeyContainerName;

                if (
                    rsaCsp.CspKeyContainerInfo.ProviderName == "Microsoft Strong Cryptographic Provider" ||
                    rsaCsp.CspKeyContainerInfo.ProviderName == "Microsoft Enhanced Cryptographic Provider v1.0" ||
                    rsaCsp.CspKeyContainerInfo.ProviderName == "Microsoft Base Cryptographic Provider v1.0"
                    )
                {
                    csp.KeyNumber = (int)rsaCsp.CspKeyContainerInfo.KeyNumber;
                }
                else
                {
                    csp.KeyNumber = (int)rsaCsp.CspKeyContainerInfo.KeyNumber;
                    csp.ProviderName = rsaCsp.CspKeyContainerInfo.ProviderName;
                    csp.ProviderType = rsaCsp.CspKeyContainerInfo.ProviderType;
                }

                string oidDigest = "";
                if (digest == TDigest.Md5)
                    oidDigest = "MD5";
                else if (digest == TDigest.Sha1)
                    oidDigest = "SHA1";
                else if (digest == TDigest.Sha2)
                    oidDigest = "SHA256";
                else if (digest == TDigest.Sha256)
                    oidDigest = "SHA256";
                else if (digest == TDigest.Sha384)
                    oidDigest = "SHA384";
                else if (digest == TDigest.Sha512)
                    oidDigest = "SHA512";

                using (RSACryptoServiceProvider rsa = OpenKey(rsaCsp, csp))
                {
                    rsa.PersistKeyInCsp = HasContainer(csp);
                    signature = rsa.SignData(buffer, oidDigest);
                }

            }
            catch (Exception ex)
            {
                error = ex.ToString();
            }

            return signature;
        }

        /// <summary>
        /// Looks the certificate up by cn through TX509 and signs with it. If no certificate is
        /// found, the method returns null without trying to sign.
        /// </summary>
        public byte[] Signature(string cn, byte[] buffer, TDigest digest)
        {
            TX509 x509 = new TX509();
            X509Certificate2 certificate = x509.Certificate(cn);
            if (certificate == null)
                return null;

            byte[] signature = Signature(certificate, buffer, digest);
            return signature;
        }

        /// <summary>
        /// Loads the certificate and its private key from PFX bytes opened with password. An error
        /// while loading is not caught here and reaches the caller, whereas failures while signing
        /// come back as null.
        /// </summary>
        public byte[] Signature(byte[] pfx, string password, byte[] buffer, TDigest digest)
        {
            TX509 x509 = new TX509();
            X509Certificate2 certificate = new X509Certificate2(pfx, password);
            if (certificate == null)
                return null;

            byte[] signature = Signature(certificate, buffer, digest);
            return signature;
        }

        /// <summary>
        /// Returns 0 when sign checks out against buffer under the chosen algorithm and the
        /// certificate's public key, and -4 when it does not. It returns -3 when anything throws,
        /// for instance when the public key is not an RSACryptoServiceProvider.
        /// </summary>
        public int Verify(X509Certificate2 instance, byte[] buffer, byte[] sign, TDigest digest)
        {
            int error = 0;
            
            try
            {

                string oidDigest = "";
                if (digest == TDigest.Md5)
                    oidDigest = "MD5";
                else if (digest == TDigest.Sha1)
                    oidDigest = "SHA1";
                else if (digest == TDigest.Sha2)
                    oidDigest = "SHA256";
                else if (digest == TDigest.Sha256)
                    oidDigest = "SHA256";
                else if (digest == TDigest.Sha384)
                    oidDigest = "SHA384";
                else if (digest == TDigest.Sha512)
                    oidDigest = "SHA512";

                RSACryptoServiceProvider rsaCsp = (RSACryptoServiceProvider)instance.PublicKey.Key;

                // VerifyData hashes buffer itself, so sign must be a signature over the data and
                // not over a digest of it.
                bool validate = rsaCsp.VerifyData(buffer, oidDigest, sign);
                if (validate == true)
                    error = 0;
                else
                    error = -4;

            }
            catch
            {
                error = -3;
            }

            return error;
        }

        /// <summary>
        /// Accepts certificate bytes in any form the X509Certificate2 constructor reads. Unreadable
        /// bytes give -5 before any check; otherwise the result is the code from the overload
        /// above.
        /// </summary>
        public int Verify(byte[] certificate, byte[] buffer, byte[] sign, TDigest digest)
        {
            X509Certificate2 certificate2 = null;
            try
            {
                certificate2 = new X509Certificate2(certificate);
            }
            catch
            {
                //no hago nada
            }

            if (certificate2 == null)
                return -5;

            int error = Verify(certificate2, buffer, sign, digest);
            return error;
        }

        /// <summary>
        /// Verifies without knowing the algorithm. It tries each of the five hashes in table order,
        /// MD5 first, and returns 0 on the first match, or -4 if none matches. Unlike the TDigest
        /// overload, it does not turn exceptions into codes. For example, a SHA384 signature fails
        /// the first three tries and succeeds on the fourth.
        /// </summary>
        public int Verify(X509Certificate2 instance, byte[] buffer, byte[] sign)
        {
            string[] tabla = { "MD5", "SHA1", "SHA256", "SHA384", "SHA512" };
            for (int i = 0; i < tabla.Length; i++)
            { 
                byte[] hash = null; 
                if (tabla[i] == "MD5")
                    hash = Digest(buffer, TDigest.Md5);
                else if (tabla[i] == "SHA1")
                    hash = Digest(buffer, TDigest.Sha1);
                else if (tabla[i] == "SHA256")
                    hash = Digest(buffer, TDigest.Sha2);
                else if (tabla[i] == "SHA384")
                    hash = Digest(buffer, TDigest.Sha384);
                else if (tabla[i] == "SHA512")
                    hash = Digest(buffer, TDigest.Sha512);

                RSACryptoServiceProvider rsaCsp = (RSACryptoServiceProvider)instance.PublicKey.Key;

                // MapNameToOID turns the table name into the OID that VerifyHash takes. The public
                // key is fetched again on every pass.
                bool validate = rsaCsp.VerifyHash(hash, CryptoConfig.MapNameToOID(tabla[i]), sign);
                if (validate == true)
                {
                    return 0;
                }
            }

            return -4;
        }

        /// <summary>
        /// Runs the same search as above, but digest ends up holding the hash that matched, so its
        /// length shows the algorithm used. After a -4 result it holds the SHA512 hash, the last
        /// one tried.
        /// </summary>
        public int Verify(X509Certificate2 instance, byte[] buffer, byte[] sign, ref byte[] digest)
        {
            string[] tabla = { "MD5", "SHA1", "SHA256", "SHA384", "SHA512" };
            for (int i = 0; i < tabla.Length; i++)
            {
                if (tabla[i] == "MD5")
                    digest = Digest(buffer, TDigest.Md5);
                else if (tabla[i] == "SHA1")
                    digest = Digest(buffer, TDigest.Sha1);
                else if (tabla[i] == "SHA256")
                    digest = Digest(buffer, TDigest.Sha2);
                else if (tabla[i] == "SHA384")
                    digest = Digest(buffer, TDigest.Sha384);
                else if (tabla[i] == "SHA512")
                    digest = Digest(buffer, TDigest.Sha512);

                RSACryptoServiceProvider rsaCsp = (RSACryptoServiceProvider)instance.PublicKey.Key;

                bool validate = rsaCsp.VerifyHash(digest, CryptoConfig.MapNameToOID(tabla[i]), sign);
                if (validate == true)
                {
                    return 0;
                }
            }

            return -4;
        }

        /// <summary>
        /// Checks a signature over a ready-made hash, picking the algorithm from the hash length
        /// with the same mapping used for signing. For example, a 20-byte hash is checked as SHA1
        /// at index 1. Any other length returns -4 without touching the key.
        /// </summary>
        public int VerifyExt(X509Certificate2 instance, byte[] digest, byte[] sign)
        {
            string[] tabla = { "MD5", "SHA1", "SHA256", "SHA384", "SHA512" };
            int index = 0;
            if (digest.Length == 16)
                index = 0;
            else if (digest.Length == 20)
                index = 1;
            else if (digest.Length == 32)
                index = 2;
            else if (digest.Length == 48)
                index = 3;
            else if (digest.Length == 64)
                index = 4;
            else
                return -4;

            RSACryptoServiceProvider rsaCsp = (RSACryptoServiceProvider)instance.PublicKey.Key;

            bool validate = rsaCsp.VerifyHash(digest, CryptoConfig.MapNameToOID(tabla[index]), sign);
            if (validate == true)
            {
                return 0;
            }

            return -4;
        }

        /// <summary>
        /// Byte-array counterpart of the algorithm-searching Verify. It returns -5 for unparseable
        /// certificate bytes, otherwise 0 or -4, and exceptions from the search still reach the
        /// caller.
        /// </summary>
        public int Verify(byte[] certificate, byte[] buffer, byte[] sign)
        {
            X509Certificate2 certificate2 = null;
            try
            {
                certificate2 = new X509Certificate2(certificate);
            }
            catch
            {
                //no hago nada
            }

            if (certificate2 == null)
                return -5;

            int error = Verify(certificate2, buffer, sign);
            return error;
        }

        /// <summary>
        /// Hashes a file by streaming its contents through the chosen algorithm. A file that cannot
        /// be opened gives null. None also gives null, but the file is still opened and then
        /// closed.
        /// </summary>
        public byte[] Digest(string fileName, TDigest digest)
        {
            FileStream doc = null;
            try
            {
                doc = new FileStream(fileName, FileMode.Open, FileAccess.Read);
            }
            catch
            {
                //no hago nada
            }

            if (doc == null)
                return null;

            byte[] hashValue = null;
            if (digest == TDigest.Md5)
            {
                MD5CryptoServiceProvider MD5CSP = new MD5CryptoServiceProvider();
                hashValue = MD5CSP.ComputeHash(doc);
            }
            else if (digest == TDigest.Sha1)
            {
                SHA1CryptoServiceProvider SHA1CSP = new SHA1CryptoServiceProvider();
                hashValue = SHA1CSP.ComputeHash(doc);
            }
            else if (digest == TDigest.Sha2 || digest == TDigest.Sha256)
            {
                SHA256Managed SHA256CSP = new SHA256Managed();
                hashValue = SHA256CSP.ComputeHash(doc);
            }
            else if (digest == TDigest.Sha384)
            {
                SHA384Managed SHA384CSP = new SHA384Managed();
                hashValue = SHA384CSP.ComputeHash(doc);
            }
            else if (digest == TDigest.Sha512)
            {
                SHA512Managed SHA512CSP = new SHA512Managed();
                hashValue = SHA512CSP.ComputeHash(doc);
            }

            // Closing is best-effort; the hash is already computed and is returned either way.
            try
            {
                doc.Close();
            }
            catch
            {
                //no hago nada
            }

            return hashValue;
        }

        /// <summary>
        /// In-memory counterpart, used by the Verify overloads to rebuild each candidate hash. None
        /// returns null.
        /// </summary>
        public byte[] Digest(byte[] buffer, TDigest digest)
        {
            if (digest == TDigest.Md5)
            {
                MD5CryptoServiceProvider MD5CSP = new MD5CryptoServiceProvider();
                return MD5CSP.ComputeHash(buffer);
            }
            else if (digest == TDigest.Sha1)
            {
                SHA1CryptoServiceProvider SHA1CSP = new SHA1CryptoServiceProvider();
                return SHA1CSP.ComputeHash(buffer);
            }
            else if (digest == TDigest.Sha2 || digest == TDigest.Sha256)
            {
                SHA256Managed SHA256CSP = new SHA256Managed();
                return SHA256CSP.ComputeHash(buffer);
            }
            else if (digest == TDigest.Sha384)
            {
                SHA384Managed SHA384CSP = new SHA384Managed();
                return SHA384CSP.ComputeHash(buffer);
            }
            else if (digest == TDigest.Sha512)
            {
                SHA512Managed SHA512CSP = new SHA512Managed();
                return SHA512CSP.ComputeHash(buffer);
            }
            return null;
        }

        /// <summary>
        /// Builds a wrapped digest with TDer. The digest first goes through EncodeItem with tag
        /// 0x04. For kindDigest 1, 2 or 3, one of the fixed prefixes below is joined in front with
        /// UnionBlocks, and the whole is passed to EncodeItem with tag 0x30. Any other kindDigest
        /// returns only the first encoding.
        /// </summary>
        public byte[] HeaderSign(byte[] digest, byte kindDigest)
        {
            byte[] _idmddata = new byte[14] { 0x30, 0x0C, 0x06, 0x08, 0x2A, 0x86, 0x48, 0x86, 0xF7, 0x0D, 0x02, 0x05, 0x05, 0x00 };
            byte[] _idshadata = new byte[11] { 0x30, 0x09, 0x06, 0x05, 0x2B, 0x0E, 0x03, 0x02, 0x1A, 0x05, 0x00 };
            byte[] _idsha256data = new byte[15] { 0x30, 0x0D, 0x06, 0x09, 0x60, 0x86, 0x48, 0x01, 0x65, 0x03, 0x04, 0x02, 0x01, 0x05, 0x00 };
            TDer der = new TDer();
            byte[] headerSigned = der.EncodeItem(0x04, 0, digest);
            if (kindDigest == 0x01)
            {
                headerSigned = der.UnionBlocks(_idmddata, headerSigned);
                headerSigned = der.EncodeItem(0x30, 0, headerSigned);
            }
            if (kindDigest == 0x02)
            {
                headerSigned = der.UnionBlocks(_idshadata, headerSigned);
                headerSigned = der.EncodeItem(0x30, 0, headerSigned);
            }
            if (kindDigest == 0x03)
            {
                headerSigned = der.UnionBlocks(_idsha256data, headerSigned);
                headerSigned = der.EncodeItem(0x30, 0, headerSigned);
            }

            return headerSigned;
        }

    }
}
