/* Stand-in for the Windows desktop's SystemParametersInfo (user32.dll).
   SPI_SETDESKWALLPAPER writes the wallpaper's path, one line, to $HOME/.wallpaper.
   Build: gcc -shared -fPIC -o stubs/libuser32.so stubs/user32.c */
#include <stdio.h>
#include <stdlib.h>
#include <unistd.h>

#define SPI_SETDESKWALLPAPER 20

int SystemParametersInfo(int uAction, int uParam, const char *lpvParam, int fuWinIni)
{
    char path[4096];
    FILE *out;

    if (uAction != SPI_SETDESKWALLPAPER || lpvParam == NULL || access(lpvParam, F_OK) != 0)
    {
        return 0;
    }
    snprintf(path, sizeof path, "%s/.wallpaper", getenv("HOME"));
    out = fopen(path, "w");
    if (out == NULL)
    {
        return 0;
    }
    fprintf(out, "%s\n", lpvParam);
    fclose(out);
    return 1;
}
