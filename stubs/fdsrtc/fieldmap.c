/* Native library stand-in (see fdsrtc.h): the field map, RT_FieldMap_*. */
#include <stdio.h>
#include <stdlib.h>
#include <string.h>
#include "fdsrtc.h"

typedef struct { int id; char *name; int type; } rtfm_def;
typedef struct { rtfm_def *v; unsigned n, cap; } rtfm_t;

static rtfm_def *find_id(const rtfm_t *f, int id)
{
    for (unsigned i = 0; i < f->n; i++)
        if (f->v[i].id == id) return &f->v[i];
    return NULL;
}

/* Parses the field definition text into f; a malformed line gives RT_INVAL and adds nothing. */
static int parse(rtfm_t *f, const char *data, unsigned size)
{
    rtfm_t tmp = {0};
    int rc = RT_NOERROR;
    const char *p = data, *end = data + size;
    while (p < end && rc == RT_NOERROR) {
        const char *nl = memchr(p, '\n', end - p);
        if (!nl) nl = end;
        char line[512], name[256], extra[2];
        int id, type, len = (int)(nl - p) < 511 ? (int)(nl - p) : 511;
        memcpy(line, p, len);
        line[len] = 0;
        p = nl + 1;
        char *s = line + strspn(line, " \t\r");
        if (!*s || *s == '#') continue;
        if (sscanf(s, "%d %255s %d %1s", &id, name, &type, extra) != 3 || id <= 0 || type < 0)
            rc = RT_INVAL;
        else {
            if (tmp.n == tmp.cap) tmp.v = realloc(tmp.v, (tmp.cap = tmp.cap * 2 + 16) * sizeof *tmp.v);
            tmp.v[tmp.n++] = (rtfm_def){ id, rt_strdup(name), type };
        }
    }
    for (unsigned i = 0; i < tmp.n; i++) {
        rtfm_def *d = rc == RT_NOERROR ? find_id(f, tmp.v[i].id) : NULL;
        if (rc != RT_NOERROR) free(tmp.v[i].name);
        else if (d) { free(d->name); *d = tmp.v[i]; }
        else {
            if (f->n == f->cap) f->v = realloc(f->v, (f->cap = f->cap * 2 + 16) * sizeof *f->v);
            f->v[f->n++] = tmp.v[i];
        }
    }
    free(tmp.v);
    return rc;
}

static char *read_file(const char *filename, unsigned *size)
{
    FILE *fp = fopen(filename, "rb");
    if (!fp) return NULL;
    fseek(fp, 0, SEEK_END);
    long n = ftell(fp);
    fseek(fp, 0, SEEK_SET);
    char *buf = malloc(n + 1);
    *size = (unsigned)fread(buf, 1, n, fp);
    fclose(fp);
    return buf;
}

void RT_FieldMap_destroy(rtfm_t *f)
{
    if (!f) return;
    for (unsigned i = 0; i < f->n; i++) free(f->v[i].name);
    free(f->v);
    free(f);
}

rtfm_t *RT_FieldMap_create_from_data(const char *data, unsigned size)
{
    rtfm_t *f = calloc(1, sizeof *f);
    if (data && parse(f, data, size) != RT_NOERROR) {
        RT_FieldMap_destroy(f);
        return NULL;
    }
    return f;
}

rtfm_t *RT_FieldMap_create(const char *filename)
{
    unsigned size;
    char *buf = filename ? read_file(filename, &size) : NULL;
    if (!buf) return NULL;
    rtfm_t *f = RT_FieldMap_create_from_data(buf, size);
    free(buf);
    return f;
}

bool RT_FieldMap_append_data(rtfm_t *f, const char *data, unsigned size, int *err)
{
    if (!f || !data || !err) return false;
    *err = parse(f, data, size);
    return true;
}

bool RT_FieldMap_append_file(rtfm_t *f, const char *filename, int *err)
{
    if (!f || !filename || !err) return false;
    unsigned size;
    char *buf = read_file(filename, &size);
    if (!buf) { *err = RT_NOTFOUND; return true; }
    *err = parse(f, buf, size);
    free(buf);
    return true;
}

bool RT_FieldMap_get_name(const rtfm_t *f, int fid, const char **name)
{
    if (!f || !name) return false;
    rtfm_def *d = find_id(f, fid);
    *name = d ? d->name : NULL;
    return true;
}

bool RT_FieldMap_get_name_or_default(const rtfm_t *f, int fid, const char *def, const char **name)
{
    if (!RT_FieldMap_get_name(f, fid, name)) return false;
    if (!*name) *name = def;
    return true;
}

bool RT_FieldMap_get_id_and_type(const rtfm_t *f, const char *name, int *type, int *id)
{
    if (!f || !name || !id) return false;
    *id = 0;
    if (type) *type = 0;
    for (unsigned i = 0; i < f->n; i++)
        if (strcmp(f->v[i].name, name) == 0) {
            *id = f->v[i].id;
            if (type) *type = f->v[i].type;
            break;
        }
    return true;
}

bool RT_FieldMap_get_id(const rtfm_t *f, const char *name, int *id)
{
    return RT_FieldMap_get_id_and_type(f, name, NULL, id);
}

bool RT_FieldMap_get_type(const rtfm_t *f, int fid, int *type)
{
    if (!f || !type) return false;
    rtfm_def *d = find_id(f, fid);
    *type = d ? d->type : 0;
    return true;
}

bool RT_FieldMap_count(const rtfm_t *f, unsigned *count)
{
    if (!f || !count) return false;
    *count = f->n;
    return true;
}

bool RT_FieldMap_get_name_by_idx(const rtfm_t *f, unsigned idx, const char **name)
{
    if (!f || !name || idx >= f->n) return false;
    *name = f->v[idx].name;
    return true;
}

bool RT_FieldMap_get_id_by_idx(const rtfm_t *f, unsigned idx, int *id)
{
    if (!f || !id || idx >= f->n) return false;
    *id = f->v[idx].id;
    return true;
}

bool RT_FieldMap_get_type_by_idx(const rtfm_t *f, unsigned idx, int *type)
{
    if (!f || !type || idx >= f->n) return false;
    *type = f->v[idx].type;
    return true;
}
