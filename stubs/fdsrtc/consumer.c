/* Native library stand-in (see fdsrtc.h): the consumer, RT_Consumer_*, and OptGreeksFeature_*.
 *
 * A consumer talks to the feed server stand-in (stubs/FeedServer) over TCP in plain text lines,
 * fields separated by tabs:
 *   client: LOGIN user pwd token key counter label   server: OK service...  | ERROR code text
 *   client: WATCH|SNAP tag service symbol            server: IMAGE tag service symbol fid=value...
 *   client: CANCEL tag                               server: UPDATE tag service symbol fid=value...
 *                                                    server: ERROR tag code text
 *   client: PASSCODE user serial app device          server: OK | ERROR code text
 *   client: KEYCOUNTER user serial passcode          server: KEYCOUNTER key counter | ERROR code text
 * A reader thread queues what arrives; callbacks run only from dispatch (or from the thread that
 * stands in for the Windows dispatch window), under the consumer's recursive user lock.
 * Settings file of RT_Consumer_new (a file, or a folder holding EDF.cfg): "name=value" lines;
 * "connection" gives the connection string, "workstation_host" the workstation's host:port.
 */
#include <arpa/inet.h>
#include <errno.h>
#include <netdb.h>
#include <poll.h>
#include <pthread.h>
#include <pwd.h>
#include <stdarg.h>
#include <stdio.h>
#include <stdlib.h>
#include <string.h>
#include <sys/socket.h>
#include <sys/stat.h>
#include <time.h>
#include <unistd.h>
#include "fdsrtc.h"

#define LOG(sev, ...) rt_log(sev, "consumer.c", __LINE__, __VA_ARGS__)

typedef void (*ctrl_fn)(int is_connected, rt_msg *msg, void *closure);
typedef void (*notify_fn)(void *closure);
typedef void (*msg_fn)(int tag, rt_msg *msg, rt_rec *rec, void *closure);

typedef struct sub {
    int tag, snapshot, done, sent, has_rec;
    char *service, *symbol;
    msg_fn cb;
    void *closure;
    rt_rec *rec;
    struct sub *next;
} sub;

typedef struct item {
    int tag, ctrl, connected;
    rt_msg *msg;
    double at;
    struct item *next;
} item;

typedef struct {
    pthread_mutex_t mx, user;
    pthread_cond_t cv;
    /* connection info */
    char *conninfo, *host, *user_name, *pwd, *token, *key, *counter, *device_id, *path;
    int port;
    char *app_id, *otp_device, *label, *ws_host, *proxy_host, *proxy_user, *proxy_pwd;
    int proxy_port;
    /* connection */
    int fd, connected, closing, reader_on, async_on;
    char rbuf[65536];
    int rlen;
    pthread_t reader, async_thr;
    char *connected_host, **services;
    int nservices;
    /* subscriptions: live ones, and cancelled ones kept until delete (a callback may hold their record) */
    sub *subs, *dead;
    int next_tag;
    /* queue and statistics */
    item *qh, *qt;
    unsigned qsize, hwm, cb_warn;
    uint64_t dispatched, cb_count, bytes_read;
    double wait_total, cb_total;
    /* callbacks and features */
    ctrl_fn ctrl;
    void *ctrl_closure, *notify_closure;
    notify_fn notify, tcreate, tdestroy;
    int send_unchanged, level2, optgreeks;
    int window_on;
    pthread_t window;
} consumer;

static double now_s(void)
{
    struct timespec ts;
    clock_gettime(CLOCK_MONOTONIC, &ts);
    return ts.tv_sec + ts.tv_nsec / 1e9;
}

/* ---- lines over a socket ---- */

static int send_line(int fd, const char *fmt, ...)
{
    char buf[4096];
    va_list ap;
    va_start(ap, fmt);
    int n = vsnprintf(buf, sizeof buf - 1, fmt, ap);
    va_end(ap);
    if (n < 0 || n > (int)sizeof buf - 2) n = sizeof buf - 2;
    buf[n++] = '\n';
    for (int off = 0; off < n;) {
        ssize_t w = send(fd, buf + off, n - off, MSG_NOSIGNAL);
        if (w <= 0) return -1;
        off += (int)w;
    }
    return 0;
}

/* Reads one line into line (without its newline); 1 read, 0 end of stream or timeout. */
static int read_line(consumer *c, int fd, char *buf, int *len, char *line, int size, int timeout_ms)
{
    for (;;) {
        char *nl = memchr(buf, '\n', *len);
        if (nl) {
            int n = (int)(nl - buf);
            snprintf(line, size, "%.*s", n, buf);
            if (n && line[n - 1] == '\r') line[n - 1] = 0;
            memmove(buf, nl + 1, *len - n - 1);
            *len -= n + 1;
            return 1;
        }
        if (*len == (int)sizeof c->rbuf) return 0;
        struct pollfd p = { fd, POLLIN, 0 };
        if (timeout_ms >= 0 && poll(&p, 1, timeout_ms) <= 0) return 0;
        ssize_t r = recv(fd, buf + *len, sizeof c->rbuf - *len, 0);
        if (r <= 0) return 0;
        *len += (int)r;
        pthread_mutex_lock(&c->mx);
        c->bytes_read += r;
        pthread_mutex_unlock(&c->mx);
    }
}

/* Splits a line at tabs, in place. */
static int split(char *line, char **parts, int max)
{
    int n = 0;
    while (line && n < max) parts[n++] = strsep(&line, "\t");
    return n;
}

