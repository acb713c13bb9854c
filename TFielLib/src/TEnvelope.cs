/*
 * Builds and reads PKCS#7 enveloped data. A file or byte buffer is encrypted with a fresh Triple
 * DES or AES content key, and that key is encrypted once for each recipient certificate. The
 * envelope methods first encrypt the content, either to a temporary file or in memory. They then
 * assemble every DER header in memory, with lengths that already count the ciphertext, write that
 * header and append the ciphertext after it. The reading methods walk the same layout by hand from
 * the start of the stream: GetRecipients and KeyEncryptUnenvelop return recipient entries and a
 * still-encrypted content key, while UnenvelopFile and UnenvelopBuffer take a plain content key,
 * so a decryption step sits between them. No state is kept between calls; each method creates its
 * own DER helper and cipher providers.
 */
using System;
using System.Collections;
using System.IO;
using System.Text;

namespace TFielLib
{
	public class TEnvelope
	{
		/// <summary>
		/// Mirrors the native CryptoAPI length-plus-pointer blob; with Sequential layout and Pack=1
		/// the fields follow declaration order with no padding inserted between them.
		/// </summary>
		[System.Runtime.InteropServices.StructLayout(System.Runtime.InteropServices.LayoutKind.Sequential, Pack=1)]
		public struct CRYPTOAPI_BLOB
		{
			public Int32 cbData;
			public IntPtr pbData;
		}

		/// <summary>
		/// Two 32-bit halves of the native 64-bit file time, low half first as in the native
		/// struct.
		/// </summary>
		[System.Runtime.InteropServices.StructLayout(System.Runtime.InteropServices.LayoutKind.Sequential, Pack=1)]
		public struct FILETIME
		{
			public Int32 dwLowDateTime;
			public Int32 dwHighDateTime;
		}

		/// <summary>
		/// pszObjId points at a native ANSI string, not a managed string, so reading the identifier
		/// needs manual marshalling.
		/// </summary>
		[System.Runtime.InteropServices.StructLayout(System.Runtime.InteropServices.LayoutKind.Sequential, Pack=1)]
		public struct CRYPT_ALGORITHM_IDENTIFIER
		{
			public IntPtr pszObjId;       // LPSTR
			public CRYPTOAPI_BLOB Parameters;
		}

		/// <summary>
		/// Like the plain blob but with cUnusedBits, the count of low bits in the last byte that
		/// are not part of the value.
		/// </summary>
		[System.Runtime.InteropServices.StructLayout(System.Runtime.InteropServices.LayoutKind.Sequential, Pack=1)]
		public struct CRYPT_BIT_BLOB
		{
			public Int32 cbData;
			public IntPtr pbData;
			public Int32 cUnusedBits;
		}

		/// <summary>
		/// Algorithm plus key bits of a certificate subject public key, both nested by value as in
		/// the native struct.
		/// </summary>
		[System.Runtime.InteropServices.StructLayout(System.Runtime.InteropServices.LayoutKind.Sequential, Pack=1)]
		public struct CERT_PUBLIC_KEY_INFO
		{
			public CRYPT_ALGORITHM_IDENTIFIER Algorithm;
			public CRYPT_BIT_BLOB PublickKey;
		}

		/// <summary>
		/// Managed image of the native certificate info record; nested structs are embedded by
		/// value, so with Pack=1 its size is the plain sum of its fields.
		/// </summary>
		[System.Runtime.InteropServices.StructLayout(System.Runtime.InteropServices.LayoutKind.Sequential, Pack=1)]
		public struct CERT_INFO
		{
			public Int32 dwVersion;
			public CRYPTOAPI_BLOB SerialNumber;
			public CRYPT_ALGORITHM_IDENTIFIER SignatureAlgorithm;
			public CRYPTOAPI_BLOB Issuer;
			public FILETIME NotBefore;
			public FILETIME NotAfter;
			public CRYPTOAPI_BLOB Subject;
			public CERT_PUBLIC_KEY_INFO SubjectPublicKeyInfo;
			public CRYPT_BIT_BLOB IssuerUniquedId;
			public CRYPT_BIT_BLOB SubjectUniquedId;
			public Int32 cExtension;
			public IntPtr rgExtension;
		}

		/// <summary>
		/// Same field order as CERT_INFO except that SubjectPublicKeyInfo is a raw pointer instead
		/// of an embedded struct, so every field after it sits at a different offset than in
		/// CERT_INFO.
		/// </summary>
		[System.Runtime.InteropServices.StructLayout(System.Runtime.InteropServices.LayoutKind.Sequential, Pack=1)]
		public struct PCERT_INFO
		{
			public Int32 dwVersion;
			public CRYPTOAPI_BLOB SerialNumber;
			public CRYPT_ALGORITHM_IDENTIFIER SignatureAlgorithm;
			public CRYPTOAPI_BLOB Issuer;
			public FILETIME NotBefore;
			public FILETIME NotAfter;
			public CRYPTOAPI_BLOB Subject;
			public IntPtr SubjectPublicKeyInfo;
			public CRYPT_BIT_BLOB IssuerUniquedId;
			public CRYPT_BIT_BLOB SubjectUniquedId;
			public Int32 cExtension;
			public IntPtr rgExtension;
		}

		/// <summary>
		/// pbCertEncoded and cbCertEncoded hold the DER bytes of the whole certificate; pCertInfo
		/// points at the native info record that CERT_INFO or PCERT_INFO mirror.
		/// </summary>
		[System.Runtime.InteropServices.StructLayout(System.Runtime.InteropServices.LayoutKind.Sequential, Pack=1)]
		public struct CERT_CONTEXT
		{
			public Int32 dwCertEncodingType;
			public IntPtr pbCertEncoded;
			public Int32 cbCertEncoded;
			public IntPtr pCertInfo;
			public IntPtr hCertStore;
		}


		/// <summary>
		/// Most imports below that return Int32 carry the native BOOL result, where zero means the
		/// call failed; functions returning handles give IntPtr.Zero on failure.
		/// </summary>
		[System.Runtime.InteropServices.DllImport("Crypt32.dll")]
		private static extern IntPtr CertOpenSystemStore(IntPtr hProv,string szSubsystemProtocol);

		[System.Runtime.InteropServices.DllImport("Crypt32.dll")]
		private static extern IntPtr CertOpenStore(Int32 lpszStoreProvider,Int32 dwMsgAndCertEncodingType,IntPtr hCryptProv,Int32 dwFlags,Byte[] pvPara);

		[System.Runtime.InteropServices.DllImport("Crypt32.dll")]
		private static extern IntPtr CertCreateCertificateContext(Int32 dwCertEncodingType, Byte[] pbCertEncoded, Int32 cbCertEncoded);

		[System.Runtime.InteropServices.DllImport("Crypt32.dll")]
		private static extern IntPtr CertEnumCertificatesInStore(IntPtr hCertStore,IntPtr pPrevCertContext);

		[System.Runtime.InteropServices.DllImport("Crypt32.dll")]
		private static extern IntPtr CertFindCertificateInStore(IntPtr hCertStore,Int32 dwCertEncodingType,Int32 dwFindFlags,Int32 dwFindType,Byte[] pvFindPara,IntPtr pPrevCertContext);

		[System.Runtime.InteropServices.DllImport("Crypt32.dll")]
		private static extern Int32 CryptAcquireCertificatePrivateKey(IntPtr pCert,Int32 dwFlags,IntPtr pvReserved,out IntPtr phCryptProv,out Int32 pdwKeySec,Int32 pfCallerFreeProv);

		[System.Runtime.InteropServices.DllImport("Crypt32.dll")]
		private static extern Int32 CryptImportPublicKeyInfo(IntPtr hCryptProv,Int32 dwCertEncodingType,out IntPtr pInfo,out IntPtr phKey);

		[System.Runtime.InteropServices.DllImport("Crypt32.dll")]
		private static extern Int32 CryptImportPublicKeyInfoEx(IntPtr hCryptProv,Int32 dwCertEncodingType,out IntPtr pInfo,Int32 aiKeyAlg,Int32 dwFlags,IntPtr pvAuxInfo,out IntPtr phKey);

		[System.Runtime.InteropServices.DllImport("Crypt32.dll")]
		private static extern Int32 CertCloseStore(IntPtr hCertStore,Int32 dwFlags);

		[System.Runtime.InteropServices.DllImport("Crypt32.dll")]
		private static extern Int32 CertFreeCertificateContext(IntPtr pCertContext);
		
		[System.Runtime.InteropServices.DllImport("Crypt32.dll")]
		private static extern Int32 CertGetNameString(IntPtr pCertContext,Int32 dwType,Int32 dwFlags,IntPtr pvTypePara,StringBuilder pszNameString,Int32 cchNameString);
		
