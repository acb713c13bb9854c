/*
 * Holds DER identifier byte sequences and uses them to read and write certificate subject names
 * and to split an RSA public key into its parts. SSubject keeps one encoded buffer, AttributeBin.
 * The StrAttribute getter walks its entries and matches each identifier against TOids fields, and
 * its setter rebuilds the buffer from the non-empty string fields. OidAttribute lists every entry
 * without matching. SPublicKey parses a key when it is assigned and caches its size, modulus and
 * exponent. TAttributes.GetOid finds one identifier's value in an unwrapped entry list.
 */
using System;
using System.Collections;
using System.Text;
namespace TFielLib
{
	/// <summary>
	/// Fields that start with 0x06 are whole encoded identifiers, with tag and length, so they can
	/// be compared byte for byte with an identifier block split out of a parsed entry. The three
	/// RSA fields instead start with 0x30 and end with 0x05,0x00, so each is a complete algorithm
	/// sequence. RazonRevocationEx has extra bytes after its identifier, and the last three fields
	/// are short encoded integers, one wrapped in 0xA0.
	/// </summary>
	internal class TOids
	{
		public static byte[] CommonNameEx = new byte[]{0x06,0x03,0x55,0x04,0x03 };
		public static byte[] CountryNameEx = new byte[]{0x06,0x03,0x55,0x04,0x06};
		public static byte[] LocalityNameEx = new byte[]{0x06,0x03,0x55,0x04,0x07};
		public static byte[] StatePrivaceNameEx = new byte[]{0x06,0x03,0x55,0x04,0x08};
		public static byte[] OrganizationEx = new byte[]{0x06,0x03,0x55,0x04,0x0A};
		public static byte[] OrganizationUnitNameEx = new byte[]{0x06,0x03,0x55,0x04,0x0B};
		public static byte[] EmailAddressEx = new byte[]{0x06,0x09,0x2A,0x86,0x48,0x86,0xF7,0x0D,0x01,0x09,0x01};
		public static byte[] RegistryFederalEx = new byte[]{0x06,0x03,0x55,0x04,0x2D};
		public static byte[] PostalCodeEx = new byte[]{0x06,0x03,0x55,0x04,0x11};
		public static byte[] AcademicDegreeEx = new byte[]{0x06,0x03,0x55,0x04,0x0C};
		public static byte[] AddressEx = new byte[]{0x06,0x03,0x55,0x04,0x09};
		public static byte[] OptAddressEx = new byte[]{0x06,0x03,0x55,0x04,0x10};
		public static byte[] CurpEx = new byte[]{0x06,0x03,0x55,0x04,0x05};
		public static byte[] TelefonoEx = new byte[]{0x06,0x03,0x55,0x04,0x14};
		public static byte[] NoEmpleado = new byte[]{0x06,0x03,0x55,0x04,0x1E};
		public static byte[] DescriptionEx  = new byte[]{0x06,0x03,0x55,0x04,0x0D};
		public static byte[] Passport  = new byte[]{0x06,0x03,0x55,0x04,0x02};
		public static byte[] ChallengePasswordEx  = new byte[]{0x06,0x09,0x2A,0x86,0x48,0x86,0xF7,0x0D,0x01,0x09,0x07};

		public static byte[] NoCrlEx = new byte[]{0x06,0x03,0x55,0x1D,0x14};
		public static byte[] SubjectBuffEx = new byte[]{0x06,0x03,0x55,0x1D,0x23};
		public static byte[] KeyUsage = new byte[]{0x06,0x03,0x55,0x1D,0x0F};
		public static byte[] NetscapeCertType = new byte[]{0x06,0x09,0x60,0x86,0x48,0x01,0x86,0xF8,0x42,0x01,0x01};
		public static byte[] BasicConstraints = new byte[]{0x06,0x03,0x55,0x1D,0x13};
		public static byte[] RSADesCbc = new byte[]{0x06,0x09,0x2A,0x86,0x48,0x86,0XF7,0x0D,0x01,0x05,0x03};

		public static byte[] VerificadoresValidezEx = new byte[]{ 0x06,0x08,0x2B,0x06,0x01,0x05,0x05,0x07,0x01,0x01};
		public static byte[] OCSPEx = new byte[]{0x06,0x08,0x2b,0x06,0x01,0x05,0x05,0x07,0x30,0x01};
		public static byte[] CRLEx = new byte[]{0x06,0x03,0x55,0x1d,0x1f};
		public static byte[] RazonRevocationEx = new byte[]{0x06,0x03,0x55,0x1d,0x15,0x04,0x03,0x0a,0x01,0x01};

