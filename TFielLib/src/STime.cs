/*
 * Holds a calendar date and time as six plain integers and converts it to and from DateTime,
 * "yyyy-MM-dd HH:mm:ss" text and a DER-encoded time built and read through TDer. A KindDate value
 * chosen at construction decides whether the parsed fields are shifted between local time and UTC.
 * EncodeDate writes the fields back out without any time-zone shift. Compare checks the fields
 * against a compact yyMMddHHmmss string.
 */
using System;
using TFielLib;

namespace TFielLib
{
	public struct STime
	{
		/// <summary>
		/// The string constructor acts only on GMT. The byte constructor keeps GMT as read, treats
		/// Extended as a four-digit-year layout, and converts every other kind from UTC to local
		/// time.
		/// </summary>
		public enum KindDate
		{
			GMT,
			Local,
			Extended,
			UNSPECIFIED
		}

		// Fields
		public int year, month, day, hour, min, sec;

		// Methods
		public STime(DateTime dateTime)
		{
			this.year = (dateTime.Year);
			this.month = (dateTime.Month);
			this.day = (dateTime.Day);
			this.hour = (dateTime.Hour);
			this.min = (dateTime.Minute);
			this.sec = (dateTime.Second);
		}
		public STime(int year, int month, int day, int hour, int min, int sec)
		{
			this.year = year;
			this.month = month;
			this.day = day;
			this.hour = hour;
			this.min = min;
			this.sec = sec;
		}
		/// <summary>
		/// A missing space makes sDate[1] throw before any field is read. After that, each field
		/// that fails to parse becomes 0 and does not raise an error.
		/// </summary>
		public STime(string dateTime, STime.KindDate kindDate)
		{
			string[] sDate = dateTime.Split(' ');
			string[] sfechas = sDate[0].Split('-');
			string[] sLhoras = sDate[1].Split(':');
			try
			{
				this.year = int.Parse(sfechas[0]);
			}
			catch
			{
				this.year = 0;
			}

			try
			{
				this.month = int.Parse(sfechas[1]);
			}
			catch
			{
				this.month = 0;
			}

			try
			{
				this.day = int.Parse(sfechas[2]);
			}
			catch
			{
				this.day = 0;
			}

			try
			{
				this.hour = int.Parse(sLhoras[0]);
			}
			catch
			{
				this.hour = 0;
			}

			try
			{
				this.min = int.Parse(sLhoras[1]);
			}
			catch
			{
				this.min = 0;
			}

			try
			{
				this.sec = int.Parse(sLhoras[2]);
			}
			catch
			{
				this.sec = 0;
			}


			// DateTime.ToUniversalTime treats an Unspecified value as local time, so the fields
			// shift by the machine's UTC offset. With GMT, a month or day left at 0 by a failed
			// parse makes the DateTime constructor throw.
			if (kindDate == STime.KindDate.GMT)
			{
				DateTime genDate = new DateTime(this.year, this.month, this.day, this.hour, this.min, this.sec, 0, DateTimeKind.Unspecified);
			
				DateTime time1 = genDate.ToUniversalTime();

				this.year = time1.Year;
				this.month = time1.Month;
				this.day = time1.Day;
				this.hour = time1.Hour;
				this.min = time1.Minute;
				this.sec = time1.Second;
			}
		}

