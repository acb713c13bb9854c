/*
 * Builds and parses PKCS#10 certificate requests on top of the DER helpers in TDer. To make a new
 * request, a constructor generates an RSA key and DER-encodes the public key and a
 * password-encrypted private key. It then encodes the subject attributes and the challenge
 * password, and joins them with a version item into the Compendio body. That body is signed, and
 * body, algorithm block and signature are wrapped into Requerimient. Constructors that only
 * receive a public key build Compendio alone, and SetForceSign later wraps an externally made
 * signature. DecoPkcs10 walks a finished request by position, in the order CreateCompendio and
 * CreateRequeriment write it, and fills a Pkcs10Properties.
 */
using System;
using System.IO;
using System.Text;
using System.Collections;
using System.Security.Cryptography;

namespace TFielLib
{
	public class TPkcs10
	{
        /// <summary>
        /// Pre-encoded DER fragments that are copied verbatim into output. RSAKeyEx goes ahead of
        /// the public key and into the private-key wrapper; the next three are chosen in
        /// CreateRequeriment by kindSign 1, 2 and 3 respectively.
        /// </summary>
        private static byte[] RSAKeyEx = { 0x30, 0x0d, 0x06, 0x09, 0x2a, 0x86, 0x48, 0x86, 0xf7, 0x0d, 0x01, 0x01, 0x01, 0x05, 0x00 };
        private static byte[] RSAMd5Ex = { 0x30, 0x0d, 0x06, 0x09, 0x2a, 0x86, 0x48, 0x86, 0xf7, 0x0d, 0x01, 0x01, 0x04, 0x05, 0x00 };
        private static byte[] RSASha1Ex = { 0x30, 0x0d, 0x06, 0x09, 0x2a, 0x86, 0x48, 0x86, 0xf7, 0x0d, 0x01, 0x01, 0x05, 0x05, 0x00 };
        private static byte[] RSASHA2Ex = { 0x30, 0x0d, 0x06, 0x09, 0x2a, 0x86, 0x48, 0x86, 0xf7, 0x0d, 0x01, 0x01, 0x0b, 0x05, 0x00 };
        /// <summary>
        /// Written by EncodeChallengePassword and compared byte for byte by DecoPkcs10 to recognise
        /// the challenge attribute.
        /// </summary>
        private static byte[] ChallengePasswordEx = { 0x06, 0x09, 0x2a, 0x86, 0x48, 0x86, 0xf7, 0x0d, 0x01, 0x09, 0x07 };
        /// <summary>
        /// Heads the encryption-algorithm block that GetPrivateKey writes around the salt and
        /// iteration count.
        /// </summary>
        private static byte[] RSADesCbc = { 0x06, 0x09, 0x2a, 0x86, 0x48, 0x86, 0xf7, 0x0d, 0x01, 0x05, 0x03 };
        /// <summary>
        /// Always the first element CreateCompendio puts in the body; DecoPkcs10 splits it off and
        /// discards it.
        /// </summary>
        private static byte[] VerRequerimientoEx = { 0x02, 0x01, 0x00 };
	    private static byte[] VerCertificateEx = { 0xa0, 0x03, 0x02, 0x01, 0x02 };
        private static byte[] VerCrlEx = { 0x02, 0x01, 0x01 };

        /// <summary>
        /// Selects the string tag EncodeOids writes: BitString 3, IA5String 22, PrintableString 19,
        /// UTF8 12, while Auto lets GetKindData choose between 19 and 22.
        /// </summary>
        public enum kindOid
        {
            IA5String,
            PrintableString,
            BitString,
            UTF8,
            Auto
        }

        /// <summary>
        /// One subject attribute. EncodeOids reads only Oid (dotted text), Data and kOid;
        /// DecoPkcs10 also fills info with the decoded text and InternalKind with the raw tag byte.
        /// </summary>
        public struct OidData
        {
            public string Oid;
            public byte[] Data;
            public kindOid kOid;
            public string info;
            public byte InternalKind;
        }

        /// <summary>
        /// Named subject fields, each left as an empty string unless the parsed subject carries the
        /// matching attribute.
        /// </summary>
        public class TSubject
        {
            public string CommonName=""; 
            public string Country=""; 
            public string Locality="";
            public string StatePrivate="";
            public string Address="";
            public string Organization="";
            public string OrganizationUnit="";
            public string AcademicDegree="";
            public string PostalCode="";
            public string FederalRegistry="";
            public string Email="";
            public string Curp="";
            public string Telephone="";
            public string NoEmploy="";
            public string Description="";
            public TSubject() { }