		[System.Runtime.InteropServices.DllImport("Crypt32.dll")]
		private static extern Int32 CertDeleteCertificateFromStore(IntPtr pCertContext);

		[System.Runtime.InteropServices.DllImport("Crypt32.dll")]
		private static extern Int32 PFXIsPFXBlob(ref CRYPTOAPI_BLOB pPFX);

		[System.Runtime.InteropServices.DllImport("Crypt32.dll")]
		private static extern Int32 PFXVerifyPassword(ref CRYPTOAPI_BLOB pPFX,Byte[] szPassword,Int32 dwFlags);

		[System.Runtime.InteropServices.DllImport("Crypt32.dll")]
		private static extern IntPtr PFXImportCertStore(ref CRYPTOAPI_BLOB pPFX,Byte[] szPassword,Int32 dwFlags);

		[System.Runtime.InteropServices.DllImport("Crypt32.dll")]
		private static extern Int32 CertSerializeCertificateStoreElement(IntPtr pCertContext,Int32 dwFlags,Byte[] pbElement,out Int32 pcbElement);

		[System.Runtime.InteropServices.DllImport("Crypt32.dll")]
		private static extern Int32 CertAddSerializedElementToStore(IntPtr hCertStore,Byte[] pbElement,Int32 cbElement,Int32 dwAddDisposition,Int32 dwFlags,Int32 dwContextTypeFlags,IntPtr pdwContextType,out IntPtr ppvContext);

		[System.Runtime.InteropServices.DllImport("Crypt32.dll")]
		private static extern Int32 CertGetPublicKeyLength(Int32 dwCertEncodingType,out IntPtr pPublicKey);


		[System.Runtime.InteropServices.DllImport("Advapi32.dll")]
		private static extern Int32 CryptAcquireContext(out IntPtr phProv,IntPtr pszContainer,IntPtr pszProvider,Int32 dwProvType,Int32 dwFlags);

		[System.Runtime.InteropServices.DllImport("Advapi32.dll")]
		private static extern Int32 CryptReleaseContext(IntPtr hProv,Int32 dwFlags);

		[System.Runtime.InteropServices.DllImport("Advapi32.dll")]
		private static extern Int32 CryptCreateHash(IntPtr hProv,Int32 Algid,IntPtr hKey,Int32 dwFlags,out IntPtr phHash);

		[System.Runtime.InteropServices.DllImport("Advapi32.dll")]
		private static extern Int32 CryptHashData(IntPtr hHash,IntPtr pbData,Int32 dwDataLen,Int32 dwFlags);

		[System.Runtime.InteropServices.DllImport("Advapi32.dll")]
		private static extern Int32 CryptHashData(IntPtr hHash,Byte[] pbData,Int32 dwDataLen,Int32 dwFlags);

		[System.Runtime.InteropServices.DllImport("Advapi32.dll")]
		private static extern Int32 CryptSignHash(IntPtr hHash,Int32 dwKeySpec,IntPtr sDescription,Int32 dwFlags,Byte[] pbSignature,out Int32 pdwSigLen);

		[System.Runtime.InteropServices.DllImport("Advapi32.dll")]
		private static extern Int32 CryptVerifySignature(IntPtr hHash,Byte[] pbSignature,Int32 dwSigLen,IntPtr hPubKey,IntPtr sDescription,Int32 dwFlags);

		[System.Runtime.InteropServices.DllImport("Advapi32.dll")]
		private static extern Int32 CryptEncrypt(IntPtr hKey,IntPtr hHash,Int16 Final,Int32 dwFlags,Byte[] pbData,out Int32 pdwDataLen,Int32 dwBufLen);

		[System.Runtime.InteropServices.DllImport("Advapi32.dll")]
		private static extern Int32 CryptDecrypt(IntPtr hKey,IntPtr hHash,Int16 Final,Int32 dwFlags,Byte[] pbData,out Int32 pdwDataLen);

		[System.Runtime.InteropServices.DllImport("Advapi32.dll")]
		private static extern Int32 CryptGetUserKey(IntPtr hProv,Int32 dwKeySpec,out IntPtr phUserKey);

		[System.Runtime.InteropServices.DllImport("Advapi32.dll")]
		private static extern Int32 CryptGenRandom(IntPtr hProv,Int32 dwLen,Byte[] pbBuffer);
		
		[System.Runtime.InteropServices.DllImport("Advapi32.dll")]
		private static extern Int32 CryptDestroyKey(IntPtr hKey);

		[System.Runtime.InteropServices.DllImport("Advapi32.dll")]
		private static extern Int32 CryptDestroyHash(IntPtr hHash);

		[System.Runtime.InteropServices.DllImport("Advapi32.dll")]
		private static extern Int32 CryptGetHashParam(IntPtr hHash,Int16 dwParam,Byte[] pbData,out Int32 pdwDataLen,Int16 dwFlags);


		/// <summary>
		/// Raw DER pieces of one recipient entry as split by GetRecipients; keyEnvelop holds the
		/// contents of the encrypted-key OCTET STRING, already stripped of its tag and length.
		/// </summary>
		public struct KeyEnvelop
		{
			public Byte[] version;
			/// <summary>
			/// Holds the whole issuer-and-serial SEQUENCE, which GetSerialsEnvelopers later splits
			/// to reach the serial.
			/// </summary>
			public Byte[] issuer;
			/// <summary>
			/// Receives the third element of the entry; in the layout the envelope methods write,
			/// that element is the key-encryption algorithm identifier.
			/// </summary>
			public Byte[] serie;
			public Byte[] keyEnvelop;
		}

		/// <summary>
		/// One recipient certificate in DER form; the envelope methods read both its public key and
		/// its issuer name and serial from these bytes.
		/// </summary>
		public struct RecipientCerts
		{
			public Byte[] certificate;
		}

		/// <summary>
		/// Guards a length just read from a header: it must be non-negative and fit in what remains
		/// of the stream, otherwise FormatException is thrown. With a 500-byte stream at position
		/// 40, a length of 470 is rejected because only 460 bytes remain, while 460 passes and is
		/// returned unchanged.
		/// </summary>
		private static Int32 CheckLength(Stream stream,Int32 length)
		{
			if(length<0 || length>stream.Length-stream.Position)
				throw new FormatException("Invalid length in enveloped data");
			return length;
		}


		/// <summary>
		/// Streams the source file through a Triple DES encryptor into targetName with the
		/// provider's default CBC mode and PKCS7 padding, so the output is the next multiple of 8
		/// strictly above the input length: 10 bytes become 16 and 16 become 24. The only return
		/// value is 0; errors from opening or reading files arrive as exceptions.
		/// </summary>
		private int TripleEncrypt(String sourceName,String targetName,Byte[] key,Byte[] iv)
		{
			System.Security.Cryptography.TripleDESCryptoServiceProvider sourceProvider=new System.Security.Cryptography.TripleDESCryptoServiceProvider();

			System.Security.Cryptography.ICryptoTransform encryptor=sourceProvider.CreateEncryptor(key,iv);

			FileStream outStream=new FileStream(targetName,FileMode.Create,FileAccess.Write);
			
			System.Security.Cryptography.CryptoStream streamEncrypt=new System.Security.Cryptography.CryptoStream(outStream,encryptor,System.Security.Cryptography.CryptoStreamMode.Write);
			
			System.IO.BinaryWriter encryptWriter=new System.IO.BinaryWriter(streamEncrypt);
			
			FileStream source=File.Open(sourceName,FileMode.Open,FileAccess.Read);
			// The 4-byte buffer only sets how much is read per call; the CryptoStream gathers the
			// bytes into whole blocks, so the ciphertext does not depend on this size.
			Byte[] buffer=new Byte[4];
			while(true)
			{
				int count=source.Read(buffer,0,buffer.Length);
				if(count<=0)
					break;
				encryptWriter.Write(buffer,0,count);
			}
			
			source.Close();
			// Closing the writer closes the CryptoStream beneath it, which flushes the final
			// padded block and closes outStream; the later Close calls have nothing left to do.
			encryptWriter.Close();
			streamEncrypt.Close();
			outStream.Close();

			return 0;
		}