		public static byte[] RSAKeyEx = new byte[]{0x30,0x0D,0x06,0x09,0x2A,0x86,0x48,0x86,0xF7,0x0D,0x01,0x01,0x01,0x05,0x00};
		public static byte[] RSAMd5Ex = new byte[]{0x30,0x0D,0x06,0x09,0x2A,0x86,0x48,0x86,0xF7,0x0D,0x01,0x01,0x04,0x05,0x00};
		public static byte[] RSASha1Ex = new byte[]{0x30,0x0D,0x06,0x09,0x2A,0x86,0x48,0x86,0xF7,0x0D,0x01,0x01,0x05,0x05,0x00};

		public static byte[] VerRequerimientoEx = new byte[]{0x02,0x01,0x00};
		public static byte[] VerCertificateEx = new byte[]{0xA0,0x03,0x02,0x01,0x02};
		public static byte[] VerCrlEx = new byte[]{0x02,0x01,0x01};
	}
	/// <summary>
	/// Both properties work directly on AttributeBin, so the getters reflect whatever was last
	/// assigned, including a value written by the StrAttribute setter.
	/// </summary>
	public struct SSubject
	{
		public byte[] AttributeBin;
		public SAttributes StrAttribute
		{
			get{
				TDer der = new TDer();
				SAttributes attributes = new SAttributes();
				// The first DecodeItem unwraps the outer sequence. Each Separate2Block call then
				// splits off the first entry and writes the rest back into partAttribute, so every
				// pass advances by one entry until nothing remains.
				byte[] partAttribute = der.DecodeItem(this.AttributeBin);
				do
				{
					byte[] attr = null;
					der.Separate2Block(partAttribute,out attr,out partAttribute);
					// An empty first block ends parsing early, even if bytes remain after it.
					if(attr.Length<=0) break;
					// Entries are nested, a set holding a sequence, so DecodeItem is repeated
					// until the buffer starts with the identifier tag 0x06. The do form always
					// unwraps at least once.
					do
					{
						attr = der.DecodeItem(attr);
					}while(attr[0]!=0x06);
					byte[] subject = null;
					byte[] oid = null;
					// Despite the names, subject receives the encoded identifier that is compared
					// with TOids below, and oid receives the tagged value that follows it.
					der.Separate2Block(attr,out subject,out oid);
					if(oid.Length>0)
					{
						TBase64 b64 = new TBase64();
						// The value's tag byte, oid[0], is passed to BytesToString together with
						// the decoded content.
						string buffer = b64.BytesToString(oid[0],der.DecodeItem(oid));
						// Identifiers that are not in this chain, such as Passport or
						// ChallengePasswordEx, are ignored. A repeated identifier overwrites the
						// earlier value, so the last occurrence wins.
						if(der.CompareArray(subject , TOids.CommonNameEx))
					{
						attributes.commonName = buffer;
					}
					else if(der.CompareArray(subject , TOids.CountryNameEx))
					{
						attributes.countryName = buffer;
					}
					else if(der.CompareArray(subject , TOids.LocalityNameEx))
					{
						attributes.localityName = buffer;
					}
					else if(der.CompareArray(subject , TOids.StatePrivaceNameEx))
					{
						attributes.statePrivaceName = buffer;
					}
					else if(der.CompareArray(subject , TOids.OrganizationEx))
					{
						attributes.organization = buffer;
					}
					else if(der.CompareArray(subject , TOids.OrganizationUnitNameEx))
					{
						attributes.organizationUnitName = buffer;
					}
					else if(der.CompareArray(subject , TOids.EmailAddressEx))
					{
						attributes.emailAddress = buffer;
					}
					else if(der.CompareArray(subject , TOids.RegistryFederalEx))
					{
						attributes.registryFederal = buffer;
					}
					else if(der.CompareArray(subject , TOids.PostalCodeEx))
					{
						attributes.postalCode = buffer;
					}
					else if(der.CompareArray(subject , TOids.AcademicDegreeEx))
					{
						attributes.academicDegree = buffer;
					}
					else if(der.CompareArray(subject , TOids.AddressEx))
					{
						attributes.address = buffer;
					}
					else if(der.CompareArray(subject , TOids.DescriptionEx))
					{
						attributes.description = buffer;
					}
					else if(der.CompareArray(subject , TOids.OptAddressEx))
					{
						attributes.optAddress = buffer;
					}
					else if(der.CompareArray(subject , TOids.CurpEx))
					{
						attributes.Curp = buffer;
					}
					else if(der.CompareArray(subject , TOids.TelefonoEx))
					{
						attributes.Telephone = buffer;
					}
					else if(der.CompareArray(subject , TOids.NoEmpleado))
					{
						attributes.NoEmploy = buffer;
					}
					}
				}while(partAttribute.Length>0);
				return attributes;
			}
			set{
				// Only the fields tested below are written. description, Curp, Telephone and
				// NoEmploy are not encoded, so after a set they are absent from AttributeBin even
				// if the getter could read them before.
				SAttributes attribute = (SAttributes)value;
				// Starts empty, and each present field appends one entry. The output order is
				// therefore the order of these checks, not the order of any earlier buffer.
				byte[] attributeData = new byte[]{};
				TDer der = new TDer();
				if(attribute.commonName!="" && attribute.commonName!=null)
				{
					// Each entry is a set (0x31) holding a sequence (0x30) of the identifier and a
					// PrintableString (0x13). Encoding.ASCII turns any non-ASCII character into
					// '?'.
					byte[] subjectPrint = der.EncodeItem(0x13,0,Encoding.ASCII.GetBytes(attribute.commonName));
					byte[] subjectName = der.EncodeItem(0x31,0,der.EncodeUnionBlocks(0x30,TOids.CommonNameEx,subjectPrint));
					attributeData = der.UnionBlocks(attributeData,subjectName);
				}
				if(attribute.countryName!="" && attribute.countryName!=null)
				{
					byte[] subjectPrint = der.EncodeItem(0x13,0,Encoding.ASCII.GetBytes(attribute.countryName));
					byte[] subjectName = der.EncodeItem(0x31,0,der.EncodeUnionBlocks(0x30,TOids.CountryNameEx,subjectPrint));
					attributeData = der.UnionBlocks(attributeData,subjectName);
				}
				if(attribute.localityName!="" && attribute.localityName!=null)
				{
					byte[] subjectPrint = der.EncodeItem(0x13,0,Encoding.ASCII.GetBytes(attribute.localityName));
					byte[] subjectName = der.EncodeItem(0x31,0,der.EncodeUnionBlocks(0x30,TOids.LocalityNameEx,subjectPrint));
					attributeData = der.UnionBlocks(attributeData,subjectName);
				}
				if(attribute.statePrivaceName!="" && attribute.statePrivaceName!=null)
				{
					byte[] subjectPrint = der.EncodeItem(0x13,0,Encoding.ASCII.GetBytes(attribute.statePrivaceName));
					byte[] subjectName = der.EncodeItem(0x31,0,der.EncodeUnionBlocks(0x30,TOids.StatePrivaceNameEx,subjectPrint));
					attributeData = der.UnionBlocks(attributeData,subjectName);
				}
				if(attribute.organization!="" && attribute.organization!=null)
				{
					byte[] subjectPrint = der.EncodeItem(0x13,0,Encoding.ASCII.GetBytes(attribute.organization));
					byte[] subjectName = der.EncodeItem(0x31,0,der.EncodeUnionBlocks(0x30,TOids.OrganizationEx,subjectPrint));
					attributeData = der.UnionBlocks(attributeData,subjectName);
				}
				if(attribute.organizationUnitName!="" && attribute.organizationUnitName!=null)
				{
					byte[] subjectPrint = der.EncodeItem(0x13,0,Encoding.ASCII.GetBytes(attribute.organizationUnitName));
					byte[] subjectName = der.EncodeItem(0x31,0,der.EncodeUnionBlocks(0x30,TOids.OrganizationUnitNameEx,subjectPrint));
					attributeData = der.UnionBlocks(attributeData,subjectName);
				}
				if(attribute.emailAddress!="" && attribute.emailAddress!=null)
				{
					// Email is the one field encoded as IA5String (0x16) instead of 0x13.
					byte[] subjectPrint = der.EncodeItem(0x16,0,Encoding.ASCII.GetBytes(attribute.emailAddress));
					byte[] subjectName = der.EncodeItem(0x31,0,der.EncodeUnionBlocks(0x30,TOids.EmailAddressEx,subjectPrint));
					attributeData = der.UnionBlocks(attributeData,subjectName);
				}
				if(attribute.registryFederal!="" && attribute.registryFederal!=null)
				{
					// This field is encoded with tag 0x03 and a second argument of 0x01, the same
					// pair that CodedPublicKey uses, unlike the 0x13 and 0 of the other fields.
					byte[] subjectPrint = der.EncodeItem(0x03,0x01,Encoding.ASCII.GetBytes(attribute.registryFederal));
					byte[] subjectName = der.EncodeItem(0x31,0,der.EncodeUnionBlocks(0x30,TOids.RegistryFederalEx,subjectPrint));
					attributeData = der.UnionBlocks(attributeData,subjectName);
				}
				if(attribute.postalCode!="" && attribute.postalCode!=null)
				{
					byte[] subjectPrint = der.EncodeItem(0x13,0,Encoding.ASCII.GetBytes(attribute.postalCode));
					byte[] subjectName = der.EncodeItem(0x31,0,der.EncodeUnionBlocks(0x30,TOids.PostalCodeEx,subjectPrint));
					attributeData = der.UnionBlocks(attributeData,subjectName);
				}
				if(attribute.academicDegree!="" && attribute.academicDegree!=null)
				{
					byte[] subjectPrint = der.EncodeItem(0x13,0,Encoding.ASCII.GetBytes(attribute.academicDegree));
					byte[] subjectName = der.EncodeItem(0x31,0,der.EncodeUnionBlocks(0x30,TOids.AcademicDegreeEx,subjectPrint));
					attributeData = der.UnionBlocks(attributeData,subjectName);
				}
				if(attribute.address!="" && attribute.address!=null)
				{
					byte[] subjectPrint = der.EncodeItem(0x13,0,Encoding.ASCII.GetBytes(attribute.address));
					byte[] subjectName = der.EncodeItem(0x31,0,der.EncodeUnionBlocks(0x30,TOids.AddressEx,subjectPrint));
					attributeData = der.UnionBlocks(attributeData,subjectName);
				}
				if(attribute.optAddress!="" && attribute.optAddress!=null)
				{
					byte[] subjectPrint = der.EncodeItem(0x13,0,Encoding.ASCII.GetBytes(attribute.optAddress));
					byte[] subjectName = der.EncodeItem(0x31,0,der.EncodeUnionBlocks(0x30,TOids.OptAddressEx,subjectPrint));
					attributeData = der.UnionBlocks(attributeData,subjectName);
				}
				// One outer sequence wraps all entries. This is the layer the getters remove with
				// their first DecodeItem call.
				AttributeBin = der.EncodeItem(0x30,0,attributeData);
			}
		}
		/// <summary>
		/// Returns every entry in order, without filtering by the TOids table. Each result keeps
		/// the encoded identifier, its converted form, the unwrapped value and the value's tag
		/// byte.
		/// </summary>
		public SAttributesExtended[] OidAttribute{
			get{
				TDer der = new TDer();
				ArrayList attributes = new ArrayList();
				byte[] oidDataClass = der.DecodeItem(this.AttributeBin);
				do
				{
					byte[] oidPart = null;
					der.Separate2Block(oidDataClass,out oidPart,out oidDataClass);
					if(oidPart.Length<=0) break;
					do{
						oidPart = der.DecodeItem(oidPart);
					}while(oidPart[0]!=0x06);
					byte[] part1 = null;
					byte[] dataAttr = null;
					der.Separate2Block(oidPart,out part1,out dataAttr);
					// Unlike StrAttribute, an entry with no value stops the whole scan instead of
					// being skipped, so no later entry is returned.
					if(dataAttr.Length<=0) break;
					SAttributesExtended attr = new SAttributesExtended();
					attr.OidBinary = part1;
					// OidBinary keeps the full encoding so it can be compared byte for byte with
					// TOids fields, while GetOidPublic receives the result of DecodeItem on it.
					attr.Oid = der.GetOidPublic(der.DecodeItem(part1));
					attr.val = der.DecodeItem(dataAttr);
					// KindCode is taken from dataAttr, which is still encoded, so it is the
					// value's tag byte.
					attr.KindCode = dataAttr[0];
					attributes.Add(attr);
				}while(oidDataClass.Length>0);
				// The ArrayList is copied into a typed array. With no entries, the result is an
				// empty array rather than null.
				SAttributesExtended[] attrRet = new SAttributesExtended[attributes.Count];
				for(int i=0;i<attributes.Count;i++)
				{
					attrRet[i] = (SAttributesExtended)attributes[i];
				}
				return attrRet;
			}
		}
	}
	/// <summary>
	/// The key is parsed once, when PublicKey is set, and modulus, exponent and bit size are
	/// cached. Until a key is assigned, those getters return null or 0.
	/// </summary>
	public struct SPublicKey
	{
		private byte[] publicKey;
		public byte[] PublicKey{
			set{

				this.publicKey = value;
				TDer der = new TDer();
				byte[] data1 = der.DecodeItem(this.publicKey);
				byte[] OidInf = null;
				byte[] valField = null;
				// OidInf receives the algorithm block and is not read again. valField continues as
				// the key bit string.
				der.Separate2Block(data1,out OidInf,out valField);
				valField = der.DecodeItem(valField);
				// The first content byte of the bit string is dropped before the inner sequence is
				// decoded. An empty bit string would make this length -1 and throw.
				byte[] prk = new byte[valField.Length-1];
				Array.Copy(valField,1,prk,0,prk.Length);
				valField = der.DecodeItem(prk);
				// Writing the struct's own fields through out arguments works here because the
				// setter runs on this instance's storage.
				der.Separate2Block(valField,out this.module,out this.exponent);
				byte[] vt = der.DecodeItem(this.module);
				// The bit size is the decoded modulus length less one byte, times 8. For example,
				// 129 decoded bytes give (129-1)*8 = 1024.
				this.sizeKey = (vt.Length-1)*8;
			}
			get{
				return publicKey;
			}
		}

