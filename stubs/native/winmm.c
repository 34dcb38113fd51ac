/* Stand-in for winmm.dll (MCI, wide-character entry points): mciSendString takes
   open "<path>" [type mpegvideo] alias A | status A length | play A [wait] | close A,
   mciGetErrorString gives the text of a code. Open reads the MP3 file and computes its duration
   from the MPEG-1/2/2.5 Layer III frame headers (an ID3v2 tag and a Xing/Info frame skipped);
   status length answers it in milliseconds; play writes "winmm: played <path> (<bytes> bytes)"
   on standard output and returns at once. Errors: 259 unknown keyword, 261 unknown command,
   263 unknown alias, 268 answer longer than the buffer, 275 file not found, 264 no free device (16 open), 289 alias in use,
   294 missing closing quote, 296 not an MP3 file. Paths with backslashes are read with slashes. */
#define _GNU_SOURCE
#include <iconv.h>
#include <stdint.h>
#include <stdio.h>
#include <stdlib.h>
#include <string.h>
#include <strings.h>

static struct { int used; char alias[1024]; char path[1024]; long bytes; long ms; } devices[16];

/* Length in bytes of the Layer III frame whose header is at h (samples and rate filled), 0 if none. */
static long frameLength(const unsigned char *h, int *samples, int *rate)
{
    static const int rates[3][3] = { { 44100, 48000, 32000 }, { 22050, 24000, 16000 }, { 11025, 12000, 8000 } };
    static const int kbps[2][15] = { { 0, 32, 40, 48, 56, 64, 80, 96, 112, 128, 160, 192, 224, 256, 320 },
                                     { 0, 8, 16, 24, 32, 40, 48, 56, 64, 80, 96, 112, 128, 144, 160 } };
    int ver = (h[1] >> 3) & 3, br = h[2] >> 4, sr = (h[2] >> 2) & 3, v = ver == 3 ? 0 : ver == 2 ? 1 : 2;
    if (h[0] != 0xFF || (h[1] & 0xE0) != 0xE0 || ver == 1 || ((h[1] >> 1) & 3) != 1 || br == 0 || br == 15 || sr == 3)
    {
        return 0;
    }
    *rate = rates[v][sr];
    *samples = v ? 576 : 1152;
    return (long)*samples / 8 * kbps[v ? 1 : 0][br] * 1000 / *rate + ((h[2] >> 1) & 1);
}

/* Milliseconds of MP3 data, -1 when no Layer III frame is found. A frame counts only when the
   next one follows it (or the data ends), so stray sync bytes elsewhere are passed over. */
static long mp3Duration(const unsigned char *d, long n)
{
    long i = 0, len, frames = 0;
    int samples, rate, s2, r2;
    double seconds = 0;
    if (n >= 10 && memcmp(d, "ID3", 3) == 0)
    {
        i = 10 + ((d[6] & 127L) << 21 | (d[7] & 127L) << 14 | (d[8] & 127L) << 7 | (d[9] & 127L)) + (d[5] & 0x10 ? 10 : 0);
    }
    for (; i + 4 <= n; i++)
    {
        if ((len = frameLength(d + i, &samples, &rate)) == 0 || i + len > n
            || (i + len + 4 <= n && memcmp(d + i + len, "TAG", 3) != 0 && frameLength(d + i + len, &s2, &r2) == 0))
        {
            continue;
        }
        /* A Xing/Info frame at the start carries no sound. */
        if (frames++ > 0 || !(memmem(d + i, len < 64 ? len : 64, "Xing", 4) || memmem(d + i, len < 64 ? len : 64, "Info", 4)))
        {
            seconds += (double)samples / rate;
        }
        i += len - 1;
    }
    return frames ? (long)(seconds * 1000 + 0.5) : -1;
}

/* Next word or "quoted text" of *s into out; 0 at the end, -1 for a missing closing quote. */
static int token(char **s, char *out, size_t size)
{
    char *p = *s + strspn(*s, " \t"), *end;
    if (*p == 0)
    {
        return 0;
    }
    if (*p == '"')
    {
        if ((end = strchr(++p, '"')) == NULL)
        {
            return -1;
        }
        *s = end + 1;
    }
    else
    {
        end = p + strcspn(p, " \t");
        *s = end;
    }
    snprintf(out, size, "%.*s", (int)(end - p), p);
    return 1;
}

static int find(const char *alias)
{
    for (int i = 0; i < 16; i++)
    {
        if (devices[i].used && strcasecmp(devices[i].alias, alias) == 0)
        {
            return i;
        }
    }
    return -1;
}

