/*
 * Holds the encoded identifiers and algorithm blocks used to assemble signed-data messages, along
 * with the helpers that build their parts. ComplementAddSign is the assembly step. It calls
 * SignerInfo to wrap the signer's issuer, serial, digest choice, authenticated attributes and
 * signature, and that call can fetch a time-stamp token through GetTimeStamping. It then sizes
 * every outer header in advance and writes the headers and body to a stream in order. Other
 * helpers build attributes, reshape OCSP and time-stamp replies, read DER-style headers from
 * files, and map TPkcs1.TDigest values to algorithm blocks.
 */
using System.Text;
using System.IO;
namespace TFielLib
{
	public partial class TPkcs7
	{
		/// <summary>
		/// An encoded INTEGER written at the start of the signed-data body.
		/// </summary>
		private byte[] Version = new byte[]{0x2,0x1,0x1};
		/// <summary>
		/// Each Ex variant holds the same identifier as its partner but without the leading 0x06
		/// and length byte. The Dig fields are complete algorithm sequences ending in 0x05,0x00.
		/// </summary>
		private byte[] SignedData = new byte[]{ 0x06,0x09,0x2A,0x86,0x48,0x86,0xF7,0x0D, 0x01,0x07,0x02};
		private byte[] SignedDataEx = new byte[]{ 0x2A,0x86,0x48,0x86,0xF7,0x0D, 0x01,0x07,0x02};
		private byte[] Data = new byte[]{ 0x06,0x09,0x2A,0x86,0x48,0x86,0xF7,0x0D, 0x01,0x07,0x01};
		private byte[] DataEx = new byte[]{ 0x2A,0x86,0x48,0x86,0xF7,0x0D, 0x01,0x07,0x01};
		private byte[] DigMd5 = new byte[]{0x30,0x0C,0x06,0x08,0x2A,0x86,0x48,0x86,0xF7,0x0D,0x02,0x05,0x05,0x00};
		private byte[] DigSha1 = new byte[]{ 0x30,0x09,0x06,0x05,0x2B,0x0e,0x03,0x02,0x1a,0x05,0x00};
		private byte[] DigSha256 = new byte[]{ 0x30,0x0d,0x06,0x09,0x60,0x86,0x48,0x01,0x65,0x03,0x04,0x02,0x01,0x05,0x00};
		private byte[] DigSha384 = new byte[]{ 0x30,0x0d,0x06,0x09,0x60,0x86,0x48,0x01,0x65,0x03,0x04,0x02,0x02,0x05,0x00};
		private byte[] DigSha512 = new byte[]{ 0x30,0x0d,0x06,0x09,0x60,0x86,0x48,0x01,0x65,0x03,0x04,0x02,0x03,0x05,0x00};
		private byte[] SigningTime = new byte[]{0x06,0x09,0x2A,0x86,0x48,0x86,0xF7,0x0D,0x01,0x09,0x05};
		private byte[] ContentType = new byte[]{0x06,0x09,0x2A,0x86,0x48,0x86,0xF7,0x0D,0x01,0x09,0x03};
		private byte[] MessageDigest = new byte[]{0x06,0x09,0x2A,0x86,0x48,0x86,0xF7,0x0D,0x01,0x09,0x04};
		private byte[] TimeStampingToken = new byte[]{0x06,0x0B,0x2A,0x86,0x48,0x86,0xF7,0x0D,0x01,0x09,0x10,0x02,0x0E};
		private byte[] IdEscTimeStamp = new byte[]{0x06,0x0B,0x2A,0x86,0x48,0x86,0xF7,0x0D,0x01,0x09,0x10,0x02,0x19};
		private byte[] TagOcsp = new byte[]{ 0x06,0x09,0x2B,0x06,0x01,0x05,0x05,0x07,0x30,0x01,0x01};
		/// <summary>
		/// Carries parts of an existing message that a new signature is added to. ComplementAddSign
		/// reads only SignerInfos, merging the new signer into that set.
		/// </summary>
		public class TPkcs7V3Descript
		{
			public int State = 0;
			public byte[] KindDigest;
			public byte[] Certificates;
			public byte[] Ocsps;
			public byte[] SignerInfos;
			public TPkcs7V3Descript(int state){
				this.State = state;
			}
			public TPkcs7V3Descript(int state,byte[] kindDigest){
				this.State = state;
				this.KindDigest = kindDigest;
			}
			public TPkcs7V3Descript(int state,byte[] kindDigest,byte[] certificates,byte[] signerInfos){
				this.State = state;
				this.KindDigest = kindDigest;
				this.Certificates = certificates;
				this.SignerInfos = signerInfos;
			}
			public TPkcs7V3Descript(int state,byte[] kindDigest,byte[] certificates,byte[] signerInfos,byte[] ocsps){
				this.State = state;
				this.KindDigest = kindDigest;
				this.Certificates = certificates;
				this.Ocsps = ocsps;
				this.SignerInfos = signerInfos;
			}
		}
		/// <summary>
		/// Returns null when SignerInfo fails, which happens when a requested time stamp cannot be
		/// obtained. Headers are sized by hand: each covers the length of everything written after
		/// it, so signedData2 includes signedData1 and pkcs7Full includes both. The write order
		/// below must match these sums exactly.
		/// </summary>
		private byte[] ComplementAddSign(byte[] authenticatedAttributes,byte[] sign,TPkcs1.TDigest digest,byte[] issuerBin,byte[] serie,byte[] certificates,byte[] ocsps,TPkcs7.TPkcs7V3Descript pkcs7V3Descript,TExtended extended){
			// With ocsps empty, the OCSP part adds zero bytes to both the lengths and the output.
			if(ocsps==null) ocsps = new byte[]{};
			TDer der = new TDer();
			// Changes the caller's array in place: its first byte, the outer tag, becomes 0xA0.
			authenticatedAttributes[0] = 0xA0;
			// The signature is wrapped as an OCTET STRING (0x04) before SignerInfo appends it.
			sign = der.EncodeItem(0x04,0x00,sign);
			byte[] signerInfo = this.SignerInfo(issuerBin,serie,digest,authenticatedAttributes,sign,extended);
			if(signerInfo==null) return null;
			// The new signer is appended after the existing signer entries, and the whole is
			// wrapped in a set (0x31).
			byte[] signerInfos = der.EncodeUnionBlocks(0x31,pkcs7V3Descript.SignerInfos,signerInfo);
			// The two-argument EncodeItem calls take a length and produce only headers; their
			// contents are written separately below. For example, dataType's header covers just
			// the Data identifier.
			byte[] dataType = der.EncodeItem(0x30,Data.Length);
			byte[] digest1 = der.EncodeItem(0x31,0,GetKindDigest(digest));
			int largeOcsp = ocsps==null? 0 : ocsps.Length;
			byte[] signedData1 = der.EncodeItem(0x30,Version.Length + digest1.Length + dataType.Length +Data.Length +certificates.Length + largeOcsp + signerInfos.Length);
			byte[] signedData2 = der.EncodeItem(0xA0,signedData1.Length + Version.Length+digest1.Length+dataType.Length+ Data.Length+certificates.Length + largeOcsp + signerInfos.Length);
			// For example, with signedData1 at 4 bytes and 1000 body bytes after it, signedData2
			// is sized 1004, and pkcs7Full covers SignedData, signedData2 and those 1004 bytes.
			byte[] pkcs7Full = der.EncodeItem(0x30,SignedData.Length+signedData2.Length+signedData1.Length+Version.Length+digest1.Length+dataType.Length+Data.Length+certificates.Length + largeOcsp + signerInfos.Length);
			MemoryStream memory = new MemoryStream();
			try
			{
				memory.Write(pkcs7Full,0,pkcs7Full.Length);
				memory.Write(SignedData,0,SignedData.Length);
				memory.Write(signedData2,0,signedData2.Length);
				memory.Write(signedData1,0,signedData1.Length);
				memory.Write(Version,0,Version.Length);
				memory.Write(digest1,0,digest1.Length);
				memory.Write(dataType,0,dataType.Length);
				memory.Write(Data,0,Data.Length);
				memory.Write(certificates,0,certificates.Length);
				if(ocsps!=null) memory.Write(ocsps,0,ocsps.Length);
				memory.Write(signerInfos,0,signerInfos.Length);

			}
			catch(System.Exception ex){ex.ToString();}
			return memory.ToArray();
		}
		/// <summary>
		/// Builds three attributes in this order: signing time, content type (always Data), and
		/// message digest. Each is a sequence of an identifier and a one-element set, and all three
		/// sit under context tag 0xA0.
		/// </summary>
		private byte[] AuthenticatedAttributes(string strDateTimeZ,byte[] messageDigest,string idData,string idSignedData){
			byte[] kinDataB = new byte[]{0x06,0x09,0x2A,0x86,0x48,0x86,0XF7,0x0D,0x01,0x09,0x03};
			byte[] messageDigestB = new byte[]{0x06,0x09,0x2A,0x86,0x48,0x86,0XF7,0x0D,0x01,0x09,0x04};
			byte[] signingTimeB = new byte[]{0x06,0x09,0x2A,0x86,0x48,0x86,0XF7,0x0D,0x01,0x09,0x05};
			TDer der = new TDer();
			// Encoded as UTCTime (0x17), so the text should have the yyMMddHHmmss plus Z form that
			// GetDateZ produces.
			byte[] signingTime  = Encoding.ASCII.GetBytes(strDateTimeZ);
			signingTime  = der.EncodeItem(0x17,0x00,signingTime);
			signingTime  = der.EncodeItem(0x31,0,signingTime);
			signingTime  = der.EncodeUnionBlocks(0x30,signingTimeB,signingTime);

			byte[] data  = der.EncodeItem(0x31,0,Data);
			data  = der.EncodeUnionBlocks(0x30,kinDataB,data);

			// The digest goes into an OCTET STRING inside its set.
			messageDigest  = der.EncodeItem(0x04,0x00,messageDigest);
			messageDigest  = der.EncodeItem(0x31,0,messageDigest);
			messageDigest  = der.EncodeUnionBlocks(0x30,messageDigestB,messageDigest);

			byte[] authenticatedAttributes  = der.UnionBlocks(signingTime,data);
			authenticatedAttributes = der.EncodeUnionBlocks(0xA0,authenticatedAttributes,messageDigest);
			return authenticatedAttributes;
		}
		/// <summary>
		/// Places messageDigest under context tag 0xA0, passing a null first block to
		/// EncodeUnionBlocks.
		/// </summary>
		private byte[] AuthenticatedAttributes(string strDateTimeZ,byte[] messageDigest){

			TDer der = new TDer();
			byte[] authenticatedAttributes  = null;
			authenticatedAttributes = der.EncodeUnionBlocks(0xA0,authenticatedAttributes,messageDigest);
			return authenticatedAttributes;
		}
		/// <summary>
		/// Joins, in order, the version, an issuer-and-serial sequence, the digest algorithm block,
		/// the authenticated attributes if present, the RSA key algorithm block, and then the
		/// signature, all in one sequence. No time stamp is added here.
		/// </summary>
		private byte[] SignerInfo(byte[] issuer,byte[] serie,TPkcs1.TDigest digest,byte[] authenticateAttributes,byte[] sign){
			byte[] version = new byte[]{0x02,0x01,0x01};
			byte[] kinKeyEx = new byte[]{0x30,0x0D,0x06,0x09,0x2A,0x86,0x48,0x86,0xF7,0x0D,0x01,0x01,0x01,0x05,0x00};
			TDer der = new TDer();
			// The serial is encoded as an INTEGER (0x02) and placed after the issuer in a
			// sequence.
			byte[] serieN = der.EncodeItem(0x02,0x00,serie);
			serieN = der.EncodeUnionBlocks(0x30,issuer,serieN);
			byte[] signerInfo = der.UnionBlocks(version,serieN);
			signerInfo = der.UnionBlocks(signerInfo,GetKindDigest(digest));
			if(authenticateAttributes!=null) signerInfo = der.UnionBlocks(signerInfo,authenticateAttributes);
			signerInfo = der.UnionBlocks(signerInfo,kinKeyEx);
			signerInfo = der.EncodeUnionBlocks(0x30,signerInfo,sign);
			return signerInfo;
		}
		/// <summary>
		/// Same layout as the overload above, but the attributes are always appended, and kinKeyEx
		/// matches TOids.RSAKeyEx. When extended.TsRequest is set, a time-stamp block derived from
		/// sign is appended last. Null is returned if that request fails or throws.
		/// </summary>
		private byte[] SignerInfo(byte[] issuer,byte[] serie,TPkcs1.TDigest digest,byte[] authenticateAttributes,byte[] sign,TExtended extended){
			byte[] version = new byte[]{0x02,0x01,0x01};
			byte[] kinKeyEx = new byte[]{48,0x0D,0x06,0x09,0x2A,0x86,0x48,0x86,0xF7,0x0D,0x01,0x01,0x01,0x05,0x00};
			TDer der = new TDer();
			byte[] serieN = der.EncodeItem(0x02,0x00,serie);
			serieN = der.EncodeUnionBlocks(0x30,issuer,serieN);
			byte[] signerInfo = der.UnionBlocks(version,serieN);
			signerInfo = der.UnionBlocks(signerInfo,GetKindDigest(digest));
			signerInfo = der.UnionBlocks(signerInfo,authenticateAttributes);
			signerInfo = der.UnionBlocks(signerInfo,kinKeyEx);
			signerInfo = der.UnionBlocks(signerInfo,sign);
			byte[] response = null;
			if(extended.TsRequest)
			{
				// If GetTimeStamping throws, err stays -10, so an exception counts as a failure.
				int err = -10;
				try
				{
					err = GetTimeStamping(sign,extended,ref response);
				}
				catch {}
				if(err!=0) return null;
			}
			// Without a time-stamp request, response is still null when it is passed here.
			signerInfo = der.UnionBlocks(signerInfo,response);
			signerInfo = der.EncodeItem(0x30,0x00,signerInfo);
			return signerInfo;
		}
		/// <summary>
		/// Hashes buffer with extended.TsDigest, despite the variable name sha1, and sends the hash
		/// to TsUrl. Mode 1 uses ConnectTSASecure, and any other value uses ConnectTSAAdv with user
		/// and password. A nonzero connection error is returned unchanged; on success, the reply is
		/// rebuilt as 0xA1 wrapping a sequence of TimeStampingToken and a set, and 0 is returned.
		/// </summary>
		private int GetTimeStamping(byte[] buffer,TExtended extended,ref byte[] response){
			if(!extended.TsRequest) {response = null;return 0;}
			TPkcs1 pkcs1 = new TPkcs1();
			byte[] sha1 = pkcs1.Digest(buffer,extended.TsDigest);
			TTimeStamping ts = new TTimeStamping();
			int err = -10;
			if(extended.Mode==1)
				err = ts.ConnectTSASecure(extended.TsUrl,sha1,ref response);
			else
				err = ts.ConnectTSAAdv(extended.TsUrl,sha1,extended.user,extended.password,ref response);
			if(err!=0) return err;
			byte[] seq1 = null;
			byte[] seq2 = null;
			TDer der = new TDer();
			response = der.DecodeItem(response);
			// seq1, the first block of the reply, is discarded; only what follows it is kept.
			der.Separate2Block(response,out seq1,out seq2);
			seq2 = der.EncodeItem(0x31,0x00,seq2);
			byte[] seq3 = der.EncodeUnionBlocks(0x30,TimeStampingToken,seq2);
			response = der.EncodeItem(0xA1,0x00,seq3);
			return 0;
		}
		/// <summary>
		/// Returns an empty array when OCSP is not requested, but null when the request throws or
		/// its state is nonzero. Callers must therefore handle both results.
		/// </summary>
		private byte[] GetOcspExt(byte[] serie,TExtended extended){
			byte[] response = new byte[]{};
			if(!extended.OcspRequest) return response;
			TOcsp ocsp = new TOcsp();
			TOcsp.TOcspState state = null;
			try
			{
				state = ocsp.RequestStateCertificate(extended.OcspUrl,serie,extended.OcspAc);
			}catch{}
			if(state==null) return null;
			if(state.State!=0) return null;
			byte[] oidocsp = null;
			TDer der = new TDer();
			// Drops the leading block (oidocsp), decodes twice, drops the next block (cert),
			// decodes the remainder, prefixes TagOcsp and wraps the result in 0xA1.
			response = der.DecodeItem(state.Response);
			der.Separate2Block(response,out oidocsp,out response);
			response = der.DecodeItem(response);
			response = der.DecodeItem(response);
			byte[] cert = null;
			der.Separate2Block(response,out cert,out response);
			response = der.DecodeItem(response);
			response = der.UnionBlocks(TagOcsp,response);
			response = der.EncodeItem(0xA1,0,response);
			return response;
		}
		/// <summary>
		/// Same reshaping as the overload above, for a response that was already obtained.
		/// </summary>
		private byte[] GetOcspExt(byte[] response){
			byte[] oidocsp = null;
			TDer der = new TDer();
			response = der.DecodeItem(response);
			der.Separate2Block(response,out oidocsp,out response);
			response = der.DecodeItem(response);
			response = der.DecodeItem(response);
			byte[] cert = null;
			der.Separate2Block(response,out cert,out response);
			response = der.DecodeItem(response);
			response = der.UnionBlocks(TagOcsp,response);
			response = der.EncodeItem(0xA1,0,response);
			return response;
		}
		/// <summary>
		/// Splits the decoded input into its first block and the rest. The rest goes into an octet
		/// string after the first block in a sequence, which is placed under 0xA0 and preceded by
		/// the version block in an outer sequence.
		/// </summary>
		public byte[] RebuiltOcsp(byte[] ocsp)
		{
			byte[] version= new byte[]{ 0x0A,0x01,0x00};
			byte[] ocspData = null;
			byte[] ocspData1 = null;
			TDer der = new TDer();
			ocsp = der.DecodeItem(ocsp);
			der.Separate2Block(ocsp,out ocspData,out ocspData1);
			ocspData1 = der.EncodeItem(0x04,0,ocspData1);
			ocspData1 = der.EncodeUnionBlocks(0x30,ocspData,ocspData1);
			ocspData1 = der.EncodeItem(0xA0,0,ocspData1);
			return der.EncodeUnionBlocks(0x30,version,ocspData1);
		}
		/// <summary>
		/// Keeps only the decoded second block of the first element's contents and puts it after
		/// the fixed asnOperation block in a new sequence. seqBase2Ts and encapContentType are
		/// discarded.
		/// </summary>
		public byte[] RebuiltTimeStamping(byte[] ts)
		{
			byte[] asnOperation = new byte[]{48,21,2,1,0,48,16,12,14,79,112,101,114,97,116,105,111,110,32,79,107,97,121};
			TDer der = new TDer();
			ts = der.DecodeItem(ts);
			byte[] seqBaseTs = null;
			byte[] seqBase2Ts = null;
			der.Separate2Block(ts,
				out seqBaseTs,out seqBase2Ts);
			byte[] encapContentType = null;
			byte[] contentSigned = null;

			seqBaseTs = der.DecodeItem(seqBaseTs);
			der.Separate2Block(seqBaseTs,out encapContentType,out contentSigned);
			contentSigned = der.DecodeItem(contentSigned);
			ts = der.EncodeUnionBlocks(0x30,asnOperation,contentSigned);

			return ts;
		}
		private class TItem
		{
			public int SizeBuffer;
			public byte Id;
		}
		/// <summary>
		/// Reads a tag byte and a length from the stream's current position. A length byte above
		/// 128 gives a count of length bytes: for example, 0x82 means two more bytes are read and
		/// passed to ByteToInt. Exactly 128 gives 0. Read errors are swallowed, leaving zeros in
		/// buffer.
		/// </summary>
		private TItem DecodeFileItem(FileStream fileStream){
			TItem itemFile = new TItem();
			byte[] buffer = new byte[20];
			try
			{
				fileStream.Read(buffer,0,2);
			}
			catch{}
			itemFile.Id = buffer[0];
			itemFile.SizeBuffer = buffer[1];
			if(itemFile.SizeBuffer > 128)
			{
				itemFile.SizeBuffer = itemFile.SizeBuffer - 128;
				try
				{
					fileStream.Read(buffer,0,itemFile.SizeBuffer);
				}catch{}
				TDer der = new TDer();
				try
				{
					itemFile.SizeBuffer = der.ByteToInt(buffer,0,itemFile.SizeBuffer);
				}
				catch{itemFile.SizeBuffer = 0;}
			}
			else if(itemFile.SizeBuffer == 128)
				itemFile.SizeBuffer = 0;
			// Lengths that are negative, or larger than what remains in a seekable stream, become
			// 0, so DecodeFileBuffer cannot allocate beyond the file.
			if(itemFile.SizeBuffer < 0 || (fileStream.CanSeek && itemFile.SizeBuffer > fileStream.Length - fileStream.Position))
				itemFile.SizeBuffer = 0;
			return itemFile;
		}
		/// <summary>
		/// Reads one item's header and then its content, which leaves the stream after that item. A
		/// zero length gives an empty array.
		/// </summary>
		private byte[] DecodeFileBuffer(FileStream fileStream){
			TItem itemFile = DecodeFileItem(fileStream);
			byte[] buffer = new byte[itemFile.SizeBuffer];
			try
			{
				fileStream.Read(buffer,0,itemFile.SizeBuffer);
			}
			catch{}
			return buffer;
		}

