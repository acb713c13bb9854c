/*
 * Builds and reads certificate revocation lists as nested DER blocks, using TDer to encode and
 * split them and STime for dates. To issue a list, construct it from a DataTable of serial/date
 * rows and call CreateCompendio to build the unsigned body. That call also records the digest
 * block. Sign the body outside this class, then pass the signature to CreateCrl. To read a list,
 * construct it from the encoded bytes: the constructor fills Compendio, CrlSign, the two dates and
 * the revoked-entry block, which GetRevocateList turns into RevocateCert values.
 */
using System;
using System.Text;
using System.Collections;
using System.Data;

namespace TFielLib
{
	public class TCrl
	{
		/// <summary>
		/// Digest identifier blocks, chosen by kindDigest 1, 2 and 3 in CreateCompendio and placed
		/// into the body as they are.
		/// </summary>
		static public byte []RSAMd5Ex  = {0x30,0x0d,0x06,0x09,
			0x2a,0x86,0x48,0x86,0xf7,0x0d,
			0x01,0x01,0x04,0x05,0x00 };

		static public byte []RSASha1Ex = {0x30,0x0d,0x06,0x09,
			0x2a,0x86,0x48,0x86,0xf7,0x0d,
			0x01,0x01,0x05,0x05,0x00 };

		static public byte []RSASha256Ex = {0x30,0x0d,0x06,0x09,
			0x2a,0x86,0x48,0x86,0xf7,0x0d,
			0x01,0x01,0x0b,0x05,0x00 };

		/// <summary>
		/// Prefixed to every body CreateCompendio builds; its leading 0x02 is the byte the parsing
		/// constructor checks before it reads further.
		/// </summary>
		static public byte []VerCrlEx  = {0x02,0x01,0x01};
		/// <summary>
		/// Compared with the first part of an extension in the parsing constructor, and paired with
		/// the CRL number in CreateCompendio.
		/// </summary>
		static public byte []NoCrlEx  = {0x06,0x03,0x55,0x1d,
			0x14};

		static public byte []SubjectEx= {0x06,0x03,0x55,
			0x1d,0x23};

		public string OidDigest = "";
		public string DateNow = "";
		public string DateNext = "";
		/// <summary>
		/// The body with its outer wrapper, set by CreateCompendio or by the parsing constructor
		/// and reused by CreateCrl.
		/// </summary>
		public byte []Compendio = null;
		/// <summary>
		/// Set only by CreateCompendio; CreateCrl places it between the body and the signature, so
		/// CreateCompendio must run first.
		/// </summary>
		private byte []oidDigest = null;
		public byte []CrlSign = null;
		public DateTime DateTimeNow;
		public DateTime DateTimeNext;

		/// <summary>
		/// The wrapped sequence of revoked entries, or null when there are none; CreateCompendio
		/// embeds it and GetRevocateList unpacks it.
		/// </summary>
		private byte []revocateList = null;

		/// <summary>
		/// Column 0 of each row is read as a serial string and column 1 as a date string. Each row
		/// becomes a two-part sequence of the encoded serial and the encoded date, appended to
		/// revocateList.
		/// </summary>
		public TCrl(DataTable dataTable)
		{
			if(dataTable != null)
			{
				for(int i=0; i<dataTable.Rows.Count; i++)
				{
					string strSerial = dataTable.Rows[i].ItemArray[0].ToString();
                    string strDate = dataTable.Rows[i].ItemArray[1].ToString();

					TDer der = new TDer();

					TSerial a_cert_revoc_serial = new TSerial(strSerial);
					byte []aux = der.EncodeItem(2,0,a_cert_revoc_serial.serial);

					STime revDate = new STime(strDate, STime.KindDate.GMT);
					byte []stimebin = revDate.EncodeDate();

					aux = der.EncodeUnionBlocks(48,aux,stimebin);
					revocateList = der.UnionBlocks(revocateList, aux);
				}
			}
			// A null table or zero rows leaves revocateList null, so CreateCompendio leaves the
			// list out; otherwise all entries get one outer wrapper.
			if(revocateList != null)
			{
				TDer der = new TDer();
				revocateList = 	der.EncodeItem(48,0,revocateList);
			}
		}

