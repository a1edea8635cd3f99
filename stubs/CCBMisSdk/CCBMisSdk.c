/* Stand-in for the native CCB MIS SDK (CCBMisSdk.dll, Windows, stdcall) that n_onlinepay_ccbv2
 * calls through P/Invoke. The vendor's algorithms are not to be had, and the byte[] inputs carry no
 * length, so every export is a plain refusal: it clears the output buffer and returns -1.
 * Build: sh build.sh  ->  libCCBMisSdk.so (Mono resolves DllImport "CCBMisSdk.dll" to it when it sits
 * beside Tiger.exe). */
#include <string.h>

static int refuse(unsigned char *out, int cap)
{
    if (out != 0 && cap > 0) memset(out, 0, (size_t)cap);
    return -1;
}

int CCBMisSdk_DataEncrypt(const unsigned char *data, const unsigned char *key, unsigned char *out, int cap) { return refuse(out, cap); }
int CCBMisSdk_DataDecrypt(const unsigned char *data, const unsigned char *key, unsigned char *out, int cap) { return refuse(out, cap); }
int CCBMisSdk_DataSign(const unsigned char *data, const unsigned char *key, unsigned char *out, int cap) { return refuse(out, cap); }
int CCBMisSdk_PPKeyGen(unsigned char *out1, int cap1, unsigned char *out2, int cap2) { refuse(out1, cap1); return refuse(out2, cap2); }
int CCBMisSdk_KeyDecrypt(const unsigned char *data, const unsigned char *key, unsigned char *out, int cap) { return refuse(out, cap); }
int CCBMisSdk_KeySign(const unsigned char *data, const unsigned char *key, unsigned char *out, int cap) { return refuse(out, cap); }
