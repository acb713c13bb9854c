/*
 * Builds DER-encoded OCSP requests about one certificate serial under a given authority, sends
 * them to a responder and turns the reply into a TOcspState. GetCertId and GetExtensions build the
 * two parts of a request, and RequestOCSP joins them. Each RequestStateCertificate overload posts
 * those bytes, raw over TCP or through HttpWebRequest, then reads back the DER reply.
 * DecodeResponse walks the reply with TDer, checks the signature, checks that the responder is the
 * authority or one it issued, compares the answered certificate id with the requested one, and
 * reads the status. The digest kind used to build a request must also be used to rebuild certId
 * for that comparison.
 */
using System;
using System.IO;
using System.Text;
using System.Net;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;

namespace TFielLib
{
/// <summary>
/// Holds no fields, and each call creates its own TDer, so instances keep no state between
/// requests. The only shared state is the process-wide ServicePointManager settings that one
/// overload changes.
/// </summary>
public class TOcsp
{
	/// <summary>
	/// Maps kindDigest 1, 2 and 3 to MD5, SHA-1 and SHA-256. Any other value returns null, and
	/// GetCertId passes that null on.
	/// </summary>
	private byte[] DigestBuffer (byte[] buffer, byte kindDigest)
	{
		if(kindDigest == 1)
		{
			MD5CryptoServiceProvider md5 = new MD5CryptoServiceProvider();
			return md5.ComputeHash(buffer);
		}
		else if(kindDigest == 2)
		{
			SHA1CryptoServiceProvider sha1 = new SHA1CryptoServiceProvider();
			return sha1.ComputeHash(buffer);
		}
		else if(kindDigest == 3)
		{
			SHA256Managed sha256 = new SHA256Managed();
			return sha256.ComputeHash(buffer);
		}
			
		return null;
	}

	/// <summary>
	/// bufferCert must be the authority's certificate, because its subject name and public key are
	/// what get hashed, while serie is the serial of the certificate being asked about. The fields
	/// are algorithm block, name hash, key hash and serial, wrapped three times under tag 48.
	/// DecodeResponse relies on exactly three wrappings when it unpeels certId.
	/// </summary>
	private byte[] GetCertId(byte[] bufferCert, byte[] serie, byte kindDigest)
	{
		byte[] oidMd5 = {48, 12, 6, 8, 42, 134, 72, 134, 247, 13, 2, 5, 5, 0};
		byte[] oidSha1 = {48, 9, 6, 5, 43, 14, 3, 2, 26, 5, 0}; 
		byte[] oidSha256 = {48, 13, 6, 9, 96, 134, 72, 1, 101, 3, 4, 2, 1, 5, 0};
		byte[] oidDigest = null;

		// kindDigest follows DigestBuffer's numbering, so the algorithm block names the same
		// digest that hashes the name and the key.
		if(kindDigest == 1)
		{
			oidDigest = oidMd5;
		}
		else if(kindDigest == 2)
		{
			oidDigest = oidSha1;
		}
		else if(kindDigest == 3)
		{
			oidDigest = oidSha256;
		}
		
		TDer der = new TDer();

		X509Certificate2 cert = new X509Certificate2(bufferCert); 

		// The authority's subject name is hashed because it is the issuer name of the certificate
		// being checked.
		byte[] issuerName = DigestBuffer(cert.SubjectName.RawData, kindDigest);
		issuerName = der.EncodeItem(4, 0, issuerName);

		// Only the key value bytes are hashed, not the algorithm wrapper around them.
		byte[] issuerKey = DigestBuffer(cert.PublicKey.EncodedKeyValue.RawData, kindDigest);
		issuerKey = der.EncodeItem(4, 0, issuerKey);

		// serie becomes the integer content exactly as given, so it must already be in the
		// big-endian order GetSerieCertificate returns.
		byte[] serieCert = der.EncodeItem(2, 0, serie);

		byte[] extCertId = der.UnionBlocks(oidDigest, issuerName);
		extCertId = der.UnionBlocks(extCertId, issuerKey);
		extCertId = der.UnionBlocks(extCertId, serieCert);
		extCertId = der.EncodeItem(48, 0, extCertId);
		extCertId = der.EncodeItem(48, 0, extCertId);
	
		return der.EncodeItem(48, 0, extCertId);
	}
	
