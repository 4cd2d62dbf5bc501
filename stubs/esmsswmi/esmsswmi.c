/*
 * Stands in for esmsswmi.dll, the Windows library through which ESM.AS.Service.ESMCommonService.Fallback reads SMBIOS structures (types 4 and 17)
 * and the SMBIOS version from the copy of the SMBIOS table the OS keeps.
 * Here the raw table is read from /sys/firmware/dmi/tables/DMI, or from the file named in ESM_SMBIOS_TABLE
 * (machines without DMI tables, and tests); the version comes from smbios_entry_point in the same folder.
 * The structures are expanded into the layout SmbiosType4/SmbiosType17 marshal: strings as 80-byte NUL-padded
 * buffers, fields beyond the structure's length zero.
 */
#include <stdint.h>
#include <stdio.h>
#include <stdlib.h>
#include <string.h>

#define IOCTL_GET_STRUCTURE_TYPE_AND_OFFSET 0x80833D40u
#define IOCTL_GET_STRUCTURE_NUMBER          0x80833D48u
#define STR_SIZE 80
#define STR (-1)

/* One field of the expanded structure: where it goes, where it comes from in the raw structure, its size
 * (STR: a string number), or the echo of the requested index (src < 0). */
typedef struct { int dst; int src; int size; } field_t;

static const field_t type4_fields[] = {
    {0, 0x00, 1}, {1, 0x01, 1}, {2, 0x02, 2}, {4, 0x04, STR}, {84, 0x05, 1}, {85, 0x06, 1}, {86, 0x07, STR},
    {166, 0x08, 8}, {174, 0x10, STR}, {254, 0x11, 1}, {255, 0x12, 2}, {257, 0x14, 2}, {259, 0x16, 2},
    {261, 0x18, 1}, {262, 0x19, 1}, {263, 0x1A, 2}, {265, 0x1C, 2}, {267, 0x1E, 2}, {269, -1, 2},
    {271, 0x20, STR}, {351, 0x21, STR}, {431, 0x22, STR}, {511, 0x28, 2}, {-1, 0, 0}
};
static const field_t type17_fields[] = {
    {0, 0x00, 1}, {1, 0x01, 1}, {2, 0x02, 2}, {4, 0x04, 2}, {6, 0x06, 2}, {8, 0x08, 2}, {10, 0x0A, 2},
    {12, 0x0C, 2}, {14, 0x0E, 1}, {15, 0x0F, 1}, {16, 0x10, STR}, {96, 0x11, STR}, {176, 0x12, 1},
    {177, 0x13, 2}, {179, 0x15, 2}, {181, -1, 2}, {183, 0x17, STR}, {263, 0x18, STR}, {343, 0x19, STR},
    {423, 0x1A, STR}, {503, 0x1C, 4}, {-1, 0, 0}
};

/* Reads a whole file; returns NULL when it can't. */
static unsigned char *read_file(const char *path, long *size)
{
    FILE *f = fopen(path, "rb");
    unsigned char *buf = NULL;
    long n = 0, cap = 0;
    size_t got;
    if (f == NULL) return NULL;
    do {
        if (n == cap) {
            unsigned char *p = realloc(buf, cap = cap ? cap * 2 : 65536);
            if (p == NULL) { free(buf); fclose(f); return NULL; }
            buf = p;
        }
        got = fread(buf + n, 1, cap - n, f);
        n += (long)got;
    } while (got > 0);
    fclose(f);
    *size = n;
    return buf;
}

static const char *table_path(void)
{
    const char *p = getenv("ESM_SMBIOS_TABLE");
    return (p != NULL && *p != '\0') ? p : "/sys/firmware/dmi/tables/DMI";
}

/* Finds the structure of the given type with the given ordinal (or counts them when want < 0).
 * Returns the count, and sets found, strings and end to the structure and its string set. */
