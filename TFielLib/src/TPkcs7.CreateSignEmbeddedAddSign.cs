using System;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.IO;

namespace TFielLib
{
	public partial class TPkcs7
	{
		/// <summary>
		/// Agrega una firma al Pkcs7
		/// </summary>
		/// <param name="bufferDocument">Datos a Firmar</param>
		/// <param name="pfx">Certificado PKCS#12</param>
		/// <param name="password">Contraseña de acceso al certificado</param>
		/// <param name="digest">Digest a utilizar: Valores posibles TPkcs1.TDigest.SHA1,TPkcs1.TDigest.SHA256,TPkcs1.TDigest.SHA512</param>
		/// <param name="data">Información sobre los datos firmados Formato:: "Description"</param>
		/// <param name="signedData">Información sobre la firma Formato:: "NameSigner,WillBeFound?,OfficeSigner,RappSigner,Place"</param>
		/// <param name="extended">Solicitar OCSPRESPONSE sobre el OCSPRESPONDER del Ceritificado firmado</param>
		/// <returns>Pkcs7 con la firma</returns>
		public byte[] CreateSign(byte[] bufferDocument,byte[] pfx,string password,TPkcs1.TDigest digest,
		                         string data, string signedData,Int32 x,TPkcs7.TExtended extended)
		{
			TPkcs1 objPkcs1 	= new TPkcs1();
			byte[] digestValue 		= objPkcs1.Digest(bufferDocument,digest);
			if(digestValue==null)
				return null;
			
			X509Certificate2 certificate = new X509Certificate2(pfx,password);
			if(certificate==null)
				return null;


			byte[] authenticatedAttributes = AuthenticatedAttributes(GetDateZ(),digestValue,data,signedData);
			authenticatedAttributes[0] = 0x31;

			byte[] signature = objPkcs1.Signature(certificate,authenticatedAttributes,digest);
			if(signature==null)
				return null;

			TX509 objTX509 							= new TX509();
			TX509.CertificateProperties 		objCertificateProperties= objTX509.DecodeCertificate(certificate.RawData);

			//Sube DER
			byte[] ocsp = GetOcspExt(objCertificateProperties.Serie,extended);
			if(ocsp==null)
				return null;
			
			TDer objTDer = new TDer();
			//Bajar DER

			byte[] certificates = objTDer.EncodeItem(0xa0,0x00,certificate.RawData);
			byte[] ocsps;
			if(ocsp.Length==0)	ocsps = null;
			else				ocsps = objTDer.EncodeItem(0xa1,0x00,ocsp);

			authenticatedAttributes[0] = 0xa0;
			signature = objTDer.EncodeItem(0x04,0x00,signature);	
			//				IssuerBin			cnSerie			Digest					AuthenticatedAttributes		Signature
			byte[] signerInfo;
			signerInfo = SignerInfo(	objCertificateProperties.IssuerBin,objCertificateProperties.Serie,digest,
			                        authenticatedAttributes,signature,extended);

			signerInfo = objTDer.EncodeItem(0x31,0x00,signerInfo);	//SignerInfos::SET

			//contentInfo....
			long dt = bufferDocument.Length;	//data length

			//OCTET STRING Overhead
			byte[] octet = objTDer.EncodeItem(0x04,dt);

			//[0] Overhead
			byte[] cs = objTDer.EncodeItem(0xa0,octet.Length+dt);	//Context Specific [0]

			//ContentInfo::SEQUENCE Overhead
			byte[] contentInfo = objTDer.EncodeItem(0x30, Data.Length + cs.Length + octet.Length + dt);

			//DigestAlgorithms::SET OVERHEAD
			byte[] digestAlgorithms = objTDer.EncodeItem(0x31,0x00,GetKindDigest(digest));

			int certLen = 0;
			if(ocsps!=null) certLen = ocsps.Length;
			
			//signedData SEQUENCE OVERHEAD
			byte[] signedSequence = objTDer.EncodeItem(0x30, Version.Length + digestAlgorithms.Length + contentInfo.Length +Data.Length + cs.Length + octet.Length + dt + certificates.Length  + certLen + signerInfo.Length);

			//Internal CONTEXT::0 OVERHEAD
			byte[] primerContext = objTDer.EncodeItem(0xa0,signedSequence.Length + Version.Length + digestAlgorithms.Length + contentInfo.Length +Data.Length + cs.Length + octet.Length + dt + certificates.Length + certLen + signerInfo.Length);
			byte[] outerSequence = objTDer.EncodeItem(0x30,this.SignedData.Length + primerContext.Length + signedSequence.Length   + Version.Length + digestAlgorithms.Length + contentInfo.Length +Data.Length + cs.Length + octet.Length + dt + certificates.Length + certLen + signerInfo.Length);

			//Creación del Pkcs7
			MemoryStream outputPkcs7	= new MemoryStream();
			try
			{
				outputPkcs7.Write(outerSequence,0,outerSequence.Length);
				outputPkcs7.Write(SignedData,0,SignedData.Length);
				outputPkcs7.Write(primerContext,0,primerContext.Length);
				outputPkcs7.Write(signedSequence,0,signedSequence.Length);
				outputPkcs7.Write(Version,0,Version.Length);	
				outputPkcs7.Write(digestAlgorithms,0,digestAlgorithms.Length);
				outputPkcs7.Write(contentInfo,0,contentInfo.Length);
				outputPkcs7.Write(Data,0,Data.Length);
				outputPkcs7.Write(cs,0,cs.Length);
				outputPkcs7.Write(octet,0,octet.Length);
				outputPkcs7.Write(bufferDocument,0,bufferDocument.Length);
				outputPkcs7.Write(certificates,0,certificates.Length);
				if(ocsps!=null)	outputPkcs7.Write(ocsps,0,ocsps.Length);
				outputPkcs7.Write(signerInfo,0,signerInfo.Length);	
			}
			catch(Exception e)
			{
				e.ToString();
			}

			return outputPkcs7.ToArray();
		}