static int parse_hostport(const char *s, char **host, int *port)
{
    if (!s || !*s) return RT_INVAL;
    if (!strncmp(s, "http://", 7)) s += 7;
    const char *colon = strrchr(s, ':');
    char *end;
    long p = colon ? strtol(colon + 1, &end, 10) : -1;
    if (!colon || colon == s || colon[1] == 0 || *end || p <= 0 || p > 65535) return RT_INVAL;
    free(*host);
    *host = rt_strndup(s, (int)(colon - s));
    *port = (int)p;
    return RT_NOERROR;
}

static const char b64[] = "ABCDEFGHIJKLMNOPQRSTUVWXYZabcdefghijklmnopqrstuvwxyz0123456789+/";

static void base64(const char *in, char *out)
{
    size_t n = strlen(in);
    const unsigned char *s = (const unsigned char *)in;
    for (size_t i = 0; i < n; i += 3) {
        unsigned v = s[i] << 16 | (i + 1 < n ? s[i + 1] << 8 : 0) | (i + 2 < n ? s[i + 2] : 0);
        *out++ = b64[v >> 18 & 63];
        *out++ = b64[v >> 12 & 63];
        *out++ = i + 1 < n ? b64[v >> 6 & 63] : '=';
        *out++ = i + 2 < n ? b64[v & 63] : '=';
    }
    *out = 0;
}

/* Opens a TCP connection to host:port, through the HTTP proxy (CONNECT) when one is set. */
static int net_connect(consumer *c, const char *host, int port, int *fd_out)
{
    const char *to = c->proxy_host ? c->proxy_host : host;
    int to_port = c->proxy_host ? c->proxy_port : port;
    char ports[16];
    struct addrinfo hints = { 0 }, *ai;
    hints.ai_socktype = SOCK_STREAM;
    snprintf(ports, sizeof ports, "%d", to_port);
    if (getaddrinfo(to, ports, &hints, &ai)) return RT_NOCONN;
    int fd = socket(ai->ai_family, SOCK_STREAM, 0);
    int ok = fd >= 0 && connect(fd, ai->ai_addr, ai->ai_addrlen) == 0;
    freeaddrinfo(ai);
    if (!ok) {
        LOG(LOG_ERROR, "cannot connect to %s:%d: %s", to, to_port, strerror(errno));
        if (fd >= 0) close(fd);
        return RT_NOCONN;
    }
    if (c->proxy_host) {
        char auth[1024] = "", cred[512], enc[700], line[1024];
        int status = 0;
        if (c->proxy_user && *c->proxy_user) {
            snprintf(cred, sizeof cred, "%s:%s", c->proxy_user, c->proxy_pwd ? c->proxy_pwd : "");
            base64(cred, enc);
            snprintf(auth, sizeof auth, "\r\nProxy-Authorization: Basic %s", enc);
        }
        send_line(fd, "CONNECT %s:%d HTTP/1.1\r\nHost: %s:%d%s\r\n\r", host, port, host, port, auth);
        /* the status line, then headers up to the blank line; nothing past it is read */
        for (int first = 1;; first = 0) {
            char ch;
            int n = 0;
            while (n < (int)sizeof line - 1 && recv(fd, &ch, 1, 0) == 1 && ch != '\n') line[n++] = ch;
            line[n] = 0;
            if (n && line[n - 1] == '\r') line[--n] = 0;
            if (first && sscanf(line, "HTTP/%*s %d", &status) != 1) break;
            if (!n) break;
        }
        if (status != 200) {
            LOG(LOG_ERROR, "proxy %s:%d refused CONNECT %s:%d (status %d)", to, to_port, host, port, status);
            close(fd);
            return RT_NOCONN;
        }
    }
    *fd_out = fd;
    return RT_NOERROR;
}

/* ---- the queue ---- */

static void post(consumer *c, int tag, int ctrl, int connected, rt_msg *m)
{
    item *it = calloc(1, sizeof *it);
    *it = (item){ tag, ctrl, connected, m, now_s(), NULL };
    pthread_mutex_lock(&c->mx);
    if (c->qt) c->qt->next = it; else c->qh = it;
    c->qt = it;
    c->qsize++;
    if (c->hwm && c->qsize == c->hwm + 1) LOG(LOG_WARNING, "message queue passed its high water mark of %u", c->hwm);
    notify_fn notify = c->notify;
    void *closure = c->notify_closure;
    pthread_cond_broadcast(&c->cv);
    pthread_mutex_unlock(&c->mx);
    if (notify) notify(closure);
}

static void post_ctrl(consumer *c, int connected, int err, const char *descr)
{
    rt_msg *m = RT_Message_new();
    m->key = rt_strdup(c->connected_host ? c->connected_host : c->host);
    if (err) { m->err = err; m->err_descr = rt_strdup(descr); }
    post(c, 0, 1, connected, m);
}

static void free_item(item *it)
{
    RT_Message_delete(it->msg);
    free(it);
}

/* Drops queued messages of one tag, or of every subscription when tag is 0 (mx held). */
static void drop_queued(consumer *c, int tag)
{
    item **pp = &c->qh, *last = NULL;
    while (*pp) {
        item *it = *pp;
        if (!it->ctrl && (tag == 0 || it->tag == tag)) {
            *pp = it->next;
            c->qsize--;
            free_item(it);
        } else {
            last = it;
            pp = &it->next;
        }
    }
    c->qt = last;
}

/* ---- subscriptions ---- */

static sub *find_sub(consumer *c, int tag)
{
    for (sub *s = c->subs; s; s = s->next)
        if (s->tag == tag) return s;
    return NULL;
}

static void send_request(consumer *c, sub *s)
{
    if (c->connected && !s->done && !s->sent) {
        send_line(c->fd, "%s\t%d\t%s\t%s", s->snapshot ? "SNAP" : "WATCH", s->tag, s->service, s->symbol);
        s->sent = 1;
    }
}

