/* Native library stand-in (see fdsrtc.h): the FDF_* facade, each entry point being the
 * RT_Consumer_* call of the same name on the process-wide default consumer. */
#include <stddef.h>
#include "fdsrtc.h"

typedef struct consumer consumer;
typedef void (*fn)(void);

consumer *RT_Consumer_get_default(void);
bool RT_Consumer_set_connection_ctrl_cb(consumer *, fn, void *, void **);
bool RT_Consumer_get_connection_info(consumer *, unsigned *, const char **);
bool RT_Consumer_set_connection_info_str(consumer *, const char *, int *);
bool RT_Consumer_set_connection_info_oauth(consumer *, const char *, const char *, int *);
bool RT_Consumer_set_connection_info_password(consumer *, const char *, const char *, const char *, int *);
bool RT_Consumer_set_connection_info_all_args(consumer *, const char *, const char *, const char *, const char *,
                                              const char *, const char *, int, int, int *);
bool RT_Consumer_set_otp_app_id(consumer *, const char *, int *);
bool RT_Consumer_set_otp_device_id(consumer *, const char *, int *);
bool RT_Consumer_request_passcode(consumer *, const char *, const char *, int *);
bool RT_Consumer_get_key_and_counter(consumer *, const char *, const char *, const char *, rt_keycounter *, int *);
bool RT_Consumer_connect(consumer *, int *);
bool RT_Consumer_connect_async(consumer *, int *);
bool RT_Consumer_workstation_connect(consumer *, int *);
bool RT_Consumer_workstation_connect_async(consumer *, int *);
bool RT_Consumer_workstation_connect_username(consumer *, const char *, int *);
bool RT_Consumer_workstation_connect_async_username(consumer *, const char *, int *);
bool RT_Consumer_disconnect(consumer *, int *);
bool RT_Consumer_disconnect_keep_registration(consumer *, int *);
bool RT_Consumer_is_connected(consumer *, int *);
bool RT_Consumer_get_connected_host(consumer *, const char **);
bool RT_Consumer_request(consumer *, const rt_req *, fn, void *, int *, int *);
bool RT_Consumer_cancel(consumer *, int, int *);
bool RT_Consumer_dispatch(consumer *, int *);
bool RT_Consumer_dispatch_with_timeout(consumer *, int, int *);
bool RT_Consumer_lock(consumer *, int *);
bool RT_Consumer_unlock(consumer *, int *);
bool RT_Consumer_get_record(consumer *, int, rt_rec *, int *);
bool RT_Consumer_get_services(consumer *, rt_msg *, unsigned *);
bool RT_Consumer_set_notify_function(consumer *, fn, void *, fn *);
bool RT_Consumer_set_notify_functions(consumer *, fn, void *, fn, fn, void **, fn *);
bool RT_Consumer_create_mswin_dispatch_window(consumer *, int *);
bool RT_Consumer_destroy_mswin_dispatch_window(consumer *, int *);
bool RT_Consumer_enable_Level2Feature(consumer *, int *);
bool RT_Consumer_disable_Level2Feature(consumer *, int *);
bool RT_Consumer_is_Level2Feature_enabled(consumer *, int *);
bool RT_Consumer_enable_OptGreeksFeature(consumer *, int *);
bool RT_Consumer_disable_OptGreeksFeature(consumer *, int *);
bool RT_Consumer_is_OptGreeksFeature_enabled(consumer *, int *);
bool RT_Consumer_set_send_unchanged_fields(consumer *, int);
bool RT_Consumer_get_send_unchanged_fields(consumer *, int *);
bool RT_Consumer_set_http_proxy(consumer *, const char *, int *);
bool RT_Consumer_set_http_proxy_with_password(consumer *, const char *, const char *, const char *, int *);
bool RT_Consumer_set_high_water_mark(consumer *, unsigned);
bool RT_Consumer_get_high_water_mark(consumer *, unsigned *);
bool RT_Consumer_message_queue_size(consumer *, unsigned *);
bool RT_Consumer_clear_queue(consumer *);

#define D RT_Consumer_get_default()

/* An entry point that returns the error code of the consumer call with the given arguments. */
#define ERR(name, call, ...) \
    int name(__VA_ARGS__) \
    { \
        int err = RT_UNKNOWN; \
        call; \
        return err; \
    }

ERR(FDF_set_connection_info_str, RT_Consumer_set_connection_info_str(D, s, &err), const char *s)
ERR(FDF_set_connection_info_oauth, RT_Consumer_set_connection_info_oauth(D, hp, token, &err), const char *hp, const char *token)
ERR(FDF_set_connection_info_password, RT_Consumer_set_connection_info_password(D, hp, user, pwd, &err),
    const char *hp, const char *user, const char *pwd)
ERR(FDF_set_connection_info_all_args,
    RT_Consumer_set_connection_info_all_args(D, hp, user, device, key, counter, path, force, machine, &err),
    const char *hp, const char *user, const char *device, const char *key, const char *counter, const char *path,
    int force, int machine)
