/*
 * Reads X.509 certificates given as base64 text, PEM or DER into CertificateProperties, checks a
 * certificate against an issuer and its end date, searches Windows certificate stores, and builds
 * PFX data. For PFX output it turns a DER RSA private key, optionally password-encrypted with MD5
 * and DES, into RSAKeyValue XML that RSACryptoServiceProvider imports before the key is attached
 * to the certificate. Store searches decode each stored certificate and compare formatted text, so
 * StrCertificates and Certificate(string) must keep the same "CommonName:HexSerie" format. Many
 * methods catch exceptions and report failure through null, an empty string, a partly filled
 * object or a negative code.
 */
using System;
using System.Data;
using System.Text;
using System.Security;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;

namespace TFielLib
{
	/// <summary>
	/// Objeto tipo X509.
	/// </summary>
	public class TX509 {
		#region Enumeradores
		/// <summary>
		/// User maps to StoreLocation.CurrentUser and Machine to StoreLocation.LocalMachine in
		/// every store method.
		/// </summary>
		public enum TUser { User, Machine };
		/// <summary>
		/// None has no store of its own: the store methods keep their default StoreName.My for it,
		/// so None opens the same store as My.
		/// </summary>
		public enum TStore { None, My, Root };
		#endregion
		#region Métodos decode
		/// <summary>
		/// Decodifica una estructura del certificado X509 de acuerdo al estandard del SAT.
		/// </summary>
		/// <param name="strBuffer">Certificado x509 codificado en base 64 MIME</param>
		/// <returns>Estructura CertificateProperties con todos los valores que lo estructuran.</returns>
		public CertificateProperties DecodeCertificate(string strBuffer) {
			// Empty text yields null. Null text also ends as null, because
			// Convert.FromBase64String throws on it and the catch leaves buffer null.
			if(strBuffer == "")
				return null;
			byte[] buffer = null;
			try {
				buffer = Convert.FromBase64String(strBuffer);
			} catch {}
			if(buffer == null)
				return null;
			return DecodeCertificate(buffer);
		}
		/// <summary>
		/// Decodifica una estructura del certificado X509 de acuerdo al estandar del SAT
		/// </summary>
		/// <param name="buffer">Certificado X509</param>
		/// <returns>Estructura CertificateProperties con todos los valores que lo estructuran, si el certificado no cumple estructura retorna una estructura vacía</returns>
		public CertificateProperties DecodeCertificate(byte[] buffer) 
		{
		
			// An empty object is returned for null or zero-length input: strings are empty and
			// Begin/End hold the creation time. If parsing fails later, the object keeps whatever
			// fields were set by then.
			CertificateProperties certificate = new CertificateProperties();
			if(buffer == null)
				return certificate;
			if(buffer.Length <= 0)
				return certificate;
			
			TBase64 certUtil = new TBase64();

			// A DER certificate starts with SEQUENCE tag 0x30 followed by a long-form length,
			// which in base64 begins with the letter M (as in "MII..."). Such a buffer is treated
			// as ASCII base64 text and decoded; if decoding fails, the bytes are left as they
			// were.
			if(buffer[0] == 77)//M
			{
				string strPem = Encoding.ASCII.GetString(buffer);
				try {
					buffer = Convert.FromBase64String(strPem);
				}catch {}
			}
			// A leading '-' marks PEM text with a "-----BEGIN" header line, which PEM2Bin converts
			// to binary. This test runs on the buffer as it stands after the base64 step.
			if(buffer[0] == 45)//-
			{
				string strPem = Encoding.ASCII.GetString(buffer);
				try {
					buffer = certUtil.PEM2Bin(strPem);
				}catch {}
			}
			// Every field is filled inside one try. An exception from X509Certificate2 or a helper
			// stops filling at that point, and the method still returns the object with the fields
			// set so far.
			try{
				TPkcs1 pkcs1 = new TPkcs1();
				X509Certificate2 cert2 = new X509Certificate2(buffer);
				certificate.Serie = cert2.GetSerialNumber();
				// GetSerialNumber returns the serial in little-endian order. Reversing it gives
				// the big-endian order in which the serial is written in the certificate, which
				// HexSerie then shows.
				Array.Reverse(certificate.Serie);
				certificate.HexSerie = certUtil.BinToHex(certificate.Serie);
				// Dates are built from their numeric parts as yyyy-MM-dd HH:mm:ss, so the text
				// does not depend on the current culture. NotBefore and NotAfter are in local
				// time.
				certificate.StrBegin = String.Format("{0:0000}-{1:00}-{2:00} {3:00}:{4:00}:{5:00}",
					cert2.NotBefore.Year,
					cert2.NotBefore.Month,
					cert2.NotBefore.Day,
					cert2.NotBefore.Hour,
					cert2.NotBefore.Minute,
					cert2.NotBefore.Second);
				certificate.StrEnd = String.Format("{0:0000}-{1:00}-{2:00} {3:00}:{4:00}:{5:00}",
					cert2.NotAfter.Year,
					cert2.NotAfter.Month,
					cert2.NotAfter.Day,
					cert2.NotAfter.Hour,
					cert2.NotAfter.Minute,
					cert2.NotAfter.Second);
				// Digest is the base64 SHA-1 of the DER-encoded subject name, computed from the
				// same input as SubjectDigest below.
				certificate.Digest = Convert.ToBase64String(pkcs1.Digest(cert2.SubjectName.RawData, TPkcs1.TDigest.Sha1));
				certificate.Begin = cert2.NotBefore;
				certificate.End	= cert2.NotAfter;
				certificate.PublicKey = cert2.GetPublicKey();
				certificate.SubjectBin = cert2.SubjectName.RawData;
				certificate.IssuerBin = cert2.IssuerName.RawData;
				// Subject and Issuer are parsed from the raw DER names by the TSubject
				// constructor, which fills only the attributes whose OIDs it recognizes.
				certificate.Subject = new TSubject(cert2.SubjectName.RawData);
				certificate.Issuer = new TSubject(cert2.IssuerName.RawData);
				// Certificate keeps the DER bytes produced by any base64 or PEM conversion, not
				// necessarily the bytes the caller passed.
				certificate.Certificate = buffer;
				certificate.Base64Certificate	= Convert.ToBase64String(buffer);
				certificate.HashCertificate = cert2.GetCertHash();
				certificate.SubjectDigest = Convert.ToBase64String(pkcs1.Digest(cert2.SubjectName.RawData, TPkcs1.TDigest.Sha1));
				certificate.PemCertificate = new TBase64().Bin2PEM(buffer);
				certificate.IssuerDigest = Convert.ToBase64String(pkcs1.Digest(cert2.IssuerName.RawData, TPkcs1.TDigest.Sha1));
				// A FriendlyName such as "sha256RSA" is upper-cased before matching. kSing becomes
				// 1 for MD5 with RSA, 2 for SHA-1 with RSA, 3 for SHA-256 with RSA, and 0 for any
				// other name.
				string strAlg = cert2.SignatureAlgorithm.FriendlyName.ToUpper();
				if(strAlg == "MD5RSA")
					certificate.kSing = 1;
				else if(strAlg == "SHA1RSA")
					certificate.kSing = 2;
				else if(strAlg == "SHA256RSA")
					certificate.kSing = 3;
				else
					certificate.kSing = 0;
			}catch{}
			return certificate;
		}
		#endregion
		#region Métodos validación
		/// <summary>
		/// Comprueba la validez de un certificado. Si un certificado retorna el valor cero (0) la integridad del certificado es válida.
		/// </summary>
		/// <param name="userCertificate">Byte array del certificado a validar</param>
		/// <param name="authorityCertificate">Byte array del certificado raíz del certificado a validar</param>
		/// <returns>Si el retorno es cero significa que el certificado pasó todas las validaciones <br/>
		/// 		 Otro valor que no sea cero significa.<br/>
		///          -1 el certificado del usuario es erroneo<br/>
		///          -2 el certificado de la autoridad es erroneo<br/>
		///          -3 el certificado del usuario no fue emitido por la autoridad emisora<br/>
		///          -6 El certificado ha caducado (Error en la vigencia final)</returns>
		public int CertificateValidity(byte[] userCertificate, byte[] authorityCertificate) {
			// Each certificate is loaded separately, so a bad user certificate gives -1 and a bad
			// authority certificate gives -2 before any comparison.
			X509Certificate2 user = null;
			try {
				user = new X509Certificate2(userCertificate);
			}catch {return -1;}
			X509Certificate2 authority = null;
			try {
				authority = new X509Certificate2(authorityCertificate);
			}catch {return -2;}
			try {
				// userIssuer holds the authority's Subject and authority_subject holds the user's
				// Issuer. The two strings must match exactly, or -3 is returned before any chain
				// is built.
				string userIssuer = authority.Subject;
				PublicKey userLlavePublica = authority.PublicKey;
				string authority_subject = user.Issuer;
				if(userIssuer != authority_subject)
					return -3;
				// Matching names do not prove issuance, so IssuedBy also checks the signature
				// through a chain build; a failure there is also reported as -3.
				if(!IssuedBy(user, authority))
					return -3;
				// Only the end date is checked: a positive CompareTo means the current local time
				// is past NotAfter, giving -6. NotBefore is not compared, so a not-yet-valid
				// certificate still gets 0.
				int CompareVigValue = DateTime.Now.CompareTo(user.NotAfter);
				if(CompareVigValue > 0)
					return -6;
			}catch {}
			return 0;
		}
		/// <summary>
		/// Builds a chain for user with authority supplied through ExtraStore. It accepts when the
		/// element after user is authority (same thumbprint) and user's element has no
		/// NotSignatureValid status. Other chain problems, such as an untrusted root, do not
		/// matter, because the result of Build is not consulted.
		/// </summary>
		private static bool IssuedBy(X509Certificate2 user, X509Certificate2 authority) {
			try {
				X509Chain chain = new X509Chain();
				// Revocation is not checked, so no CRL or network lookup happens.
				// AllowUnknownCertificateAuthority lets a root that is not in the trusted store
				// still complete the chain.
				chain.ChainPolicy.RevocationMode = X509RevocationMode.NoCheck;
				chain.ChainPolicy.VerificationFlags = X509VerificationFlags.AllowUnknownCertificateAuthority;
				chain.ChainPolicy.ExtraStore.Add(authority);
				chain.Build(user);
				// Fewer than two elements means the chain engine found no issuer for user at all.
				if(chain.ChainElements.Count < 2)
					return false;
				// The thumbprint test makes sure the issuer the chain engine picked is exactly
				// authority, not another certificate found elsewhere with the same name.
				if(chain.ChainElements[1].Certificate.Thumbprint != authority.Thumbprint)
					return false;
				foreach(X509ChainStatus status in chain.ChainElements[0].ChainElementStatus) {
					if((status.Status & X509ChainStatusFlags.NotSignatureValid) != 0)
						return false;
				}
				return true;
			}catch {
				return false;
			}
		}
		/// <summary>
		/// Comprueba la validez de un certificado. Si un certificado retorna el valor cero (0) la integridad del certificado es válida.
		/// </summary>
		/// <param name="userCertificate">Byte array del certificado a validar</param>
		/// <returns>Si el retorno es cero significa que el certificado pasó todas las validaciones <br/>
		/// 		 Otro valor que no sea cero significa.<br/>
		///          -1 el certificado del usuario es erroneo<br/>
		///          -6 El certificado ha caducado (Error en la vigencia final)</returns>
		public int CertificateValidity(byte[] userCertificate) {
			// A load failure returns -1. Otherwise only NotAfter is compared with the current
			// local time, giving -6 once it has passed; no issuer or signature check is done.
			X509Certificate2 user = null;
			try {
				user = new X509Certificate2(userCertificate);
			}catch {return -1;}
			try {
				int CompareVigValue = DateTime.Now.CompareTo(user.NotAfter);
				if(CompareVigValue > 0)
					return -6;
			}catch {}
			return 0;
		}
		/// <summary>
		/// Checks the certificate signature by hand with the DER helpers. It opens the outer
		/// certificate SEQUENCE and splits the first block (the tbsCertificate, still encoded) from
		/// the rest, then splits the rest into the signature algorithm and the signature.
		/// TPkcs1.Verify checks that signature over the tbsCertificate bytes with authority, and
		/// its return code is passed through unchanged.
		/// </summary>
		public int ValidateX509Integrity(byte[] certificate, byte[] authority) {
			TDer der = new TDer();
			certificate = der.DecodeItem(certificate);
			byte[] tbsCertificateSequence = null;
			byte[] certifSignatureAlg = null;
			der.Separate2Block(certificate, out tbsCertificateSequence, out certifSignatureAlg);
			byte[] dummy = null;
			byte[] certSignature = null;
			der.Separate2Block(certifSignatureAlg, out dummy, out certSignature);
			certSignature = der.DecodeItem(certSignature, 1);
			TPkcs1 pkcs1 = new TPkcs1();
			int iPkcs1 = pkcs1.Verify(authority, tbsCertificateSequence, certSignature);
			return iPkcs1;
		}
		#endregion
		#region Métodos para X509 en formato PFX
		/// <summary>
		/// Obtiene un certificado X509 a partir de un archivo PKCS12 versión 3
		/// </summary>
		/// <returns>Arreglo de bytes del certificado X509, null significa que la obtención falló</returns>
		public byte[] X509FromPkcs12(byte[] pfx, string password) {
			// Loads the PKCS#12 data with the password and returns only the DER certificate bytes,
			// without the private key. A wrong password or bad data gives null.
			byte[] instance = null;
			try {
				X509Certificate2 certificate = new X509Certificate2(pfx, password);
				instance = certificate.GetRawCertData();
			}catch {
				return null;
			}
			return instance;
		}
		#endregion 
		#region Métodos para obtener los certificados disponibles en sistema
		/// <summary>
		/// Busca todos los certificados disponibles en el sistema.
		/// </summary>
		/// <param name="user">Tipo de certificados que buscará</param>
		/// <param name="store">Almacén destino del certificado</param>
		/// <returns>Arreglo de certificados disponibles, vacío en caso de no encontrar certificados</returns>
		public CertificateProperties[] Certificates(TUser user, TStore store) {

			// Both selectors start at CurrentUser and My, so an enum value not tested below keeps
			// those defaults.
			StoreLocation storeUser = StoreLocation.CurrentUser;
			if(user == TUser.User)
				storeUser = StoreLocation.CurrentUser;
			else if(user == TUser.Machine)
				storeUser = StoreLocation.LocalMachine;

			StoreName storeId = StoreName.My;
			if(store == TStore.My)
				storeId = StoreName.My;
			else if(store == TStore.Root)
				storeId = StoreName.Root;

			// The store is opened read-only and each certificate is decoded from its RawData. The
			// result has one entry per stored certificate in collection order, and is empty for an
			// empty store.
			X509Store storeCert = new X509Store(storeId, storeUser);

			storeCert.Open(OpenFlags.ReadOnly);

			X509Certificate2Collection certCollection = storeCert.Certificates;

			CertificateProperties[] certificates = new CertificateProperties[certCollection.Count];

			for(int i=0;i<certCollection.Count;i++) {
				X509Certificate2 certificate = certCollection[i];
				// DecodeCertificate returns an object for any non-null bytes, so every entry is
				// non-null, though it may be partly filled if decoding failed.
				certificates[i] = DecodeCertificate(certificate.RawData);
			}
			return certificates;
		}
		/// <summary>
		/// Lists the store's certificates as "CommonName:HexSerie" strings, the exact key that
		/// Certificate(string) compares against. A certificate with no common name, or one that
		/// failed to decode, gives an entry starting with ':'.
		/// </summary>
		public string[] StrCertificates(TUser user, TStore store) {

			StoreLocation storeUser = StoreLocation.CurrentUser;
			if(user == TUser.User)
				storeUser = StoreLocation.CurrentUser;
			else if(user == TUser.Machine)
				storeUser = StoreLocation.LocalMachine;

			StoreName storeId = StoreName.My;
			if(store == TStore.My)
				storeId = StoreName.My;
			else if(store == TStore.Root)
				storeId = StoreName.Root;

			X509Store storeCert = new X509Store(storeId, storeUser);

			storeCert.Open(OpenFlags.ReadOnly);

			X509Certificate2Collection certCollection = storeCert.Certificates;

			string[] certificates = new string[certCollection.Count];

			for(int i=0;i<certCollection.Count;i++) {
				X509Certificate2 cert = certCollection[i];
				CertificateProperties certificate = DecodeCertificate(cert.RawData);
				certificates[i] = string.Format("{0}:{1}",certificate.Subject.CommonName,certificate.HexSerie);
			}
			return certificates;
		}

