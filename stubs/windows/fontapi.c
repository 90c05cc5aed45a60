/*
 * Stand-in for Windows' font API (gdi32 AddFontResourceW/RemoveFontResourceW) and the user32
 * broadcast (SendMessageTimeoutW), so the client's real Native declarations run under Mono on
 * Linux. Built into libgdi32.so and libuser32.so by build.sh and mapped in by a Mono dllmap.
 *
 * AddFontResourceW counts the faces of an existing font file (1, or the count of a ttcf
 * collection; 0 when it is no font) and keeps a reference count per path; RemoveFontResourceW
 * drops one reference and fails when none is left. SendMessageTimeoutW reports success.
 */
#include <stdint.h>
#include <stdio.h>
#include <stdlib.h>
#include <string.h>

struct entry { char *path; int refs; struct entry *next; };
static struct entry *fonts;

/* UTF-16LE (Mono's marshalling of CharSet.Unicode) to UTF-8; BMP characters only. */
static char *utf8(const uint16_t *w)
{
    size_t n = 0;
    while (w[n]) n++;
    char *s = malloc(n * 3 + 1), *o = s;
    for (size_t i = 0; i < n; i++) {
        uint16_t c = w[i];
        if (c < 0x80) *o++ = (char)c;
        else if (c < 0x800) { *o++ = (char)(0xC0 | c >> 6); *o++ = (char)(0x80 | (c & 0x3F)); }
        else { *o++ = (char)(0xE0 | c >> 12); *o++ = (char)(0x80 | (c >> 6 & 0x3F)); *o++ = (char)(0x80 | (c & 0x3F)); }
    }
    *o = 0;
    return s;
}

static struct entry *find(const char *path)
{
    for (struct entry *e = fonts; e; e = e->next)
        if (strcmp(e->path, path) == 0) return e;
    return NULL;
}

static int faces(const char *path)
{
    unsigned char h[12];
    FILE *f = fopen(path, "rb");
    if (!f) return 0;
    size_t got = fread(h, 1, sizeof h, f);
    fclose(f);
    if (got < 4) return 0;
    if (memcmp(h, "ttcf", 4) == 0)
        return got == 12 ? (int)((uint32_t)h[8] << 24 | h[9] << 16 | h[10] << 8 | h[11]) : 0;
    if (memcmp(h, "OTTO", 4) == 0 || memcmp(h, "true", 4) == 0 || memcmp(h, "\0\1\0\0", 4) == 0)
        return 1;
    return 0;
}

int AddFontResourceW(const uint16_t *name)
{
    char *path = utf8(name);
    int n = faces(path);
    if (n > 0) {
        struct entry *e = find(path);
        if (!e) {
            e = calloc(1, sizeof *e);
            e->path = path;
            path = NULL;
            e->next = fonts;
            fonts = e;
        }
        e->refs++;
    }
    free(path);
    return n;
}

int RemoveFontResourceW(const uint16_t *name)
{
    char *path = utf8(name);
    struct entry *e = find(path);
    free(path);
    if (!e || e->refs == 0) return 0;
    e->refs--;
    return 1;
}

intptr_t SendMessageTimeoutW(intptr_t hwnd, uint32_t msg, intptr_t wparam, intptr_t lparam,
                             uint32_t flags, uint32_t timeout, intptr_t *result)
{
    (void)hwnd; (void)msg; (void)wparam; (void)lparam; (void)flags; (void)timeout;
    if (result) *result = 0;
    return 1;
}