static void bury(consumer *c, sub **pp)
{
    sub *s = *pp;
    *pp = s->next;
    s->next = c->dead;
    c->dead = s;
}

static void free_subs(sub *s)
{
    while (s) {
        sub *n = s->next;
        free(s->service); free(s->symbol);
        RT_Record_delete(s->rec);
        free(s);
        s = n;
    }
}

/* ---- reader ---- */

static rt_msg *fields_msg(char **parts, int n, const char *symbol)
{
    rt_msg *m = RT_Message_new();
    m->key = rt_strdup(symbol);
    for (int i = 0; i < n; i++) {
        char *eq = strchr(parts[i], '=');
        if (eq && atoi(parts[i]) > 0) rt_flist_set(&m->f, atoi(parts[i]), eq + 1, (int)strlen(eq + 1));
    }
    return m;
}

static void *reader_main(void *arg)
{
    consumer *c = arg;
    char line[65536], *parts[512];
    if (c->tcreate) c->tcreate(c->notify_closure);
    while (read_line(c, c->fd, c->rbuf, &c->rlen, line, sizeof line, -1)) {
        int n = split(line, parts, 512);
        if (n < 3) continue;
        int tag = atoi(parts[1]), image = !strcmp(parts[0], "IMAGE");
        pthread_mutex_lock(&c->mx);
        sub *s = find_sub(c, tag);
        int snapshot = s && s->snapshot;
        if (s && (snapshot || !strcmp(parts[0], "ERROR"))) s->done = 1;
        pthread_mutex_unlock(&c->mx);
        if (!s) continue;
        rt_msg *m;
        if (!strcmp(parts[0], "ERROR")) {
            m = RT_Message_new();
            m->key = rt_strdup(s->symbol);
            m->err = atoi(parts[2]);
            m->err_descr = rt_strdup(n > 3 ? parts[3] : "");
            m->flags = MF_RESPONSE | MF_CLOSED;
        } else if (n >= 4 && (image || !strcmp(parts[0], "UPDATE"))) {
            m = fields_msg(parts + 4, n - 4, parts[3]);
            m->flags = image ? MF_RESPONSE | MF_COMPLETE | (snapshot ? MF_CLOSED : 0) : MF_UPDATE;
        } else continue;
        post(c, tag, 0, 0, m);
    }
    pthread_mutex_lock(&c->mx);
    int lost = !c->closing && c->connected;
    c->connected = 0;
    pthread_mutex_unlock(&c->mx);
    if (lost) post_ctrl(c, 0, RT_NOCONN, "connection closed by the server");
    if (c->tdestroy) c->tdestroy(c->notify_closure);
    return NULL;
}

/* Ends the connection and waits for the reader; returns whether it was connected. */
static int stop_connection(consumer *c)
{
    pthread_mutex_lock(&c->mx);
    int was = c->connected;
    c->closing = 1;
    c->connected = 0;
    if (c->fd >= 0) shutdown(c->fd, SHUT_RDWR);
    int joined = c->reader_on;
    c->reader_on = 0;
    pthread_mutex_unlock(&c->mx);
    if (joined) pthread_join(c->reader, NULL);
    pthread_mutex_lock(&c->mx);
    if (c->fd >= 0) close(c->fd);
    c->fd = -1;
    c->closing = 0;
    free(c->connected_host);
    c->connected_host = NULL;
    pthread_mutex_unlock(&c->mx);
    return was;
}

/* ---- login ---- */

typedef struct { consumer *c; char *host, *user, *pwd, *token, *key, *counter; int port; } login_args;

static login_args *login_from_info(consumer *c)
{
    login_args *a = calloc(1, sizeof *a);
    *a = (login_args){ c, rt_strdup(c->host), rt_strdup(c->user_name), rt_strdup(c->pwd), rt_strdup(c->token),
                       rt_strdup(c->key), rt_strdup(c->counter), c->port };
    return a;
}

static void free_login(login_args *a)
{
    free(a->host); free(a->user); free(a->pwd); free(a->token); free(a->key); free(a->counter);
    free(a);
}

/* Connects and logs in; on success starts the reader, sends the registered requests and queues
 * the connected control message. descr receives the server's refusal. */
static int do_login(login_args *a, char *descr, int size)
{
    consumer *c = a->c;
    int fd, rc;
    char line[65536], *parts[256];
    *descr = 0;
    if (!a->host || !*a->host || a->port <= 0) { snprintf(descr, size, "no host:port to connect to"); return RT_INVAL; }
    if ((rc = net_connect(c, a->host, a->port, &fd)) != RT_NOERROR) {
        snprintf(descr, size, "cannot connect to %s:%d", a->host, a->port);
        return rc;
    }
    c->rlen = 0;
    send_line(fd, "LOGIN\t%s\t%s\t%s\t%s\t%s\t%s", a->user, a->pwd, a->token, a->key, a->counter,
              c->label ? c->label : "");
    if (!read_line(c, fd, c->rbuf, &c->rlen, line, sizeof line, 10000)) {
        close(fd);
        snprintf(descr, size, "no answer to the login");
        return RT_PROTOCOL;
    }
    int n = split(line, parts, 256);
    if (strcmp(parts[0], "OK")) {
        close(fd);
        snprintf(descr, size, "%s", n > 2 ? parts[2] : "login refused");
        return n > 1 ? atoi(parts[1]) : RT_PROTOCOL;
    }
    pthread_mutex_lock(&c->mx);
    for (int i = 0; i < c->nservices; i++) free(c->services[i]);
    c->nservices = n - 1;
    c->services = realloc(c->services, (n ? n : 1) * sizeof *c->services);
    for (int i = 1; i < n; i++) c->services[i - 1] = rt_strdup(parts[i]);
    c->fd = fd;
    c->connected = 1;
    snprintf(line, sizeof line, "%s:%d", a->host, a->port);
    rt_setstr(&c->connected_host, line);
    for (sub *s = c->subs; s; s = s->next) send_request(c, s);
    c->reader_on = 1;
    pthread_create(&c->reader, NULL, reader_main, c);
    pthread_mutex_unlock(&c->mx);
    post_ctrl(c, 1, 0, NULL);
    return RT_NOERROR;
}

