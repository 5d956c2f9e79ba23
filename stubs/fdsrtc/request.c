/* Native library stand-in (see fdsrtc.h): requests, RT_Request_*. */
#include <stdio.h>
#include <stdlib.h>
#include <string.h>
#include "fdsrtc.h"

enum { REQ_WATCH = 1, REQ_SNAP = 2, REQ_LOGOUT = 5, SYM_UNKNOWN = 0, SYM_SEDOL = 4 };

rt_req *RT_Request_new_args(const char *service, const char *key, int snapshot, int symtype,
                            const char *options, const char *auth)
{
    rt_req *r = calloc(1, sizeof *r);
    r->service = rt_strdup(service);
    r->key = rt_strdup(key);
    r->options = rt_strdup(options);
    r->auth = rt_strdup(auth);
    r->snapshot = snapshot != 0;
    r->type = snapshot ? REQ_SNAP : REQ_WATCH;
    r->symtype = symtype;
    return r;
}

rt_req *RT_Request_new(const char *service, const char *key)
{
    return RT_Request_new_args(service, key, 0, SYM_UNKNOWN, "", "");
}

rt_req *RT_Request_default_new(void) { return RT_Request_new("", ""); }

rt_req *RT_Request_new_copy(const rt_req *o)
{
    if (!o) return NULL;
    rt_req *r = RT_Request_new_args(o->service, o->key, o->snapshot, o->symtype, o->options, o->auth);
    r->type = o->type;
    return r;
}

void RT_Request_delete(rt_req *r)
{
    if (!r) return;
    free(r->service); free(r->key); free(r->options); free(r->auth);
    free(r);
}

static bool set(rt_req *r, char **dst, const char *v)
{
    if (!r) return false;
    rt_setstr(dst, v);
    return true;
}

bool RT_Request_set_service(rt_req *r, const char *v) { return r && set(r, &r->service, v); }
bool RT_Request_set_key(rt_req *r, const char *v) { return r && set(r, &r->key, v); }
bool RT_Request_set_options(rt_req *r, const char *v) { return r && set(r, &r->options, v); }
bool RT_Request_set_auth(rt_req *r, const char *v) { return r && set(r, &r->auth, v); }

static bool get(const char *s, const char **v, int *len)
{
    if (!v || !len) return false;
    *v = s;
    *len = (int)strlen(s);
    return true;
}

bool RT_Request_get_service(const rt_req *r, const char **v, int *len) { return r && get(r->service, v, len); }
bool RT_Request_get_key(const rt_req *r, const char **v, int *len) { return r && get(r->key, v, len); }
bool RT_Request_get_options(const rt_req *r, const char **v, int *len) { return r && get(r->options, v, len); }
bool RT_Request_get_auth(const rt_req *r, const char **v, int *len) { return r && get(r->auth, v, len); }

/* A snapshot is a Snap request and a Snap request is a snapshot: the two are kept in step. */
bool RT_Request_set_snapshot(rt_req *r, int snapshot)
{
    if (!r) return false;
    r->snapshot = snapshot != 0;
    if (r->type == REQ_WATCH || r->type == REQ_SNAP) r->type = snapshot ? REQ_SNAP : REQ_WATCH;
    return true;
}

bool RT_Request_is_snapshot(const rt_req *r, int *v)
{
    if (!r || !v) return false;
    *v = r->snapshot;
    return true;
}

bool RT_Request_set_type(rt_req *r, int type)
{
    if (!r || type < REQ_WATCH || type > REQ_LOGOUT) return false;
    r->type = type;
    if (type == REQ_WATCH || type == REQ_SNAP) r->snapshot = type == REQ_SNAP;
    return true;
}

bool RT_Request_get_type(const rt_req *r, int *type)
{
    if (!r || !type) return false;
    *type = r->type;
    return true;
}

bool RT_Request_set_symbol_type(rt_req *r, int type)
{
    if (!r || type < SYM_UNKNOWN || type > SYM_SEDOL) return false;
    r->symtype = type;
    return true;
}

bool RT_Request_get_symbol_type(const rt_req *r, int *type)
{
    if (!r || !type) return false;
    *type = r->symtype;
    return true;
}

/* An extended request names its symbols by a symbol type other than the default (Unknown). */
bool RT_Request_is_extended_req(const rt_req *r, int *v)
{
    if (!r || !v) return false;
    *v = r->symtype != SYM_UNKNOWN;
    return true;
}

void RT_Request_to_string(const rt_req *r, char **str, int *len)
{
    static const char *types[] = { "?", "watch", "snap", "cancel", "login", "logout" };
    *str = NULL;
    *len = 0;
    if (!r) return;
    size_t n;
    FILE *fp = open_memstream(str, &n);
    fprintf(fp, "service: %s key: %s type: %s snapshot: %d symbol type: %d options: %s auth: %s",
            r->service, r->key, types[r->type], r->snapshot, r->symtype, r->options,
            *r->auth ? "[excluded]" : "");
    fclose(fp);
    *len = (int)n;
}
