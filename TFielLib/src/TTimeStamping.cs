/*
 * Builds time-stamp requests for a digest, posts them to a time-stamping server, and checks and
 * unpacks the reply, walking the DER by hand through TDer. RequestTimeStamping produces the
 * request bytes that the ConnectTSA variants post, either over a raw socket with a hand-written
 * HTTP/1.0 POST or through HttpWebRequest; ConnectTSAAdv posts a SOAP envelope instead. The reply
 * bytes then go to a TimeStampingResponse overload. It walks the CMS SignedData, checks the status
 * and content types, and checks the messageDigest attribute (and, when a certificate is involved,
 * the signature). It returns the TSTInfo bytes, which DecodeTimeStampingToken splits into digest
 * and time. Methods report detected failures as negative codes, which GetError turns into text.
 */
using System;
using System.Text;
using System.Net;
using System.Net.Sockets;
using System.Security.Cryptography.X509Certificates;
using System.Net.Security;

namespace TFielLib {
  /// <summary>
  /// No method writes instance state, and each call creates its own TDer and TPkcs1 helpers. The
  /// only thing shared between calls is the process-wide ServicePointManager configuration that the
  /// HTTPS methods set.
  /// </summary>
  public class TTimeStamping {
    private byte[] DigMd5 = {0x30, 0x0C, 0x06, 0x08, 0x2A, 0x86, 0x48, 0x86,
                             0xF7, 0x0D, 0x02, 0x05, 0x05, 0x00};
    private byte[] DigSha1 = {0x30, 0x09, 0x06, 0x05, 0x2B, 0x0E, 0x03, 0x02,
                              0x1A, 0x05, 0x00};
    private byte[] DigSha256 = {0x30, 0x0D, 0x06, 0x09, 0x60, 0x86, 0x48, 0x01,
                                0x65, 0x03, 0x04, 0x02, 0x01, 0x05, 0x00};

    #region PublicFunction
    /// <summary>
    /// Each known code maps to a fixed message in the form "code: text", so GetError(-7) returns
    /// "-7: No se tiene el formato necesario". Codes returned elsewhere in this class but not
    /// listed here, such as -132, -146, -54 and -10, fall through to the generic unknown-response
    /// message.
    /// </summary>
    public string GetError(int state) {
      if (state == -131) {
        return String.Format("{0}: No se tiene conexión al destino indicado", state);
      }
      if (state == -144) {
        return String.Format("{0}: No se tiene el formato correcto de respuesta", state);
      }
      if (state == -48) {
        return String.Format("{0}: La digestion de solicitud no es correcta", state);
      }
      if (state == -37) {
        return String.Format("{0}: Error en la Ip", state);
      }
      if (state == -7) {
        return String.Format("{0}: No se tiene el formato necesario", state);
      }
      if (state == -8) {
        return String.Format("{0}: No esta bien formado el protocolo", state);
      }
      if (state == -2) {
        return String.Format("{0}: El tipo de respuesta no es soportado", state);
      }
      if (state == -3) {
        return String.Format("{0}: El certificado indicado no es reconocido", state);
      }
      if (state == -6) {
        return String.Format("{0}: La autenticación a fallado", state);
      }
      if (state == 0) {
        return String.Format("{0}: Estampilla correcta", state);
      }
      return String.Format("{0}: Tipo de respuesta desconocido", state);
    }

    /// <summary>
    /// Returns the complete request as one DER item. It contains the version, a message imprint
    /// made of the algorithm block followed by the wrapped digest, a nonce, and, when requested, a
    /// certificate-request flag, in that order, because the server reads these fields by position.
    /// </summary>
    public byte[] RequestTimeStamping(byte[] digest, byte kindDigest, bool requestCertificate) {
      byte[] Md5 = { 0x30, 0x0C, 0x06, 0x08, 0x2A, 0x86, 0x48, 0x86,
                   0xF7, 0x0D, 0x02, 0x05, 0x05, 0x00};
      byte[] Sha1 = { 0x30, 0x09, 0x06, 0x05, 0x2B, 0x0E, 0x03, 0x02,
                    0x1A, 0x05, 0x00};
      byte[] Sha256 = { 0x30, 0x0D, 0x06, 0x09, 0x60, 0x86, 0x48, 0x01,
                      0x65, 0x03, 0x04, 0x02, 0x01, 0x05, 0x00};
      byte[] Nonce = {0x00, 0x99, 0x20, 0x51, 0xfd, 0xcd, 0xfd, 0x52, 0xa5 };
      byte[] Version = { 0x02, 0x01, 0x01 };
      byte[] PropertiesCert = {0x30, 0x1d, 0x06, 0x03, 0x55,  //30
                                 0x1d,    0x25,    0x04,    0x16,    0x30,
                                 0x14,    0x06,    0x08,    0x2b,    0x06,
                                 0x01,    0x05,    0x05,    0x07,    0x03,
                                 0x04,    0x06,    0x08,    0x2b,    0x06,
                                 0x01,    0x04,    0x01,    0xb2,    0x31,
                                 0x01};
      byte[] RequestCert = {0x01, 0x01, 0xff};
      byte[] Algoritmo = null;
      // The algorithm block is picked from the digest length alone: 16 bytes gives Md5, 20 gives
      // Sha1, 32 gives Sha256; kindDigest is not consulted.
      if (digest.Length == 16) Algoritmo = Md5;
      else if (digest.Length == 20) Algoritmo = Sha1;
      else if (digest.Length == 32) Algoritmo = Sha256;

      // Crear el digest
      TDer der = new TDer();
      // The raw digest becomes its own DER item so that it can sit after the algorithm block
      // inside the imprint.
      digest = der.EncodeItem(0x04, 0x00, digest);
      Nonce = der.EncodeItem(0x02, 0x00, Nonce);
      PropertiesCert = der.EncodeItem(0x30, 0x00, PropertiesCert);
      PropertiesCert = der.EncodeItem(0xA3, 0x00, PropertiesCert);
      // Algorithm block and wrapped digest are joined under one constructed item, which forms the
      // message imprint.
      byte[] requestTimeStamping = der.EncodeUnionBlocks(0x30, Algoritmo, digest);
      // Version must come first and the nonce after the imprint; UnionBlocks simply concatenates,
      // so these calls fix the field order.
      requestTimeStamping = der.UnionBlocks(Version, requestTimeStamping);
      requestTimeStamping = der.UnionBlocks(requestTimeStamping, Nonce);
      // RequestCert goes last, asking the server to include its certificate in the reply, which
      // the TimeStampingResponse overloads can then pick up.
      if (requestCertificate)
        requestTimeStamping = der.UnionBlocks(requestTimeStamping, RequestCert);

      // The outer wrapper turns the concatenated fields into the single item that is posted as the
      // request body.
      return der.EncodeItem(0x30, 0x00, requestTimeStamping); ;
    }

