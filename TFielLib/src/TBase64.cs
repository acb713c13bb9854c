/*
 * Offers conversion helpers around certificate and DER data. These cover PEM wrapping and
 * unwrapping of Base64, dot-separated hex dumps, text to bytes that keeps seven accented Spanish
 * letters as single bytes, decoding of DER string contents by tag, and a Base64 digest.
 */
using System;
using System.Data;
using System.Security.Cryptography;


namespace TFielLib
{
	public class TBase64
	{
		public string Bin2PEM(byte[] binCert)
		{
			string strCertB64 = Convert.ToBase64String(binCert);

			// The loop puts a line break after every 64 characters. Each break adds two
			// characters, so the next position is 66 further on. A 200-character string ends up as
			// lines of 64, 64, 64 and 8 characters.
			for (int i = 64; i < strCertB64.Length; strCertB64 = strCertB64.Insert(i, "\r\n"), i += 66)
				;
			strCertB64 = string.Format("-----BEGIN CERTIFICATE-----\r\n{0}\r\n-----END CERTIFICATE-----", strCertB64);

			return strCertB64;
		}

		public byte[] PEM2Bin(byte[] pemCert)
		{
			string Tpem = System.Text.Encoding.ASCII.GetString(pemCert);
			return this.PEM2Bin(Tpem);
		}

		public byte[] PEM2Bin(string pemCert)
		{
			// The body is taken to start at the first 'M' within the first 50 characters, so input
			// shorter than 50 characters makes IndexOf throw. Everything from the first '-'
			// onward, which is the END line, is cut off. Returns null if no 'M' is found or the
			// Base64 is invalid.
			int i = pemCert.IndexOf("M", 0, 50);
			if (i == -1)
			{
				return null;
			}
			pemCert = pemCert.Remove(0, i);
			i = pemCert.IndexOf("-", 0, pemCert.Length);
			if (i != -1)
			{
				pemCert = pemCert.Remove(i, pemCert.Length - i);
			}
			pemCert = pemCert.Replace("\r", "");
			pemCert = pemCert.Replace("\n", "");
			try
			{
				byte[] decodeCert = Convert.FromBase64String(pemCert);
				return decodeCert;
			}
			catch
			{
			}
			return null;
		}

		/// <summary>
		/// Reverses BinToHex. For example, "0a.ff" gives { 0x0a, 0xff }. An empty string splits
		/// into one empty part, and int.Parse throws on it.
		/// </summary>
		public byte[] HexToBin(string buffer)
		{
			string[] sHex = buffer.Split('.');
			byte[] bHex = new byte[sHex.Length];

			for (int i = 0; i < sHex.Length; i++)
				bHex[i] = (byte)int.Parse(sHex[i], System.Globalization.NumberStyles.HexNumber);
			return bHex;
		}
	
		public string BinToHex(byte[] buffer)
		{
			if (buffer == null)
			{
				return "";
			}
			string rHex = "";

			for (int i = 0; i < buffer.Length; i++)
				rHex += string.Format("{0:x2}", buffer[i]) + (i < buffer.Length - 1 ? "." : "");
			return rHex;
		}
		/// <summary>
		/// A line break comes before every max-th byte. The separating dot is still added first, so
		/// a line ends with "." before the break. With max 2, bytes 1, 2 and 3 give "01.02.\r\n03".
		/// </summary>
		public string BinToHex(int max, byte[] buffer)
		{
			if (buffer == null)
			{
				return "";
			}

			int i = 0;
			string rHex = "";
			for (int Bytes = 0; Bytes < buffer.Length; Bytes++)
			{
				if (i == max)
				{
					rHex += "\r\n";
					i = 0;
				}
				rHex += string.Format("{0:x2}", buffer[Bytes]) + (Bytes < buffer.Length - 1 ? "." : "");

				i++;
			}
			return rHex;
		}


