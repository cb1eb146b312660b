/* Stand-in for kernel32.dll's CreateHardLink, which Mono on Linux lacks: BaseView calls it
   through DllImport. Build: gcc -shared -fPIC -o libkernel32.so kernel32.c; load with LD_PRELOAD. */
#include <stdlib.h>
#include <unistd.h>

/* Mono passes CharSet.Unicode strings as UTF-16; link(2) takes UTF-8. */
static char *utf8(const unsigned short *s)
{
    size_t n = 0;
    while (s[n]) n++;
    char *out = malloc(n * 3 + 1), *o = out;
    for (size_t i = 0; i < n; i++) {
        unsigned int c = s[i];
        if (c >= 0xD800 && c < 0xDC00 && s[i + 1] >= 0xDC00 && s[i + 1] < 0xE000)
            c = 0x10000 + ((c - 0xD800) << 10) + (s[++i] - 0xDC00);
        if (c < 0x80) *o++ = c;
        else if (c < 0x800) { *o++ = 0xC0 | c >> 6; *o++ = 0x80 | (c & 0x3F); }
        else if (c < 0x10000) { *o++ = 0xE0 | c >> 12; *o++ = 0x80 | (c >> 6 & 0x3F); *o++ = 0x80 | (c & 0x3F); }
        else { *o++ = 0xF0 | c >> 18; *o++ = 0x80 | (c >> 12 & 0x3F); *o++ = 0x80 | (c >> 6 & 0x3F); *o++ = 0x80 | (c & 0x3F); }
    }
    *o = 0;
    return out;
}

int CreateHardLink(const unsigned short *link_name, const unsigned short *existing, void *security)
{
    char *l = utf8(link_name), *e = utf8(existing);
    int ok = link(e, l) == 0;
    free(l);
    free(e);
    return ok;
}
