// Example: signs a file with a PFX into a PKCS#7, then reads it back and prints each signer.
// mono SignFile.exe FILE PFX PASSWORD [TARGET]
using System;
using System.IO;
using TFielLib;

namespace SignFile
{
    class Program
    {
        static int Main(string[] args)
        {
            if (args.Length < 3)
            {
                Console.WriteLine("SignFile FILE PFX PASSWORD [TARGET]");
                return 1;
            }
            string target = args.Length > 3 ? args[3] : args[0] + ".p7";
            TPkcs7 pkcs7 = new TPkcs7();
            int state = pkcs7.CreateSign(args[0], target, File.ReadAllBytes(args[1]), args[2], TPkcs1.TDigest.Sha2, "", "");
            if (state != 0)
            {
                Console.WriteLine("CreateSign: " + state);
                return 2;
            }
            TPkcs7.TPkcs7V3Descript pkcs7File = pkcs7.DecodePkcs7(File.ReadAllBytes(target));
            foreach (TPkcs7.TPkcs7Information signer in pkcs7.GetInformation(pkcs7File))
            {
                string name = new TX509().DecodeCertificate(signer.Certificate).Subject.CommonName;
                Console.WriteLine("{0}\t{1}\t{2}", name, signer.DateTime, signer.State == 0 ? "firma valida" : "error " + signer.State);
            }
            return 0;
        }
    }
}
