using System;
using System.Data;
using System.Collections;
using System.Text;
using TFielLib;
using System.Security.Cryptography;

namespace TFielLib {
	/// <summary>
	/// Lo primero, decodificar el BASE64 del Certificado y posteriormente
	/// pasamos a decodificar el certificado, dicho en cada campo, donde
	/// el campo y su area se encuentra formalizado en el RFC2459.
	/// </summary>
	public class TDecoCert {
        /// <summary>
        /// Campo General referente al certificado completo
        /// </summary>
        public SCompendio Compendio;
        /// <summary>
        /// Campo que define la versión del certificado : 3
        /// </summary>
        public int Version;
        /// <summary>
        /// Campo secuencial del catálogo del PSC del PSS
        /// </summary>
        public TSerial Serial;
        /// <summary>
        /// Campo del emisor del PKCS#10, coincide con el subject del PSS
        /// </summary>
        public SSubject Issuer;
        /// <summary>
        /// Campo del PKCS#10 validez de fechas del certificado
        /// </summary>
        public SExpiration Expiration;
        /// <summary>
        /// Campo del titular del PSC
        /// </summary>
        public SSubject Subject;
        /// <summary>
        /// Campo relativo a las claves públicas
        /// </summary>
        public SPublicKey PublicKey;
        /// <summary>
        /// Extensión donde se haya la clase de las claves públicas
        /// </summary>
        public SExtended  Extended;
        /// <summary>
        /// Almacenamos el certificado en formato PEM como cadena de texto
        /// </summary>
        public string PemCertificate = "";