static void *async_main(void *arg)
{
    login_args *a = arg;
    char descr[512];
    int rc = do_login(a, descr, sizeof descr);
    if (rc != RT_NOERROR) post_ctrl(a->c, 0, rc, descr);
    free_login(a);
    return NULL;
}

static int start_login(consumer *c, login_args *a, int async)
{
    char descr[512];
    if (c->connected) { free_login(a); return RT_EXISTS; }
    stop_connection(c);
    if (c->async_on) pthread_join(c->async_thr, NULL);
    c->async_on = 0;
    if (async) {
        c->async_on = 1;
        pthread_create(&c->async_thr, NULL, async_main, a);
        return RT_NOERROR;
    }
    int rc = do_login(a, descr, sizeof descr);
    if (rc != RT_NOERROR) LOG(LOG_ERROR, "connect failed (%d): %s", rc, descr);
    free_login(a);
    return rc;
}

/* ---- lifetime ---- */

static void apply_setting(void *ctx, const char *name, const char *value);
void RT_Consumer_delete(consumer *c);

consumer *RT_Consumer_default_new(void)
{
    consumer *c = calloc(1, sizeof *c);
    pthread_mutexattr_t at;
    pthread_mutexattr_init(&at);
    pthread_mutexattr_settype(&at, PTHREAD_MUTEX_RECURSIVE);
    pthread_mutex_init(&c->user, &at);
    pthread_mutex_init(&c->mx, NULL);
    pthread_cond_init(&c->cv, NULL);
    c->fd = -1;
    c->send_unchanged = 1;
    c->cb_warn = 1;
    return c;
}

consumer *RT_Consumer_new(const char *config_path)
{
    char path[4096];
    struct stat st;
    consumer *c = RT_Consumer_default_new();
    if (!config_path || !*config_path) return c;
    snprintf(path, sizeof path, stat(config_path, &st) == 0 && S_ISDIR(st.st_mode) ? "%s/EDF.cfg" : "%s", config_path);
    if (rt_read_settings(path, apply_setting, c) != RT_NOERROR) {
        LOG(LOG_ERROR, "cannot read the consumer settings %s", path);
        RT_Consumer_delete(c);
        return NULL;
    }
    return c;
}

static consumer *default_consumer;

static void make_default(void) { default_consumer = RT_Consumer_default_new(); }

consumer *RT_Consumer_get_default(void)
{
    static pthread_once_t once = PTHREAD_ONCE_INIT;
    pthread_once(&once, make_default);
    return default_consumer;
}

void RT_Consumer_destroy_window(consumer *c);
bool RT_Consumer_clear_queue(consumer *c);

void RT_Consumer_delete(consumer *c)
{
    if (!c || c == RT_Consumer_get_default()) return;
    RT_Consumer_destroy_window(c);
    if (c->async_on) pthread_join(c->async_thr, NULL);
    stop_connection(c);
    RT_Consumer_clear_queue(c);
    free_subs(c->subs);
    free_subs(c->dead);
    for (int i = 0; i < c->nservices; i++) free(c->services[i]);
    free(c->services);
    char **strs[] = { &c->conninfo, &c->host, &c->user_name, &c->pwd, &c->token, &c->key, &c->counter,
                      &c->device_id, &c->path, &c->app_id, &c->otp_device, &c->label, &c->ws_host,
                      &c->proxy_host, &c->proxy_user, &c->proxy_pwd };
    for (size_t i = 0; i < sizeof strs / sizeof *strs; i++) free(*strs[i]);
    free(c);
}

bool RT_Consumer_set_fdsrt_wrapper_label(consumer *c, const char *label)
{
    if (!c) return false;
    rt_setstr(&c->label, label);
    return true;
}

/* ---- connection info ---- */

static void set_info(consumer *c, const char *conninfo, const char *host, int port, const char *user,
                     const char *pwd, const char *token, const char *key, const char *counter)
{
    rt_setstr(&c->conninfo, conninfo);
    rt_setstr(&c->host, host);
    c->port = port;
    rt_setstr(&c->user_name, user);
    rt_setstr(&c->pwd, pwd);
    rt_setstr(&c->token, token);
    rt_setstr(&c->key, key);
    rt_setstr(&c->counter, counter);
}

/* "[user][:pwd][@host][:port]" */
static int set_conn_str(consumer *c, const char *s)
{
    char *user = NULL, *pwd = NULL, *host = NULL;
    int port = 0, rc = RT_NOERROR;
    const char *at = strrchr(s, '@');
    char *cred = at ? rt_strndup(s, (int)(at - s)) : rt_strdup(s);
    char *colon = strchr(cred, ':');
    if (colon) { *colon = 0; pwd = colon + 1; }
    user = cred;
    if (at) {
        const char *hp = at + 1, *pc = strrchr(hp, ':');
        if (pc) rc = parse_hostport(hp, &host, &port);
        else host = rt_strdup(hp);
    }
    if (rc == RT_NOERROR) set_info(c, s, host, port, user, pwd, "", "", "");
    free(cred);
    free(host);
    return rc;
}

static void apply_setting(void *ctx, const char *name, const char *value)
{
    consumer *c = ctx;
    if (!strcmp(name, "connection")) set_conn_str(c, value);
    else if (!strcmp(name, "workstation_host")) rt_setstr(&c->ws_host, value);
}