		/// <summary>
		/// Permite obtener un certificado específico a partir de un archivo PFX
		/// </summary>
		/// <param name="pfx">Archivo PFX versión 3 de verisign</param>
		/// <param name="password">Contraseña del archivo PFX</param>
		/// <returns>Instancia X509Certificate2 del certificado tomado del archivo.</returns>
		public X509Certificate2 Certificate(byte[] pfx, string password) {
			// No exception is caught here, so a wrong password or bad data reaches the caller,
			// unlike X509FromPkcs12, which returns null.
			X509Certificate2 certificate = new X509Certificate2(pfx, password);
			return certificate;
		}
		/// <summary>
		/// Obtains an instance of X509 certificate inside store context
		/// </summary>
		/// <param name="cn">Common name</param>
		/// <returns>Certificate X509 instance, null if certificate does not exist</returns>
		public X509Certificate2 Certificate(string cn) {
			// Searches only the current user's My store, decoding every certificate until one's
			// "CommonName:HexSerie" text equals cn exactly. The first match wins, and null means
			// none matched.
			X509Store storeCert = new X509Store(StoreName.My, StoreLocation.CurrentUser);

			storeCert.Open(OpenFlags.ReadOnly);

			X509Certificate2Collection certCollection = storeCert.Certificates;

			X509Certificate2 instance = null;
			for(int i=0;i<certCollection.Count;i++) {
				X509Certificate2 certificate = certCollection[i];
				CertificateProperties certProp = DecodeCertificate(certificate.RawData);
				string strSubject = certProp.Subject.CommonName;
				string strHex = certProp.HexSerie;
				string strCn = string.Format("{0}:{1}",strSubject,strHex);
				if(strCn == cn) {
					instance = certificate;
					break;
				}
			}
			return instance;
		}
		/// <summary>
		/// Matches on "CommonName - fecha vencimiento: dd/MM/yyyy" built from NotAfter. In a .NET
		/// custom format '/' is the current culture's date separator, so cnDate must be built under
		/// the same culture to match.
		/// </summary>
		public X509Certificate2 Certificate(TX509.TUser user, TX509.TStore store, string cnDate) {
			StoreLocation storeUser = StoreLocation.CurrentUser;
			if(user == TUser.User)
				storeUser = StoreLocation.CurrentUser;
			else if(user == TUser.Machine)
				storeUser = StoreLocation.LocalMachine;

			StoreName storeId = StoreName.My;
			if(store == TStore.My)
				storeId = StoreName.My;
			else if(store == TStore.Root)
				storeId = StoreName.Root;

			X509Store storeCert = new X509Store(storeId, storeUser);

			storeCert.Open(OpenFlags.ReadOnly);

			X509Certificate2Collection certCollection = storeCert.Certificates;

			X509Certificate2 instance = null;
			for(int i=0;i<certCollection.Count;i++) {
				X509Certificate2 certificate = certCollection[i];
				CertificateProperties certProp = DecodeCertificate(certificate.RawData);
				string strSubject = certProp.Subject.CommonName;
				string strHex = string.Format("{0} - fecha vencimiento: {1}", strSubject, certificate.NotAfter.ToString("dd/MM/yyyy"));
				if(strHex == cnDate) {
					instance = certificate;
					break;
				}
			}
			return instance;
		}
		/// <summary>
		/// Compares Thumbprint with an exact, case-sensitive string test.
		/// X509Certificate2.Thumbprint is upper-case hex without spaces, so a lower-case or spaced
		/// thumbprint finds nothing and returns null.
		/// </summary>
		public X509Certificate2 CertificateByThumbprint(TX509.TUser user, TX509.TStore store, string thumbprint) {
			StoreLocation storeUser = StoreLocation.CurrentUser;
			if(user == TUser.User)
				storeUser = StoreLocation.CurrentUser;
			else if(user == TUser.Machine)
				storeUser = StoreLocation.LocalMachine;

			StoreName storeId = StoreName.My;
			if(store == TStore.My)
				storeId = StoreName.My;
			else if(store == TStore.Root)
				storeId = StoreName.Root;

			X509Store storeCert = new X509Store(storeId, storeUser);

			storeCert.Open(OpenFlags.ReadOnly);

			X509Certificate2Collection certCollection = storeCert.Certificates;

			X509Certificate2 instance = null;
			for(int i=0;i<certCollection.Count;i++) {
				X509Certificate2 certificate = certCollection[i];
				if(certificate.Thumbprint == thumbprint) {
					instance = certificate;
					break;
				}
			}
			return instance;
		}
		#endregion
		#region funciones de certificado
		/// <summary>
		/// Guarda el certificado en el almacén del sistema
		/// </summary>
		/// <param name="pfx">Certificado a guardar</param>
		/// <returns>0 si se guardó, -1 en caso de error</returns>
		public int PublicCertificate2Store(X509Certificate2 pfx) {
			// Adds the given certificate to the current user's My store, opened for writing. Any
			// exception, such as missing write access, gives -1; success gives 0.
			try {
				X509Store storeCert = new X509Store(StoreName.My, StoreLocation.CurrentUser);
				storeCert.Open(OpenFlags.ReadWrite);
				storeCert.Add(pfx);
			}catch {return -1;}
			return 0;
		}