		/// <summary>
		/// Agrega una firma al Pkcs7
		/// </summary>
		/// <param name="bufferDocument">Datos a Firmar</param>
		/// <param name="sign">Firma generada del documento</param>
		/// <param name="certificate">Certificado del firmante</param>
		/// <param name="digest">Digest a utilizar: Valores posibles TPkcs1.TDigest.SHA1,TPkcs1.TDigest.SHA256,TPkcs1.TDigest.SHA512</param>
		/// <returns>Pkcs7 con la firma</returns>
		public byte[] CreateSign(byte[] bufferDocument,byte[] sign,byte[] certificate,
		                  TPkcs1.TDigest digest)
		{

			TDer objTDer = new TDer();
			//Bajar DER
			byte[] certificates = objTDer.EncodeItem(0xa0,0x00,certificate);


			TX509 objTX509 				= new TX509();
			TX509.CertificateProperties 		objCertificateProperties= objTX509.DecodeCertificate(certificate);
			
			sign = objTDer.EncodeItem(0x04,0x00,sign);	
			//				IssuerBin			   cnSerie			 Digest		     Signature
			byte[] signerInfo;
			signerInfo = SignerInfo(objCertificateProperties.IssuerBin,objCertificateProperties.Serie,digest,
			                        null,sign);

			signerInfo = objTDer.EncodeItem(0x31,0x00,signerInfo);	//SignerInfos::SET

			//contentInfo....
			long dt = bufferDocument.Length;	//data length

			//OCTET STRING Overhead
			byte[] octet = objTDer.EncodeItem(0x04,dt);

			//[0] Overhead
			byte[] cs = objTDer.EncodeItem(0xa0,octet.Length+dt);	//Context Specific [0]

			//ContentInfo::SEQUENCE Overhead
			byte[] contentInfo = objTDer.EncodeItem(0x30, Data.Length + cs.Length + octet.Length + dt);

			//DigestAlgorithms::SET OVERHEAD
			byte[] digestAlgorithms = objTDer.EncodeItem(0x31,0x00,GetKindDigest(digest));

			//signedData SEQUENCE OVERHEAD
			byte[] signedData = objTDer.EncodeItem(0x30, Version.Length + digestAlgorithms.Length + contentInfo.Length +Data.Length + cs.Length + octet.Length + dt + certificates.Length  + signerInfo.Length);

			//Internal CONTEXT::0 OVERHEAD
			byte[] primerContext = objTDer.EncodeItem(0xa0,signedData.Length + Version.Length + digestAlgorithms.Length + contentInfo.Length +Data.Length + cs.Length + octet.Length + dt + certificates.Length + signerInfo.Length);
			byte[] outerSequence = objTDer.EncodeItem(0x30,this.SignedData.Length + primerContext.Length + signedData.Length   + Version.Length + digestAlgorithms.Length + contentInfo.Length +Data.Length + cs.Length + octet.Length + dt + certificates.Length + signerInfo.Length);

			//Creación del Pkcs7
			MemoryStream outputPkcs7	= new MemoryStream();
			try
			{
				outputPkcs7.Write(outerSequence,0,outerSequence.Length);
				outputPkcs7.Write(SignedData,0,SignedData.Length);
				outputPkcs7.Write(primerContext,0,primerContext.Length);
				outputPkcs7.Write(signedData,0,signedData.Length);
				outputPkcs7.Write(Version,0,Version.Length);	
				outputPkcs7.Write(digestAlgorithms,0,digestAlgorithms.Length);
				outputPkcs7.Write(contentInfo,0,contentInfo.Length);
				outputPkcs7.Write(Data,0,Data.Length);
				outputPkcs7.Write(cs,0,cs.Length);
				outputPkcs7.Write(octet,0,octet.Length);
				outputPkcs7.Write(bufferDocument,0,bufferDocument.Length);
				outputPkcs7.Write(certificates,0,certificates.Length);
				outputPkcs7.Write(signerInfo,0,signerInfo.Length);	
			}
			catch(Exception e)
			{
				e.ToString();
			}

			return outputPkcs7.ToArray();
		}

		/// <summary>
		/// Agrega una firma al Pkcs7
		/// </summary>
		/// <param name="bufferDocument">Datos a Firmar</param>
		/// <param name="sign">Firma generada del documento</param>
		/// <param name="certificate">Certificado del firmante</param>
		/// <param name="digest">Digest a utilizar: Valores posibles TPkcs1.TDigest.SHA1,TPkcs1.TDigest.SHA256,TPkcs1.TDigest.SHA512</param>
		/// <param name="error">Error ocurrido en la ejecución de la función</param>
		/// <returns>Pkcs7 con la firma</returns>
		public byte[] CreateSign(byte[] bufferDocument,byte[] sign,byte[] certificate,
		                         TPkcs1.TDigest digest, ref string error)
		{
			TDer objTDer = new TDer();
			//Bajar DER
			byte[] certificates = objTDer.EncodeItem(0xa0,0x00,certificate);


			TX509 objTX509 				= new TX509();
			TX509.CertificateProperties 		objCertificateProperties= objTX509.DecodeCertificate(certificate);
			
			sign = objTDer.EncodeItem(0x04,0x00,sign);	
			//				IssuerBin			   cnSerie			 Digest		     Signature
			byte[] signerInfo;
			signerInfo = SignerInfo(objCertificateProperties.IssuerBin,objCertificateProperties.Serie,digest,
			                        null,sign);

			signerInfo = objTDer.EncodeItem(0x31,0x00,signerInfo);	//SignerInfos::SET

			//contentInfo....
			long dt = bufferDocument.Length;	//data length

			//OCTET STRING Overhead
			byte[] octet = objTDer.EncodeItem(0x04,dt);

			//[0] Overhead
			byte[] cs = objTDer.EncodeItem(0xa0,octet.Length+dt);	//Context Specific [0]

			//ContentInfo::SEQUENCE Overhead
			byte[] contentInfo = objTDer.EncodeItem(0x30, Data.Length + cs.Length + octet.Length + dt);

			//DigestAlgorithms::SET OVERHEAD
			byte[] digestAlgorithms = objTDer.EncodeItem(0x31,0x00,GetKindDigest(digest));

			//signedData SEQUENCE OVERHEAD
			byte[] signedData = objTDer.EncodeItem(0x30, Version.Length + digestAlgorithms.Length + contentInfo.Length +Data.Length + cs.Length + octet.Length + dt + certificates.Length  + signerInfo.Length);

			//Internal CONTEXT::0 OVERHEAD
			byte[] primerContext = objTDer.EncodeItem(0xa0,signedData.Length + Version.Length + digestAlgorithms.Length + contentInfo.Length +Data.Length + cs.Length + octet.Length + dt + certificates.Length + signerInfo.Length);
			byte[] outerSequence = objTDer.EncodeItem(0x30,this.SignedData.Length + primerContext.Length + signedData.Length   + Version.Length + digestAlgorithms.Length + contentInfo.Length +Data.Length + cs.Length + octet.Length + dt + certificates.Length + signerInfo.Length);

			//Creación del Pkcs7
			MemoryStream outputPkcs7	= new MemoryStream();
			try
			{
				outputPkcs7.Write(outerSequence,0,outerSequence.Length);
				outputPkcs7.Write(SignedData,0,SignedData.Length);
				outputPkcs7.Write(primerContext,0,primerContext.Length);
				outputPkcs7.Write(signedData,0,signedData.Length);
				outputPkcs7.Write(Version,0,Version.Length);	
				outputPkcs7.Write(digestAlgorithms,0,digestAlgorithms.Length);
				outputPkcs7.Write(contentInfo,0,contentInfo.Length);
				outputPkcs7.Write(Data,0,Data.Length);
				outputPkcs7.Write(cs,0,cs.Length);
				outputPkcs7.Write(octet,0,octet.Length);
				outputPkcs7.Write(bufferDocument,0,bufferDocument.Length);
				outputPkcs7.Write(certificates,0,certificates.Length);
				outputPkcs7.Write(signerInfo,0,signerInfo.Length);	
			}
			catch(Exception e)
			{
				error = e.ToString();
			}

			return outputPkcs7.ToArray();
		}


