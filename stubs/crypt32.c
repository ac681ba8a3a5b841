/*
 * Stand-in for Windows' crypt32.dll, so that CheckWindows10Drivers runs under Mono on Linux.
 * Only the members that src/NativeMethods.cs calls: CryptQueryObject reads the embedded
 * Authenticode signature (a PKCS#7 SignedData) from a PE file's certificate table, and
 * CryptMsgGetParam hands those bytes on, and CryptMsgClose frees them.
 */
#include <iconv.h>
#include <stdint.h>
#include <stdio.h>
#include <stdlib.h>
#include <string.h>

#define CERT_QUERY_OBJECT_FILE 1
#define CERT_QUERY_CONTENT_FLAG_PKCS7_SIGNED_EMBED 1024
#define CERT_QUERY_FORMAT_FLAG_BINARY 2
#define CMSG_ENCODED_MESSAGE 0x1d
#define WIN_CERT_TYPE_PKCS_SIGNED_DATA 2

/* What a message handle points to: the bCertificate bytes of the file's first WIN_CERTIFICATE. */
typedef struct
{
    uint32_t length;
    unsigned char bytes[];
} Message;

static uint32_t ReadLittleEndian(const unsigned char *p, int count)
{
    uint32_t value = 0;
    while (count-- > 0)
        value = value << 8 | p[count];
    return value;
}

/* The path comes as UTF-16 (2-byte units); the file is read whole into *size bytes. */
static unsigned char *ReadFile(const uint16_t *path, long *size)
{
    size_t units = 0, inLeft, outLeft = 4095;
    char utf8[4096], *in = (char *)path, *out = utf8;
    unsigned char *data = NULL;
    iconv_t converter = iconv_open("UTF-8", "UTF-16LE");
    FILE *file = NULL;

    while (path[units])
        units++;
    inLeft = units * 2;
    if (iconv(converter, &in, &inLeft, &out, &outLeft) != (size_t)-1)
    {
        *out = 0;
        file = fopen(utf8, "rb");
    }
    iconv_close(converter);
    if (file == NULL)
        return NULL;

    if (fseek(file, 0, SEEK_END) == 0 && (*size = ftell(file)) > 0 && fseek(file, 0, SEEK_SET) == 0)
    {
        data = malloc(*size);
        if (data != NULL && fread(data, 1, *size, file) != (size_t)*size)
        {
            free(data);
            data = NULL;
        }
    }
    fclose(file);
    return data;
}

int CryptQueryObject(uint32_t objectType, const void *object, uint32_t expectedContentTypeFlags,
    uint32_t expectedFormatTypeFlags, uint32_t flags, uint32_t *msgAndCertEncodingType,
    uint32_t *contentType, uint32_t *formatType, void **certStore, void **msg, const void **context)
{
    long size = 0;
    uint32_t pe, optional, directories, table, tableSize, length;
    unsigned char *data;
    Message *message = NULL;

    (void)flags;
    if (objectType != CERT_QUERY_OBJECT_FILE
        || !(expectedContentTypeFlags & CERT_QUERY_CONTENT_FLAG_PKCS7_SIGNED_EMBED)
        || !(expectedFormatTypeFlags & CERT_QUERY_FORMAT_FLAG_BINARY)
        || (data = ReadFile(object, &size)) == NULL)
        return 0;

    /* e_lfanew, the "PE\0\0" signature, then the optional header, whose magic tells where the
       data directories start; directory 4 is the certificate table, addressed by file offset. */
    pe = size >= 0x40 ? ReadLittleEndian(data + 0x3C, 4) : 0;
    optional = pe + 24;
    if (pe > 0 && (uint64_t)pe + 26 <= (uint64_t)size && memcmp(data + pe, "PE\0\0", 4) == 0)
    {
        switch (ReadLittleEndian(data + optional, 2))
        {
        case 0x10B: directories = optional + 96; break;
        case 0x20B: directories = optional + 112; break;
        default: directories = (uint32_t)size; break;
        }
        if ((uint64_t)directories + 5 * 8 <= (uint64_t)size)
        {
            table = ReadLittleEndian(data + directories + 4 * 8, 4);
            tableSize = ReadLittleEndian(data + directories + 4 * 8 + 4, 4);
            length = tableSize >= 8 && (uint64_t)table + tableSize <= (uint64_t)size
                ? ReadLittleEndian(data + table, 4) : 0;
            if (table > 0 && length > 8 && length <= tableSize
                && ReadLittleEndian(data + table + 6, 2) == WIN_CERT_TYPE_PKCS_SIGNED_DATA
                && (message = malloc(sizeof(Message) + length - 8)) != NULL)
            {
                message->length = length - 8;
                memcpy(message->bytes, data + table + 8, message->length);
            }
        }
    }
    free(data);
    if (message == NULL)
        return 0;

    *msgAndCertEncodingType = 0x10001; /* X509_ASN_ENCODING | PKCS_7_ASN_ENCODING */
    *contentType = 10; /* CERT_QUERY_CONTENT_PKCS7_SIGNED_EMBED */
    *formatType = 1; /* CERT_QUERY_FORMAT_BINARY */
    *certStore = NULL;
    *msg = message;
    *context = NULL;
    return 1;
}

/* Only CMSG_ENCODED_MESSAGE: a null buffer learns the size, a large enough one gets the bytes. */
int CryptMsgGetParam(void *msg, uint32_t paramType, uint32_t index, void *data, uint32_t *dataLength)
{
    const Message *message = msg;
    uint32_t available = *dataLength;

    (void)index;
    if (message == NULL || paramType != CMSG_ENCODED_MESSAGE)
        return 0;
    *dataLength = message->length;
    if (data == NULL)
        return 1;
    if (available < message->length)
        return 0;
    memcpy(data, message->bytes, message->length);
    return 1;
}

int CryptMsgClose(void *msg)
{
    free(msg);
    return 1;
}

/* The stand-in opens no store, so the handle it gets is null and there is nothing to close. */
int CertCloseStore(void *certStore, uint32_t flags)
{
    (void)certStore;
    (void)flags;
    return 1;
}