		/// <summary>
		/// Verifica que el certificado recibido es un certificado x509v3
		/// </summary>
		/// <param name="certificate">Arreglo de bytes del certificado a comprobar</param>
		/// <returns>Verdadero de es un certificado X509v3, falso si no lo es</returns>
		public bool CheckCertificate(byte[] certificate) {
			// Returns true whenever X509Certificate2 can load the bytes and read FriendlyName and
			// RawData, and false on any exception.
			bool bEstatus = false;
			try {
				X509Certificate2 cert = new X509Certificate2(certificate);
				string friendlyName = cert.FriendlyName;
				byte[] rawData = cert.RawData;
				bEstatus = true;
			}catch {
				bEstatus = false;
			}
			return bEstatus;
		}
		#endregion

		#region Funciones de conversión de llaves privadas a formato PFX
		/// <summary>
		/// Turns one DER INTEGER into base64 of its unsigned big-endian value, as RSAKeyValue XML
		/// expects. After DecodeItem yields the content bytes, a leading 0x00 is dropped; DER adds
		/// that byte when the next byte's top bit is set, to keep the number positive. Example:
		/// content 00 C3 5A becomes C3 5A, base64 "w1o=".
		/// </summary>
		private string GetTagBase64(byte[] tag) {
			TDer der = new TDer();
			tag = der.DecodeItem(tag);
			byte[] temp = null;
			if(tag[0] == 0) {
				temp = new byte[tag.Length-1];
				Array.Copy(tag,1,temp,0,temp.Length);
			}else {
				temp = tag;
			}
			string strRet = Convert.ToBase64String(temp);
			return strRet;
		}
		/// <summary>
		/// Reads an unencrypted PKCS#1 RSAPrivateKey. After the outer SEQUENCE is opened, each
		/// Separate2Block call peels the next INTEGER off the front: version, modulus, public
		/// exponent, private exponent, then prime1 to prime5 for p, q, the two CRT exponents and
		/// the coefficient. The last call splits the final two fields, and version is read but not
		/// checked.
		/// </summary>
		public string GetPrivateKey(byte[] bufferDecrypted) {
			TDer der = new TDer();
			byte[] version;
			byte[] modulusSeq;
			byte[] publicExSeq;
			byte[] privateExSeq;
			byte[] prime1, prime2, prime3, prime4, prime5;

			bufferDecrypted = der.DecodeItem(bufferDecrypted);
			der.Separate2Block(bufferDecrypted, out version, out bufferDecrypted);
			der.Separate2Block(bufferDecrypted, out modulusSeq, out bufferDecrypted);
			der.Separate2Block(bufferDecrypted, out publicExSeq, out bufferDecrypted);
			der.Separate2Block(bufferDecrypted, out privateExSeq, out bufferDecrypted);
			der.Separate2Block(bufferDecrypted, out prime1, out bufferDecrypted);
			der.Separate2Block(bufferDecrypted, out prime2, out bufferDecrypted);
			der.Separate2Block(bufferDecrypted, out prime3, out bufferDecrypted);
			der.Separate2Block(bufferDecrypted, out prime4, out prime5);
			string strModulus = GetTagBase64(modulusSeq);
			string strPublicEx = GetTagBase64(publicExSeq);
			string strPrivateEx = GetTagBase64(privateExSeq);
			string strPrime1 = GetTagBase64(prime1);
			string strPrime2 = GetTagBase64(prime2);
			string strPrime3 = GetTagBase64(prime3);
			string strPrime4 = GetTagBase64(prime4);
			string strPrime5 = GetTagBase64(prime5);

			// The placeholders map the PKCS#1 order onto RSAKeyValue: prime1 to P, prime2 to Q,
			// prime3 to DP, prime4 to DQ, prime5 to InverseQ, and the private exponent last to D.
			string strLlave = "<RSAKeyValue><Modulus>{0}</Modulus><Exponent>{1}</Exponent><P>{2}</P><Q>{3}</Q><DP>{4}</DP><DQ>{5}</DQ><InverseQ>{6}</InverseQ><D>{7}</D></RSAKeyValue>";
			strLlave = string.Format(strLlave,strModulus,strPublicEx,strPrime1,strPrime2,strPrime3,strPrime4,strPrime5,strPrivateEx);
			return strLlave;
		}
		/// <summary>
		/// Decrypts a PKCS#8 EncryptedPrivateKeyInfo. The algorithm parameters give a salt and an
		/// iteration count, and key and IV come from repeated MD5 of password and salt, in the
		/// PKCS#5 PBES1 style. The data is DES-CBC decrypted and the inner PrivateKeyInfo is
		/// unwrapped to an RSAPrivateKey. Any failure, including the padding error a wrong password
		/// usually causes, returns an empty string.
		/// </summary>
		private string GetPrivateKey(byte[] privateKey, string password) {
			string llaveXML="";
			try {
				TDer der = new TDer();
				byte[] pass = der.DecodeItem(privateKey);
				byte[] buffer1, buffer2;
				// buffer1 is the AlgorithmIdentifier and buffer2 is the OCTET STRING of encrypted
				// data.
				der.Separate2Block(pass, out buffer1, out buffer2);
				byte[] temp = der.DecodeItem(buffer1);
				byte[] alg, iteration;
				// alg holds the algorithm OID, which is never compared, so MD5 with DES is assumed
				// whatever it names. iteration at this point holds the parameter SEQUENCE of salt
				// and count.
				der.Separate2Block(temp, out alg, out iteration);
				iteration = der.DecodeItem(iteration);
				byte[] seed, dummy;
				der.Separate2Block(iteration, out seed, out dummy);
				seed = der.DecodeItem(seed);
				byte[] secret_key = der.DecodeItem(buffer2);
				// The password's ASCII bytes are joined with the salt; under Encoding.ASCII any
				// non-ASCII character becomes '?' before hashing.
				buffer2 = der.UnionBlocks(Encoding.ASCII.GetBytes(password), seed);
				MD5 md5 = new MD5CryptoServiceProvider();
				byte[] md5_sum = md5.ComputeHash(buffer2);
				byte[] count = der.DecodeItem(dummy);
				// The first hash is already taken, so the loop runs count − 1 more times, for
				// count hashes in total. With count 2048, MD5 is applied 2048 times; a count of 0
				// or 1 leaves the single hash.
				for(int round = 1; round < der.ByteToInt(count, 0, count.Length); round++)
					md5_sum = md5.ComputeHash(md5_sum);
				// The 16-byte MD5 result is split: bytes 0–7 form the DES key and bytes 8–15 form
				// the IV.
				byte[] tt = new byte[8];
				Array.Copy(md5_sum,0,tt,0,8);
				// Each key byte gets odd parity by flipping its lowest bit when it has an even
				// number of set bits. Example: 0x03 has two set bits and becomes 0x02, while 0x07
				// has three and stays.
				for(int index=0; index<8; index++) {
					int numberOfOne = 0;
					for(int index_x=0; index_x<8; index_x++) {
						int bitValue = 1;
						bitValue <<= index_x;
						if((tt[index] & bitValue) != 0)
							numberOfOne++;
					}
					if(numberOfOne % 2 == 0)
						tt[index] ^= 1;	//asigna el bit de paridad
				}
				byte[] rgbIV = new byte[8];
				Array.Copy(md5_sum,8,rgbIV,0,8);

				// DESCryptoServiceProvider defaults to CBC mode with PKCS7 padding, which
				// TransformFinalBlock removes. Output without valid padding throws
				// CryptographicException, and the catch then returns an empty string.
				DESCryptoServiceProvider des = new DESCryptoServiceProvider();
				ICryptoTransform desDes = des.CreateDecryptor(tt, rgbIV);
				byte[] decrypted = desDes.TransformFinalBlock(secret_key,0,secret_key.Length);		
				// The decrypted PrivateKeyInfo is opened and its version and algorithm blocks are
				// split off. The remaining OCTET STRING is opened twice: first to its content, the
				// DER RSAPrivateKey, then to that SEQUENCE's fields.
				decrypted = der.DecodeItem(decrypted);
				byte[] versionSeq;
				der.Separate2Block(decrypted, out versionSeq, out decrypted);
				der.Separate2Block(decrypted, out dummy, out decrypted);
				decrypted = der.DecodeItem(decrypted);
				byte[] version, modulusSeq;
				byte[] publicExSeq, privateExSeq;
				byte[] prime1, prime2, prime3, prime4, prime5;
				decrypted = der.DecodeItem(decrypted);
				der.Separate2Block(decrypted, out version, out decrypted);
				der.Separate2Block(decrypted, out modulusSeq, out decrypted);
				der.Separate2Block(decrypted, out publicExSeq, out decrypted);
				der.Separate2Block(decrypted, out privateExSeq, out decrypted);
				der.Separate2Block(decrypted, out prime1, out decrypted);
				der.Separate2Block(decrypted, out prime2, out decrypted);
				der.Separate2Block(decrypted, out prime3, out decrypted);
				der.Separate2Block(decrypted, out prime4, out prime5);

				string strModulus = GetTagBase64(modulusSeq);
				string strPublicEx = GetTagBase64(publicExSeq);
				string strPrime1 = GetTagBase64(prime1);
				string strPrime2 = GetTagBase64(prime2);
				string strPrime3 = GetTagBase64(prime3);
				string strPrime4 = GetTagBase64(prime4);
				string strPrime5 = GetTagBase64(prime5);
				string strPrivateEx = GetTagBase64(privateExSeq);

				// Uses the same field-to-element mapping as the single-argument overload.
				llaveXML = "<RSAKeyValue><Modulus>{0}</Modulus><Exponent>{1}</Exponent><P>{2}</P><Q>{3}</Q><DP>{4}</DP><DQ>{5}</DQ><InverseQ>{6}</InverseQ><D>{7}</D></RSAKeyValue>";
				llaveXML = string.Format(llaveXML,strModulus,strPublicEx,strPrime1,strPrime2,strPrime3,strPrime4,strPrime5,strPrivateEx);
			}catch {}
			return llaveXML;
		}
		#endregion