		/// <summary>
		/// Constructor de decodificación
		/// </summary>
		/// <param name="bufferCert">Buffer del Certificado en formato DER</param>
		public TDecoCert(byte[] bufferCert) {
            // A null buffer leaves every field at its default instead of throwing.
            if (bufferCert == null) return;

            //------------------------------------------------------------------
            //  Eliminar cabecera del PEM y adaptación a BASE64
            //------------------------------------------------------------------
            if (bufferCert[0] == 0x2D)  {
				TBase64 oBase64 = new TBase64();
				bufferCert = oBase64.PEM2Bin(bufferCert);
			}
            // Checked again because the PEM conversion may return null.
            if (bufferCert == null) return;

            //------------------------------------------------------------------
            //  Chequear si es un PKCS#10
            //------------------------------------------------------------------
			if (bufferCert[0] != 0x30) 
                return;

        //----------------------------------------------------------------------
        //  Hacer tanto en formato PEM como orgánico.
        //----------------------------------------------------------------------
            TBase64 oBase64m = new TBase64();
            // The PEM form is built from the binary, so it is filled for DER input as well as PEM
            // input.
            PemCertificate = oBase64m.Bin2PEM(bufferCert);
        //----------------------------------------------------------------------
            TDer oDer = new TDer();
            //------------------------------------------------------------------
            //  Elimina la cabecera y capta la parte del Certificado y algoritmo.
            //	    DataCoded (Parte Datos,Parte Algoritmo)
            //------------------------------------------------------------------
			byte[] dataCoded = oDer.DecodeItem(bufferCert);
			byte[] block1,block2;
			// The outer sequence holds the signed data first, then the algorithm and signature, in
			// that order.
			oDer.Separate2Block(dataCoded,out block1,out block2);

			//------------------------------------------------------------------
            //	Parte Compendio
            //------------------------------------------------------------------
            Compendio.Compendio = block1;

			//------------------------------------------------------------------
            //	Parte Firma Bit
            //------------------------------------------------------------------
		    byte[] btfirma, firma;
		    // The algorithm element comes before the signature bits, so it is split off first; the
		    // rest holds the bit string.
		    oDer.Separate2Block(block2,out btfirma,out block2);
            firma = oDer.DecodeItem(block2);
            Compendio.Sign = firma;

            //------------------------------------------------------------------
            //  Algoritmo (Version del Compendio : MD5 o Sha1)
            //------------------------------------------------------------------
            Compendio.kSingOid = btfirma;

            // Both MD5 and SHA-1 with RSA give 1; any other algorithm gives 0.
            Compendio.kSing = (byte)(oDer.CompareArray(btfirma, TOids.RSAMd5Ex) ? 1 : 
                oDer.CompareArray(btfirma, TOids.RSASha1Ex) ? 1 : 0);

            dataCoded = oDer.DecodeItem(block1);
			oDer.Separate2Block(dataCoded,out block1,out block2);
					
			//------------------------------------------------------------------
			//  Comprueba que la versión de los datos es la 3 de los Certificados
			//------------------------------------------------------------------
			Version = block1[4];
			byte[] block3,block4;
			oDer.Separate2Block(block2,out block3,out block2);

			//  256,l=0x02,15h(Campo entero de 20),
			Serial = new TSerial();
            Serial.serial = oDer.DecodeItem(block3);

			//  48 (secuencia)
			byte[] block5,block6;
			oDer.Separate2Block(block2,out block5,out block2);

			//------------------------------------------------------------------
			//  Información del Emisor
			//------------------------------------------------------------------
            Issuer = new SSubject();
            // The issuer is kept as raw DER, tag included.
            oDer.Separate2Block(block2,out Issuer.AttributeBin,out block2);

			byte[] block7,block8;
			oDer.Separate2Block(block2,out block7,out block2);
			byte[] block9,block10;
			// The validity sequence holds notBefore first and notAfter second.
			oDer.Separate2Block(oDer.DecodeItem(block7),out block9,out block10);

            Expiration = new SExpiration();
            Expiration.NotAfter  = new STime(block10, STime.KindDate.GMT);
            Expiration.NotBefore = new STime(block9, STime.KindDate.GMT);

			//  En el PKCS#10 no hay subject
			Subject = new SSubject();

            //------------------------------------------------------------------
            //  Información del Titular
            //------------------------------------------------------------------
            if (block2.Length>0) {
                oDer.Separate2Block(block2,out Subject.AttributeBin,out block2);
                
            }

			//------------------------------------------------------------------
			//  Información de las claves Públicas
			//------------------------------------------------------------------
            PublicKey = new SPublicKey();				
            byte[] block11 = null;
			if (block2.Length>0) {
			    oDer.Separate2Block(block2,out block11,out block2);
                PublicKey.PublicKey = block11;

			}

            //------------------------------------------------------------------
            //  Stop en el PKCS#10
            //------------------------------------------------------------------
            Extended = new SExtended();
            if (block2.Length>0)  {
                byte[] block12 = null;
				oDer.Separate2Block(block2,out block12,out block2);
				Extended.ExtendedBin = block12;
				// The setter parses the extension list into objects, so ExtendedBin must be set
				// too: the getter only returns ExtendedBin.
				Extended.extensions  = block12;
			}
        }