		/// <summary>
		/// The decoded content is read first as two-digit fields yyMMddHHmmss, and the year gets
		/// 2000 added.
		/// </summary>
		public STime(byte[] dateCoded, STime.KindDate kindDate)
		{
			TDer ObjTDer = new TDer();

			byte[] sTime = ObjTDer.DecodeItem(dateCoded);

			this.year = int.Parse(System.Text.Encoding.ASCII.GetString(sTime, 0, 2)) + 2000;
			this.month = int.Parse(System.Text.Encoding.ASCII.GetString(sTime, 2, 2));
			this.day = int.Parse(System.Text.Encoding.ASCII.GetString(sTime, 4, 2));
			this.hour = int.Parse(System.Text.Encoding.ASCII.GetString(sTime, 6, 2));
			this.min = int.Parse(System.Text.Encoding.ASCII.GetString(sTime, 8, 2));
			this.sec = int.Parse(System.Text.Encoding.ASCII.GetString(sTime, 10, 2));

			if (kindDate != STime.KindDate.GMT && kindDate != STime.KindDate.Extended)
			{
				DateTime dt = new DateTime(this.year, this.month, this.day, this.hour, this.min, this.sec,0,DateTimeKind.Utc);
				DateTime converted = dt.ToLocalTime();
				
				this.year = converted.Year;
				this.month = converted.Month;
				this.day = converted.Day;
				this.hour = converted.Hour;
				this.min = converted.Minute;
				this.sec = converted.Second;
			}
			// Extended skips the local conversion above. So the two-digit parse only has to yield
			// integers before every field is re-read with a four-digit year.
			if (kindDate == STime.KindDate.Extended)
			{
				this.year = int.Parse(System.Text.Encoding.ASCII.GetString(sTime, 0, 4));
				this.month = int.Parse(System.Text.Encoding.ASCII.GetString(sTime, 4, 2));
				this.day = int.Parse(System.Text.Encoding.ASCII.GetString(sTime, 6, 2));
				this.hour = int.Parse(System.Text.Encoding.ASCII.GetString(sTime, 8, 2));
				this.min = int.Parse(System.Text.Encoding.ASCII.GetString(sTime, 10, 2));
				this.sec = int.Parse(System.Text.Encoding.ASCII.GetString(sTime, 12, 2));
			}
		}

		/// <summary>
		/// Each field is written as two digits followed by Z, under DER tag 23, and no time-zone
		/// conversion is applied. For example, hour 9 and minute 5 give "0905".
		/// </summary>
		public byte[] EncodeDate()
		{
			string format = "{0:00}{1:00}{2:00}{3:00}{4:00}{5:00}Z";
		
			string sfecha = string.Format(format, (this.year - 2000), this.month, this.day, this.hour, this.min, this.sec);
			
			byte[] aux = System.Text.Encoding.ASCII.GetBytes(sfecha);
			TDer ObjTDer = new TDer();
			return ObjTDer.EncodeItem(23, 0, aux);
		}

		public string EncodeDate(int kindDate)
		{
			// This is the same layout the string constructor splits on spaces, dashes and colons,
			// so it can be parsed back.
			string format = "{0:0000}-{1:00}-{2:00} {3:00}:{4:00}:{5:00}";
			return string.Format(format, this.year, this.month, this.day, this.hour, this.min, this.sec);
		}

		/// <summary>
		/// Returns DateTime.Compare of this value against the parsed string, with the string's year
		/// read as two digits plus 2000. A short or non-numeric string, or an invalid date on
		/// either side, returns -10.
		/// </summary>
		public int Compare(string dateTimeZ)
		{
			int year;
			int month;
			int day;
			int hour;
			int min;
			int sec;

			try
			{
				year = int.Parse(dateTimeZ.Substring(0, 2)) + 2000;
				month = int.Parse(dateTimeZ.Substring(2, 2));
				day = int.Parse(dateTimeZ.Substring(4, 2));
				hour = int.Parse(dateTimeZ.Substring(6, 2));
				min = int.Parse(dateTimeZ.Substring(8, 2));
				sec = int.Parse(dateTimeZ.Substring(10, 2));
				
				DateTime dt = new DateTime(year, month, day, hour, min, sec);
				DateTime dtSource = new DateTime(this.year, this.month, this.day, this.hour, this.min, this.sec);

				int resul = DateTime.Compare(dtSource, dt);

				return resul; 
			}
			catch
			{
			}
			return -10;
		}

	}
}