            /// <summary>
            /// Strips the outer wrapper, then takes one element at a time and peels wrappers until
            /// the tag-6 item is reached. It splits that into the tagged identifier and the tagged
            /// value, and matches the identifier against TOids constants. Unknown identifiers are
            /// ignored, a repeated identifier overwrites the earlier value, and an empty element
            /// ends the walk.
            /// </summary>
            public TSubject(byte[] attributeBin)
            {
                TDer der = new TDer();
                byte[] buffer = der.DecodeItem(attributeBin);

                do
                {
                    byte[] value1 = null;
                    der.Separate2Block(buffer, out value1, out buffer);
                    if (value1.Length <= 0)
                        break;
                    // Decodes repeatedly because each attribute is nested in two wrappers (the set
                    // and sequence EncodeOids writes) before the identifier item appears.
                    do
                    {
                        value1 = der.DecodeItem(value1);
                    } while(value1[0] != 6);

                    byte[] value2 = null;
                    byte[] value3 = null;
                    der.Separate2Block(value1, out value2, out value3);
                    if (value3.Length > 0)
                    {
                        TBase64 b64 = new TBase64();
						// The value's first byte is its tag, which tells the converter how to turn
						// the contents into text.
						string data = b64.BytesToString( value3[0], der.DecodeItem(value3) );

						if( der.CompareArray( value2, TOids.CommonNameEx ) )
							CommonName = data;
						else if( der.CompareArray( value2, TOids.CountryNameEx ) )
                            Country = data;
						else if( der.CompareArray( value2, TOids.LocalityNameEx ) )
                            Locality = data;
						else if( der.CompareArray( value2, TOids.StatePrivaceNameEx ) )
                            StatePrivate = data;
						else if( der.CompareArray( value2, TOids.OrganizationEx ) )
                            Organization = data;
						else if( der.CompareArray( value2, TOids.OrganizationUnitNameEx ) )
                            OrganizationUnit = data;
						else if( der.CompareArray( value2, TOids.EmailAddressEx ) )
                            Email = data;
						else if( der.CompareArray( value2, TOids.RegistryFederalEx ) )
                            FederalRegistry = data;
						else if( der.CompareArray( value2, TOids.PostalCodeEx ) )
                            PostalCode = data;
						else if( der.CompareArray( value2, TOids.AcademicDegreeEx ) )
                            AcademicDegree = data;
						else if( der.CompareArray( value2, TOids.AddressEx ) )
							Address = data;
						else if( der.CompareArray( value2, TOids.CurpEx ) )
                            Curp = data;
						else if( der.CompareArray( value2, TOids.TelefonoEx ) )
                            Telephone = data;
						else if( der.CompareArray( value2, TOids.NoEmpleado ) )
                            NoEmploy = data;
						else if( der.CompareArray( value2, TOids.DescriptionEx ) )
                            Description = data;
                    }
                } while (buffer.Length > 0);
            }
        }

        /// <summary>
        /// Result of DecoPkcs10. Fields stay at their defaults when parsing stops early; Oids stays
        /// null if the attribute walk throws.
        /// </summary>
        public class Pkcs10Properties
        {
            public TSubject Subject;
			public OidData[] Oids;
			public SChallengePassword ChallengePassword;            
            public byte[] PublicKey;
            public byte[] HashPublicKey;
            public byte[] HashPkcs10;
            public byte[] SubjectBin;
            public byte[] Compendio;
            public byte[] Sign;
            public string HashSubject="";
            public string Base64HashPublicKey="";
            public string Base64HashPkcs10="";
            public string PemPkcs10="";
            public string Base64Pkcs10="";
        }

        /// <summary>
        /// Parsed challenge password; ChallengePasswordBin holds the raw contents with all wrappers
        /// removed.
        /// </summary>
        public struct SChallengePassword
        {
            public byte[] ChallengePasswordBin;
            public byte[] Identify;
            /// <summary>
            /// Reads the raw bytes as ASCII; returns an empty string when nothing was parsed.
            /// </summary>
            public string ChallengePassword
            {
                get 
                {
                    if (ChallengePasswordBin == null)
                        return "";
                    return Encoding.ASCII.GetString(ChallengePasswordBin);
                }
            }
        }

        /// <summary>
        /// DER output of GetPrivateKey, encrypted with the secret word; set only by the
        /// key-generating constructors.
        /// </summary>
        public byte[] PrivateKey;
        public byte[] PublicKey;
        /// <summary>
        /// Complete request bytes (body, algorithm block, signature) or, for the two constructors
        /// that take an existing requeriment, the assembled wrapper; null when signing failed.
        /// </summary>
        public byte[] Requerimient;
        /// <summary>
        /// The unsigned request body that SignData signs and CreateRequeriment wraps; SetForceSign
        /// needs it set first.
        /// </summary>
        public byte[] Compendio;
        /// <summary>
        /// Set only by the constructor that takes OidData[].
        /// </summary>
        public string XmlPrivateKey="";

        /// <summary>
        /// Holds the generated key; null for constructors that receive key material, so SignData on
        /// those instances returns null.
        /// </summary>
        RSACryptoServiceProvider RSA;

        public TPkcs10()
        {
        }