	/// <summary>
	/// Hashes the bytes of nowSeconds with MD5 (kind 1) and wraps the 16-byte digest twice under
	/// tag 4. It then pairs the digest with extArchivOid and wraps the pair twice under tag 48 and
	/// once under tag 162. Only the digest is sent, so the input number itself never appears in the
	/// request.
	/// </summary>
	private byte[] GetExtensions (int nowSeconds)
	{
		TDer der = new TDer();
		byte[] extArchivOid = {6, 9, 43, 6, 1, 5, 5, 7, 48, 1, 2};

		byte[] now = der.LongToBytes(nowSeconds);
		
		byte[] dateNow = DigestBuffer(now, 1);
		dateNow = der.EncodeItem(4, 0, dateNow);
		dateNow = der.EncodeItem(4, 0, dateNow);
		
		byte[] extArchiv = der.UnionBlocks(extArchivOid, dateNow);
		extArchiv = der.EncodeItem(48, 0, extArchiv);
		extArchiv = der.EncodeItem(48, 0, extArchiv);
		
		return der.EncodeItem(162, 0, extArchiv);
	}

	/// <summary>
	/// Joins the certificate entry and the extensions and wraps the pair twice under tag 48. This
	/// overload always hashes with kind 2, the kind the first two RequestStateCertificate overloads
	/// also use when they rebuild certId.
	/// </summary>
	public byte[] RequestOCSP (byte[] authorityCertificates, byte[] serie, int now)
	{
		byte[] bufferId = GetCertId(authorityCertificates, serie, 2);
		byte[] bufferExtensions = GetExtensions(now);

		TDer der = new TDer();
		byte[] ocsp = der.UnionBlocks(bufferId, bufferExtensions);
		ocsp = der.EncodeItem(48, 0, ocsp);
		
		return der.EncodeItem(48, 0, ocsp);
	}
	
	/// <summary>
	/// Works like the overload above, but the caller chooses the digest kind and must pass the same
	/// kind to GetCertId when the reply is checked.
	/// </summary>
	public byte[] RequestOCSP (byte[] authorityCertificates, byte[] serie, int now, byte kindDigest)
	{
		byte[] bufferId = GetCertId(authorityCertificates, serie, kindDigest);
		byte[] bufferExtensions = GetExtensions(now);

		TDer der = new TDer();
		byte[] ocsp = der.UnionBlocks(bufferId, bufferExtensions);
		ocsp = der.EncodeItem(48, 0, ocsp);
		
		return der.EncodeItem(48, 0, ocsp);
	}

	/// <summary>
	/// State 0 with the default description means the certificate was answered as good. Negative
	/// values mark what went wrong or the status found: -129 revoked, -130 unknown, -1 signature or
	/// responder problems, and -35 to -38 input, transport or format problems.
	/// </summary>
	public class TOcspState
	{
		/// <summary>
		/// DecodeResponse sets this on entry, but its early-return error states leave it null, so
		/// the RequestStateCertificate overloads set it again after decoding.
		/// </summary>
		public byte[] Response;
		public int State;
		public string Descrip = "";
		/// <summary>
		/// DateProcess holds the decoded produced time when decoding works, otherwise the whole
		/// undecoded element.
		/// </summary>
		public byte[] DateProcess;
		public byte[] DateRevocate;
		public byte[] Certificate;

		public TOcspState()
		{
			State = 0;
			Descrip = "Satisfactorio";
		}
		
		public TOcspState(int state, string descrip)
		{
			State = state;
			Descrip = descrip;
		}
	}
	