		/// <summary>
		/// Strips the outer wrapper, then splits the content into body and signature. The body is
		/// read by position in the order CreateCompendio writes it: version, digest block,
		/// monoUsuario block, this date, next date, then the revoked list or the extensions.
		/// </summary>
		public TCrl(byte []dataCrl)
		{
			TDer der = new TDer();

			byte []pubKeyInfo = der.DecodeItem(dataCrl);
			der.Separate2Block(pubKeyInfo, out Compendio, out CrlSign);

			byte []tipoClave = null;
			byte []aux = der.DecodeItem(Compendio);

			der.Separate2Block(aux, out tipoClave, out aux);
			// If the leading byte of the version block or of either date block does not match,
			// parsing stops: the date strings stay empty and the DateTime fields keep their
			// defaults.
			if(tipoClave[0] != 0x02)
			{
				return;
			}

			byte []tmpOidDigest = null;
			byte []monoUsuario = null;
			byte []nDate = null;
			byte []xDate = null;

			der.Separate2Block(aux, out tmpOidDigest, out aux);
			der.Separate2Block(aux, out monoUsuario, out aux);
			der.Separate2Block(aux, out nDate, out aux);

			if(nDate[0] != 0x17)
			{
				return;
			}

			der.Separate2Block(aux, out xDate, out aux);
			if(xDate[0] != 0x17)
			{
				return;
			}
			DateNow  = GetStrDate(nDate);
			DateNext = GetStrDate(xDate);
			DateTimeNow  = GetDate(nDate);
			DateTimeNext = GetDate(xDate);

			byte []cert_revoc = null;
			// A block that starts with 0xa0 is treated as the extension block, so it moves to
			// cert_revoc and revocateList is cleared.
			der.Separate2Block(aux, out revocateList, out cert_revoc);
			if(revocateList[0] == 0xa0)
			{
				cert_revoc = revocateList;
				revocateList = null;
			}

			// Unwraps two levels to reach the first extension. When its identifier equals NoCrlEx,
			// the value is unwrapped too, but the result stays in local variables and no field is
			// set.
			if(cert_revoc != null)
			{
				cert_revoc = der.DecodeItem(cert_revoc);
				cert_revoc = der.DecodeItem(cert_revoc);
				byte []see = null;
				der.Separate2Block(cert_revoc, out see, out cert_revoc);
				if(see != null)
				{
					see = der.DecodeItem(see);
					byte []extension_valor = null;
					der.Separate2Block(see, out extension_valor, out see);
					if(der.CompareArray(extension_valor, NoCrlEx))
					{
						see = der.DecodeItem(see);
						if(see[0] == 0x02)
						{
							see = der.DecodeItem(see);
						}
					}
				}
			}
		}

		/// <summary>
		/// Drops the tag and length and returns the content bytes as ASCII text, without checking
		/// them.
		/// </summary>
		private string GetStrDate(byte []binary)
		{
			TDer tder = new TDer();
			binary = tder.DecodeItem(binary);
			return Encoding.ASCII.GetString(binary);
		}

		/// <summary>
		/// Reads six two-digit ASCII fields from the decoded content, and the year is offset by
		/// 2000, so digits NN become year 20NN. Characters after the twelfth are ignored, and
		/// content that is not digits makes int.Parse throw.
		/// </summary>
		private DateTime GetDate(byte []binary)				  // yymmddhhmmssz  
		{
			TDer tder = new TDer();
			binary = tder.DecodeItem(binary);

			int  year  = int.Parse(Encoding.ASCII  .GetString(binary,0,2)) + 2000;
			int  mon =   int.Parse(Encoding.ASCII  .GetString(binary,2,2));
			int  day =   int.Parse(Encoding.ASCII  .GetString(binary,4,2));
			int  hour =  int.Parse(Encoding.ASCII  .GetString(binary,6,2));
			int  min =   int.Parse(Encoding.ASCII  .GetString(binary,8,2));
			int  sec =   int.Parse(Encoding.ASCII  .GetString(binary,10,2));

			DateTime dtDate = new DateTime(year,mon,day,hour,min,sec,DateTimeKind.Utc);

			return dtDate;
		}

		/// <summary>
		/// One revoked entry as returned by GetRevocateList: serial holds the decoded serial
		/// content, and the time fields come from STime with Local kind.
		/// </summary>
		public struct RevocateCert
		{
			public byte []RazonRevocation;
			public byte []serial;
			public int year;
			public int month;
			public int day;
			public int hour;
			public int min;
			public int sec;
		};

