/*
 * Builds a DER certificate request through TDer and the TOids constants. A request body
 * (Compendio) is assembled from a version block, a subject, a public key and a challenge-password
 * attribute. The body is then signed with a newly generated RSA key, or signed outside this class
 * and handed back through SetForceSign. The key-generating constructors also export the private
 * key, encrypted with a password-derived DES key. Results stay in public fields that the Save
 * methods write to disk.
 */
using System;
using System.IO;
using System.Collections;
using System.Data;
using System.Security.Cryptography;


namespace TFielLib
{
	public class TCreateRequerimient
	{
		public enum kindOid
		{
			IA5String,
			PrintableString,
			BitString,
			Auto
		}
		public struct OidData
		{
			public string Oid;
			public byte[] Data;
			public kindOid kOid;
			public string info;
		}

		/// <summary>
		/// The constructors fill these byte fields. Fields a given constructor does not set stay
		/// null, and saving a null field returns -1.
		/// </summary>
		public byte[] PrivateKey;
		public byte[] PublicKey;
		public byte[] Requerimient;
		public byte[] Compendio;

		/// <summary>
		/// Only the constructors that take sizeKey assign this. On other instances, SignData
		/// catches the resulting failure and returns null.
		/// </summary>
		private RSACryptoServiceProvider RSA;
		public TCreateRequerimient()
		{
		}
		/// <summary>
		/// The order matters. PublicKey must be set before CreateCompendio, which reads the field,
		/// and Compendio must exist before it is signed.
		/// </summary>
		public TCreateRequerimient(int sizeKey, OidData[] oidData, byte[] challengePassword, string secretWord, byte kindSign)
		{
			RSA = new RSACryptoServiceProvider(sizeKey);
			RSAParameters RSAParams = RSA.ExportParameters(true);

			PublicKey = GetPublicKey(RSAParams.Modulus, RSAParams.Exponent);
			PrivateKey = GetPrivateKey(RSAParams, System.Text.Encoding.ASCII.GetBytes(secretWord));

			byte[] subjectDER = EncodeOids(oidData);
			byte[] bChallenge = EncodeChallengePassword(challengePassword);
			Compendio = CreateCompendio(subjectDER, PublicKey, bChallenge);
			byte[] ReqSigned = SignData(kindSign, Compendio);

			// A kindSign of 0, or any value other than 1 or 2, makes SignData return null, which
			// leaves Requerimient null.
			Requerimient = ReqSigned == null ? null : CreateRequeriment(kindSign, Compendio, ReqSigned);
		}

		/// <summary>
		/// The given request is unwrapped one level by TDer.DecodeItem. A SEQUENCE of the encoded
		/// subject and challenge, wrapped in tag 0x04, is then appended inside a new outer
		/// SEQUENCE.
		/// </summary>
		public TCreateRequerimient(byte[] requeriment, OidData[] oidData, string strChallengePassword)
		{
			TDer ObjTDer = new TDer();
			
			requeriment = ObjTDer.DecodeItem(requeriment);
			Requerimient = EncodeOids(oidData);
			Requerimient = ObjTDer.EncodeUnionBlocks(0x30, Requerimient, EncodeChallengePassword(System.Text.Encoding.ASCII.GetBytes(strChallengePassword)));
			Requerimient = ObjTDer.EncodeItem(0x04, 0x00, Requerimient);
			Requerimient = ObjTDer.EncodeUnionBlocks(0x30, requeriment, Requerimient);
		}
		public TCreateRequerimient(byte[] requeriment, byte[] subjet, string strChallengePassword)
		{
			TDer ObjTDer = new TDer();
			
			requeriment = ObjTDer.DecodeItem(requeriment);
			Requerimient = ObjTDer.EncodeUnionBlocks(0x30, subjet, EncodeChallengePassword(System.Text.Encoding.ASCII.GetBytes(strChallengePassword)));
			Requerimient = ObjTDer.EncodeItem(0x04, 0x00, Requerimient);
			Requerimient = ObjTDer.EncodeUnionBlocks(0x30, requeriment, Requerimient);
		}