		/// <summary>
		/// In-memory variant: the whole buffer is encrypted in one write with the same defaults and
		/// the ciphertext is returned through target, so a 20-byte buffer yields 24 bytes.
		/// </summary>
		private int TripleEncrypt(Byte[] buffer,ref Byte[] target,Byte[] key,Byte[] iv)
		{
			System.Security.Cryptography.TripleDESCryptoServiceProvider sourceProvider=new System.Security.Cryptography.TripleDESCryptoServiceProvider();

			System.Security.Cryptography.ICryptoTransform encryptor=sourceProvider.CreateEncryptor(key,iv);

			MemoryStream memoryStream=new MemoryStream();

			System.Security.Cryptography.CryptoStream streamEncrypt=new System.Security.Cryptography.CryptoStream(memoryStream,encryptor,System.Security.Cryptography.CryptoStreamMode.Write);

			System.IO.BinaryWriter encryptWriter=new System.IO.BinaryWriter(streamEncrypt);

			encryptWriter.Write(buffer,0,buffer.Length);

			encryptWriter.Close();
			
			streamEncrypt.Close();
			
			// Closing the writer already flushed the final block and closed memoryStream through
			// the chain; MemoryStream.ToArray still works on a closed stream, so target receives
			// the complete ciphertext.
			target=memoryStream.ToArray();

			memoryStream.Close();

			return 0;
		}


		/// <summary>
		/// Same streaming as the file form of TripleEncrypt but with RijndaelManaged at its default
		/// 16-byte block, so padding rounds up to 16: a 9000-byte source yields 9008 bytes. The key
		/// and IV come from the caller and must have sizes Rijndael accepts.
		/// </summary>
		private int AesEncrypt(String sourceName,String targetName,Byte[] key,Byte[] iv)
		{
			System.Security.Cryptography.RijndaelManaged sourceProvider=new System.Security.Cryptography.RijndaelManaged();

			System.Security.Cryptography.ICryptoTransform encryptor=sourceProvider.CreateEncryptor(key,iv);

			FileStream outStream=new FileStream(targetName,FileMode.Create,FileAccess.Write);

			System.Security.Cryptography.CryptoStream streamEncrypt=new System.Security.Cryptography.CryptoStream(outStream,encryptor,System.Security.Cryptography.CryptoStreamMode.Write);

			System.IO.BinaryWriter encryptWriter=new System.IO.BinaryWriter(streamEncrypt);

			FileStream source=File.Open(sourceName,FileMode.Open,FileAccess.Read);
			Byte[] buffer=new Byte[9000];

			while(true)
			{
				int count=source.Read(buffer,0,buffer.Length);
				if(count<=0)
					break;
				encryptWriter.Write(buffer,0,count);
			}

			source.Close();
			encryptWriter.Close();
			streamEncrypt.Close();
			outStream.Close();

			return 0;
		}


		/// <summary>
		/// Envelopes for one recipient whose public key handle is already open: the random Triple
		/// DES key is encrypted under publicKey, the certificate supplies issuer and serial, and
		/// header plus ciphertext are written to targetName. Returns -1 when key encryption reports
		/// no output, -2 when content encryption reports failure, and 0 otherwise; temporalName is
		/// left holding the bare ciphertext.
		/// </summary>
		public int EnvelopFile(String sourceName,IntPtr publicKey,Byte[] certificate,String targetName,String temporalName)
		{
			// The first read of Key and IV makes the provider generate them at random; the same
			// instance feeds both key encryption and content encryption, so both must come from
			// it.
			System.Security.Cryptography.TripleDESCryptoServiceProvider provider=new System.Security.Cryptography.TripleDESCryptoServiceProvider();
			
			//ID Encrypted key
			Byte[] keyID=null;
			
			//Encrypted key
			TCrypto crypto=new TCrypto();
			// PublicEncrypt fills keyID through the ref argument and returns a count; zero or less
			// ends the call with -1 before any file is touched.
			Int32 encontrado=crypto.PublicEncrypt(publicKey,provider.Key,ref keyID);
			if(encontrado<=0)
			{
				return -1;
			}

			//OCT String of key
			TDer octStr=new TDer();
			// The encrypted key becomes an OCTET STRING (tag 0x04), the last element of the
			// recipient entry.
			keyID=octStr.EncodeItem(0x04,0,keyID);
			
			//Issuer structure
			TDecoCert decoCert=new TDecoCert(certificate);

			// AttributeBin is concatenated as is, without another EncodeItem call.
			Byte[] issuer=decoCert.Issuer.AttributeBin;
			Byte[] serie=octStr.EncodeItem(0x02,0,decoCert.Serial.serial);
			
			// Issuer name followed by the INTEGER serial (tag 0x02), then wrapped in a SEQUENCE
			// (tag 0x30); GetSerialsEnvelopers later splits this same pair apart.
			issuer=octStr.UnionBlocks(issuer,serie);
			issuer=octStr.EncodeItem(0x30,0,issuer);

			//Str Version
			Byte[] version=new Byte[]{2,1,0};

			//Id and encryption asymetric algorithm of key
			Byte[] algoKey=new Byte[]{0x30,0x0D,0x06,0x09,0x2A,0x86,0x48,0x86,0xF7,0x0D,0x01,0x01,0x01,0x05,0x00};
			
			//RecipientEntry structure
			Byte[] recEntry=octStr.UnionBlocks(version,issuer);
			// Entry order is version, issuer-and-serial, algorithm, then encrypted key;
			// GetRecipients and KeyEncryptUnenvelop take entries apart in exactly this order.
			recEntry=octStr.UnionBlocks(recEntry,algoKey);
			recEntry=octStr.UnionBlocks(recEntry,keyID);
			// The entry becomes a SEQUENCE and is then wrapped in a SET (tag 0x31) that holds this
			// single recipient.
			recEntry=octStr.EncodeItem(0x30,0,recEntry);
			
			//Recipient structure
			recEntry=octStr.EncodeItem(0x31,0,recEntry);

			//InitVector
			Byte[] iv=octStr.EncodeItem(0x04,0,provider.IV);

			//Id algorithm IV
			Byte[] ivId=new Byte[]{0x06,0x08,0x2A,0x86,0x48,0x86,0xF7,0x0D,0x03,0x07};

			//Algorithm and IV structure
			iv=octStr.UnionBlocks(ivId,iv);
			// The algorithm SEQUENCE pairs the cipher identifier with the IV as an OCTET STRING;
			// the reading methods split it back into these two parts to recover the IV.
			iv=octStr.EncodeItem(0x30,0,iv);

			//Supply header of encryptedContentInfo of PKCS7 data
			Byte[] contentId=new Byte[]{0x06,0x09,0x2A,0x86,0x48,0x86,0xF7,0x0D,0x01,0x07,0x01};
			// Content type identifier followed by the algorithm SEQUENCE; together with the
			// ciphertext element these form the body of the encryptedContentInfo SEQUENCE.
			iv=octStr.UnionBlocks(contentId,iv);

			//Cipher file of source
			Int32 resul=TripleEncrypt(sourceName,temporalName,provider.Key,provider.IV);
			
			// TripleEncrypt has only the 0 return, so this branch is reached only through a
			// different result from it; exceptions pass straight through.
			if(resul!=0)
				return -2;

			// The ciphertext is read back from the temporary file, so its exact length is known
			// before any header length is computed.
			FileStream input=new FileStream(temporalName,FileMode.Open,FileAccess.Read);

			// This overload is passed a length instead of content; the ciphertext it counts is
			// copied after the whole header by the loop at the end of the method.
			Byte[] encryptedFile=octStr.EncodeItem(0x80,0,(Int32)input.Length);
			// The encryptedContentInfo length counts the content id and algorithm element, the
			// 0x80 header and the ciphertext. If those take 33, 4 and 1000 bytes, this SEQUENCE
			// header carries a length of 1037.
			Byte[] cipherCod=octStr.EncodeItem(0x30,0,(Int32)(iv.Length+encryptedFile.Length+input.Length));
			
			// Body order: version, recipient SET, encryptedContentInfo header, content id plus
			// algorithm element, then the 0x80 header.
			Byte[] envPkcs7=octStr.UnionBlocks(version,recEntry);
			envPkcs7=octStr.UnionBlocks(envPkcs7,cipherCod);
			envPkcs7=octStr.UnionBlocks(envPkcs7,iv);
			envPkcs7=octStr.UnionBlocks(envPkcs7,encryptedFile);

			//Bloque externo de envData
			Byte[] pkcs7Cod=octStr.EncodeItem(0x30,0,(Int32)(envPkcs7.Length+input.Length));
			// Each wrapping layer adds input.Length because the ciphertext is not yet in envPkcs7.
			// If envPkcs7 is 300 bytes and the ciphertext 1000, this header gets length 1300, and
			// the next layer also counts this header.
			envPkcs7=octStr.UnionBlocks(pkcs7Cod,envPkcs7);

			//Bloque de indef que falta
			pkcs7Cod=octStr.EncodeItem(0xA0,0,(Int32)(envPkcs7.Length+input.Length));
			// Explicit context tag [0] (0xA0) wraps the enveloped body as the content field of the
			// outer structure.
			envPkcs7=octStr.UnionBlocks(pkcs7Cod,envPkcs7);

			//Bloque de id de env data
			Byte[] id=new Byte[]{0x06,0x09,0x2A,0x86,0x48,0x86,0xF7,0x0D,0x01,0x07,0x03};
			// The enveloped-data identifier goes in front of the [0] element, inside the outermost
			// SEQUENCE.
			envPkcs7=octStr.UnionBlocks(id,envPkcs7);

			//Cabecera externa de PKCS7
			pkcs7Cod=octStr.EncodeItem(0x30,0,(Int32)(envPkcs7.Length+input.Length));
			// After this step envPkcs7 is the complete header, and the target file is this header
			// followed directly by the ciphertext.
			envPkcs7=octStr.UnionBlocks(pkcs7Cod,envPkcs7);
				
			//Abrimos el fichero de target para escritura
			System.IO.FileStream output=new System.IO.FileStream(targetName,System.IO.FileMode.Create,System.IO.FileAccess.Write);
		
			//Escribimos la cabecera
			output.Write(envPkcs7,0,envPkcs7.Length);

			//Escribimos el bloque cifrado
			Byte[] buffer=new Byte[9000];
			// Appends the ciphertext in 9000-byte chunks; only after this copy do the file
			// contents match the lengths declared in the header.
			while(true)
			{
				int count=input.Read(buffer,0,buffer.Length);
				if(count<=0)
					break;
				output.Write(buffer,0,count);
			}
			
			output.Close();
			input.Close();
			
			return 0;
		}