		/// <summary>
		/// Builds the body in this order: VerCrlEx, digest block, subject, now, next, the revoked
		/// list if there is one, then the extension that carries noCrl. The parsing constructor
		/// depends on this order. A kindDigest outside 1 to 3 leaves oidDigest null.
		/// </summary>
		public byte []CreateCompendio(byte []subject, string now, string next,
			int kindDigest, long noCrl)
		{
			oidDigest = null;
			if(kindDigest == 1)
			{
				oidDigest = RSAMd5Ex;
			}
			if(kindDigest == 2)
			{
				oidDigest = RSASha1Ex;
			}
			if(kindDigest == 3)
			{
				oidDigest = RSASha256Ex;
			}
			STime stimeNow = new STime(now, STime.KindDate.GMT);
			byte []timeNow = stimeNow.EncodeDate();

			STime stimeNext = new STime(next, STime.KindDate.GMT);
			byte []timeNext = stimeNext.EncodeDate();

			TDer der = new TDer();

			// The CRL number is encoded as an integer inside an octet block and paired with
			// NoCrlEx. It is then wrapped twice more, the last time with 0xa0, which is the byte
			// the parser uses to tell it from the revoked list.
			byte []aux = der.LongToBytes(noCrl);
			aux = der.EncodeInteger(0x02, aux);
			aux = der.EncodeItem(0x04, 0, aux);

			byte []extension_no_crl = der.EncodeUnionBlocks(0x30, NoCrlEx, aux);

			byte []no_crl = null;
			no_crl = der.UnionBlocks(no_crl, extension_no_crl);
			no_crl = der.EncodeItem(0x30, 0, no_crl);
			no_crl = der.EncodeItem(0xa0, 0, no_crl);

			Compendio = der.UnionBlocks(VerCrlEx, oidDigest);
			Compendio = der.UnionBlocks(Compendio, subject);
			Compendio = der.UnionBlocks(Compendio, timeNow);
			Compendio = der.UnionBlocks(Compendio, timeNext);

			if(revocateList != null)
			{
				Compendio = der.UnionBlocks(Compendio, this.revocateList);
			}

			Compendio = der.UnionBlocks(Compendio, no_crl);

			Compendio = der.EncodeItem(48, 0, Compendio);
			return Compendio;
		}

		/// <summary>
		/// Wraps the signature, then joins body, digest block and signature under one 0x30 wrapper,
		/// using the values left by the last CreateCompendio call.
		/// </summary>
		public byte []CreateCrl(byte []compendioSigned)
		{
			TDer der = new TDer();
			byte []signature = der.EncodeItem(0x03, 0x01, compendioSigned);

			byte []aux = der.UnionBlocks(Compendio, oidDigest);
			return der.EncodeUnionBlocks(0x30, aux, signature);
		}

		/// <summary>
		/// The first pass strips the list wrapper and takes entries one at a time until none are
		/// left; the second pass splits each entry into serial and time. Exceptions are swallowed:
		/// in the first pass collection stops, and in the second the remaining entries keep default
		/// values.
		/// </summary>
		public RevocateCert []GetRevocateList()
		{
			ArrayList arrayList = new ArrayList();
			TDer der;
			byte []Lista, Items;
			try
			{
				der = new TDer();
				Lista = der.DecodeItem(revocateList);
				do
				{
					Items = null;
					der.Separate2Block(Lista, out Items, out Lista);
					if(Items != null)
					{
						arrayList.Add(Items);
					}
				}
				while(Lista.Length != 0);
			}
			catch
			{
			}
			
			RevocateCert []listRevocates = new RevocateCert[arrayList.Count];
			try
			{
				TDer th_aux = new TDer();
				for(int i=0;i<listRevocates.Length;i++)
				{
					byte []cert_revoc = th_aux.DecodeItem((byte []) arrayList[i]);
					byte []serial, stime;
					th_aux.Separate2Block(cert_revoc, out serial, out stime);

					listRevocates[i] = new RevocateCert();
					listRevocates[i].serial = th_aux.DecodeItem(serial);

					STime time_x = new STime(stime, STime.KindDate.Local);
					listRevocates[i].year = time_x.year;
					listRevocates[i].month = time_x.month;
					listRevocates[i].day = time_x.day;
					listRevocates[i].hour = time_x.hour;
					listRevocates[i].min = time_x.min;
					listRevocates[i].sec = time_x.sec;
				}
			}
			catch
			{
			}
			return listRevocates;
		}
	}
}