		#region Funciones para convertir certificado pkcs8 a pkcs12
		/// <summary>
		/// Loads the certificate, decrypts the password-protected key, attaches it, and exports a
		/// PFX protected by newPassword into pfxBuffer and the certificate into instance. Returns
		/// -1 for an unreadable certificate, -2 for a null key, and -3 when the key does not start
		/// with the DER SEQUENCE tag 0x30. Returns -4 when key decoding or decryption fails, -5
		/// when import, attach or export fails, and 0 on success.
		/// </summary>
		public int Pkcs82Pfx(byte[] certificate, byte[] privateKey, string password, string newPassword, ref byte[] pfxBuffer, ref X509Certificate2 instance) {
			X509Certificate2 x509Certificate = null;
			try {
				x509Certificate = new X509Certificate2(certificate);
			}catch {}
			if(x509Certificate == null)
				return -1;
			if(privateKey == null)
				return -2;
			if(privateKey[0] != 0x30)
				return -3;
			string key = GetPrivateKey(privateKey, password);
			if(key == "")
				return -4;
			try {
				// pfxBuffer is cleared first, so a -5 failure leaves it null instead of an earlier
				// value. instance is set only after export succeeds.
				pfxBuffer = null;
				RSACryptoServiceProvider rsa = new RSACryptoServiceProvider();
				rsa.FromXmlString(key);			//establece la llave privada al rsa
				// CopyWithPrivateKey returns a new certificate object carrying the key. It throws
				// when the key does not match the certificate's public key, which shows up as -5.
				x509Certificate = x509Certificate.CopyWithPrivateKey(rsa);		//establece el rsa al certificado
				pfxBuffer = x509Certificate.Export(X509ContentType.Pfx,newPassword);
				instance = x509Certificate;
			}catch {return -5;}
			return 0;
		}
		/// <summary>
		/// Same checks and codes as the password overload, but the key is read as an unencrypted
		/// RSAPrivateKey. The Export result is discarded, and only instance receives the
		/// certificate with its key.
		/// </summary>
		public int Pkcs82Pfx(byte[] certificate, byte[] privateKey, ref X509Certificate2 instance) {
			X509Certificate2 x509Certificate = null;
			try {
				x509Certificate = new X509Certificate2(certificate);
			}catch {}
			if(x509Certificate == null)
				return -1;
			if(privateKey == null)
				return -2;
			if(privateKey[0] != 0x30)
				return -3;
			string key = GetPrivateKey(privateKey);
			if(key == "")
				return -4;
			try {
				RSACryptoServiceProvider rsa = new RSACryptoServiceProvider();
				rsa.FromXmlString(key);			//establece la llave privada al rsa
				x509Certificate = x509Certificate.CopyWithPrivateKey(rsa);		//establece el rsa al certificado
				x509Certificate.Export(X509ContentType.Pfx,"12121212");
				instance = x509Certificate;
			}catch {return -5;}
			return 0;
		}
		/// <summary>
		/// Same steps and codes as the first overload, but only pfxBuffer is returned.
		/// </summary>
		public int Pkcs82Pfx(byte[] certificate, byte[] privateKey, string password, string newPassword, ref byte[] pfxBuffer) {
			X509Certificate2 x509Certificate = null;
			try {
				x509Certificate = new X509Certificate2(certificate);
			}catch {}
			if(x509Certificate == null)
				return -1;
			if(privateKey == null)
				return -2;
			if(privateKey[0] != 0x30)
				return -3;
			string key = GetPrivateKey(privateKey, password);
			if(key == "")
				return -4;
			try {
				pfxBuffer = null;
				RSACryptoServiceProvider rsa = new RSACryptoServiceProvider();
				rsa.FromXmlString(key);		//establece la llave privada al rsa
				x509Certificate = x509Certificate.CopyWithPrivateKey(rsa);		//establece el rsa al certificado
				pfxBuffer = x509Certificate.Export(X509ContentType.Pfx,newPassword);
			}catch {return -5;}
			return 0;
		}
		#endregion

