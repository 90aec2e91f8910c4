/*
 * A plain stand-in for lorbetec_sip, the native SIP library the app loads as lorbetec_sip.dll.
 * The real library is outside code that can't be had here. This one exports the same 32 C
 * functions that SipNative.cs declares, with the same signatures and the cdecl convention, and
 * answers through the callbacks as SipPhone expects, so the app's call screens can be reached.
 * It has no threads, no network and no audio: the account registers at once, a dialled call is
 * answered at once, and a call to the account's own username comes back as an incoming call.
 */
#include <string.h>

#ifdef _WIN32
#define SIP_API __declspec(dllexport)
#define SIP_CALL __cdecl
#else
#define SIP_API __attribute__((visibility("default")))
#define SIP_CALL
#endif

typedef void (SIP_CALL *sip_log_fn)(int level, const char *message);
typedef void (SIP_CALL *sip_reg_fn)(int active, int sip_status, int pjsip_status);
typedef void (SIP_CALL *sip_call_fn)(int call_id, int phase, int sip_code, int secure, int held,
                                     int end_kind, const char *name, const char *number);
typedef void (SIP_CALL *sip_presence_fn)(const char *target, int active, const char *state);

/* The phases as SipPhone numbers them. */
enum { INCOMING = 0, CALLING = 1, RINGING = 2, CONNECTING = 3, ACTIVE = 4, ENDED = 5 };

#define MAX_CALLS 8
#define TEXT_LEN 128

typedef struct {
    int used;
    int phase;
    int held;
    char name[TEXT_LEN];
    char number[TEXT_LEN];
} call_t;

static sip_log_fn on_log;
static sip_reg_fn on_reg;
static sip_call_fn on_call;
static sip_presence_fn on_presence;

static int registered;
static char display_name[TEXT_LEN];
static char username[TEXT_LEN];
static call_t calls[MAX_CALLS];

/* The app frees every string it passes once the call returns, so each one is copied. */
static void copy_text(char *to, const char *from)
{
    strncpy(to, from ? from : "", TEXT_LEN - 1);
    to[TEXT_LEN - 1] = '\0';
}

static void log_line(const char *message)
{
    if (on_log)
        on_log(3, message);
}

static void report(int id, int sip_code)
{
    call_t *call = &calls[id];
    if (on_call)
        on_call(id, call->phase, sip_code, 0, call->held, 0, call->name, call->number);
}

/* A call still known and not ended, or NULL. */
static call_t *live(int id)
{
    if (id < 0 || id >= MAX_CALLS || !calls[id].used || calls[id].phase == ENDED)
        return NULL;
    return &calls[id];
}

static int set_phase(int id, int phase, int sip_code)
{
    call_t *call = live(id);
    if (!call)
        return -1;
    call->phase = phase;
    if (phase == ENDED)
        call->held = 0;
    report(id, sip_code);
    return 0;
}

SIP_API void SIP_CALL sip_set_callbacks(sip_log_fn log, sip_reg_fn reg, sip_call_fn call, sip_presence_fn presence)
{
    on_log = log;
    on_reg = reg;
    on_call = call;
    on_presence = presence;
}

SIP_API int SIP_CALL sip_account_set(const char *display, const char *user, const char *password,
                                     const char *server, int port, const char *instance, int expires,
                                     const char *ca_file, const char *user_agent)
{
    (void)password; (void)server; (void)port; (void)instance; (void)expires; (void)ca_file; (void)user_agent;
    copy_text(display_name, display);
    copy_text(username, user);
    registered = 1;
    log_line("stand-in: account registered");
    if (on_reg)
        on_reg(1, 200, 0);
    return 0;
}

/* The calls are forgotten without a report: SipPhone.Stop empties its own list after this. */
SIP_API int SIP_CALL sip_account_clear(void)
{
    memset(calls, 0, sizeof calls);
    registered = 0;
    if (on_reg)
        on_reg(0, 0, 0);
    return 0;
}

SIP_API void SIP_CALL sip_shutdown(void)
{
    sip_account_clear();
    on_log = NULL;
    on_reg = NULL;
    on_call = NULL;
    on_presence = NULL;
}

SIP_API int SIP_CALL sip_set_display_name(const char *name)
{
    copy_text(display_name, name);
    return 0;
}

SIP_API int SIP_CALL sip_reregister(void)
{
    if (registered && on_reg)
        on_reg(1, 200, 0);
    return 0;
}

SIP_API int SIP_CALL sip_options(void) { return 0; }

SIP_API int SIP_CALL sip_options_failures(int reset) { (void)reset; return 0; }

SIP_API int SIP_CALL sip_ip_change(void) { return 0; }