        /// <summary>
        /// Generates a sizeKey-bit key and exports it with private parameters, which GetPrivateKey
        /// needs. PublicKey must be assigned before CreateCompendio, because that method reads the
        /// field rather than its parameter.
        /// </summary>
        public TPkcs10(int sizeKey, OidData[] oidData, byte[] challengePassword, string secretWord, byte kindSign)
        {
            RSA = new RSACryptoServiceProvider(sizeKey);
            RSAParameters RSAParams = RSA.ExportParameters(true);
            PublicKey = GetPublicKey(RSAParams.Modulus, RSAParams.Exponent);
            PrivateKey = GetPrivateKey(RSAParams, Encoding.ASCII.GetBytes(secretWord));

            XmlPrivateKey = RSA.ToXmlString(true);
            byte[] subjectDER = EncodeOids(oidData);
            byte[] bChallenge = EncodeChallengePassword(challengePassword);
            Compendio = CreateCompendio(subjectDER, PublicKey, bChallenge);
            byte[] ReqSigned = SignData(kindSign, Compendio);
            Requerimient = ReqSigned == null ? null : CreateRequeriment(kindSign, Compendio, ReqSigned);
        }

        /// <summary>
        /// Same as the OidData constructor, but subject is taken already DER-encoded and
        /// XmlPrivateKey is not set.
        /// </summary>
        public TPkcs10(int sizeKey, byte[] subject, byte[] challengePassword, string secretWord, byte kindSign)
        {
            RSA = new RSACryptoServiceProvider(sizeKey);
            RSAParameters RSAParams = RSA.ExportParameters(true);
            PublicKey = GetPublicKey(RSAParams.Modulus, RSAParams.Exponent);
            PrivateKey = GetPrivateKey(RSAParams, Encoding.ASCII.GetBytes(secretWord));

            byte[] subjectDER = subject;
            byte[] bChallenge = EncodeChallengePassword(challengePassword);

            Compendio = CreateCompendio(subjectDER, PublicKey, bChallenge);

            byte[] ReqSigned = SignData(kindSign, Compendio);
            Requerimient = ReqSigned == null ? null : CreateRequeriment(kindSign, Compendio, ReqSigned);
        }

        /// <summary>
        /// Builds only PublicKey and Compendio from a supplied modulus and exponent; Requerimient
        /// stays null until SetForceSign is called with a signature made elsewhere.
        /// </summary>
        public TPkcs10( byte[] subject, byte[] challengePassword, byte[] module, byte[] exponent )
        {
            PublicKey = GetPublicKey( module, exponent);
            byte[] bChallenge = EncodeChallengePassword(challengePassword);
            Compendio = CreateCompendio(subject, PublicKey, bChallenge);
        }

        /// <summary>
        /// Same as the modulus/exponent form, with the public key given already encoded; it is
        /// assigned before CreateCompendio, which reads the field.
        /// </summary>
        public TPkcs10( byte[] subject, byte[] challengePassword, byte[] publicKey )
        {
			PublicKey = publicKey;
            byte[] bChallenge = EncodeChallengePassword(challengePassword);
            Compendio = CreateCompendio(subject, PublicKey, bChallenge);
        }

        // So package can be create classic way
        public TPkcs10(byte[] requeriment, OidData[] oidData, string strChallengePassword )
        {
            // Only the contents of the incoming requeriment are kept; its outer wrapper is dropped
            // and a new one is built around them plus the subject and challenge, wrapped in a tag
            // 0x04 item.
            TDer der = new TDer();
			requeriment = der.DecodeItem( requeriment );

			Requerimient = EncodeOids(oidData);

			Requerimient = der.EncodeUnionBlocks(0x30, Requerimient, EncodeChallengePassword( Encoding.ASCII.GetBytes( strChallengePassword ) ));
			Requerimient = der.EncodeItem( 0x04, 0x00, Requerimient);
			Requerimient = der.EncodeUnionBlocks(0x30, requeriment, Requerimient );
        }        

        // So package can be create classic way
        public TPkcs10(byte[] requeriment, byte[] subjet, string strChallengePassword )
        {            
            // Same assembly as the OidData overload, with the subject passed already encoded;
            // Compendio is not set here.
            TDer der = new TDer();
			requeriment = der.DecodeItem( requeriment );			
            
			Requerimient = der.EncodeUnionBlocks(0x30, subjet, EncodeChallengePassword( Encoding.ASCII.GetBytes( strChallengePassword ) ));
			Requerimient = der.EncodeItem( 0x04, 0x00, Requerimient);
			Requerimient = der.EncodeUnionBlocks(0x30, requeriment, Requerimient );
        }

        /// <summary>
        /// Wraps an externally produced signature around the current Compendio; kindSign picks the
        /// algorithm block exactly as in CreateRequeriment.
        /// </summary>
        public void SetForceSign(byte kindSign, byte[] CompendioSigned)
        {
            Requerimient = CreateRequeriment(kindSign, Compendio, CompendioSigned);
        }

        /// <summary>
        /// Returns 0 on success and -1 on any exception, including a null PrivateKey on instances
        /// that never generated a key.
        /// </summary>
        public int SavePrivateKey(string fileName)
        {
            try
            {
                File.WriteAllBytes(fileName, PrivateKey);
            }
            catch
            {
                return -1;
            }                        

            return 0;
        }