		/// <summary>
		/// Agrega una firma al Pkcs7
		/// </summary>
		/// <param name="bufferDocument">Datos a Firmar</param>
		/// <param name="pfx">Certificado</param>
		/// <param name="digest">Digest a utilizar: Valores posibles TPkcs1.TDigest.SHA1,TPkcs1.TDigest.SHA256,TPkcs1.TDigest.SHA512</param>
		/// <param name="data">Información sobre los datos firmados Formato:: "Description"</param>
		/// <param name="signedData">Información sobre la firma Formato:: "NameSigner,WillBeFound?,OfficeSigner,RappSigner,Place"</param>
		/// <returns>Pkcs7 con la firma</returns>
		public  byte[] CreateSign(byte[] bufferDocument,X509Certificate2 pfx,
					TPkcs1.TDigest digest,
					string data, string signedData,Int32 x)
		{
			TPkcs1 objPkcs1 		= new TPkcs1();
			byte[] digestValue 		= objPkcs1.Digest(bufferDocument,digest);
			if(digestValue==null)
				return null;


			byte[] authenticatedAttributes = AuthenticatedAttributes(GetDateZ(),digestValue,data,signedData);
			authenticatedAttributes[0] = 0x31;

			byte[] signature = objPkcs1.Signature(pfx,authenticatedAttributes,digest);
			if(signature==null)
				return null;

			TX509 objTX509 				= new TX509();
			TX509.CertificateProperties 		objCertificateProperties= objTX509.DecodeCertificate(pfx.RawData);

			TDer objTDer = new TDer();
			//Bajar DER
			byte[] certificates = objTDer.EncodeItem(0xa0,0x00,pfx.RawData);

			authenticatedAttributes[0] = 0xa0;
			signature = objTDer.EncodeItem(0x04,0x00,signature);	
			//				 IssuerBin			    cnSerie	     Digest			AuthenticatedAttributes		Signature
			byte[] signerInfo;
			signerInfo = SignerInfo(objCertificateProperties.IssuerBin,objCertificateProperties.Serie,digest,
			                        authenticatedAttributes,signature);

			signerInfo = objTDer.EncodeItem(0x31,0x00,signerInfo);	//SignerInfos::SET

			//contentInfo....
			long dt = bufferDocument.Length;	//data length

			//OCTET STRING Overhead
			byte[] octet = objTDer.EncodeItem(0x04,dt);

			//[0] Overhead
			byte[] cs = objTDer.EncodeItem(0xa0,octet.Length+dt);	//Context Specific [0]

			//ContentInfo::SEQUENCE Overhead
			byte[] contentInfo = objTDer.EncodeItem(0x30, Data.Length + cs.Length + octet.Length + dt);

			//DigestAlgorithms::SET OVERHEAD
			byte[] digestAlgorithms = objTDer.EncodeItem(0x31,0x00,GetKindDigest(digest));

			//signedData SEQUENCE OVERHEAD
			byte[] signedSequence = objTDer.EncodeItem(0x30, Version.Length + digestAlgorithms.Length + contentInfo.Length +Data.Length + cs.Length + octet.Length + dt + certificates.Length  + signerInfo.Length);

			//Internal CONTEXT::0 OVERHEAD
			byte[] primerContext = objTDer.EncodeItem(0xa0,signedSequence.Length + Version.Length + digestAlgorithms.Length + contentInfo.Length +Data.Length + cs.Length + octet.Length + dt + certificates.Length + signerInfo.Length);
			byte[] outerSequence = objTDer.EncodeItem(0x30,this.SignedData.Length + primerContext.Length + signedSequence.Length   + Version.Length + digestAlgorithms.Length + contentInfo.Length +Data.Length + cs.Length + octet.Length + dt  + certificates.Length + signerInfo.Length);

			//Creación del Pkcs7
			MemoryStream outputPkcs7	= new MemoryStream();
			try
			{
				outputPkcs7.Write(outerSequence,0,outerSequence.Length);
				outputPkcs7.Write(SignedData,0,SignedData.Length);
				outputPkcs7.Write(primerContext,0,primerContext.Length);
				outputPkcs7.Write(signedSequence,0,signedSequence.Length);
				outputPkcs7.Write(Version,0,Version.Length);	
				outputPkcs7.Write(digestAlgorithms,0,digestAlgorithms.Length);
				outputPkcs7.Write(contentInfo,0,contentInfo.Length);
				outputPkcs7.Write(Data,0,Data.Length);
				outputPkcs7.Write(cs,0,cs.Length);
				outputPkcs7.Write(octet,0,octet.Length);
				outputPkcs7.Write(bufferDocument,0,bufferDocument.Length);
				outputPkcs7.Write(certificates,0,certificates.Length);
				outputPkcs7.Write(signerInfo,0,signerInfo.Length);	
			}
			catch(Exception e)
			{
				e.ToString();
			}

			return outputPkcs7.ToArray();
		}

