/* Stand-in for FaceDevSDK.dll, the face-recognition door device: DEV_Open checks the address
   (IPv4) and that user name and password are given, and hands out one of 8 handles; DEV_AddPerson
   checks the handle, the person id and that the photo is a JPEG or PNG, and writes on standard
   output "FaceDevSDK: added person <id> <name>: JPEG <w>x<h>, <n> bytes" (size from the JPEG SOF
   marker or the PNG header); DEV_Close releases the handle; DEV_GetErrorMessage gives static text
   for the DEVERR_ codes. Strings arrive as the caller's ANSI marshalling gives them (UTF-8 under
   Mono). No network is used. */
#include <arpa/inet.h>
#include <stdint.h>
#include <stdio.h>
#include <string.h>

enum { SUCCESS = 0, FAILED = 1, INV_ARG = 4, AUTH = 9, INV_ADDR = 51 };

/* DEV_PersonInfo as the C# declares it: ByValTStr fields of the default (ANSI) char set. */
typedef struct
{
    char personId[50], cardId[50], groupId[50], name[50], validityStart[20], validityEnd[20];
} PersonInfo;

static struct { int used; char ip[16]; } devices[8];

/* Index of an open handle, -1 for anything else. */
static int slot(void *h)
{
    uintptr_t k = (uintptr_t)h - (uintptr_t)devices;
    return k < sizeof devices && k % sizeof devices[0] == 0 && devices[k / sizeof devices[0]].used ? (int)(k / sizeof devices[0]) : -1;
}

const char *DEV_GetErrorMessage(int code)
{
    switch (code)
    {
        case 0: return "success";
        case 1: return "failed";
        case 2: return "unknown error";
        case 3: return "internal error";
        case 4: return "invalid argument";
        case 5: return "argument out of range";
        case 6: return "does not exist";
        case 7: return "already exists";
        case 8: return "device busy";
        case 9: return "authentication failed";
        case 10: return "invalid request";
        case 20: return "invalid package";
        case 21: return "invalid package vendor";
        case 22: return "invalid package type";
        case 23: return "invalid package mode";
        case 24: return "invalid package version";
        case 50: return "network initialisation failed";
        case 51: return "invalid address";
        case 52: return "network error";
        default: return "unknown error code";
    }
}

int DEV_Open(const char *ip, const char *userName, const char *password, void **phDev)
{
    struct in_addr addr;
    if (phDev == NULL)
    {
        return INV_ARG;
    }
    if (ip == NULL || inet_pton(AF_INET, ip, &addr) != 1)
    {
        return INV_ADDR;
    }
    if (userName == NULL || *userName == 0 || password == NULL || *password == 0)
    {
        return AUTH;
    }
    for (int i = 0; i < 8; i++)
    {
        if (!devices[i].used)
        {
            devices[i].used = 1;
            snprintf(devices[i].ip, sizeof devices[i].ip, "%s", ip);
            *phDev = &devices[i];
            return SUCCESS;
        }
    }
    return FAILED;
}

int DEV_Close(void *hDev)
{
    int i = slot(hDev);
    if (i < 0)
    {
        return INV_ARG;
    }
    devices[i].used = 0;
    return SUCCESS;
}

int DEV_AddPerson(void *hDev, const PersonInfo *info, const unsigned char *d, int n)
{
    long w = 0, h = 0, i = 2;
    const char *type = "JPEG";
    if (slot(hDev) < 0 || info == NULL || info->personId[0] == 0 || d == NULL || n < 24)
    {
        return INV_ARG;
    }
    if (memcmp(d, "\x89PNG\r\n\x1a\n", 8) == 0 && memcmp(d + 12, "IHDR", 4) == 0)
    {
        type = "PNG";
        w = (long)d[16] << 24 | d[17] << 16 | d[18] << 8 | d[19];
        h = (long)d[20] << 24 | d[21] << 16 | d[22] << 8 | d[23];
    }
    else if (d[0] == 0xFF && d[1] == 0xD8)
    {
        /* Walk the segments to the start-of-frame marker (C0..CF but C4, C8, CC). */
        while (i + 9 <= n && d[i] == 0xFF && d[i + 1] != 0xDA)
        {
            int m = d[i + 1];
            if (m >= 0xC0 && m <= 0xCF && m != 0xC4 && m != 0xC8 && m != 0xCC)
            {
                h = d[i + 5] << 8 | d[i + 6];
                w = d[i + 7] << 8 | d[i + 8];
                break;
            }
            i += m == 0xFF ? 1 : 2 + (d[i + 2] << 8 | d[i + 3]);
        }
    }
    if (w <= 0 || h <= 0)
    {
        return INV_ARG;
    }
    printf("FaceDevSDK: added person %.49s %.49s: %s %ldx%ld, %d bytes\n", info->personId, info->name, type, w, h, n);
    fflush(stdout);
    return SUCCESS;
}