	// Given the authority and the id of the certificate asked for, the response must be signed by
	// the authority or by a responder it issued for OCSP signing, and must answer for that certificate.
	public TOcspState DecodeResponse (byte[] response, byte[] authorityCertificate = null, byte[] certId = null)
	{
		// The default state is the good result. Each check below either returns a new error state
		// or leaves this one to be filled in.
		TOcspState state = new TOcspState();
		state.Response = response;

		byte[] sha1Obj = {6, 9, 43, 6, 1, 5, 5, 7, 48, 1, 1};
		TDer der = new TDer();

		// Only the first byte is tested here; a null or empty array throws instead of returning an
		// error state.
		if(response[0] != 48)
		{
			return new TOcspState(-133, "No tiene el formato necesario");
		}

		response = der.DecodeItem(response);

		// Version
		byte[] blockInt = null;
		der.Separate2Block(response, out blockInt, out response);

		// The first element must be exactly three bytes with a zero value byte, as in tag, length
		// 1, value 0. Any other version number is rejected with -133.
		if(blockInt.Length != 3)
		{
			return new TOcspState(-133, "Ver no soportada |1| Ocsp");
		}
		
		if(blockInt[2] != 0x00)
		{
			return new TOcspState(-133, "Ver no soportada |2| Ocsp");
		}

		// Two steps inward reach the response type identifier, which must equal sha1Obj byte for
		// byte or the state is -4.
		response = der.DecodeItem(response);
		response = der.DecodeItem(response);

		byte[] objOid = null;
		der.Separate2Block(response, out objOid, out response);

		if(!der.CompareArray(objOid, sha1Obj))
		{
			return new TOcspState(-4, "Oid no soportado");
		}

		// Two more steps reach the signed part: blockName is the signed data, blockEntero the
		// algorithm element, which is not consulted, and blockOctSeq the signature.
		response = der.DecodeItem(response);
		response = der.DecodeItem(response);
		
		byte[] blockName = null;

		der.Separate2Block(response, out blockName, out response);
		byte[] blockEntero = null;
		der.Separate2Block(response, out blockEntero, out response);
		byte[] blockOctSeq = null;
		der.Separate2Block(response, out blockOctSeq, out response);

		// The rest holds the certificate list, and the first certificate in it is taken as the
		// responder's.
		response = der.DecodeItem(response);
		byte[] cert = der.DecodeItem(response);

		blockOctSeq = der.DecodeItem(blockOctSeq);
		
		// The first content byte of a bit string counts unused bits, so it is dropped: 257 content
		// bytes give a 256-byte signature.
		byte[] firmBits = new byte[blockOctSeq.Length - 1];
		Array.Copy(blockOctSeq, 1, firmBits, 0, firmBits.Length);
		
		TPkcs1 pkcs1 = new TPkcs1();
		// A result of 0 counts as a valid signature. SHA-1 is tried first and SHA-256 only when
		// that fails, so either signing digest is accepted.
		int res = pkcs1.Verify(cert, blockName, firmBits, 
                                       TPkcs1.TDigest.Sha1);
		
		if(res != 0)
		{
			res = pkcs1.Verify(cert, blockName, firmBits, 
                                           TPkcs1.TDigest.Sha256);
		}
		
		if(res != 0)
		{
			return new TOcspState(-1, "Firma no verificada con el certificado");
		}

		// With no authority given, any certificate that verifies the signature is accepted.
		// Otherwise the responder must equal the authority byte for byte or pass IssuedResponder.
		if(authorityCertificate != null && !der.CompareArray(cert, authorityCertificate) && !IssuedResponder(cert, authorityCertificate))
		{
			return new TOcspState(-1, "Respondedor no emitido por la autoridad");
		}

		// Inside the signed data the first element is skipped, and the second one is the produced
		// time.
		blockName = der.DecodeItem(blockName);

		byte[] blockCert = null;
		der.Separate2Block(blockName, out blockCert, out blockName);
		
		der.Separate2Block(blockName, out state.DateProcess, out blockName);

		// If the time element cannot be decoded, the exception is swallowed and DateProcess keeps
		// the undecoded element.
		try
		{
			state.DateProcess = der.DecodeItem(state.DateProcess);			
		}
		catch
		{}

		try
		{
			state.Certificate = cert;
		}
		catch
		{}

		byte[] blockResp = null;
		der.Separate2Block(blockName, out blockResp, out blockName);

		// Two steps inward reach the first single response; any further responses in the list are
		// not read.
		blockResp = der.DecodeItem(blockResp);
		blockResp = der.DecodeItem(blockResp);

		byte[] identifResp = null;
		der.Separate2Block(blockResp, out identifResp, out blockResp);

		// certId from GetCertId has three wrappings, so three DecodeItem calls reach its fields.
		// The algorithm block is split off on both sides, and only name hash, key hash and serial
		// are compared. A reply whose hashes use another algorithm therefore gets -38.
		if(certId != null)
		{
			byte[] hashAlg = null;
			byte[] asked = null;
			der.Separate2Block(der.DecodeItem(der.DecodeItem(der.DecodeItem(certId))), out hashAlg, out asked);
			der.Separate2Block(der.DecodeItem(identifResp), out hashAlg, out identifResp);
			if(!der.CompareArray(identifResp, asked))
			{
				return new TOcspState(-38, "La respuesta Ocsp no es del certificado solicitado");
			}
		}

		byte[] stateResp = null;
		der.Separate2Block(blockResp, out stateResp, out blockResp);
		
		// A status block starting with 0x80 leaves the good result. Any other block is read
		// further: a decodable time inside it gives revoked (-129) with DateRevocate set, and a
		// decoding exception gives unknown (-130).
		if(stateResp[0] != 0x80)
		{
			stateResp = der.DecodeItem(stateResp);

			try
			{
				state.DateRevocate = der.DecodeItem(stateResp);
			}
			catch
			{
				state.Descrip = "Estado desconocido del certificado";
				state.State = -130;
				return state;
			}
			
			state.Descrip = "Certificado revocado";
			state.State = -129;

			return state;
		}

		return state;
	}