bool RT_Consumer_set_connection_info_str(consumer *c, const char *s, int *err)
{
    if (!c || !err) return false;
    *err = set_conn_str(c, s ? s : "");
    return true;
}

static int set_host_form(consumer *c, const char *host_port, const char *user, const char *pwd,
                         const char *token, const char *key, const char *counter)
{
    char *host = NULL, info[1024];
    int port, rc = parse_hostport(host_port, &host, &port);
    if (rc != RT_NOERROR) return rc;
    snprintf(info, sizeof info, "%s%s%s@%s", user ? user : "", pwd && *pwd ? ":" : "", pwd ? pwd : "", host_port);
    set_info(c, info, host, port, user, pwd, token, key, counter);
    free(host);
    return RT_NOERROR;
}

bool RT_Consumer_set_connection_info_oauth(consumer *c, const char *host_port, const char *token, int *err)
{
    if (!c || !err) return false;
    *err = set_host_form(c, host_port, "", "", token, "", "");
    return true;
}

bool RT_Consumer_set_connection_info_password(consumer *c, const char *host_port, const char *user,
                                              const char *pwd, int *err)
{
    if (!c || !err) return false;
    *err = set_host_form(c, host_port, user, pwd, "", "", "");
    return true;
}

bool RT_Consumer_set_connection_info_all_args(consumer *c, const char *host_port, const char *user,
                                              const char *device_id, const char *key, const char *counter,
                                              const char *path, int force_input, int machine_account, int *err)
{
    (void)force_input; (void)machine_account;
    if (!c || !err) return false;
    *err = set_host_form(c, host_port, user, "", "", key, counter);
    if (*err == RT_NOERROR) {
        rt_setstr(&c->device_id, device_id);
        rt_setstr(&c->path, path);
    }
    return true;
}

bool RT_Consumer_get_connection_info(consumer *c, unsigned *size, const char **value)
{
    if (!c || !size || !value) return false;
    *value = c->conninfo;
    *size = c->conninfo ? (unsigned)strlen(c->conninfo) : 0;
    return true;
}

bool RT_Consumer_set_otp_app_id(consumer *c, const char *app_id, int *err)
{
    if (!c || !err) return false;
    rt_setstr(&c->app_id, app_id);
    *err = RT_NOERROR;
    return true;
}

bool RT_Consumer_set_otp_device_id(consumer *c, const char *device_id, int *err)
{
    if (!c || !err) return false;
    rt_setstr(&c->otp_device, device_id);
    *err = RT_NOERROR;
    return true;
}

/* ---- sign-in: a short unauthenticated exchange with the server at the consumer's host:port ---- */

static int exchange(consumer *c, char *answer, int size, char **parts, int *n, const char *fmt, ...)
{
    char line[2048];
    int fd, len = 0, rc;
    char *buf = malloc(sizeof c->rbuf);
    va_list ap;
    va_start(ap, fmt);
    vsnprintf(line, sizeof line, fmt, ap);
    va_end(ap);
    if (!c->host || !*c->host || c->port <= 0) rc = RT_INVAL;
    else if ((rc = net_connect(c, c->host, c->port, &fd)) == RT_NOERROR) {
        send_line(fd, "%s", line);
        rc = read_line(c, fd, buf, &len, answer, size, 10000) ? RT_NOERROR : RT_PROTOCOL;
        close(fd);
    }
    free(buf);
    if (rc != RT_NOERROR) return rc;
    *n = split(answer, parts, 8);
    return strcmp(parts[0], "ERROR") ? RT_NOERROR : *n > 1 ? atoi(parts[1]) : RT_PROTOCOL;
}

bool RT_Consumer_request_passcode(consumer *c, const char *user, const char *serial, int *err)
{
    char answer[1024], *parts[8];
    int n;
    if (!c || !err) return false;
    *err = exchange(c, answer, sizeof answer, parts, &n, "PASSCODE\t%s\t%s\t%s\t%s", user, serial,
                    c->app_id ? c->app_id : "", c->otp_device ? c->otp_device : "");
    return true;
}

bool RT_Consumer_get_key_and_counter(consumer *c, const char *user, const char *serial, const char *passcode,
                                     rt_keycounter *kc, int *err)
{
    char answer[1024], *parts[8];
    int n;
    if (!c || !kc || !err) return false;
    *err = exchange(c, answer, sizeof answer, parts, &n, "KEYCOUNTER\t%s\t%s\t%s", user, serial, passcode);
    if (*err == RT_NOERROR && n >= 3) {
        rt_setstr(&kc->key, parts[1]);
        rt_setstr(&kc->counter, parts[2]);
    } else if (*err == RT_NOERROR) *err = RT_PROTOCOL;
    return true;
}

/* ---- connect and disconnect ---- */

bool RT_Consumer_connect(consumer *c, int *err)
{
    if (!c || !err) return false;
    *err = start_login(c, login_from_info(c), 0);
    return true;
}

bool RT_Consumer_connect_async(consumer *c, int *err)
{
    if (!c || !err) return false;
    *err = start_login(c, login_from_info(c), 1);
    return true;
}

bool RT_Consumer_connect_version(consumer *c, int async, const char *version, const char *platform, int *err)
{
    if (!c || !err) return false;
    char label[1024];
    snprintf(label, sizeof label, "%s%s%s%s%s", c->label ? c->label : "", version && *version ? " version " : "",
             version ? version : "", platform && *platform ? " platform " : "", platform ? platform : "");
    rt_setstr(&c->label, label);
    *err = start_login(c, login_from_info(c), async);
    return true;
}