		public TCreateRequerimient(int sizeKey, byte[] subject, byte[] challengePassword, string secretWord, byte kindSign)
		{
			RSA = new RSACryptoServiceProvider(sizeKey);
			RSAParameters RSAParams = RSA.ExportParameters(true);

			PublicKey = GetPublicKey(RSAParams.Modulus, RSAParams.Exponent);
			PrivateKey = GetPrivateKey(RSAParams, System.Text.Encoding.ASCII.GetBytes(secretWord));

			byte[] subjectDER = subject;
			byte[] bChallenge = EncodeChallengePassword(challengePassword);
			Compendio = CreateCompendio(subjectDER, PublicKey, bChallenge);
			byte[] ReqSigned = SignData(kindSign, Compendio);

			Requerimient = ReqSigned == null ? null : CreateRequeriment(kindSign, Compendio, ReqSigned);
		}
		/// <summary>
		/// No key is held here, so Compendio has to be signed elsewhere and passed to SetForceSign
		/// to produce Requerimient.
		/// </summary>
		public TCreateRequerimient(byte[] subject, byte[] challengePassword, byte[] module, byte[] exponent) 
		{
			PublicKey = GetPublicKey(module, exponent);
			byte[] bChallenge = EncodeChallengePassword(challengePassword);
			Compendio = CreateCompendio(subject, PublicKey, bChallenge);
		}

		public TCreateRequerimient(byte[] subject, byte[] challengePassword, byte[] publicKey) 
		{
			PublicKey = publicKey;
			byte[] bChallenge = EncodeChallengePassword(challengePassword);
			Compendio = CreateCompendio(subject, PublicKey, bChallenge);
		}
			
		/// <summary>
		/// Needs Compendio from an earlier constructor. CompendioSigned must be the signature over
		/// those exact bytes, made with the hash that kindSign names.
		/// </summary>
		public void SetForceSign(byte kindSign, byte[] CompendioSigned)
		{
			Requerimient = CreateRequeriment(kindSign, Compendio, CompendioSigned);
		}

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
		/// kindSign 1 hashes with MD5 and 2 with SHA-1 before the RSA signature. A value of 0
		/// returns null, and any exception returns null.
		/// </summary>
		public byte[] SignData(byte kindSign, byte[] buffer)
		{
			try
			{
				HashAlgorithm evalue = null;
				if (kindSign == 1)
				{
					evalue = new MD5CryptoServiceProvider();
				}
				if (kindSign == 2)
				{
					evalue = new SHA1CryptoServiceProvider();
				}
				if (kindSign == 0)
				{
					return null;
				}
				byte[] signature = RSA.SignData(buffer, 0, buffer.Length, evalue);

				return signature;
			}
			catch
			{
			}
			return null;
		}
		public byte[] EncodeOids(OidData[] oidData)
		{
			TDer ObjTDer = new TDer();

			byte[] subject = new byte[0];

			// Each entry becomes SET { SEQUENCE { OID, value } } in array order, and the sets are
			// concatenated inside one SEQUENCE. An empty array gives an empty SEQUENCE.
			for (int u = 0; u < oidData.Length; u++)
			{
				byte[] chlDat = oidData[u].Data;
				
				byte kDat = 0x13;
				// Auto asks GetKindData for the tag. The explicit kinds override the default 0x13,
				// and only BitString passes 0x01 as the middle EncodeItem argument.
				if (oidData[u].kOid == kindOid.Auto)
					kDat = GetKindData(chlDat);
				if (oidData[u].kOid == kindOid.BitString)
					kDat = 0x03;
				if (oidData[u].kOid == kindOid.IA5String)
					kDat = 0x16;
				if (oidData[u].kOid == kindOid.PrintableString)
					kDat = 0x13;


				byte[] binData = ObjTDer.EncodeItem(kDat, (kDat == 0x03 ? (byte)0x01 : (byte)0x00), chlDat); 
				byte[] cOid = ObjTDer.EncodeItem(0x06, 0x00, GetBinName(oidData[u].Oid));
				byte[] a1 = ObjTDer.EncodeUnionBlocks(0x30, cOid, binData);
				byte[] a2 = ObjTDer.EncodeItem(0x31, 0x00, a1);
				subject = ObjTDer.UnionBlocks(subject, a2);
			}

			return ObjTDer.EncodeItem( 0x30, 0x00, subject);
		}
		/// <summary>
		/// The request is built as SEQUENCE { body, algorithm block, signature under tag 0x03 }. A
		/// kindSign other than 1 or 2 puts a two-byte zero block where the algorithm block goes.
		/// </summary>
		private byte[] CreateRequeriment(byte kindSign, byte[] binCompendio, byte[] binCompendioSigned)
		{
			byte[] aux_RSACertEx = new byte[2];
			if (kindSign == 1)
				aux_RSACertEx = TOids.RSAMd5Ex;
			if (kindSign == 2)
				aux_RSACertEx = TOids.RSASha1Ex;

			TDer ObjTDer = new TDer();
			byte[] llave = ObjTDer.EncodeItem(0x03, 0x01, binCompendioSigned);
			byte[] llaveSha = ObjTDer.UnionBlocks(aux_RSACertEx, llave);

			//segunda fase
			return ObjTDer.EncodeUnionBlocks(0x30, binCompendio, llaveSha);
		}
	
