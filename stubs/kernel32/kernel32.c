/* Stand-in for kernel32.dll off Windows: only the two console calls Program makes, GetStdHandle and SetConsoleTextAttribute. */
#include <stdio.h>

/* The handle is the C stream of the standard handle asked for: -10 input, -11 output, -12 error. */
void *GetStdHandle(int nStdHandle)
{
    switch (nStdHandle)
    {
        case -10: return stdin;
        case -11: return stdout;
        case -12: return stderr;
        default: return NULL;
    }
}

/* Writes the ANSI colour of the attribute's foreground: bit 1 blue, 2 green, 4 red, 8 bright. Nonzero when written. */
int SetConsoleTextAttribute(void *hConsoleOutput, unsigned short wAttributes)
{
    FILE *stream = (FILE *)hConsoleOutput;
    int colour = ((wAttributes & 4) ? 1 : 0) | ((wAttributes & 2) ? 2 : 0) | ((wAttributes & 1) ? 4 : 0);
    if (stream == NULL || stream == stdin)
        return 0;
    if (fprintf(stream, "\x1b[%dm", ((wAttributes & 8) ? 90 : 30) + colour) < 0 || fflush(stream) != 0)
        return 0;
    return 1;
}
