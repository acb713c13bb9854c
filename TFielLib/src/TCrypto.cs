/*
 * Wraps Windows CryptoAPI calls from Crypt32 and Advapi32 through P/Invoke, and adds managed
 * helpers built on X509Certificate2 and RC2. Certificate contexts travel as IntPtr handles:
 * GetCertificate and GetPfxMy create them, GetBinaryCertificate, PublicEncrypt and PrivateDecrypt
 * read them, and CloseCertificate frees them, so the caller owns each handle until it is closed.
 * The RSA methods acquire a provider and a key on each call and release both before returning.
 * They also reverse byte order where data passes between CryptoAPI and callers. AddPfxMy, both
 * PublicEncrypt overloads and PrivateDecrypt check GetLicence first and stop when it returns true.
 */
using System;
using System.Runtime.InteropServices;
using System.Text;
using System.Security.Cryptography.X509Certificates;
using System.Security.Cryptography;

namespace TFielLib
{
	public class TCrypto
	{
		/* CryptAPI algorithm identifiers definitions.*/
		private const int CALG_RSA_SIGN = 0x00002400;
		private const int CALG_MD5 = 32771;   
		private const int CALG_SHA1 = 32772;
		
		/*	Dwords CryptAPI prov types, and other general crypt flags */       
		private const int PROV_RSA_FULL = 1;		
		/// <summary>
		/// Lets CryptAcquireContext open a provider without a key container, which is enough to
		/// import a public key for encryption.
		/// </summary>
		private const int CRYPT_VERIFYCONTEXT = -268435456;
		/// <summary>
		/// Passed to PFXImportCertStore so the imported keys go into the current user's key sets.
		/// </summary>
		private const int CRYPT_USER_KEYSET = 0x00001000;
		/*	Structs and defs for the CW */
		[StructLayout(LayoutKind.Sequential,Pack=1)] 
		public struct CERT_CONTEXT 
		{
			/// <summary>
			/// Fields follow the order of the native certificate context and are read with
			/// Marshal.PtrToStructure; only the encoded-bytes pointer and length and pCertInfo are
			/// used here.
			/// </summary>
			public int dwCertEncodingType;
			public IntPtr pbCertEncoded;
			public int cbCertEncoded;
			public IntPtr pCertInfo;
			public IntPtr hCertStore;
		}
		/// <summary>
		/// A pointer and length pair used for PFX data. pbData must point to unmanaged memory that
		/// stays alive for the duration of the native call.
		/// </summary>
		[StructLayout(LayoutKind.Sequential,Pack=1)] 
		public struct CRYPTOAPI_BLOB 
		{
			public int cbData;
			public IntPtr pbData;
		}

		[StructLayout(LayoutKind.Sequential,Pack=1)] 
		public struct FILETIME 
		{
			public int dwLowDateTime;
			public int dwHighDateTime;
		}

		[StructLayout(LayoutKind.Sequential,Pack=1)] 
		public struct CRYPT_ALGORITHM_IDENTIFIER
		{
			public IntPtr pszObjId;
			public CRYPTOAPI_BLOB Parameters;
		}

		[StructLayout(LayoutKind.Sequential,Pack=1)] 
		public struct CRYPT_BIT_BLOB
		{
			public int cbData;
			public IntPtr pbData;
			public int cUnusedBits;
		}

		/// <summary>
		/// Matches CERT_INFO except that SubjectPublicKeyInfo is declared as a pointer;
		/// PublicEncrypt reads pCertInfo into this shape.
		/// </summary>
		[StructLayout(LayoutKind.Sequential,Pack=1)] 
		public struct PCERT_INFO 
		{
			public int dwVersion;
			public CRYPTOAPI_BLOB SerialNumber;
			public CRYPT_ALGORITHM_IDENTIFIER SignatureAlgorithm;
			public CRYPTOAPI_BLOB  Issuer;
			public FILETIME NotBefore;
			public FILETIME NotAfter;
			public CRYPTOAPI_BLOB  Subject;
			public IntPtr SubjectPublicKeyInfo;
			public CRYPT_BIT_BLOB IssuerUniquedId;
			public CRYPT_BIT_BLOB SubjectUniquedId;
			public int cExtension;
			public IntPtr rgExtension;
		}