		/// <summary>
		/// Agrega una firma al Pkcs7
		/// </summary>
		/// <param name="bufferDocument">Datos a Firmar</param>
		/// <param name="pfx">Certificado</param>
		/// <param name="digest">Digest a utilizar: Valores posibles TPkcs1.TDigest.SHA1,TPkcs1.TDigest.SHA256,TPkcs1.TDigest.SHA512</param>
		/// <param name="data">Información sobre los datos firmados Formato:: "Description"</param>
		/// <param name="signedData">Información sobre la firma Formato:: "NameSigner,WillBeFound?,OfficeSigner,RappSigner,Place"</param>
		/// <param name="extended">Solicitar OCSPRESPONSE sobre el OCSPRESPONDER del Ceritificado firmado</param>
		/// <returns>Pkcs7 con la firma</returns>
		public  byte[] CreateSign(byte[] bufferDocument,X509Certificate2 pfx,
					TPkcs1.TDigest digest,
					string data, string signedData,Int32 x,TPkcs7.TExtended extended)
		{
			TPkcs1 objPkcs1 		= new TPkcs1();
			byte[] digestValue 		= objPkcs1.Digest(bufferDocument,digest);
			if(digestValue==null)
				return null;


			byte[] authenticatedAttributes = AuthenticatedAttributes(GetDateZ(),digestValue,data,signedData);
			authenticatedAttributes[0] = 0x31;

			byte[] signature = objPkcs1.Signature(pfx,authenticatedAttributes,digest);
			if(signature==null)
				return null;

			TX509 objTX509 				= new TX509();
			TX509.CertificateProperties 		objCertificateProperties= objTX509.DecodeCertificate(pfx.RawData);

			//Sube DER
			byte[] ocsp = GetOcspExt(objCertificateProperties.Serie,extended);	//
			if(ocsp==null)
				return null;
			
			TDer objTDer = new TDer();
			//Bajar DER
			byte[] certificates = objTDer.EncodeItem(0xa0,0x00,pfx.RawData);
			byte[] ocsps;
			if(ocsp.Length==0)	ocsps =null;
			 else				ocsps = objTDer.EncodeItem(0xa1,0x00,ocsp);

			authenticatedAttributes[0] = 0xa0;
			signature = objTDer.EncodeItem(0x04,0x00,signature);	
			//				 IssuerBin			    cnSerie	     Digest			AuthenticatedAttributes		Signature
			byte[] signerInfo;
			signerInfo = SignerInfo(objCertificateProperties.IssuerBin,objCertificateProperties.Serie,digest,
			                        authenticatedAttributes,signature,extended);

			signerInfo = objTDer.EncodeItem(0x31,0x00,signerInfo);	//SignerInfos::SET

			//contentInfo....
			long dt = bufferDocument.Length;	//data length

			//OCTET STRING Overhead
			byte[] octet = objTDer.EncodeItem(0x04,dt);

			//[0] Overhead
			byte[] cs = objTDer.EncodeItem(0xa0,octet.Length+dt);	//Context Specific [0]

			//ContentInfo::SEQUENCE Overhead
			byte[] contentInfo = objTDer.EncodeItem(0x30, Data.Length + cs.Length + octet.Length + dt);

			//DigestAlgorithms::SET OVERHEAD
			byte[] digestAlgorithms = objTDer.EncodeItem(0x31,0x00,GetKindDigest(digest));

			//signedData SEQUENCE OVERHEAD
			int certLen = 0;
			if(ocsps!=null) certLen = ocsps.Length;
			
			byte[] signedSequence = objTDer.EncodeItem(0x30, Version.Length + digestAlgorithms.Length + contentInfo.Length +Data.Length + cs.Length + octet.Length + dt + certificates.Length  +certLen+ signerInfo.Length);

			//Internal CONTEXT::0 OVERHEAD
			byte[] primerContext = objTDer.EncodeItem(0xa0,signedSequence.Length + Version.Length + digestAlgorithms.Length + contentInfo.Length +Data.Length + cs.Length + octet.Length + dt + certificates.Length +certLen+ signerInfo.Length);
			byte[] outerSequence = objTDer.EncodeItem(0x30,this.SignedData.Length + primerContext.Length + signedSequence.Length   + Version.Length + digestAlgorithms.Length + contentInfo.Length +Data.Length + cs.Length + octet.Length + dt  + certificates.Length +certLen+ signerInfo.Length);

			//Creación del Pkcs7
			MemoryStream outputPkcs7	= new MemoryStream();
			try
			{
				outputPkcs7.Write(outerSequence,0,outerSequence.Length);
				outputPkcs7.Write(SignedData,0,SignedData.Length);
				outputPkcs7.Write(primerContext,0,primerContext.Length);
				outputPkcs7.Write(signedSequence,0,signedSequence.Length);
				outputPkcs7.Write(Version,0,Version.Length);	
				outputPkcs7.Write(digestAlgorithms,0,digestAlgorithms.Length);
				outputPkcs7.Write(contentInfo,0,contentInfo.Length);
				outputPkcs7.Write(Data,0,Data.Length);
				outputPkcs7.Write(cs,0,cs.Length);
				outputPkcs7.Write(octet,0,octet.Length);
				outputPkcs7.Write(bufferDocument,0,bufferDocument.Length);
				outputPkcs7.Write(certificates,0,certificates.Length);
				if(ocsps!=null)	outputPkcs7.Write(ocsps,0,ocsps.Length);
				outputPkcs7.Write(signerInfo,0,signerInfo.Length);	
			}
			catch(Exception e)
			{
				e.ToString();
			}

			return outputPkcs7.ToArray();
		}
		
		/// <summary>
		/// Adiciona una firma
		/// </summary>
		/// <param name="filePkcs7Name">El archivo que contiene la firma</param>
		/// <param name="fileTargetName">El archivo nuevo en donde se adiciona</param>
		/// <param name="cnSerie">La serie del certificado</param>
		/// <param name="data">Información sobre los datos firmados Formato:: "Description"</param>
		/// <param name="signedData">Información sobre la firma Formato:: "NameSigner,WillBeFound?,OfficeSigner,RappSigner,Place"</param>
		/// <param name="fileTmp">El archivo que se firma</param>
		/// <returns>Retorna un Código de error</returns>
		public int AddSign(string filePkcs7Name,string fileTargetName,string cnSerie,string data, string signedData,string fileTmp)
		{
			TPkcs7.TPkcs7V3Descript 	objTPkcs7V3Descript	= DecodePkcs7(filePkcs7Name,fileTmp);

			if(objTPkcs7V3Descript.State!=0)
				return objTPkcs7V3Descript.State;

			TX509 objTX509					= new TX509();
			X509Certificate2	pfx			= objTX509.Certificate(cnSerie);
			if(pfx==null)	
				return (int)ETFiel.Criptográfico;

			TPkcs1 objPkcs1				= new TPkcs1();
			byte[] digestValue 			= objPkcs1.Digest(fileTmp,TPkcs1.TDigest.Sha1);
			
			byte[] authenticatedAttributes 	= AuthenticatedAttributes(GetDateZ(),digestValue,data,signedData);
			authenticatedAttributes[0] = 0x31;

			byte[] signature = objPkcs1.Signature(pfx,authenticatedAttributes,TPkcs1.TDigest.Sha1);
			if(signature==null)
				return (int)ETFiel.FirmaConClaveIncorrecta;	
	
			TDer objTDer = new TDer();

			TX509.CertificateProperties objCertificateProperties = objTX509.DecodeCertificate(pfx.RawData);

			//Obtener el DER del nuevo certificado
			byte[] certificates = objTDer.EncodeUnionBlocks(0xa0,objTPkcs7V3Descript.Certificates,pfx.RawData);

			return ComplementAddSign(authenticatedAttributes,signature,TPkcs1.TDigest.Sha1,
			                         objCertificateProperties.IssuerBin,objCertificateProperties.Serie,
			                         certificates,null,objTPkcs7V3Descript,fileTmp,fileTargetName);
		}