    /// <summary>
    /// Takes the token bytes produced by TimeStampingResponse and reads its elements strictly by
    /// position; it does no validation and returns 0 unless a TDer call throws.
    /// </summary>
    public int DecodeTimeStampingToken(byte[] timeStampingToken, ref byte[] digest, ref byte[] dateTime) {
      byte[] Algoritmo = null;
      byte[] Version = null;
      TDer der = new TDer();

      // Removes the outer wrapper so that Separate2Block can peel the elements off one at a time.
      timeStampingToken = der.DecodeItem(timeStampingToken);
      der.Separate2Block(timeStampingToken, out Version, out timeStampingToken);
      der.Separate2Block(timeStampingToken, out Algoritmo, out timeStampingToken);
      digest = null;
      // The third element holds the imprint; decoding it and dropping its algorithm block leaves
      // the hashed digest that is handed back to the caller.
      der.Separate2Block(timeStampingToken, out digest, out timeStampingToken);
      digest = der.DecodeItem(digest);
      der.Separate2Block(digest, out Algoritmo, out digest);
      digest = der.DecodeItem(digest);
      byte[] SerialNumber = null;
      // The next element is read only to get past it to the time element.
      der.Separate2Block(timeStampingToken, out SerialNumber, out timeStampingToken);
      dateTime = null;
      // dateTime receives the content bytes of the time element, still as encoded characters, not
      // as a parsed date.
      der.Separate2Block(timeStampingToken, out dateTime, out timeStampingToken);
      dateTime = der.DecodeItem(dateTime);
      return 0;
    }
    /// <summary>
    /// Same walk as the other overload, but the element after the imprint is also converted to a
    /// number and written to index.
    /// </summary>
    public int DecodeTimeStampingToken(byte[] timeStampingToken, ref byte[] digest, ref byte[] dateTime, ref Int64 index) {
      byte[] Algoritmo = null;
      byte[] Version = null;
      TDer der = new TDer();

      timeStampingToken = der.DecodeItem(timeStampingToken);
      der.Separate2Block(timeStampingToken, out Version, out timeStampingToken);
      der.Separate2Block(timeStampingToken, out Algoritmo, out timeStampingToken);
      digest = null;
      der.Separate2Block(timeStampingToken, out digest, out timeStampingToken);
      digest = der.DecodeItem(digest);
      der.Separate2Block(digest, out Algoritmo, out digest);
      digest = der.DecodeItem(digest);
      byte[] indice = null;
      der.Separate2Block(timeStampingToken, out indice, out timeStampingToken);
      // Both steps swallow exceptions, so if decoding or conversion fails, index keeps whatever
      // value the caller passed in.
      try {
        indice = der.DecodeItem(indice);
      }
      catch { }
      try {
        index = der.ByteToLong(indice, 0, indice.Length);
      }
      catch { }
      dateTime = null;
      der.Separate2Block(timeStampingToken, out dateTime, out timeStampingToken);
      dateTime = der.DecodeItem(dateTime);
      return 0;
    }
    /// <summary>
    /// Walks a time-stamp response down to the signed token and returns it through
    /// timeStampingToken. This overload takes no certificate and performs no signature check; it
    /// only confirms that the signer's messageDigest attribute matches the token. Returns 0, or -7,
    /// -8, -2, -3 or -6 at the first check that fails.
    /// </summary>
    public int TimeStampingResponse(byte[] response, ref byte[] timeStampingToken) {
      byte[] oidSignedData = {0x06, 0x09, 0x2a, 0x86, 0x48, 0x86, 0xf7,
                               0x0d, 0x01, 0x07, 0x02};
      byte[] oidTstInfo = {0x06, 0x0b, 0x2a, 0x86, 0x48, 0x86, 0xf7, 0x0d,
                             0x01, 0x09, 0x10, 0x01, 0x04};
      byte[] signedDataVersion = {0x02, 0x01, 0x03};
      TDer der = new TDer();
      
      response = der.DecodeItem(response);
      byte[] status = null;
      byte[] body = null;
      // The response holds a status item followed by the body; the status is unwrapped twice to
      // reach its integer.
      der.Separate2Block(response, out status, out body);
      status = der.DecodeItem(status);
      status = der.DecodeItem(status);
      int status1 = der.ByteToInt(status, 0, status.Length);
      // Only status values 0 and 1 continue; any other status returns -7 before the body is
      // touched.
      if ((status1 != 0) && (status1 != 1)) return -7;
      body = der.DecodeItem(body);
      byte[] protocol = null;
      der.Separate2Block(body, out protocol, out body);
      // The body must start with the signed-data content type, otherwise -8.
      if (!der.CompareArray(protocol, oidSignedData)) return -8;
      // Two layers are removed to reach the signed-data sequence itself, whose first element is
      // its version.
      body = der.DecodeItem(body);
      body = der.DecodeItem(body);
      byte[] version = null;
      der.Separate2Block(body, out version, out body);
      if (!der.CompareArray(version, signedDataVersion)) return -2;
      byte[] digestAlgorithms = null;
      der.Separate2Block(body, out digestAlgorithms, out body);
      // The digest-algorithm list is only skipped; the decoded value is not used and decode errors
      // are ignored.
      try {
        digestAlgorithms = der.DecodeItem(digestAlgorithms);
      } catch { }
      timeStampingToken = null;
      // The encapsulated content must carry the TSTInfo content type (-3 otherwise); the two
      // decodes then strip its wrappers, leaving the raw TSTInfo bytes that are returned and later
      // digested.
      der.Separate2Block(body, out timeStampingToken, out body);
      timeStampingToken = der.DecodeItem(timeStampingToken);
      byte[] contentType = null;
      der.Separate2Block(timeStampingToken, out contentType, out timeStampingToken);
      if (!der.CompareArray(contentType, oidTstInfo)) return -3;
      timeStampingToken = der.DecodeItem(timeStampingToken);
      timeStampingToken = der.DecodeItem(timeStampingToken);
      TPkcs1 pkcs1 = new TPkcs1();
      byte[] digest = pkcs1.Digest(timeStampingToken, TPkcs1.TDigest.Sha1);
      // A certificates block is optional in the reply and is recognised only by its leading tag
      // byte; when present it is skipped here.
      if (body[0] == 0xa0) {
        byte[] certificates = null;
        der.Separate2Block(body, out certificates, out body);
      }
      // Unwraps the signer-info set and then its first entry, so only the first signer is
      // examined.
      body = der.DecodeItem(body);
      body = der.DecodeItem(body);
      version = null;
      // Signer fields are read positionally: version, signer id, digest algorithm, signed
      // attributes, then signature algorithm and the signature itself. The code expects the signed
      // attributes to be present.
      der.Separate2Block(body, out version, out body);
      byte[] signerId = null;
      der.Separate2Block(body, out signerId, out body);
      byte[] kindAlgorithm = null;
      der.Separate2Block(body, out kindAlgorithm, out body);
      byte[] attributes = null;
      der.Separate2Block(body, out attributes, out body);
      byte[] identifAlgo = null;
      byte[] sign = null;
      der.Separate2Block(body, out identifAlgo, out sign);
      sign = der.DecodeItem(sign);
      // CMS digests and signs the signed attributes under a different outer tag from the one they
      // carry inside the signer info; overwriting the first byte gives the form that was actually
      // signed.
      attributes[0] = 0x31;
      // A token whose digest does not match the messageDigest attribute yields -6, the same code
      // used for a failed signature.
      if (!TokenDigestMatches(timeStampingToken, kindAlgorithm, attributes)) return -6;

      return 0;
    }
    /// <summary>
    /// Like the certificate-less overload, but it also verifies the signer's signature over the
    /// signed attributes with a certificate, and returns that certificate through the ref
    /// parameter.
    /// </summary>
    public int TimeStampingResponse(byte[] response, ref byte[] certificate, ref byte[] timeStampingToken) {
      byte[] oidSignedData = {0x06, 0x09, 0x2a, 0x86, 0x48, 0x86, 0xf7,
                               0x0d, 0x01, 0x07, 0x02};
      byte[] oidTstInfo = {0x06, 0x0b, 0x2a, 0x86, 0x48, 0x86, 0xf7, 0x0d,
                             0x01, 0x09, 0x10, 0x01, 0x04};
      byte[] signedDataVersion = {0x02, 0x01, 0x03};
      TDer der = new TDer();

      response = der.DecodeItem(response);
      byte[] status = null;
      byte[] body = null;
      der.Separate2Block(response, out status, out body);
      status = der.DecodeItem(status);
      status = der.DecodeItem(status);
      int status1 = der.ByteToInt(status, 0, status.Length);
      if ((status1 != 0) && (status1 != 1)) return -7;
      body = der.DecodeItem(body);
      byte[] protocol = null;
      der.Separate2Block(body, out protocol, out body);
      if (!der.CompareArray(protocol, oidSignedData)) return -8;
      body = der.DecodeItem(body);
      body = der.DecodeItem(body);
      byte[] version = null;
      der.Separate2Block(body, out version, out body);
      if (!der.CompareArray(version, signedDataVersion)) return -2;
      byte[] digestAlgorithms = null;
      der.Separate2Block(body, out digestAlgorithms, out body);
      try {
        digestAlgorithms = der.DecodeItem(digestAlgorithms);
      } catch { }
      timeStampingToken = null;
      der.Separate2Block(body, out timeStampingToken, out body);
      timeStampingToken = der.DecodeItem(timeStampingToken);
      byte[] contentType = null;
      der.Separate2Block(timeStampingToken, out contentType, out timeStampingToken);
      if (!der.CompareArray(contentType, oidTstInfo)) return -3;
      timeStampingToken = der.DecodeItem(timeStampingToken);
      timeStampingToken = der.DecodeItem(timeStampingToken);
      TPkcs1 pkcs1 = new TPkcs1();
      byte[] digest = pkcs1.Digest(timeStampingToken, TPkcs1.TDigest.Sha1);
      if (body[0] == 0xa0) {
        byte[] certificates = null;
        der.Separate2Block(body, out certificates, out body);
        // A certificate passed in by the caller takes precedence; only when certificate is null is
        // the content of the reply's certificates block used for verification.
        if (certificate == null)
          certificate = der.DecodeItem(certificates);
      }
      body = der.DecodeItem(body);
      body = der.DecodeItem(body);
      version = null;
      der.Separate2Block(body, out version, out body);
      byte[] signerId = null;
      der.Separate2Block(body, out signerId, out body);
      byte[] kindAlgorithm = null;
      der.Separate2Block(body, out kindAlgorithm, out body);
      byte[] attributes = null;
      der.Separate2Block(body, out attributes, out body);
      byte[] identifAlgo = null;
      byte[] sign = null;
      der.Separate2Block(body, out identifAlgo, out sign);
      sign = der.DecodeItem(sign);
      attributes[0] = 0x31;
      // Verification needs a certificate, either one passed in or one taken from the reply. The
      // signature is checked first, then the token digest, and either failure returns -6.
      X509Certificate2 X509Cert2 = new X509Certificate2(certificate);
      int resp = pkcs1.Verify(X509Cert2, attributes, sign);
      if (resp != 0) return -6;
      if (!TokenDigestMatches(timeStampingToken, kindAlgorithm, attributes)) return -6;
      return 0;
    }
    /// <summary>
    /// Same checks as the overload above; in addition, the decoded signature bytes are returned
    /// through sign.
    /// </summary>
    public int TimeStampingResponse(byte[] response, ref byte[] certificate, ref byte[] timeStampingToken, ref byte[] sign) {
      byte[] oidSignedData = {0x06, 0x09, 0x2a, 0x86, 0x48, 0x86, 0xf7,
                               0x0d, 0x01, 0x07, 0x02};
      byte[] oidTstInfo = {0x06, 0x0b, 0x2a, 0x86, 0x48, 0x86, 0xf7, 0x0d,
                             0x01, 0x09, 0x10, 0x01, 0x04};
      byte[] signedDataVersion = {0x02, 0x01, 0x03};
      TDer der = new TDer();

      response = der.DecodeItem(response);
      byte[] status = null;
      byte[] body = null;
      der.Separate2Block(response, out status, out body);
      status = der.DecodeItem(status);
      status = der.DecodeItem(status);
      int status1 = der.ByteToInt(status, 0, status.Length);
      if ((status1 != 0) && (status1 != 1)) return -7;
      body = der.DecodeItem(body);
      byte[] protocol = null;
      der.Separate2Block(body, out protocol, out body);
      if (!der.CompareArray(protocol, oidSignedData)) return -8;
      body = der.DecodeItem(body);
      body = der.DecodeItem(body);
      byte[] version = null;
      der.Separate2Block(body, out version, out body);
      if (!der.CompareArray(version, signedDataVersion)) return -2;
      byte[] digestAlgorithms = null;
      der.Separate2Block(body, out digestAlgorithms, out body);
      try {
        digestAlgorithms = der.DecodeItem(digestAlgorithms);
      } catch { }
      timeStampingToken = null;
      der.Separate2Block(body, out timeStampingToken, out body);
      timeStampingToken = der.DecodeItem(timeStampingToken);
      byte[] contentType = null;
      der.Separate2Block(timeStampingToken, out contentType, out timeStampingToken);
      if (!der.CompareArray(contentType, oidTstInfo)) return -3;
      timeStampingToken = der.DecodeItem(timeStampingToken);
      timeStampingToken = der.DecodeItem(timeStampingToken);
      TPkcs1 pkcs1 = new TPkcs1();
      byte[] digest = pkcs1.Digest(timeStampingToken, TPkcs1.TDigest.Sha1);
      if (body[0] == 0xa0) {
        byte[] certificates = null;
        der.Separate2Block(body, out certificates, out body);
        if (certificate == null)
          certificate = der.DecodeItem(certificates);
      }
      body = der.DecodeItem(body);
      body = der.DecodeItem(body);
      version = null;
      der.Separate2Block(body, out version, out body);
      byte[] signerId = null;
      der.Separate2Block(body, out signerId, out body);
      byte[] kindAlgorithm = null;
      der.Separate2Block(body, out kindAlgorithm, out body);
      byte[] attributes = null;
      der.Separate2Block(body, out attributes, out body);
      byte[] identifAlgo = null;
      // sign is filled directly from the remainder after the signature algorithm, then unwrapped
      // to the raw signature value.
      der.Separate2Block(body, out identifAlgo, out sign);
      sign = der.DecodeItem(sign);
      attributes[0] = 0x31;
      X509Certificate2 X509Cert2 = new X509Certificate2(certificate);
      int resp = pkcs1.Verify(X509Cert2, attributes, sign);
      if (resp != 0) return -6;
      if (!TokenDigestMatches(timeStampingToken, kindAlgorithm, attributes)) return -6;
      return 0;
    }
    /// <summary>
    /// Same walk as the overloads above. The signature is accepted if it verifies under Md5, Sha1
    /// or Sha2, tried in that order until one returns 0.
    /// </summary>
    public int TimeStampingResponseSearchinDigest(byte[] response, ref byte[] certificate, ref byte[] timeStampingToken, ref byte[] sign) {
      byte[] oidSignedData = {0x06, 0x09, 0x2a, 0x86, 0x48, 0x86, 0xf7,
                               0x0d, 0x01, 0x07, 0x02};
      byte[] oidTstInfo = {0x06, 0x0b, 0x2a, 0x86, 0x48, 0x86, 0xf7, 0x0d,
                             0x01, 0x09, 0x10, 0x01, 0x04};
      byte[] signedDataVersion = {0x02, 0x01, 0x03};
      TDer der = new TDer();

      response = der.DecodeItem(response);
      byte[] status = null;
      byte[] body = null;
      der.Separate2Block(response, out status, out body);
      status = der.DecodeItem(status);
      status = der.DecodeItem(status);
      int status1 = der.ByteToInt(status, 0, status.Length);
      if ((status1 != 0) && (status1 != 1)) return -7;
      body = der.DecodeItem(body);
      byte[] protocol = null;
      der.Separate2Block(body, out protocol, out body);
      if (!der.CompareArray(protocol, oidSignedData)) return -8;
      body = der.DecodeItem(body);
      body = der.DecodeItem(body);
      byte[] version = null;
      der.Separate2Block(body, out version, out body);
      if (!der.CompareArray(version, signedDataVersion)) return -2;
      byte[] digestAlgorithms = null;
      der.Separate2Block(body, out digestAlgorithms, out body);
      try {
        digestAlgorithms = der.DecodeItem(digestAlgorithms);
      } catch { }
      timeStampingToken = null;
      der.Separate2Block(body, out timeStampingToken, out body);
      timeStampingToken = der.DecodeItem(timeStampingToken);
      byte[] contentType = null;
      der.Separate2Block(timeStampingToken, out contentType, out timeStampingToken);
      if (!der.CompareArray(contentType, oidTstInfo)) return -3;
      timeStampingToken = der.DecodeItem(timeStampingToken);
      timeStampingToken = der.DecodeItem(timeStampingToken);
      TPkcs1 pkcs1 = new TPkcs1();
      byte[] digest = pkcs1.Digest(timeStampingToken, TPkcs1.TDigest.Sha1);
      if (body[0] == 0xa0) {
        byte[] certificates = null;
        der.Separate2Block(body, out certificates, out body);
        if (certificate == null)
          certificate = der.DecodeItem(certificates);
      }
      body = der.DecodeItem(body);
      body = der.DecodeItem(body);
      version = null;
      der.Separate2Block(body, out version, out body);
      byte[] signerId = null;
      der.Separate2Block(body, out signerId, out body);
      byte[] kindAlgorithm = null;
      der.Separate2Block(body, out kindAlgorithm, out body);
      byte[] attributes = null;
      der.Separate2Block(body, out attributes, out body);
      byte[] identifAlgo = null;
      der.Separate2Block(body, out identifAlgo, out sign);
      sign = der.DecodeItem(sign);
      attributes[0] = 0x31;
      X509Certificate2 X509Cert2 = new X509Certificate2(certificate);
      // Each retry runs only if the previous Verify returned nonzero, so the first digest that
      // succeeds ends the chain.
      int resp = pkcs1.Verify(X509Cert2, attributes, sign, TPkcs1.TDigest.Md5);
      if (resp != 0)
        resp = pkcs1.Verify(X509Cert2, attributes, sign, TPkcs1.TDigest.Sha1);
      if (resp != 0)
        resp = pkcs1.Verify(X509Cert2, attributes, sign, TPkcs1.TDigest.Sha2);
      if (resp != 0) return -6;
      if (!TokenDigestMatches(timeStampingToken, kindAlgorithm, attributes)) return -6;
      return 0;
    }