		/// <summary>
		/// Splits the first byte into two arcs. It is 0 below 40, 2 from 80 upward and 1 otherwise,
		/// so 0x2a gives "1 2 ". Later arcs span up to three bytes, with the high bit marking
		/// continuation, so 0x86 0x48 gives 6*128+72 = 840. Arcs are separated and followed by
		/// spaces. A final byte with its high bit set reads past the array.
		/// </summary>
		public string GetPublicName(byte[] oid)
		{
			int t1 = 1;
			if (oid[0] >= 0x50)
				t1 = 2;
			if (oid[0] < 0x28)
				t1 = 0;
			int t2 = oid[0] - 40 * t1;
			string ListOid = "" + t1 + " " + t2 + " ";
			int BytesOid = 1;
			while (BytesOid < oid.Length)
			{
				if (oid[BytesOid] >= 0x80 && oid[BytesOid + 1] >= 0x80)
				{
					int val = (oid[BytesOid] - 0x80) * 128 * 128 + (oid[BytesOid + 1] - 0x80) * 128 + oid[BytesOid + 2];
					ListOid += "" + val + " ";
					BytesOid += 3;
				}
				else
					if (oid[BytesOid] >= 0x80)
				{
					int val = (oid[BytesOid] - 0x80) * 128 + oid[BytesOid + 1];
					ListOid += "" + val + " ";
					BytesOid += 2;
				}
				else
				{
					ListOid += "" + oid[BytesOid] + " ";
					BytesOid++;
				}
			}
			return ListOid;
		}
		/// <summary>
		/// Reverses GetPublicName from dotted text. For "1.2.840", the first byte is 2+40*1 = 42,
		/// and 840 becomes 0x86 0x48. Only the last 7-bit group is built without 0x80, because
		/// groups are inserted at the front starting from the low bits. A zero arc adds a single 0.
		/// </summary>
		private byte[] GetBinName(string oidPublic)
		{
			
			string[] oidNum = oidPublic.Split('.');
			
			ArrayList oidName = new ArrayList();
			oidName.Add(int.Parse(oidNum[1]) + 40 * int.Parse(oidNum[0]));
			for (int i = 2; i < oidNum.Length; i++)
			{
				int val = int.Parse(oidNum[i]);
				ArrayList vAux = new ArrayList();
				int b = 0;
				if (val == 0)
					vAux.Add(0);
				while (val != 0)
				{
					if (b == 0)
						vAux.Insert(0, (val & 0x7F));
					else
						vAux.Insert(0, (val & 0x7F) + 0x80);
					val >>= 7;
					if (val == 0) 
						break;
					b++;
				}
				oidName.AddRange(vAux);
			}
			byte[] retB = new byte[oidName.Count];
			for (int i = 0; i < retB.Length; i++)
			{
				retB[i] = byte.Parse(oidName[i].ToString());
			}
			return retB;
		}
		/// <summary>
		/// Returns 0x16 if any byte falls outside space, '.', '/', digits and letters. Otherwise it
		/// returns 0x13. So "ABC 12" gives 0x13, and "a@b" gives 0x16 because of '@'.
		/// </summary>
		public byte GetKindData(byte[] data)
		{
			byte kDat = 0x13;

			for (int i = 0; i < data.Length; i++)
			{
				if (data[i] >= 0 && data[i] <= 31)
					kDat = 0x16;
				else if (data[i] >= 33 && data[i] <= 45)
					kDat = 0x16;
				else if (data[i] >= 58 && data[i] <= 64)
					kDat = 0x16;
				else if (data[i] >= 91 && data[i] <= 96)
					kDat = 0x16;
				else if (data[i] >= 123 && data[i] <= 255)
					kDat = 0x16;

			}
			return kDat;
		}

