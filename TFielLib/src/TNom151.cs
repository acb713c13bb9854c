/*
 * Builds and reads TDer-encoded records for sets of files. There are three kinds: a wrapper around
 * one file's bytes, an expedient listing file names with SHA-256 digests plus a signer's identity,
 * and a constancia that adds a time-stamp reply and an index to an existing expedient. The Create*
 * methods concatenate items produced by the private Encode* helpers and sign them through TPkcs1,
 * using a certificate looked up by TX509. The byte-array fields are copied verbatim into the
 * output and compared byte for byte on input. The Decode* methods split containers with
 * Separate2Block in the same order the Create* methods joined them, and rebuild the signed bytes
 * to verify the signature. Calling CreateCompendio*, signing the result elsewhere and passing both
 * to CreateExpedient gives the same layout as CreateExpedient*.
 */
using System;
using System.IO;
using System.Security.Cryptography.X509Certificates;
using System.Security.Cryptography;
using System.Collections;
using System.Text;

namespace TFielLib
{
  /*
   * Clase representativa de la NOM 151
   */
  public class TNom151
  {
    /*
     * Costantes de los tipos de identificaciones
     */

    public static byte NOMNombre = 1;
    /// <summary>
    /// The values 1 to 5 select identifier arrays in EncodeKindIdFisico and EncodeKindIdMoral, and
    /// are what the DecodeKindId* methods return. A decoded 0 means the bytes matched none of them.
    /// Legal-entity kinds accept only 1, 3 and 5.
    /// </summary>
    public static byte NOMIFE = 2;
    public static byte NOMCurp = 3;
    public static byte NOMPasaporte = 4;
    public static byte NOMCedulaFiscal = 5;

    /*
     * Estructura para almacenar una constancia
     */
    public struct SConstance
    {
      /// <summary>
      /// Nombre de la constancia
      /// </summary>
      public string NameConstane;
      /// <summary>
      /// Expediente originario
      /// </summary>
      public byte[] Expedient;
      /// <summary>
      /// Estampa de tiempo
      /// </summary>
      public byte[] TimeStamping;
      /// <summary>
      /// Datos del firmante fisico
      /// </summary>
      public TNom151.SFisico Fisico;
      /// <summary>
      /// Datos del firmante moral
      /// </summary>
      public TNom151.SMoral Moral;
      /// <summary>
      /// Numero de constancia
      /// </summary>
      public Int64 Index;
      /// <summary>
      /// Firma del emisor de la constancia, llave privada
      /// </summary>
      public string Sign;
      /// <summary>
      /// DecodeConstance stores the TPkcs1.Verify result here, and any nonzero value also sets
      /// Description. With no certificate it stays 0, the same value a passing check leaves.
      /// </summary>
      public int State;
      public string Description;
    }
    
    /*
     * Estructura para almacenar un expediente
     */
    public struct SExpedient
    {
      /// <summary>
      /// Nombre del expediente
      /// </summary>
      public string NameExpedient;
      /// <summary>
      /// Listado de documentos
      /// </summary>
      public TNom151.SIndex[] Index;
      /// <summary>
      /// Datos del firmante fisico
      /// </summary>
      public TNom151.SFisico Fisico;
      /// <summary>
      /// Datos del firmante moral
      /// </summary>
      public TNom151.SMoral Moral;
      /// <summary>
      /// Firma del emisor del expediente, llave privada
      /// </summary>
      public string Sign;
      /// <summary>
      /// Filled by DecodeExpedient under the same rule as the constancia fields.
      /// </summary>
      public int State;
      public string Description;
    }
    
    /// <summary>
    /// Signer data for a natural person. The Create* methods overwrite NoCertificado only on their
    /// own copy, since the struct arrives by value. The Representante* fields are encoded only when
    /// all three representative name parts are non-empty.
    /// </summary>
    public struct SFisico 
    {
      public string Nombre;
      public string Paterno;
      public string Materno;
      public byte TipoId;
      public string DescripcionId;
      public string NoCertificado;
      public string RepresentanteNombre;
      public string RepresentantePaterno;
      public string RepresentanteMaterno;
      public byte RepresentanteTipoId;
      public string RepresentanteDescripcionId;
    }
    
    /// <summary>
    /// One entry of the file list. FileName is the name without its folder. Digest is the Base64 of
    /// the stored digest bytes. KindDigest is "SHA2" only when the algorithm bytes equal OBJSHA2,
    /// and null otherwise.
    /// </summary>
    public struct SIndex 
    {
      public string Digest;
      public string FileName;
      public string KindDigest;
    }
    
    /// <summary>
    /// Signer data for a legal entity. TipoId must be NOMNombre, NOMCurp or NOMCedulaFiscal to
    /// produce an identifier. RepresentanteTipoId goes through the natural-person table, like every
    /// representative.
    /// </summary>
    public struct SMoral
    {
      public string RazonSocial;
      public byte TipoId;
      public string DescripcionId;
      public string NoCertificado;
      public string RepresentanteNombre;
      public string RepresentantePaterno;
      public string RepresentanteMaterno;
      public byte RepresentanteTipoId;
      public string RepresentanteDescripcionId;
    }
    
    // Identificadores de objetos del contenido de archivos.
    
    byte[] NOMABinario = new byte[]
      {0x06, 0x08, 0x75, 0x81, 0x09, 0x81, 0x33, 0x81, 0x45, 0x01};
        
    /// <summary>
    /// These arrays are written verbatim into output, and the signer kinds and digest algorithms
    /// are matched byte for byte on reading, so changing a byte makes earlier records unreadable.
    /// Some extensions share identical bytes (HTML and HTM, MPG and MPEG, MOV, QT, MOVIE and MOOV,
    /// JPEG and JPG), so their headers come out the same.
    /// </summary>
    byte[] NOMATTxt = new byte[] {0x06, 0x09, 0x75, 0x81, 0x09, 0x81, 0x33, 0x81,
      0x45, 0x02, 0x01};
    
    byte[] NOMATTEX = new byte[] {0x06, 0x09, 0x75, 0x81, 0x09, 0x81, 0x33, 0x81,
      0x45, 0x02, 0x02};
    
    byte[] NOMATPS = new byte[] {0x06, 0x09, 0x75, 0x81, 0x09, 0x81, 0x33, 0x81,
      0x45, 0x02, 0x03};
    
    byte[] NOMATHTML = new byte[] {0x06, 0x09, 0x75, 0x81, 0x09, 0x81, 0x33, 0x81,
      0x45, 0x02, 0x04};
    