        public int SavePublicKey(string fileName)
        {
            try
            {
                File.WriteAllBytes(fileName, PublicKey);
            }
            catch
            {
                return -1;
            }            

            return 0;
        }

        public int SaveRequeriment(string fileName)
        {
            try
            {
                File.WriteAllBytes(fileName, Requerimient);
            }
            catch
            {
                return -1;
            }

            return 0;
        }

        /// <summary>
        /// Maps kindSign 1, 2 and 3 to MD5, SHA1 and SHA256 and signs with the generated key. Any
        /// exception, including a null RSA or an unmapped kindSign, is swallowed and null is
        /// returned, and the constructors then leave Requerimient null.
        /// </summary>
        public byte[] SignData(byte kindSign, byte[] buffer)
        {
            byte[] bufferSigned = null;

            try
            {
				string strSign="";
				if( kindSign == 1 )
					strSign = "MD5";
				else if( kindSign == 2 )
					strSign = "SHA1";
                else if (kindSign == 3)
                    strSign = "SHA256";
				
				bufferSigned = RSA.SignData(buffer, CryptoConfig.MapNameToOID(strSign));
            }
            catch( System.Exception ex )
            {
            	ex.ToString();
            }

            return bufferSigned;
        }

         /// <summary>
         /// Each entry becomes a set holding a sequence of the identifier item and the value item,
         /// appended in array order and wrapped once in tag 0x30. An empty array yields a wrapper
         /// with no contents.
         /// </summary>
         public byte[] EncodeOids( OidData[] oidData )
        {
            byte kindData;

            TDer der = new TDer();
            byte[] subject = new byte[0];

			for(int i = 0 ; i < oidData.Length ; i++ )
			{
				byte[] data = oidData[i].Data;
				
				// Default kind data
				kindData = 19;

                // Calc Kind of data
                if (oidData[i].kOid == kindOid.Auto )
                {
                    kindData = GetKindData(data);                    
                }
                else
                {
                    if( oidData[i].kOid == kindOid.BitString )
                        kindData = 3;
                    else if( oidData[i].kOid == kindOid.IA5String)
                        kindData = 22;
                    else if( oidData[i].kOid == kindOid.PrintableString )
                        kindData = 19;
                    else if( oidData[i].kOid == kindOid.UTF8)
                        kindData = 12;
                }

				// Only the BitString tag gets 1 as the second argument; every other tag gets 0.
				byte[] value1 = der.EncodeItem(kindData, kindData == 3 ? (byte)1 : (byte)0, data);
				byte[] value2 = der.EncodeItem(0x06, 0x00, GetBinName(oidData[i].Oid));
				byte[] value3 = der.EncodeUnionBlocks(0x30, value2, value1);
				byte[] value4 = der.EncodeItem(0x31, 0x00, value3);
				subject = der.UnionBlocks( subject, value4);
			}

            return der.EncodeItem(0x30, 0x00, subject);
        }


        /// <summary>
        /// Result is tag 0x30 around body, algorithm block and signature item in that order, which
        /// DecoPkcs10 reads back by position. For a kindSign other than 1 to 3 the algorithm block
        /// is the two zero bytes of inf.
        /// </summary>
        private byte[] CreateRequeriment(byte kindSign, byte[] binCompendio, byte[] binCompendioSigned)
        {            
            byte[] inf = new byte[2];
            byte[] infSign = inf;

            if (kindSign == 1)
                infSign = TPkcs10.RSAMd5Ex;
            else if (kindSign == 2)
                infSign = TPkcs10.RSASha1Ex;
            else if (kindSign == 3)
                infSign = TPkcs10.RSASHA2Ex;

            TDer der = new TDer();
            byte[] bin = der.EncodeItem(0x03, 0x01, binCompendioSigned);
            byte[] union = der.UnionBlocks(infSign, bin);

            return der.EncodeUnionBlocks(0x30, binCompendio, union);
        }
        
        /// <summary>
        /// Turns encoded identifier bytes into space-separated numbers. The first byte is split
        /// into l and v: 42 gives l=1, v=2, so the text starts "1 2 ". Later bytes are read in base
        /// 128 with up to three bytes per arc; for example, 0x81 0x00 gives (1)*128+0 = 128. Every
        /// number, the last included, is followed by a space.
        /// </summary>
        public string GetPublicName(byte[] oid)
        {
            int l, v;

            if (oid[0] < 40)
            {
                l = 0;
            }
            else if (oid[0] < 80)
            {
                l = 1;
            }
            else
            {
                l = 2;
            }
            
            v = oid[0] - (40*l);
            

            string strOid = String.Format("{0} {1} ", l, v);

            for (int index = 1; index < oid.Length; )
            {
                if (oid[index] >= 128 && oid[index+1] >= 128)
                {
                    int hcalc = (oid[index]-128) * 128 * 128 + (oid[index + 1] - 128) * 128 + oid[index + 2];
                    strOid += String.Format("{0} ", hcalc);
                    index += 3;
                }
                else if (oid[index] >= 128)
                {
                    int lcalc = (oid[index] - 128) * 128 + oid[index + 1];
                    strOid += String.Format("{0} ", lcalc);
                    index += 2;
                }
                else
                {
                    strOid += String.Format("{0} ", oid[index]);
                    index++;
                }
            }

            return strOid;
        }