		/// <summary>
		/// Multi-recipient form: one Triple DES key is encrypted separately to each certificate,
		/// one entry per certificate in array order, and then the content is encrypted and written
		/// as in the single-key overload. Returns -1 when a certificate does not load or content
		/// encryption reports failure, -2 when key encryption fails, and 0 on success; every early
		/// return happens before targetName is created.
		/// </summary>
		public int EnvelopFile(String sourceName,RecipientCerts[] recipients,String targetName,String temporalName)
		{
			//Str Version
			Byte[] version=new Byte[]{2,1,0};

			//Instance of Def Cert
			System.Security.Cryptography.TripleDESCryptoServiceProvider provider=new System.Security.Cryptography.TripleDESCryptoServiceProvider();
			
			//Instance DER elements Coding
			TDer octStr=new TDer();

			// Starts null and collects one encoded recipient entry per loop pass, in input order.
			Byte[] recipient=null;

			//Internal iteration of recipients
			for(Int32 n=0;n<recipients.Length;n++)
			{
				Byte[] keyID=null;
				
				IntPtr publicKey; //Pointer to public key structure (CERT_INFO)

				//Encrypted key
				TCrypto crypto=new TCrypto();
				
				//We get the public key of given certificate
				publicKey=crypto.GetCertificate(recipients[n].certificate);
				// A zero handle from GetCertificate ends the call with -1 before any file is
				// written.
				if(publicKey==IntPtr.Zero)
				{
					return -1;
				}

				// The handle is released right after use and before the result is checked, so it
				// is freed on both the success path and the -2 path.
				Int32 encrypted=crypto.PublicEncrypt(publicKey,provider.Key,ref keyID);
				
				//We release certificate (public key)
				crypto.CloseCertificate(publicKey);

				// Only a negative result counts as failure here.
				if(encrypted<0)
				{
					return -2;
				}

				//OCT String of encrypted key
				//All IDs are in EncrypeRecipient element of RecipientEntry of PKCS7
				keyID=octStr.EncodeItem(0x04,0,keyID);

				//Def of Issuer structure
				TDecoCert decoCert=new TDecoCert(recipients[n].certificate);

				Byte[] issuer=decoCert.Issuer.AttributeBin;
				Byte[] serie=octStr.EncodeItem(0x02,0,decoCert.Serial.serial);

				// Issuer name and INTEGER serial go into one element under tag 0x30, the
				// issuer-and-serial pair that GetSerialsEnvelopers reads back.
				Byte[] issSn=octStr.EncodeUnionBlocks(0x30,issuer,serie);
				
				//Id and encryption asymetric algorithm of key
				//This id is in EncryptAlgo element in EncryptRecipient of RecipientId of PKCS7 element
				Byte[] algoKey=new Byte[]{0x30,0x0D,0x06,0x09,0x2A,0x86,0x48,0x86,0xF7,0x0D,0x01,0x01,0x01,0x05,0x00};

				//RecipientEntry structure
				Byte[] recEntry=octStr.UnionBlocks(version,issSn);
				recEntry=octStr.UnionBlocks(recEntry,algoKey);

				//Creation of internal element of Recipient
				recEntry=octStr.EncodeUnionBlocks(0x30,recEntry,keyID);
				
				//Concatenation the elements of primary structure
				recipient=octStr.UnionBlocks(recipient,recEntry);
			}
			
			//Recipient structure
			recipient=octStr.EncodeItem(0x31,0,recipient);

			//InitVector
			Byte[] iv=octStr.EncodeItem(0x04,0,provider.IV);

			//Id algorithm IV
			Byte[] ivId=new Byte[]{0x06,0x08,0x2A,0x86,0x48,0x86,0xF7,0x0D,0x03,0x07};

			//Creation of element of algorithm IV
			iv=octStr.UnionBlocks(ivId,iv);

			//Cod unit of Element Algorithm IV
			iv=octStr.EncodeItem(0x30,0,iv);

			//Supply header of encryptedContentInfo of PKCS7 data
			Byte[] contentId=new Byte[]{0x06,0x09,0x2A,0x86,0x48,0x86,0xF7,0x0D,0x01,0x07,0x01};
			iv=octStr.UnionBlocks(contentId,iv);


			//Cipher encrypted block
			Int32 resul=TripleEncrypt(sourceName,temporalName,provider.Key,provider.IV);
			
			if(resul!=0)
				return -1;

			// Stays open until the end of the method; its length feeds every header length below
			// and its bytes are copied out last.
			FileStream input=new FileStream(temporalName,FileMode.Open,FileAccess.Read);

			//Cod unit for OCTString of encrypted block
			Byte[] encryptedFile=octStr.EncodeItem(0x80,0,(Int32)input.Length);
			
			//Cod unit for encrypted block
			Byte[] cipherCod=octStr.EncodeItem(0x30,0,(Int32)(iv.Length+encryptedFile.Length+input.Length));

			//String of encrypted block
			Byte[] envPkcs7=octStr.UnionBlocks(version,recipient);
			// Body order: version, recipient SET, encryptedContentInfo header, content id plus
			// algorithm element, then the 0x80 header whose content follows in the file.
			envPkcs7=octStr.UnionBlocks(envPkcs7,cipherCod);
			envPkcs7=octStr.UnionBlocks(envPkcs7,iv);
			envPkcs7=octStr.UnionBlocks(envPkcs7,encryptedFile);

			//Primary block of envData element
			cipherCod=octStr.EncodeItem(0x30,0,(Int32)(envPkcs7.Length+input.Length));
			// From here on, each layer length is the bytes built so far plus the ciphertext
			// length, because the ciphertext is written only after the header.
			envPkcs7=octStr.UnionBlocks(cipherCod,envPkcs7);

			//Interm block for supply primary element
			cipherCod=octStr.EncodeItem(0xA0,0,(Int32)(envPkcs7.Length+input.Length));
			// Context tag [0] (0xA0) holding the whole enveloped body.
			envPkcs7=octStr.UnionBlocks(cipherCod,envPkcs7);

			//Supply id to EnvelopedData Structure of PKCS7
			Byte[] envDataId=new Byte[]{0x06,0x09,0x2A,0x86,0x48,0x86,0xF7,0x0D,0x01,0x07,0x03};
			// The enveloped-data identifier precedes the [0] element; envData then receives the
			// outermost SEQUENCE header.
			Byte[] envData=octStr.UnionBlocks(envDataId,envPkcs7);

			//Cod unit for Enveloped Data
			Byte[] envCod=octStr.EncodeItem(0x30,0,(Int32)(envData.Length+input.Length));
			// envPkcs7 is now the finished header; the target file needs only this header followed
			// by the ciphertext.
			envPkcs7=octStr.UnionBlocks(envCod,envData);

			//Path file for escritura
			FileStream output=new FileStream(targetName,FileMode.Create,FileAccess.Write);
		
			//Write header
			output.Write(envPkcs7,0,envPkcs7.Length);

			//Impresion bloque cifrado
			Byte[] buffer=new Byte[9000];
			// Appends the ciphertext from temporalName in 9000-byte chunks; the temporary file is
			// not removed.
			while(true)
			{
				int count=input.Read(buffer,0,buffer.Length);
				if(count<=0)
					break;
				output.Write(buffer,0,count);
			}

			//Cierre de Streams
			output.Close();
			input.Close();

			return 0;
		}