        public struct SExtended {
            public byte[] ExtendedBin;
            public byte[] extensions
            {
                get 
                {
                    return this.ExtendedBin;
                }
                set 
                {
                    byte[] blk = value;
                    objects = new ArrayList();
                    TDer oDer = new TDer();

                    //----------------------------------------------------------
                    //  Si viene la IDAT estamos ante un certificado de verificación
                    //  de identidad, nada más, si no nos saltamos este campo.
                    //  IsExtension V.Identidad
                    //----------------------------------------------------------
                    try {
                        blk = oDer.DecodeItem(blk);
                    } catch {
                    }
                    //----------------------------------------------------------
                    //  Si viene el conjunto de validez de los dos, nos saltamos el bloque
                    //  + VerificadoresValidez + Trust List
                    //----------------------------------------------------------
                    try {
                        blk = oDer.DecodeItem(blk);
                    } catch {
                    }

                    byte[] block1=null;
                    while (true) {
                        try {
                            // Separate2Block throws when nothing is left, which ends the loop
                            // normally.
                            oDer.Separate2Block(blk,out block1,out blk);
                        } catch {
                            break;
                        }
                        // block2.Lenght=0(estamos ante una clave pública)
                        try {
                            block1 = oDer.DecodeItem(block1);
                        } catch {
                        }

                        byte[] block2=null;
                        //------------------------------------------------------
                        //  Extensión : else PublicKey
                        //------------------------------------------------------
                        try {
                            oDer.Separate2Block(block1, out block2, out block1);
                        } catch {
                        }
                        // An entry that cannot be split ends parsing, leaving only the extensions
                        // read so far.
                        if (block2==null) return;
                        //------------------------------------------------------
                        //  Si existe extensión
                        //------------------------------------------------------
                        byte[] block3=null;
                        try {
                            oDer.Separate2Block(block1, out block3, out block1);
                        } catch {
                        }
                        if (block3==null) return;

                        Extension nextension = new Extension();
                        nextension.oid     = block2;
                        // When a third element follows, the middle one is the critical flag and
                        // the last is the value; otherwise the second element is the value.
                        // critical is true whenever a third element exists, whatever the flag
                        // says.
                        nextension.critical = (block1.Length>0);
                        nextension.value    = block1.Length> 0 ? block1 : block3;

                        objects.Add(nextension);
                    }
                }
            }
            //------------------------------------------------------------------
            //  Si el certificado expira vamos a comprobar si estamos ante un
            //  certificado de verificación de identidad.
            //------------------------------------------------------------------
            public string Ocsp {
                get {
                    TDer oDer = new TDer();
                    // Strips two wrappers to reach the list of extensions, then searches it by
                    // OID.
                    byte[] block = oDer.DecodeItem(oDer.DecodeItem(ExtendedBin));
                    byte[] le = TAttributes.GetOid(block,TOids.VerificadoresValidezEx);
                    if (le==null) return "";
                    byte[] ocspbin = TAttributes.GetOid(le,TOids.OCSPEx); 
                    if (ocspbin!=null) {
                        ASCIIEncoding oEncoding = new ASCIIEncoding();
                        return oEncoding.GetString(ocspbin);
                    }
                    return "";
                }
            }
            public string Crl {
                get {
                    TDer oDer = new TDer();
                    byte[] block = oDer.DecodeItem(oDer.DecodeItem(ExtendedBin));
                    byte[] crlbin = TAttributes.GetOid(block,TOids.CRLEx); 
                    if (crlbin==null) return "";
                    //------------------------------------------------------
                    //  Primer retratado 04 [x] 80
                    //                   04 [x] 80 [..] 86
                    //                           86 [x] 80
                    //  Limitaciones de lectura del retratado del CN que emitió la CRL
                    //------------------------------------------------------
                    byte[] ei = crlbin;
                    // Goes down nested items until one has tag 0x86, then decodes that item's
                    // content as ASCII. This throws if no such tag is found.
                    while(true) {
                        ei = oDer.DecodeItem(ei);
                        if (ei[0]==0x86) break;
                    }
                    ei = oDer.DecodeItem(ei);
                    //------------------------------------------------------
                    if (ei!=null) { 
                        ASCIIEncoding oEncoding = new ASCIIEncoding();
                        return oEncoding.GetString(ei);
                    }
                    return "";
                }
            }
            public byte[] IdSubject {
                get {
                    TDer oDer = new TDer();
                    // objects is filled only by the extensions setter; before that it is null and
                    // this loop throws.
                    for (int i=0;i<objects.Count;i++) {
                        Extension nextension = (Extension)objects[i];
                        bool eq = oDer.CompareArray(nextension.oid,
                            new byte[]{0x06,03,0x55,0x1D,0x0E});
                        if (eq) {
                            byte[] bt = nextension.value;
                            //------------------------------------------
                            // Eliminar primeros caracteres
                            //------------------------------------------
                            try {
                                bt = oDer.DecodeItem(bt);
                            } catch {
                            }
                            try {
                                bt = oDer.DecodeItem(bt);
                            } catch {
                            }
                            return bt;
                        }
                    }
                    return null;
                }
            }

            private ArrayList objects;
            private struct Extension
            {
                public byte[] oid;
                public bool   critical;
                public byte[] value;
            }
        }

        public struct SExpiration {
            public STime NotBefore;
            public STime NotAfter;
        }
	}

	public class TDer {


