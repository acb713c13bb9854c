/*
 * Stand-in for Windows' Crypt32.dll (not on this host), built as libCrypt32.so beside TFielLib.dll so
 * that Mono loads it for [DllImport("Crypt32.dll")]. Only the functions that TCrypto and TEnvelope
 * reach outside TCrypto's licence check: certificate contexts, and PFX blobs opened with OpenSSL's
 * libcrypto. A context is laid out as TCrypto.CERT_CONTEXT declares it (Pack=1); pCertInfo is left
 * empty, as nothing outside the licence check reads it.
 */
#include <stdint.h>
#include <stdlib.h>
#include <string.h>
#include <openssl/pkcs12.h>
#include <openssl/x509.h>

#pragma pack(push, 1)
typedef struct {
    int32_t dwCertEncodingType;
    unsigned char *pbCertEncoded;
    int32_t cbCertEncoded;
    void *pCertInfo;
    void *hCertStore;
    int32_t references;            /* not part of the Windows layout: kept after it */
} CERT_CONTEXT;

typedef struct {
    int32_t cbData;
    unsigned char *pbData;
} CRYPT_DATA_BLOB;
#pragma pack(pop)

typedef struct {
    CERT_CONTEXT **certificates;
    int count;
} CERT_STORE;

static CERT_CONTEXT *new_context(int32_t encoding, const unsigned char *der, int32_t length)
{
    const unsigned char *p = der;
    X509 *x509 = d2i_X509(NULL, &p, length);
    if (x509 == NULL)
        return NULL;
    X509_free(x509);
    CERT_CONTEXT *context = calloc(1, sizeof(CERT_CONTEXT));
    context->dwCertEncodingType = encoding;
    context->pbCertEncoded = malloc(length);
    memcpy(context->pbCertEncoded, der, length);
    context->cbCertEncoded = length;
    context->references = 1;
    return context;
}

CERT_CONTEXT *CertCreateCertificateContext(int32_t encoding, const unsigned char *der, int32_t length)
{
    if (der == NULL || length <= 0)
        return NULL;
    return new_context(encoding, der, length);
}

int32_t CertFreeCertificateContext(CERT_CONTEXT *context)
{
    if (context != NULL && --context->references == 0) {
        free(context->pbCertEncoded);
        free(context);
    }
    return 1;
}

static PKCS12 *read_pfx(const CRYPT_DATA_BLOB *blob)
{
    const unsigned char *p = blob->pbData;
    return blob->pbData == NULL ? NULL : d2i_PKCS12(NULL, &p, blob->cbData);
}

/* The password comes as a UTF-16 string up to its terminating zero; PKCS#12 takes it as UTF-8. */
static char *utf8_password(const uint16_t *wide)
{
    size_t n = 0;
    while (wide != NULL && wide[n] != 0)
        n++;
    char *utf8 = malloc(n * 3 + 1), *out = utf8;
    for (size_t i = 0; i < n; i++) {
        uint16_t c = wide[i];
        if (c < 0x80) {
            *out++ = (char)c;
        } else if (c < 0x800) {
            *out++ = (char)(0xC0 | (c >> 6));
            *out++ = (char)(0x80 | (c & 0x3F));
        } else {
            *out++ = (char)(0xE0 | (c >> 12));
            *out++ = (char)(0x80 | ((c >> 6) & 0x3F));
            *out++ = (char)(0x80 | (c & 0x3F));
        }
    }
    *out = 0;
    return utf8;
}

int32_t PFXIsPFXBlob(const CRYPT_DATA_BLOB *blob)
{
    PKCS12 *pfx = read_pfx(blob);
    PKCS12_free(pfx);
    return pfx != NULL;
}

int32_t PFXVerifyPassword(const CRYPT_DATA_BLOB *blob, const uint16_t *password, int32_t flags)
{
    (void)flags;
    PKCS12 *pfx = read_pfx(blob);
    if (pfx == NULL)
        return 0;
    char *utf8 = utf8_password(password);
    int ok = PKCS12_verify_mac(pfx, utf8, -1);
    free(utf8);
    PKCS12_free(pfx);
    return ok == 1;
}

static void add_certificate(CERT_STORE *store, X509 *x509)
{
    unsigned char *der = NULL;
    int length = i2d_X509(x509, &der);
    if (length <= 0)
        return;
    CERT_CONTEXT *context = new_context(1, der, length);
    OPENSSL_free(der);
    if (context == NULL)
        return;
    context->hCertStore = store;
    store->certificates = realloc(store->certificates, (store->count + 1) * sizeof(CERT_CONTEXT *));
    store->certificates[store->count++] = context;
}

/* A store of the PFX's certificates, the one that goes with the key first. */
CERT_STORE *PFXImportCertStore(const CRYPT_DATA_BLOB *blob, const uint16_t *password, int32_t flags)
{
    (void)flags;
    PKCS12 *pfx = read_pfx(blob);
    if (pfx == NULL)
        return NULL;
    char *utf8 = utf8_password(password);
    EVP_PKEY *key = NULL;
    X509 *certificate = NULL;
    STACK_OF(X509) *others = NULL;
    int ok = PKCS12_parse(pfx, utf8, &key, &certificate, &others);
    free(utf8);
    PKCS12_free(pfx);
    if (!ok)
        return NULL;
    CERT_STORE *store = calloc(1, sizeof(CERT_STORE));
    if (certificate != NULL)
        add_certificate(store, certificate);
    for (int i = 0; others != NULL && i < sk_X509_num(others); i++)
        add_certificate(store, sk_X509_value(others, i));
    EVP_PKEY_free(key);
    X509_free(certificate);
    sk_X509_pop_free(others, X509_free);
    return store;
}

/* The certificate after previous (the first when previous is null); previous is freed, the result is the caller's. */
CERT_CONTEXT *CertEnumCertificatesInStore(CERT_STORE *store, CERT_CONTEXT *previous)
{
    if (store == NULL)
        return NULL;
    int next = 0;
    if (previous != NULL) {
        while (next < store->count && store->certificates[next] != previous)
            next++;
        next++;
        CertFreeCertificateContext(previous);
    }
    if (next >= store->count)
        return NULL;
    store->certificates[next]->references++;
    return store->certificates[next];
}

/* Contexts handed out stay valid until the caller frees them. */
int32_t CertCloseStore(CERT_STORE *store, int32_t flags)
{
    (void)flags;
    if (store == NULL)
        return 1;
    for (int i = 0; i < store->count; i++) {
        store->certificates[i]->hCertStore = NULL;
        CertFreeCertificateContext(store->certificates[i]);
    }
    free(store->certificates);
    free(store);
    return 1;
}
