/*
 * Builds a password-protected PFX file from a certificate file and an encrypted PKCS#8 private key
 * file named on the command line. Main reads both files with GetFile and passes the bytes to
 * Pkcs82Pfx. Pkcs82Pfx loads the key with Chilkat, moves it into RSA through XML and attaches it
 * to the certificate. Main then writes the exported PFX with SaveFile, and the exit code shows
 * which step failed, or 0 on success.
 */
using System;
using System.Security.Cryptography.X509Certificates;
using System.Security.Cryptography;
using System.IO;

namespace ToPfx
{
    class Program
    {
        /// <summary>
        /// Reads the whole file into memory; any exception, such as a missing file, gives null,
        /// which Main reports as an unreadable input.
        /// </summary>
        public static byte[] GetFile(string fileName)
        {
            byte[] result = null;

            try
            {
                FileStream f = new FileStream(fileName, FileMode.Open, FileAccess.Read);
                result = new byte[f.Length];
                f.Read(result, 0, result.Length);
                f.Close();
            }
            catch
            {

            }

            return result;
        }

        /// <summary>
        /// Returns 0 and fills both ref arguments on success; on codes -1 to -4 the ref arguments
        /// keep the values passed in.
        /// </summary>
        public static int Pkcs82Pfx(byte[] certificate, byte[] privateKey, string password, string newPassword, ref byte[] pfxBuffer, ref X509Certificate2 instance)
        {
            X509Certificate2 x509Certificate = null;
            try
            {
                // A certificate that fails to parse leaves x509Certificate null, which becomes -1.
                x509Certificate = new X509Certificate2(certificate);
            }
            catch
            {
                
            }

            if (x509Certificate == null)
            {
                return -1;
            }

            if (privateKey == null)
            {
                return -2;
            }

            // DER-encoded PKCS#8 begins with the SEQUENCE tag 0x30, so an empty array or a PEM
            // text key gives -3 before any decryption is tried.
            if (privateKey.Length == 0 || privateKey[0] != 0x30)
            {
                return -3;
            }

            string priKey = "";

            try
            {
                Chilkat.PrivateKey privKeyObj = new Chilkat.PrivateKey();
                privKeyObj.LoadPkcs8Encrypted(privateKey, password);
                // The key is exported as XML so the RSACryptoServiceProvider below can import it;
                // if the XML stays empty, the method returns -4.
                priKey = privKeyObj.GetXml();
            }
            catch
            {
                
            }

            if (priKey == "")
            {
                return -4;
            }

            try
            {
                // Cleared first, so a failure reported as -5 leaves the caller's buffer null.
                pfxBuffer = null;
                RSACryptoServiceProvider provider = new RSACryptoServiceProvider();
                provider.FromXmlString(priKey);
                // CopyWithPrivateKey returns a new certificate, and the export uses that copy so
                // the PFX carries the key.
                x509Certificate = x509Certificate.CopyWithPrivateKey(provider);
                pfxBuffer = x509Certificate.Export(X509ContentType.Pfx, newPassword);      
            
                instance = x509Certificate;
            }
            catch (Exception)
            {
                return -5;
            }

            return 0;
        }

        /// <summary>
        /// Creates or truncates the target; any exception returns false, which Main turns into -20.
        /// </summary>
        public static bool SaveFile(string fileName, byte[] buffer)
        {
            try
            {
                FileStream f = new FileStream(fileName, FileMode.Create, FileAccess.Write);
                f.Write(buffer, 0, buffer.Length);
                f.Close();
            }
            catch
            {
                return false;
            }
            return true;
        } 

        /// <summary>
        /// Argument errors return -16 or -17, unreadable files -18 or -19 and an unwritable target
        /// -20, while conversion errors pass through as -1 to -5, so every failure has its own code.
        /// </summary>
        static int Main(string[] args)
        {
            if (args == null)
            {
                Console.WriteLine("Cert Pri Pas Target");
                return -16;
            }
            if (args.Length < 4)
            {
                Console.WriteLine("Cert Pri Pas Target");
                return -17;
            }

            byte[] cert = GetFile(args[0]);
            if (cert == null)
            {
                Console.WriteLine("Bad Cert");
                return -18;
            }
            byte[] pri = GetFile(args[1]);
            if (pri == null)
            {
                Console.WriteLine("Bad Private Key");
                return -19;
            }
            // The same password decrypts the PKCS#8 key and protects the exported PFX; arguments
            // after the fourth are ignored.
            string pass = args[2];
            byte[] buf = null;
            X509Certificate2 inst = null;
            int value = Pkcs82Pfx(cert, pri, pass, pass, ref buf, ref inst);
            // The target is written only after a successful conversion; a nonzero conversion code
            // is returned as is and no file is created.
            if (value == 0 && !SaveFile(args[3], buf))
            {
                Console.WriteLine("Bad Target");
                return -20;
            }
            return value;
        }
    }
}