        /// <summary>
        /// Reverse of GetPublicName. The first two arcs merge as second + 40*first, so "1.3" gives
        /// 43. Each later arc is split into 7-bit groups, most significant first, and every group
        /// except the last gets 128 added. For example, 3029 becomes 151 then 85, since 3029 =
        /// 23*128 + 85. A text with fewer than two parts, or a merged first value above 255, throws
        /// when parsed.
        /// </summary>
        private byte[] GetBinName(string oidPublic)
        {
            string[] strBits = oidPublic.Split('.');
           
            ArrayList binOid = new ArrayList();
            binOid.Add( int.Parse( strBits[1]) + 40 * int.Parse(strBits[0] ) );

            // 1.3.6.1.4.1.3029.4.1
            for (int i = 2; i < strBits.Length; i++)
            {                               
                int val = int.Parse(strBits[i]);
                ArrayList bin = new ArrayList();
                int indexBin = 0;

                // Zero would never enter the loop below, so it is added explicitly as a single 0
                // group.
                if (val == 0)
                {
                    bin.Add(0);
                }
                while (val != 0)
                {
                    if (indexBin == 0)
                    {
                        bin.Insert(0, val & 0x7f);
                    }
                    else
                    {
                        bin.Insert(0, (val & 0x7f)+128);
                    }                   
                    val = val >> 7;
                    if (val == 0) break;
                    indexBin++;
                }

                binOid.AddRange(bin);
            }
            
            byte[] ret = new byte[binOid.Count];
            for (int i = 0; i < ret.Length; i++)            
                ret[i] = byte.Parse(binOid[i].ToString());

            return ret;
        }

        public byte GetKindData(byte[] data)
        {
            byte kindData = 19;
            
            for (int index = 0; index < data.Length; index++)
            {
                if (data[index] >= 0x00 && data[index] <= 0x1F)
                {
                    kindData = 22;
                }
                else if (data[index] >= '!' && data[index] <= '-')
                {
                    kindData = 22;
                }
                else if (data[index] >= ':' && data[index] <= '@')
                {
                    kindData = 22;
                }
                else if (data[index] >= '[' && data[index] <= '`')
                {
                    kindData = 22;
                }
                else if (data[index] >= '{' && data[index] <= 0xFF)
                {
                    kindData = 22;
                }
            }

            return kindData;
        }

        /// <summary>
        /// Converts an attribute value by its tag byte. Null or empty input, or a tag not handled
        /// below, gives an empty string. In the 30, 19/22 and 20 branches, zero bytes are skipped
        /// and the rest are mapped one byte per character.
        /// </summary>
        public string BytesToString(Byte kind, byte[] buffer)
        {
            string text = "";

            if (buffer == null)
                return text;

            if (buffer.Length <= 0)
                return text;

            if (kind == 30)
            {				
                for(int i = 0 ; i < buffer.Length ; i++ )
				{
					
					if( buffer[i] != 0)
					{
						String strChar = (char)buffer[i] +"";
						
						if( buffer[i] == 225)
                            strChar = "á";
						else if( buffer[i] == 233)
                            strChar = "é";
						else if( buffer[i] == 237)
                            strChar = "í";
						else if( buffer[i] == 243)
                            strChar = "ó";
						else if( buffer[i] == 250)
                            strChar = "ú";
						else if( buffer[i] == 241)
							strChar = "ñ";
						else if( buffer[i] == 209)
							strChar = "Ñ";

						text +=strChar;
					}
				}
			}
			if (kind == 19 || kind == 22)
			{
				for(int i = 0 ; i < buffer.Length ; i++ )
				{
					
					if( buffer[i] != 0)
					{
						String strChar = (char)buffer[i] +"";
						
						if( buffer[i] == 225)
							strChar = "á";
						else if( buffer[i] == 233)
							strChar = "é";
						else if( buffer[i] == 237)
							strChar = "í";
						else if( buffer[i] == 243)
							strChar = "ó";
						else if( buffer[i] == 250)
							strChar = "ú";
						else if( buffer[i] == 241)
							strChar = "ñ";
						else if( buffer[i] == 209)
							strChar = "Ñ";

						text +=strChar;
					}
				}
			}
			
			// Under this tag the listed byte values, 160 for example, map to different accented
			// letters than under tags 19, 22 and 30.
			if (kind == 20)
			{
				for(int i = 0 ; i < buffer.Length ; i++ )
				{
					
					if( buffer[i] != 0)
					{
						String strChar = (char)buffer[i] +"";

						if( buffer[i] == 160)
							strChar = "á";
						else if( buffer[i] == 130)
							strChar = "é";
						else if( buffer[i] == 161)
							strChar = "í";
						else if (buffer[i] == 162)
							strChar = "ó";
						else if( buffer[i] == 163)
							strChar = "ú";
						else if( buffer[i] == 164)
							strChar = "ñ";
						else if( buffer[i] == 165)
							strChar = "Ñ";

						text +=strChar;
					}
				}
			}
            if (kind == 3)
            {
                // Skips the first byte of the bit-string contents before reading the rest as
                // ASCII; a one-byte buffer gives an empty string.
                text = Encoding.ASCII.GetString(buffer, 1, buffer.Length - 1);
            }
            if (kind == 12)
            {                
                text = Encoding.UTF8.GetString(buffer);
            }

            return text;
        }

