/* Stand-in for Drawcash.dll, the cash-drawer driver: OpenDriverCash2 sends the five drawer-kick
   codes as five bytes to the receipt printer named, here a device path such as a pty (/dev/pts/N).
   Returns a Windows BOOL: 1 when the five bytes were written, 0 when the device cannot be opened
   or written. */
#include <fcntl.h>
#include <unistd.h>

int OpenDriverCash2(int c1, int c2, int c3, int c4, int c5, const char *printerName)
{
    unsigned char codes[5] = { c1, c2, c3, c4, c5 };
    int fd, n;
    if (printerName == NULL || *printerName == 0 || (fd = open(printerName, O_WRONLY | O_NOCTTY)) < 0)
    {
        return 0;
    }
    n = write(fd, codes, 5);
    close(fd);
    return n == 5;
}