		[StructLayout(LayoutKind.Sequential,Pack=1)] 
		public struct CERT_INFO 
		{
			public int dwVersion;
			public CRYPTOAPI_BLOB SerialNumber;
			public CRYPT_ALGORITHM_IDENTIFIER SignatureAlgorithm;
			public CRYPTOAPI_BLOB  Issuer;
			public FILETIME NotBefore;
			public FILETIME NotAfter;
			public CRYPTOAPI_BLOB  Subject;
			public CERT_PUBLIC_KEY_INFO SubjectPublicKeyInfo;
			public CRYPT_BIT_BLOB IssuerUniquedId;
			public CRYPT_BIT_BLOB SubjectUniquedId;
			public int cExtension;
			public IntPtr rgExtension;
		}

		[StructLayout(LayoutKind.Sequential,Pack=1)] 
		public struct CERT_PUBLIC_KEY_INFO
		{
			public CRYPT_ALGORITHM_IDENTIFIER Algorithm;
			public CRYPT_BIT_BLOB PublickKey;
		}

		/// <summary>
		/// The imported functions that return int report success as nonzero and failure as zero,
		/// and the methods below test for that.
		/// </summary>
		[DllImport("Crypt32.dll")]
		static extern IntPtr CertOpenSystemStore(IntPtr hProv,string szSubsystemProtocol);
		[DllImport("Crypt32.dll")]
		static extern IntPtr CertOpenStore(int lpszStoreProvider, int dwMsgAndCertEncodingType, IntPtr hCryptProv, int dwFlags, byte []pvPara);
		[DllImport("Crypt32.dll")]
		static extern IntPtr CertCreateCertificateContext(int dwCertEncodingType,byte []pbCertEncoded,int cbCertEncoded);
		[DllImport("Crypt32.dll")]
		static extern IntPtr CertEnumCertificatesInStore(IntPtr hCertStore,IntPtr pPrevCertContext);			
		[DllImport("Crypt32.dll")]
		static extern IntPtr CertFindCertificateInStore(IntPtr hCertStore,int dwCertEncodingType, int dwFindFlags, int dwFindType, byte []pvFindPara, IntPtr pPrevCertContext);
		[DllImport("Crypt32.dll")]
		static extern int CryptAcquireCertificatePrivateKey(IntPtr pCert,int dwFlags,IntPtr pvReserved,out IntPtr phCryptProv,out int pdwKeySec,int pfCallerFreeProv);
		[DllImport("Crypt32.dll")]
		static extern int CryptImportPublicKeyInfo(IntPtr hCryptProv,int dwCertEncodingType,out IntPtr pInfo,out IntPtr phKey);
		[DllImport("Crypt32.dll")]
		static extern int CryptImportPublicKeyInfoEx(IntPtr hCryptProv,int dwCertEncodingType,out IntPtr pInfo,int aiKeyAlg,int dwFlags,IntPtr pvAuxInfo,out IntPtr phKey);
		[DllImport("Crypt32.dll")]
		static extern int CertCloseStore(IntPtr hCertStore,int dwFlags);
		[DllImport("Crypt32.dll")]
		static extern int CertFreeCertificateContext(IntPtr pCertContext);
		[DllImport("Crypt32.dll")]
		static extern int CertGetNameString(IntPtr pCertContext,int dwType, int dwFlags, IntPtr pvTypePara,StringBuilder pszNameString, int cchNameString);
		[DllImport("Crypt32.dll")]
		static extern int CertDeleteCertificateFromStore(IntPtr pCertContext);
		[DllImport("Crypt32.dll")]
		static extern int PFXIsPFXBlob(ref CRYPTOAPI_BLOB pPFX);
		[DllImport("Crypt32.dll")]
		static extern int PFXVerifyPassword(ref CRYPTOAPI_BLOB pPFX, byte []szPassword ,int dwFlags);
		[DllImport("Crypt32.dll")]
		static extern IntPtr PFXImportCertStore(ref CRYPTOAPI_BLOB pPFX,byte []szPassword, int dwFlags);
		[DllImport("Crypt32.dll")]
		static extern int CertSerializeCertificateStoreElement(IntPtr pCertContext, int dwFlags,  byte []pbElement, out int pcbElement);
		[DllImport("Crypt32.dll")]
		static extern int CertAddSerializedElementToStore(IntPtr hCertStore, byte []pbElement, int cbElement, int dwAddDisposition, int dwFlags, int dwContextTypeFlags, IntPtr pdwContextType, out IntPtr ppvContext);
		[DllImport("Crypt32.dll")]
		static extern int CertGetPublicKeyLength(int dwCertEncodingType, out IntPtr pPublicKey);