    //Connect to server by Socket
    public int ConnectTSA(string url, byte[] digest, ref byte[] response) {
      // A null digest is rejected before any network work is done.
      if (digest == null) return -48;

      // The request always asks for the server's certificate.
      byte[] request = RequestTimeStamping(digest, 0, true);
      TPropertiesIp propIp = new TPropertiesIp(url);

      // A URL whose port is not a number makes GetProperties throw; that case, and any other parse
      // exception, becomes -37.
      try {
        propIp.GetProperties();
      } catch {
        return -37;
      }
      // Conectarse a los URL por medio de un socket
      Socket socket = null;
      // Dotted numeric hosts connect directly. Other hosts are resolved through DNS and the first
      // returned address is used. Connection and DNS exceptions are not caught, so they reach the
      // caller.
      if (propIp.numeric) {
        TcpClient cliente = new TcpClient();
        cliente.Connect(propIp.Ip, propIp.Port);
        socket = cliente.Client;
      }
      else {
        System.Net.IPHostEntry oIPHostEntry = System.Net.Dns.GetHostEntry(propIp.Ip);
        System.Net.IPEndPoint oIPEndPoint = new System.Net.IPEndPoint(oIPHostEntry.AddressList[0], propIp.Port);
        socket = new Socket(oIPEndPoint.AddressFamily, SocketType.Stream, ProtocolType.Tcp);
        socket.Connect(oIPEndPoint);
      }
      // Comprobar su conexion
      if (!socket.Connected) {
        try {
          socket.Close();
        } catch { }
        // If the socket ends up unconnected, it is closed and -131 is returned.
        return -131;
      }

      TDer der = new TDer();
      // HTTP/1.0 is used, so the server closes the connection after the reply. Service is the path
      // part of the URL, and Content-Length is the length of the DER request only.
      string strPost = String.Format("POST {0} HTTP/1.0\r\nContent-Type: application/timestamp-query\r\nContent-Length: {1}\r\n\r\n", propIp.Service, request.Length);
      // The header text and the DER body are sent as one buffer.
      request = der.UnionBlocks(System.Text.Encoding.ASCII.GetBytes(strPost), request);
      socket.Send(request);

      // Captura del mensaje de respuesta en un string
      string strRespuesta = "";
      byte[] buffer = new byte[2];
      int lea = 0;
      while (true) {
        // Headers are read one byte at a time and CR bytes are dropped, so the blank line ending
        // the headers shows up as "\n\n". If the connection closes first, -144 is returned.
        int leidos = socket.Receive(buffer, 1, SocketFlags.None);
        if (leidos > 0) { strRespuesta += (buffer[0] != 0x0d) ? ((char)buffer[0]).ToString() : "";  }
        else { socket.Close(); return -144; }
        int fin = strRespuesta.IndexOf("\n\n");
        if (fin > 0) break;
        lea++;
      }

      // Capturar el numero de bytes del mensaje y el mensaje puesto en una DER
      int longitud = 0;
      string cad = "Content-Length";
      // Lines are split on LF and their first 14 characters are compared case-sensitively with
      // "Content-Length". For "Content-Length: 1234", the split on ':' and Trim give 1234. Without
      // such a line the length stays 0, and the method returns 0 with an empty response.
      string[] respuestaParseada = strRespuesta.Split('\n');
      for (int j = 0; j < respuestaParseada.Length; j++) {
        string leido = respuestaParseada[j].Substring(0, (respuestaParseada[j].Length < cad.Length) ? respuestaParseada[j].Length : cad.Length);
        if (leido == cad) {
          string[] temp = respuestaParseada[j].Split(':');
          leido = temp[1].Trim();
          longitud = int.Parse(leido);
          break;
        }
      }
      // Leer el mensaje enviado por el servidor
      response = new byte[longitud];
      lea = 0;
      // The body is read byte by byte into the sized buffer. If the server closes early, the loop
      // stops and the bytes not received stay zero, but the method still returns 0.
      while (lea < response.Length) {
        int leidos = socket.Receive(response, lea, 1, SocketFlags.None);
        if (leidos <= 0) break;
        lea += leidos;
      }
      try {
        socket.Close();
      } catch { }
      return 0;
    }
    public int ConnectTSA(string url, byte[] digest, string user, string password, ref byte[] response) {
      // Identical to the other socket overload except that user and password go into the
      // User-Agent header.
      if (digest == null) return -48;

      byte[] request = RequestTimeStamping(digest, 0, true);
      TPropertiesIp propIp = new TPropertiesIp(url);

      try {
        propIp.GetProperties();
      } catch {
        return -37;
      }

      // Conectarse a los URL por medio de un socket
      Socket socket = null;
      if (propIp.numeric) {
        TcpClient cliente = new TcpClient();
        cliente.Connect(propIp.Ip, propIp.Port);
        socket = cliente.Client;
      }
      else {
        System.Net.IPHostEntry oIPHostEntry = System.Net.Dns.GetHostEntry(propIp.Ip);
        System.Net.IPEndPoint oIPEndPoint = new System.Net.IPEndPoint(oIPHostEntry.AddressList[0], propIp.Port);
        socket = new Socket(oIPEndPoint.AddressFamily, SocketType.Stream, ProtocolType.Tcp);
        socket.Connect(oIPEndPoint);
      }
      // Comprobar su conexion
      if (!socket.Connected) {
        try {
          socket.Close();
        } catch { }
        return -131;
      }
      TDer der = new TDer();
      // The credentials appear as "user|name;password|secret" inside User-Agent, placed before
      // Content-Length.
      string strPost = String.Format("POST {0} HTTP/1.0\r\nContent-Type: application/timestamp-query\r\nUser-Agent: user|{1};password|{2}\r\nContent-Length: {3}\r\n\r\n", 
                                     propIp.Service, user, password, request.Length);
      request = der.UnionBlocks(System.Text.Encoding.ASCII.GetBytes(strPost), request);
      socket.Send(request);

      // Captura del mensaje de respuesta en un string
      string strRespuesta = "";
      byte[] buffer = new byte[2];
      int lea = 0;
      while (true) {
        int leidos = socket.Receive(buffer, 1, SocketFlags.None);
        if (leidos > 0) { strRespuesta += (buffer[0] != 0x0d) ? ((char)buffer[0]).ToString() : ""; }
        else { socket.Close(); return -144; }
        int fin = strRespuesta.IndexOf("\n\n");
        if (fin > 0) break;
        lea++;
      }

      // Capturar el numero de bytes del mensaje y el mensaje puesto en una DER
      int longitud = 0;
      string cad = "Content-Length";
      string[] respuestaParseada = strRespuesta.Split('\n');
      for (int j = 0; j < respuestaParseada.Length; j++) {
        string leido = respuestaParseada[j].Substring(0, (respuestaParseada[j].Length < cad.Length) ? respuestaParseada[j].Length : cad.Length);
        if (leido == cad) {
          string[] temp = respuestaParseada[j].Split(':');
          leido = temp[1].Trim();
          longitud = int.Parse(leido);
          break;
        }
      }
      // Leer el mensaje enviado por el servidor
      response = new byte[longitud];
      lea = 0;
      while (lea < response.Length) {
        int leidos = socket.Receive(response, lea, 1, SocketFlags.None);
        if (leidos <= 0) break;
        lea += leidos;
      }
      try {
        socket.Close();
      } catch { }
      return 0;
    }
    public int ConnectTSASecure(string url, byte[] digest, ref byte[] response) {
      // These ServicePointManager settings are process-wide and apply to every later
      // HttpWebRequest in the process, not just this one. The callback accepts a server
      // certificate only when there are no SSL policy errors.
      System.Net.ServicePointManager.ServerCertificateValidationCallback = new RemoteCertificateValidationCallback(OnValidateCertificate);
      System.Net.ServicePointManager.Expect100Continue = true;
      System.Net.ServicePointManager.DefaultConnectionLimit = 9999;
      System.Net.ServicePointManager.SecurityProtocol = System.Net.SecurityProtocolType.Tls | System.Net.SecurityProtocolType.Tls11 | System.Net.SecurityProtocolType.Tls12;
      // Unlike ConnectTSAAdv, this variant applies the global settings before checking the digest,
      // so they are set even when -48 is returned.
      if (digest == null) return -48;

      byte[] dataPost = RequestTimeStamping(digest, 0, true);
      System.Net.HttpWebRequest webRequest = null;
      try {
        // create a new HttpWebRequest
        webRequest = (System.Net.HttpWebRequest)System.Net.WebRequest.Create(url);
        webRequest.Method = "POST";
        webRequest.ContentType = "application/timestamp-query";
        webRequest.ContentLength = dataPost.Length;
        // Redirects are not followed, so a 3xx reply comes back as a response and ends in -131 at
        // the status check.
        webRequest.AllowAutoRedirect = false;
        System.IO.Stream oWebsStream = (System.IO.Stream)webRequest.GetRequestStream();
        oWebsStream.Write(dataPost, 0, dataPost.Length);
        oWebsStream.Close();
      }
      catch {
        // Any failure while creating the request or writing the body maps to -131.
        return -131;
      }

      // GetResponse sits outside the try block; a WebException for an error status propagates to
      // the caller instead of becoming a code.
      System.Net.HttpWebResponse webResponse = (System.Net.HttpWebResponse)webRequest.GetResponse();
      if (webResponse.StatusCode != System.Net.HttpStatusCode.OK) return -131;
      // Get the resposne from the webserver
      long responseLength = webResponse.ContentLength;
      // ContentLength is -1 when the server does not state a length; KnownLength then buffers the
      // whole reply so that the array can be sized.
      System.IO.Stream stm = KnownLength(webResponse.GetResponseStream(), ref responseLength);
      response = new byte[responseLength];
      int bytesRead = 0;
      int bytesLeyendo;
      do {
        // Read may return fewer bytes than asked for, so the loop continues until the stated
        // length is reached or the stream ends.
        bytesLeyendo = stm.Read(response, bytesRead, response.Length - bytesRead);
        bytesRead += bytesLeyendo;
      } while (bytesLeyendo > 0 && bytesRead < responseLength);
      stm.Close();
      webResponse.Close();
      // A stream that ends before the stated length gives -144, and an empty body gives -132.
      if (bytesRead < responseLength) return -144;
      if (response.Length <= 0) return -132;
      return 0;
    }
    public int ConnectTSAAdv(string url, byte[] digest, string wsUser, string wsPassword, ref byte[] response) {
      // Posts a SOAP request carrying the base64 digest instead of a DER time-stamp request. It
      // returns the decoded content of GeneraEstampillaResult, or the raw reply bytes when that
      // element is not found.
      if (digest == null) return -48;
      System.Net.ServicePointManager.ServerCertificateValidationCallback = new RemoteCertificateValidationCallback(OnValidateCertificate);
      System.Net.ServicePointManager.Expect100Continue = true;
      System.Net.ServicePointManager.DefaultConnectionLimit = 9999;
      System.Net.ServicePointManager.SecurityProtocol = System.Net.SecurityProtocolType.Tls | System.Net.SecurityProtocolType.Tls11 | System.Net.SecurityProtocolType.Tls12;
      string contenido = Convert.ToBase64String(digest);
      // The password is sent as the base64 MD5 produced by ConvertPasswordAdv, not as plain text.
      wsPassword = ConvertPasswordAdv(wsPassword); 
      // User, password and digest are concatenated into the XML as they are.
      string soapMessage = "<soap:Envelope xmlns:soap=\"http://www.w3.org/2003/05/soap-envelope\" xmlns:tem=\"http://tempuri.org/\">" + 
                            "<soap:Header/><soap:Body><tem:GeneraEstampilla><tem:usuario>" + wsUser + "</tem:usuario><tem:clave>" + wsPassword +
                            "</tem:clave><tem:digestion>" + contenido +
                            "</tem:digestion></tem:GeneraEstampilla></soap:Body></soap:Envelope>";
      byte[] dataPost = System.Text.Encoding.UTF8.GetBytes(soapMessage);
      try {
        // create a new HttpWebRequest
        System.Net.HttpWebRequest webRequest = (System.Net.HttpWebRequest)System.Net.WebRequest.Create(url);
        webRequest.Method = "POST";
        webRequest.ContentType = "text/xml; charset=utf-8";
        // Because the reply may be compressed, its Content-Length may not match the decompressed
        // size; GetResponse therefore reads to the end of the stream.
        webRequest.Headers["Accept-Encoding"] = "gzip,deflate";
        webRequest.AutomaticDecompression = System.Net.DecompressionMethods.GZip | System.Net.DecompressionMethods.Deflate;
        webRequest.UserAgent = "Mozilla/4.0 (compatible; MSIE 6.0; MS Web Services Client Protocol 2.0.50727.4927)";
        webRequest.Headers.Add("SOAPAction", "\"http://tempuri.org/GeneraEstampilla\"");
        webRequest.ContentLength = dataPost.Length;
        System.IO.Stream oWebsStream = (System.IO.Stream)webRequest.GetRequestStream();
        oWebsStream.Write(dataPost, 0, dataPost.Length);
        oWebsStream.Close();
        System.Net.HttpWebResponse webResponse = (System.Net.HttpWebResponse)webRequest.GetResponse();
        if (webResponse.StatusCode != System.Net.HttpStatusCode.OK) {
          webResponse.Close();
          // An HTTP status other than OK returns -54.
          return -54;
        }
        // GetResponse closes webResponse itself; the Close call that follows runs a second time on
        // the same object.
        response = GetResponse(webResponse);
        webResponse.Close();
        string cadPre = "<GeneraEstampillaResult>";
        string responseStr = System.Text.Encoding.UTF8.GetString(response);
        // The result is taken as the text after the opening tag up to the next '<' and
        // base64-decoded. When the tag is missing, or sits at position 0, response keeps the raw
        // reply bytes.
        int inicio = responseStr.IndexOf(cadPre);
        if (inicio > 0) {
          responseStr = responseStr.Substring(inicio + cadPre.Length);
          string[] fin = responseStr.Split('<');
          responseStr = fin[0];
          response = Convert.FromBase64String(responseStr);
        }
      } catch (Exception ex) {
        // Any exception in the exchange, including invalid base64, is reported as -10.
        ex.ToString(); return -10; 
      }

      // A reply that leaves response empty gives -132.
      if (response.Length <= 0) return -132;
      return 0;
    }
    public int ConnectTSASecure(string url, byte[] data, TPkcs1.TDigest kindDigest, ref byte[] response) {
      TPkcs1 pkcs = new TPkcs1();
      // The data is hashed here, and the length of the resulting digest later decides which
      // algorithm block RequestTimeStamping writes.
      byte[] digest = pkcs.Digest(data, kindDigest);
      // A null digest from TPkcs1 becomes -146 before any network activity.
      if (digest == null) return -146;
      return ConnectTSASecure(url, digest, ref response);
    }
    #endregion
    #region PrivateFunction
      // Funciones encargadas del manejo de las respuesta de servidores TLS
      private string ConvertPasswordAdv(string password) {
        // Empty stays empty. Any other password becomes the base64 of its 16-byte MD5 digest, so
        // the result is always 24 characters including padding.
        if (password == "") return "";
        // Convertir a un array de bytes
        byte[] passwordBytes = System.Text.Encoding.UTF8.GetBytes(password);
        // Digest de la contraseña
        TPkcs1 pkcs = new TPkcs1();
        byte[] passwordMd5 = pkcs.Digest(passwordBytes, TPkcs1.TDigest.Md5);
        // Convertir en base 64
        return Convert.ToBase64String(passwordMd5);
      }