		/// <summary>
        /// 	Para pasar de byte[] a Int32 (bf,9,1)
		/// </summary>
        public int ByteToInt(byte[] buffer, int offset, int sizeBuffer)	{
			int val=0;
			for (int i=0;i<sizeBuffer;i++) {
				val = (val << 8) |  buffer[i+offset];
			}
			return (val);
		}
        /// <summary>
        /// 	Para pasar de byte[] a Int64 (bf,9,1)
        /// </summary>
        public long ByteToLong(byte[] buffer, int offset, int sizeBuffer)	{
            long val=0;
            for (int i=0;i<sizeBuffer;i++) {
                val = (val << 8) |  buffer[i+offset];
            }
            return (val);
        }

        public byte[] LongToBytes(long sizeData)
        {
            byte[] sizehex = new byte[1];

            sizehex[0]=(byte)(sizeData>=0x80?0:sizeData);

            if (sizehex[0]==0x00)	{
				//----------------------------------------------------------
				//  Recalcula en función del tamaño de los datos
				//----------------------------------------------------------
				int i;
				for (i=1;i<=4;i++) {
					if (sizeData<Math.Pow(2,(i*8))) break;
				}
				//----------------------------------------------------------
				//  Recalcular posición dentro del size	
				//----------------------------------------------------------
				sizehex =new byte[i];
				sizehex[0] = (byte)(0x80+i);
				//----------------------------------------------------------
				//  Recalcular posición dentro del size	
				//----------------------------------------------------------
				int num = i;				
				for (int j=0;j<i;j++) {
					sizehex[num-1] = (byte)((sizeData>> j*8 )& 0xFF);
					num--;
				}
			}
            return sizehex;
        }
        
        /// <summary>
        /// 	True Si es son iguales, Dos son iguales si tienen 
        /// el mismo tamaño y todos sus valores no cuentan los iguales
        /// </summary>
		/// <param name="cad1">Cadena 1</param>
		/// <param name="cad2">Cadena 2</param>
		/// <returns></returns>
		public bool CompareArray(byte[] cad1, byte[] cad2) {
            if (cad1==null||cad2==null) 
                return false;
			if (cad1.Length!=cad2.Length)  	
				return false;
			
			for (int i=0;i<cad1.Length;i++) {
				if (cad1[i]!=cad2[i]) 
					return false;
			}
			return true;
		}

        /// <summary>
        /// 	Une dos bloques.
        /// </summary>
        /// <param name="block1">Bloque 1</param>
        /// <param name="block2">Bloque 2</param>
        public byte[] UnionBlocks(byte[] block1, byte[] block2)	{
            if (block1==null) return block2;
            if (block2==null) return block1;
            byte[] blockresult = new byte[block1.Length+block2.Length];
            Array.Copy(block1,0,blockresult,0,block1.Length);
            Array.Copy(block2,0,blockresult,block1.Length,block2.Length);
            return blockresult;
		}

        /// <summary>
		/// 	Función que separa en dos bloques un conjunto de datos.
        /// </summary>
        /// <param name="dataCoded">Datos que se quieren separar en dos bloques</param>
        public void Separate2Block(byte[] dataCoded, out byte[] block1, out byte[] block2) {
            //------------------------------------------------------------------
            //  Caracteristicas del bloque 1
            //    [0] -> Tipo de datos
            //    [1] -> Longitud del campo de datos <128 ; = 0x00 B,0,0,=128
            //    [2] -> Da el tamaño exacto de los datos, si [1]=128, [2]=[..]
            //    [3] -> [..] Version de los dadtos {3,5}
            //    [4] -> [..] Datos ASCII
            //------------------------------------------------------------------
			int block1Size=2;
			// A first length byte above 0x80 means long form: the low bits count the length bytes
			// that follow, read big-endian. For 82 01 2C the content is 0x012C = 300 bytes and the
			// header is 4 bytes. A byte of exactly 0x80 is taken as a short length of 128.
			int blockSize =dataCoded[1];
			if (blockSize>0x080){
				//----------------------------
				//  [2] -> Tipo de datos
				//  [3] -> Longitud del campo de datos >=128
				//  [4] -> Longitud del campo de datos >=256
				//  [5] -> Longitud del campo de datos >=256
				//  [x] -> Datos
				//----------------------------
				int lblockSize = blockSize-0x080;
				block1Size =2+lblockSize;
				blockSize  = 0;
				for (int i=0;i<lblockSize;i++) {
					// Stops the shift before it overflows int, so a header with too many length
					// bytes throws rather than wrapping to a small or negative size.
					if (blockSize > (int.MaxValue >> 8))
						throw new ArgumentException("Longitud DER fuera de rango");
					blockSize = (blockSize<<8 )| dataCoded[2+i];				
				}			
			}
			// Rejects a declared length longer than the bytes left, so Array.Copy never reads past
			// the buffer; every caller relies on this throw to end its loop.
			if (blockSize > dataCoded.Length - block1Size)
				throw new ArgumentException("Longitud DER fuera de rango");
			// block1 keeps the whole first element, tag and length included, so it can be passed
			// again to DecodeItem or Separate2Block; block2 is whatever follows, and may be empty.
			block1 = new byte[block1Size+blockSize];
			Array.Copy(dataCoded,0,block1,0,block1.Length);
			block2 = new byte[dataCoded.Length-block1.Length];
			Array.Copy(dataCoded,block1.Length,block2,0,block2.Length);
		}


