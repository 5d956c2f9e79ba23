/* Native library stand-in (see fdsrtc.h): field lists, RT_Message_*, RT_Record_* and their iterators. */
#include <stdio.h>
#include <stdlib.h>
#include <string.h>
#include "fdsrtc.h"

rt_fidfield *rt_flist_find(const rt_flist *l, int fid)
{
    for (int i = 0; i < l->n; i++)
        if (l->v[i].fid == fid) return &l->v[i];
    return NULL;
}

void rt_flist_set(rt_flist *l, int fid, const char *s, int len)
{
    rt_fidfield *f = rt_flist_find(l, fid);
    if (!f) {
        int i = 0;
        if (l->n == l->cap) l->v = realloc(l->v, (l->cap = l->cap * 2 + 8) * sizeof *l->v);
        while (i < l->n && l->v[i].fid < fid) i++;
        memmove(&l->v[i + 1], &l->v[i], (l->n - i) * sizeof *l->v);
        l->n++;
        f = &l->v[i];
        *f = (rt_fidfield){ fid, { NULL, 0 } };
    }
    rt_field_set(&f->f, s, len);
}

void rt_flist_erase(rt_flist *l, int fid)
{
    rt_fidfield *f = rt_flist_find(l, fid);
    if (!f) return;
    free(f->f.s);
    memmove(f, f + 1, (l->n - (f - l->v) - 1) * sizeof *f);
    l->n--;
}

void rt_flist_clear(rt_flist *l)
{
    for (int i = 0; i < l->n; i++) free(l->v[i].f.s);
    l->n = 0;
}

void rt_flist_copy(rt_flist *dst, const rt_flist *src)
{
    rt_flist_clear(dst);
    for (int i = 0; i < src->n; i++) rt_flist_set(dst, src->v[i].fid, src->v[i].f.s, src->v[i].f.len);
}

/* head, then one "fid=value" line a field; the caller frees it with RT_Message_delete_string. */
char *rt_flist_print(const char *head, const rt_flist *l, int *len_out)
{
    char *buf;
    size_t len;
    FILE *fp = open_memstream(&buf, &len);
    fputs(head, fp);
    for (int i = 0; i < l->n; i++) fprintf(fp, "\n  %d=%s", l->v[i].fid, l->v[i].f.s);
    fclose(fp);
    *len_out = (int)len;
    return buf;
}

void RT_Message_delete_string(char *str) { free(str); }

/* ---- messages ---- */

rt_msg *RT_Message_new(void)
{
    rt_msg *m = calloc(1, sizeof *m);
    m->time = rt_filetime_now();
    return m;
}

static void msg_free_strings(rt_msg *m)
{
    free(m->key); free(m->perms); free(m->stale_rsn); free(m->err_descr);
    m->key = m->perms = m->stale_rsn = m->err_descr = NULL;
}

void RT_Message_delete(rt_msg *m)
{
    if (!m) return;
    rt_flist_clear(&m->f);
    free(m->f.v);
    msg_free_strings(m);
    free(m);
}

rt_msg *RT_Message_new_copy(const rt_msg *o)
{
    if (!o) return NULL;
    rt_msg *m = calloc(1, sizeof *m);
    rt_flist_copy(&m->f, &o->f);
    m->key = o->key ? rt_strdup(o->key) : NULL;
    m->perms = o->perms ? rt_strdup(o->perms) : NULL;
    m->stale_rsn = o->stale_rsn ? rt_strdup(o->stale_rsn) : NULL;
    m->err_descr = o->err_descr ? rt_strdup(o->err_descr) : NULL;
    m->stale = o->stale; m->err = o->err; m->flags = o->flags; m->time = o->time;
    return m;
}

static bool set_flag(rt_msg *m, unsigned flag, int on)
{
    if (!m) return false;
    m->flags = on ? (m->flags | flag) : (m->flags & ~flag);
    return true;
}

static bool get_flag(const rt_msg *m, unsigned flag, int *value)
{
    if (!m || !value) return false;
    *value = (m->flags & flag) != 0;
    return true;
}

