/* Stand-in for Windows' pdh.dll (performance counters), which Linux lacks: the seven functions
 * PdhQuery imports, so the program runs here against a made-up PC. Counters are answered from a
 * text file named by LANMELIO_PDH_COUNTERS, one counter instance a line:
 *     \Processor Information(_Total)\% Processor Utility = 12.5
 * ('#' starts a comment line). The values are already formatted: no rate maths is done. The file
 * is re-read at every PdhCollectQueryData, so values may change while the program runs.
 * Strings cross as UTF-16 (CharSet.Unicode), hence uint16_t rather than wchar_t. */
#include <stdint.h>
#include <stdio.h>
#include <stdlib.h>
#include <string.h>
#include <strings.h>

#define PDH_MORE_DATA            0x800007D2u
#define PDH_INVALID_DATA         0xC0000BC6u
#define PDH_CSTATUS_NO_OBJECT    0xC0000BB8u
#define PDH_CSTATUS_NO_COUNTER   0xC0000BB9u

typedef struct { char *obj, *inst, *ctr; double value; } entry;       /* inst "" when none */
typedef struct { char *text; entry *e; int n; } snapshot;
typedef struct query query;
typedef struct counter { char *path; entry want; query *q; struct counter *next; } counter;
struct query { snapshot snap; counter *counters; };
typedef struct { uint32_t CStatus; uint32_t pad; double doubleValue; } fmt_value;      /* 16 bytes */
typedef struct { uint16_t *name; fmt_value value; } fmt_item;                          /* 24 bytes */

/* "\Object(Instance)\Counter" split in place; the instance runs from the first '(' to the
 * ')' before the last '\', since instance names may hold parentheses or a backslash. */
static int split_path(char *p, entry *e)
{
    char *last = strrchr(p, '\\'), *open;
    if (p[0] != '\\' || last == NULL || last == p) return 0;
    *last = 0;
    e->obj = p + 1;
    e->ctr = last + 1;
    e->inst = "";
    if (last[-1] == ')' && (open = strchr(e->obj, '(')) != NULL)
    {
        last[-1] = 0;
        *open = 0;
        e->inst = open + 1;
    }
    return 1;
}

static void load(snapshot *s)
{
    const char *name = getenv("LANMELIO_PDH_COUNTERS");
    FILE *f = name ? fopen(name, "rb") : NULL;
    long size;
    char *line, *next;
    s->text = NULL; s->e = NULL; s->n = 0;
    if (!f) return;
    fseek(f, 0, SEEK_END); size = ftell(f); fseek(f, 0, SEEK_SET);
    s->text = malloc(size + 1);
    size = (long)fread(s->text, 1, size, f);
    s->text[size] = 0;
    fclose(f);
    s->e = malloc(sizeof(entry) * (size / 4 + 1));          /* a counter line takes at least 5 bytes */
    for (line = s->text; line && *line; line = next)
    {
        char *eq, *end;
        next = strchr(line, '\n');
        if (next) *next++ = 0;
        while (*line == ' ' || *line == '\t') line++;
        if (*line == '#' || (eq = strrchr(line, '=')) == NULL) continue;
        for (end = eq; end > line && (end[-1] == ' ' || end[-1] == '\t'); end--) ;
        *end = 0;
        if (split_path(line, &s->e[s->n]))
            s->e[s->n++].value = strtod(eq + 1, NULL);
    }
}

static void unload(snapshot *s) { free(s->text); free(s->e); }

static int same_counter(const entry *want, const entry *e)
{
    return strcasecmp(want->obj, e->obj) == 0 && strcasecmp(want->ctr, e->ctr) == 0;
}

static int matches(const entry *want, const entry *e)
{
    return same_counter(want, e) && (strcmp(want->inst, "*") == 0 || strcasecmp(want->inst, e->inst) == 0);
}

/* UTF-16 path to UTF-8 (BMP only, as counter paths are). */
static char *to_utf8(const uint16_t *w)
{
    size_t n = 0, i;
    char *s, *o;
    while (w[n]) n++;
    o = s = malloc(n * 3 + 1);
    for (i = 0; i < n; i++)
    {
        unsigned c = w[i];
        if (c < 0x80) *o++ = (char)c;
        else if (c < 0x800) { *o++ = (char)(0xC0 | c >> 6); *o++ = (char)(0x80 | (c & 0x3F)); }
        else { *o++ = (char)(0xE0 | c >> 12); *o++ = (char)(0x80 | (c >> 6 & 0x3F)); *o++ = (char)(0x80 | (c & 0x3F)); }
    }
    *o = 0;
    return s;
}

