/*
 * Stand-in for the native realtime client library "fdsrtc" that the CyveLia.Datafeed wrapper
 * imports as fdsrtc_vc143_win32. The real library cannot be had here; this one is written from
 * the wrapper's DllImport declarations and does the work for real, in memory and over TCP to the
 * feed server stand-in (stubs/FeedServer). It is not the vendor's library.
 *
 * Types follow the wrapper's declarations for the vc143 win32 build: size_t parameters are
 * declared uint (unsigned int), a bool marked MarshalAs(I1) is a one-byte bool, every other bool
 * parameter, out parameter or return is a four-byte int, callbacks are cdecl, strings are ANSI.
 *
 * Field definition text (RT_FieldMap_create, _create_from_data, _append_*): one field a line,
 *     <id> <name> <type>
 * separated by blanks or tabs, type being the number of RTFieldType (2 string, 3 integer,
 * 4 price, 8 date, 9 time, ...). Blank lines and lines starting with '#' are skipped. A later
 * line for an id already defined replaces that definition.
 */
#ifndef FDSRTC_H
#define FDSRTC_H

#include <stdbool.h>
#include <stdint.h>

/* ErrorCode of the wrapper (Defs.cs). */
enum {
    RT_NOERROR = 0, RT_UNKNOWN = -51, RT_NOSERV = -52, RT_NOTFOUND = -53, RT_EXISTS = -56,
    RT_PROTOCOL = -58, RT_INVAL = -59, RT_NOCONN = -61, RT_ACCESS = -64
};

/* LogLevel of the wrapper. */
enum { LOG_ALL, LOG_DEBUG, LOG_INFO, LOG_WARNING, LOG_ERROR, LOG_PANIC, LOG_NONE };

typedef struct { char *s; int len; } rt_field;
typedef struct { int fid; rt_field f; } rt_fidfield;

/* Fields of a message or record, kept in order by fid. */
typedef struct { rt_fidfield *v; int n, cap; } rt_flist;

enum { MF_AGGREGATABLE = 1, MF_AGGREGATED = 2, MF_RESPONSE = 4, MF_COMPLETE = 8, MF_CLOSED = 16,
       MF_UPDATE = 32 };

typedef struct {
    rt_flist f;
    char *key, *perms, *stale_rsn, *err_descr;
    int stale, err;
    unsigned flags;
    uint64_t time; /* FILETIME: 100 ns ticks since 1601 UTC */
} rt_msg;

typedef struct {
    rt_flist f;
    char *key, *perms, *stale_rsn;
    int stale;
} rt_rec;

typedef struct { const rt_flist *l; int idx; } rt_iter;

typedef struct {
    char *service, *key, *options, *auth;
    int snapshot, type, symtype;
} rt_req;

typedef struct { char *key, *counter; } rt_keycounter;

/* util */
char *rt_strdup(const char *s);
char *rt_strndup(const char *s, int len);
void rt_setstr(char **dst, const char *s);
void rt_field_set(rt_field *f, const char *s, int len);
uint64_t rt_filetime_now(void);

/* field lists */
rt_fidfield *rt_flist_find(const rt_flist *l, int fid);
void rt_flist_set(rt_flist *l, int fid, const char *s, int len);
void rt_flist_erase(rt_flist *l, int fid);
void rt_flist_clear(rt_flist *l);
void rt_flist_copy(rt_flist *dst, const rt_flist *src);
char *rt_flist_print(const char *head, const rt_flist *l, int *len_out);

/* messages and records, for the consumer */
rt_msg *RT_Message_new(void);
void RT_Message_delete(rt_msg *m);
rt_rec *RT_Record_new(void);
void RT_Record_delete(rt_rec *r);
void rt_record_assign_msg(rt_rec *r, const rt_msg *m);
void rt_record_assign(rt_rec *r, const rt_rec *o);

/* properties and settings files, for the consumer */
const char *rt_property(const char *name);
int rt_read_settings(const char *path, void (*fn)(void *ctx, const char *name, const char *value), void *ctx);

/* logging */
void rt_log(int severity, const char *file, int line, const char *fmt, ...);

#endif