static int walk(const unsigned char *t, long size, int type, int want, const unsigned char **found,
                const unsigned char **strings, const unsigned char **end)
{
    long pos = 0;
    int count = 0;
    while (pos + 4 <= size) {
        const unsigned char *s = t + pos;
        long next = pos + s[1];
        if (s[1] < 4 || next > size) break;
        while (next + 1 < size && (t[next] != 0 || t[next + 1] != 0)) next++;
        if (s[0] == type) {
            if (count == want) { *found = s; *strings = t + pos + s[1]; *end = t + next; }
            count++;
        }
        if (s[0] == 127) break;
        pos = next + 2;
    }
    return count;
}

/* Copies string number n of a structure's string set into an 80-byte buffer. */
static void copy_string(unsigned char *dst, const unsigned char *strings, const unsigned char *end, int n)
{
    const unsigned char *p = strings;
    if (n == 0) return;
    while (--n > 0 && p < end) p += strlen((const char *)p) + 1;
    if (p < end) strncpy((char *)dst, (const char *)p, STR_SIZE - 1);
}

static int expanded_size(const field_t *f)
{
    while (f[1].dst >= 0) f++;
    return f->dst + (f->size == STR ? STR_SIZE : f->size);
}

unsigned char ESMGetSmbiosByMs(void *hDevice, uint32_t code, void *in, int32_t inSize, void *out, int32_t outSize,
                               uint32_t *bytesReturned, void *overlapped)
{
    long size = 0;
    unsigned char *t, *o = out;
    const unsigned char *s = NULL, *strings = NULL, *end = NULL;
    const field_t *f;
    unsigned char type;
    int count, ret = 0;
    (void)hDevice; (void)overlapped;
    if (in == NULL || out == NULL || inSize < 3) return 0;
    type = ((unsigned char *)in)[0];
    f = type == 4 ? type4_fields : type == 17 ? type17_fields : NULL;
    if ((t = read_file(table_path(), &size)) == NULL) return 0;
    if (code == IOCTL_GET_STRUCTURE_NUMBER && outSize >= 3) {
        count = walk(t, size, type, -1, &s, &strings, &end);
        o[0] = type; o[1] = count & 0xFF; o[2] = (count >> 8) & 0xFF;
        if (bytesReturned) *bytesReturned = 3;
        ret = 1;
    } else if (code == IOCTL_GET_STRUCTURE_TYPE_AND_OFFSET && f != NULL && outSize >= expanded_size(f)
               && inSize >= expanded_size(f)) {
        /* The index of the wanted structure travels in the Offset field of the expanded layout. */
        int idx_at = type == 4 ? 269 : 181;
        int index = ((unsigned char *)in)[idx_at] | (((unsigned char *)in)[idx_at + 1] << 8);
        walk(t, size, type, index, &s, &strings, &end);
        if (s != NULL) {
            memset(o, 0, expanded_size(f));
            for (; f->dst >= 0; f++) {
                if (f->src < 0) { o[f->dst] = index & 0xFF; o[f->dst + 1] = (index >> 8) & 0xFF; }
                else if (f->size == STR) { if (f->src < s[1]) copy_string(o + f->dst, strings, end, s[f->src]); }
                else if (f->src + f->size <= s[1]) memcpy(o + f->dst, s + f->src, f->size);
            }
            if (bytesReturned) *bytesReturned = (uint32_t)outSize;
            ret = 1;
        }
    }
    free(t);
    return (unsigned char)ret;
}

unsigned char ESMGetSmbiosVerbyMs(uint32_t *version)
{
    char path[4096];
    const char *table = table_path(), *slash = strrchr(table, '/');
    long size = 0;
    unsigned char *e;
    int ret = 0;
    snprintf(path, sizeof path, "%.*ssmbios_entry_point", slash ? (int)(slash - table + 1) : 0, table);
    if (version == NULL || (e = read_file(path, &size)) == NULL) return 0;
    if (size >= 9 && memcmp(e, "_SM3_", 5) == 0) { *version = (e[7] << 8) | e[8]; ret = 1; }
    else if (size >= 8 && memcmp(e, "_SM_", 4) == 0) { *version = (e[6] << 8) | e[7]; ret = 1; }
    free(e);
    return (unsigned char)ret;
}