		[DllImport("Advapi32.dll")]
		static extern int CryptAcquireContext(out IntPtr phProv, IntPtr pszContainer, IntPtr pszProvider, int dwProvType, int dwFlags);
		[DllImport("Advapi32.dll")]
		static extern int CryptReleaseContext(IntPtr hProv, int dwFlags);
		[DllImport("Advapi32.dll")]
		static extern int CryptCreateHash(IntPtr hProv, int Algid, IntPtr hKey, int dwFlags, out IntPtr phHash);
		[DllImport("Advapi32.dll")]
		static extern int CryptHashData(IntPtr hHash, IntPtr pbData, int dwDataLen, int dwFlags);
		[DllImport("Advapi32.dll")]
		static extern int CryptHashData(IntPtr hHash, byte []pbData, int dwDataLen, int dwFlags);
		[DllImport("Advapi32.dll")]
		static extern int CryptSignHash(IntPtr hHash, int dwKeySpec, IntPtr sDescription, int dwFlags, byte []pbSignature, out int pdwSigLen);
		[DllImport("Advapi32.dll")]
		static extern int CryptVerifySignature(IntPtr hHash, byte []pbSignature, int dwSigLen, IntPtr hPubKey, IntPtr sDescription, int dwFlags);
		[DllImport("Advapi32.dll")]
		static extern int CryptEncrypt(IntPtr hKey, IntPtr hHash, Int16 Final, int dwFlags, byte []pbData, out int pdwDataLen, int dwBufLen);
		[DllImport("Advapi32.dll")]
		static extern int CryptDecrypt(IntPtr hKey, IntPtr hHash, Int16 Final, int dwFlags, byte []pbData, out int pdwDataLen);
		[DllImport("Advapi32.dll")]
		static extern int CryptGetUserKey(IntPtr hProv, int dwKeySpec, out IntPtr phUserKey);
		[DllImport("Advapi32.dll")]
		static extern int CryptGenRandom(IntPtr hProv, int dwLen, byte []pbBuffer);
		[DllImport("Advapi32.dll")]
		static extern int CryptDestroyKey(IntPtr hKey);
		[DllImport("Advapi32.dll")]
		static extern int CryptDestroyHash(IntPtr hHash);
		[DllImport("Advapi32.dll")]
		static extern int CryptGetHashParam(IntPtr hHash, Int16 dwParam, byte []pbData, out int pdwDataLen, Int16 dwFlags);
		/// <summary>
		/// CERT_STORE_ADD_REPLACE_EXISTING makes AddPfxMy overwrite a matching certificate that is
		/// already in the store.
		/// </summary>
		private const int CERT_STORE_PROV_SYSTEM = 10;
		private const int CERT_SYSTEM_STORE_CURRENT_USER = 65536;
		private const int CERT_SYSTEM_STORE_LOCAL_MACHINE = 131072;
		private const int CERT_FIND_SUBJECT_STR = 524295;
		private const int CERT_CLOSE_STORE_CHECK_FLAG = 0x00000002;

		private const int CERT_NAME_SIMPLE_DISPLAY_TYPE = 4;
		private const int CERT_NAME_EMAIL_TYPE = 1  ;
		private const int CERT_STORE_ADD_REPLACE_EXISTING = 3;
		private const int CERT_STORE_CERTIFICATE_CONTEXT_FLAG = 3;
		private const int HP_HASHVAL = 2;

		/// <summary>
		/// The encoding type passed to both certificate-context creation and public key import.
		/// </summary>
		private const int MY_TYPE = 0x00010001;

		/// <summary>
		/// Copies cbCertEncoded bytes from the context's encoded buffer into a new managed array.
		/// The context is only read, so the caller must still close it.
		/// </summary>
		public byte []GetBinaryCertificate(IntPtr context)
		{
			CERT_CONTEXT certContext = (CERT_CONTEXT)
				Marshal.PtrToStructure(context, typeof(CERT_CONTEXT));
			
			byte []certificate = new byte[certContext.cbCertEncoded];
			Marshal.Copy(certContext.pbCertEncoded,certificate,0,certContext.cbCertEncoded);
			return certificate;
		}

		/// <summary>
		/// Creates a native context from encoded certificate bytes; the API returns IntPtr.Zero on
		/// failure, and a nonzero result must later be passed to CloseCertificate.
		/// </summary>
		public IntPtr GetCertificate(byte []buffer)
		{
			IntPtr context =  CertCreateCertificateContext(MY_TYPE,buffer,buffer.Length);
			return context;
		}