	/// <summary>
	/// A responder qualifies only if ValidateX509Integrity against the authority returns 0 and its
	/// extended key usage list contains the OCSP signing purpose. A certificate without that
	/// extension is refused.
	/// </summary>
	private bool IssuedResponder(byte[] responder, byte[] authorityCertificate)
	{
		if(new TX509().ValidateX509Integrity(responder, authorityCertificate) != 0)
		{
			return false;
		}
		foreach(X509Extension extension in new X509Certificate2(responder).Extensions)
		{
			X509EnhancedKeyUsageExtension usage = extension as X509EnhancedKeyUsageExtension;
			if(usage != null && usage.EnhancedKeyUsages["1.3.6.1.5.5.7.3.9"] != null)
			{
				return true;
			}
		}
		return false;
	}

	// A fresh value for each request, so that no two requests carry the same nonce.
	private static int NewNonce()
	{
		byte[] value = new byte[4];
		new RNGCryptoServiceProvider().GetBytes(value);
		// Masking the sign bit keeps the value between 0 and 2147483647; for example, a random -5
		// becomes 2147483643.
		return BitConverter.ToInt32(value, 0) & 0x7FFFFFFF;
	}
	
	/// <summary>
	/// Splits a URL into path, host and port, and records whether the host is four dot-separated
	/// integers, so the raw-socket overload can connect without a DNS lookup.
	/// </summary>
	private class TPropertiesIp
	{
		private string url = "";

		public bool numeric = false;
		public string Service = "";
		public string Ip = "";
		public int Port = 80;

		public TPropertiesIp (string url)
		{
			this.url = url;
		}

		public void GetProperties()
		{
			int indSlash = url.IndexOf("//");;

			if(indSlash >= 0)
			{
				url = url.Substring(indSlash + 2);
			}

			indSlash = url.IndexOf(@"/");

			// A slash at index 0 counts as absent, so there is no path and the whole remainder is
			// the host.
			Service = indSlash > 0 ? url.Substring(indSlash) : "";

			Ip = indSlash > 0 ? url.Substring(0, indSlash) : url;
			
			indSlash = Ip.IndexOf(":");

			Port = indSlash > 0 ? System.Int32.Parse(Ip.Substring(indSlash + 1)) : 80;

			Ip = indSlash < 0 ? Ip : Ip.Substring(0, indSlash);
			
			string[] partsIp = Ip.Split('.');

			// numeric becomes true only with exactly four parts that each parse as an Int32.
			if(partsIp.Length != 4)
			{
				return;
			}

			try
			{
				System.Int32.Parse(partsIp[0]);
			}
			catch
			{
				return;
			}
			
			try
			{
				System.Int32.Parse(partsIp[1]);
			}
			catch
			{
				return;
			}

			try
			{
				System.Int32.Parse(partsIp[2]);
			}
			catch
			{
				return;
			}
			
			try
			{
				System.Int32.Parse(partsIp[3]);
			}
			catch
			{
				return;
			}

			numeric = true;
		}
	}