    byte[] NOMATHTM = new byte[] {0x06, 0x09, 0x75, 0x81, 0x09, 0x81, 0x33, 0x81,
      0x45, 0x02, 0x04};
    
    byte[] NOMPDF = new byte[] {0x06, 0x09, 0x75, 0x81, 0x09, 0x81, 0x33, 0x81,
      0x45, 0x02, 0x05};
    
    byte[] NOMAAAU = new byte[] {0x06, 0x09, 0x75, 0x81, 0x09, 0x81, 0x33, 0x81,
      0x45, 0x03, 0x01};
    
    byte[] NOMAAWAV = new byte[] {0x06, 0x09, 0x75, 0x81, 0x09, 0x81, 0x33, 0x81,
      0x45, 0x03, 0x02};
    
    byte[] NOMAAMP3 = new byte[] {0x06, 0x09, 0x75, 0x81, 0x09, 0x81, 0x33, 0x81,
      0x45, 0x03, 0x03};
    
    byte[] NOMAARAM = new byte[] {0x06, 0x09, 0x75, 0x81, 0x09, 0x81, 0x33, 0x81,
      0x45, 0x03, 0x04};
    
    byte[] NOMAVMPG = new byte[] {0x06, 0x09, 0x75, 0x81, 0x09, 0x81, 0x33, 0x81,
      0x45, 0x04, 0x01};
    
    byte[] NOMAVMPEG = new byte[] {0x06, 0x09, 0x75, 0x81, 0x09, 0x81, 0x33, 0x81,
      0x45, 0x04, 0x01};
    
    byte[] NOMAVDVD = new byte[] {0x06, 0x09, 0x75, 0x81, 0x09, 0x81, 0x33, 0x81,
      0x45, 0x04, 0x02};
    
    byte[] NOMAVMOV = new byte[] {0x06, 0x09, 0x75, 0x81, 0x09, 0x81, 0x33, 0x81,
      0x45, 0x04, 0x03};
    
    byte[] NOMAVQT = new byte[] {0x06, 0x09, 0x75, 0x81, 0x09, 0x81, 0x33, 0x81,
      0x45, 0x04, 0x03};
    
    byte[] NOMAVMOVIE = new byte[] {0x06, 0x09, 0x75, 0x81, 0x09, 0x81, 0x33, 0x81,
      0x45, 0x04, 0x03};
    
    byte[] NOMAVMOOV = new byte[] {0x06, 0x09, 0x75, 0x81, 0x09, 0x81, 0x33, 0x81,
      0x45, 0x04, 0x03};
    
    byte[] NOMAIJPEG = new byte[] {0x06, 0x09, 0x75, 0x81, 0x09, 0x81, 0x33, 0x81,
      0x45, 0x05, 0x01};
    
    byte[] NOMAIJPG = new byte[] {0x06, 0x09, 0x75, 0x81, 0x09, 0x81, 0x33, 0x81,
      0x45, 0x05, 0x01};
    
    byte[] NOMAIGIF = new byte[] {0x06, 0x09, 0x75, 0x81, 0x09, 0x81, 0x33, 0x81,
      0x45, 0x05, 0x02};
    
    byte[] NOMAIBMP = new byte[] {0x06, 0x09, 0x75, 0x81, 0x09, 0x81, 0x33, 0x81,
      0x45, 0x05, 0x03};
    
    byte[] NOMAMWORD = new byte[] {0x06, 0x09, 0x75, 0x81, 0x09, 0x81, 0x33, 0x81,
      0x45, 0x06, 0x01};
    
    byte[] NOMAMPPT = new byte[] {0x06, 0x09, 0x75, 0x81, 0x09, 0x81, 0x33, 0x81,
      0x45, 0x06, 0x02};
    
    byte[] NOMAMEXCEL = new byte[] {0x06, 0x09, 0x75, 0x81, 0x09, 0x81, 0x33, 0x81,
      0x45, 0x06, 0x03};
    
    byte[] NOMAMOUTLOOK = new byte[] {0x06, 0x09, 0x75, 0x81, 0x09, 0x81, 0x33, 0x81,
      0x45, 0x06, 0x04};
    
    byte[] NOMAMACCESS = new byte[] {0x06, 0x09, 0x75, 0x81, 0x09, 0x81, 0x33, 0x81,
      0x45, 0x06, 0x05};
    
    
    
    // Identificadores asociados a la contraparte fisica
    byte[] NOMFisica = new byte[] {0x06, 0x08, 0x75, 0x81, 0x09, 0x81, 0x33, 0x82, 0x75, 0x01};

    /// <summary>
    /// The five NOMF* kind arrays pair in order with the constants 1 to 5. NOMFisica marks a
    /// natural-person block, and DecodeUser keys on it.
    /// </summary>
    byte[] NOMFNombre = new byte[] {0x06, 0x09, 0x75, 0x81, 0x09, 0x81, 0x33, 0x82, 0x75, 0x01, 0x01};

    byte[] NOMFIFE = new byte[] {0x06, 0x09, 0x75, 0x81, 0x09, 0x81, 0x33, 0x82, 0x75, 0x01, 0x02};

    byte[] NOMFCurp = new byte[] {0x06, 0x09, 0x75, 0x81, 0x09, 0x81, 0x33, 0x82, 0x75, 0x01, 0x03};

    byte[] NOMFPasaporte = new byte[] {0x06, 0x09, 0x75, 0x81, 0x09, 0x81, 0x33, 0x82, 0x75, 0x01, 0x04};
    
    byte[] NOMFCedulaFiscal = new byte[] {0x06, 0x09, 0x75, 0x81, 0x09, 0x81, 0x33, 0x82, 0x75, 0x01, 0x05};
    
    
    
    // Identificadores asociados a la contraparte moral
    byte[] NOMMoral = new byte[] {0x06, 0x08, 0x75, 0x81, 0x09, 0x81, 0x33, 0x82, 0x75, 0x02};

    /// <summary>
    /// Only three legal-entity kinds exist. NOMMNombre, NOMMCurp and NOMMCedulaFiscal pair with the
    /// constants 1, 3 and 5, not with 1, 2 and 3.
    /// </summary>
    byte[] NOMMNombre = new byte[] {0x06, 0x09, 0x75, 0x81, 0x09, 0x81, 0x33, 0x82, 0x75, 0x02, 0x01};

