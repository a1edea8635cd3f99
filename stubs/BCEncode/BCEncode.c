/* Stand-in for the native Windows barcode library BCEncode.dll, whose MakeBarcodeBmpFile ext.to_Barcode calls
 * through P/Invoke to turn a gift coupon number into a barcode image. The symbology here is Code 39 (nBType is taken
 * as Code 39 whatever its value; the code passes 3): '*' + text + '*', no check character, each character 5 bars and
 * 4 spaces of which 3 are wide, a narrow space between characters, 10 narrow modules of quiet zone each side.
 * It writes a 24-bit BMP, bars black on white, nNarrow/nWide pixels a narrow/wide module (nWide <= nNarrow: 3 x nNarrow),
 * nHeight pixels high, lDpi as the resolution; nRotate and nReadable (a printed text line) are not drawn.
 * Returns 0, or (err set the same) 1 for an empty text, 2 for a character Code 39 cannot hold (only 0-9, A-Z, space
 * and - . $ / + %), 3 for a narrow width or height below 1, 4 when the file cannot be written.
 * Build: sh build.sh  ->  libBCEncode.so (Mono resolves DllImport "BCEncode.dll" to it when it sits beside Tiger.exe). */
#include <stdio.h>
#include <stdlib.h>
#include <string.h>

static const char chars[] = "0123456789ABCDEFGHIJKLMNOPQRSTUVWXYZ-. $/+%*";
/* 9 elements (bar, space, ..., bar), the first in the high bit, 1 = wide */
static const unsigned short wides[] = { 0x034, 0x121, 0x061, 0x160, 0x031, 0x130, 0x070, 0x025, 0x124, 0x064,
    0x109, 0x049, 0x148, 0x019, 0x118, 0x058, 0x00D, 0x10C, 0x04C, 0x01C, 0x103, 0x043, 0x142, 0x013, 0x112, 0x052,
    0x007, 0x106, 0x046, 0x016, 0x181, 0x0C1, 0x1C0, 0x091, 0x190, 0x0D0, 0x085, 0x184, 0x0C4, 0x0A8, 0x0A2, 0x08A,
    0x02A, 0x094 };

static void le(unsigned char *p, unsigned v, int n) { while (n--) { *p++ = (unsigned char)v; v >>= 8; } }

int MakeBarcodeBmpFile(const char *lpszFileName, int lDpi, int nBType, const char *lpszText, int nNarrow, int nWide,
    int nHeight, int nRotate, int nReadable, int *err)
{
    size_t n = lpszText == 0 ? 0 : strlen(lpszText), i;
    int rc = 0, w, x = 0, k, e, row, ppm, len;
    unsigned char *line = 0, h[54] = { 'B', 'M' };
    FILE *f = 0;
    if (n == 0) rc = 1;
    for (i = 0; rc == 0 && i < n; i++)
        if (lpszText[i] == '*' || strchr(chars, lpszText[i]) == 0) rc = 2;
    if (rc == 0 && (nNarrow < 1 || nHeight < 1)) rc = 3;
    if (rc == 0) {
        if (nWide <= nNarrow) nWide = 3 * nNarrow;
        w = (int)(n + 2) * (6 * nNarrow + 3 * nWide) + (int)(n + 1) * nNarrow + 20 * nNarrow;
        row = (w * 3 + 3) & ~3;
        line = calloc((size_t)row, 1);
        memset(line, 255, (size_t)w * 3);
        x = 10 * nNarrow;
        for (i = 0; i < n + 2; i++) {
            k = i == 0 || i == n + 1 ? 43 : (int)(strchr(chars, lpszText[i - 1]) - chars);
            for (e = 0; e < 9; e++) {
                len = wides[k] >> (8 - e) & 1 ? nWide : nNarrow;
                if (e % 2 == 0) memset(line + x * 3, 0, (size_t)len * 3);
                x += len;
            }
            x += nNarrow;
        }
        f = lpszFileName == 0 ? 0 : fopen(lpszFileName, "wb");
        if (f == 0) rc = 4;
    }
    if (f != 0) {
        le(h + 2, 54 + (unsigned)(row * nHeight), 4); le(h + 10, 54, 4); le(h + 14, 40, 4); le(h + 18, (unsigned)w, 4);
        le(h + 22, (unsigned)nHeight, 4); le(h + 26, 1, 2); le(h + 28, 24, 2); le(h + 34, (unsigned)(row * nHeight), 4);
        ppm = lDpi > 0 ? (int)(lDpi / 0.0254 + 0.5) : 0;
        le(h + 38, (unsigned)ppm, 4); le(h + 42, (unsigned)ppm, 4);
        fwrite(h, 1, 54, f);
        for (k = 0; k < nHeight; k++) fwrite(line, 1, (size_t)row, f);
        if (fclose(f) != 0) rc = 4;
    }
    free(line);
    if (err != 0) *err = rc;
    return rc;
}