/* The workstation is not rebuilt: its address is the consumer's "workstation_host" setting or the
 * property of that name, and the user is the one given or the process's login name. */
static int workstation(consumer *c, const char *user, int async)
{
    const char *ws = c->ws_host ? c->ws_host : rt_property("workstation_host");
    login_args *a = calloc(1, sizeof *a);
    a->c = c;
    if (parse_hostport(ws, &a->host, &a->port) != RT_NOERROR) {
        LOG(LOG_ERROR, "no workstation address: set the property workstation_host to host:port");
        free_login(a);
        return RT_NOCONN;
    }
    struct passwd *pw = getpwuid(getuid());
    a->user = rt_strdup(user && *user ? user : pw ? pw->pw_name : "");
    a->pwd = rt_strdup(""); a->token = rt_strdup(""); a->key = rt_strdup(""); a->counter = rt_strdup("");
    return start_login(c, a, async);
}

bool RT_Consumer_workstation_connect(consumer *c, int *err) { return c && err && ((*err = workstation(c, NULL, 0)), true); }
bool RT_Consumer_workstation_connect_async(consumer *c, int *err) { return c && err && ((*err = workstation(c, NULL, 1)), true); }
bool RT_Consumer_workstation_connect_username(consumer *c, const char *u, int *err) { return c && err && ((*err = workstation(c, u, 0)), true); }
bool RT_Consumer_workstation_connect_async_username(consumer *c, const char *u, int *err) { return c && err && ((*err = workstation(c, u, 1)), true); }

static int disconnect(consumer *c, int keep)
{
    if (c->async_on) pthread_join(c->async_thr, NULL);
    c->async_on = 0;
    int was = stop_connection(c);
    pthread_mutex_lock(&c->mx);
    if (keep) {
        for (sub *s = c->subs; s; s = s->next) s->sent = 0;
    } else {
        drop_queued(c, 0);
        while (c->subs) bury(c, &c->subs);
    }
    pthread_mutex_unlock(&c->mx);
    if (was) post_ctrl(c, 0, 0, NULL);
    return RT_NOERROR;
}

bool RT_Consumer_disconnect(consumer *c, int *err) { return c && err && ((*err = disconnect(c, 0)), true); }
bool RT_Consumer_disconnect_keep_registration(consumer *c, int *err) { return c && err && ((*err = disconnect(c, 1)), true); }

bool RT_Consumer_is_connected(consumer *c, int *connected)
{
    if (!c || !connected) return false;
    *connected = c->connected;
    return true;
}

bool RT_Consumer_get_connected_host(consumer *c, const char **host)
{
    if (!c || !host) return false;
    *host = c->connected ? c->connected_host : NULL;
    return true;
}

/* ---- callbacks ---- */

bool RT_Consumer_set_connection_ctrl_cb(consumer *c, ctrl_fn cb, void *closure, void **old_closure)
{
    if (!c || !old_closure) return false;
    pthread_mutex_lock(&c->user);
    *old_closure = c->ctrl_closure;
    c->ctrl = cb;
    c->ctrl_closure = closure;
    pthread_mutex_unlock(&c->user);
    return true;
}

bool RT_Consumer_set_notify_function(consumer *c, notify_fn fn, void *closure, notify_fn *old_fn)
{
    if (!c || !old_fn) return false;
    pthread_mutex_lock(&c->mx);
    *old_fn = c->notify;
    c->notify = fn;
    c->notify_closure = closure;
    pthread_mutex_unlock(&c->mx);
    return true;
}

bool RT_Consumer_set_notify_functions(consumer *c, notify_fn fn, void *closure, notify_fn create, notify_fn destroy,
                                      void **old_closure, notify_fn *old_fn)
{
    if (!c || !old_closure) return false;
    *old_closure = c->notify_closure;
    pthread_mutex_lock(&c->mx);
    c->tcreate = create;
    c->tdestroy = destroy;
    pthread_mutex_unlock(&c->mx);
    return RT_Consumer_set_notify_function(c, fn, closure, old_fn);
}

/* ---- dispatch ---- */

static void deliver(consumer *c, item *it)
{
    pthread_mutex_lock(&c->user);
    double t0 = now_s();
    if (it->ctrl) {
        if (c->ctrl) c->ctrl(it->connected, it->msg, c->ctrl_closure);
    } else {
        pthread_mutex_lock(&c->mx);
        sub *s = find_sub(c, it->tag);
        msg_fn cb = s ? s->cb : NULL;
        void *closure = s ? s->closure : NULL;
        rt_msg *m = it->msg;
        if (s && (m->flags & MF_UPDATE) && !c->send_unchanged)
            for (int i = m->f.n - 1; i >= 0; i--) {
                rt_fidfield *old = rt_flist_find(&s->rec->f, m->f.v[i].fid);
                if (old && old->f.len == m->f.v[i].f.len && !memcmp(old->f.s, m->f.v[i].f.s, old->f.len))
                    rt_flist_erase(&m->f, m->f.v[i].fid);
            }
        if (s && (m->flags & MF_RESPONSE) && !m->err) { rt_record_assign_msg(s->rec, m); s->has_rec = 1; }
        else if (s && (m->flags & MF_UPDATE))
            for (int i = 0; i < m->f.n; i++) rt_flist_set(&s->rec->f, m->f.v[i].fid, m->f.v[i].f.s, m->f.v[i].f.len);
        rt_rec *rec = s ? s->rec : NULL;
        pthread_mutex_unlock(&c->mx);
        if (cb) cb(it->tag, m, rec, closure);
    }
    double dt = now_s() - t0;
    pthread_mutex_lock(&c->mx);
    c->dispatched++;
    c->wait_total += t0 - it->at;
    if (!it->ctrl) { c->cb_count++; c->cb_total += dt; }
    unsigned warn = c->cb_warn;
    pthread_mutex_unlock(&c->mx);
    if (warn && dt > warn) LOG(LOG_WARNING, "callback for tag %d took %.3f s, over the %u s threshold", it->tag, dt, warn);
    pthread_mutex_unlock(&c->user);
    free_item(it);
}