	/// <summary>
	/// Posts the request over a plain TCP connection with a hand-built HTTP/1.0 header, reads until
	/// the server stops sending, strips the header and decodes the body. now goes straight into the
	/// extensions, so the caller picks the nonce input.
	/// </summary>
	public TOcspState RequestStateCertificate (string url, byte[] serie, 
                                                   byte[] authorityCertificate, int now)
	{
		TPropertiesIp properties = new TPropertiesIp(url);

		try
		{
			properties.GetProperties();
		}
		catch
		{
			return new TOcspState(-37, "Error en la Ip");
		}

		byte[] request = RequestOCSP(authorityCertificate, serie, now);
		
		if(request == null)
		{
			return new TOcspState(-35, 
                                              "Certificado autoridad o serie erroneos");
		}
		
		TDer der = new TDer();

		string headRequest = String.Format(
"POST {0} HTTP/1.0\r\nContent-Type: application/ocsp-request\r\nContent-Length: {1}\r\n\r\n",
			properties.Service, request.Length);

		request = der.UnionBlocks(Encoding.ASCII.GetBytes(headRequest), request);

		int lenRead = 0;
		byte[] bufferRespond = new byte[9000];

		try
		{
			Socket socket = null;

			// Numeric hosts are connected to directly; names are resolved, and the first address
			// returned is used.
			if(properties.numeric)
			{
				TcpClient tcp = new TcpClient();
				tcp.Connect(properties.Ip, properties.Port);
				socket = tcp.Client;
			}
			else
			{
				IPHostEntry ipCabecera = Dns.GetHostEntry(properties.Ip);				
					
				IPEndPoint ipDestino = 
					new IPEndPoint(ipCabecera.AddressList[0], properties.Port);

				socket = new Socket(ipDestino.AddressFamily, 
                                    SocketType.Stream,
                                    ProtocolType.Tcp);	

				socket.Connect(ipDestino);

			}

			if(socket.Connected)
			{
				socket.Send(request);
			
				// Data arrives 500 bytes at a time until Receive returns 0 or throws. Header and
				// body together must fit the 9000-byte buffer; if Array.Copy throws, the loop ends
				// with what was already read.
				try
				{
					byte[] buffRecv = new byte[500];
					while(true)
					{
						int lenBuff = socket.Receive(buffRecv, buffRecv.Length, 
                                                             SocketFlags.None);
						
						if(lenBuff <= 0)
						{
							break;
						}
						
						Array.Copy(buffRecv, 0, bufferRespond, lenRead, lenBuff);
						lenRead += lenBuff;
					}
				}
				catch
				{}
				socket.Close();			
			}	
		}
		catch
		{}

		// Exceptions above are swallowed, so a failed connection shows up only as too little data.
		// 100 bytes or fewer is treated as no usable reply.
		if(lenRead <= 100)
		{
			return new TOcspState(-36, 
                                              "Error en conectar al servicio OCSP");
		}

		headRequest = Encoding.ASCII.GetString(bufferRespond);

		// The body starts after the first blank line. For example, 1200 bytes read with the blank
		// line at index 180 give a 1200 - 180 - 4 = 1016 byte body starting at 184.
		int ind = headRequest.IndexOf("\r\n\r\n");

		byte[] ocspRespond = new byte[lenRead - ind - 4];

		Array.Copy(bufferRespond, ind+4, ocspRespond, 0, ocspRespond.Length);
		
		// certId is rebuilt with digest kind 2 to match the request built above.
		TOcspState state = DecodeResponse(ocspRespond, authorityCertificate, GetCertId(authorityCertificate, serie, 2));
		state.Response = ocspRespond;

		return state;

	}
	
	
		
