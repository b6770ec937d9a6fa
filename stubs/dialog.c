/*
 * Stand-in for the Windows file dialog (comdlg32.dll GetOpenFileNameW, user32.dll GetActiveWindow),
 * built into libcomdlg32.so and libuser32.so for Mono. It prints the dialog title to standard error
 * and reads the chosen path as one UTF-8 line from standard input; an empty line or the end of
 * input is Cancel. Strings in the structure are UTF-16, laid out as OrbPNG's Dialog class.
 */
#include <stdint.h>
#include <stdio.h>
#include <string.h>

typedef struct {
    int32_t size;
    void *owner, *instance;
    uint16_t *filter, *custom;
    int32_t customSize, index;
    uint16_t *file;
    int32_t capacity;
    void *fileTitle;
    int32_t titleSize;
    void *initial;
    uint16_t *title;
} Dialog;

void *GetActiveWindow(void) { return NULL; }

int GetOpenFileNameW(Dialog *d)
{
    char line[32768];
    int n = 0;
    for (uint16_t *t = d->title; t && *t; t++)   /* UTF-16 to UTF-8, the title has no surrogates */
        if (*t < 0x80) fputc(*t, stderr);
        else if (*t < 0x800) fprintf(stderr, "%c%c", 0xC0 | *t >> 6, 0x80 | (*t & 0x3F));
        else fprintf(stderr, "%c%c%c", 0xE0 | *t >> 12, 0x80 | (*t >> 6 & 0x3F), 0x80 | (*t & 0x3F));
    fputs(": ", stderr);
    if (!fgets(line, sizeof line, stdin)) return 0;
    line[strcspn(line, "\r\n")] = 0;
    for (unsigned char *s = (unsigned char *)line; *s && n < d->capacity - 1; n++) {
        uint32_t c = *s++;
        int more = c >= 0xF0 ? 3 : c >= 0xE0 ? 2 : c >= 0xC0 ? 1 : 0;
        if (more) c &= 0x3F >> more;
        while (more-- > 0 && (*s & 0xC0) == 0x80) c = c << 6 | (*s++ & 0x3F);
        if (c >= 0x10000 && n < d->capacity - 2) {
            d->file[n++] = 0xD800 | (c - 0x10000) >> 10;
            c = 0xDC00 | (c & 0x3FF);
        }
        d->file[n] = (uint16_t)c;
    }
    d->file[n] = 0;
    return n > 0;
}