    byte[] NOMMCurp = new byte[] {0x06, 0x09, 0x75, 0x81, 0x09, 0x81, 0x33, 0x82, 0x75, 0x02, 0x02};

    byte[] NOMMCedulaFiscal = new byte[] {0x06, 0x09, 0x75, 0x81, 0x09, 0x81, 0x33, 0x82, 0x75, 0x02, 0x03};
    
    
    
    // Identificadores de objetos
    byte[] OBJMd5 = new byte[] {0x30, 0x0c, 0x06, 0x08, 0x2a, 0x86, 0x48, 0x86, 0xf7, 0x0d, 0x02, 0x05, 0x05, 0x00};

    /// <summary>
    /// OBJSHA2 precedes each file digest written by EncodeParcials. It is the only algorithm block
    /// for which DecodeParcials sets KindDigest.
    /// </summary>
    byte[] OBJSHA2 = new byte[] {0x30, 0x0d, 0x06, 0x09, 0x60, 0x86, 0x48, 0x01, 0x65, 0x03, 0x04, 0x02, 0x01, 0x05, 0x00};
    
    // Identificadores de signatura
    byte[] RSAMd5 = new byte[] {0x30, 0x0d, 0x06, 0x09, 0x2a, 0x86, 0x48, 0x86, 0xf7, 0x0d, 0x01, 0x01, 0x04, 0x05, 0x00};

    /// <summary>
    /// RSASha2 heads every signature block this class builds, including blocks around signatures
    /// made elsewhere and passed to CreateExpedient.
    /// </summary>
    byte[] RSASha2 = new byte[] {0x30, 0x0d, 0x06, 0x09, 0x2a, 0x86, 0x48, 0x86, 0xf7, 0x0d, 0x01, 0x01, 0x0b, 0x05, 0x00};

    //Codigo para archivos 
    
    
    private byte[] GetCodeFile(string ext)
    {
      // Maps an extension to a content-type identifier by comparing the upper-cased text including
      // its dot, so ".Pdf" gives NOMPDF. An unknown or empty extension (FileInfo.Extension is ""
      // for a name without one) falls back to NOMABinario, and a null ext throws in ToUpper. The
      // array returned is the field itself, so a caller that alters it alters every later header.
      byte[] codefile = null;

      ext = ext.ToUpper();

      if (ext == ".TXT")
      {
        codefile = NOMATTxt;
      }        
      else if (ext == ".TEX")
      {
        codefile = NOMATTEX;
      }        
      else if (ext == ".PS")
      {
        codefile = NOMATPS;
      }        
      else if (ext == ".HTML")
      {
        codefile = NOMATHTML;
      }        
      else if (ext == ".HTM")
      {
        codefile = NOMATHTM;
      }        
      else if (ext == ".PDF")
      {
        codefile = NOMPDF;
      }        
      else if (ext == ".AU")
      {
        codefile = NOMAAAU;
      }        
      else if (ext == ".WAV")
      {
        codefile = NOMAAWAV;
      }        
      else if (ext == ".MP3")
      {
        codefile = NOMAAMP3;
      }        
      else if (ext == ".RAM")
      {
        codefile = NOMAARAM;
      }        
      else if (ext == ".MPG")
      {
        codefile = NOMAVMPG;
      }        
      else if (ext == ".MPEG")
      {
        codefile = NOMAVMPEG;
      }        
      else if (ext == ".DVD")
      {
        codefile = NOMAVDVD;
      }        
      else if (ext == ".MOV")
      {
        codefile = NOMAVMOV;
      }        
      else if (ext == ".QT")
      {
        codefile = NOMAVQT;
      }        
      else if (ext == ".MOVIE")
      {
        codefile = NOMAVMOVIE;
      }        
      else if (ext == ".MOOV")
      {
        codefile = NOMAVMOOV;
      }        
      else if (ext == ".JPEG")
      {
        codefile = NOMAIJPEG;
      }        
      else if (ext == ".JPG")
      {
        codefile = NOMAIJPG;
      }        
      else if (ext == ".GIF")
      {
        codefile = NOMAIGIF;
      }        
      else if (ext == ".BMP")
      {
        codefile = NOMAIBMP;
      }        
      else if (ext == ".DOC")
      {
        codefile = NOMAMWORD;
      }        
      else if (ext == ".PPT")
      {
        codefile = NOMAMPPT;
      }        
      else if (ext == ".XLS")
      {
        codefile = NOMAMEXCEL;
      }        
      else if (ext == ".PST")
      {
        codefile = NOMAMOUTLOOK;
      }        
      else if (ext == ".MDB")
      {
        codefile = NOMAMACCESS;
      }        
      else
      {
        codefile = NOMABinario;
      }
      return codefile;
    }
    
    /*
     * Funcion para obtener el digest de un archivo 
     */
    private byte[] GetDigestFilex(string fileName, byte digest)
    {
      // Hashes a file in 9000-byte reads, using MD5, SHA-1 or SHA-256 for digest 0, 1 or 2; any
      // other value returns null after one read. Each full read is fed to TransformBlock. The
      // first short read, including an empty read at end of file, goes to TransformFinalBlock, and
      // n is then set to twice the buffer size so the test below leaves the loop. A 20000-byte
      // file reads 9000, 9000 and 2000; an 18000-byte file reads 9000, 9000 and 0, ending with an
      // empty final block.
      SHA1CryptoServiceProvider sha1 = new SHA1CryptoServiceProvider();
      MD5CryptoServiceProvider md5 = new MD5CryptoServiceProvider();
      SHA256Managed sha256 =  new SHA256Managed();
      
      FileStream fs = new FileStream(fileName, FileMode.Open, FileAccess.Read);
      byte[] rems = null;
      byte[] data = new byte[9000];
      int n;
      
      while (true)
      {
        n = fs.Read(data, 0, data.Length);
        if (n < 0)
          break;
        
        switch (digest)
        {
          case 0:    // MD5
            if (n == data.Length)
            {
              md5.TransformBlock(data, 0, n, data, 0);
            }
            else
            {
              md5.TransformFinalBlock(data, 0, n);
              rems = md5.Hash;
              n = data.Length * 2;
            }
            break;
          case 1:    // SHA-1
            if (n == data.Length)
            {
              sha1.TransformBlock(data, 0, n, data, 0);
            }
            else
            {
              sha1.TransformFinalBlock(data, 0, n);
              rems = sha1.Hash;
              n = data.Length * 2;
            }
            break;
          case 2:    //SHA-2
            if (n == data.Length)
            {
              sha256.TransformBlock(data, 0, n, data, 0);
            }
            else
            {
              sha256.TransformFinalBlock(data, 0, n);
              rems = sha256.Hash;
              n = data.Length * 2;
            }
            break;
          default:
            rems = null;
            n = data.Length * 2;
            break;
        }
        
        if (n > data.Length)
          break;
      }
      fs.Close();
      return rems;
    }