        /// <summary>
        /// 	Función que descodifica el bloque de datos
        /// </summary>
        /// <param name="dataCoded">Datos que se quieren separar en dos bloques</param>
		public byte[] DecodeItem(byte[] dataCoded) {
            //------------------------------------------------------------------
            //  Caracteristicas del bloque 1
            //    [0] -> Secuencia de datos {48,49}
            //    [1] -> Longitud del campo de datos <128 ; = 0x00 B,0,0,=129
            //    [2] -> Da el tamaño exacto de los datos, si [1]=128, [2]=[..]
            //    [3] -> [..] Data [..]
			int DataSize=2;
			// Same length rules as Separate2Block, but only the content is returned and any bytes
			// after the first element are dropped.
			int blockSize =dataCoded[1];
			if (blockSize>0x080){
				//----------------------------
                //  [2]   -> Secuencia de datos {48,49}
				//	[3]   ->longitud del campo de datos
				//	[4]   ->LSB
				//	[5]   ->MSB
				//	[x..] ->Datos
				//----------------------------
				int lblockSize = blockSize-0x080;
				DataSize =  2 + lblockSize;
				blockSize  = 0;
				for (int i=0;i< lblockSize;i++) {
					if (blockSize > (int.MaxValue >> 8))
						throw new ArgumentException("Longitud DER fuera de rango");
					blockSize = (blockSize<<8 )| dataCoded[2+i];				
				}			
			}
			// A truncated or overlong item throws ArgumentException; the extension parser catches
			// this to tell when a level has no wrapper to strip.
			if (blockSize > dataCoded.Length - DataSize)
				throw new ArgumentException("Longitud DER fuera de rango");
			byte[] block = new byte[blockSize];
			Array.Copy(dataCoded,DataSize,block,0,blockSize);

			return block;
		}

        /// <summary>
        /// 	Función que descodifica el bloque de datos y le desplaza
        /// </summary>
        /// <param name="dataCoded">Datos que se quieren separar en dos bloques</param>
		public byte[] DecodeItem(byte[] dataCoded, int offset) {
            //------------------------------------------------------------------
            //  Caracteristicas del bloque 1
            //    [0] -> Tipo de datos
            //    [1] -> Longitud del campo de datos <128 ; = 0x00 B,0,0,=128
            //    [2] -> Da el tamaño exacto de los datos, si [1]=128, [2]=[..]
            //    [3] -> [..] Version de los dadtos {3,5}
            //    [4] -> [..] Datos ASCII
            //------------------------------------------------------------------
            int DataSize=2;
            int blockSize =dataCoded[1];
            if (blockSize>0x080){
                //----------------------------
                //  [2] -> Tipo de datos
                //  [3] -> Longitud del campo de datos >=128
                //  [4] -> Longitud del campo de datos >=256
                //  [5] -> Longitud del campo de datos >=256
                //  [x] -> Datos
                //----------------------------
                int lblockSize = blockSize-0x080;
                DataSize =  2 + lblockSize;
                blockSize  = 0;
                for (int i=0;i< lblockSize;i++) {
                    if (blockSize > (int.MaxValue >> 8))
                        throw new ArgumentException("Longitud DER fuera de rango");
                    blockSize = (blockSize<<8 )| dataCoded[2+i];
                }
            }
            // The offset must fall inside the content, so the result has blockSize-offset bytes,
            // from zero up.
            if (blockSize > dataCoded.Length - DataSize || offset < 0 || offset > blockSize)
                throw new ArgumentException("Longitud DER fuera de rango");
            byte[] block = new byte[blockSize-offset];
            Array.Copy(dataCoded,DataSize+offset,block,0,blockSize-offset);

            return block;
        }

