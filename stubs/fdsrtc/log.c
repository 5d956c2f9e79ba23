/* Native library stand-in (see fdsrtc.h): the log, FDF_log_* and rt_log_p_c.
 * Each line that passes the level goes to the open file as
 *     <date> <time> <SEVERITY> <file>:<line> <message>
 * and the file is started anew once it has passed the maximum size (0: no maximum). */
#include <errno.h>
#include <pthread.h>
#include <stdarg.h>
#include <stdio.h>
#include <string.h>
#include <sys/time.h>
#include <time.h>
#include "fdsrtc.h"

static pthread_mutex_t log_mx = PTHREAD_MUTEX_INITIALIZER;
static FILE *log_fp;
static char log_path[4096];
static int log_level = LOG_ALL;
static unsigned log_max;

int FDF_log_level(int new_level)
{
    pthread_mutex_lock(&log_mx);
    int old = log_level;
    log_level = new_level;
    pthread_mutex_unlock(&log_mx);
    return old;
}

unsigned FDF_log_set_max(unsigned new_max)
{
    pthread_mutex_lock(&log_mx);
    unsigned old = log_max;
    log_max = new_max;
    pthread_mutex_unlock(&log_mx);
    return old;
}

void FDF_log_close(void)
{
    pthread_mutex_lock(&log_mx);
    if (log_fp) fclose(log_fp);
    log_fp = NULL;
    pthread_mutex_unlock(&log_mx);
}

int FDF_log_open(const char *file, int append)
{
    FILE *fp = file && *file ? fopen(file, append ? "a" : "w") : NULL;
    if (!fp) return !file || !*file ? RT_INVAL : errno == ENOENT ? RT_NOTFOUND : errno == EACCES ? RT_ACCESS : RT_UNKNOWN;
    FDF_log_close();
    pthread_mutex_lock(&log_mx);
    log_fp = fp;
    snprintf(log_path, sizeof log_path, "%s", file);
    pthread_mutex_unlock(&log_mx);
    return RT_NOERROR;
}

static void write_line(int severity, const char *file, int line, const char *msg, int len)
{
    static const char *names[] = { "ALL", "DEBUG", "INFO", "WARNING", "ERROR", "PANIC", "NONE" };
    pthread_mutex_lock(&log_mx);
    if (log_fp && severity >= log_level) {
        struct timeval tv;
        struct tm tm;
        char stamp[32];
        gettimeofday(&tv, NULL);
        localtime_r(&tv.tv_sec, &tm);
        strftime(stamp, sizeof stamp, "%Y-%m-%d %H:%M:%S", &tm);
        if (log_max && ftell(log_fp) >= (long)log_max) {
            FILE *fp = fopen(log_path, "w");
            if (fp) { fclose(log_fp); log_fp = fp; }
        }
        while (len > 0 && (msg[len - 1] == '\n' || msg[len - 1] == '\r')) len--;
        fprintf(log_fp, "%s.%03d %s %s:%d %.*s\n", stamp, (int)(tv.tv_usec / 1000),
                names[severity >= LOG_ALL && severity <= LOG_NONE ? severity : LOG_PANIC],
                file ? file : "", line, len, msg);
        fflush(log_fp);
    }
    pthread_mutex_unlock(&log_mx);
}

/* The file name is logged without its folder, whichever separator the caller's path uses. */
void rt_log_p_c(int severity, const char *msg, unsigned size, const char *filename, int line)
{
    for (const char *p = filename; p && *p; p++)
        if (*p == '/' || *p == '\\') filename = p + 1;
    write_line(severity, filename, line, msg ? msg : "", msg ? (int)size : 0);
}

void rt_log(int severity, const char *file, int line, const char *fmt, ...)
{
    char buf[2048];
    va_list ap;
    va_start(ap, fmt);
    int n = vsnprintf(buf, sizeof buf, fmt, ap);
    va_end(ap);
    write_line(severity, file, line, buf, n < (int)sizeof buf ? n : (int)sizeof buf - 1);
}