	/// <summary>
	/// Uses HttpWebRequest with a random nonce. Any exception after this point is logged through
	/// SaveLog and turns into the -37 state created first.
	/// </summary>
	public TOcspState RequestStateCertificate (string url, byte[] serie, 
                                                   byte[] authorityCertificate)
	{
		TOcspState state = new TOcspState(-37, 
                             "Se ha producido una excepcion en la respuesta OCSP");

		try
		{
			// The parsed properties only serve to reject malformed URLs; the request itself goes
			// to url as given.
			TPropertiesIp properties = new TPropertiesIp(url);
			try
			{
				properties.GetProperties();
			}
			catch
			{
				return new TOcspState(-37, "Error en la Ip del Ocsp: "+
                                                                     url);
			}

			byte[] request = RequestOCSP(authorityCertificate, serie, NewNonce());
		
			if(request == null)
			{
				return new TOcspState(-35, 
                                                   "Certificado autoridad o serie errores ocsp");
			}
		
			HttpWebRequest srv = null;
	
			try
			{
				srv = (HttpWebRequest)WebRequest.Create(url);
				// The timeout is in milliseconds, so 3600000 allows one hour.
				srv.Timeout = 3600000;
				srv.Method = "POST";
				srv.ContentType = "application/ocsp-request";
				srv.ContentLength = request.Length;
				srv.AllowAutoRedirect = false;
						
				Stream stream = srv.GetRequestStream ();
				stream.Write (request, 0, request.Length);
				stream.Close();
				SaveLog("ya se mando la peticion");
			}
			catch(Exception ex)
			{
				SaveLog("URL: "+url+" ::  "+ex.Message);
				return new TOcspState(-36, 
                                                      "Error en conectar al servicio OCSP");
			}

			// Waits a fixed two seconds before asking for the response.
			System.Threading.Thread.Sleep(2000);
			SaveLog("en espera de respuesta");
			HttpWebResponse httpResp = (HttpWebResponse)srv.GetResponse ();
			if(httpResp.StatusCode != HttpStatusCode.OK)
			{
				return new TOcspState(-36, 
                                                      "Error en conectar al servicio OCSP");
			}

			SaveLog("ya se espera respuest");

			Stream responseStrm = httpResp.GetResponseStream ();

			// The body is read as one DER element: first the byte 48, then a length.
			byte resp = (byte)responseStrm.ReadByte();
			if(resp != 48)
			{
				return new TOcspState(-38, 
                                      "Error en la respuesta Ocsp");
			}
			
			SaveLog("espero valor de tamano");

			// A short-form length is the byte itself. Above 128, the low bits count the length
			// bytes that follow: 0x82 0x01 0x2C means two bytes and a length of 300.
			int len = (byte)responseStrm.ReadByte();
			if(len > 128)
			{
				int lenBytes = len - 128;
				len = 0;
				for(int inx = 0; inx < lenBytes; inx++)
				{
					byte tmp = (byte)responseStrm.ReadByte();
					len = ((len << 8) | tmp);
				}
			}
		
			SaveLog("rescato tamano: "+len);
		
			byte[] response = new byte[len];
			for(int inx = 0; inx < response.Length; inx++)
			{
				response[inx] = (byte)responseStrm.ReadByte();
			}

			responseStrm.Close();
			httpResp.Close();
			SaveLog("Ya se tiene el tamano");
			
			TDer der = new TDer();
			// The tag and length were already consumed, so EncodeItem wraps the content again
			// under tag 48 and DecodeResponse receives a whole element.
			response = der.EncodeItem(48, 0, response);
			SaveLog("ya se decodifico");

			TOcspState ocspState = DecodeResponse(response, authorityCertificate, GetCertId(authorityCertificate, serie, 2));
			ocspState.Response = response;
			SaveLog("Se ha decodificado: "+ocspState.State+" :: "+ocspState.Descrip);
			state = ocspState;
		}
		catch(Exception exp)
		{
			SaveLog("salida: "+exp.Message);
			return state;
		}

		return state;

	}
	
	
	/// <summary>
	/// Follows the same HTTP flow with a caller-supplied nonce input and digest kind, without
	/// logging or the fixed wait. GetResponse and the reads are outside any try, so their
	/// exceptions reach the caller.
	/// </summary>
	public TOcspState RequestStateCertificate (string url, byte[] serie, 
                                     byte[] authorityCertificate, int now, byte kindDigest)
	{
		TPropertiesIp properties = new TPropertiesIp(url);

		try
		{
			properties.GetProperties();
		}
		catch
		{
			return new TOcspState(-37, 
                                              "Se ha producido una excepcion en la respuesta OCSP");
		}

		byte[] request = RequestOCSP(authorityCertificate, serie, now, kindDigest);
		
		if(request == null)
		{
			return new TOcspState(-35, 
                                              "Certificado autoridad o invalido serie");
		}
		
		HttpWebRequest srv = null;

		try
		{
			srv = (HttpWebRequest)WebRequest.Create(url);
			srv.Method = "POST";
			srv.ContentType = "application/ocsp-request";
			srv.ContentLength = request.Length;
			srv.AllowAutoRedirect = false;
						
			Stream stream = srv.GetRequestStream ();
			stream.Write (request, 0, request.Length);
			stream.Close();
		}
		catch
		{
			return new TOcspState(-36,
                                              "Error en conectar al servicio");
		}
		
		HttpWebResponse httpResp = (HttpWebResponse)srv.GetResponse ();
		if(httpResp.StatusCode != HttpStatusCode.OK)
		{
			return new TOcspState(-36, 
                                              "Error en conectar al servicio OCSP");
		}

		Stream responseStrm = httpResp.GetResponseStream ();

		byte resp = (byte)responseStrm.ReadByte();
		if(resp != 48)
		{
			return new TOcspState(-38, 
                                              "Error en la respuesta Ocsp");
		}

		int len = (byte)responseStrm.ReadByte();
		if(len > 128)
		{
			int lenBytes = len - 128;
			len = 0;
			for(int inx = 0; inx < lenBytes; inx++)
			{
				byte tmp = (byte)responseStrm.ReadByte();
				len = ((len << 8) | tmp);
			}
		}
		
		byte[] response = new byte[len];
		for(int inx = 0; inx < response.Length; inx++)
		{
			response[inx] = (byte)responseStrm.ReadByte();
		}

		responseStrm.Close();
		httpResp.Close();
		
		TDer der = new TDer();
		response = der.EncodeItem(48, 0, response);

		TOcspState state = DecodeResponse(response, authorityCertificate, GetCertId(authorityCertificate, serie, kindDigest));
		state.Response = response;

		return state;

	}
	