bool RT_Message_set_aggregatable(rt_msg *m, int v) { return set_flag(m, MF_AGGREGATABLE, v); }
bool RT_Message_set_aggregated(rt_msg *m, int v) { return set_flag(m, MF_AGGREGATED, v); }
bool RT_Message_set_response_flag(rt_msg *m, int v) { return set_flag(m, MF_RESPONSE, v); }
bool RT_Message_set_complete(rt_msg *m, int v) { return set_flag(m, MF_COMPLETE, v); }
bool RT_Message_set_close(rt_msg *m, int v) { return set_flag(m, MF_CLOSED, v); }
bool RT_Message_is_aggregatable(const rt_msg *m, int *v) { return get_flag(m, MF_AGGREGATABLE, v); }
bool RT_Message_is_aggregated(const rt_msg *m, int *v) { return get_flag(m, MF_AGGREGATED, v); }
bool RT_Message_is_response(const rt_msg *m, int *v) { return get_flag(m, MF_RESPONSE, v); }
bool RT_Message_is_complete(const rt_msg *m, int *v) { return get_flag(m, MF_COMPLETE, v); }
bool RT_Message_is_closed(const rt_msg *m, int *v) { return get_flag(m, MF_CLOSED, v); }
bool RT_Message_is_update(const rt_msg *m, int *v) { return get_flag(m, MF_UPDATE, v); }

bool RT_Message_set_key(rt_msg *m, const char *key)
{
    if (!m) return false;
    rt_setstr(&m->key, key);
    return true;
}

bool RT_Message_set_permissions(rt_msg *m, const char *perm)
{
    if (!m) return false;
    rt_setstr(&m->perms, perm);
    return true;
}

bool RT_Message_set_stale(rt_msg *m, int is_stale, const char *rsn)
{
    if (!m) return false;
    m->stale = is_stale != 0;
    rt_setstr(&m->stale_rsn, rsn);
    return true;
}

bool RT_Message_set_error(rt_msg *m, int err, const char *descr)
{
    if (!m) return false;
    m->err = err;
    rt_setstr(&m->err_descr, descr);
    return true;
}

static bool get_str(const rt_msg *m, char *const *field, const char **out)
{
    if (!m || !out) return false;
    *out = *field;
    return true;
}

bool RT_Message_get_key(const rt_msg *m, const char **v) { return m && get_str(m, &m->key, v); }
bool RT_Message_get_permissions(const rt_msg *m, const char **v) { return m && get_str(m, &m->perms, v); }
bool RT_Message_get_stale_reason(const rt_msg *m, const char **v) { return m && get_str(m, &m->stale_rsn, v); }
bool RT_Message_get_error_description(const rt_msg *m, const char **v) { return m && get_str(m, &m->err_descr, v); }

bool RT_Message_get_error(const rt_msg *m, int *err)
{
    if (!m || !err) return false;
    *err = m->err;
    return true;
}

bool RT_Message_is_error(const rt_msg *m, int *v)
{
    if (!m || !v) return false;
    *v = m->err != RT_NOERROR;
    return true;
}

bool RT_Message_is_stale(const rt_msg *m, int *v)
{
    if (!m || !v) return false;
    *v = m->stale;
    return true;
}

bool RT_Message_is_permissioned(const rt_msg *m, int *v)
{
    if (!m || !v) return false;
    *v = m->perms && *m->perms;
    return true;
}

/* Field ids start at 1: any other is rejected with Inval; append refuses an fid already held. */
static bool put(rt_msg *m, int fid, const char *s, int len, int append, int *err)
{
    if (!m || !err) return false;
    if (fid <= 0) *err = RT_INVAL;
    else if (append && rt_flist_find(&m->f, fid)) *err = RT_EXISTS;
    else { rt_flist_set(&m->f, fid, s, len); *err = RT_NOERROR; }
    return true;
}

