/*
 * Holds a serial number as raw bytes and converts it to and from hexadecimal text through TBase64.
 */
using TFielLib;
namespace TFielLib
{
	public class TSerial
	{
		public byte[] serial;
		public TSerial(){}
		public TSerial(byte[] serial){this.serial = serial;}
		public TSerial(string hexSerial){this.serial = new TBase64().HexToBin(hexSerial);}
		public string HexSerial{
			get{return new TBase64().BinToHex(this.serial);}
			set{this.serial = new TBase64().HexToBin(value);}
		}
	}
}