        /// <summary>
        /// 	Función que codifica una serie de bytes 
        /// </summary>
		public byte[] EncodeItem(byte header, byte offset, byte[] data) {
            //------------------------------------------------------------------
            //  Caracteristicas del bloque 1
            //    [0] -> Secuencia de datos {48,49}
            //    [1] -> Longitud del campo de datos <128 ; = 0x00 B,0,0,=129
            //    [2] -> Da el tamaño exacto de los datos, si [1]=128, [2]=[..]
            //    [3] -> [..] Version de los dadtos {3,5}
            //------------------------------------------------------------------
            int sizeData = data.Length+offset;
            //----------------------------
			//  [0]   ->Secuencia de datos {48,49}
			//  [1]   ->longitud del campo de datos >= 128
			//  [2]   ->LSB
			//  [3]   ->MSB
			//  [4..] ->Datos
			//----------------------------
			int n=1;
			byte []bfem = new byte[10];
			bfem[0] =	header;
			// Lengths under 128 fit in the single length byte; anything larger takes long form,
			// marked by a 0 byte until it is rewritten below.
			bfem[1] =	(byte)(sizeData>=0x80?0:sizeData);
			if (bfem[1]==0x00)	{
				//----------------------------------------------------------
				//  Recalcula en función del tamaño de los datos
				//----------------------------------------------------------
				for (n=1;n<=4;n++) {
					double by = Math.Pow(2,(n*8))-1;
					if (sizeData<=by) break;
				}
				//----------------------------------------------------------
				//  Recalcular posición dentro del size	
				//----------------------------------------------------------
				bfem[1] = (byte)(0x80+n);
				int i = n;				
				for (int j=0;j<n;j++) {
					// Writes the length big-endian after the 0x80+n byte: for 300 the header
					// becomes 82 01 2C.
					bfem[1+i] = (byte)((sizeData>> j*8 )& 0xFF);
					i--;		
				}
				//----------------------------------------------------------
				//  Recalcular posición dentro del size	
				//----------------------------------------------------------
				n++;
			}
			int tam = 1+n;
			byte []bfex = new byte[tam+sizeData];
			Array.Copy(bfem,0,bfex,0,tam);			
			// The first offset bytes after the header stay zero; EncodeInteger uses this to add a
			// leading 0x00.
			Array.Copy(data,0,bfex,tam+offset,data.Length);
			return bfex;
		}

        /// <summary>
        /// 	Función que codifica una serie de bytes 
        /// </summary>
        public byte[] EncodeItem(byte header, byte offset, int sizeData) {
            //------------------------------------------------------------------
            //  Caracteristicas del bloque 1
            //    [0] -> Secuencia de datos {48,49}
            //    [1] -> Longitud del campo de datos <128 ; = 0x00 B,0,0,=129
            //    [2] -> Da el tamaño exacto de los datos, si [1]=128, [2]=[..]
            //    [3] -> [..] Version de los dadtos {3,5}
            //------------------------------------------------------------------
            sizeData+=offset;
            //----------------------------
            //  [0]   ->Secuencia de datos {48,49}
            //  [1]   ->longitud del campo de datos >= 128
            //  [2]   ->LSB
            //  [3]   ->MSB
            //  [4..] ->Datos
            //----------------------------
            int n=1;
            byte []bfem = new byte[10];
            bfem[0] =	header;
            bfem[1] =	(byte)(sizeData>=0x80?0:sizeData);
            if (bfem[1]==0x00) {
                //----------------------------------------------------------
                //  Recalcula en función del tamaño de los datos
                //----------------------------------------------------------
                for (n=1;n<=4;n++) {
                    double h = Math.Pow(2,(n*8))-1;
                    if (sizeData<=h) break;
                }
                //----------------------------------------------------------
                //  Recalcular posición dentro del size	
                //----------------------------------------------------------
                bfem[1] = (byte)(0x80+n);
                int i = n;				
                for (int j=0;j<n;j++) {
                    bfem[1+i] = (byte)((sizeData>> j*8 )& 0xFF);
                    i--;		
                }
                //----------------------------------------------------------
                //  Recalcular posición dentro del size	
                //----------------------------------------------------------
                n++;
            }
            int tam = 1+n;
            byte []bfex = new byte[tam];
            Array.Copy(bfem,0,bfex,0,tam);			
            return bfex;
        }


