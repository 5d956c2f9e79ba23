/* Native library stand-in (see fdsrtc.h): strings, RT_Field_*, RT_FidField_*, KeyCounter_*. */
#include <errno.h>
#include <limits.h>
#include <stdlib.h>
#include <string.h>
#include <time.h>
#include "fdsrtc.h"

char *rt_strndup(const char *s, int len)
{
    char *d = malloc(len + 1);
    if (len > 0) memcpy(d, s, len);
    d[len] = 0;
    return d;
}

char *rt_strdup(const char *s) { return rt_strndup(s ? s : "", s ? (int)strlen(s) : 0); }

void rt_setstr(char **dst, const char *s)
{
    free(*dst);
    *dst = rt_strdup(s);
}

void rt_field_set(rt_field *f, const char *s, int len)
{
    if (!s || len < 0) len = 0;
    char *d = rt_strndup(s, len);
    free(f->s);
    f->s = d;
    f->len = len;
}

uint64_t rt_filetime_now(void)
{
    struct timespec ts;
    clock_gettime(CLOCK_REALTIME, &ts);
    return (uint64_t)ts.tv_sec * 10000000ULL + ts.tv_nsec / 100 + 116444736000000000ULL;
}

rt_field *RT_Field_new(void) { return calloc(1, sizeof(rt_field)); }

rt_field *RT_Field_new_args(const char *str, int size)
{
    rt_field *f = RT_Field_new();
    rt_field_set(f, str, size);
    return f;
}

void RT_Field_delete(rt_field *f)
{
    if (!f) return;
    free(f->s);
    free(f);
}

bool RT_Field_set_str(rt_field *f, const char *str, int size)
{
    if (!f) return false;
    rt_field_set(f, str, size);
    return true;
}

bool RT_Field_str(const rt_field *f, const char **str, int *size)
{
    if (!f || !str || !size) return false;
    *str = f->s;
    *size = f->len;
    return true;
}

/* The whole text must be a number in range; anything else fails the conversion. */
static bool to_ll(const rt_field *f, long long lo, long long hi, long long *out)
{
    if (!f || !f->len) return false;
    char *end;
    errno = 0;
    long long v = strtoll(f->s, &end, 10);
    if (errno || *end || v < lo || v > hi) return false;
    *out = v;
    return true;
}

bool RT_Field_to_int(const rt_field *f, int *value)
{
    long long v;
    if (!value || !to_ll(f, INT_MIN, INT_MAX, &v)) return false;
    *value = (int)v;
    return true;
}

bool RT_Field_to_uint(const rt_field *f, unsigned *value)
{
    long long v;
    if (!value || !to_ll(f, 0, UINT_MAX, &v)) return false;
    *value = (unsigned)v;
    return true;
}

bool RT_Field_to_int64(const rt_field *f, long long *value)
{
    return value && to_ll(f, LLONG_MIN, LLONG_MAX, value);
}

bool RT_Field_to_uint64(const rt_field *f, unsigned long long *value)
{
    if (!f || !value || !f->len || f->s[0] == '-') return false;
    char *end;
    errno = 0;
    unsigned long long v = strtoull(f->s, &end, 10);
    if (errno || *end) return false;
    *value = v;
    return true;
}

bool RT_Field_to_double(const rt_field *f, double *value)
{
    if (!f || !value || !f->len) return false;
    char *end;
    double v = strtod(f->s, &end);
    if (*end) return false;
    *value = v;
    return true;
}

bool RT_Field_empty(const rt_field *f, int *value)
{
    if (!f || !value) return false;
    *value = f->len == 0;
    return true;
}

rt_fidfield *RT_FidField_new(void) { return calloc(1, sizeof(rt_fidfield)); }

rt_fidfield *RT_FidField_new_from_field(int fid, const rt_field *fld)
{
    rt_fidfield *f = RT_FidField_new();
    f->fid = fid;
    if (fld) rt_field_set(&f->f, fld->s, fld->len);
    return f;
}

void RT_FidField_delete(rt_fidfield *f)
{
    if (!f) return;
    free(f->f.s);
    free(f);
}

bool RT_FidField_fid(const rt_fidfield *f, int *fid)
{
    if (!f || !fid) return false;
    *fid = f->fid;
    return true;
}

bool RT_FidField_data(const rt_fidfield *f, rt_field *field)
{
    if (!f || !field) return false;
    rt_field_set(field, f->f.s, f->f.len);
    return true;
}

rt_keycounter *KeyCounter_new(void)
{
    rt_keycounter *k = calloc(1, sizeof *k);
    k->key = rt_strdup("");
    k->counter = rt_strdup("");
    return k;
}

rt_keycounter *KeyCounter_new_from_args(const char *key, const char *counter)
{
    rt_keycounter *k = calloc(1, sizeof *k);
    k->key = rt_strdup(key);
    k->counter = rt_strdup(counter);
    return k;
}

rt_keycounter *KeyCounter_new_copy(const rt_keycounter *other)
{
    return other ? KeyCounter_new_from_args(other->key, other->counter) : NULL;
}

/* Takes the other's key and counter, leaving it empty. */
rt_keycounter *KeyCounter_new_move(rt_keycounter *other)
{
    if (!other) return NULL;
    rt_keycounter *k = malloc(sizeof *k);
    *k = *other;
    other->key = rt_strdup("");
    other->counter = rt_strdup("");
    return k;
}

void KeyCounter_delete(rt_keycounter *k)
{
    if (!k) return;
    free(k->key);
    free(k->counter);
    free(k);
}

bool KeyCounter_get_key(const rt_keycounter *k, const char **key)
{
    if (!k || !key) return false;
    *key = k->key;
    return true;
}

bool KeyCounter_get_counter(const rt_keycounter *k, const char **counter)
{
    if (!k || !counter) return false;
    *counter = k->counter;
    return true;
}