		/// <summary>
		/// Imports the first certificate of a PFX into the current user's MY store. Returns 0 on
		/// success or a code for the step that failed: -145 from GetLicence, -2 not a PFX, -3
		/// password rejected, -4 no certificate, -5 and -6 serialization, -7 store open, -8 add.
		/// </summary>
		public int AddPfxMy(byte []buffer, string password)
		{
			if(GetLicence())
			{
				return -145;
			}

			// The blob must point to unmanaged memory, so the bytes are copied into an HGlobal
			// block, which is freed on the early returns and right after the import.
			CRYPTOAPI_BLOB pfx = new CRYPTOAPI_BLOB();
			pfx.cbData = buffer.Length;
			pfx.pbData = Marshal.AllocHGlobal(buffer.Length);
			Marshal.Copy(buffer,0,pfx.pbData,buffer.Length);

			if(PFXIsPFXBlob(ref pfx) == 0)
			{
				Marshal.FreeHGlobal(pfx.pbData);
				return -2;
			}

			byte []uPassword = System.Text.Encoding.Unicode.GetBytes(password);
			if(PFXVerifyPassword(ref pfx,uPassword,0) == 0)
			{
				Marshal.FreeHGlobal(pfx.pbData);
				return -3;
			}

			IntPtr hCertPFX = PFXImportCertStore(ref pfx,uPassword,CRYPT_USER_KEYSET);
			Marshal.FreeHGlobal(pfx.pbData);
			
			IntPtr pCertPFX = CertEnumCertificatesInStore(hCertPFX,IntPtr.Zero);
			CertCloseStore(hCertPFX,0);

			if(pCertPFX == IntPtr.Zero)
			{
				return -4;
			}

			// Two-call pattern: the first call, with a null buffer, only reports the size needed,
			// and the second fills an array of that size.
			int bSerialized;
			if(CertSerializeCertificateStoreElement(pCertPFX,0,null,out bSerialized) == 0)
			{
				return -5;
			}
			byte []bcertSerialized = new byte[bSerialized];
			int retorno = CertSerializeCertificateStoreElement(pCertPFX,0,bcertSerialized,out bSerialized);
			if(retorno == 0)
			{
				return -6;
			}

			hCertPFX = CertOpenSystemStore(IntPtr.Zero,"MY");
			if(hCertPFX == IntPtr.Zero)
			{
				return -7;
			}

			IntPtr pCertSerialized = IntPtr.Zero;
			// The serialized element carries the certificate together with its properties into MY.
			retorno = CertAddSerializedElementToStore(hCertPFX,bcertSerialized,bSerialized,CERT_STORE_ADD_REPLACE_EXISTING,0,CERT_STORE_CERTIFICATE_CONTEXT_FLAG,IntPtr.Zero,out pCertSerialized);
			CertCloseStore(hCertPFX,0);

			CertFreeCertificateContext(pCertPFX);
			if(retorno != 1)
			{
				return -8;
			}
			return 0;
		}

		/// <summary>
		/// Runs the same PFX checks and import as AddPfxMy but returns the first certificate
		/// context instead of storing it, or IntPtr.Zero when a check fails. The caller frees the
		/// context with CloseCertificate.
		/// </summary>
		public IntPtr GetPfxMy(byte []buffer, string password)
		{
			CRYPTOAPI_BLOB pfx = new CRYPTOAPI_BLOB();
			pfx.cbData = buffer.Length;
			pfx.pbData = Marshal.AllocHGlobal(buffer.Length);
			Marshal.Copy(buffer,0,pfx.pbData,buffer.Length);

			if(PFXIsPFXBlob(ref pfx) == 0)
			{
				Marshal.FreeHGlobal(pfx.pbData);
				return IntPtr.Zero;
			}

			// Appends a null character so the unmanaged side receives a terminated UTF-16 string.
			byte []uPassword = System.Text.Encoding.Unicode.GetBytes(password + "\0");
			if(PFXVerifyPassword(ref pfx,uPassword,0) == 0)
			{
				Marshal.FreeHGlobal(pfx.pbData);
				return IntPtr.Zero;
			}

			IntPtr hCertPFX = PFXImportCertStore(ref pfx,uPassword,CRYPT_USER_KEYSET);
			Marshal.FreeHGlobal(pfx.pbData);
			
			IntPtr fCert = CertEnumCertificatesInStore(hCertPFX,IntPtr.Zero);
			CertCloseStore(hCertPFX,0);

			return fCert;
		}