		/// <summary>
		/// In-memory counterpart of the multi-recipient EnvelopFile: it builds the same recipient
		/// entries and header, encrypts the content in memory, and sets bufferEncrypted to header
		/// plus ciphertext. Returns -1 when a certificate does not load or content encryption
		/// reports failure, -2 when key encryption fails, and 0 on success; on the failure returns
		/// bufferEncrypted is left as passed in.
		/// </summary>
		public int EnvelopBuffer(Byte[] buffer,ref Byte[] bufferEncrypted,RecipientCerts[] recipients)
		{
			//Str Version
			Byte[] version=new Byte[]{2,1,0};

			//Instance of Def Cert
			System.Security.Cryptography.TripleDESCryptoServiceProvider provider=new System.Security.Cryptography.TripleDESCryptoServiceProvider();
			
			//Instance DER elements Coding
			TDer octStr=new TDer();

			Byte[] recipient=null;
			
			//Internal iteration of recipients
			for(Int32 n=0;n<recipients.Length;n++)
			{
				//ID Encrypted key
				//All IDs are in EncrypeRecipient element of RecipientEntry of PKCS7
				Byte[] keyID=null;
				
				IntPtr publicKey; //Pointer to public key structure (CERT_INFO)

				//Encrypted key
				TCrypto crypto=new TCrypto();
				
				//We get the public key of given certificate
				publicKey=crypto.GetCertificate(recipients[n].certificate);
				if(publicKey==IntPtr.Zero)
				{
					return -1;
				}

				Int32 encrypted=crypto.PublicEncrypt(publicKey,provider.Key,ref keyID);
				
				//We release certificate (public key)
				crypto.CloseCertificate(publicKey);

				if(encrypted<0)
				{
					return -2;
				}

				//OCT String of encrypted key
				keyID=octStr.EncodeItem(0x04,0,keyID);

				//Def of Issuer structure
				TDecoCert decoCert=new TDecoCert(recipients[n].certificate);

				Byte[] issuer=decoCert.Issuer.AttributeBin;
				Byte[] serie=octStr.EncodeItem(0x02,0,decoCert.Serial.serial);

				Byte[] issSn=octStr.EncodeUnionBlocks(0x30,issuer,serie);
				
				//Id and encryption asymetric algorithm of key
				//This id is in EncryptAlgo element in EncryptRecipient of RecipientId of PKCS7 element
				Byte[] algoKey=new Byte[]{0x30,0x0D,0x06,0x09,0x2A,0x86,0x48,0x86,0xF7,0x0D,0x01,0x01,0x01,0x05,0x00};

				//RecipientEntry structure
				Byte[] recEntry=octStr.UnionBlocks(version,issSn);
				recEntry=octStr.UnionBlocks(recEntry,algoKey);

				//Creation of internal element of Recipient
				recEntry=octStr.EncodeUnionBlocks(0x30,recEntry,keyID);
				
				//Concatenation the elements of primary structure
				recipient=octStr.UnionBlocks(recipient,recEntry);
			}
			
			//Recipient structure
			recipient=octStr.EncodeItem(0x31,0,recipient);

			//InitVector
			Byte[] iv=octStr.EncodeItem(0x04,0,provider.IV);

			//Id algorithm IV
			Byte[] ivId=new Byte[]{0x06,0x08,0x2A,0x86,0x48,0x86,0xF7,0x0D,0x03,0x07};

			//Creation of element of algorithm IV
			iv=octStr.UnionBlocks(ivId,iv);

			//Cod unit of Element Algorithm IV
			iv=octStr.EncodeItem(0x30,0,iv);

			//Supply header of encryptedContentInfo of PKCS7 data
			Byte[] contentId=new Byte[]{0x06,0x09,0x2A,0x86,0x48,0x86,0xF7,0x0D,0x01,0x07,0x01};
			iv=octStr.UnionBlocks(contentId,iv);


			//Cipher encrypted block
			Byte[] buff=null;
			// buff holds the complete padded ciphertext, so its length is exact when the headers
			// are sized; a 100-byte buffer gives 104 bytes.
			Int32 resul=TripleEncrypt(buffer,ref buff,provider.Key,provider.IV);
			if(resul!=0)
				return -1;
			//Cod unit for OCTString of encrypted block
			Byte[] encryptedFile=octStr.EncodeItem(0x80,0,buff.Length);
			
			//Cod unit for encrypted block
			Byte[] cipherCod=octStr.EncodeItem(0x30,0,iv.Length+encryptedFile.Length+buff.Length);

			//String of encrypted block
			Byte[] envPkcs7=octStr.UnionBlocks(version,recipient);
			envPkcs7=octStr.UnionBlocks(envPkcs7,cipherCod);
			envPkcs7=octStr.UnionBlocks(envPkcs7,iv);
			envPkcs7=octStr.UnionBlocks(envPkcs7,encryptedFile);

			//Primary block of envData element
			cipherCod=octStr.EncodeItem(0x30,0,envPkcs7.Length+buff.Length);
			envPkcs7=octStr.UnionBlocks(cipherCod,envPkcs7);

			//Interm block for supply primary element
			cipherCod=octStr.EncodeItem(0xA0,0,envPkcs7.Length+buff.Length);
			envPkcs7=octStr.UnionBlocks(cipherCod,envPkcs7);

			//Supply id to EnvelopedData Structure of PKCS7
			Byte[] envDataId=new Byte[]{0x06,0x09,0x2A,0x86,0x48,0x86,0xF7,0x0D,0x01,0x07,0x03};
			Byte[] envData=octStr.UnionBlocks(envDataId,envPkcs7);

			//Cod unit for Enveloped Data
			Byte[] envCod=octStr.EncodeItem(0x30,0,envData.Length+buff.Length);
			envPkcs7=octStr.UnionBlocks(envCod,envData);

			// Header first and ciphertext second, which gives one array laid out exactly like the
			// files the other envelope methods write.
			MemoryStream output=new MemoryStream();
		
			//Write header
			output.Write(envPkcs7,0,envPkcs7.Length);

			//Impresion bloque cifrado
			output.Write(buff,0,buff.Length);

			//Transformation of memory Stream 
			bufferEncrypted=output.ToArray();

			//Cierre de Streams
			output.Close();

			return 0;
		}