		/// <summary>
		/// Builds the shape that the PublicKey setter parses: the raw key goes into a 0x03 item
		/// with argument 0x01, placed after subjIq in an outer sequence. subjIq holds the same
		/// bytes as TOids.RSAKeyEx, since 48 is 0x30. The struct's own fields are not used.
		/// </summary>
		public byte[] CodedPublicKey(byte[] publicKeyx)
		{
			byte[] subjIq = new byte[]{48,0x0D,0x06,0x09,0x2A,0x86,0x48,0x86,0xF7,0x0D,0x01,0x01,0x01,0x05,0x00};
			TDer der = new TDer();
			publicKeyx = der.EncodeItem(
				0x03,0x1,
				publicKeyx);
			publicKeyx = der.EncodeUnionBlocks(0x30,subjIq,
				publicKeyx);
			return publicKeyx;
		}

		private int sizeKey;
		private byte[] module;
		private byte[] exponent;
		public int SizePublicKey{
			get{return this.sizeKey;}
		}
		public byte[] Modulus{
			get{
				return module;
			}
		}
		public byte[] Exponent{
			get{
				return this.exponent;
			}
		}
	}
	public class TAttributes
	{
		/// <summary>
		/// Scans the entries of dataInfo for the one whose encoded identifier equals oid, and
		/// returns null if none matches. The matching value is split again: if nothing follows its
		/// first block, that block is decoded and returned; otherwise the decoded second block is
		/// returned.
		/// </summary>
		public static byte[] GetOid(byte[] dataInfo,byte[] oid)
		{
			TDer der = new TDer();
			do{
				byte[] buffer = null;
				der.Separate2Block(dataInfo,out buffer,out dataInfo);
				byte[] attribute = buffer;
				do{
					attribute = der.DecodeItem(attribute);
				}while(attribute[0]!=0x06);
				byte[] oidData = null;
				byte[] val = null;
				der.Separate2Block(attribute,out oidData,out val);
				if(der.CompareArray(oid,oidData))
				{
					byte[] dataType = null;
					byte[] data = null;
					der.Separate2Block(val,out dataType,out data);
					if(data==null || data.Length==0) return der.DecodeItem(dataType);
					return der.DecodeItem(data);
				}
			}
			while(dataInfo.Length>0);
			return null;
		}
	}
}
