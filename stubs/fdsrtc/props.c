/* Native library stand-in (see fdsrtc.h): process-wide properties, FDF_*_property.
 * A property file is plain text, one "name=value" a line; blank lines and '#' lines are skipped. */
#include <pthread.h>
#include <stdio.h>
#include <stdlib.h>
#include <string.h>
#include "fdsrtc.h"

typedef struct prop { char *name, *value; struct prop *next; } prop;

static pthread_mutex_t prop_mx = PTHREAD_MUTEX_INITIALIZER;
static prop *props;

static void set_locked(const char *name, const char *value)
{
    prop *p = props;
    while (p && strcmp(p->name, name)) p = p->next;
    if (!p) {
        p = calloc(1, sizeof *p);
        p->name = rt_strdup(name);
        p->next = props;
        props = p;
    }
    rt_setstr(&p->value, value);
}

void FDF_set_property(const char *name, const char *value)
{
    if (!name) return;
    pthread_mutex_lock(&prop_mx);
    set_locked(name, value);
    pthread_mutex_unlock(&prop_mx);
}

/* The value stays valid until the property is set again. */
const char *rt_property(const char *name)
{
    pthread_mutex_lock(&prop_mx);
    prop *p = props;
    while (p && strcmp(p->name, name)) p = p->next;
    pthread_mutex_unlock(&prop_mx);
    return p ? p->value : NULL;
}

/* Copies the value, or the default when there is none, into dest (at most 255 bytes). */
unsigned FDF_get_property(const char *name, char *dest, const char *def_val)
{
    const char *v = name ? rt_property(name) : NULL;
    if (!v) v = def_val ? def_val : "";
    unsigned n = (unsigned)strlen(v);
    if (n > 255) n = 255;
    if (dest) memcpy(dest, v, n);
    return dest ? n : 0;
}

/* Calls fn for each "name=value" line of a file; returns RT_NOTFOUND when it cannot be read. */
int rt_read_settings(const char *path, void (*fn)(void *ctx, const char *name, const char *value), void *ctx)
{
    FILE *fp = path && *path ? fopen(path, "r") : NULL;
    if (!fp) return RT_NOTFOUND;
    char line[4096];
    while (fgets(line, sizeof line, fp)) {
        line[strcspn(line, "\r\n")] = 0;
        char *s = line + strspn(line, " \t"), *eq = strchr(s, '=');
        if (!*s || *s == '#' || !eq) continue;
        char *e = eq;
        while (e > s && (e[-1] == ' ' || e[-1] == '\t')) e--;
        *e = 0;
        fn(ctx, s, eq + 1 + strspn(eq + 1, " \t"));
    }
    fclose(fp);
    return RT_NOERROR;
}

static void load_one(void *ctx, const char *name, const char *value)
{
    (void)ctx;
    set_locked(name, value);
}

int FDF_load_property(const char *uri, int append)
{
    FILE *fp = uri && *uri ? fopen(uri, "r") : NULL;
    if (!fp) return RT_NOTFOUND;
    fclose(fp);
    pthread_mutex_lock(&prop_mx);
    while (!append && props) {
        prop *p = props;
        props = p->next;
        free(p->name); free(p->value); free(p);
    }
    int rc = rt_read_settings(uri, load_one, NULL);
    pthread_mutex_unlock(&prop_mx);
    return rc;
}