bool RT_Message_set_str(rt_msg *m, int fid, const char *v, int *err) { return put(m, fid, v, v ? (int)strlen(v) : 0, 0, err); }
bool RT_Message_append_str(rt_msg *m, int fid, const char *v, int *err) { return put(m, fid, v, v ? (int)strlen(v) : 0, 1, err); }
bool RT_Message_set_field(rt_msg *m, int fid, const rt_field *f, int *err) { return f && put(m, fid, f->s, f->len, 0, err); }
bool RT_Message_append_field(rt_msg *m, int fid, const rt_field *f, int *err) { return f && put(m, fid, f->s, f->len, 1, err); }
bool RT_Message_set_fid_field(rt_msg *m, const rt_fidfield *f, int *err) { return f && put(m, f->fid, f->f.s, f->f.len, 0, err); }
bool RT_Message_append_fid_field(rt_msg *m, const rt_fidfield *f, int *err) { return f && put(m, f->fid, f->f.s, f->f.len, 1, err); }

static bool get_value(const rt_flist *l, int fid, const char **val, int *len)
{
    if (!val || !len) return false;
    rt_fidfield *f = rt_flist_find(l, fid);
    *val = f ? f->f.s : NULL;
    *len = f ? f->f.len : 0;
    return true;
}

static bool get_by_idx(const rt_flist *l, int idx, int *fid, const char **val, int *len)
{
    if (idx < 0 || idx >= l->n || !fid || !val || !len) return false;
    *fid = l->v[idx].fid;
    *val = l->v[idx].f.s;
    *len = l->v[idx].f.len;
    return true;
}

static bool get_fld(const rt_flist *l, int fid, rt_field *out)
{
    if (!out) return false;
    rt_fidfield *f = rt_flist_find(l, fid);
    rt_field_set(out, f ? f->f.s : NULL, f ? f->f.len : 0);
    return true;
}

static bool get_fidfld_by_idx(const rt_flist *l, int idx, rt_fidfield *out)
{
    if (idx < 0 || idx >= l->n || !out) return false;
    out->fid = l->v[idx].fid;
    rt_field_set(&out->f, l->v[idx].f.s, l->v[idx].f.len);
    return true;
}

bool RT_Message_get(const rt_msg *m, int fid, const char **val, int *len) { return m && get_value(&m->f, fid, val, len); }
bool RT_Message_get_fld(const rt_msg *m, int fid, rt_field *f) { return m && get_fld(&m->f, fid, f); }
bool RT_Message_get_by_idx(const rt_msg *m, int idx, int *fid, const char **val, int *len) { return m && get_by_idx(&m->f, idx, fid, val, len); }
bool RT_Message_get_fld_by_idx(const rt_msg *m, int idx, rt_fidfield *f) { return m && get_fidfld_by_idx(&m->f, idx, f); }

bool RT_Message_get_msg_time(const rt_msg *m, uint64_t *t)
{
    if (!m || !t) return false;
    *t = m->time;
    return true;
}

bool RT_Message_count(const rt_msg *m, int *count)
{
    if (!m || !count) return false;
    *count = m->f.n;
    return true;
}

bool RT_Message_exists(const rt_msg *m, int fid, int *exists)
{
    if (!m || !exists) return false;
    *exists = rt_flist_find(&m->f, fid) != NULL;
    return true;
}

bool RT_Message_empty(const rt_msg *m, int *empty)
{
    if (!m || !empty) return false;
    *empty = m->f.n == 0;
    return true;
}

bool RT_Message_erase(rt_msg *m, int fid)
{
    if (!m) return false;
    rt_flist_erase(&m->f, fid);
    return true;
}

/* Clear drops the fields only; Reset returns the message to the state of a new one. */
bool RT_Message_clear(rt_msg *m)
{
    if (!m) return false;
    rt_flist_clear(&m->f);
    return true;
}

bool RT_Message_reset(rt_msg *m)
{
    if (!m) return false;
    rt_flist_clear(&m->f);
    msg_free_strings(m);
    m->stale = m->err = 0;
    m->flags = 0;
    m->time = rt_filetime_now();
    return true;
}