		/// <summary>
		/// Relies on ASCII encoding giving one byte per character, so byte i matches str[i]. The
		/// listed accented letters are then overwritten with their single-byte values, while other
		/// non-ASCII characters keep whatever the ASCII encoder substituted.
		/// </summary>
		public static byte[] StringToBytes(string str )
		{
            byte[] bytes = Encoding.ASCII.GetBytes(str);

			for(int i = 0 ; i < str.Length ; i++ )
			{
				if( str[i] == 'á')
					bytes[i]=0xe1;
				else if( str[i] == 'é')
						bytes[i]=0xe9;
				else if( str[i] == 'í')
						bytes[i]=0xed;
				else if( str[i] == 'ó')
						bytes[i]=0xf3;
				else if( str[i] == 'ú')
						bytes[i]=0xfa;
				else if( str[i] == 'ñ')
						bytes[i]=0xf1;
				else if( str[i] == 'Ñ')
						bytes[i]=0xd1;				
			}

			return bytes;
		}        

        /// <summary>
        /// Builds the integer pair (modulus, exponent) in a sequence, wraps it in a tag 0x03 item
        /// and prefixes RSAKeyEx in an outer sequence. This output becomes PublicKey, which the
        /// body and DecoPkcs10's hash both use.
        /// </summary>
        private byte[] GetPublicKey(byte[] module, byte[] exponent)
        {
            TDer der = new TDer();
            
            byte[] value1 = der.EncodeInteger(2, module);
            byte[] value2 = der.EncodeInteger(2, exponent);
            byte[] value3 = der.EncodeUnionBlocks(0x30, value1, value2);
            value3 = der.EncodeItem(0x03, 0x01, value3);

            return der.EncodeUnionBlocks(0x30, RSAKeyEx, value3);
        }

        /// <summary>
        /// Nests the password as a tag 19 item in a set, pairs that set with ChallengePasswordEx in
        /// a sequence and wraps it in tag 0xA0. DecoPkcs10 removes these layers in reverse.
        /// </summary>
        private byte[] EncodeChallengePassword(byte[] challengePassword)
        {
            TDer der = new TDer();
            byte[] value1 = der.EncodeItem(19, 0, challengePassword);
            byte[] value2 = der.EncodeUnionBlocks(0x30, ChallengePasswordEx, der.EncodeItem( 0x31 , 0 , value1));
            return der.EncodeItem(0xA0, 0x00, value2);
        }

        /// <summary>
        /// The order version, subject, key, challenge is the order DecoPkcs10 reads. The key comes
        /// from the PublicKey field, not the publicKey parameter.
        /// </summary>
        private byte[] CreateCompendio(byte[] subjectReq, byte[] publicKey, byte[] challengePassword)
        {
            TDer der = new TDer();

            byte[] compendio = der.UnionBlocks(VerRequerimientoEx, subjectReq);
            compendio = der.UnionBlocks(compendio, PublicKey);

            return der.EncodeUnionBlocks(0x30, compendio, challengePassword);
        }        