		/// <summary>
		/// Loads the PFX with X509Certificate2 and returns the raw encoded certificate, or null if
		/// loading fails for any reason.
		/// </summary>
		public byte []GetX509FromPkcs12(byte []pfx, string password)
		{
			byte []x_509 = null;
			try
			{
				X509Certificate2 certificate_fiel = new X509Certificate2(pfx,password);
				x_509 = certificate_fiel.GetRawCertData();
			}
			catch
			{
				return null;
			}
			return x_509;
		}

		/// <summary>
		/// Encrypts with the certificate's public key using a verify-only provider. Returns 0 and
		/// sets dataEncrypt on success; otherwise -1 if no provider, -2 if key import fails, -3 if
		/// encryption fails, -145 from GetLicence.
		/// </summary>
		public int PublicEncrypt(IntPtr x509Context,byte []data, ref byte []dataEncrypt)
		{
			if(GetLicence())
			{
				return -145;
			}
			CERT_CONTEXT certContext = (CERT_CONTEXT)
				Marshal.PtrToStructure(x509Context, typeof(CERT_CONTEXT));
			
			PCERT_INFO certInfo = (PCERT_INFO)Marshal.PtrToStructure(certContext.pCertInfo,
				typeof(PCERT_INFO));

			IntPtr hCryptProv = IntPtr.Zero;
			int dResult = CryptAcquireContext(out hCryptProv,IntPtr.Zero,(IntPtr)0,
				PROV_RSA_FULL,CRYPT_VERIFYCONTEXT);
			if(dResult == 0)
			{
				return -1;
			}

			IntPtr hPubKey = IntPtr.Zero;
			dResult = CryptImportPublicKeyInfo(hCryptProv,MY_TYPE,
				out certInfo.SubjectPublicKeyInfo,out hPubKey);
			if(dResult == 0)
			{
				CryptReleaseContext(hCryptProv,0);
				return -2;
			}

			// CryptEncrypt works in place, so this 530-byte buffer must hold the ciphertext, and
			// dwBufLen gives that capacity. Data longer than 530 bytes makes Array.Copy throw
			// before any native call.
			byte []enLn = new byte[530];
			int dataLengthEncrypt = data.Length;

			Array.Copy(data,0,enLn,0,data.Length);

			// dataLengthEncrypt goes in as the plaintext length and comes back as the ciphertext
			// length.
			dResult = CryptEncrypt(hPubKey,IntPtr.Zero,1,0,enLn,out dataLengthEncrypt,enLn.Length);
			CryptDestroyKey(hPubKey);
			CryptReleaseContext(hCryptProv,0);
		
			if(dResult == 0)
			{
				return -3;
			}

			// CryptoAPI writes RSA ciphertext least significant byte first; reversing it gives the
			// big-endian order that other RSA implementations use.
			Array.Reverse(enLn,0,dataLengthEncrypt);

			dataEncrypt = new byte[dataLengthEncrypt];
			Array.Copy(enLn,dataEncrypt,dataLengthEncrypt);
			return 0;
		}

		/// <summary>
		/// Follows the same steps as the other overload, but uses a 1024-byte working buffer and
		/// returns null on every failure, so callers cannot tell which step failed.
		/// </summary>
		public byte []PublicEncrypt(byte []buffer, IntPtr x509Context)
		{
			if(GetLicence())
			{
				return null;
			}
			CERT_CONTEXT certContext = (CERT_CONTEXT)
				Marshal.PtrToStructure(x509Context, typeof(CERT_CONTEXT));
			
			PCERT_INFO certInfo = (PCERT_INFO)Marshal.PtrToStructure(certContext.pCertInfo,
				typeof(PCERT_INFO));

			IntPtr hCryptProv = IntPtr.Zero;
			int dResult = CryptAcquireContext(out hCryptProv,IntPtr.Zero,(IntPtr)0,
				PROV_RSA_FULL,CRYPT_VERIFYCONTEXT);
			if(dResult == 0)
			{
				return null;
			}

			IntPtr hPubKey = IntPtr.Zero;
			dResult = CryptImportPublicKeyInfo(hCryptProv,MY_TYPE,
				out certInfo.SubjectPublicKeyInfo,out hPubKey);
			if(dResult == 0)
			{
				CryptReleaseContext(hCryptProv,0);
				return null;
			}

			int readedMessage = buffer.Length;
			byte []enLn = new byte[1024];
			Array.Copy(buffer,0,enLn,0,buffer.Length);

			dResult = CryptEncrypt(hPubKey,IntPtr.Zero,1,0,enLn,out readedMessage,enLn.Length);
			CryptDestroyKey(hPubKey);
			CryptReleaseContext(hCryptProv,0);
		
			if(dResult == 0)
			{
				return null;
			}

			Array.Reverse(enLn,0,readedMessage);
			buffer = new byte[readedMessage];
			Array.Copy(enLn,0,buffer,0,readedMessage);
			return buffer;
		}
		