ERR(FDF_set_otp_app_id, RT_Consumer_set_otp_app_id(D, id, &err), const char *id)
ERR(FDF_set_otp_device_id, RT_Consumer_set_otp_device_id(D, id, &err), const char *id)
ERR(FDF_request_passcode, RT_Consumer_request_passcode(D, user, serial, &err), const char *user, const char *serial)
ERR(FDF_get_key_and_counter, RT_Consumer_get_key_and_counter(D, user, serial, passcode, kc, &err),
    const char *user, const char *serial, const char *passcode, rt_keycounter *kc)
ERR(FDF_connect, RT_Consumer_connect(D, &err), void)
ERR(FDF_connect_async, RT_Consumer_connect_async(D, &err), void)
ERR(FDF_workstation_connect, RT_Consumer_workstation_connect(D, &err), void)
ERR(FDF_workstation_connect_async, RT_Consumer_workstation_connect_async(D, &err), void)
ERR(FDF_workstation_connect_username, RT_Consumer_workstation_connect_username(D, user, &err), const char *user)
ERR(FDF_workstation_connect_async_username, RT_Consumer_workstation_connect_async_username(D, user, &err),
    const char *user)
ERR(FDF_disconnect, RT_Consumer_disconnect(D, &err), void)
ERR(FDF_disconnect_keep_registrations, RT_Consumer_disconnect_keep_registration(D, &err), void)
ERR(FDF_request, RT_Consumer_request(D, req, cb, closure, tag, &err), const rt_req *req, fn cb, void *closure, int *tag)
ERR(FDF_cancel, RT_Consumer_cancel(D, tag, &err), int tag)
ERR(FDF_dispatch, RT_Consumer_dispatch(D, &err), void)
ERR(FDF_dispatch_with_timeout, RT_Consumer_dispatch_with_timeout(D, ms, &err), int ms)
ERR(FDF_lock, RT_Consumer_lock(D, &err), void)
ERR(FDF_unlock, RT_Consumer_unlock(D, &err), void)
ERR(FDF_get_record, RT_Consumer_get_record(D, tag, rec, &err), int tag, rt_rec *rec)
ERR(FDF_create_mswin_dispatch_window, RT_Consumer_create_mswin_dispatch_window(D, &err), void)
ERR(FDF_destroy_mswin_dispatch_window, RT_Consumer_destroy_mswin_dispatch_window(D, &err), void)

/* An entry point that returns the value the consumer call reads. */
#define GET(name, type, call) \
    type name(void) \
    { \
        type v = 0; \
        call; \
        return v; \
    }

static int flag(bool (*f)(consumer *, int *))
{
    int v = 0;
    f(D, &v);
    return v;
}

bool FDF_is_connected(void) { return flag(RT_Consumer_is_connected); }
bool FDF_enable_Level2Feature(void) { return flag(RT_Consumer_enable_Level2Feature); }
bool FDF_disable_Level2Feature(void) { return flag(RT_Consumer_disable_Level2Feature); }
bool FDF_is_Level2Feature_active(void) { return flag(RT_Consumer_is_Level2Feature_enabled); }
bool FDF_enable_OptGreeksFeature(void) { return flag(RT_Consumer_enable_OptGreeksFeature); }
bool FDF_disable_OptGreeksFeature(void) { return flag(RT_Consumer_disable_OptGreeksFeature); }
bool FDF_is_OptGreeksFeature_active(void) { return flag(RT_Consumer_is_OptGreeksFeature_enabled); }
bool FDF_get_send_unchanged_fields(void) { return flag(RT_Consumer_get_send_unchanged_fields); }
GET(FDF_get_high_water_mark, unsigned, RT_Consumer_get_high_water_mark(D, &v))
GET(FDF_message_queue_size, unsigned, RT_Consumer_message_queue_size(D, &v))
GET(FDF_get_connected_host, const char *, RT_Consumer_get_connected_host(D, &v))

void FDF_set_send_unchanged_fields(int enable) { RT_Consumer_set_send_unchanged_fields(D, enable); }
void FDF_set_high_water_mark(unsigned hwm) { RT_Consumer_set_high_water_mark(D, hwm); }
void FDF_clear_queue(void) { RT_Consumer_clear_queue(D); }

void FDF_set_connection_ctrl_cb(fn cb, void *closure, void **old_closure)
{
    RT_Consumer_set_connection_ctrl_cb(D, cb, closure, old_closure);
}

const char *FDF_get_connection_info(unsigned *size)
{
    const char *v = NULL;
    *size = 0;
    RT_Consumer_get_connection_info(D, size, &v);
    return v;
}

unsigned FDF_get_services(rt_msg *m)
{
    unsigned n = 0;
    RT_Consumer_get_services(D, m, &n);
    return n;
}

fn FDF_set_notify_function(fn f, void *closure)
{
    fn old = NULL;
    RT_Consumer_set_notify_function(D, f, closure, &old);
    return old;
}

fn FDF_set_notify_functions(fn f, void *closure, fn create, fn destroy, void **old_closure)
{
    fn old = NULL;
    RT_Consumer_set_notify_functions(D, f, closure, create, destroy, old_closure, &old);
    return old;
}

bool FDF_set_http_proxy(const char *host)
{
    int set = 0;
    RT_Consumer_set_http_proxy(D, host, &set);
    return set;
}

bool FDF_set_http_proxy_with_password(const char *host, const char *user, const char *pwd)
{
    int set = 0;
    RT_Consumer_set_http_proxy_with_password(D, host, user, pwd, &set);
    return set;
}
