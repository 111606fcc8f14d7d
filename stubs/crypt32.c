/* Stand-in for Windows' crypt32.dll, built off Windows into libcrypt32.dll.so, the name .NET probes for
   DllImport("crypt32.dll"). It answers CertGetCertificateContextProperty for CERT_KEY_PROV_INFO from the
   keys of the SafeID provider stand-in, ~/.ksp/<provider>/<key>.pem. Off Windows a certificate's handle
   is OpenSSL's X509*. */
#include <dirent.h>
#include <iconv.h>
#include <stdint.h>
#include <stdio.h>
#include <stdlib.h>
#include <string.h>
#include <openssl/pem.h>
#include <openssl/x509.h>

#define CERT_KEY_PROV_INFO_PROP_ID 2
#define NAME_SIZE 256

/* The layout of wincrypt.h, with its strings as UTF-16. */
typedef struct
{
    uint16_t *pwszContainerName;
    uint16_t *pwszProvName;
    uint32_t dwProvType;
    uint32_t dwFlags;
    uint32_t cProvParam;
    void *rgProvParam;
    uint32_t dwKeySpec;
} CRYPT_KEY_PROV_INFO;

/* Finds the key whose public key is the certificate's: its folder is the provider, its file name less
   ".pem" the key name. */
static int findKey(X509 *cert, char *provider, char *key)
{
    EVP_PKEY *certKey = X509_get0_pubkey(cert);
    const char *home = getenv("HOME");
    char path[4096];
    int found = 0;

    if (!certKey || !home)
        return 0;

    snprintf(path, sizeof path, "%s/.ksp", home);
    DIR *providers = opendir(path);
    if (!providers)
        return 0;

    struct dirent *p;
    while (!found && (p = readdir(providers)))
    {
        if (p->d_name[0] == '.')
            continue;

        snprintf(path, sizeof path, "%s/.ksp/%s", home, p->d_name);
        DIR *keys = opendir(path);
        if (!keys)
            continue;

        struct dirent *k;
        while (!found && (k = readdir(keys)))
        {
            size_t length = strlen(k->d_name);
            if (length <= 4 || strcmp(k->d_name + length - 4, ".pem") != 0)
                continue;

            snprintf(path, sizeof path, "%s/.ksp/%s/%s", home, p->d_name, k->d_name);
            FILE *file = fopen(path, "r");
            if (!file)
                continue;

            EVP_PKEY *pkey = PEM_read_PrivateKey(file, NULL, NULL, NULL);
            fclose(file);

            if (pkey && EVP_PKEY_eq(certKey, pkey) == 1)
            {
                snprintf(provider, NAME_SIZE, "%s", p->d_name);
                snprintf(key, NAME_SIZE, "%.*s", (int)(length - 4), k->d_name);
                found = 1;
            }
            EVP_PKEY_free(pkey);
        }
        closedir(keys);
    }
    closedir(providers);
    return found;
}

/* UTF-8 to zero-terminated UTF-16; returns its length in units, terminator included. */
static size_t toUtf16(char *text, uint16_t *out)
{
    iconv_t cd = iconv_open("UTF-16LE", "UTF-8");
    char *in = text, *to = (char *)out;
    size_t inLeft = strlen(text), outLeft = (NAME_SIZE - 1) * sizeof(uint16_t);

    iconv(cd, &in, &inLeft, &to, &outLeft);
    iconv_close(cd);

    size_t units = (uint16_t *)to - out;
    out[units] = 0;
    return units + 1;
}

int CertGetCertificateContextProperty(void *pCertContext, uint32_t dwPropId, void *pvData, uint32_t *pcbData)
{
    char provider[NAME_SIZE], key[NAME_SIZE];
    uint16_t provider16[NAME_SIZE], key16[NAME_SIZE];

    if (dwPropId != CERT_KEY_PROV_INFO_PROP_ID || !findKey((X509 *)pCertContext, provider, key))
        return 0;

    size_t keyUnits = toUtf16(key, key16), providerUnits = toUtf16(provider, provider16);
    uint32_t size = sizeof(CRYPT_KEY_PROV_INFO) + (keyUnits + providerUnits) * sizeof(uint16_t);

    if (!pvData || *pcbData < size)
    {
        *pcbData = size;
        return pvData == NULL;
    }

    CRYPT_KEY_PROV_INFO *info = pvData;
    memset(info, 0, sizeof *info);
    info->pwszContainerName = (uint16_t *)(info + 1);
    memcpy(info->pwszContainerName, key16, keyUnits * sizeof(uint16_t));
    info->pwszProvName = info->pwszContainerName + keyUnits;
    memcpy(info->pwszProvName, provider16, providerUnits * sizeof(uint16_t));
    *pcbData = size;
    return 1;
}