		/// <summary>
		/// Adiciona una firma con el digest indicado
		/// </summary>
		/// <param name="filePkcs7Name">El archivo que contiene la firma</param>
		/// <param name="fileTargetName">El archivo nuevo en donde se adiciona</param>
		/// <param name="cnSerie">La serie del certificado</param>
		/// <param name="digest">El digest a aplicar: TPkcs1.TDigest.SHA1,TPkcs1.TDigest.SHA256,TPkcs1.TDigest.SHA512</param>
		/// <param name="data">Información sobre los datos firmados Formato:: "Description"</param>
		/// <param name="signedData">Información sobre la firma Formato:: "NameSigner,WillBeFound?,OfficeSigner,RappSigner,Place"</param>
		/// <param name="fileTmp">El archivo que se firma</param>
		/// <returns>Retorna un Código de error</returns>
		public int AddSign(string filePkcs7Name,string fileTargetName,string cnSerie,TPkcs1.TDigest digest,
		                   string data, string signedData,string fileTmp)
		{
			TPkcs7.TPkcs7V3Descript 	objTPkcs7V3Descript	= DecodePkcs7(filePkcs7Name,fileTmp);

			if(objTPkcs7V3Descript.State!=0)
				return objTPkcs7V3Descript.State;

			TX509 objTX509					= new TX509();
			X509Certificate2	pfx			= objTX509.Certificate(cnSerie);
			if(pfx==null)	
				return (int)ETFiel.Criptográfico;

			TPkcs1 objPkcs1				= new TPkcs1();
			byte[] digestValue 			= objPkcs1.Digest(fileTmp,digest);
			
			byte[] authenticatedAttributes 	= AuthenticatedAttributes(GetDateZ(),digestValue,data,signedData);
			authenticatedAttributes[0] = 0x31;

			byte[] signature = objPkcs1.Signature(pfx,authenticatedAttributes,digest);
			if(signature==null)
				return (int)ETFiel.FirmaConClaveIncorrecta;	
	
			TDer objTDer = new TDer();

			TX509.CertificateProperties objCertificateProperties = objTX509.DecodeCertificate(pfx.RawData);

			//Obtener el DER del nuevo certificado
			byte[] certificates = objTDer.EncodeUnionBlocks(0xa0,objTPkcs7V3Descript.Certificates,pfx.RawData);

			return ComplementAddSign(authenticatedAttributes,signature,digest,
			                         objCertificateProperties.IssuerBin,objCertificateProperties.Serie,
			                         certificates,null,objTPkcs7V3Descript,fileTmp,fileTargetName);
		}


		/// <summary>
		/// Adiciona una firma pero con ocsp
		/// </summary>
		/// <param name="filePkcs7Name">El archivo que contiene la firma</param>
		/// <param name="fileTargetName">El archivo nuevo en donde se adiciona</param>
		/// <param name="cnSerie">La serie del certificado</param>
		/// <param name="digest">El digest a aplicar: TPkcs1.TDigest.SHA1,TPkcs1.TDigest.SHA256,TPkcs1.TDigest.SHA512</param>
		/// <param name="data">Información sobre los datos firmados Formato:: "Description"</param>
		/// <param name="signedData">Información sobre la firma Formato:: "NameSigner,WillBeFound?,OfficeSigner,RappSigner,Place"</param>
		/// <param name="fileTmp">El archivo que se firma</param>
		/// <param name="extended">Permite solicitar una respuesta OCSP</param>
		/// <returns>Retorna un Código de error</returns>
		public int AddSign(string filePkcs7Name,string fileTargetName,string cnSerie,TPkcs1.TDigest digest,
		                   string data, string signedData,string fileTmp,TPkcs7.TExtended extended)
		{
			TPkcs7.TPkcs7V3Descript 	objTPkcs7V3Descript	= DecodePkcs7(filePkcs7Name,fileTmp);
			
			if(objTPkcs7V3Descript.State!=0)
				return objTPkcs7V3Descript.State;

			TX509 objTX509					= new TX509();
			X509Certificate2	pfx			= objTX509.Certificate(cnSerie);
			if(pfx==null)	
				return (int)ETFiel.Criptográfico;

			TPkcs1 objPkcs1				= new TPkcs1();
			byte[] digestValue 			= objPkcs1.Digest(fileTmp,digest);
			
			byte[] authenticatedAttributes 	= AuthenticatedAttributes(GetDateZ(),digestValue,data,signedData);
			authenticatedAttributes[0] = 0x31;

			byte[] signature = objPkcs1.Signature(pfx,authenticatedAttributes,digest);
			if(signature==null)
				return (int)ETFiel.FirmaConClaveIncorrecta;	

			TX509.CertificateProperties objCertificateProperties = objTX509.DecodeCertificate(pfx.RawData);
			
			byte[] ocsp = GetOcspExt(objCertificateProperties.Serie,extended);
			if(ocsp==null)
				return (int)ETFiel.FaltanExtensionesOcsp;

			TDer objTDer = new TDer();

			//Obtener el DER del nuevo certificado FIRMANTE
			byte[] certificates = objTDer.EncodeUnionBlocks(0xa0,objTPkcs7V3Descript.Certificates,pfx.RawData);

			//Asociar el OCSP si es que se solicitó
			byte[] ocsps;
			ocsps = objTDer.EncodeUnionBlocks(0xa1,objTPkcs7V3Descript.Ocsps,(ocsp.Length==0?null:ocsp));

			return ComplementAddSign(authenticatedAttributes,signature,digest,
			                         objCertificateProperties.IssuerBin,objCertificateProperties.Serie,
			                         certificates,ocsps,objTPkcs7V3Descript,fileTmp,fileTargetName,extended);
		}