    /*
     * Función para codificar un nombre
     */
    private byte[] EncodeName(string nombre, string paterno, string materno)
    {
      // Encodes each name part as a UTF-8 tag-12 item and wraps all three in one tag-48 container,
      // in the order nombre, paterno, materno. DecodeUser splits them back in that same order, so
      // the order must change on both sides together. A null part throws in GetBytes; EncodeSigner
      // rejects nulls before calling.
      byte[] bn = System.Text.Encoding.UTF8.GetBytes(nombre);
      byte[] bp = System.Text.Encoding.UTF8.GetBytes(paterno);
      byte[] bm = System.Text.Encoding.UTF8.GetBytes(materno);
      TDer der = new TDer();
      bn = der.EncodeItem(12, 0, bn);
      bp = der.EncodeItem(12, 0, bp);
      bm = der.EncodeItem(12, 0, bm);
      byte[] salida = der.UnionBlocks(bn, bp);
      salida = der.EncodeUnionBlocks(48, salida, bm);
      return salida;
    }

    /*
     * Codifica el tipo de identificación fisica
     */
    private byte[] EncodeKindIdFisico(int tipoIdP)
    {
      // Returns the natural-person identifier for a kind from 1 to 5, or null for any other value.
      // In EncodeSigner that null is passed on to UnionBlocks.
      byte[] tipoId = null;
      if (tipoIdP == NOMNombre)
        tipoId = NOMFNombre;
      else if (tipoIdP == NOMIFE)
        tipoId = NOMFIFE;
      else if (tipoIdP == NOMCurp)
        tipoId = NOMFCurp;
      else if (tipoIdP == NOMPasaporte)
        tipoId = NOMFPasaporte;
      else if (tipoIdP == NOMCedulaFiscal)
        tipoId = NOMFCedulaFiscal;
      return tipoId;
    }

    /*
     * Codifica el tipo de identificación moral
     */
    private byte[] EncodeKindIdMoral(int tipoIdP)
    {
      // Only kinds 1, 3 and 5 map to an identifier. NOMIFE, NOMPasaporte and any other value give
      // null.
      byte[] tipoId = null;
      if (tipoIdP == NOMNombre)
        tipoId = NOMMNombre;
      else if (tipoIdP == NOMCurp)
        tipoId = NOMMCurp;
      else if (tipoIdP == NOMCedulaFiscal)
        tipoId = NOMMCedulaFiscal;
      return tipoId;
    }

    /*
     * Decodifica el tipo de identificación fisica
     */
    private byte DecodeKindIdFisico(byte[] coded)
    {
      // Inverse of EncodeKindIdFisico. It compares the whole encoded item against each NOMF* kind
      // array and returns the matching constant, or 0 when nothing matches.
      byte tipoId = 0;
      TDer der = new TDer();    
      
      if (der.CompareArray(coded, NOMFNombre))
        tipoId = NOMNombre;
      else if (der.CompareArray(coded, NOMFIFE))
        tipoId = NOMIFE;
      else if (der.CompareArray(coded, NOMFCurp))
        tipoId = NOMCurp;
      else if (der.CompareArray(coded, NOMFPasaporte))
        tipoId = NOMPasaporte;
      else if (der.CompareArray(coded, NOMFCedulaFiscal))
        tipoId = NOMCedulaFiscal;
      return tipoId;
    }

    /*
     * Decodifica el tipo de identificación moral
     */
    private byte DecodeKindIdMoral(byte[] coded)
    {
      // Inverse of EncodeKindIdMoral, with the same 0-on-no-match rule.
      byte tipoId = 0;
      TDer der = new TDer();    
      
      if (der.CompareArray(coded, NOMMNombre))
        tipoId = NOMNombre;
      else if (der.CompareArray(coded, NOMMCurp))
        tipoId = NOMCurp;
      else if (der.CompareArray(coded, NOMMCedulaFiscal))
        tipoId = NOMCedulaFiscal;
      return tipoId;
    }

    /// <summary>
    /// Builds a tag-48 container of the name container, the kind identifier and the UTF-8
    /// description. It returns null when any name part is null or empty, and callers read that as
    /// "no representative". The kind always goes through the natural-person table, so a legal
    /// entity's representative also gets NOMF* identifiers. A null descripcionId throws in
    /// GetBytes.
    /// </summary>
    private byte[] EncodeSigner(string nombre, string paterno, string materno, byte tipoId, string descripcionId)
    {
      if (nombre == "" || paterno == "" || materno == "" || nombre == null || paterno == null || materno == null)
        return null;
      TDer der = new TDer();
      byte[] person = EncodeName(nombre, paterno, materno);
      byte[] tipoIdExp = EncodeKindIdFisico(tipoId);
      byte[] descId = der.EncodeItem(12, 0, System.Text.Encoding.UTF8.GetBytes(descripcionId));
      byte[] salida = der.UnionBlocks(person, tipoIdExp);
      salida = der.EncodeUnionBlocks(48, salida, descId);
      return salida;
    }
    
    /*
     * Codifica los datos de los firmantes fisicos
     */
    private byte[] EncodePersonFisica(TNom151.SFisico fisico)
    {
      // Places NOMFisica first, then the principal signer's three parts, then the certificate
      // number as an ASCII tag-19 item, then the representative container if one exists.
      // Everything is wrapped in a single tag-48 container.
      TDer der = new TDer();
      byte[] datosF = EncodeSigner(fisico.Nombre, fisico.Paterno, fisico.Materno, fisico.TipoId, fisico.DescripcionId);
      byte[] noCF = der.EncodeItem(19, 0, System.Text.Encoding.ASCII.GetBytes(fisico.NoCertificado));
      byte[] datosM = EncodeSigner(fisico.RepresentanteNombre, fisico.RepresentantePaterno, fisico.RepresentanteMaterno, fisico.RepresentanteTipoId, fisico.RepresentanteDescripcionId);
      // DecodeItem strips the signer's own wrapper, so its name, kind and description sit directly
      // after NOMFisica, while the representative keeps its wrapper. DecodeUser relies on exactly
      // this difference.
      byte[] salida = der.UnionBlocks(NOMFisica, der.DecodeItem(datosF));
      salida = der.UnionBlocks(salida, noCF);
      if (datosM != null)
        salida = der.UnionBlocks(salida, datosM);
      return der.EncodeItem(48, 0, salida);
    }
    