        /// <summary>
        /// 	Función que codifica una serie de bytes 
        /// </summary>
        public byte[] EncodeItem(byte header, long sizeData) {
            //------------------------------------------------------------------
            //  Caracteristicas del bloque 1
            //    [0] -> Secuencia de datos {48,49}
            //    [1] -> Longitud del campo de datos <128 ; = 0x00 B,0,0,=129
            //    [2] -> Da el tamaño exacto de los datos, si [1]=128, [2]=[..]
            //    [3] -> [..] Version de los dadtos {3,5}
            //------------------------------------------------------------------
            //----------------------------
            //  [0]   ->Secuencia de datos {48,49}
            //  [1]   ->longitud del campo de datos >= 128
            //  [2]   ->LSB
            //  [3]   ->MSB
            //  [4..] ->Datos
            //----------------------------
            int n=1;
            byte []bfem = new byte[10];
            bfem[0] =	header;
            bfem[1] =	(byte)(sizeData>=0x80?0:sizeData);
            if (bfem[1]==0x00) {
                //----------------------------------------------------------
                //  Recalcula en función del tamaño de los datos
                //----------------------------------------------------------
                for (n=1;n<4;n++) {
                    double h = Math.Pow(2,(n*8))-1;
                    if (sizeData<=h) break;
                }
                //----------------------------------------------------------
                //  Recalcular posición dentro del size	
                //----------------------------------------------------------
                bfem[1] = (byte)(0x80+n);
                int i = n;				
                for (int j=0;j<n;j++)	{
                    bfem[1+i] = (byte)((sizeData>> j*8 )& 0xFF);
                    i--;		
                }
                //----------------------------------------------------------
                //  Recalcular posición dentro del size	
                //----------------------------------------------------------
                n++;
            }
            int tam = 1+n;
            byte []bfex = new byte[tam];
            Array.Copy(bfem,bfex,tam);			
            return bfex;
        }

		public byte[] EncodeInteger(byte ident, byte[] data) {
            // A content whose top bit is set would read as negative, so one 0x00 byte is added in
            // front: 80 01 becomes 02 03 00 80 01 for ident 0x02.
            byte offset = (byte)((data[0] & 0x80) == 0x00 ? 0 : 1);
            return EncodeItem(ident,offset,data);
        }