	/// <summary>
	/// Uses a random nonce and a caller-chosen digest kind. Before posting, it replaces
	/// process-wide ServicePointManager settings, including the server certificate callback, and
	/// these then apply to every later HTTPS request in the process.
	/// </summary>
	public TOcspState RequestStateCertificate (string url, byte[] serie, 
                                     byte[] authorityCertificate, byte kindDigest)
	{
		TPropertiesIp properties = new TPropertiesIp(url);

		try
		{
			properties.GetProperties();
		}
		catch
		{
			return new TOcspState(-37, 
                                              "Se ha producido una excepcion en la respuesta OCSP");
		}

		byte[] request = RequestOCSP(authorityCertificate, serie, NewNonce(), kindDigest);
		
		if(request == null)
		{
			return new TOcspState(-35, 
                                              "Certificado autoridad o invalido serie");
		}
		
		HttpWebRequest srv = null;

		try
		{

			// OnValidateCertificate accepts a server certificate only when the platform reports no
			// policy errors.
			ServicePointManager.ServerCertificateValidationCallback = 
				new System.Net.Security.RemoteCertificateValidationCallback(
				this.OnValidateCertificate);

			ServicePointManager.Expect100Continue      = true;
			ServicePointManager.DefaultConnectionLimit = 9999;
			ServicePointManager.SecurityProtocol = SecurityProtocolType.Tls | SecurityProtocolType.Tls11 | SecurityProtocolType.Tls12;		
						
			srv = (HttpWebRequest)WebRequest.Create(url);
			srv.Method = "POST";
			srv.ContentType = "application/ocsp-request";
			srv.ContentLength = request.Length;
			srv.AllowAutoRedirect = false;
						
			Stream stream = srv.GetRequestStream ();
			stream.Write (request, 0, request.Length);
			stream.Close();
		}
		catch(Exception exe)
		{
			exe.ToString();
			return new TOcspState(-36, 
                                              "Error en conectar al servicio");
		}
		
		HttpWebResponse httpResp = (HttpWebResponse)srv.GetResponse ();
		if(httpResp.StatusCode != HttpStatusCode.OK)
		{
			return new TOcspState(-36,
                                              "Error en conectar al servicio");
		}

		Stream responseStrm = httpResp.GetResponseStream ();

		byte resp = (byte)responseStrm.ReadByte();
		if(resp != 48)
		{
			return new TOcspState(-38,
                                              "Error en la respuesta Ocsp");
		}

		int len = (byte)responseStrm.ReadByte();
		if(len > 128)
		{
			int lenBytes = len - 128;
			len = 0;
			for(int inx = 0; inx < lenBytes; inx++)
			{
				byte tmp = (byte)responseStrm.ReadByte();
				len = ((len << 8) | tmp);
			}
		}
		
		byte[] response = new byte[len];
		for(int inx = 0; inx < response.Length; inx++)
		{
			response[inx] = (byte)responseStrm.ReadByte();
		}

		responseStrm.Close();
		httpResp.Close();
		
		TDer der = new TDer();
		response = der.EncodeItem(48, 0, response);

		TOcspState state = DecodeResponse(response, authorityCertificate, GetCertId(authorityCertificate, serie, kindDigest));
		state.Response = response;

		return state;

	}