      /// <summary>
      /// Returns the full, already decompressed reply body and closes webResponse.
      /// </summary>
      private byte[] GetResponse(System.Net.HttpWebResponse webResponse) {
        //Get the resposne from the webserver, to its end: with automatic decompression the
        //Content-Length is that of the compressed body, or -1 (chunked)
        long responseLength = -1;
        // Passing -1 forces KnownLength to buffer the whole stream, so responseLength becomes the
        // true decompressed size.
        System.IO.Stream stm = KnownLength(webResponse.GetResponseStream(), ref responseLength);
        byte[] respuestaObt = new byte[responseLength];
        int bytesRead = 0;
        int bytesLeyendo;
        do {
          bytesLeyendo = stm.Read(respuestaObt, bytesRead, respuestaObt.Length - bytesRead);
          bytesRead += bytesLeyendo;
        } while (bytesLeyendo > 0 && bytesRead < responseLength);
        stm.Close();
        webResponse.Close();
        return respuestaObt;
      }

      // A reply of unknown length is read whole, so that its length is known.
      private System.IO.Stream KnownLength(System.IO.Stream stm, ref long length) {
        // A known length leaves the stream untouched. Otherwise the stream is copied into memory,
        // the original is closed, and the copy is rewound. For example, a 3000-byte chunked reply
        // returns a MemoryStream at position 0 with length set to 3000.
        if (length >= 0) return stm;
        System.IO.MemoryStream whole = new System.IO.MemoryStream();
        stm.CopyTo(whole);
        stm.Close();
        whole.Position = 0;
        length = whole.Length;
        return whole;
      }