static int openFile(char *rest)
{
    char path[1024], word[1024], alias[1024];
    int t, slot;
    if ((t = token(&rest, path, sizeof path)) <= 0)
    {
        return t < 0 ? 294 : 259;
    }
    snprintf(alias, sizeof alias, "%s", path);
    while ((t = token(&rest, word, sizeof word)) > 0)
    {
        if ((strcasecmp(word, "type") != 0 && strcasecmp(word, "alias") != 0) || token(&rest, strcasecmp(word, "alias") ? word : alias, sizeof alias) <= 0)
        {
            return 259;
        }
    }
    if (t < 0)
    {
        return 294;
    }
    if (find(alias) >= 0)
    {
        return 289;
    }
    for (slot = 0; devices[slot].used; slot++)
    {
        if (slot == 15)
        {
            return 264;
        }
    }
    for (char *p = path; *p; p++)
    {
        *p = *p == '\\' ? '/' : *p;
    }
    FILE *f = fopen(path, "rb");
    if (f == NULL)
    {
        return 275;
    }
    fseek(f, 0, SEEK_END);
    long n = ftell(f);
    unsigned char *data = malloc(n + 1);
    rewind(f);
    n = fread(data, 1, n, f);
    fclose(f);
    long ms = mp3Duration(data, n);
    free(data);
    if (ms < 0)
    {
        return 296;
    }
    devices[slot].used = 1;
    devices[slot].bytes = n;
    devices[slot].ms = ms;
    snprintf(devices[slot].alias, sizeof devices[slot].alias, "%s", alias);
    snprintf(devices[slot].path, sizeof devices[slot].path, "%s", path);
    return 0;
}

int mciSendString(const uint16_t *command, uint16_t *ret, int retSize, void *hwnd)
{
    char cmd[4096], verb[64], alias[1024], word[64], answer[64] = "", *rest = cmd;
    int i = 0, d, rc = 0;
    size_t inLeft = 0, outLeft = sizeof cmd - 1;
    char *in = (char *)command, *out = cmd;
    iconv_t cd = iconv_open("UTF-8", "UTF-16LE");
    while (command && command[inLeft])
    {
        inLeft++;
    }
    inLeft *= 2; /* UTF-16 to UTF-8 */
    iconv(cd, &in, &inLeft, &out, &outLeft);
    iconv_close(cd);
    *out = 0;
    if (token(&rest, verb, sizeof verb) <= 0)
    {
        return 261;
    }
    if (strcasecmp(verb, "open") == 0)
    {
        return openFile(rest);
    }
    if (strcasecmp(verb, "close") != 0 && strcasecmp(verb, "status") != 0 && strcasecmp(verb, "play") != 0)
    {
        return 261;
    }
    if ((rc = token(&rest, alias, sizeof alias)) <= 0)
    {
        return rc < 0 ? 294 : 263;
    }
    if ((d = find(alias)) < 0)
    {
        return 263;
    }
    rc = token(&rest, word, sizeof word);
    if (strcasecmp(verb, "close") == 0 && rc == 0)
    {
        devices[d].used = 0;
    }
    else if (strcasecmp(verb, "status") == 0 && rc > 0 && strcasecmp(word, "length") == 0 && token(&rest, word, sizeof word) == 0)
    {
        snprintf(answer, sizeof answer, "%ld", devices[d].ms);
    }
    else if (strcasecmp(verb, "play") == 0 && (rc == 0 || (strcasecmp(word, "wait") == 0 && token(&rest, word, sizeof word) == 0)))
    {
        printf("winmm: played %s (%ld bytes)\n", devices[d].path, devices[d].bytes);
        fflush(stdout);
    }
    else
    {
        return rc < 0 ? 294 : 259;
    }
    if (ret != NULL && retSize > 0)
    {
        if (strlen(answer) >= (size_t)retSize)
        {
            return 268;
        }
        for (i = 0; i <= (int)strlen(answer); i++)
        {
            ret[i] = answer[i];
        }
    }
    return 0;
}

int mciGetErrorString(int code, uint16_t *buf, int size)
{
    static const struct { int code; const char *text; } texts[] = {
        { 0, "The specified command was carried out." },
        { 259, "The driver cannot recognize the specified command parameter." },
        { 261, "The driver cannot recognize the specified command." },
        { 263, "The specified device is not open or is not recognized by MCI." },
        { 264, "There is not enough memory to open another device." },
        { 268, "The output string was too large to fit in the return buffer." },
        { 275, "Cannot find the specified file." },
        { 289, "The specified alias is already being used in this application." },
        { 294, "A closing quotation mark is missing." },
        { 296, "The specified file cannot be played on the specified MCI device." } };
    for (size_t t = 0; t < sizeof texts / sizeof texts[0]; t++)
    {
        if (texts[t].code == code && buf != NULL && size > 0)
        {
            int i = 0;
            for (; texts[t].text[i] && i < size - 1; i++)
            {
                buf[i] = texts[t].text[i];
            }
            buf[i] = 0;
            return 1;
        }
    }
    return 0;
}