    /*
     * Codifica los datos de los firmantes morales
     */
    private byte[] EncodePersonMoral(TNom151.SMoral moral)
    {
      // Has the same shape as EncodePersonFisica, but the entity's name, kind, description and
      // certificate number are written as separate items after NOMMoral rather than through
      // EncodeSigner. A null RazonSocial, DescripcionId or NoCertificado throws in GetBytes.
      TDer der = new TDer();
      byte[] razonS = der.EncodeItem(12, 0, System.Text.Encoding.UTF8.GetBytes(moral.RazonSocial));
      byte[] kindIdF = EncodeKindIdMoral(moral.TipoId);
      byte[] descId = der.EncodeItem(12, 0, System.Text.Encoding.UTF8.GetBytes(moral.DescripcionId));
      byte[] noCM = der.EncodeItem(19, 0, System.Text.Encoding.ASCII.GetBytes(moral.NoCertificado));
      byte[] datosR = EncodeSigner(moral.RepresentanteNombre, moral.RepresentantePaterno, moral.RepresentanteMaterno, moral.RepresentanteTipoId, moral.RepresentanteDescripcionId);
      byte[] salida = der.UnionBlocks(NOMMoral, razonS);
      salida = der.UnionBlocks(salida, kindIdF);
      salida = der.UnionBlocks(salida, descId);
      salida = der.UnionBlocks(salida, noCM);
      if (datosR != null)
        salida = der.UnionBlocks(salida, datosR);
      return der.EncodeItem(48, 0, salida);
    }
    
    /*
     * Codifica los indices de los ficheros
     */
    private byte[] EncodeParcials(string[] files)
    {
      // For each path, builds a tag-48 entry holding the UTF-8 file name (FileInfo.Name drops the
      // folder) and a tag-48 block of OBJSHA2 followed by the SHA-256 digest as a tag-3 item.
      // Entries keep the order of files and are wrapped together in a tag-49 container. Two paths
      // with the same file name in different folders give entries with equal names.
      byte[] salida = null;
      TDer der = new TDer();
      
      for (int s = 0; s < files.Length; s++)
      {
        FileInfo fi = new FileInfo(files[s]);

        byte[] name = der.EncodeItem(12, 0, System.Text.Encoding.UTF8.GetBytes(fi.Name));

        TPkcs1 rsa = new TPkcs1();
        byte[] c2 = rsa.Digest(files[s], TPkcs1.TDigest.Sha2);
        // The 1 passed here is matched by DecodeItem(digest, 1) in DecodeParcials, so the two must
        // change together.
        c2 = der.EncodeItem(3, 1, c2);
        c2 = der.UnionBlocks(OBJSHA2, c2);
        c2 = der.EncodeItem(48, 0, c2);

        name = der.UnionBlocks(name, c2);
        name = der.EncodeItem(48, 0, name);
        salida = der.UnionBlocks(salida, name);
      }
      return der.EncodeItem(49, 0, salida);
    }
    
    /*
     * Decodifica los indices de los ficheros
     */
    public TNom151.SIndex[] DecodeParcials(byte[] index)
    {
      // Reverses EncodeParcials. It strips the tag-49 wrapper, then peels off one entry per pass
      // with Separate2Block until the remainder is null or empty, so the loop body runs at least
      // once. Each entry is then split into its file name and its digest block, and the digest
      // block into algorithm and digest.
      TDer der = new TDer();
      ArrayList list = new ArrayList();
      index = der.DecodeItem(index);
      byte[] block;
      do 
      {
        block = null;
        der.Separate2Block(index, out block, out index);
        block = der.DecodeItem(block);
        list.Add(block);
      }
      while (index != null && index.Length > 0);
      
      TNom151.SIndex[] salida = new TNom151.SIndex[list.Count];
      for (int i = 0; i < salida.Length; i++)
      {
        byte[] fileName = null;
        byte[] digestInfo = (byte[])list[i];
        der.Separate2Block(digestInfo, out fileName, out digestInfo);
        fileName = der.DecodeItem(fileName);
        digestInfo = der.DecodeItem(digestInfo);
        byte[] digestAlgorithm = null;
        byte[] digest = null;
        der.Separate2Block(digestInfo, out digestAlgorithm, out digest);
        digest = der.DecodeItem(digest, 1);
        // For any algorithm block other than OBJSHA2, KindDigest stays null, but FileName and
        // Digest are still filled in.
        if (der.CompareArray(digestAlgorithm, OBJSHA2))
        {
          salida[i].KindDigest = "SHA2";
        }
        salida[i].FileName = System.Text.Encoding.UTF8.GetString(fileName);
        salida[i].Digest = Convert.ToBase64String(digest);
      }
      return salida;
    }
    