		/// <summary>
		/// Adiciona una firma Certificado desplazado de su archivo,  y sin tsa
		/// </summary>
		/// <param name="filePkcs7Name">El archivo que contiene la firma</param>
		/// <param name="fileTargetName">El archivo nuevo en donde se adiciona</param>
		/// <param name="pfx">El certificado PKCS#12</param>
		/// <param name="password">La contraseña de acceso(Password = PIN)</param>
		/// <param name="data">Información sobre los datos firmados Formato:: "Description"</param>
		/// <param name="signedData">Información sobre la firma Formato:: "NameSigner,WillBeFound?,OfficeSigner,RappSigner,Place"</param>
		/// <param name="fileTmp">El archivo que se firma</param>
		/// <returns>Retorna un Código de error</returns>
		public int AddSign(string filePkcs7Name,string fileTargetName, byte[] pfx,string password,
		                   string data, string signedData,string fileTmp)
		{
			TPkcs7.TPkcs7V3Descript objTPkcs7V3Descript = DecodePkcs7(filePkcs7Name,fileTmp);
			
			if(objTPkcs7V3Descript.State!=0)
				return objTPkcs7V3Descript.State;


			X509Certificate2	pfr			= new X509Certificate2(pfx,password);
			if(pfr==null)	
				return (int)ETFiel.Criptográfico;

			TPkcs1 objPkcs1				= new TPkcs1();
			byte[] digestValue 			= objPkcs1.Digest(fileTmp,TPkcs1.TDigest.Sha1);
			
			byte[] authenticatedAttributes 	= AuthenticatedAttributes(GetDateZ(),digestValue,data,signedData);
			authenticatedAttributes[0] = 0x31;

			byte[] signature = objPkcs1.Signature(pfr,authenticatedAttributes,TPkcs1.TDigest.Sha1);
			if(signature==null)
				return (int)ETFiel.FirmaConClaveIncorrecta;	
	
			TDer objTDer = new TDer();
			TX509 objTX509 = new TX509();
			TX509.CertificateProperties objCertificateProperties = objTX509.DecodeCertificate(pfr.RawData);

			//Obtener el DER del nuevo certificado FIRMANTE
			byte[] certificates = objTDer.EncodeUnionBlocks(0xa0,objTPkcs7V3Descript.Certificates,pfr.RawData);


			authenticatedAttributes[0] = 0xa0;
			signature = objTDer.EncodeItem(0x04,0x00,signature);	

			byte[] signerInfo;
			signerInfo = SignerInfo(objCertificateProperties.IssuerBin,objCertificateProperties.Serie,TPkcs1.TDigest.Sha1,
			                        authenticatedAttributes,signature);

			byte[] signerInfos = objTDer.EncodeUnionBlocks(0x31,objTPkcs7V3Descript.SignerInfos,signerInfo);
			
			long dt = 0;
			FileStream SignedDocument = null;
			try
			{
				SignedDocument = new FileStream(fileTmp,FileMode.Open,FileAccess.Read);
				dt = SignedDocument.Length;	//data length
			}
			catch	{	return (int)ETFiel.FicheroIntermedioInaccesible;	}


			//OCTET STRING Overhead
			byte[] octet = objTDer.EncodeItem(0x04,dt);

			//[0] Overhead
			byte[] cs = objTDer.EncodeItem(0xa0,octet.Length+dt);	//Context Specific [0]

			//ContentInfo::SEQUENCE Overhead
			byte[] contentInfo = objTDer.EncodeItem(0x30, Data.Length + cs.Length + octet.Length + dt);

			//DigestAlgorithms::SET OVERHEAD
			byte[] digestAlgorithms = objTDer.EncodeItem(0x31,0x00,GetKindDigest(TPkcs1.TDigest.Sha1));

			//signedData SEQUENCE OVERHEAD
			byte[] signedSequence = objTDer.EncodeItem(0x30, Version.Length + digestAlgorithms.Length + contentInfo.Length +Data.Length + cs.Length + 
			                                        octet.Length + dt + certificates.Length  + signerInfos.Length);

			//Internal CONTEXT::0 OVERHEAD
			byte[] primerContext = objTDer.EncodeItem(0xa0,signedSequence.Length + Version.Length + digestAlgorithms.Length + 
			                                           contentInfo.Length +Data.Length + cs.Length + octet.Length + dt + 
			                                           certificates.Length + signerInfos.Length);
			
			byte[] outerSequence = objTDer.EncodeItem(0x30,this.SignedData.Length + primerContext.Length + signedSequence.Length   + 
			                                           Version.Length + digestAlgorithms.Length + contentInfo.Length + 
			                                           Data.Length + cs.Length + octet.Length + dt + certificates.Length + 
			                                           signerInfos.Length);

			int errorArchivo = 0;
			//Creación del Pkcs7
			//Anexar el resto del documento
			FileStream outputPkcs7			= null;
			try
			{
				outputPkcs7 = new FileStream(fileTargetName,FileMode.Create,FileAccess.Write);
				outputPkcs7.Write(outerSequence,0,outerSequence.Length);
				outputPkcs7.Write(SignedData,0,SignedData.Length);
				outputPkcs7.Write(primerContext,0,primerContext.Length);
				outputPkcs7.Write(signedSequence,0,signedSequence.Length);
				outputPkcs7.Write(Version,0,Version.Length);	
				outputPkcs7.Write(digestAlgorithms,0,digestAlgorithms.Length);
				outputPkcs7.Write(contentInfo,0,contentInfo.Length);
				outputPkcs7.Write(Data,0,Data.Length);
				outputPkcs7.Write(cs,0,cs.Length);
				outputPkcs7.Write(octet,0,octet.Length);
				Byte[] docbf = new Byte[9000];
				int returnProcess;
				do
				{
					returnProcess = SignedDocument.Read(docbf,0,docbf.Length);
					if(returnProcess>0)
						outputPkcs7.Write(docbf,0,returnProcess);
				}while(returnProcess>=docbf.Length);

				outputPkcs7.Write(certificates,0,certificates.Length);
				outputPkcs7.Write(signerInfos,0,signerInfos.Length);	
			}
			catch	{	errorArchivo = (-3);	}
			try{	SignedDocument.Close();	}catch{}
			try{	outputPkcs7.Close();}catch{}

			return errorArchivo;
		}