		public byte[] StringToBytes(string str)
		{
			// The ASCII encoder gives one byte per character and turns non-ASCII into '?'. The
			// loop then writes the Latin-1 byte back at the same index for á, é, í, ó, ú, ñ and Ñ.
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
		public string BytesToStringxx(byte[] buffer)
		{
			// ASCII decoding turns bytes above 127 into '?', one character per byte. Each mapped
			// byte then replaces its character at the same index, so later indices stay aligned.
			string str = System.Text.Encoding.ASCII.GetString(buffer);
		
			for (int i = 0; i < buffer.Length; i++)
			{
				string aux = "";
				if (buffer[i] == 225)
				{
					aux = "á";
				}
				else if (buffer[i] == 233)
				{
					aux = "é";
				}
				else if (buffer[i] == 237)
				{
					aux = "í";
				}
				else if (buffer[i] == 243)
				{
					aux = "ó";
				}
				else if (buffer[i] == 250)
				{
					aux = "ú";
				}
				else if (buffer[i] == 241)
				{
					aux = "ñ";
				}
				else if (buffer[i] == 209)
				{
					aux = "Ñ";
				}
				if (aux != "")
				{
					str = str.Remove(i, 1);
					str = str.Insert(i, aux);
				}
			}
			return str;
		}
		
		/// <summary>
		/// kind is the DER tag: 0x1e BMPString, 0x13 PrintableString, 22 IA5String, 20 T61String,
		/// 0x03 BIT STRING and 0x0c UTF8String. Any other tag, or a null or empty buffer, gives "".
		/// The three string branches map each non-zero byte to one character and drop zero bytes.
		/// </summary>
		public string BytesToString(byte kind, byte[] buffer)
		{
			string str = "";
			if (buffer == null)
			{
				return str;
			}
			if (buffer.Length <= 0)
			{
				return str;
			}
			//aqui si el tipo de dato es un string
			if (kind == 0x1e)
			{
				for (int i = 0; i < buffer.Length; i++)
				{
					if (buffer[i] != 0)
					{
						string aux = "" + (char)buffer[i];
						if (buffer[i] == 225)
							aux = "á";
						else if (buffer[i] == 233)
							aux = "é";
						else if (buffer[i] == 237)
							aux = "í";
						else if (buffer[i] == 243)
							aux = "ó";
						else if (buffer[i] == 250)
							aux = "ú";
						else if (buffer[i] == 241)
							aux = "ñ";
						else if (buffer[i] == 209)
							aux = "Ñ";
						str += aux;
					}
				}
			}
			if ( kind == 0x13 || kind == 22 )
			{
				for (int i = 0; i < buffer.Length; i++)
				{
					if (buffer[i] != 0)
					{
						string aux = "" + (char)buffer[i];
						if (buffer[i] == 225)
							aux = "á";
						else if (buffer[i] == 233)
							aux = "é";
						else if (buffer[i] == 237)
							aux = "í";
						else if (buffer[i] == 243)
							aux = "ó";
						else if (buffer[i] == 250)
							aux = "ú";
						else if (buffer[i] == 241)
							aux = "ñ";
						else if (buffer[i] == 209)
							aux = "Ñ";
						str += aux;
					}
				}
			}
			// This tag uses its own byte values for the same seven letters, for example 160 for á,
			// instead of the Latin-1 values used above.
			if ( kind == 20 )
			{
				for (int i = 0; i < buffer.Length; i++)
				{
					if (buffer[i] != 0)
					{
						string aux = "" + (char)buffer[i];
						if (buffer[i] == 160)
							aux = "á"; 
						else if (buffer[i] == 130)
							aux = "é";
						else if (buffer[i] == 161)
							aux = "í";
						else if (buffer[i] == 162)
							aux = "ó";
						else if (buffer[i] == 163)
							aux = "ú";
						else if (buffer[i] == 164)
							aux = "ñ";
						else if (buffer[i] == 165)
							aux = "Ñ";
						str += aux;
					}
				}
			}	
			// The first content byte is skipped before the rest is read as ASCII.
			if (kind == 0x03)
			{
				str = System.Text.Encoding.ASCII.GetString(buffer, 1, buffer.Length - 1);
			}
			if (kind == 0x0c)
			{
				str = System.Text.Encoding.UTF8.GetString(buffer);
			}				

			return str;
		}


		/// <summary>
		/// kindDigest 1 selects MD5, 2 selects SHA-1 and 3 selects SHA-256. Any other value
		/// Base64-encodes bData itself without hashing.
		/// </summary>
		public string GetBase64Hash(byte[] bData,byte kindDigest)
		{
			byte[] hash = null;
			if ( kindDigest == 1 )
			{
				MD5CryptoServiceProvider md5 = new MD5CryptoServiceProvider();
				hash = md5.ComputeHash(bData);
			}
			else if ( kindDigest == 2 )
			{
				SHA1CryptoServiceProvider sha1 = new SHA1CryptoServiceProvider();
				hash = sha1.ComputeHash(bData);				
			}
			else if ( kindDigest == 3 )
			{
				SHA256Managed sha256 = new SHA256Managed();
				hash = sha256.ComputeHash(bData);
			}
			else
				hash = bData;
			return Convert.ToBase64String(hash);
		}
	}
}
