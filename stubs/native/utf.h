/* Stand-in helper shared by the native stand-ins in this folder: UTF-16 <-> UTF-8 through iconv. */
#ifndef STUB_UTF_H
#define STUB_UTF_H
#include <iconv.h>
#include <stdint.h>
#include <stdlib.h>
#include <string.h>

/* Converts n UTF-16 units (n < 0: up to the terminating 0) to a new UTF-8 string; NULL stays NULL. */
static char *utf16_to_utf8(const uint16_t *s, long n)
{
    if (!s)
        return NULL;
    if (n < 0)
        for (n = 0; s[n]; n++)
            ;
    size_t inLeft = (size_t)n * 2, outLeft = (size_t)n * 3 + 1;
    char *out = calloc(1, outLeft), *in = (char *)s, *o = out;
    iconv_t cd = iconv_open("UTF-8", "UTF-16LE");
    iconv(cd, &in, &inLeft, &o, &outLeft);
    iconv_close(cd);
    return out;
}

/* Converts UTF-8 text to UTF-16 units (no terminator) into out; returns the unit count. */
static size_t utf8_to_utf16(const char *s, uint16_t *out, size_t cap)
{
    size_t inLeft = strlen(s), outLeft = cap * 2;
    char *in = (char *)s, *o = (char *)out;
    iconv_t cd = iconv_open("UTF-16LE", "UTF-8");
    iconv(cd, &in, &inLeft, &o, &outLeft);
    iconv_close(cd);
    return cap - outLeft / 2;
}
#endif