		#region Clases internas del X509
		/// <summary>
		/// Holds subject or issuer name attributes as strings. Each starts empty and stays empty
		/// when the name has no attribute with its OID.
		/// </summary>
		public class TSubject {
			public string CommonName 		= "";
			public string Country 			= "";
			public string Locality 			= "";
			public string StatePrivate		= "";
			public string Address			= "";
			public string Organization 		= "";
			public string OrganizationUnit	= "";
			public string AcademicDegree	= "";
			public string PostalCode		= "";
			public string FederalRegistry	= "";
			public string Email				= "";
			public string Curp				= "";
			public string Telephone			= "";
			public string NoEmploy			= "";
			public string Description		= "";
			public string Passport			= "";
			public TSubject() {}
			/// <summary>
			/// Funcion para convertir el attributeBin a estructura SAttributes
			/// </summary>
			/// <param name="attributeBin">Attributo binario DER desde openssl</param>
			public TSubject(byte[] attributeBin) {
				// Walks a DER Name: the outer SEQUENCE is opened, and each pass peels one RDN SET
				// off the front. It then unwraps that SET until the first byte is 0x06 (the OID
				// tag) and splits the OID from the value. A repeated OID overwrites the earlier
				// value, and unknown OIDs are skipped.
				TDer der = new TDer();
				attributeBin = der.DecodeItem(attributeBin);
				do {
					byte[] privName = null;
					der.Separate2Block(attributeBin, out privName, out attributeBin);
					// An empty block ends parsing early, leaving later attributes unset.
					if(privName.Length <= 0)
						return;
					// Each DecodeItem call strips one wrapper, SET and then SEQUENCE, until the
					// OID tag is at the front.
					do {
						privName = der.DecodeItem(privName);
					} while(privName[0] != 0x06);
					byte[] oid = null;
					byte[] val = null;
					der.Separate2Block(privName, out oid, out val);
					if(val.Length > 0) {
						TBase64 b64 = new TBase64();
						// val[0] is the value's string tag (for example PrintableString or
						// UTF8String), passed to BytesToString together with the content bytes.
						string strVal = b64.BytesToString(val[0], der.DecodeItem(val));
						if(der.CompareArray(oid, TOids.CommonNameEx))
							CommonName = strVal;
						else if(der.CompareArray(oid, TOids.CountryNameEx))
							Country = strVal;
						else if(der.CompareArray(oid, TOids.LocalityNameEx))
							Locality = strVal;
						else if(der.CompareArray(oid, TOids.StatePrivaceNameEx))
							StatePrivate = strVal;
						else if(der.CompareArray(oid, TOids.OrganizationEx))
							Organization = strVal;
						else if(der.CompareArray(oid, TOids.OrganizationUnitNameEx))
							OrganizationUnit = strVal;
						else if(der.CompareArray(oid, TOids.EmailAddressEx))
							Email = strVal;
						else if(der.CompareArray(oid, TOids.RegistryFederalEx))
							FederalRegistry = strVal;
						else if(der.CompareArray(oid, TOids.PostalCodeEx))
							PostalCode = strVal;
						else if(der.CompareArray(oid, TOids.AcademicDegreeEx))
							AcademicDegree = strVal;
						else if(der.CompareArray(oid, TOids.AddressEx))
							Address = strVal;
						else if(der.CompareArray(oid, TOids.CurpEx))
							Curp = strVal;
						else if(der.CompareArray(oid, TOids.TelefonoEx))
							Telephone = strVal;
						else if(der.CompareArray(oid, TOids.NoEmpleado))
							NoEmploy = strVal;
						else if(der.CompareArray(oid, TOids.DescriptionEx))
							Description = strVal;
						else if(der.CompareArray(oid, TOids.Passport))
							Passport = strVal;
					}
				} while(attributeBin.Length > 0);
			}
		}
		/// <summary>
		/// Información de la estructura del certificado digital
		/// </summary>
		public class CertificateProperties {
			/// <summary>
			/// Holds the serial number bytes in big-endian order once DecodeCertificate has
			/// reversed them; stays null if decoding failed before that.
			/// </summary>
			public byte[] Serie;
			public TSubject Issuer = new TSubject();
			public TSubject Subject = new TSubject();
			public byte[] IssuerBin;
			public byte[] SubjectBin;
			public byte[] PublicKey;
			public byte[] Certificate;
			public byte[] HashCertificate;
			public string HexSerie		= "";
			/// <summary>
			/// Begin and End default to the time the object is created, so after a failed decode
			/// they do not reflect the certificate.
			/// </summary>
			public DateTime Begin		= DateTime.Now;
			public string StrBegin		= "";
			public DateTime End			= DateTime.Now;
			public string StrEnd		= "";
			public string Base64Certificate		= "";
			public string Digest				= "";
			/// <summary>
			/// 1 for MD5 with RSA, 2 for SHA-1 with RSA, 3 for SHA-256 with RSA, 0 for other
			/// algorithms or when not decoded.
			/// </summary>
			public int kSing;
			public string PemCertificate = "";
			public string SubjectDigest = "";
			public string IssuerDigest = "";
			public CertificateProperties() {}
		}
		#endregion
	}
}