        /// <summary>
        /// 	Función que codifica una serie de bytes 
        /// </summary>
		public byte[] EncodeUnionBlocks(byte header, byte[] block1, byte[] block2) {
            byte[] block = UnionBlocks(block1,block2);
            if (block==null) return null;
            TDer oDer = new TDer();
            return oDer.EncodeItem(header,0,block);
		}


#region "Funciones de OIDs"
		/// <summary>
		/// 	Función que pasa cibernético a decimal
		/// </summary>
		public string GetOidPublic(byte[] oid) {
			int part1 = 1;

			// The first byte packs the first two arcs as 40*X+Y; 0x50 (80) or more is taken as arc
			// 2, below 0x28 (40) arc 0, and anything between as arc 1.
			if  (oid[0] >= 0x28+0x28) part1 = 2;
			if  (oid[0] < 0x28) part1 = 0;
			
			int part0 = oid[0] - part1*0x28;
			string oidPublic = String.Format("{0}.{1}.",part1,part0);
			//------------------------------------------------------------------
			int start = 1;
			// A second byte of 0x80 or more is read as a two-byte base-128 number: 0x86 0x48 gives
			// 6*128+72 = 840.
			if (oid[1]>=0x080) {
				int number = (oid[1]-0x080)*0x080 + oid[2];
				oidPublic +=String.Format("{0}.",number);
				start = 3;
			}
			//------------------------------------------------------------------
			while(start<oid.Length) {
				// Reads a component of up to three base-128 bytes; a byte of 0x80 or more is
				// followed by another byte of its component.
				if (oid[start]>=0x080 && oid[start+1]>=0x080)  {
					int number = (oid[start]-0x080)*0x080*0x080 + (oid[start+1]-0x080)*0x080 + oid[start+2];
					oidPublic +=String.Format("{0}.",number);
					start+=3;
				} else if (oid[start]>=0x080) {
					int number = (oid[start]-0x080)*0x080 + oid[start+1];
					oidPublic +=String.Format("{0}.",number);
					start+=2;
				} else {
					oidPublic +=String.Format("{0}.",oid[start]);
					start++;
				}
			}
			// Each part is written with a trailing dot, and the last one is trimmed here.
			return oidPublic.Trim(new char[]{'.'});
		}

        /// <summary>
        /// 	Función que pasa decimal a cibernético
        /// </summary>
        /// <param name="oidPublic"></param>
		private byte[] GetBinName(string oidPublic) {
			string []dataclave = oidPublic.Split(new char[]{'.'});
			//--------------------------------------------------------------
			//  El primer elemento siempre está construido con dos caracteres.
			//  de un byte de tamaño (van de 0x28 a 0x4F)
			//--------------------------------------------------------------
			ArrayList nums = new ArrayList();
			// The first two arcs share one value: "1.2" becomes 1*40+2 = 42 (0x2A).
			nums.Add(int.Parse(dataclave[1])+int.Parse(dataclave[0])*40);
			//--------------------------------------------------------------
			//  El resto de los caracteres se dividen por bytes, pudiéndose utilizar
			//  un sólo byte o varios, la manera es meter 128 si es un byte
			//  o es el último o bien el lastbyte es de 128 (0x080)
			//--------------------------------------------------------------
			for (int i=2;i<dataclave.Length;i++)	{
				int item = int.Parse(dataclave[i]);
				ArrayList nveces = new ArrayList();
				int pos=0;
				// Splits the number into 7-bit groups, high group first, with 0x80 set on all
				// groups but the last: 840 becomes 0x86 0x48. A 0 component is the byte 0x00.
				if (item==0) nveces.Add(0);
				while (item!=0) {
					if (pos==0) {
						// toma último byte
						nveces.Insert(0,item&0x07F);
					} else {
						// toma último byte
						nveces.Insert(0,(item&0x07F)+0x080);
					}
					item=item>>7;
					if (item==0) break;
					//------------------------------------------
					pos++;
				}
				nums.AddRange(nveces);
			}
			byte []buffer = new byte[nums.Count];
			for (int i=0;i<buffer.Length;i++)  
				buffer[i] = byte.Parse(nums[i].ToString());
			return buffer;
		}
		#endregion

		/// <summary>
		/// 	Dependiento de los datos decodificar que algoritmo hay que aplicar. 13(beginString),19(IA5)
		/// </summary>
		/// <param name="data">Buffer con los datos a validad su valor ASCII</param>
		public byte GetKindData(byte[] data) {
			// Starts as 0x13 and switches to 0x16 when any byte falls in one of the ranges below;
			// it never switches back.
			byte valret = 0x13;
			for (int i=0;i<data.Length;i++) {
				if (data[i]>=0x00 && data[i]<=0x1F) {
					valret = 0x16;
				} else if (data[i]>=0x21 && data[i]<=0x2D) {
					valret = 0x16;
				} else if (data[i]>=0x3A && data[i]<=0x40) {
					valret = 0x16;
				} else if (data[i]>=0x5B && data[i]<=0x60) {
					valret = 0x16;
				} else if (data[i]>=0x7B && data[i]<=0xFF) {
					valret = 0x16;
				} 
			}
			return valret;
		}
    }

}