      // The token's digest, taken with the signer's digest algorithm, must be the messageDigest of
      // the signed attributes.
      private bool TokenDigestMatches(byte[] token, byte[] kindAlgorithm, byte[] attributes) {
        // Named algorithm identifiers are compared byte for byte with the signer's algorithm
        // identifier, and MessageDigest identifies the attribute that holds the expected hash.
        byte[] MessageDigest = {0x06, 0x09, 0x2A, 0x86, 0x48, 0x86, 0xF7, 0x0D, 0x01, 0x09, 0x04};
        byte[] Md5 = {0x06, 0x08, 0x2A, 0x86, 0x48, 0x86, 0xF7, 0x0D, 0x02, 0x05};
        byte[] Sha1 = {0x06, 0x05, 0x2B, 0x0E, 0x03, 0x02, 0x1A};
        byte[] Sha256 = {0x06, 0x09, 0x60, 0x86, 0x48, 0x01, 0x65, 0x03, 0x04, 0x02, 0x01};
        byte[] Sha384 = {0x06, 0x09, 0x60, 0x86, 0x48, 0x01, 0x65, 0x03, 0x04, 0x02, 0x02};
        byte[] Sha512 = {0x06, 0x09, 0x60, 0x86, 0x48, 0x01, 0x65, 0x03, 0x04, 0x02, 0x03};
        TDer der = new TDer();
        byte[] oid = null;
        byte[] parameters = null;
        // The signer's algorithm block is unwrapped into its identifier and parameters; only the
        // identifier is used.
        der.Separate2Block(der.DecodeItem(kindAlgorithm), out oid, out parameters);
        TPkcs1.TDigest kind = TPkcs1.TDigest.None;
        // An identifier that is not in the list returns false before the attributes are read.
        if (der.CompareArray(oid, Md5)) kind = TPkcs1.TDigest.Md5;
        else if (der.CompareArray(oid, Sha1)) kind = TPkcs1.TDigest.Sha1;
        else if (der.CompareArray(oid, Sha256)) kind = TPkcs1.TDigest.Sha2;
        else if (der.CompareArray(oid, Sha384)) kind = TPkcs1.TDigest.Sha384;
        else if (der.CompareArray(oid, Sha512)) kind = TPkcs1.TDigest.Sha512;
        else return false;
        // Expects the attributes already retagged by the caller; the decode yields the
        // concatenated attributes, and each pass of the loop takes one off the front.
        byte[] set = der.DecodeItem(attributes);
        while (set.Length > 0) {
          byte[] attribute = null;
          byte[] type = null;
          byte[] values = null;
          der.Separate2Block(set, out attribute, out set);
          // Each attribute splits into its type identifier and its value set.
          der.Separate2Block(der.DecodeItem(attribute), out type, out values);
          // The first messageDigest attribute decides the result: its value, unwrapped twice, must
          // equal the token's digest under the chosen algorithm. If no such attribute exists, the
          // result is false.
          if (der.CompareArray(type, MessageDigest))
            return der.CompareArray(der.DecodeItem(der.DecodeItem(values)), new TPkcs1().Digest(token, kind));
        }
        return false;
      }
      private bool OnValidateCertificate(object sender, X509Certificate certificate, X509Chain chaing, SslPolicyErrors sslPolicyErrors) {
        // Registered globally by the HTTPS methods, so it governs certificate checks for every
        // HttpWebRequest in the process.
        return sslPolicyErrors == SslPolicyErrors.None;
      }
    #endregion
    #region ClasesParaUso
      /// <summary>
      /// Splits a URL into host, port and path for the socket-based ConnectTSA overloads; the
      /// fields are valid only after GetProperties has run.
      /// </summary>
      private class TPropertiesIp {
        private string url = "";
        public string Service = "";
        public bool numeric = false;
        public string Ip = "";
        public int Port = 80;