		public class TPkcs7Information
		{
			public byte[] Certificate;
			public byte[] OcspResponse;
			public byte[] Ocsp;
			public byte[] Seal;
			public byte[] TimeStamping;
			public byte[] Sign;
			public string DateTime = "";
			public string StrData = "";
			public string StrSign = "";
			public string StrDigest = "";
			public byte[] BinDateTime;
			public byte[] Digest;
			public byte[] AuthenticatedAttributes;
			public int State = 0;
			public TPkcs7Information(){
			}
		}
		/// <summary>
		/// Options for one signing call. TsRequest, TsUrl, TsDigest, Mode, user and password drive
		/// GetTimeStamping; OcspRequest, OcspUrl and OcspAc drive GetOcspExt.
		/// </summary>
		public class TExtended{
			public bool TsRequest = false;
			public string TsUrl = "";
			public TPkcs1.TDigest TsDigest = TPkcs1.TDigest.Sha1;
			public int Mode = 0;
			public string user = "";
			public string password = "";
			public byte[] OcspAc = null;
			public bool OcspRequest = false;
			public string OcspUrl = "";
			public TExtended(){}
		}
		/// <summary>
		/// Returns the current UTC time with a two-digit year plus Z, the text that
		/// AuthenticatedAttributes encodes as UTCTime.
		/// </summary>
		private string GetDateZ(){
			System.DateTime dateTimeZ = System.DateTime.Now;
			dateTimeZ = dateTimeZ.ToUniversalTime();
			string strDateTimeZ = dateTimeZ.ToString("yyMMddHHmmss")+"Z";
			return strDateTimeZ;
		}
		public TPkcs7(){
		}
		/// <summary>
		/// Sha2 and Sha256 both map to DigSha256. Any other value, including None, gives null.
		/// </summary>
		private byte[] GetKindDigest(TPkcs1.TDigest digest){
			byte[] kinDigest = null;
			if(digest==TPkcs1.TDigest.Md5)
				kinDigest = this.DigMd5;
			else if(digest==TPkcs1.TDigest.Sha1)
				kinDigest = this.DigSha1;
			else if(digest == TPkcs1.TDigest.Sha2)
				kinDigest =  this.DigSha256;
			else if(digest == TPkcs1.TDigest.Sha256)
				kinDigest =  this.DigSha256;
			else if(digest == TPkcs1.TDigest.Sha384)
				kinDigest =  this.DigSha384;
			else if(digest == TPkcs1.TDigest.Sha512)
				kinDigest =  this.DigSha512;
			return kinDigest;
		}
		/// <summary>
		/// Looks up the block by exact byte comparison. DigSha256 maps back to Sha2, so Sha256
		/// passed through GetKindDigest returns here as Sha2. An unknown block gives None.
		/// </summary>
		private TPkcs1.TDigest GetFormatDigest(byte[] digest){
			TDer der = new TDer();
			if(der.CompareArray(digest,this.DigMd5)) return TPkcs1.TDigest.Md5;
			else if(der.CompareArray(digest,this.DigSha1)) return TPkcs1.TDigest.Sha1;
			else if(der.CompareArray(digest,this.DigSha256)) return TPkcs1.TDigest.Sha2;
			else if(der.CompareArray(digest,this.DigSha384)) return TPkcs1.TDigest.Sha384;
			else if(der.CompareArray(digest,this.DigSha512)) return TPkcs1.TDigest.Sha512;
			return TPkcs1.TDigest.None;
		}
	}
}
