/*
 * Declares three field-only value structs: one of subject attribute strings, one pairing an OID in
 * text and binary form with a raw value and a KindCode byte, and one holding Compendio, kSingOid,
 * kSing and Sign.
 */
namespace TFielLib
{
	public struct SAttributes {
		public string commonName;
		public string countryName;
		public string localityName;
		public string statePrivaceName;
		public string organization;
		public string organizationUnitName;
		public string emailAddress;
		public string registryFederal;
		public string postalCode;
		public string academicDegree;
		public string address;
		public string optAddress;
		public string description;
		public string Curp;
		public string Telephone;
		public string NoEmploy;
	}
	public struct SAttributesExtended {
		public byte[] OidBinary;
		public string Oid;
		public byte[] val;
		public byte KindCode;
	}
	public struct SCompendio {
		public byte[] Compendio;
		public byte[] kSingOid;
		public byte kSing;
		public byte[] Sign;
	}
}