void RT_Message_to_string(const rt_msg *m, char **str, int *len)
{
    *str = NULL;
    *len = 0;
    if (!m) return;
    char head[1024];
    snprintf(head, sizeof head, "key: %s%s%s%s%s%s%s stale: %d%s%s error: %d%s%s fields: %d",
             m->key ? m->key : "",
             m->flags & MF_RESPONSE ? " response" : "", m->flags & MF_UPDATE ? " update" : "",
             m->flags & MF_COMPLETE ? " complete" : "", m->flags & MF_CLOSED ? " closed" : "",
             m->flags & MF_AGGREGATABLE ? " aggregatable" : "", m->flags & MF_AGGREGATED ? " aggregated" : "",
             m->stale, m->stale_rsn && *m->stale_rsn ? " " : "", m->stale_rsn ? m->stale_rsn : "",
             m->err, m->err_descr && *m->err_descr ? " " : "", m->err_descr ? m->err_descr : "", m->f.n);
    *str = rt_flist_print(head, &m->f, len);
}

/* ---- iterators, one kind for messages and records ---- */

static rt_iter *iter_new(void) { return calloc(1, sizeof(rt_iter)); }

static bool iter_begin(const rt_flist *l, rt_iter *it)
{
    if (!it) return false;
    it->l = l;
    it->idx = 0;
    return true;
}

static bool iter_next(rt_iter *it)
{
    if (!it || !it->l || it->idx >= it->l->n) return false;
    it->idx++;
    return true;
}

static bool iter_get(const rt_iter *it, rt_fidfield *out)
{
    return it && it->l && get_fidfld_by_idx(it->l, it->idx, out);
}

static bool iter_is_end(const rt_iter *it, const rt_flist *l, int *is_end)
{
    if (!it || it->l != l || !is_end) return false;
    *is_end = it->idx >= l->n;
    return true;
}

rt_iter *RT_Message_field_iterator_new(void) { return iter_new(); }
void RT_Message_field_iterator_delete(rt_iter *it) { free(it); }
bool RT_Message_begin(const rt_msg *m, rt_iter *it) { return m && iter_begin(&m->f, it); }
bool RT_Message_field_iterator_next(rt_iter *it) { return iter_next(it); }
bool RT_Message_field_iterator_get_field(const rt_iter *it, rt_fidfield *f) { return iter_get(it, f); }
bool RT_Message_field_iterator_is_end(const rt_iter *it, const rt_msg *m, int *e) { return m && iter_is_end(it, &m->f, e); }

/* ---- records ---- */

rt_rec *RT_Record_new(void) { return calloc(1, sizeof(rt_rec)); }

void RT_Record_delete(rt_rec *r)
{
    if (!r) return;
    rt_flist_clear(&r->f);
    free(r->f.v);
    free(r->key); free(r->perms); free(r->stale_rsn);
    free(r);
}

/* Takes the message's key, stale and permission state and fields (the record's image). */
void rt_record_assign_msg(rt_rec *r, const rt_msg *m)
{
    rt_flist_copy(&r->f, &m->f);
    rt_setstr(&r->key, m->key);
    rt_setstr(&r->perms, m->perms);
    rt_setstr(&r->stale_rsn, m->stale_rsn);
    r->stale = m->stale;
}

rt_rec *RT_Record_new_from_msg(const rt_msg *m)
{
    if (!m) return NULL;
    rt_rec *r = RT_Record_new();
    rt_record_assign_msg(r, m);
    return r;
}

static void copy_str(char **dst, const char *src)
{
    free(*dst);
    *dst = src ? rt_strdup(src) : NULL;
}

/* Makes r a copy of o: its fields, key, stale and permission state. */
void rt_record_assign(rt_rec *r, const rt_rec *o)
{
    rt_flist_copy(&r->f, &o->f);
    copy_str(&r->key, o->key);
    copy_str(&r->perms, o->perms);
    copy_str(&r->stale_rsn, o->stale_rsn);
    r->stale = o->stale;
}

rt_rec *RT_Record_new_copy(const rt_rec *o)
{
    if (!o) return NULL;
    rt_rec *r = RT_Record_new();
    rt_record_assign(r, o);
    return r;
}