/* Dispatches until the queue is empty, or, with a wait, until the wait has passed. */
static void dispatch(consumer *c, int wait_ms)
{
    double until = now_s() + wait_ms / 1000.0;
    for (;;) {
        pthread_mutex_lock(&c->mx);
        while (!c->qh && wait_ms > 0) {
            double left = until - now_s();
            if (left <= 0) break;
            struct timespec ts;
            clock_gettime(CLOCK_REALTIME, &ts);
            long ns = ts.tv_nsec + (long)((left - (long)left) * 1e9);
            ts.tv_sec += (long)left + ns / 1000000000;
            ts.tv_nsec = ns % 1000000000;
            pthread_cond_timedwait(&c->cv, &c->mx, &ts);
        }
        item *it = c->qh;
        if (it) {
            c->qh = it->next;
            if (!c->qh) c->qt = NULL;
            c->qsize--;
        }
        pthread_mutex_unlock(&c->mx);
        if (!it) return;
        deliver(c, it);
    }
}

bool RT_Consumer_dispatch(consumer *c, int *err)
{
    if (!c || !err) return false;
    dispatch(c, 0);
    *err = RT_NOERROR;
    return true;
}

bool RT_Consumer_dispatch_with_timeout(consumer *c, int max_wait_ms, int *err)
{
    if (!c || !err) return false;
    dispatch(c, max_wait_ms);
    *err = RT_NOERROR;
    return true;
}

/* There is no Windows message loop here: the dispatch window is stood in for by a thread that
 * dispatches each message as it is queued, until the window is destroyed. */
static void *window_main(void *arg)
{
    consumer *c = arg;
    pthread_mutex_lock(&c->mx);
    while (c->window_on) {
        if (!c->qh) { pthread_cond_wait(&c->cv, &c->mx); continue; }
        pthread_mutex_unlock(&c->mx);
        dispatch(c, 0);
        pthread_mutex_lock(&c->mx);
    }
    pthread_mutex_unlock(&c->mx);
    return NULL;
}

bool RT_Consumer_create_mswin_dispatch_window(consumer *c, int *err)
{
    if (!c || !err) return false;
    pthread_mutex_lock(&c->mx);
    *err = c->window_on ? RT_EXISTS : RT_NOERROR;
    if (!c->window_on) {
        c->window_on = 1;
        pthread_create(&c->window, NULL, window_main, c);
    }
    pthread_mutex_unlock(&c->mx);
    return true;
}

void RT_Consumer_destroy_window(consumer *c)
{
    pthread_mutex_lock(&c->mx);
    int on = c->window_on;
    c->window_on = 0;
    pthread_cond_broadcast(&c->cv);
    pthread_mutex_unlock(&c->mx);
    if (on) pthread_join(c->window, NULL);
}

bool RT_Consumer_destroy_mswin_dispatch_window(consumer *c, int *err)
{
    if (!c || !err) return false;
    *err = c->window_on ? RT_NOERROR : RT_NOTFOUND;
    RT_Consumer_destroy_window(c);
    return true;
}

bool RT_Consumer_lock(consumer *c, int *err)
{
    if (!c || !err) return false;
    *err = pthread_mutex_lock(&c->user) ? RT_UNKNOWN : RT_NOERROR;
    return true;
}

bool RT_Consumer_unlock(consumer *c, int *err)
{
    if (!c || !err) return false;
    *err = pthread_mutex_unlock(&c->user) ? RT_INVAL : RT_NOERROR;
    return true;
}

/* ---- requests ---- */

bool RT_Consumer_request(consumer *c, const rt_req *req, msg_fn cb, void *closure, int *tag, int *err)
{
    if (!c || !req || !tag || !err) return false;
    sub *s = calloc(1, sizeof *s);
    s->service = rt_strdup(req->service);
    s->symbol = rt_strdup(req->key);
    s->snapshot = req->snapshot;
    s->cb = cb;
    s->closure = closure;
    s->rec = RT_Record_new();
    pthread_mutex_lock(&c->mx);
    *tag = s->tag = ++c->next_tag;
    s->next = c->subs;
    c->subs = s;
    send_request(c, s);
    *err = c->connected ? RT_NOERROR : RT_NOCONN;
    pthread_mutex_unlock(&c->mx);
    return true;
}

bool RT_Consumer_update_cb(consumer *c, int tag, msg_fn cb, void *closure, void **old_closure, int *err)
{
    if (!c || !old_closure || !err) return false;
    pthread_mutex_lock(&c->mx);
    sub *s = find_sub(c, tag);
    *err = s ? RT_NOERROR : RT_NOTFOUND;
    if (s) { *old_closure = s->closure; s->cb = cb; s->closure = closure; }
    pthread_mutex_unlock(&c->mx);
    return true;
}

bool RT_Consumer_cancel(consumer *c, int tag, int *err)
{
    if (!c || !err) return false;
    pthread_mutex_lock(&c->mx);
    sub **pp = &c->subs;
    while (*pp && (*pp)->tag != tag) pp = &(*pp)->next;
    *err = *pp ? RT_NOERROR : RT_NOTFOUND;
    if (*pp) {
        if (c->connected && (*pp)->sent && !(*pp)->done) send_line(c->fd, "CANCEL\t%d", tag);
        drop_queued(c, tag);
        bury(c, pp);
    }
    pthread_mutex_unlock(&c->mx);
    return true;
}

