/*
 * Stand-in for Windows' shlwapi StrCmpLogicalW, built as libshlwapi.so beside the exe so Mono
 * finds it for [DllImport("shlwapi.dll")]. Mono passes CharSet.Unicode strings as UTF-16.
 *
 * Runs of ASCII digits compare by numeric value (leading zeros ignored, so "2" < "10" and
 * "007" == "7"); everything else compares one UTF-16 unit at a time, case-insensitively for
 * ASCII, Latin-1, Latin Extended-A, Greek, Cyrillic and fullwidth Latin letters.
 * Returns -1, 0 or 1.
 */
#include <stdint.h>

static int is_digit(uint16_t c)
{
    return c >= '0' && c <= '9';
}

/* Simple lower-case folding for the common alphabets. */
static uint16_t fold(uint16_t c)
{
    if (c >= 'A' && c <= 'Z')
        return c + 0x20;
    if (c < 0xC0)
        return c;
    if (c <= 0xDE)
        return c == 0xD7 ? c : c + 0x20;                  /* Latin-1 upper, except the multiplication sign */
    if (c >= 0x100 && c <= 0x137)
        return c | 1;                                     /* Latin Extended-A pairs: even upper, odd lower */
    if (c >= 0x139 && c <= 0x148)
        return (c & 1) ? c + 1 : c;                       /* odd upper, even lower */
    if (c >= 0x14A && c <= 0x177)
        return c | 1;
    if (c == 0x178)
        return 0xFF;                                      /* Y with diaeresis */
    if (c >= 0x179 && c <= 0x17E)
        return (c & 1) ? c + 1 : c;
    if (c >= 0x391 && c <= 0x3AB && c != 0x3A2)
        return c + 0x20;                                  /* Greek */
    if (c >= 0x400 && c <= 0x40F)
        return c + 0x50;                                  /* Cyrillic Ѐ..Џ */
    if (c >= 0x410 && c <= 0x42F)
        return c + 0x20;                                  /* Cyrillic А..Я */
    if (c >= 0xFF21 && c <= 0xFF3A)
        return c + 0x20;                                  /* fullwidth Latin */
    return c;
}

int StrCmpLogicalW(const uint16_t *a, const uint16_t *b)
{
    if (a == b)
        return 0;
    if (!a)
        return -1;
    if (!b)
        return 1;
    while (*a && *b)
    {
        if (is_digit(*a) && is_digit(*b))
        {
            const uint16_t *ea, *eb;
            while (*a == '0')
                a++;
            while (*b == '0')
                b++;
            for (ea = a; is_digit(*ea); ea++)
                ;
            for (eb = b; is_digit(*eb); eb++)
                ;
            /* Without leading zeros the longer run is the bigger number. */
            if (ea - a != eb - b)
                return ea - a < eb - b ? -1 : 1;
            for (; a < ea; a++, b++)
                if (*a != *b)
                    return *a < *b ? -1 : 1;
            b = eb;
            continue;
        }
        uint16_t ca = fold(*a), cb = fold(*b);
        if (ca != cb)
            return ca < cb ? -1 : 1;
        a++;
        b++;
    }
    return *a ? 1 : *b ? -1 : 0;
}