		/// <summary>
		/// Same layout as the multi-recipient EnvelopFile, but with three differences: the content
		/// cipher is Rijndael with an explicitly generated key and IV, the algorithm element
		/// carries the AES identifier, and issuer and serial come from TX509. Returns -2 when key
		/// encryption yields null, -1 when content encryption reports failure, and 0 otherwise.
		/// </summary>
		public int EnvelopFileAes(String sourceName,RecipientCerts[] recipients,String targetName,String temporalName)
		{
			//Str Version
			Byte[] version=new Byte[]{2,1,0};

			//Instance of Def Cert
			System.Security.Cryptography.RijndaelManaged provider=new System.Security.Cryptography.RijndaelManaged();
			// GenerateKey uses the provider's default key size, 32 bytes, and GenerateIV gives 16
			// bytes to match the block size; both are encrypted or embedded below.
			provider.GenerateKey();
			provider.GenerateIV();
			
			//Instance DER elements Coding
			TDer octStr=new TDer();

			Byte[] recipient=null;

			//Internal iteration of recipients
			for(Int32 n=0;n<recipients.Length;n++)
			{
				Byte[] keyID=null;
				
				IntPtr publicKey; //Pointer to public key structure (CERT_INFO)

				//Encrypted key
				TCrypto crypto=new TCrypto();
				
				//We get the public key of given certificate
				publicKey=crypto.GetCertificate(recipients[n].certificate);

				// This PublicEncrypt overload returns the encrypted key directly and signals
				// failure with null, instead of returning a count and filling a ref array.
				keyID=crypto.PublicEncrypt(provider.Key,publicKey);

				//We release certificate (public key)
				crypto.CloseCertificate(publicKey);

				if(keyID==null)
				{
					return -2;
				}

				//OCT String of encrypted key
				//All IDs are in EncrypeRecipient element of RecipientEntry of PKCS7
				keyID=octStr.EncodeItem(0x04,0,keyID);

				//Def of Issuer structure
				TX509 x509=new TX509();
				TX509.CertificateProperties tCert;
				// DecodeCertificate supplies IssuerBin and Serie, which are used the same way the
				// other overloads use AttributeBin and Serial.serial.
				tCert=x509.DecodeCertificate(recipients[n].certificate);

				Byte[] serie=octStr.EncodeItem(0x02,0,tCert.Serie);
				Byte[] issSn=octStr.EncodeUnionBlocks(0x30,tCert.IssuerBin,serie);
				
				//Id and encryption asymetric algorithm of key
				//This id is in EncryptAlgo element in EncryptRecipient of RecipientId of PKCS7 element
				Byte[] algoKey=new Byte[]{0x30,0x0D,0x06,0x09,0x2A,0x86,0x48,0x86,0xF7,0x0D,0x01,0x01,0x01,0x05,0x00};

				//RecipientEntry structure
				Byte[] recEntry=octStr.UnionBlocks(version,issSn);
				recEntry=octStr.UnionBlocks(recEntry,algoKey);

				//Creation of internal element of Recipient
				recEntry=octStr.EncodeUnionBlocks(0x30,recEntry,keyID);
				
				//Concatenation the elements of primary structure
				recipient=octStr.UnionBlocks(recipient,recEntry);
			}
			
			//Recipient structure
			recipient=octStr.EncodeItem(0x31,0,recipient);

			//InitVector
			Byte[] iv=octStr.EncodeItem(0x04,0,provider.IV);

			//Id algorithm IV
			Byte[] ivId=new Byte[]{0x06,0x09,0x60,0x86,0x48,0x01,0x65,0x03,0x04,0x01,0x02};

			//Creation of element of algorithm IV
			iv=octStr.UnionBlocks(ivId,iv);

			//Cod unit of Element Algorithm IV
			iv=octStr.EncodeItem(0x30,0,iv);

			//Supply header of encryptedContentInfo of PKCS7 data
			Byte[] contentId=new Byte[]{0x06,0x09,0x2A,0x86,0x48,0x86,0xF7,0x0D,0x01,0x07,0x01};
			iv=octStr.UnionBlocks(contentId,iv);


			//Cipher encrypted block
			Int32 resul=AesEncrypt(sourceName,temporalName,provider.Key,provider.IV);
			
			if(resul!=0)
				return -1;

			// temporalName now holds the AES ciphertext, a multiple of 16 bytes; as in the Triple
			// DES overloads, its length drives every header length below.
			FileStream input=new FileStream(temporalName,FileMode.Open,FileAccess.Read);

			//Cod unit for OCTString of encrypted block
			Byte[] encryptedFile=octStr.EncodeItem(0x80,0,(Int32)input.Length);
			
			//Cod unit for encrypted block
			Byte[] cipherCod=octStr.EncodeItem(0x30,0,(Int32)(iv.Length+encryptedFile.Length+input.Length));

			//String of encrypted block
			Byte[] envPkcs7=octStr.UnionBlocks(version,recipient);
			envPkcs7=octStr.UnionBlocks(envPkcs7,cipherCod);
			envPkcs7=octStr.UnionBlocks(envPkcs7,iv);
			envPkcs7=octStr.UnionBlocks(envPkcs7,encryptedFile);

			//Primary block of envData element
			cipherCod=octStr.EncodeItem(0x30,0,(Int32)(envPkcs7.Length+input.Length));
			envPkcs7=octStr.UnionBlocks(cipherCod,envPkcs7);

			//Interm block for supply primary element
			cipherCod=octStr.EncodeItem(0xA0,0,(Int32)(envPkcs7.Length+input.Length));
			envPkcs7=octStr.UnionBlocks(cipherCod,envPkcs7);

			//Supply id to EnvelopedData Structure of PKCS7
			Byte[] envDataId=new Byte[]{0x06,0x09,0x2A,0x86,0x48,0x86,0xF7,0x0D,0x01,0x07,0x03};
			Byte[] envData=octStr.UnionBlocks(envDataId,envPkcs7);

			//Cod unit for Enveloped Data
			Byte[] envCod=octStr.EncodeItem(0x30,0,(Int32)(envData.Length+input.Length));
			envPkcs7=octStr.UnionBlocks(envCod,envData);

			//Path file for escritura
			FileStream output=new FileStream(targetName,FileMode.Create,FileAccess.Write);
		
			//Write header
			output.Write(envPkcs7,0,envPkcs7.Length);

			//Impresion bloque cifrado
			Byte[] buffer=new Byte[9000];
			while(true)
			{
				int count=input.Read(buffer,0,buffer.Length);
				if(count<=0)
					break;
				output.Write(buffer,0,count);
			}

			//Cierre de Streams
			output.Close();
			input.Close();

			return 0;
		}

		/// <summary>
		/// Converts each entry from GetRecipients into its certificate serial as a hex string,
		/// keeping the order of keys. The issuer field holds SEQUENCE(issuer name, INTEGER serial):
		/// DecodeItem removes the SEQUENCE, Separate2Block splits the name from the INTEGER, and a
		/// second DecodeItem leaves the bare serial bytes for BinToHex.
		/// </summary>
		public ArrayList GetSerialsEnvelopers(TEnvelope.KeyEnvelop[] keys)
		{
			ArrayList list=new ArrayList();
			
			for(Int32 n=0;n<keys.Length;n++)
			{
				TDer tDer=new TDer();
				Byte[] serial=null;
				
				// iss first holds the SEQUENCE contents; after Separate2Block it holds only the
				// issuer name, and serial holds the INTEGER element.
				Byte[] iss=tDer.DecodeItem(keys[n].issuer);
				tDer.Separate2Block(iss,out iss,out serial);
				
				serial=tDer.DecodeItem(serial);
				
				String scnAux;
				TBase64 tb64=new TBase64();
				scnAux=tb64.BinToHex(serial);

				list.Add(scnAux);
			}

			return list;
		}

		/// <summary>
		/// Parses the header of an enveloped file by hand and returns one KeyEnvelop per recipient
		/// entry. It returns null when the content type differs or when any step throws, because
		/// the catch swallows every exception. Each skip of the outer SEQUENCE, [0], inner SEQUENCE
		/// and SET expects the second header byte to be 0x80 plus a count of length bytes, while
		/// the identifier and version are read with one-byte lengths.
		/// </summary>
		public TEnvelope.KeyEnvelop[] GetRecipients(String fileName)
		{
			// Content bytes of the enveloped-data identifier without tag and length, because the
			// comparison below uses only the identifier content read from the file.
			Byte[] envData=new Byte[]{0x2A,0x86,0x48,0x86,0xF7,0x0D,0x01,0x07,0x03};

			FileStream fileSource=null;
			KeyEnvelop[] keys=null;
			try
			{
				TDer der=new TDer();
				fileSource=new FileStream(fileName,FileMode.Open,FileAccess.Read);
				// Scratch buffer reused for every header and skipped field; each read overwrites
				// the previous contents.
				Byte[] key=new Byte[20];
				
				// Tag and first length byte of the outer SEQUENCE. With 0x30 0x82, key[1]-128 is
				// 2, so the next read skips the two length bytes.
				Int32 s=fileSource.Read(key,0,2);
				s=fileSource.Read(key,0,key[1]-128);
				fileSource.Read(key,0,2);
				// The identifier uses a one-byte length, so key[1] is its content size; with 0x06
				// 0x09, the next 9 bytes are read as its content.
				s=key[1];
				fileSource.Read(key,0,s);
				Byte[] dataId=new Byte[s];
				Array.Copy(key,0,dataId,0,s);
				// For any other content type the parse is skipped and keys stays null.
				if(der.CompareArray(dataId,envData))
				{
					// Skips the [0] header, the inner SEQUENCE header and the short version
					// element, which leaves the stream at the recipient SET.
					fileSource.Read(key,0,2);
					fileSource.Read(key,0,key[1]-128);
					fileSource.Read(key,0,2);
					fileSource.Read(key,0,key[1]-128);
					fileSource.Read(key,0,2);
					fileSource.Read(key,0,(Int32)key[1]);
					// The SET length bytes are read and converted into the size of the recipient
					// block; with 0x31 0x82 0x01 0x2C the block is 300 bytes, checked against what
					// is left in the file.
					fileSource.Read(key,0,2);
					s=fileSource.Read(key,0,key[1]-128);
					s=CheckLength(fileSource,der.ByteToInt(key,0,s));
					Byte[] reci=new Byte[s];
					fileSource.Read(reci,0,s);
					fileSource.Close();
					ArrayList listRecepients=new ArrayList();
					// Separate2Block takes the first element off and leaves the remainder in reci,
					// so entries come out in file order until nothing remains.
					do
					{
						Byte[] recipient=null;
						der.Separate2Block(reci,out recipient,out reci);
						listRecepients.Add(recipient);
					}while(reci!=null && reci.Length>0);

					keys=new KeyEnvelop[listRecepients.Count];
					for(Int32 n=0;n<listRecepients.Count;n++)
					{
						reci=(Byte[])listRecepients[n];
						// Removes the entry SEQUENCE, then splits off version, issuer-and-serial
						// and the algorithm element (stored in serie); the final DecodeItem
						// removes the OCTET STRING around the encrypted key.
						reci=der.DecodeItem(reci);
						der.Separate2Block(reci,out keys[n].version,out reci);
						der.Separate2Block(reci,out keys[n].issuer,out reci);
						der.Separate2Block(reci,out keys[n].serie,out keys[n].keyEnvelop);
						keys[n].keyEnvelop=der.DecodeItem(keys[n].keyEnvelop);
					}
				}
			}
			catch
			{
			}
			// Closes the file when an exception left it open; any error from this close, including
			// one on a null stream, is ignored.
			try{fileSource.Close();}catch{}
			return keys;
		}