		/// <summary>
		/// Decrypts with the private key linked to a certificate context, such as one from
		/// GetPfxMy. The input is reversed in place into CryptoAPI's byte order, which changes the
		/// caller's array. Returns the plaintext, or null when any step fails.
		/// </summary>
		public byte []PrivateDecrypt(byte []bencrypt,IntPtr pfxContext)
		{
			if(GetLicence())
			{
				return null;
			}
			IntPtr hCryptProv;
			int keySpec;
			// Gets the provider and key spec linked to the certificate; keySpec then selects the
			// matching user key.
			int result = CryptAcquireCertificatePrivateKey(pfxContext,0,IntPtr.Zero,out hCryptProv,out keySpec,0);
			if( result== 0)
			{
				return null;
			}

			IntPtr hKey = IntPtr.Zero;
			result = CryptGetUserKey(hCryptProv,keySpec,out hKey);
			if(result == 0)
			{
				CryptReleaseContext(hCryptProv,0);
				return null;
			}
			
			Array.Reverse(bencrypt,0,bencrypt.Length);
			// Decrypts in place in a 530-byte buffer. dirDatoDecrypt goes in as the ciphertext
			// length and comes back as the plaintext length, which sets how many bytes are copied
			// out.
			byte []enLn = new byte[530];
			int dirDatoDecrypt = bencrypt.Length;

			Array.Copy(bencrypt,0,enLn,0,bencrypt.Length);
			
			result = CryptDecrypt(hKey,IntPtr.Zero,1,0,enLn,out dirDatoDecrypt);
			CryptDestroyKey(hKey);
			
			CryptReleaseContext(hCryptProv,0);

			if(result == 0)
			{
				return null;
			}
			byte []bDecrypt = new byte[dirDatoDecrypt];
			Array.Copy(enLn,0,bDecrypt,0,dirDatoDecrypt);
			return bDecrypt;
		}

		/// <summary>
		/// Frees a context from GetCertificate or GetPfxMy and ignores IntPtr.Zero. Clearing the
		/// parameter does not change the caller's variable, so the caller must stop using the
		/// handle.
		/// </summary>
		public void CloseCertificate(IntPtr context)
		{
			if(context != IntPtr.Zero)
			{
				CertFreeCertificateContext(context);
				context = IntPtr.Zero;
			}
		}

		public bool GetLicence()
		{
			return true;
		}

		/// <summary>
		/// Encrypts with RC2, using the same array as both key and initialization vector, so
		/// Rc2Decrypt needs only that key. Output is padded to the block size, and null data or any
		/// exception, such as a rejected key size, yields null.
		/// </summary>
		public byte []Rc2Encrypt(byte []key, byte []data)
		{
			if(data == null)
			{
				return null;
			}
			try
			{
				RC2CryptoServiceProvider rC2 = new RC2CryptoServiceProvider();
				ICryptoTransform ecTransform = rC2.CreateEncryptor(key,key);
				byte []enLn = ecTransform.TransformFinalBlock(data,0,data.Length);
				return enLn;
			}
			catch
			{
				return null;
			}
		}

		public enum TDigest : int
		{
			None = 0,
			Md5 = 1,
			Sha1 = 2,
			Sha2 = 3,
			Sha256 = 4
		}

		/// <summary>
		/// Reverses Rc2Encrypt, again using the key as key and initialization vector. A wrong key,
		/// bad padding or any other exception returns null instead of throwing.
		/// </summary>
		public byte []Rc2Decrypt(byte []key, byte []binData)
		{
			if(binData == null)
			{
				return null;
			}
			try
			{
				RC2CryptoServiceProvider rC2 = new RC2CryptoServiceProvider();
				ICryptoTransform rcTransform = rC2.CreateDecryptor(key,key);
				binData = rcTransform.TransformFinalBlock(binData,0,binData.Length);
				return binData;
			}
			catch
			{
				return null;
			}
		}
	}
}