    /*
     * Decodifica datos del firmante, cliente y representante
     */
    private void DecodeUser(byte[] dataCoded, ref TNom151.SFisico fisico, ref TNom151.SMoral moral)
    {
      // Fills either fisico or moral from a signer container, chosen by whether its first item
      // equals NOMFisica or NOMMoral; with neither, both are left untouched. The read order
      // mirrors EncodePersonFisica and EncodePersonMoral: four items after the marker, then an
      // optional representative container.
      TDer der = new TDer();
      dataCoded = der.DecodeItem(dataCoded);
      byte[] block = null;
      der.Separate2Block(dataCoded, out block, out dataCoded);
      
      if (der.CompareArray(block, NOMFisica))
      {
        byte[] person = null;
        byte[] tipoExp = null;
        byte[] descripcion = null;
        byte[] noCertificado = null;
        
        // For a natural person the first item is the name container, which EncodePersonFisica
        // placed inline after unwrapping the signer.
        der.Separate2Block(dataCoded, out person, out dataCoded);
        der.Separate2Block(dataCoded, out tipoExp, out dataCoded);
        der.Separate2Block(dataCoded, out descripcion, out dataCoded);
        der.Separate2Block(dataCoded, out noCertificado, out dataCoded);
        
        byte[] blockN = null;
        byte[] blockP = null;
        byte[] blockM = null;
        
        person = der.DecodeItem(person);
        der.Separate2Block(person, out blockN, out person);
        der.Separate2Block(person, out blockP, out blockM);
        fisico.Nombre = System.Text.Encoding.UTF8.GetString(der.DecodeItem(blockN));
        fisico.Paterno = System.Text.Encoding.UTF8.GetString(der.DecodeItem(blockP));
        fisico.Materno = System.Text.Encoding.UTF8.GetString(der.DecodeItem(blockM));
        fisico.TipoId = DecodeKindIdFisico(tipoExp);
        fisico.DescripcionId = System.Text.Encoding.UTF8.GetString(der.DecodeItem(descripcion));
        fisico.NoCertificado = System.Text.Encoding.UTF8.GetString(der.DecodeItem(noCertificado));
      }
      
      else if (der.CompareArray(block, NOMMoral))
      {
        byte[] razon = null;
        byte[] kindForm = null;
        byte[] descripcion = null;
        byte[] noCertificado = null;
        
        der.Separate2Block(dataCoded, out razon, out dataCoded);
        der.Separate2Block(dataCoded, out kindForm, out dataCoded);
        der.Separate2Block(dataCoded, out descripcion, out dataCoded);
        der.Separate2Block(dataCoded, out noCertificado, out dataCoded);

        moral.RazonSocial = System.Text.Encoding.UTF8.GetString(der.DecodeItem(razon));
        moral.TipoId = DecodeKindIdMoral(kindForm);
        moral.DescripcionId = System.Text.Encoding.UTF8.GetString(der.DecodeItem(descripcion));
        moral.NoCertificado = System.Text.Encoding.UTF8.GetString(der.DecodeItem(noCertificado));
      }
      else
        return;
      
      // An empty remainder means the encoder found no complete representative name and wrote no
      // representative block.
      if (dataCoded == null || dataCoded.Length <= 0) 
        return;
      
      byte[] representativeName = null;
      byte[] representativeKindId = null;
      byte[] representativeDescriptionId = null;
      
      dataCoded = der.DecodeItem(dataCoded);
      der.Separate2Block(dataCoded, out representativeName, out dataCoded);
      der.Separate2Block(dataCoded, out representativeKindId, out representativeDescriptionId);
      byte[] firstName = null;
      byte[] paternalName = null;
      byte[] maternalName = null;
      
      representativeName = der.DecodeItem(representativeName);
      der.Separate2Block(representativeName, out firstName, out representativeName);
      der.Separate2Block(representativeName, out paternalName, out maternalName);
      
      // block still holds the marker read at the top, so it decides which struct receives the
      // representative.
      if (der.CompareArray(block, NOMFisica))
      {
        fisico.RepresentanteNombre = System.Text.Encoding.UTF8.GetString(der.DecodeItem(firstName));
        fisico.RepresentantePaterno = System.Text.Encoding.UTF8.GetString(der.DecodeItem(paternalName));
        fisico.RepresentanteMaterno = System.Text.Encoding.UTF8.GetString(der.DecodeItem(maternalName));
        fisico.RepresentanteTipoId = DecodeKindIdFisico(representativeKindId);
        fisico.RepresentanteDescripcionId = System.Text.Encoding.UTF8.GetString(der.DecodeItem(representativeDescriptionId));
      }
      else
      {
        moral.RepresentanteNombre = System.Text.Encoding.UTF8.GetString(der.DecodeItem(firstName));
        moral.RepresentantePaterno = System.Text.Encoding.UTF8.GetString(der.DecodeItem(paternalName));
        moral.RepresentanteMaterno = System.Text.Encoding.UTF8.GetString(der.DecodeItem(maternalName));
        // The representative's kind is decoded with the natural-person table even inside a
        // legal-entity record, matching how EncodeSigner encoded it.
        moral.RepresentanteTipoId = DecodeKindIdFisico(representativeKindId);
        moral.RepresentanteDescripcionId = System.Text.Encoding.UTF8.GetString(der.DecodeItem(representativeDescriptionId));
      }
    }
    
    /*
     * Metodo para crear un parcial NOM-151 de un archivo 
     */
    public Int32 CreateParcial(string fileName, string fileTarget)
    {
      // Writes fileTarget as one container holding the file name, the identifier from GetCodeFile,
      // and a tag-3 item whose content is a zero byte followed by the file's bytes copied
      // unchanged. Every length is written in long form: a byte of 0x80 plus the count of bytes
      // from LongToBytes, then those bytes. FileMode.Create overwrites any existing target. The
      // method returns 0, and errors surface as exceptions.
      FileInfo fi = new FileInfo(fileName);
      FileStream fsSource = fi.Open(FileMode.Open, FileAccess.Read);
      long size = fsSource.Length;
      string name = fi.Name;
      string ext = fi.Extension;
      TDer der = new TDer();
      byte[] header = der.EncodeItem(12, 0, System.Text.Encoding.UTF8.GetBytes(name));

      byte[] codefile = GetCodeFile(ext);

      // size + 1 counts the zero byte that is added just before the file data.
      byte[] tama = der.LongToBytes(size + 1);
      byte[] seq3 = new byte[2] { 3, (byte)(0x80 + tama.Length) };
      //parcial
      header = der.UnionBlocks(header, codefile);
      header = der.UnionBlocks(header, seq3);
      header = der.UnionBlocks(header, tama);
      // The outer length covers the header built so far plus the file and its leading zero byte.
      // For a 1000-byte file the tag-3 length is 1001, and the outer length is header.Length +
      // 1001.
      tama = der.LongToBytes(header.Length + size + 1);
      byte[] seq48 = new byte[2] { 48, (byte)(0x80 + tama.Length) };
      // A new one-byte array holds 0, which becomes the first content byte of the tag-3 item.
      byte[] seq48_1 = new byte[1];
      seq48 = der.UnionBlocks(seq48, tama);
      header = der.UnionBlocks(seq48, header);
      header = der.UnionBlocks(header, seq48_1);
      FileStream fsTarget = new FileStream(fileTarget, FileMode.Create, FileAccess.Write);
      fsTarget.Write(header, 0, header.Length);

      byte[] datos = new byte[9000];
      while (true)
      {
        // The file is streamed in 9000-byte pieces after the header, so it is never held in memory
        // whole.
        int n = fsSource.Read(datos, 0, datos.Length);
        if (n <= 0) break;

        fsTarget.Write(datos, 0, n);
      }
      fsTarget.Close();
      fsSource.Close();
      return 0;
    }
    