/* UTF-8 to UTF-16 (BMP only) into out, or just counts units when out is NULL; with the NUL. */
static size_t to_utf16(const char *s, uint16_t *out)
{
    size_t n = 0;
    const unsigned char *p = (const unsigned char *)s;
    while (*p)
    {
        unsigned c = *p++;
        if (c >= 0xE0 && p[0] && p[1]) { c = (c & 0x0F) << 12 | (p[0] & 0x3F) << 6 | (p[1] & 0x3F); p += 2; }
        else if (c >= 0xC0 && p[0]) { c = (c & 0x1F) << 6 | (p[0] & 0x3F); p++; }
        if (out) out[n] = (uint16_t)c;
        n++;
    }
    if (out) out[n] = 0;
    return n + 1;
}

uint32_t PdhOpenQuery(const uint16_t *dataSource, void *userData, query **q)
{
    *q = calloc(1, sizeof(query));
    return 0;
}

/* The path must name a counter the file has now: an exact instance, or (*) for any. */
uint32_t PdhAddEnglishCounter(query *q, const uint16_t *path, void *userData, counter **out)
{
    snapshot s;
    int i, object = 0, found = 0;
    counter *c = calloc(1, sizeof(counter));
    c->path = to_utf8(path);
    load(&s);
    if (split_path(c->path, &c->want))
        for (i = 0; i < s.n && !found; i++)
        {
            object |= strcasecmp(c->want.obj, s.e[i].obj) == 0;
            found = matches(&c->want, &s.e[i]);
        }
    unload(&s);
    if (!found)
    {
        free(c->path);
        free(c);
        *out = NULL;
        return object ? PDH_CSTATUS_NO_COUNTER : PDH_CSTATUS_NO_OBJECT;
    }
    c->q = q;
    c->next = q->counters;
    q->counters = c;
    *out = c;
    return 0;
}

uint32_t PdhAddCounter(query *q, const uint16_t *path, void *userData, counter **out)
{
    return PdhAddEnglishCounter(q, path, userData, out);
}

uint32_t PdhCollectQueryData(query *q)
{
    unload(&q->snap);
    load(&q->snap);
    return 0;
}

/* Before the first collect, or once the instance has left the file, there is no value. */
uint32_t PdhGetFormattedCounterValue(counter *c, uint32_t format, uint32_t *type, fmt_value *value)
{
    int i;
    const snapshot *s = &c->q->snap;
    if (type) *type = 0;
    for (i = 0; i < s->n; i++)
        if (matches(&c->want, &s->e[i]))
        {
            value->CStatus = 0;
            value->doubleValue = s->e[i].value;
            return 0;
        }
    value->CStatus = PDH_INVALID_DATA;
    return PDH_INVALID_DATA;
}

/* Items first, then the instance names they point at, all in the caller's buffer. */
uint32_t PdhGetFormattedCounterArray(counter *c, uint32_t format, uint32_t *size, uint32_t *count, void *buffer)
{
    int i, n = 0;
    size_t need = 0;
    const snapshot *s = &c->q->snap;
    fmt_item *item = buffer;
    uint16_t *name;
    for (i = 0; i < s->n; i++)
        if (matches(&c->want, &s->e[i])) { n++; need += sizeof(fmt_item) + 2 * to_utf16(s->e[i].inst, NULL); }
    *count = n;
    if (*size < need) { *size = (uint32_t)need; return PDH_MORE_DATA; }
    name = (uint16_t *)(item + n);
    for (i = 0; i < s->n; i++)
        if (matches(&c->want, &s->e[i]))
        {
            item->name = name;
            item->value.CStatus = 0;
            item->value.pad = 0;
            item->value.doubleValue = s->e[i].value;
            name += to_utf16(s->e[i].inst, name);
            item++;
        }
    *size = (uint32_t)need;
    return 0;
}

uint32_t PdhCloseQuery(query *q)
{
    while (q->counters)
    {
        counter *c = q->counters;
        q->counters = c->next;
        free(c->path);
        free(c);
    }
    unload(&q->snap);
    free(q);
    return 0;
}