void RT_Record_to_string(const rt_rec *r, char **str, int *len)
{
    *str = NULL;
    *len = 0;
    if (!r) return;
    char head[512];
    snprintf(head, sizeof head, "record %s stale: %d fields: %d", r->key ? r->key : "", r->stale, r->f.n);
    *str = rt_flist_print(head, &r->f, len);
}

static bool rec_put(rt_rec *r, int fid, const char *s, int len, int *err)
{
    if (!r || !err) return false;
    if (fid <= 0) *err = RT_INVAL;
    else { rt_flist_set(&r->f, fid, s, len); *err = RT_NOERROR; }
    return true;
}

bool RT_Record_set(rt_rec *r, int fid, const char *v, int len, int *err) { return rec_put(r, fid, v, len, err); }
bool RT_Record_set_field(rt_rec *r, int fid, const rt_field *f, int *err) { return f && rec_put(r, fid, f->s, f->len, err); }
bool RT_Record_set_fidfield(rt_rec *r, const rt_fidfield *f, int *err) { return f && rec_put(r, f->fid, f->f.s, f->f.len, err); }

bool RT_Record_get_key(const rt_rec *r, rt_field *out)
{
    if (!r || !out) return false;
    rt_field_set(out, r->key, r->key ? (int)strlen(r->key) : 0);
    return true;
}

bool RT_Record_get_key_str(const rt_rec *r, int *len, const char **key)
{
    if (!r || !len || !key) return false;
    *key = r->key;
    *len = r->key ? (int)strlen(r->key) : 0;
    return true;
}

bool RT_Record_get(const rt_rec *r, int fid, const char **val, int *len) { return r && get_value(&r->f, fid, val, len); }
bool RT_Record_get_by_idx(const rt_rec *r, int idx, int *fid, const char **val, int *len) { return r && get_by_idx(&r->f, idx, fid, val, len); }
bool RT_Record_get_field(const rt_rec *r, int fid, rt_field *f) { return r && get_fld(&r->f, fid, f); }

bool RT_Record_count(const rt_rec *r, int *count)
{
    if (!r || !count) return false;
    *count = r->f.n;
    return true;
}

bool RT_Record_exists(const rt_rec *r, int fid, int *exists)
{
    if (!r || !exists) return false;
    *exists = rt_flist_find(&r->f, fid) != NULL;
    return true;
}

bool RT_Record_empty(const rt_rec *r, int *empty)
{
    if (!r || !empty) return false;
    *empty = r->f.n == 0;
    return true;
}

bool RT_Record_is_stale(const rt_rec *r, int *stale)
{
    if (!r || !stale) return false;
    *stale = r->stale;
    return true;
}

bool RT_Record_is_permissioned(const rt_rec *r, int *p)
{
    if (!r || !p) return false;
    *p = r->perms && *r->perms;
    return true;
}

static bool rec_str(const char *s, const char **val, int *len)
{
    if (!val || !len) return false;
    *val = s;
    *len = s ? (int)strlen(s) : 0;
    return true;
}

bool RT_Record_get_permissions(const rt_rec *r, const char **v, int *len) { return r && rec_str(r->perms, v, len); }
bool RT_Record_get_stale_reason(const rt_rec *r, const char **v, int *len) { return r && rec_str(r->stale_rsn, v, len); }

rt_iter *RT_Record_field_iterator_new(void) { return iter_new(); }
void RT_Record_field_iterator_delete(rt_iter *it) { free(it); }
bool RT_Record_begin(const rt_rec *r, rt_iter *it) { return r && iter_begin(&r->f, it); }
bool RT_Record_field_iterator_next(rt_iter *it) { return iter_next(it); }
bool RT_Record_field_iterator_get_field(const rt_iter *it, rt_fidfield *f) { return iter_get(it, f); }
bool RT_Record_field_iterator_is_end(const rt_iter *it, const rt_rec *r, int *e) { return r && iter_is_end(it, &r->f, e); }