    /*
     * Metodo para crear un expediente, de tipo fisico
     */
    public byte[] CreateExpedientFisico(string nombreExpediente, string[] files, TNom151.SFisico fisico, string cn)
    {
      // Finds the certificate for cn through TX509, writes its serial into the local copy of
      // fisico, and signs with SHA-256 the concatenation of the name item, the file list and the
      // person container. The result is a tag-48 container of those three items followed by a
      // tag-48 block of RSASha2 and the signature as a tag-3 item. It returns null when
      // TPkcs1.Signature returns null. DecodeExpedient rebuilds the signed bytes from the first
      // three items, so their order here is fixed.
      TX509 x509 = new TX509();
      X509Certificate2 X509Cert = x509.Certificate(cn);
      fisico.NoCertificado = X509Cert.GetSerialNumberString();
      TDer der = new TDer();
      byte[] nameExpe = der.EncodeItem(12, 0, System.Text.Encoding.UTF8.GetBytes(nombreExpediente));
      
      byte[] parcials = EncodeParcials(files);
      byte[] persons = EncodePersonFisica(fisico);
      
      byte[] compUsr = der.UnionBlocks(nameExpe, parcials); 
      compUsr = der.UnionBlocks(compUsr, persons);
      
      TPkcs1 r = new TPkcs1();
      byte[] sign = r.Signature(X509Cert, compUsr, TPkcs1.TDigest.Sha256);
      if (sign == null)
        return null;
      sign = der.EncodeItem(3, 1, sign);
      byte[] signatueExpedient = der.EncodeUnionBlocks(48, RSASha2, sign);
      
      byte[] expedient = der.EncodeUnionBlocks(48, compUsr, signatueExpedient);
      return expedient;
    }
    
    /*
     * Metodo para crear un expediente, de tipo moral
     */
    public byte[] CreateExpedientMoral(string nombreExpediente, string[] files, TNom151.SMoral moral, string cn)
    {
      // Same steps as CreateExpedientFisico, with a legal-entity container in place of the
      // natural-person one.
      TX509 x509 = new TX509();
      X509Certificate2 X509Cert = x509.Certificate(cn);
      moral.NoCertificado = X509Cert.GetSerialNumberString();
      TDer der = new TDer();
      byte[] nameExpe = der.EncodeItem(12, 0, System.Text.Encoding.UTF8.GetBytes(nombreExpediente));
      
      byte[] parcials = EncodeParcials(files);
      byte[] persons =  EncodePersonMoral(moral);
      
      byte[] compUsr = der.UnionBlocks(nameExpe, parcials); 
      compUsr = der.UnionBlocks(compUsr, persons);
      
      TPkcs1 r = new TPkcs1();
      byte[] sign = r.Signature(X509Cert, compUsr, TPkcs1.TDigest.Sha256);
      if (sign == null)
        return null;
      sign = der.EncodeItem(3, 1, sign);
      byte[] signatueExpedient = der.EncodeUnionBlocks(48, RSASha2, sign);
      
      byte[] expedient = der.EncodeUnionBlocks(48, compUsr, signatueExpedient);
      return expedient;
    }
    
    /*
     * Metodo para crear un compilado de archivos y datos de una persona fisica
     */
    public byte[] CreateCompendioFisico(string nombreExpediente, string[] files, TNom151.SFisico fisico)
    {
      // Returns exactly the bytes CreateExpedientFisico would sign, with no outer wrapper, so they
      // can be signed elsewhere and passed with the signature to CreateExpedient. Unlike
      // CreateExpedientFisico, fisico.NoCertificado is encoded as given.
      TDer der = new TDer();
      byte[] nameExpe = der.EncodeItem(12, 0, System.Text.Encoding.UTF8.GetBytes(nombreExpediente));
      byte[] parcials = EncodeParcials(files);
      byte[] persons = EncodePersonFisica(fisico);
      byte[] compUsr = der.UnionBlocks(nameExpe, parcials); 
      compUsr = der.UnionBlocks(compUsr, persons);
      return compUsr;
    }
    
    /*
     * Metodo para crear un compilado de archivos y datos de una personal moral 
     */
    public byte[] CreateCompendioMoral(string nombreExpediente, string[] files, TNom151.SMoral moral)
    {
      // Legal-entity counterpart of CreateCompendioFisico, with the same rule for NoCertificado.
      TDer der = new TDer();
      byte[] nameExpe = der.EncodeItem(12, 0, System.Text.Encoding.UTF8.GetBytes(nombreExpediente));
      byte[] parcials = EncodeParcials(files);
      byte[] persons = EncodePersonMoral(moral);
      byte[] compUsr = der.UnionBlocks(nameExpe, parcials); 
      compUsr = der.UnionBlocks(compUsr, persons);
      return compUsr;
    }
    
    /*
     * Metodo para general un expediente a partir de un compilado y una signatura
     */
    public byte[] CreateExpedient(byte[] compendio, byte[] sign)
    {
      // Wraps a compendio and a signature made elsewhere into the expedient layout without
      // checking the signature. DecodeExpedient later verifies it with SHA-256 over the compendio
      // bytes.
      TDer der = new TDer();
      sign = der.EncodeItem(3, 1, sign);
      byte[] signatueExpedient = der.EncodeUnionBlocks(48, RSASha2, sign);
      byte[] expedient = der.EncodeUnionBlocks(48, compendio, signatueExpedient);
      return expedient;
    }
    
    
    /*
     * Metodo para crear una constancia de un expediente verificado
     */
    public byte[] CreateConstance(string nombreConstance, byte[] expedient, TNom151.SMoral moral, string urlTsa, string cn)
    {
      // Builds a constancia over an already encoded expedient. A SHA-1 digest of the expedient
      // goes to the time-stamp service at urlTsa. The signed bytes are the name item, the
      // expedient as given, and a tag-48 container of the reply, the issuing entity's container
      // and an index. The output adds the RSASha2 signature block, and the method returns null if
      // the reply or the signature is null.
      TX509 x509 = new TX509();
      X509Certificate2 x509Cert = x509.Certificate(cn);
      moral.NoCertificado = x509Cert.GetSerialNumberString();
      TPkcs1 tsig = new TPkcs1();
      byte[] DigestExpedient = tsig.Digest(expedient, TPkcs1.TDigest.Sha1);
      //Time Stamping
      TTimeStamping ttm = new TTimeStamping();
      byte[] rfc3161 = null;
      
      ttm.ConnectTSA(urlTsa, DigestExpedient, ref rfc3161);
      if (rfc3161 == null)
        return null;
      
      TDer der = new TDer();
      // The index is always 0 here, so every constancia made by this method decodes with Index 0.
      long index = 0;
      
      byte[] name = System.Text.Encoding.UTF8.GetBytes(nombreConstance);
      byte[] constanceName = der.EncodeItem(12, 0, name);
      byte[] idConstance = der.LongToBytes(index);
      idConstance = der.EncodeInteger(2, idConstance);
      byte[] moralUsr = EncodePersonMoral(moral);
      // DecodeConstance splits these in the order reply, entity, index.
      byte[] tsaMoral = der.UnionBlocks(rfc3161, moralUsr);
      tsaMoral = der.EncodeUnionBlocks(48, tsaMoral, idConstance);
      tsaMoral = der.UnionBlocks(expedient, tsaMoral);
      tsaMoral = der.UnionBlocks(constanceName, tsaMoral);
      
      byte[] signConstance = tsig.Signature(x509Cert, tsaMoral, TPkcs1.TDigest.Sha256);
      
      if (signConstance == null)
        return null;
      signConstance = der.EncodeItem(3, 1, signConstance);

      byte[] signatueConstance = der.EncodeUnionBlocks(48, RSASha2, signConstance);
      byte[] nom151Constance = der.EncodeUnionBlocks(48, tsaMoral, signatueConstance);
      return nom151Constance;
    }
    