		/// <summary>
		/// Adiciona una firma con OCSP
		/// </summary>
		/// <param name="filePkcs7Name">El archivo que contiene la firma</param>
		/// <param name="fileTargetName">El archivo nuevo en donde se adiciona</param>
		/// <param name="pfx">El certificado PKCS#12</param>
		/// <param name="password">La contraseña de acceso(Password = PIN)</param>
		/// <param name="data">Información sobre los datos firmados Formato:: "Description"</param>
		/// <param name="signedData">Información sobre la firma Formato:: "NameSigner,WillBeFound?,OfficeSigner,RappSigner,Place"</param>
		/// <param name="fileTmp">El archivo que se firma</param>
		/// <param name="extended">Solicitar OCSPRESPONSE</param>
		/// <returns>Retorna un Código de error</returns>
		public int AddSign(string filePkcs7Name,string fileTargetName, byte[] pfx,string password,
		                   string data, string signedData,string fileTmp,TPkcs7.TExtended extended)
		{
			TPkcs7.TPkcs7V3Descript objTPkcs7V3Descript = DecodePkcs7(filePkcs7Name,fileTmp);
			
			if(objTPkcs7V3Descript.State!=0)
				return objTPkcs7V3Descript.State;


			X509Certificate2	pfr			= new X509Certificate2(pfx,password);
			if(pfr==null)	
				return (int)ETFiel.Criptográfico;

			TPkcs1 objPkcs1				= new TPkcs1();
			byte[] digestValue 			= objPkcs1.Digest(fileTmp,TPkcs1.TDigest.Sha1);
			
			byte[] authenticatedAttributes 	= AuthenticatedAttributes(GetDateZ(),digestValue,data,signedData);
			authenticatedAttributes[0] = 0x31;

			byte[] signature = objPkcs1.Signature(pfr,authenticatedAttributes,TPkcs1.TDigest.Sha1);
			if(signature==null)
				return (int)ETFiel.FirmaConClaveIncorrecta;	

			TX509 objTX509 = new TX509();
			TX509.CertificateProperties objCertificateProperties = objTX509.DecodeCertificate(pfr.RawData);
			byte[] ocsp = GetOcspExt(objCertificateProperties.Serie,extended);
			if(ocsp==null)
				return (int)ETFiel.FaltanExtensionesOcsp;

			TDer objTDer = new TDer();

			//Obtener el DER del nuevo certificado FIRMANTE
			byte[] certificates = objTDer.EncodeUnionBlocks(0xa0,objTPkcs7V3Descript.Certificates,pfr.RawData);

			//Asociar el OCSP si es que se solicitó
			byte[] ocsps;
			ocsps = objTDer.EncodeUnionBlocks(0xa1,objTPkcs7V3Descript.Ocsps,(ocsp.Length==0?null:ocsp));

			authenticatedAttributes[0] = 0xa0;
			signature = objTDer.EncodeItem(0x04,0x00,signature);	

			byte[] signerInfo;
			signerInfo = SignerInfo(objCertificateProperties.IssuerBin,objCertificateProperties.Serie,TPkcs1.TDigest.Sha1,
			                        authenticatedAttributes,signature,extended);

			byte[] signerInfos = objTDer.EncodeUnionBlocks(0x31,objTPkcs7V3Descript.SignerInfos,signerInfo);

			long dt = 0;
			FileStream SignedDocument = null;
			try
			{
				SignedDocument = new FileStream(fileTmp,FileMode.Open,FileAccess.Read);
				dt = SignedDocument.Length;	//data length
			}
			catch	{	return (int)ETFiel.FicheroIntermedioInaccesible;	}


			//OCTET STRING Overhead
			byte[] octet = objTDer.EncodeItem(0x04,dt);

			//[0] Overhead
			byte[] cs = objTDer.EncodeItem(0xa0,octet.Length+dt);	//Context Specific [0]

			//ContentInfo::SEQUENCE Overhead
			byte[] contentInfo = objTDer.EncodeItem(0x30, Data.Length + cs.Length + octet.Length + dt);

			//DigestAlgorithms::SET OVERHEAD
			byte[] digestAlgorithms = objTDer.EncodeItem(0x31,0x00,GetKindDigest(TPkcs1.TDigest.Sha1));

			int lgTam = ocsps==null?0:ocsps.Length;
			
			//signedData SEQUENCE OVERHEAD
			byte[] signedSequence = objTDer.EncodeItem(0x30, Version.Length + digestAlgorithms.Length + contentInfo.Length +Data.Length + cs.Length + 
			                                        octet.Length + dt + certificates.Length  + lgTam + signerInfos.Length);

			//Internal CONTEXT::0 OVERHEAD
			byte[] primerContext = objTDer.EncodeItem(0xa0,signedSequence.Length + Version.Length + digestAlgorithms.Length + 
			                                           contentInfo.Length +Data.Length + cs.Length + octet.Length + dt + 
			                                           certificates.Length + lgTam + signerInfos.Length);
			
			byte[] outerSequence = objTDer.EncodeItem(0x30,this.SignedData.Length + primerContext.Length + signedSequence.Length   + 
			                                           Version.Length + digestAlgorithms.Length + contentInfo.Length + 
			                                           Data.Length + cs.Length + octet.Length + dt + certificates.Length + 
			                                           lgTam + signerInfos.Length);

			int errorArchivo = 0;
			//Creación del Pkcs7
			//Anexar el resto del documento
			FileStream outputPkcs7			= null;
			try
			{
				outputPkcs7 = new FileStream(fileTargetName,FileMode.Create,FileAccess.Write);
				outputPkcs7.Write(outerSequence,0,outerSequence.Length);
				outputPkcs7.Write(SignedData,0,SignedData.Length);
				outputPkcs7.Write(primerContext,0,primerContext.Length);
				outputPkcs7.Write(signedSequence,0,signedSequence.Length);
				outputPkcs7.Write(Version,0,Version.Length);	
				outputPkcs7.Write(digestAlgorithms,0,digestAlgorithms.Length);
				outputPkcs7.Write(contentInfo,0,contentInfo.Length);
				outputPkcs7.Write(Data,0,Data.Length);
				outputPkcs7.Write(cs,0,cs.Length);
				outputPkcs7.Write(octet,0,octet.Length);
				Byte[] docbf = new Byte[9000];
				int returnProcess;
				do
				{
					returnProcess = SignedDocument.Read(docbf,0,docbf.Length);
					if(returnProcess>0)
						outputPkcs7.Write(docbf,0,returnProcess);
				}while(returnProcess>=docbf.Length);

				outputPkcs7.Write(certificates,0,certificates.Length);
				if(ocsps!=null) outputPkcs7.Write(ocsps,0,ocsps.Length);

				outputPkcs7.Write(signerInfos,0,signerInfos.Length);	
			}
			catch	{	errorArchivo = (-3);	}
			try{	SignedDocument.Close();	}catch{}
			try{	outputPkcs7.Close();}catch{}

			return errorArchivo;
		}