        /// <summary>
        /// First builds a sequence of integer 0, modulus, public exponent, private exponent, both
        /// primes, both CRT exponents and the coefficient, in the fixed order readers of this
        /// format expect. It wraps that with integer 0 and RSAKeyEx, then encrypts the result with
        /// DES-CBC under a key derived from wordEncrypt and a random salt.
        /// </summary>
        private byte[] GetPrivateKey(RSAParameters RSAParams, byte[] wordEncrypt)
        {            
            TDer der = new TDer();
            
            byte[] PrivateKey = der.EncodeItem(2, 0x00, new byte[1] {0x00});
            byte[] Modulus = der.EncodeInteger(2, RSAParams.Modulus);
            byte[] Exponent = der.EncodeInteger(2, RSAParams.Exponent);
            byte[] PrivateExponent = der.EncodeInteger(2, RSAParams.D);
            byte[] Prime1 = der.EncodeInteger(2, RSAParams.P);
            byte[] Prime2 = der.EncodeInteger(2, RSAParams.Q);
            byte[] Exponent1 = der.EncodeInteger(2, RSAParams.DP);
            byte[] Exponent2 = der.EncodeInteger(2, RSAParams.DQ);
            byte[] Coefficient = der.EncodeInteger(2, RSAParams.InverseQ);

            byte[] PrivateKeyInfo = der.UnionBlocks(PrivateKey, Modulus);
            PrivateKeyInfo = der.UnionBlocks(PrivateKeyInfo, Exponent);
            PrivateKeyInfo = der.UnionBlocks(PrivateKeyInfo, PrivateExponent);
            PrivateKeyInfo = der.UnionBlocks(PrivateKeyInfo, Prime1);
            PrivateKeyInfo = der.UnionBlocks(PrivateKeyInfo, Prime2);
            PrivateKeyInfo = der.UnionBlocks(PrivateKeyInfo, Exponent1);
            PrivateKeyInfo = der.UnionBlocks(PrivateKeyInfo, Exponent2);
            PrivateKeyInfo = der.UnionBlocks(PrivateKeyInfo, Coefficient);
            PrivateKeyInfo = der.EncodeItem(0x30, 0x00, PrivateKeyInfo);

            byte[] privateKeyInfodata = der.UnionBlocks(PrivateKey, RSAKeyEx);
            privateKeyInfodata = der.UnionBlocks(privateKeyInfodata, der.EncodeItem(0x04, 0x00, PrivateKeyInfo));
            privateKeyInfodata = der.EncodeItem(0x30, 0x00, privateKeyInfodata);            
            
            TPkcs1 pkcs1 = new TPkcs1();


            // Random salt; the key comes from 2048 rounds of MD5 (PBES1)
            byte[] salt = new byte[8];
            new RNGCryptoServiceProvider().GetBytes(salt);
            byte[] passwordSalt = der.UnionBlocks(wordEncrypt, salt);
			byte[] hash = pkcs1.Digest(passwordSalt, TPkcs1.TDigest.Md5);
            // One digest before the loop plus 2047 inside makes 2048, matching the iteration count
            // 0x08 0x00 (8*256) written below.
            for (int i = 1; i < 2048; i++)
                hash = pkcs1.Digest(hash, TPkcs1.TDigest.Md5);

            // Key
            byte[] key = new byte[8];
            Array.Copy(hash, 0, key, 0, 8);

			// Forces each key byte to odd parity by flipping its low bit when the set-bit count is
			// even: 0x11 (two bits) becomes 0x10, while 0x10 stays.
			for( int i = 0 ; i < 8 ; i++ )
			{
				int numBits=0;

				for( int j=0; j< 8; j++ )
				{
					int b = 1;
					b = b << j;

					if( (key[i] & b) != 0 )
						numBits++;
				}
				if( (numBits % 2) == 0 )
					key[i] ^= 0x01;					
			}

			// Derivation Vector
            byte[] iv = new byte[8];
            // The IV is digest bytes 8 to 15, the half not used for the key.
            Array.Copy(hash, 8, iv, 0, 8);

            // DES Encrypt Cbc
            int numBytes=0;
			// Finds the 0-7 bytes needed to reach a multiple of 8. A length already aligned gets a
			// full 8-byte block, so padding is always 1 to 8 bytes, each equal to the count:
			// length 1190 gets two 0x02 bytes, length 1192 gets eight 0x08 bytes.
			for (numBytes=0; numBytes < 8 ; numBytes++ )
            {
                if ((privateKeyInfodata.Length + numBytes) % 8 == 0)
                    break;
            }

            int padding = numBytes == 0 ? 8 : numBytes ;
            byte[] dataDes = new byte[privateKeyInfodata.Length + padding];
            Array.Copy(privateKeyInfodata, 0, dataDes, 0, privateKeyInfodata.Length);
            for (numBytes = privateKeyInfodata.Length; numBytes < dataDes.Length; numBytes++)
            {
                dataDes[numBytes] = Convert.ToByte(padding);
            }
            DESCryptoServiceProvider DES = new DESCryptoServiceProvider();
            // Padding is turned off because the data was already padded by hand above.
            DES.Padding = PaddingMode.None;
            ICryptoTransform des = DES.CreateEncryptor(key, iv);
            byte[] privateKeyEncrypt = des.TransformFinalBlock(dataDes, 0, dataDes.Length);
            privateKeyEncrypt = der.EncodeItem(0x04, 0x00, privateKeyEncrypt);

            byte[] iterationCount = der.EncodeItem(2, 0x00, new byte[2] {0x08, 0x00});
            byte[] saltOctets = der.EncodeItem(0x04, 0x00, salt);
            byte[] encryptionAlgorithm = der.EncodeUnionBlocks(0x30, saltOctets, iterationCount);
            encryptionAlgorithm = der.EncodeUnionBlocks(0x30, RSADesCbc, encryptionAlgorithm);
            privateKeyInfodata = der.EncodeUnionBlocks(0x30, encryptionAlgorithm, privateKeyEncrypt);

            return privateKeyInfodata;
        }