    /*
     * Metodo para decodificar un expediente NOM-151
     */
    public TNom151.SExpedient DecodeExpedient(byte[] expedient, byte[] certificate)
    {
      // Splits an expedient into name, file list, signer container and signature block, and
      // rebuilds the signed bytes by concatenating the first three unchanged. The signature is
      // verified only when certificate is non-null. Decoding continues even when verification
      // fails, so State and Description have to be checked to know the result.
      TNom151.SExpedient structure = new TNom151.SExpedient();
      TDer der = new TDer();

      expedient = der.DecodeItem(expedient);

      byte[] nameExpe = null;
      byte[] parcials = null;
      byte[] persons = null;
      byte[] SignatureRSA = null;
      
      der.Separate2Block(expedient, out nameExpe, out expedient);
      der.Separate2Block(expedient, out parcials, out expedient);
      der.Separate2Block(expedient, out persons, out SignatureRSA);

      byte[] clearCode = der.UnionBlocks(nameExpe, parcials);
      clearCode = der.UnionBlocks(clearCode, persons); 
            
      SignatureRSA = der.DecodeItem(SignatureRSA);
      byte[] signatureAlgorithm = null;
      byte[] signature = null;
      der.Separate2Block(SignatureRSA, out signatureAlgorithm, out signature);
      // The 1 mirrors the EncodeItem(3, 1, sign) call on the writing side.
      signature = der.DecodeItem(signature, 1);

      structure.Sign = Convert.ToBase64String(signature);

      // With no certificate no check runs, and State keeps 0, the same value a passing check
      // leaves.
      if (certificate != null)
      {
        TPkcs1 rsa = new TPkcs1();
        structure.State = rsa.Verify(certificate, clearCode, signature, TPkcs1.TDigest.Sha256);
        if (structure.State != 0)
          structure.Description = "Error al autenticar";
      }

      nameExpe = der.DecodeItem(nameExpe);
      structure.NameExpedient = System.Text.Encoding.UTF8.GetString(nameExpe);

      structure.Index = DecodeParcials(parcials);

      // Only the struct whose marker matches is filled; the other keeps its default values.
      DecodeUser(persons, ref structure.Fisico, ref structure.Moral);

      return structure;
    }
    
    /*
     * Metodo para decodificar una constancia, NOM-151
     */
   public TNom151.SConstance DecodeConstance(byte[] constance, byte[] certificate)
    {
      // Splits a constancia into name, expedient, the reply/entity/index container and the
      // signature block, and verifies it as DecodeExpedient does when certificate is non-null. It
      // then decodes the name, keeps the time-stamp reply raw and converts the index with
      // ByteToLong.
      TNom151.SConstance structure = new TNom151.SConstance();
      TDer der = new TDer();
      constance = der.DecodeItem(constance);
      byte[] NameConstane = null;
      byte[] Expedient = null;
      byte[] tsaMoral = null;

      byte[] SignatureRSA = null;
      der.Separate2Block(constance, out NameConstane, out constance);
      der.Separate2Block(constance, out Expedient, out constance);
      der.Separate2Block(constance, out tsaMoral, out SignatureRSA);
      byte[] clearCode = der.UnionBlocks(NameConstane, Expedient);
      clearCode = der.UnionBlocks(clearCode, tsaMoral);

      SignatureRSA = der.DecodeItem(SignatureRSA);
      byte[] signatureAlgorithm = null;
      byte[] signature = null;
      der.Separate2Block(SignatureRSA, out signatureAlgorithm, out signature);
      signature = der.DecodeItem(signature, 1);
      structure.Sign = Convert.ToBase64String(signature);
      /*
       * Verificar la firma de la constancia
       */
      if (certificate != null)
      {
        TPkcs1 rsa = new TPkcs1();
        structure.State = rsa.Verify(certificate, clearCode, signature, TPkcs1.TDigest.Sha256);
        if (structure.State != 0)
          structure.Description = "Error al autenticar";
      }
      
      /*
       * Decodificar los datos
       */
      NameConstane = der.DecodeItem(NameConstane);
      structure.NameConstane = System.Text.Encoding.UTF8.GetString(NameConstane);
      // The expedient stays encoded; pass it to DecodeExpedient to read its contents.
      structure.Expedient = Expedient;

      byte[] rfc3161 = null;
      byte[] moralUsr = null;
      byte[] idConstance = null;
      tsaMoral = der.DecodeItem(tsaMoral);
      der.Separate2Block(tsaMoral, out rfc3161, out tsaMoral);
      der.Separate2Block(tsaMoral, out moralUsr, out idConstance);

      // CreateConstance writes an entity container that starts with NOMMoral, so for those records
      // only Moral is filled and Fisico stays default.
      DecodeUser(moralUsr, ref structure.Fisico, ref structure.Moral);


      structure.TimeStamping = rfc3161;
      idConstance = der.DecodeItem(idConstance);
      // The index is converted from the whole content of the integer item, from offset 0 to its
      // full length.
      long data = der.ByteToLong(idConstance, 0, idConstance.Length);
      structure.Index = data;

      return structure;
    }
  }
}