	/// <summary>
	/// Returns the responder URL from the extension whose OID equals oidAuthAccInf, and only its
	/// first access entry is examined. The result is an empty string when the extension is missing,
	/// when that entry does not carry oidOcsp, or when the location is not tagged 134.
	/// </summary>
	public string GetExtensionCertificate(byte[] certificate)
	{
		X509Certificate2 cert = new X509Certificate2(certificate); 
		
		string oidAuthAccInf = "1.3.6.1.5.5.7.1.1";

		byte[] content = null;
		for(int inx = 0; inx < cert.Extensions.Count; inx++)
		{
			if(oidAuthAccInf != cert.Extensions[inx].Oid.Value)
			{
				continue;
			}

			content = cert.Extensions[inx].RawData;
			break;
		}

		if(content == null)
		{
			return "";
		}
		
		TDer der = new TDer();
		
		content = der.DecodeItem(content);
		content = der.DecodeItem(content);

		byte[] oidResp = null;
		der.Separate2Block(content, out oidResp, out content);

		byte[] oidOcsp = {6, 8, 43, 6, 1, 5, 5, 7, 48, 1};
		string resp = "";

		if(der.CompareArray(oidResp, oidOcsp))
		{
			if(content[0] == 134)
			{	
				content = der.DecodeItem(content);
				resp = Encoding.ASCII.GetString(content);
			}	
		}
		
		return resp;

	}
	
	
	/// <summary>
	/// GetSerialNumber returns the serial least significant byte first, so reversing it gives the
	/// big-endian order GetCertId encodes.
	/// </summary>
	public byte[] GetSerieCertificate(byte[] certificate)
	{
		X509Certificate2 cert = new X509Certificate2(certificate); 

		byte[] ret = cert.GetSerialNumber();
		Array.Reverse(ret);
		return ret;
	}

	/// <summary>
	/// Appends one line to a fixed log file, opening and closing the file on each call. Any I/O
	/// failure is ignored, so logging never stops a request.
	/// </summary>
	private void SaveLog(string information)
	{
		try
		{
			StreamWriter txtFile = new StreamWriter(@"c:\log.log", true);
			txtFile.WriteLine(information);
			txtFile.Close();
		}
		catch
		{}
	}

	/// <summary>
	/// Returns true only when sslPolicyErrors is None, so it accepts exactly what the default
	/// checks accept.
	/// </summary>
	private bool OnValidateCertificate(object sender, 
                                           X509Certificate certificate,
                                           X509Chain chaing, 
                                           System.Net.Security.SslPolicyErrors 
                                               sslPolicyErrors) 
	{ 
		return sslPolicyErrors == System.Net.Security.SslPolicyErrors.None; 
	}
}
}