SIP_API int SIP_CALL sip_dial(const char *target, int anonymous)
{
    int id;
    (void)anonymous;
    for (id = 0; id < MAX_CALLS && calls[id].used; id++)
        ;
    if (id == MAX_CALLS)
        return -1;

    calls[id].used = 1;
    calls[id].held = 0;
    copy_text(calls[id].number, target);
    /* A call to the account's own username rings here instead, so answer and decline can be
       reached; any other number answers at once. */
    if (strcmp(calls[id].number, username) == 0) {
        copy_text(calls[id].name, display_name);
        calls[id].phase = INCOMING;
        report(id, 180);
        return 0;
    }
    calls[id].name[0] = '\0';
    calls[id].phase = CALLING;
    report(id, 0);
    calls[id].phase = ACTIVE;
    report(id, 200);
    return 0;
}

SIP_API int SIP_CALL sip_answer(int call_id)
{
    call_t *call = live(call_id);
    return call && call->phase == INCOMING ? set_phase(call_id, ACTIVE, 200) : -1;
}

SIP_API int SIP_CALL sip_decline(int call_id)
{
    call_t *call = live(call_id);
    return call && call->phase == INCOMING ? set_phase(call_id, ENDED, 603) : -1;
}

SIP_API int SIP_CALL sip_hangup(int call_id) { return set_phase(call_id, ENDED, 200); }

SIP_API int SIP_CALL sip_hold(int call_id, int held)
{
    call_t *call = live(call_id);
    if (!call || call->phase != ACTIVE)
        return -1;
    call->held = held != 0;
    report(call_id, 200);
    return 0;
}

SIP_API int SIP_CALL sip_dtmf(int call_id, const char *digits) { (void)call_id; (void)digits; return 0; }

/* A transferred call leaves this phone. */
SIP_API int SIP_CALL sip_transfer(int call_id, const char *target)
{
    (void)target;
    return set_phase(call_id, ENDED, 202);
}

/* The two calls are joined to each other, and both leave this phone. */
SIP_API int SIP_CALL sip_transfer_replaces(int call_id, int other_id)
{
    if (!live(call_id) || !live(other_id))
        return -1;
    set_phase(other_id, ENDED, 202);
    return set_phase(call_id, ENDED, 202);
}

SIP_API int SIP_CALL sip_mute(int muted) { (void)muted; return 0; }

SIP_API int SIP_CALL sip_conference(int enabled) { (void)enabled; return 0; }

SIP_API int SIP_CALL sip_live_count(void)
{
    int id, count = 0;
    for (id = 0; id < MAX_CALLS; id++)
        if (live(id))
            count++;
    return count;
}

SIP_API void SIP_CALL sip_release(int call_id)
{
    if (call_id >= 0 && call_id < MAX_CALLS)
        memset(&calls[call_id], 0, sizeof calls[call_id]);
}

SIP_API void SIP_CALL sip_pump(void) { }

SIP_API int SIP_CALL sip_dev_refresh(void) { return 0; }

/* One input and one output device. */
SIP_API int SIP_CALL sip_dev_count(void) { return 2; }

SIP_API int SIP_CALL sip_dev_info(int index, int *id, int *input, int *output, char *name, int name_len)
{
    const char *label = index == 0 ? "Stand-in microphone" : "Stand-in speaker";
    if (index < 0 || index > 1 || name_len <= 0)
        return -1;
    *id = index;
    *input = index == 0;
    *output = index == 1;
    strncpy(name, label, (size_t)name_len - 1);
    name[name_len - 1] = '\0';
    return 0;
}

SIP_API int SIP_CALL sip_set_devices(int capture_id, int playback_id) { (void)capture_id; (void)playback_id; return 0; }

/* No sound is played or listened to: the tone and the monitor start and stop at once. */
SIP_API int SIP_CALL sip_tone_start(void) { return 0; }

SIP_API void SIP_CALL sip_tone_stop(void) { }

SIP_API int SIP_CALL sip_monitor_start(void) { return 0; }

SIP_API void SIP_CALL sip_monitor_stop(void) { }


SIP_API int SIP_CALL sip_monitor_level(void) { return 0; }

/* Every watched target is reported with an active subscription and an idle line. */
SIP_API int SIP_CALL sip_subscribe(const char *targets)
{
    char target[TEXT_LEN];
    const char *start = targets ? targets : "";
    while (*start) {
        const char *end = strchr(start, '\n');
        size_t length = end ? (size_t)(end - start) : strlen(start);
        if (length > 0 && length < TEXT_LEN) {
            memcpy(target, start, length);
            target[length] = '\0';
            if (on_presence)
                on_presence(target, 1, "idle");
        }
        if (!end)
            break;
        start = end + 1;
    }
    return 0;
}