		/// <summary>
		/// Uses the same one-byte mapping of seven accented letters as TBase64.StringToBytes.
		/// </summary>
		public static byte[] StringToBytes(string str)
		{
			byte[] buffer = System.Text.Encoding.ASCII.GetBytes(str);
			for (int i = 0; i < str.Length; i++)
			{
				if (str[i] == '\u00e1')
				{
					buffer[i] = 225;
				}
				else if (str[i] == '\u00e9')
				{
					buffer[i] = 233;
				}
				else if (str[i] == '\u00ed')
				{
					buffer[i] = 237;
				}
				else if (str[i] == '\u00f3')
				{
					buffer[i] = 243;
				}
				else if (str[i] == '\u00fa')
				{
					buffer[i] = 250;
				}
				else if (str[i] == '\u00f1')
				{
					buffer[i] = 241;
				}
				else if (str[i] == '\u00d1')
				{
					buffer[i] = 209;
				}
			}
			return buffer;
		}

		/// <summary>
		/// Builds SEQUENCE { TOids.RSAKeyEx, tag 0x03 with 0x01 around SEQUENCE { modulus, exponent
		/// } }.
		/// </summary>
		private byte[] GetPublicKey(byte[] module, byte[] exponent)
		{
			TDer ObjTDer = new TDer();
			byte[] kMod = ObjTDer.EncodeInteger(0x02, module);
			byte[] kExp = ObjTDer.EncodeInteger(0x02, exponent);
			byte[] p1 = ObjTDer.EncodeUnionBlocks(0x30, kMod, kExp);
			p1 = ObjTDer.EncodeItem(0x03, 0x01, p1);
			return ObjTDer.EncodeUnionBlocks(0x30, TOids.RSAKeyEx, p1);
		}
		/// <summary>
		/// Builds [0] { SEQUENCE { TOids.ChallengePasswordEx, SET { PrintableString password } } }.
		/// The password bytes are used as given.
		/// </summary>
		private byte[] EncodeChallengePassword(byte[] challengePassword)
		{
			TDer ObjTDer = new TDer();
			byte[] retByte = ObjTDer.EncodeItem(0x13, 0x00, challengePassword);
			byte[] a1 = ObjTDer.EncodeUnionBlocks(0x30, TOids.ChallengePasswordEx, ObjTDer.EncodeItem(0x31, 0x00, retByte));

			return ObjTDer.EncodeItem(0xa0, 0x00, a1);
		}

		private byte[] CreateCompendio(byte[] subjectReq, byte[] publicKey, byte[] challengePassword)
		{
			TDer ObjTDer = new TDer();
			byte[] huella = ObjTDer.UnionBlocks(TOids.VerRequerimientoEx, subjectReq);
			// This reads the PublicKey field, not the publicKey argument. Every constructor that
			// reaches here assigns the field first.
			huella = ObjTDer.UnionBlocks(huella, PublicKey);
			
			return ObjTDer.EncodeUnionBlocks(0x30, huella, challengePassword);
		}
	