bool RT_Consumer_get_next_tag(consumer *c, int tag_after, void *ignore, int *next)
{
    (void)ignore;
    if (!c || !next) return false;
    pthread_mutex_lock(&c->mx);
    *next = 0;
    for (sub *s = c->subs; s; s = s->next)
        if (s->tag > tag_after && (!*next || s->tag < *next)) *next = s->tag;
    pthread_mutex_unlock(&c->mx);
    return true;
}

bool RT_Consumer_get_record(consumer *c, int tag, rt_rec *out, int *err)
{
    if (!c || !out || !err) return false;
    pthread_mutex_lock(&c->mx);
    sub *s = find_sub(c, tag);
    *err = !s ? RT_NOTFOUND : !s->has_rec ? RT_NOTFOUND : RT_NOERROR;
    if (*err == RT_NOERROR) rt_record_assign(out, s->rec);
    pthread_mutex_unlock(&c->mx);
    return true;
}

/* The services the server named at login, one a field (fids 1, 2, ...). */
bool RT_Consumer_get_services(consumer *c, rt_msg *m, unsigned *size)
{
    if (!c || !m || !size) return false;
    pthread_mutex_lock(&c->mx);
    rt_flist_clear(&m->f);
    for (int i = 0; i < c->nservices; i++) rt_flist_set(&m->f, i + 1, c->services[i], (int)strlen(c->services[i]));
    *size = c->nservices;
    pthread_mutex_unlock(&c->mx);
    return true;
}

/* ---- queue and statistics ---- */

#define GETTER(name, type, expr) \
    bool name(consumer *c, type *out) \
    { \
        if (!c || !out) return false; \
        pthread_mutex_lock(&c->mx); \
        *out = (expr); \
        pthread_mutex_unlock(&c->mx); \
        return true; \
    }

GETTER(RT_Consumer_message_queue_size, unsigned, c->qsize)
GETTER(RT_Consumer_avg_msg_age_in_queue, double, c->dispatched ? c->wait_total / c->dispatched : 0)
GETTER(RT_Consumer_msg_count, uint64_t, c->dispatched)
GETTER(RT_Consumer_get_cb_warn_time_threshold, unsigned, c->cb_warn)
GETTER(RT_Consumer_avg_cb_time, double, c->cb_count ? c->cb_total / c->cb_count : 0)
GETTER(RT_Consumer_cb_count, uint64_t, c->cb_count)
GETTER(RT_Consumer_get_bytes_read_count, uint64_t, c->bytes_read)
GETTER(RT_Consumer_get_send_unchanged_fields, int, c->send_unchanged)
GETTER(RT_Consumer_get_high_water_mark, unsigned, c->hwm)
GETTER(RT_Consumer_is_Level2Feature_enabled, int, c->level2)
GETTER(RT_Consumer_is_OptGreeksFeature_enabled, int, c->optgreeks)

#define SETTER(name, type, field) \
    bool name(consumer *c, type value) \
    { \
        if (!c) return false; \
        pthread_mutex_lock(&c->mx); \
        c->field = value; \
        pthread_mutex_unlock(&c->mx); \
        return true; \
    }

SETTER(RT_Consumer_set_cb_warn_time_threshold, unsigned, cb_warn)
SETTER(RT_Consumer_set_send_unchanged_fields, int, send_unchanged)
SETTER(RT_Consumer_set_high_water_mark, unsigned, hwm)

#define FEATURE(name, field, on) \
    bool name(consumer *c, int *success) \
    { \
        if (!c || !success) return false; \
        c->field = on; \
        *success = 1; \
        return true; \
    }

FEATURE(RT_Consumer_enable_Level2Feature, level2, 1)
FEATURE(RT_Consumer_disable_Level2Feature, level2, 0)
FEATURE(RT_Consumer_enable_OptGreeksFeature, optgreeks, 1)
FEATURE(RT_Consumer_disable_OptGreeksFeature, optgreeks, 0)

bool RT_Consumer_clear_queue(consumer *c)
{
    if (!c) return false;
    pthread_mutex_lock(&c->mx);
    while (c->qh) { item *it = c->qh; c->qh = it->next; free_item(it); }
    c->qt = NULL;
    c->qsize = 0;
    pthread_mutex_unlock(&c->mx);
    return true;
}

/* "host:port" or "http://host:port"; an empty string turns the proxy off. */
bool RT_Consumer_set_http_proxy_with_password(consumer *c, const char *host, const char *user, const char *pwd,
                                              int *was_set)
{
    if (!c || !was_set) return false;
    char *h = NULL;
    int port = 0;
    *was_set = !host || !*host || parse_hostport(host, &h, &port) == RT_NOERROR;
    if (*was_set) {
        free(c->proxy_host);
        c->proxy_host = h;
        c->proxy_port = port;
        rt_setstr(&c->proxy_user, user);
        rt_setstr(&c->proxy_pwd, pwd);
    }
    return true;
}

bool RT_Consumer_set_http_proxy(consumer *c, const char *host, int *was_set)
{
    return RT_Consumer_set_http_proxy_with_password(c, host, "", "", was_set);
}

/* ---- options greeks feature settings ---- */

static unsigned greeks_interval;
static bool greeks_mid_price;

bool OptGreeksFeature_get_update_interval(unsigned *v) { return v && ((*v = greeks_interval), true); }
bool OptGreeksFeature_set_update_interval(unsigned v) { greeks_interval = v; return true; }
bool OptGreeksFeature_get_use_calculated_mid_price(int *v) { return v && ((*v = greeks_mid_price), true); }
bool OptGreeksFeature_set_use_calculated_mid_price(int v) { greeks_mid_price = v != 0; return true; }