        /// <summary>
        /// Hashes and encodes the full input before any parsing, so those fields are filled even if
        /// parsing stops early. The rest is positional: body, algorithm block, signature, then
        /// inside the body the leading element, subject, key and challenge.
        /// </summary>
        public Pkcs10Properties DecoPkcs10(byte[] bufferReq)
        {
            // Inicializa el resultado con los datos de entrada
            TBase64 b64 = new TBase64();
            Pkcs10Properties result = new Pkcs10Properties();
            result.Base64Pkcs10 = Convert.ToBase64String(bufferReq);
            result.PemPkcs10 = b64.Bin2PEM(bufferReq);
            TPkcs1 pkcs1 = new TPkcs1();
			result.HashPkcs10 = pkcs1.Digest(bufferReq, TPkcs1.TDigest.Sha1);
			result.Base64HashPkcs10 = Convert.ToBase64String(result.HashPkcs10);
            // quita la envoltura principal
            TDer der = new TDer();
            bufferReq = der.DecodeItem(bufferReq);
            
            // Si por alguna razon la informacion es limitada termina la decodificacion
            if (bufferReq.Length <= 0)
                    return result;

            // Separa la informacion en Compendio
            der.Separate2Block(bufferReq, out result.Compendio, out bufferReq);

            // Quita la envoltura principal (30) del compendio
            byte[] compendio = der.DecodeItem(result.Compendio);

            // Separa la envoltura de la firma
            byte[] AlgorithmId;
            der.Separate2Block(bufferReq, out AlgorithmId, out bufferReq);

            // Obtiene la firma
            der.Separate2Block(bufferReq, out result.Sign, out bufferReq);

            // Separa el subject publickey y el attributes
            // Obtiene el subject publickey
            byte[] subjectPublicKey;
            // The leading body element is split off and discarded; in requests built here it is
            // the VerRequerimientoEx version item.
            der.Separate2Block(compendio, out subjectPublicKey, out compendio);

            // Obtiene el subject
			der.Separate2Block(compendio, out result.SubjectBin, out compendio);
            
            result.Subject = new TSubject(result.SubjectBin);

            // OIDS
            try
            {
                // Walks the subject the same way TSubject does, keeping every attribute in order.
                // Any exception leaves Oids null without stopping the rest of the parse.
                ArrayList arrayOids = new ArrayList();
                byte[] subject = der.DecodeItem(result.SubjectBin);

                byte[] bufferInf = null;
                do
                {
                    bufferInf = null;
                    der.Separate2Block(subject, out bufferInf, out subject);

                    if (bufferInf.Length <= 0)
                        break;

                    do
                    {
                        bufferInf = der.DecodeItem(bufferInf);
                    }while(bufferInf[0] != 0x06);

					byte[] oid = null;
					byte[] data = null;
                    der.Separate2Block(bufferInf, out oid, out data);

                    // An attribute with no value ends the walk, and later attributes are not
                    // collected.
                    if (data.Length <= 0)
                        break;

                    OidData oidData = new OidData();
					// The identifier and value are passed without their tags, while data[0] still
					// holds the value's tag for info and kOid.
					oidData.Oid = der.GetOidPublic(der.DecodeItem(oid));
					oidData.Data = der.DecodeItem(data);
                    oidData.info = BytesToString(data[0], oidData.Data);
                    oidData.InternalKind = data[0];

                    // Set Kind of data
                    oidData.kOid = kindOid.PrintableString;
                    if (data[0] == 12)
                        oidData.kOid = kindOid.UTF8;
                    else if (data[0] == 22)
                        oidData.kOid = kindOid.IA5String;
                    else if (data[0] == 3)
                        oidData.kOid = kindOid.BitString;

                    arrayOids.Add(oidData);
                } while (subject.Length > 0);
				result.Oids = new OidData[arrayOids.Count];
				for( int i = 0 ; i < arrayOids.Count ; i++ )
				{
					result.Oids[i] = (OidData)arrayOids[i];
				}
            }
            catch
            {
            }
            // Separa la llave publica
            byte[] publicKey = null;
            der.Separate2Block(compendio, out publicKey, out compendio);
            result.PublicKey = publicKey;
			// The hash is taken over the whole encoded key element, tag included.
			result.HashPublicKey = new TPkcs1().Digest( publicKey, TPkcs1.TDigest.Sha1 );
			result.Base64HashPublicKey = Convert.ToBase64String( result.HashPublicKey );

            // Challenga Password
            try
            {
                byte[] ChallengeP;
                result.ChallengePassword = new SChallengePassword();
                der.Separate2Block(compendio, out ChallengeP, out compendio);
                // Two decodes reach the identifier and set, and two more strip the set and the
                // string tag, leaving the raw password. A non-matching identifier leaves
                // ChallengePasswordBin null.
                byte[] challengePassword = der.DecodeItem(ChallengeP);

                if (challengePassword.Length > 0)
                {
                    byte[] bufferChallenge = der.DecodeItem(challengePassword);                    
					byte[] bufferId;
					byte[] bData; 

                    der.Separate2Block(bufferChallenge, out bufferId, out bData);

                    if (der.CompareArray(bufferId, TPkcs10.ChallengePasswordEx))
                        result.ChallengePassword.ChallengePasswordBin = der.DecodeItem(der.DecodeItem(bData));
				}
                if (bufferReq != null  && bufferReq.Length <= 0)
                    return result;
            }
            catch
            {
            }

            return result;
        }
	}
}