		/// <summary>
		/// Builds the RSA private key as version 0 followed by the eight integers from
		/// RSAParameters. It wraps that in an envelope of version 0, TOids.RSAKeyEx and an octet
		/// string, then encrypts the envelope.
		/// </summary>
		private byte[] GetPrivateKey(RSAParameters RSAParams,byte[] wordEncrypt)
		{
			TDer ObjTDer = new TDer();

			byte[] cero = ObjTDer.EncodeItem(0x02, 0x00, new byte[] { 0 });
			
			//se codifican los datos de la clave
			byte[] module = ObjTDer.EncodeInteger(0x02, RSAParams.Modulus);		
			byte[] exponent = ObjTDer.EncodeInteger(0x02, RSAParams.Exponent);		
			byte[] d = ObjTDer.EncodeInteger(0x02, RSAParams.D);
			byte[] p = ObjTDer.EncodeInteger(0x02, RSAParams.P);		
			byte[] q = ObjTDer.EncodeInteger(0x02, RSAParams.Q);
			byte[] dp = ObjTDer.EncodeInteger(0x02, RSAParams.DP);		
			byte[] dq = ObjTDer.EncodeInteger(0x02, RSAParams.DQ);		
			byte[] iq = ObjTDer.EncodeInteger(0x02, RSAParams.InverseQ);		
			
			//se crea privatekeyinfo
			byte[] privateKeyInfo = ObjTDer.UnionBlocks(cero, module);
			privateKeyInfo = ObjTDer.UnionBlocks(privateKeyInfo, exponent);
			privateKeyInfo = ObjTDer.UnionBlocks(privateKeyInfo, d);
			privateKeyInfo = ObjTDer.UnionBlocks(privateKeyInfo, p);
			privateKeyInfo = ObjTDer.UnionBlocks(privateKeyInfo, q);
			privateKeyInfo = ObjTDer.UnionBlocks(privateKeyInfo, dp);
			privateKeyInfo = ObjTDer.UnionBlocks(privateKeyInfo, dq);
			privateKeyInfo = ObjTDer.UnionBlocks(privateKeyInfo, iq);
			
			privateKeyInfo = ObjTDer.EncodeItem( 0x30, 0x00, privateKeyInfo);
			
			//ahora el sobre
			byte[] privateKeyInfodata = ObjTDer.UnionBlocks(cero, TOids.RSAKeyEx);
			privateKeyInfodata = ObjTDer.UnionBlocks(privateKeyInfodata, ObjTDer.EncodeItem(0x04, 0x00, privateKeyInfo));
			privateKeyInfodata = ObjTDer.EncodeItem(0x30, 0x00, privateKeyInfodata);
			

			MD5CryptoServiceProvider oMD5 = new MD5CryptoServiceProvider();

			//sal al azar; la llave sale de 2048 rondas de MD5 (PBES1)
			byte[] salt = new byte[8]; 
			// A new random salt on each call means the same password and key produce different
			// output every time.
			new RNGCryptoServiceProvider().GetBytes(salt);
			
			byte[] passwordSalt = ObjTDer.UnionBlocks(wordEncrypt, salt);
			byte[] md5 = oMD5.ComputeHash(passwordSalt);
			// One hash plus 2047 repeats makes 2048 rounds, the count encoded as 0x08 0x00 further
			// down.
			for (int i = 1; i < 2048; i++)
				md5 = oMD5.ComputeHash(md5);


			//clave final y para la operacion
			byte[] key = new byte[8];
			// The first 8 digest bytes form the DES key and the last 8 form the IV.
			Array.Copy(md5, 0, key, 0, 8);
			
			//Control de paridad DES
			for (int i = 0; i < 8; i++)
			{
				// Counts the set bits and flips the lowest bit when the count is even, so every
				// byte ends with odd parity. For example, 0x03 becomes 0x02.
				int val = 0;
				for (int o = 0; o < 8; o++)
				{
					int t = 1;
					t <<= o;
					if ((key[i] & t) != 0)
						val++;
				}
				if (val % 2 == 0)
					key[i] = (byte)(key[i] ^ 0x01);

			}
			
			//se saca el vector vi
			byte[] iv = new byte[8];
			Array.Copy(md5, 8, iv, 0, 8);

			//Rellenado de la oper
			int cont = 0;
			// Pads to the next multiple of 8, with every pad byte equal to the pad length. A
			// length of 1213 gets three bytes of 3, and a length already divisible by 8 gets eight
			// bytes of 8.
			int relleno = 8;
			//calculando el tamaño necesario
			while (cont < 8)
			{
				if ((privateKeyInfodata.Length + cont) % 8 == 0)
					break;
				cont++;
			}
			relleno = (cont == 0 ? 8 : cont);
			byte[] subKey = new byte[privateKeyInfodata.Length + relleno];
			Array.Copy(privateKeyInfodata, 0, subKey, 0, privateKeyInfodata.Length);
			cont = privateKeyInfodata.Length;
			while (cont < subKey.Length)
			{
				subKey[cont] = (byte)relleno;
				cont++;
			}
			
			
			//ahora encryptando
			DESCryptoServiceProvider DES = new DESCryptoServiceProvider();
			// Padding is turned off because it was already added by hand. DESCryptoServiceProvider
			// defaults to CBC mode, which is what the IV is for.
			DES.Padding = PaddingMode.None;
			ICryptoTransform Encrypt = DES.CreateEncryptor(key, iv);

			byte[] encrypt = Encrypt.TransformFinalBlock(subKey, 0, subKey.Length);

			encrypt = ObjTDer.EncodeItem(0x04, 0x00, encrypt);


			//de aqui hay que sacar la ultima oper
			byte[] iterationCount = ObjTDer.EncodeItem(0x02, 0x00, new byte[] { 0x08, 0x00 });
			byte[] saltOctets = ObjTDer.EncodeItem(0x04, 0x00, salt);
			byte[] encryptionAlgorithm = ObjTDer.EncodeUnionBlocks(0x30, saltOctets, iterationCount);
			encryptionAlgorithm = ObjTDer.EncodeUnionBlocks(0x30, TOids.RSADesCbc, encryptionAlgorithm);
			return ObjTDer.EncodeUnionBlocks(0x30, encryptionAlgorithm, encrypt);
		}

	}
}