        public TPropertiesIp(string url) {
          this.url = url;
        }
        public void GetProperties() {
          int index = url.IndexOf("//");
          // Only the text after the first "//" is kept, so a URL with no scheme is parsed as it
          // is.
          if (index >= 0) url = url.Substring(index + 2);

          index = url.IndexOf("/");
          // Service keeps the leading '/', which goes straight into the request line.
          Service = index > 0 ? url.Substring(index) : "";

          Ip = index > 0 ? url.Substring(0, index) : url;

          index = Ip.IndexOf(":");
          Port = index > 0 ? int.Parse(Ip.Substring(index + 1)) : 80;

          Ip = index < 0 ? Ip : Ip.Substring(0, index);

          // numeric is set only when the host has exactly four dot-separated parts that each parse
          // as int; any other host is left for DNS resolution.
          string[] tempIpN = Ip.Split('.');
          if (tempIpN.Length != 4) return;
          try {
            int.Parse(tempIpN[0]);
          } catch { return; }
          try {
            int.Parse(tempIpN[1]);
          } catch { return; }
          try {
            int.Parse(tempIpN[2]);
          } catch { return; }
          try {
            int.Parse(tempIpN[3]);
          } catch { return; }
          numeric = true;
        }
      }
    #endregion
  }
  
}
