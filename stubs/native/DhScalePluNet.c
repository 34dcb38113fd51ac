/* Stand-in for DhScalePluNet.dll, the label-scale PLU sender: dhSendPluDefault reads the files the
   caller wrote beside this library (dhip.ini, dhpluversion.ini, dhplupathname.ini and the PLU file
   that names), checks them, and writes what it would send to the scale on standard output, one
   line per PLU: "DhScalePluNet: <ip> plu <4 digits> code <7 digits> price <6 digits>".
   Return codes: 0 the scale takes the file;
   1 dhip.ini missing, 2 dhip.ini malformed (not "<IPv4><TAB><digits>"),
   3 dhpluversion.ini missing, 4 dhpluversion.ini malformed (not "PLU_VERSION<TAB><digits>"),
   5 dhplupathname.ini missing, 6 dhplupathname.ini malformed (not "_PLU_PATH_<TAB><path>"),
   7 PLU file missing, 8 a PLU line malformed (line number on standard error), 9 PLU file has no line.
   A PLU line: "1P" + 4-digit PLU + "A" + 7-digit code + 6-digit price + 60 "0" (piece, reserved,
   barcode, label channel, ship time) + "##name##name##name", the name 1..24 bytes of GB2312. */
#define _GNU_SOURCE
#include <arpa/inet.h>
#include <ctype.h>
#include <dlfcn.h>
#include <stdio.h>
#include <stdlib.h>
#include <string.h>

/* Reads a file whole (NUL-terminated); a relative name is taken in dir. */
static char *readAll(const char *dir, const char *name)
{
    char path[4096];
    snprintf(path, sizeof path, "%s%s", name[0] == '/' ? "" : dir, name);
    FILE *f = fopen(path, "rb");
    if (f == NULL)
    {
        return NULL;
    }
    fseek(f, 0, SEEK_END);
    long n = ftell(f);
    char *buf = malloc(n + 1);
    rewind(f);
    buf[fread(buf, 1, n, f)] = 0;
    fclose(f);
    return buf;
}

/* Cuts the next line off *s (LF or CRLF); NULL at the end. */
static char *nextLine(char **s)
{
    char *line = *s, *end;
    if (line == NULL || *line == 0)
    {
        return NULL;
    }
    end = strchr(line, '\n');
    *s = end ? end + 1 : NULL;
    if (end)
    {
        *end = 0;
    }
    if (strlen(line) > 0 && line[strlen(line) - 1] == '\r')
    {
        line[strlen(line) - 1] = 0;
    }
    return line;
}

static int digits(const char *s, int n)
{
    for (int i = 0; i < n; i++)
    {
        if (!isdigit((unsigned char)s[i]))
        {
            return 0;
        }
    }
    return 1;
}

/* "<key><TAB><digits>" */
static int keyNumber(char *text, const char *key)
{
    char *p = nextLine(&text);
    size_t k = strlen(key);
    return p && strncmp(p, key, k) == 0 && p[k] == '\t' && p[k + 1] && digits(p + k + 1, strlen(p + k + 1));
}

/* "<IPv4><TAB><digits>"; copies the address into ip. */
static int ipLine(char *text, char *ip, size_t size)
{
    char *line = nextLine(&text), *tab = line ? strchr(line, '\t') : NULL;
    struct in_addr addr;
    if (tab == NULL)
    {
        return 0;
    }
    snprintf(ip, size, "%.*s", (int)(tab - line), line);
    return inet_pton(AF_INET, ip, &addr) == 1 && tab[1] && digits(tab + 1, strlen(tab + 1));
}

/* "_PLU_PATH_<TAB><path>"; returns the path. */
static char *pathLine(char *text)
{
    char *line = nextLine(&text);
    return line && strncmp(line, "_PLU_PATH_\t", 11) == 0 && line[11] ? line + 11 : NULL;
}

static int gb2312Name(const unsigned char *s, size_t n)
{
    if (n == 0 || n > 24)
    {
        return 0;
    }
    for (size_t i = 0; i < n; i++)
    {
        if (s[i] >= 0x80)
        {
            if (i + 1 >= n || s[i] < 0xA1 || s[i] > 0xF7 || s[i + 1] < 0xA1 || s[i + 1] == 0xFF)
            {
                return 0;
            }
            i++;
        }
        else if (s[i] < 0x20 || s[i] == '#')
        {
            return 0;
        }
    }
    return 1;
}

static int pluLine(const char *p)
{
    size_t n = strlen(p), m;
    const char *name = p + 82;
    if (n < 83 || strncmp(p, "1P", 2) != 0 || !digits(p + 2, 4) || p[6] != 'A' || !digits(p + 7, 13)
        || strspn(p + 20, "0") < 60 || strncmp(p + 80, "##", 2) != 0)
    {
        return 0;
    }
    m = (n - 82 - 4) / 3; /* name##name##name */
    return (n - 82 - 4) % 3 == 0 && gb2312Name((const unsigned char *)name, m)
        && strncmp(name + m, "##", 2) == 0 && memcmp(name, name + m + 2, m) == 0
        && strncmp(name + 2 * m + 2, "##", 2) == 0 && memcmp(name, name + 2 * m + 4, m) == 0;
}

int dhSendPluDefault(void)
{
    Dl_info info;
    char dir[4096], ip[64], *ipText, *verText, *pathText, *pluText = NULL, *path = NULL, *s, *line;
    int ret = 0, count = 0;
    dladdr((void *)dhSendPluDefault, &info);
    snprintf(dir, sizeof dir, "%s", info.dli_fname);
    *(strrchr(dir, '/') ? strrchr(dir, '/') + 1 : dir) = 0;

    ipText = readAll(dir, "dhip.ini");
    verText = readAll(dir, "dhpluversion.ini");
    pathText = readAll(dir, "dhplupathname.ini");
    ret = ipText == NULL ? 1 : !ipLine(ipText, ip, sizeof ip) ? 2
        : verText == NULL ? 3 : !keyNumber(verText, "PLU_VERSION") ? 4
        : pathText == NULL ? 5 : (path = pathLine(pathText)) == NULL ? 6
        : (pluText = readAll(dir, path)) == NULL ? 7 : 0;
    /* Pass 0 checks every PLU line, pass 1 sends them. */
    for (int pass = 0; pass < 2 && ret == 0; pass++)
    {
        char *copy = strdup(pluText);
        s = copy;
        count = 0;
        while (ret == 0 && (line = nextLine(&s)) != NULL)
        {
            count++;
            if (pass == 0 && !pluLine(line))
            {
                fprintf(stderr, "DhScalePluNet: PLU line %d malformed\n", count);
                ret = 8;
            }
            else if (pass == 1)
            {
                printf("DhScalePluNet: %s plu %.4s code %.7s price %.6s\n", ip, line + 2, line + 7, line + 14);
            }
        }
        ret = ret ? ret : count == 0 ? 9 : 0;
        free(copy);
    }
    fflush(stdout);
    free(ipText);
    free(verText);
    free(pathText);
    free(pluText);
    return ret;
}
