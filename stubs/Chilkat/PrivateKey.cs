// Stand-in for Chilkat.PrivateKey (the Chilkat library is not served here): only the members that
// ToPfx calls. The encrypted PKCS#8 key is opened by BouncyCastle.
using System.Security.Cryptography;
using Org.BouncyCastle.Asn1.Pkcs;
using Org.BouncyCastle.Crypto.Parameters;
using Org.BouncyCastle.Security;

namespace Chilkat
{
    public class PrivateKey
    {
        private RsaPrivateCrtKeyParameters key;

        /// <summary>Decrypts a DER EncryptedPrivateKeyInfo (PBES1 or PBES2); false when it does not open.</summary>
        public bool LoadPkcs8Encrypted(byte[] data, string password)
        {
            key = null;
            try
            {
                EncryptedPrivateKeyInfo info = EncryptedPrivateKeyInfo.GetInstance(data);
                key = PrivateKeyFactory.DecryptKey(password.ToCharArray(), info) as RsaPrivateCrtKeyParameters;
            }
            catch
            {
            }
            return key != null;
        }

        /// <summary>The loaded RSA key as .NET's RSAKeyValue XML, or "" when nothing was loaded.</summary>
        public string GetXml()
        {
            if (key == null)
                return "";
            using (RSACryptoServiceProvider rsa = new RSACryptoServiceProvider())
            {
                rsa.ImportParameters(DotNetUtilities.ToRSAParameters(key));
                return rsa.ToXmlString(true);
            }
        }
    }
}