		/// <summary>
		/// Walks the same header positions as GetRecipients without checking the content type. It
		/// returns the contents of the encrypted-key OCTET STRING from the entry that DecodeItem
		/// takes from the SET contents, which for a single-recipient envelope is its only entry;
		/// the returned key is still encrypted.
		/// </summary>
		public Byte[] KeyEncryptUnenvelop(String fileName)
		{
			FileStream fileSource=new FileStream(fileName,FileMode.Open,FileAccess.Read);
			Byte[] buffer=new Byte[20];
			
			Int32 s=fileSource.Read(buffer,0,2);
			s=fileSource.Read(buffer,0,buffer[1]-128);
			fileSource.Read(buffer,0,2);
			fileSource.Read(buffer,0,(Int32)buffer[1]);
			
			fileSource.Read(buffer,0,2);
			fileSource.Read(buffer,0,buffer[1]-128);
			fileSource.Read(buffer,0,2);
			fileSource.Read(buffer,0,buffer[1]-128);
			fileSource.Read(buffer,0,2);
			fileSource.Read(buffer,0,(Int32)buffer[1]);
			
			TDer der=new TDer();
			fileSource.Read(buffer,0,2);
			s=fileSource.Read(buffer,0,buffer[1]-128);
			// A corrupt SET length fails here with FormatException before the array is allocated.
			s=CheckLength(fileSource,der.ByteToInt(buffer,0,s));
			Byte[] reci=new Byte[s];
			fileSource.Read(reci,0,s);
			fileSource.Close();

			// Removes the entry SEQUENCE; version, issuer-and-serial and algorithm are split off
			// in the order the envelope methods wrote them, and the rest is the key OCTET STRING.
			reci=der.DecodeItem(reci);
			Byte[] version=null;
			Byte[] issSn=null;
			Byte[] alg=null;
			Byte[] key=null;
			der.Separate2Block(reci,out version,out reci);
			der.Separate2Block(reci,out issSn,out reci);
			der.Separate2Block(reci,out alg,out key);
			key=der.DecodeItem(key);
			return key;
		}


		/// <summary>
		/// Same walk as the file overload, run over a MemoryStream on source, so the array must
		/// hold the header starting at offset zero; the result is likewise the still-encrypted key.
		/// </summary>
		public Byte[] KeyEncryptUnenvelop(Byte[] source)
		{
			System.IO.MemoryStream memStream=new System.IO.MemoryStream(source);

			Byte[] buffer=new Byte[20];
			
			Int32 s=memStream.Read(buffer,0,2);
			s=memStream.Read(buffer,0,buffer[1]-128);
			memStream.Read(buffer,0,2);
			memStream.Read(buffer,0,(Int32)buffer[1]);
			
			memStream.Read(buffer,0,2);
			memStream.Read(buffer,0,buffer[1]-128);
			memStream.Read(buffer,0,2);
			memStream.Read(buffer,0,buffer[1]-128);
			memStream.Read(buffer,0,2);
			memStream.Read(buffer,0,(Int32)buffer[1]);
			
			TDer der=new TDer();
			memStream.Read(buffer,0,2);
			s=memStream.Read(buffer,0,buffer[1]-128);
			s=CheckLength(memStream,der.ByteToInt(buffer,0,s));
			Byte[] reci=new Byte[s];
			memStream.Read(reci,0,s);
			memStream.Close();

			reci=der.DecodeItem(reci);
			Byte[] version=null;
			Byte[] issSn=null;
			Byte[] alg=null;
			Byte[] key=null;
			der.Separate2Block(reci,out version,out reci);
			der.Separate2Block(reci,out issSn,out reci);
			der.Separate2Block(reci,out alg,out key);
			key=der.DecodeItem(key);
			return key;
		}

		/// <summary>
		/// Skips the header, takes the IV from the algorithm element and decrypts the remaining
		/// bytes with Triple DES under key into targetFileName, which is created or overwritten.
		/// Returns 0; read and decryption errors arrive as exceptions.
		/// </summary>
		public Int32 UnenvelopFile(String fileName,Byte[] key,IntPtr privateKey,String targetFileName)
		{
			FileStream fileSource=new FileStream(fileName,FileMode.Open,FileAccess.Read);
			Byte[] key1=new Byte[20];

			//Buffer to read lengths

			//Block of content info
			Int32 s=fileSource.Read(key1,0,2);
			// Long-form length of the outer SEQUENCE: key1[1]-128 length bytes are skipped. The
			// short identifier is skipped next.
			s=fileSource.Read(key1,0,key1[1]-128);
			fileSource.Read(key1,0,2);
			fileSource.Read(key1,0,(Int32)key1[1]);
			
			//Block of envelope sequence
			fileSource.Read(key1,0,2);
			// Skips the [0] and inner SEQUENCE length bytes and then the short version element.
			s=fileSource.Read(key1,0,key1[1]-128);
			fileSource.Read(key1,0,2);
			s=fileSource.Read(key1,0,key1[1]-128);
			fileSource.Read(key1,0,2);
			fileSource.Read(key1,0,(Int32)key1[1]);
			
			//Get length of recipients block
			TDer der=new TDer();
			fileSource.Read(key1,0,2);
			s=fileSource.Read(key1,0,key1[1]-128);
			s=CheckLength(fileSource,der.ByteToInt(key1,0,s));
			// Reading the recipient block moves the stream past all entries to the
			// encryptedContentInfo.
			Byte[] recipients=new Byte[s];
			//Read recipients block
			fileSource.Read(recipients,0,s);
			//Read data needed to recognize the algorithm and IV
			fileSource.Read(key1,0,2);
			// Length bytes of the encryptedContentInfo header are skipped only in the long form,
			// so both forms leave the stream at the content type.
			if(key1[1]>128)
				fileSource.Read(key1,0,key1[1]-128);

			fileSource.Read(key1,0,2);
			// Content type identifier, read with a one-byte length.
			Byte[] idIterm=new Byte[(Int32)key1[1]];
			fileSource.Read(idIterm,0,(Int32)key1[1]);

			//Read key identifier
			fileSource.Read(key1,0,2);
			// Algorithm SEQUENCE with a one-byte length; its content is the algorithm identifier
			// followed by the IV OCTET STRING.
			Byte[] encryptionAlgorithm=new Byte[(Int32)key1[1]];
			fileSource.Read(encryptionAlgorithm,0,(Int32)key1[1]);
			Byte[] iv=null;
			// Separate2Block places the algorithm identifier in idIterm and the IV element in iv.
			der.Separate2Block(encryptionAlgorithm,out idIterm,out iv);

			// Removes the OCTET STRING header, leaving the raw IV, which is 8 bytes for Triple
			// DES.
			iv=der.DecodeItem(iv);

			// The 0x80 ciphertext header: once its length bytes are skipped, the stream sits on
			// the first ciphertext byte, where the CryptoStream starts reading.
			fileSource.Read(key1,0,2);
			if(key1[1]>128)
				fileSource.Read(key1,0,key1[1]-128);

			System.Security.Cryptography.TripleDESCryptoServiceProvider provider=new System.Security.Cryptography.TripleDESCryptoServiceProvider();
			System.Security.Cryptography.ICryptoTransform encryptor=provider.CreateDecryptor(key,iv);

			// Decrypts from the current position of fileSource to its end and removes the padding
			// from the last block, so the output has the original content length.
			System.Security.Cryptography.CryptoStream streamEncrypt=new System.Security.Cryptography.CryptoStream(fileSource,encryptor,System.Security.Cryptography.CryptoStreamMode.Read);

			FileStream fileDest=new FileStream(targetFileName,FileMode.Create,FileAccess.Write);
			Byte[] buffer=new Byte[9000];
			Int32 count=0;
			while((count=streamEncrypt.Read(buffer,0,buffer.Length))>0)
			{
				fileDest.Write(buffer,0,count);
			}

			// The destination is closed first; closing streamEncrypt also closes fileSource
			// beneath it, so the last Close has nothing left to do.
			fileDest.Close();
			streamEncrypt.Close();
			fileSource.Close();

			return 0;
		}