		/// <summary>
		/// Adiciona una firma Certificado desplazado de su archivo,  y sin tsa
		/// </summary>
		/// <param name="filePkcs7Name">El archivo que contiene la firma</param>
		/// <param name="fileTargetName">El archivo nuevo en donde se adiciona</param>
		/// <param name="pfx">El certificado PKCS#12</param>
		/// <param name="password">La contraseña de acceso(Password = PIN)</param>
		/// <param name="digest">El digest a aplicar: TPkcs1.TDigest.SHA1,TPkcs1.TDigest.SHA256,TPkcs1.TDigest.SHA512</param>
		/// <param name="data">Información sobre los datos firmados Formato:: "Description"</param>
		/// <param name="signedData">Información sobre la firma Formato:: "NameSigner,WillBeFound?,OfficeSigner,RappSigner,Place"</param>
		/// <param name="fileTmp">El archivo que se firma</param>
		/// <returns>Retorna un Código de error</returns>
		public int AddSign(string filePkcs7Name,string fileTargetName, byte[] pfx,string password,TPkcs1.TDigest digest,
		                   string data, string signedData,string fileTmp)
		{
			TPkcs7.TPkcs7V3Descript objTPkcs7V3Descript = DecodePkcs7(filePkcs7Name,fileTmp);
			
			if(objTPkcs7V3Descript.State!=0)
				return objTPkcs7V3Descript.State;


			X509Certificate2	pfr			= new X509Certificate2(pfx,password);
			if(pfr==null)	
				return (int)ETFiel.Criptográfico;

			TPkcs1 objPkcs1				= new TPkcs1();
			byte[] digestValue 			= objPkcs1.Digest(fileTmp,digest);
			
			byte[] authenticatedAttributes 	= AuthenticatedAttributes(GetDateZ(),digestValue,data,signedData);
			authenticatedAttributes[0] = 0x31;

			byte[] signature = objPkcs1.Signature(pfr,authenticatedAttributes,digest);
			if(signature==null)
				return (int)ETFiel.FirmaConClaveIncorrecta;	
	
			TDer objTDer = new TDer();
			TX509 objTX509 = new TX509();
			TX509.CertificateProperties objCertificateProperties = objTX509.DecodeCertificate(pfr.RawData);

			//Obtener el DER del nuevo certificado FIRMANTE
			byte[] certificates = objTDer.EncodeUnionBlocks(0xa0,objTPkcs7V3Descript.Certificates,pfr.RawData);


			authenticatedAttributes[0] = 0xa0;
			signature = objTDer.EncodeItem(0x04,0x00,signature);	

			byte[] signerInfo;
			signerInfo = SignerInfo(objCertificateProperties.IssuerBin,objCertificateProperties.Serie,digest,
			                        authenticatedAttributes,signature);

			byte[] signerInfos = objTDer.EncodeUnionBlocks(0x31,objTPkcs7V3Descript.SignerInfos,signerInfo);
			
			long dt = 0;
			FileStream SignedDocument = null;
			try
			{
				SignedDocument = new FileStream(fileTmp,FileMode.Open,FileAccess.Read);
				dt = SignedDocument.Length;	//data length
			}
			catch	{	return (int)ETFiel.FicheroIntermedioInaccesible;	}


			//OCTET STRING Overhead
			byte[] octet = objTDer.EncodeItem(0x04,dt);

			//[0] Overhead
			byte[] cs = objTDer.EncodeItem(0xa0,octet.Length+dt);	//Context Specific [0]

			//ContentInfo::SEQUENCE Overhead
			byte[] contentInfo = objTDer.EncodeItem(0x30, Data.Length + cs.Length + octet.Length + dt);

			//DigestAlgorithms::SET OVERHEAD
			byte[] digestAlgorithms = objTDer.EncodeItem(0x31,0x00,GetKindDigest(digest));

			//signedData SEQUENCE OVERHEAD
			byte[] signedSequence = objTDer.EncodeItem(0x30, Version.Length + digestAlgorithms.Length + contentInfo.Length +Data.Length + cs.Length + 
			                                        octet.Length + dt + certificates.Length  + signerInfos.Length);

			//Internal CONTEXT::0 OVERHEAD
			byte[] primerContext = objTDer.EncodeItem(0xa0,signedSequence.Length + Version.Length + digestAlgorithms.Length + 
			                                           contentInfo.Length +Data.Length + cs.Length + octet.Length + dt + 
			                                           certificates.Length + signerInfos.Length);
			
			byte[] outerSequence = objTDer.EncodeItem(0x30,this.SignedData.Length + primerContext.Length + signedSequence.Length   + 
			                                           Version.Length + digestAlgorithms.Length + contentInfo.Length + 
			                                           Data.Length + cs.Length + octet.Length + dt + certificates.Length + 
			                                           signerInfos.Length);

			int errorArchivo = 0;
			//Creación del Pkcs7
			//Anexar el resto del documento
			FileStream outputPkcs7			= null;
			try
			{
				outputPkcs7 = new FileStream(fileTargetName,FileMode.Create,FileAccess.Write);
				outputPkcs7.Write(outerSequence,0,outerSequence.Length);
				outputPkcs7.Write(SignedData,0,SignedData.Length);
				outputPkcs7.Write(primerContext,0,primerContext.Length);
				outputPkcs7.Write(signedSequence,0,signedSequence.Length);
				outputPkcs7.Write(Version,0,Version.Length);	
				outputPkcs7.Write(digestAlgorithms,0,digestAlgorithms.Length);
				outputPkcs7.Write(contentInfo,0,contentInfo.Length);
				outputPkcs7.Write(Data,0,Data.Length);
				outputPkcs7.Write(cs,0,cs.Length);
				outputPkcs7.Write(octet,0,octet.Length);
				Byte[] docbf = new Byte[9000];
				int returnProcess;
				do
				{
					returnProcess = SignedDocument.Read(docbf,0,docbf.Length);
					if(returnProcess>0)
						outputPkcs7.Write(docbf,0,returnProcess);
				}while(returnProcess>=docbf.Length);

				outputPkcs7.Write(certificates,0,certificates.Length);
				outputPkcs7.Write(signerInfos,0,signerInfos.Length);	
			}
			catch	{	errorArchivo = (-3);	}
			try{	SignedDocument.Close();	}catch{}
			try{	outputPkcs7.Close();}catch{}

			return errorArchivo;
		}
	}
}