		/// <summary>
		/// Same header walk as the other overload, but the algorithm identifier is kept and
		/// compared with the Triple DES and AES identifiers the envelope methods write, and the
		/// matching decryptor is chosen. key must be the plain content key at the size that cipher
		/// was given: 24 bytes from the Triple DES envelopes or 32 from EnvelopFileAes.
		/// </summary>
		public Int32 UnenvelopFile(String fileName,Byte[] key,String targetFileName)
		{
			FileStream fileSource=new FileStream(fileName,FileMode.Open,FileAccess.Read);
			Byte[] key1=new Byte[20];

			//Buffer to read lengths

			//Block of content info
			Int32 s=fileSource.Read(key1,0,2);
			s=fileSource.Read(key1,0,key1[1]-128);
			fileSource.Read(key1,0,2);
			fileSource.Read(key1,0,(Int32)key1[1]);
			
			//Block of envelope sequence
			fileSource.Read(key1,0,2);
			s=fileSource.Read(key1,0,key1[1]-128);
			fileSource.Read(key1,0,2);
			s=fileSource.Read(key1,0,key1[1]-128);
			fileSource.Read(key1,0,2);
			fileSource.Read(key1,0,(Int32)key1[1]);
			
			//Get length of recipients block
			TDer der=new TDer();
			fileSource.Read(key1,0,2);
			s=fileSource.Read(key1,0,key1[1]-128);
			s=CheckLength(fileSource,der.ByteToInt(key1,0,s));
			Byte[] recipients=new Byte[s];
			//Read recipients block
			fileSource.Read(recipients,0,s);
			//Read data needed to recognize the algorithm and IV
			fileSource.Read(key1,0,2);
			if(key1[1]>128)
				fileSource.Read(key1,0,key1[1]-128);

			fileSource.Read(key1,0,2);
			Byte[] idIterm=new Byte[(Int32)key1[1]];
			fileSource.Read(idIterm,0,(Int32)key1[1]);

			//Read key identifier
			fileSource.Read(key1,0,2);
			Byte[] encryptionAlgorithm=new Byte[(Int32)key1[1]];
			fileSource.Read(encryptionAlgorithm,0,(Int32)key1[1]);
			Byte[] iv=null;
			Byte[] algorithmOid=null;
			// algorithmOid keeps the identifier with its tag and length, which is why both
			// constants below begin with 0x06 and a length byte.
			der.Separate2Block(encryptionAlgorithm,out algorithmOid,out iv);

			// The ciphertext header is skipped before the IV is decoded; that order is harmless
			// because iv is already in memory.
			fileSource.Read(key1,0,2);
			if(key1[1]>128)
				fileSource.Read(key1,0,key1[1]-128);
				
			iv=der.DecodeItem(iv);
			System.Security.Cryptography.ICryptoTransform encryptor=null;
			// Byte-for-byte copies of the identifiers that EnvelopFile, EnvelopBuffer and
			// EnvelopFileAes write into the algorithm element.
			Byte[] oidTripleDes=new Byte[]{0x06,0x08,0x2A,0x86,0x48,0x86,0xF7,0x0D,0x03,0x07};
			Byte[] oidAes=new Byte[]{0x06,0x09,0x60,0x86,0x48,0x01,0x65,0x03,0x04,0x01,0x02};
			if(der.CompareArray(algorithmOid,oidTripleDes))
			{
				System.Security.Cryptography.TripleDESCryptoServiceProvider provider=new System.Security.Cryptography.TripleDESCryptoServiceProvider();
				encryptor=provider.CreateDecryptor(key,iv);
			}

			if(der.CompareArray(algorithmOid,oidAes))
			{
				System.Security.Cryptography.RijndaelManaged provider=new System.Security.Cryptography.RijndaelManaged();
				encryptor=provider.CreateDecryptor(key,iv);
			}

			System.Security.Cryptography.CryptoStream streamEncrypt=new System.Security.Cryptography.CryptoStream(fileSource,encryptor,System.Security.Cryptography.CryptoStreamMode.Read);
			
			FileStream fileDest=new FileStream(targetFileName,FileMode.Create,FileAccess.Write);
			Byte[] buffer=new Byte[9000];
			Int32 count=0;
			while((count=streamEncrypt.Read(buffer,0,buffer.Length))>0)
			{
				fileDest.Write(buffer,0,count);
			}

			fileDest.Close();
			streamEncrypt.Close();
			fileSource.Close();

			return 0;
		}

		/// <summary>
		/// Buffer counterpart of the identifier-checking UnenvelopFile: source must begin with the
		/// header, and sourceEncrypted receives the decrypted content.
		/// </summary>
		public Int32 UnenvelopBuffer(Byte[] source,Byte[] key,ref Byte[] sourceEncrypted)
		{
			System.IO.MemoryStream fileSource=new System.IO.MemoryStream(source);

			Byte[] key1=new Byte[20];

			//Buffer to read lengths

			//Block of content info
			Int32 s=fileSource.Read(key1,0,2);
			s=fileSource.Read(key1,0,key1[1]-128);
			fileSource.Read(key1,0,2);
			fileSource.Read(key1,0,(Int32)key1[1]);
			
			//Block of envelope sequence
			fileSource.Read(key1,0,2);
			s=fileSource.Read(key1,0,key1[1]-128);
			fileSource.Read(key1,0,2);
			s=fileSource.Read(key1,0,key1[1]-128);
			fileSource.Read(key1,0,2);
			fileSource.Read(key1,0,(Int32)key1[1]);
			
			//Get length of recipients block
			TDer der=new TDer();
			fileSource.Read(key1,0,2);
			s=fileSource.Read(key1,0,key1[1]-128);
			s=CheckLength(fileSource,der.ByteToInt(key1,0,s));
			Byte[] recipients=new Byte[s];
			//Read recipients block
			fileSource.Read(recipients,0,s);
			//Read data needed to recognize the algorithm and IV
			fileSource.Read(key1,0,2);
			if(key1[1]>128)
				fileSource.Read(key1,0,key1[1]-128);

			fileSource.Read(key1,0,2);
			Byte[] idIterm=new Byte[(Int32)key1[1]];
			fileSource.Read(idIterm,0,(Int32)key1[1]);

			//Read key identifier
			fileSource.Read(key1,0,2);
			Byte[] encryptionAlgorithm=new Byte[(Int32)key1[1]];
			fileSource.Read(encryptionAlgorithm,0,(Int32)key1[1]);
			Byte[] iv=null;
			Byte[] algorithmOid=null;
			der.Separate2Block(encryptionAlgorithm,out algorithmOid,out iv);
			
			fileSource.Read(key1,0,2);
			if(key1[1]>128)
				fileSource.Read(key1,0,key1[1]-128);

			iv=der.DecodeItem(iv);
			System.Security.Cryptography.ICryptoTransform encryptor=null;
			Byte[] oidTripleDes=new Byte[]{0x06,0x08,0x2A,0x86,0x48,0x86,0xF7,0x0D,0x03,0x07};
			Byte[] oidAes=new Byte[]{0x06,0x09,0x60,0x86,0x48,0x01,0x65,0x03,0x04,0x01,0x02};
			if(der.CompareArray(algorithmOid,oidTripleDes))
			{
				System.Security.Cryptography.TripleDESCryptoServiceProvider provider=new System.Security.Cryptography.TripleDESCryptoServiceProvider();
				encryptor=provider.CreateDecryptor(key,iv);
			}

			if(der.CompareArray(algorithmOid,oidAes))
			{
				System.Security.Cryptography.RijndaelManaged provider=new System.Security.Cryptography.RijndaelManaged();
				encryptor=provider.CreateDecryptor(key,iv);
			}

			// Reads the rest of source after the ciphertext header and removes the padding at the
			// end.
			System.Security.Cryptography.CryptoStream streamEncrypt=new System.Security.Cryptography.CryptoStream(fileSource,encryptor,System.Security.Cryptography.CryptoStreamMode.Read);

			MemoryStream fileDest=new MemoryStream();
			Byte[] buffer=new Byte[9000];
			Int32 count=0;
			while((count=streamEncrypt.Read(buffer,0,buffer.Length))>0)
			{
				fileDest.Write(buffer,0,count);
			}

			// ToArray is called after the read loop has drained the CryptoStream, so the result
			// holds the whole plaintext; the streams are closed afterwards.
			sourceEncrypted=fileDest.ToArray();
			fileDest.Close();
			streamEncrypt.Close();
			fileSource.Close();

			return 0;
		}
	}
}
