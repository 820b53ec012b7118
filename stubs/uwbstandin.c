/*
 * uwbstandin.c: a STAND-IN for Windows and the UWB drivers, not a real driver. Under Mono the
 * dllmap entries of UwbControl.dll.config send the project's kernel32, advapi32, user32 and
 * setupapi imports here. It plays:
 *   - the service control manager: RegisterServiceCtrlHandlerExW keeps the HandlerEx,
 *     SetServiceStatus records the state, SetConsoleCtrlHandler keeps the console handler;
 *   - plug and play: a device of an interface (ctrl, hwa, ndis, cable) is present while a file
 *     whose name starts with the interface's exists in $UWB_STANDIN_DIR/devices/ (cable, cable2);
 *     registered notifications get DBT_DEVICEARRIVAL and DBT_DEVICEREMOVECOMPLETE when the file
 *     appears or goes. A cable device's file holds its CDID and its name: "CDID NAME";
 *   - the control driver and the radio behind it: each radio control command sent through
 *     DeviceIoControl is carried out on the state kept here and answered with its completion
 *     custom event (result code 0, or non-zero where the device would refuse it);
 *   - the world: files dropped into $UWB_STANDIN_DIR/in/ are read in name order, one command a
 *     line:
 *       stop                      the SCM's SERVICE_CONTROL_STOP
 *       shutdown                  SERVICE_CONTROL_SHUTDOWN
 *       session EVENT             SERVICE_CONTROL_SESSIONCHANGE with that event type
 *       power PBT                 SERVICE_CONTROL_POWEREVENT with that PBT_ value
 *       console CTRL              the console handler with that CTRL_ value
 *       busy N / free N           channel N busy (the radio will not beacon there) or free again
 *       battery / mains           the power source GetSystemPowerStatus reports
 *       device CDID CK MAC MBOA RSSI LQI
 *                                 a Wireless USB device in range: its CDID and connection key
 *                                 (Guids), MAC (12 hex digits), MBOA address and link figures
 *       leave CDID                that device out of range
 *       connect CDID              the device asks to connect: the HWA driver reports it, and the
 *                                 device answers the four-way handshake with its own key
 *       disconnected CDID         the HWA driver reports the device disconnected
 *       addresschange CDID ID     the HWA driver reports the device's new address
 *       queryremove ctrl          plug and play asks whether the controller may go
 *       queryremovefailed ctrl    plug and play calls that removal off
 *       pnp off / pnp on          plug and play stops (or goes on) telling of devices that
 *                                 come and go
 *       notify TYPE EVENT [HEX]   a radio notification (TYPE 0) or radio manager indication
 *                                 (TYPE 1) with that wEvent and body; one the host filtered
 *                                 out is dropped
 *   - a log: one line per call received, appended to $UWB_STANDIN_DIR/log.
 */
#include <dirent.h>
#include <errno.h>
#include <pthread.h>
#include <stdarg.h>
#include <stdint.h>
#include <stdio.h>
#include <stdlib.h>
#include <string.h>
#include <sys/stat.h>
#include <unistd.h>
#include <openssl/evp.h>
#include <openssl/rand.h>

typedef uint32_t (*handler_ex_fn)(uint32_t control, uint32_t event_type, void *data, void *context);
typedef int32_t (*console_fn)(uint32_t ctrl_type);
typedef uint16_t char16;

#define ERROR_FILE_NOT_FOUND 2
#define ERROR_INVALID_HANDLE 6
#define ERROR_INVALID_FUNCTION 1
#define ERROR_INSUFFICIENT_BUFFER 122
#define ERROR_NO_MORE_ITEMS 259
#define SERVICE_CONTROL_STOP 1
#define SERVICE_CONTROL_SHUTDOWN 5
#define SERVICE_CONTROL_DEVICEEVENT 11
#define SERVICE_CONTROL_POWEREVENT 13
#define SERVICE_CONTROL_SESSIONCHANGE 14
#define DBT_DEVICEARRIVAL 0x8000
#define DBT_DEVICEQUERYREMOVE 0x8001
#define DBT_DEVICEQUERYREMOVEFAILED 0x8002
#define DBT_DEVICEREMOVECOMPLETE 0x8004
#define DBT_CUSTOMEVENT 0x8006
#define DBT_DEVTYP_DEVICEINTERFACE 5
#define DBT_DEVTYP_HANDLE 6

/* UwbDevice.UWB_IFC_CODES */
#define IFC_SEND_EXEC_RC_COMMAND 10
#define IFC_GET_DEVICE_REMOTE_ADDRESS_PARAMS 14
#define IFC_SEND_HANDSHAKE 25
#define IFC_SET_CLIENT_DATA 26
#define IFC_SEND_PTK_KEY 29
#define IFC_START_CLIENT 34
#define IFC_DISCONNECT_DEVICE 38
#define IFC_GET_VERSION 39
/* UwbDevice.UWB_CLIENT_MSGS */
#define MSG_REQUEST_INITIATE_SECURE_CONNECTION 1
#define MSG_REPORT_DEVICE_DISCONNECTED 3
#define MSG_REPORT_DEVICE_ADDRESS_CHANGE 4

/* UwbInterface.UwbCtrlCmdsEvents, UwbCmdEvtType and UwbIndEvents */
#define CMD_CHANNEL_CHANGE 0x0010
#define CMD_DEV_ADDR 0x0011
#define CMD_GET_IE 0x0012
#define CMD_RESET 0x0013
#define CMD_SCAN 0x0014
#define CMD_SET_BEACON_FILTER 0x0015
#define CMD_SET_IE 0x0017
#define CMD_SLEEP 0x001a
#define CMD_VENDOR 0x0101
#define CMD_SET_DRP_IE 0x0016
#define CMD_SET_NOTIFICATION_FILTER 0x0018
#define CMD_SET_TX_POWER 0x0019
#define CMD_START_BEACON 0x001b
#define CMD_STOP_BEACON 0x001c
#define EVT_CHIP 0
#define EVT_RM 1
#define RM_GET_RADIO 2
#define RM_RADIO_ON 3
#define RM_RADIO_OFF 4
/* UwbDevice.UwbCtrlResults */
#define RESULT_NO_SLOTS 3
#define RESULT_INVALID_PARAM 5
#define RESULT_UNSUPPORTED_POWER_LEVEL 6

enum { DEV_CTRL, DEV_HWA, DEV_NDIS, DEV_CABLE, DEV_COUNT };
static const char *dev_names[DEV_COUNT] = { "ctrl", "hwa", "ndis", "cable" };
static const uint8_t dev_guids[DEV_COUNT][16] = {
    /* 30710ab0-923d-4e43-b1fb-082776bbb9f5 */
    { 0xb0, 0x0a, 0x71, 0x30, 0x3d, 0x92, 0x43, 0x4e, 0xb1, 0xfb, 0x08, 0x27, 0x76, 0xbb, 0xb9, 0xf5 },
    /* d4528dff-7345-4e23-b828-753879c881b5 */
    { 0xff, 0x8d, 0x52, 0xd4, 0x45, 0x73, 0x23, 0x4e, 0xb8, 0x28, 0x75, 0x38, 0x79, 0xc8, 0x81, 0xb5 },
    /* 0e188d3e-76d7-464d-b931-0972bd443a56 */
    { 0x3e, 0x8d, 0x18, 0x0e, 0xd7, 0x76, 0x4d, 0x46, 0xb9, 0x31, 0x09, 0x72, 0xbd, 0x44, 0x3a, 0x56 },
    /* 1bfe65a1-f6a1-484e-aee4-ca0cbdaa500e */
    { 0xa1, 0x65, 0xfe, 0x1b, 0xa1, 0xf6, 0x4e, 0x48, 0xae, 0xe4, 0xca, 0x0c, 0xbd, 0xaa, 0x50, 0x0e },
};
/* UwbDevice.UWBCTRL_SOME_UWB_EVENT and _CLIENT_EVENT, 5c7e1a04-8d0b-4f57-9a6e-2b3f4c1d0e01 and 02 */
static const uint8_t uwb_event_guid[16] = { 0x04, 0x1a, 0x7e, 0x5c, 0x0b, 0x8d, 0x57, 0x4f, 0x9a, 0x6e, 0x2b, 0x3f, 0x4c, 0x1d, 0x0e, 0x01 };
static const uint8_t client_event_guid[16] = { 0x04, 0x1a, 0x7e, 0x5c, 0x0b, 0x8d, 0x57, 0x4f, 0x9a, 0x6e, 0x2b, 0x3f, 0x4c, 0x1d, 0x0e, 0x02 };

/* DEV_BROADCAST_HANDLE as Windows lays it out on 64 bits: its data starts at 52. */
struct dev_broadcast_handle {
    uint32_t size, devicetype, reserved;
    void *handle, *hdevnotify;
    uint8_t eventguid[16];
    int32_t nameoffset;
};
#define DBH_DATA 52

#define MAX_HANDLES 64
struct handle {
    int used;
    int kind;           /* 'n' notification, 'f' open device, 's' device info set */
    int dev;            /* for a device, a set, or an interface notification: the interface */
    int by_guid;        /* notification on an interface class */
    struct handle *device;  /* notification on a device's handle */
    char name[64];      /* an open device's file */
};

static pthread_mutex_t lock = PTHREAD_MUTEX_INITIALIZER;
static pthread_cond_t queue_cond = PTHREAD_COND_INITIALIZER;
static struct handle handles[MAX_HANDLES];
static char dir[1024];
static handler_ex_fn handler_ex;
static void *handler_context;
static console_fn console_handler;
#define MAX_FILES 32
static char present[MAX_FILES][64];
static int started, pnp_off;

struct delivery {
    uint32_t control, event_type;
    void *data;
    int console;
    struct delivery *next;
};
static struct delivery *queue_head, *queue_tail;

/* ---------------------------------------------------------------------------------------- */

static void logf_(const char *fmt, ...)
{
    char path[1100];
    snprintf(path, sizeof path, "%s/log", dir);
    FILE *f = fopen(path, "a");
    if (!f)
        return;
    va_list ap;
    va_start(ap, fmt);
    vfprintf(f, fmt, ap);
    va_end(ap);
    fputc('\n', f);
    fclose(f);
}

static void to_ascii(const char16 *s, char *out, size_t n)
{
    size_t i = 0;
    for (; s && s[i] && i + 1 < n; i++)
        out[i] = (char)s[i];
    out[i] = 0;
}

static struct handle *new_handle(int kind)
{
    for (int i = 0; i < MAX_HANDLES; i++)
        if (!handles[i].used) {
            memset(&handles[i], 0, sizeof handles[i]);
            handles[i].used = 1;
            handles[i].kind = kind;
            return &handles[i];
        }
    return NULL;
}

static struct handle *get_handle(void *h, int kind)
{
    struct handle *p = h;
    if (p < handles || p >= handles + MAX_HANDLES || !p->used || p->kind != kind)
        return NULL;
    return p;
}

static int dev_of_guid(const uint8_t *guid)
{
    for (int i = 0; i < DEV_COUNT; i++)
        if (memcmp(guid, dev_guids[i], 16) == 0)
            return i;
    return -1;
}

static int dev_of_name(const char *name)
{
    for (int i = 0; i < DEV_COUNT; i++)
        if (!strncmp(name, dev_names[i], strlen(dev_names[i])))
            return i;
    return -1;
}

static int file_present(const char *name)
{
    char path[1100];
    struct stat st;
    snprintf(path, sizeof path, "%s/devices/%s", dir, name);
    return name[0] && stat(path, &st) == 0;
}

static int by_name(const struct dirent **a, const struct dirent **b)
{
    return strcmp((*a)->d_name, (*b)->d_name);
}

/* The device files present, in name order; returns how many. */
static int device_files(char files[MAX_FILES][64])
{
    char path[1100];
    struct dirent **names;
    snprintf(path, sizeof path, "%s/devices", dir);
    int n = scandir(path, &names, NULL, by_name), count = 0;
    for (int i = 0; i < n; i++) {
        if (dev_of_name(names[i]->d_name) >= 0 && count < MAX_FILES)
            snprintf(files[count++], 64, "%.63s", names[i]->d_name);
        free(names[i]);
    }
    if (n >= 0)
        free(names);
    return count;
}

static void device_path(const char *name, char16 *out)
{
    char s[96];
    snprintf(s, sizeof s, "\\\\?\\uwbstandin#%s", name);
    size_t i = 0;
    for (; s[i]; i++)
        out[i] = (char16)s[i];
    out[i] = 0;
}

/* Queues a call of the HandlerEx (or of the console handler) for the dispatcher thread. As on
 * Windows, a broadcast is the sender's only while the handler runs: once it returns, the
 * dispatcher wipes and frees it. */
static void enqueue(uint32_t control, uint32_t event_type, void *data, int console)
{
    struct delivery *d = calloc(1, sizeof *d);
    d->control = control;
    d->event_type = event_type;
    d->data = data;
    d->console = console;
    if (queue_tail)
        queue_tail->next = d;
    else
        queue_head = d;
    queue_tail = d;
    pthread_cond_signal(&queue_cond);
}

static void *dispatcher(void *arg)
{
    (void)arg;
    pthread_mutex_lock(&lock);
    for (;;) {
        while (!queue_head)
            pthread_cond_wait(&queue_cond, &lock);
        struct delivery *d = queue_head;
        queue_head = d->next;
        if (!queue_head)
            queue_tail = NULL;
        handler_ex_fn fn = handler_ex;
        console_fn cfn = console_handler;
        pthread_mutex_unlock(&lock);
        if (d->console) {
            if (cfn)
                cfn(d->event_type);
        } else if (fn) {
            fn(d->control, d->event_type, d->data, handler_context);
        }
        if (d->data) {
            memset(d->data, 0, *(uint32_t *)d->data);
            free(d->data);
        }
        free(d);
        pthread_mutex_lock(&lock);
    }
    return NULL;
}

/* A device came or went: every notification on its interface class hears it. */
static void interface_event(const char *name, uint32_t event_type)
{
    int dev = dev_of_name(name);
    if (pnp_off)
        return;
    for (int i = 0; i < MAX_HANDLES; i++) {
        struct handle *n = &handles[i];
        if (!n->used || n->kind != 'n' || !n->by_guid || n->dev != dev)
            continue;
        uint32_t size = 28 + 2 * 64;
        uint8_t *b = calloc(1, size);
        memcpy(b, &size, 4);
        uint32_t type = DBT_DEVTYP_DEVICEINTERFACE;
        memcpy(b + 4, &type, 4);
        memcpy(b + 12, dev_guids[dev], 16);
        device_path(name, (char16 *)(b + 28));
        logf_("PnP %s %s", event_type == DBT_DEVICEARRIVAL ? "arrival" : "removecomplete", name);
        enqueue(SERVICE_CONTROL_DEVICEEVENT, event_type, b, 0);
    }
}

/* An event of an open device: every notification on its handle gets it. */
static void handle_event(int dev, uint32_t event_type, const uint8_t *guid, const void *data, uint32_t len)
{
    for (int i = 0; i < MAX_HANDLES; i++) {
        struct handle *n = &handles[i];
        if (!n->used || n->kind != 'n' || n->by_guid || !n->device || n->dev != dev)
            continue;
        uint32_t size = DBH_DATA + len;
        uint8_t *b = calloc(1, size + 4);
        struct dev_broadcast_handle *h = (struct dev_broadcast_handle *)b;
        h->size = size;
        h->devicetype = DBT_DEVTYP_HANDLE;
        h->handle = n->device;
        h->hdevnotify = n;
        if (guid)
            memcpy(h->eventguid, guid, 16);
        h->nameoffset = -1;
        if (len)
            memcpy(b + DBH_DATA, data, len);
        enqueue(SERVICE_CONTROL_DEVICEEVENT, event_type, b, 0);
    }
}

/* A radio control event: bEventType, wEvent, bEventContext, then body. */
static void rc_event(uint8_t type, uint16_t event, uint8_t context, const uint8_t *body, uint32_t len)
{
    uint8_t b[512];
    b[0] = type;
    memcpy(b + 1, &event, 2);
    b[3] = context;
    if (len)
        memcpy(b + 4, body, len);
    logf_("event type=%u wEvent=0x%04x", type, event);
    handle_event(DEV_CTRL, DBT_CUSTOMEVENT, uwb_event_guid, b, 4 + len);
}

/* ---------------------------------------------------------------------------------------- */
/* The radio behind the control driver. */

static int channel = 9, beaconing, tx_power, on_battery;
static uint8_t busy[256], filtered[256];
static uint8_t mac[6] = { 0x02, 0x00, 0x00, 0x00, 0x00, 0x01 }, dev_addr[2] = { 0x01, 0x00 };
static uint8_t ies[256];
static int ies_len;

/* Clients of the HWA and NDIS drivers, started by StartClient: their handles and versions. */
static void *client_handle[DEV_COUNT];
static const uint16_t versions[DEV_COUNT][4] = { { 1, 2, 3, 4 }, { 2, 0, 5, 1 }, { 3, 1, 0, 7 }, { 0 } };

/* Remote Wireless USB devices in range. */
#define MAX_REMOTES 16
struct remote {
    int used;
    uint8_t cdid[16], ck[16], mac[6];
    uint16_t mboa;
    int32_t rssi, lqi;
};
static struct remote remotes[MAX_REMOTES];

/* A Guid's text into the byte order .NET and Windows keep it in. */
static int parse_guid(const char *s, uint8_t *g)
{
    unsigned int d1, d2, d3, b[8];
    if (sscanf(s, "%8x-%4x-%4x-%2x%2x-%2x%2x%2x%2x%2x%2x", &d1, &d2, &d3, &b[0], &b[1], &b[2], &b[3], &b[4], &b[5], &b[6], &b[7]) != 11)
        return 0;
    memcpy(g, &d1, 4);
    uint16_t w2 = (uint16_t)d2, w3 = (uint16_t)d3;
    memcpy(g + 4, &w2, 2);
    memcpy(g + 6, &w3, 2);
    for (int i = 0; i < 8; i++)
        g[8 + i] = (uint8_t)b[i];
    return 1;
}

static void guid_text(const uint8_t *g, char *out)
{
    uint32_t d1;
    uint16_t d2, d3;
    memcpy(&d1, g, 4);
    memcpy(&d2, g + 4, 2);
    memcpy(&d3, g + 6, 2);
    sprintf(out, "%08x-%04x-%04x-%02x%02x-%02x%02x%02x%02x%02x%02x", d1, d2, d3, g[8], g[9], g[10], g[11], g[12], g[13], g[14], g[15]);
}

static struct remote *find_remote(const uint8_t *cdid)
{
    for (int i = 0; i < MAX_REMOTES; i++)
        if (remotes[i].used && memcmp(remotes[i].cdid, cdid, 16) == 0)
            return &remotes[i];
    return NULL;
}

/* A message of the HWA driver's client: CLIENT_MSG_HDR (Msg, Device) then the request parms
 * (remote's Guid, local and remote IDs, initiator, status, one byte); an address change comes
 * with 8 bytes of header. */
static void client_message(uint32_t msg, const uint8_t *cdid, uint16_t remote_id)
{
    uint8_t b[64] = { 0 };
    int at = (msg == MSG_REPORT_DEVICE_ADDRESS_CHANGE) ? 8 : 4 + (int)sizeof(void *);
    memcpy(b, &msg, 4);
    if (at > 8)
        memcpy(b + 4, &client_handle[DEV_HWA], sizeof(void *));
    memcpy(b + at, cdid, 16);
    memcpy(b + at + 18, &remote_id, 2);
    handle_event(DEV_HWA, DBT_CUSTOMEVENT, client_event_guid, b, at + 29);
}

static void hex(const uint8_t *p, int n, char *out)
{
    for (int i = 0; i < n; i++)
        sprintf(out + 2 * i, "%02x", p[i]);
    out[2 * n] = 0;
}

static int channel_supported(int c)
{
    return c >= 9 && c <= 15;
}

/* DRP IEs, as the radio got them: each IE's control, target and allocations. */
static void log_drp_ies(const uint8_t *p, int len)
{
    char line[1024];
    int n = snprintf(line, sizeof line, "RC set DRP IEs:");
    for (int i = 0; i + 6 <= len && p[i + 1] >= 4 && n < 900; i += 2 + p[i + 1]) {
        uint16_t control, target;
        memcpy(&control, p + i + 2, 2);
        memcpy(&target, p + i + 4, 2);
        n += snprintf(line + n, sizeof line - n, " [id=%u control=0x%04x target=0x%04x allocs=", p[i], control, target);
        for (int a = i + 6; a + 4 <= i + 2 + p[i + 1] && n < 900; a += 4) {
            uint16_t zone, mas;
            memcpy(&zone, p + a, 2);
            memcpy(&mas, p + a + 2, 2);
            n += snprintf(line + n, sizeof line - n, "%s%04x:%04x", a == i + 6 ? "" : ",", zone, mas);
        }
        n += snprintf(line + n, sizeof line - n, "]");
    }
    logf_("%s", line);
}

static int rc_command(const uint8_t *buf, int size)
{
    if (size < 12)
        return ERROR_INVALID_FUNCTION;
    uint8_t type = buf[8], context = buf[11];
    uint16_t command, u16;
    memcpy(&command, buf + 9, 2);
    const uint8_t *p = buf + 12;
    uint8_t result = 0, answer[8] = { 0 };
    if (type == EVT_RM && command == RM_GET_RADIO) {
        logf_("RM get radio: %s", beaconing ? "on" : "off");
        answer[0] = (uint8_t)beaconing;
        rc_event(EVT_RM, RM_GET_RADIO, context, answer, 1);
        return 0;
    }
    switch (command) {
    case CMD_RESET:
        logf_("RC reset");
        beaconing = 0;
        rc_event(type, command, context, &result, 1);
        return 0;
    case CMD_CHANNEL_CHANGE:
        if (channel_supported(p[1]))
            channel = p[1];
        else
            result = RESULT_INVALID_PARAM;
        logf_("RC channel change %u result=%u", p[1], result);
        rc_event(type, command, context, &result, 1);
        return 0;
    case CMD_SET_TX_POWER:
        if (p[0] <= 7)
            tx_power = p[0];
        else
            result = RESULT_UNSUPPORTED_POWER_LEVEL;
        logf_("RC set tx power %u result=%u", p[0], result);
        rc_event(type, command, context, &result, 1);
        return 0;
    case CMD_START_BEACON:
        memcpy(&u16, p, 2);
        if (!channel_supported(p[2]))
            result = RESULT_INVALID_PARAM;
        else if (busy[p[2]])
            result = RESULT_NO_SLOTS;
        logf_("RC start beacon channel=%u bpst=%u result=%u", p[2], u16, result);
        rc_event(type, command, context, &result, 1);
        if (!result) {
            channel = p[2];
            beaconing = 1;
            rc_event(EVT_RM, RM_RADIO_ON, 0, NULL, 0);
        }
        return 0;
    case CMD_STOP_BEACON:
        logf_("RC stop beacon");
        rc_event(type, command, context, &result, 1);
        beaconing = 0;
        rc_event(EVT_RM, RM_RADIO_OFF, 0, NULL, 0);
        return 0;
    case CMD_SET_DRP_IE:
        memcpy(&u16, p, 2);
        if (12 + 2 + u16 > size)
            return ERROR_INVALID_FUNCTION;
        log_drp_ies(p + 2, u16);
        answer[2] = result;
        rc_event(type, command, context, answer, 3);
        return 0;
    case CMD_DEV_ADDR: {
        int wide = p[0] & 2, len = wide ? 6 : 2;
        uint8_t *addr = wide ? mac : dev_addr;
        char text[16];
        if (size < 13)
            return ERROR_INVALID_FUNCTION;
        if ((p[0] & 1) && size >= 13 + len) {
            if (!wide && p[1] == 0xff && p[2] == 0xff)
                result = RESULT_INVALID_PARAM;
            else
                memcpy(addr, p + 1, len);
        }
        hex(addr, len, text);
        logf_("RC %s %s address %s result=%u", (p[0] & 1) ? "set" : "get", wide ? "mac" : "dev", text, result);
        memcpy(answer, addr, len);
        uint8_t body[7] = { 0 };
        memcpy(body, answer, 6);
        body[6] = result;
        rc_event(type, command, context, body, 7);
        return 0;
    }
    case CMD_GET_IE: {
        uint8_t body[258];
        memcpy(body, &ies_len, 2);
        memcpy(body + 2, ies, ies_len);
        logf_("RC get IEs length=%d", ies_len);
        rc_event(type, command, context, body, 2 + ies_len);
        return 0;
    }
    case CMD_SET_IE: {
        char text[520];
        memcpy(&u16, p, 2);
        if (12 + 2 + u16 > size || u16 > (int)sizeof ies)
            return ERROR_INVALID_FUNCTION;
        int i = 0;
        while (i + 2 <= u16 && i + 2 + p[2 + i + 1] <= u16)
            i += 2 + p[2 + i + 1];
        if (i != u16) {
            result = RESULT_INVALID_PARAM;
        } else {
            memcpy(ies, p + 2, u16);
            ies_len = u16;
        }
        hex(p + 2, u16, text);
        logf_("RC set IEs %s result=%u", text, result);
        uint16_t remaining = (uint16_t)(sizeof ies - ies_len);
        memcpy(answer, &remaining, 2);
        answer[2] = result;
        rc_event(type, command, context, answer, 3);
        return 0;
    }
    case CMD_SCAN:
        memcpy(&u16, p + 2, 2);
        if (p[1] != 3 && !channel_supported(p[0]))
            result = RESULT_INVALID_PARAM;
        logf_("RC scan channel=%u state=%u start=%u result=%u", p[0], p[1], u16, result);
        rc_event(type, command, context, &result, 1);
        return 0;
    case CMD_SET_BEACON_FILTER: {
        char text[16];
        hex(p, 6, text);
        logf_("RC beacon filter slots=%s enable=%u", text, p[6]);
        rc_event(type, command, context, &result, 1);
        return 0;
    }
    case CMD_SLEEP:
        if (p[1] == 0)
            result = RESULT_INVALID_PARAM;
        logf_("RC sleep count=%u duration=%u enable=%u result=%u", p[0], p[1], p[2], result);
        rc_event(type, command, context, &result, 1);
        return 0;
    case CMD_VENDOR: {
        char text[520];
        uint8_t body[258];
        memcpy(&u16, p, 2);
        if (12 + 2 + u16 > size || u16 > 256)
            return ERROR_INVALID_FUNCTION;
        hex(p + 2, u16, text);
        logf_("RC vendor type=%u command=0x%04x data=%s", type, command, text);
        body[0] = result;
        memcpy(body + 1, p + 2, u16);
        rc_event(type, CMD_VENDOR, context, body, 1 + u16);
        return 0;
    }
    case CMD_SET_NOTIFICATION_FILTER:
        memcpy(&u16, p, 2);
        if (u16 < 256)
            filtered[u16] = p[2] != 0;
        else
            result = RESULT_INVALID_PARAM;
        logf_("RC notification filter 0x%04x %s result=%u", u16, p[2] ? "on" : "off", result);
        rc_event(type, command, context, &result, 1);
        return 0;
    default:
        logf_("RC unknown command 0x%04x", command);
        return ERROR_INVALID_FUNCTION;
    }
}

/* ---------------------------------------------------------------------------------------- */
/* The HWA and NDIS drivers, and what the control driver knows of them and of the remotes. */

/* CLIENT_START_PARMS: Status, Size, hClient, a byte, the host's Guid, two parameter bytes. */
static int start_client(int dev, uint8_t *buf, int size)
{
    int at = 8 + (int)sizeof(void *);
    char host[40];
    if (size < at + 1 + 16 + 2)
        return ERROR_INVALID_FUNCTION;
    client_handle[dev] = (void *)(uintptr_t)(0x1000 + dev);
    memcpy(buf + 8, &client_handle[dev], sizeof(void *));
    guid_text(buf + at + 1, host);
    logf_("%s start client host=%s", dev_names[dev], host);
    return 0;
}

/* The handshake's crypto, on the rules of the device layer's Handshake.cs: a CBC-MAC of AES-128
 * over a header block (0x59, the 13-byte nonce), a block of the length and the 14-byte label and
 * the message, encrypted with the counter block (0x01, the nonce); 8 bytes of it each time. */
static void aes128(const uint8_t *key, const uint8_t *in, uint8_t *out)
{
    EVP_CIPHER_CTX *ctx = EVP_CIPHER_CTX_new();
    int n;
    EVP_EncryptInit_ex(ctx, EVP_aes_128_ecb(), NULL, key, NULL);
    EVP_CIPHER_CTX_set_padding(ctx, 0);
    EVP_EncryptUpdate(ctx, out, &n, in, 16);
    EVP_CIPHER_CTX_free(ctx);
}

static void ccm_mac(const uint8_t *nonce, const char *label, const uint8_t *msg, int len, const uint8_t *key, uint8_t *mac)
{
    uint8_t b[8][16], x[16] = { 0 }, a[16] = { 0 };
    memset(b, 0, sizeof b);
    b[0][0] = 0x59;
    memcpy(&b[0][1], nonce, 13);
    b[1][0] = (uint8_t)((len + 14) >> 8);
    b[1][1] = (uint8_t)(len + 14);
    memcpy(&b[1][2], label, 14);
    memcpy(&b[2][0], msg, len);
    for (int i = 0; i < (len + 15) / 16 + 2; i++) {
        for (int j = 0; j < 16; j++)
            x[j] ^= b[i][j];
        aes128(key, x, x);
    }
    a[0] = 0x01;
    memcpy(a + 1, nonce, 13);
    aes128(key, a, a);
    for (int j = 0; j < 8; j++)
        mac[j] = a[j] ^ x[j];
}

static void prf(uint8_t *nonce, const char *label, const uint8_t *msg, int len, int bits, const uint8_t *key, uint8_t *out)
{
    for (int i = 0; i < (bits + 63) / 64; i++) {
        ccm_mac(nonce, label, msg, len, key, out + 8 * i);
        nonce[0]++;
    }
    nonce[0] = 0;
}

/* HANDSHAKE_PARMS: Status, Size, hClient, usRemoteID, then the 46-byte frame (number, status,
 * TKID, a byte, CDID, nonce, MIC). The remote device answers message 1 with message 2 in the
 * same buffer and checks message 3; SendPTKKey gives it the key (TKID, key in the CDID's place). */
static uint8_t handshake_keys[32];

static int handshake(int function, uint8_t *buf, int size)
{
    int at = 8 + (int)sizeof(void *) + 2;
    uint8_t *m = buf + at, nonce[13] = { 0 }, mic[8], pair[32];
    char cdid[40], key[40];
    if (size < at + 46)
        return ERROR_INVALID_FUNCTION;
    if (function == IFC_SEND_PTK_KEY) {
        hex(m + 6, 16, key);
        logf_("hwa install key %s", key);
        return 0;
    }
    struct remote *r = find_remote(m + 6);
    guid_text(m + 6, cdid);
    if (!r)
        return ERROR_FILE_NOT_FOUND;
    memcpy(nonce + 6, m + 2, 3);
    memcpy(nonce + 9, buf + at - 2, 2);
    if (m[0] == 1) {
        uint8_t dnonce[16];
        logf_("hwa handshake 1 %s", cdid);
        pthread_mutex_unlock(&lock);
        usleep(500 * 1000);     /* the air between host and device */
        pthread_mutex_lock(&lock);
        RAND_bytes(dnonce, 16);
        memcpy(pair, m + 22, 16);
        memcpy(pair + 16, dnonce, 16);
        prf(nonce, "Pair-wise keys", pair, 32, 256, r->ck, handshake_keys);
        m[0] = 2;
        m[1] = 0;
        memcpy(m + 22, dnonce, 16);
        prf(nonce, "out-of-bandMIC", m, 38, 64, handshake_keys, m + 38);
        return 0;
    }
    prf(nonce, "out-of-bandMIC", m, 38, 64, handshake_keys, mic);
    if (m[0] != 3 || memcmp(mic, m + 38, 8)) {
        logf_("hwa handshake 3 %s MIC wrong", cdid);
        return ERROR_INVALID_FUNCTION;
    }
    hex(handshake_keys + 16, 16, key);
    logf_("hwa handshake 3 %s device key %s", cdid, key);
    return 0;
}

/* The NDIS driver's address map, changed by SetClientData: Status, hClient, the data's size,
 * then a UWB_NDIS_CMD (type, size, MAC, MBOA address, data rate). */
#define MAX_MAPS 16
static struct { int used; uint8_t mac[6]; uint16_t mboa; } maps[MAX_MAPS];

static int ndis_command(uint8_t *buf, int size)
{
    int at = 4 + (int)sizeof(void *) + 2;
    uint16_t type, mboa;
    char mac[16];
    if (size < at + 16)
        return ERROR_INVALID_FUNCTION;
    memcpy(&type, buf + at, 2);
    memcpy(&mboa, buf + at + 10, 2);
    hex(buf + at + 4, 6, mac);
    int i = 0;
    while (i < MAX_MAPS && !(maps[i].used && memcmp(maps[i].mac, buf + at + 4, 6) == 0))
        i++;
    if (type == 0) {
        for (int j = 0; i == MAX_MAPS && j < MAX_MAPS; j++)
            if (!maps[j].used)
                i = j;
        if (i == MAX_MAPS)
            return ERROR_INVALID_FUNCTION;
        maps[i].used = 1;
        memcpy(maps[i].mac, buf + at + 4, 6);
        maps[i].mboa = mboa;
        logf_("ndis map add %s -> 0x%04x", mac, mboa);
        return 0;
    }
    if (type == 1 && i < MAX_MAPS) {
        maps[i].used = 0;
        logf_("ndis map delete %s", mac);
        return 0;
    }
    return ERROR_INVALID_FUNCTION;
}

/* REMOTE_CONNECT_DISCONNECT_PARMS: Status, Size, hClient, bConnect, bDisconnectAll, Guid, ... */
static int disconnect_device(uint8_t *buf, int size)
{
    int at = 8 + (int)sizeof(void *);
    char cdid[40];
    if (size < at + 2 + 16)
        return ERROR_INVALID_FUNCTION;
    guid_text(buf + at + 2, cdid);
    logf_("hwa %s %s all=%u", buf[at] ? "connect" : "disconnect", cdid, buf[at + 1]);
    return 0;
}

/* UWB_GET_VERSIONS_PARMS: Status, Size, HciType, usNumClients, the host's four numbers, then
 * each client's handle and four numbers. */
static int get_versions(uint8_t *buf, int size)
{
    int entry = (int)sizeof(void *) + 8, n = 0;
    uint32_t hci = 1;
    memcpy(buf + 8, &hci, 4);
    memcpy(buf + 14, versions[DEV_CTRL], 8);
    for (int d = DEV_HWA; d <= DEV_NDIS; d++) {
        if (!client_handle[d] || 22 + (n + 1) * entry > size)
            continue;
        memcpy(buf + 22 + n * entry, &client_handle[d], sizeof(void *));
        memcpy(buf + 22 + n * entry + sizeof(void *), versions[d], 8);
        n++;
    }
    uint16_t count = (uint16_t)n;
    memcpy(buf + 12, &count, 2);
    logf_("ctrl versions clients=%d", n);
    return 0;
}

/* REMOTE_LINK_PARMS: Status, MAC, MBOA address, RSSI, LQI of a remote in range. */
static int remote_link(uint8_t *buf, int size)
{
    uint16_t mboa;
    if (size < 20)
        return ERROR_INVALID_FUNCTION;
    memcpy(&mboa, buf + 10, 2);
    for (int i = 0; i < MAX_REMOTES; i++) {
        struct remote *r = &remotes[i];
        if (r->used && (memcmp(r->mac, buf + 4, 6) == 0 || r->mboa == mboa)) {
            memcpy(buf + 4, r->mac, 6);
            memcpy(buf + 10, &r->mboa, 2);
            memcpy(buf + 12, &r->rssi, 4);
            memcpy(buf + 16, &r->lqi, 4);
            logf_("ctrl link 0x%04x rssi=%d lqi=%d", r->mboa, r->rssi, r->lqi);
            return 0;
        }
    }
    logf_("ctrl link 0x%04x not in range", mboa);
    return ERROR_FILE_NOT_FOUND;
}

/* The cable-association driver and the cable device behind it. Its buffers: Status, dataLen,
 * then the parameters at 6 (out) or an index byte at 6 and the parameters at 7 (in). */
#define CABLE_GET_ASSOC_INFO 1
#define CABLE_SET_ASSOC_RESPONSE 2
#define CABLE_GET_ASSOC_REQUEST 3
#define CABLE_SET_CC_DATA_SUCCESS 4

static int cable(const char *name, int function, uint8_t *buf, int size)
{
    char path[1100], cdid_text[64] = "", device_name[64] = "", chid[40], cdid[40], ck[40];
    snprintf(path, sizeof path, "%s/devices/%s", dir, name);
    FILE *f = fopen(path, "r");
    if (f) {
        if (fscanf(f, "%63s %63[^\n]", cdid_text, device_name) < 1)
            cdid_text[0] = 0;
        fclose(f);
    }
    switch (function) {
    case CABLE_GET_ASSOC_INFO: {
        /* ASSOCIATION_INFORMATION: length, one request (index 0, cable type 1, 120 bytes) */
        if (size < 6 + 15)
            return ERROR_INVALID_FUNCTION;
        uint16_t length = 15, type = 1;
        uint32_t info_size = 120;
        memset(buf + 6, 0, 15);
        memcpy(buf + 6, &length, 2);
        buf[8] = 1;
        memcpy(buf + 13, &type, 2);
        memcpy(buf + 17, &info_size, 4);
        logf_("cable %s association info", name);
        return 0;
    }
    case CABLE_GET_ASSOC_REQUEST: {
        /* DEVICE_INFO: the CDID at 24, the name's length at 54 and its UTF-16 at 56 */
        uint8_t *d = buf + 6;
        if (size < 6 + 120 || !parse_guid(cdid_text, d + 24))
            return ERROR_INVALID_FUNCTION;
        uint16_t n = (uint16_t)(2 * strlen(device_name) > 64 ? 64 : 2 * strlen(device_name));
        memcpy(d + 54, &n, 2);
        for (int i = 0; i < n / 2; i++) {
            d[56 + 2 * i] = (uint8_t)device_name[i];
            d[57 + 2 * i] = 0;
        }
        logf_("cable %s request cdid=%s name=%s", name, cdid_text, device_name);
        return 0;
    }
    case CABLE_SET_ASSOC_RESPONSE: {
        /* HOST_INFO: the CHID at 16, the name's length at 40 and its UTF-16 at 42 */
        const uint8_t *h = buf + 7;
        char host[40] = "";
        if (size < 7 + 42)
            return ERROR_INVALID_FUNCTION;
        uint16_t n;
        memcpy(&n, h + 40, 2);
        for (int i = 0; i < n / 2 && i < 32 && 7 + 42 + 2 * i < size; i++)
            host[i] = (char)h[42 + 2 * i];
        guid_text(h + 16, chid);
        logf_("cable %s host chid=%s name=%s", name, chid, host);
        return 0;
    }
    case CABLE_SET_CC_DATA_SUCCESS: {
        /* CC_DATA_SUCCESS: the connection context (CHID, CDID, CK) at 24 */
        const uint8_t *c = buf + 7 + 24;
        if (size < 7 + 72)
            return ERROR_INVALID_FUNCTION;
        guid_text(c, chid);
        guid_text(c + 16, cdid);
        guid_text(c + 32, ck);
        logf_("cable %s CC chid=%s cdid=%s ck=%s", name, chid, cdid, ck);
        struct remote *r = find_remote(c + 16);
        for (int i = 0; !r && i < MAX_REMOTES; i++)
            if (!remotes[i].used) {
                r = &remotes[i];
                memset(r, 0, sizeof *r);
                r->used = 1;
                memcpy(r->cdid, c + 16, 16);
            }
        if (r)
            memcpy(r->ck, c + 32, 16);
        return 0;
    }
    }
    return ERROR_INVALID_FUNCTION;
}

/* ---------------------------------------------------------------------------------------- */
/* The world. */

static void world_command(char *line)
{
    char word[64], data[1024] = "";
    unsigned long a = 0, b = 0;
    if (sscanf(line, "%63s %lu", word, &a) < 1)
        return;
    logf_("world %s", line);
    if (!strcmp(word, "notify") && sscanf(line, "%*s %lu %li %1023s", &a, (long *)&b, data) >= 2) {
        uint8_t body[512];
        int n = 0;
        for (; data[2 * n] && data[2 * n + 1] && n < (int)sizeof body; n++)
            sscanf(data + 2 * n, "%2hhx", &body[n]);
        if (a == EVT_CHIP && b < sizeof filtered && filtered[b])
            logf_("notification 0x%04lx filtered out", b);
        else
            rc_event((uint8_t)a, (uint16_t)b, 0, body, n);
        return;
    }
    if (!strcmp(word, "stop"))
        enqueue(SERVICE_CONTROL_STOP, 0, NULL, 0);
    else if (!strcmp(word, "shutdown"))
        enqueue(SERVICE_CONTROL_SHUTDOWN, 0, NULL, 0);
    else if (!strcmp(word, "session"))
        enqueue(SERVICE_CONTROL_SESSIONCHANGE, (uint32_t)a, NULL, 0);
    else if (!strcmp(word, "power"))
        enqueue(SERVICE_CONTROL_POWEREVENT, (uint32_t)a, NULL, 0);
    else if (!strcmp(word, "console"))
        enqueue(0, (uint32_t)a, NULL, 1);
    else if (!strcmp(word, "device")) {
        char cdid[64], ck[64], mac_text[32];
        struct remote r;
        unsigned int mboa;
        memset(&r, 0, sizeof r);
        r.used = 1;
        if (sscanf(line, "%*s %63s %63s %31s %x %d %d", cdid, ck, mac_text, &mboa, &r.rssi, &r.lqi) == 6
            && parse_guid(cdid, r.cdid) && parse_guid(ck, r.ck)) {
            for (int i = 0; i < 6; i++)
                sscanf(mac_text + 2 * i, "%2hhx", &r.mac[i]);
            r.mboa = (uint16_t)mboa;
            struct remote *slot = find_remote(r.cdid);
            for (int i = 0; !slot && i < MAX_REMOTES; i++)
                if (!remotes[i].used)
                    slot = &remotes[i];
            if (slot)
                *slot = r;
        }
    } else if (!strcmp(word, "leave") || !strcmp(word, "disconnected") || !strcmp(word, "addresschange") || !strcmp(word, "connect")) {
        char cdid[64];
        uint8_t g[16];
        unsigned int id = 0;
        if (sscanf(line, "%*s %63s %x", cdid, &id) >= 1 && parse_guid(cdid, g)) {
            struct remote *r = find_remote(g);
            if (word[0] == 'l' && r)
                r->used = 0;
            else if (word[0] == 'd')
                client_message(MSG_REPORT_DEVICE_DISCONNECTED, g, 0);
            else if (word[0] == 'c' && r)
                client_message(MSG_REQUEST_INITIATE_SECURE_CONNECTION, g, r->mboa);
            else if (word[0] == 'a')
                client_message(MSG_REPORT_DEVICE_ADDRESS_CHANGE, g, (uint16_t)id);
        }
    } else if (!strcmp(word, "pnp")) {
        pnp_off = strstr(line, "off") != NULL;
    } else if (!strcmp(word, "queryremove")) {
        handle_event(DEV_CTRL, DBT_DEVICEQUERYREMOVE, NULL, NULL, 0);
    } else if (!strcmp(word, "queryremovefailed")) {
        handle_event(DEV_CTRL, DBT_DEVICEQUERYREMOVEFAILED, NULL, NULL, 0);
    }
    else if (!strcmp(word, "busy") || !strcmp(word, "free"))
        busy[a & 0xff] = word[0] == 'b';
    else if (!strcmp(word, "battery") || !strcmp(word, "mains"))
        on_battery = word[0] == 'b';
}

static void read_world(void)
{
    char path[1100];
    snprintf(path, sizeof path, "%s/in", dir);
    struct dirent **names;
    int n = scandir(path, &names, NULL, by_name);
    for (int i = 0; i < n; i++) {
        char file[1400];
        snprintf(file, sizeof file, "%s/%s", path, names[i]->d_name);
        struct stat st;
        if (names[i]->d_name[0] != '.' && stat(file, &st) == 0 && S_ISREG(st.st_mode)) {
            FILE *f = fopen(file, "r");
            char line[2048];
            while (f && fgets(line, sizeof line, f)) {
                line[strcspn(line, "\r\n")] = 0;
                world_command(line);
            }
            if (f)
                fclose(f);
            unlink(file);
        }
        free(names[i]);
    }
    if (n >= 0)
        free(names);
}

static void *world(void *arg)
{
    (void)arg;
    for (;;) {
        usleep(20 * 1000);
        pthread_mutex_lock(&lock);
        char now[MAX_FILES][64];
        int n = device_files(now);
        for (int i = 0; i < MAX_FILES; i++) {
            int found = 0;
            for (int j = 0; j < n; j++)
                found |= !strcmp(present[i], now[j]);
            if (present[i][0] && !found)
                interface_event(present[i], DBT_DEVICEREMOVECOMPLETE);
        }
        for (int j = 0; j < n; j++) {
            int found = 0;
            for (int i = 0; i < MAX_FILES; i++)
                found |= !strcmp(present[i], now[j]);
            if (!found)
                interface_event(now[j], DBT_DEVICEARRIVAL);
        }
        memset(present, 0, sizeof present);
        memcpy(present, now, n * sizeof now[0]);
        read_world();
        pthread_mutex_unlock(&lock);
    }
    return NULL;
}

/* ---------------------------------------------------------------------------------------- */
/* advapi32: the service control manager. */

void *RegisterServiceCtrlHandlerExW(const char16 *name, handler_ex_fn fn, void *context)
{
    pthread_mutex_lock(&lock);
    const char *d = getenv("UWB_STANDIN_DIR");
    snprintf(dir, sizeof dir, "%s", d ? d : ".");
    char sub[1100];
    snprintf(sub, sizeof sub, "%s/in", dir);
    mkdir(sub, 0755);
    snprintf(sub, sizeof sub, "%s/devices", dir);
    mkdir(sub, 0755);
    char service[256];
    to_ascii(name, service, sizeof service);
    logf_("RegisterServiceCtrlHandlerEx %s", service);
    handler_ex = fn;
    handler_context = context;
    if (!started) {
        started = 1;
        device_files(present);
        pthread_t t;
        pthread_create(&t, NULL, dispatcher, NULL);
        pthread_create(&t, NULL, world, NULL);
    }
    pthread_mutex_unlock(&lock);
    return (void *)&handler_ex;
}

int SetServiceStatus(void *h, const uint32_t *status)
{
    (void)h;
    pthread_mutex_lock(&lock);
    logf_("SetServiceStatus state=%u", status[1]);
    pthread_mutex_unlock(&lock);
    return 1;
}

/* kernel32 */

int SetConsoleCtrlHandler(console_fn fn, int add)
{
    pthread_mutex_lock(&lock);
    console_handler = add ? fn : NULL;
    pthread_mutex_unlock(&lock);
    return 1;
}

int GetSystemPowerStatus(uint8_t *status)
{
    pthread_mutex_lock(&lock);
    memset(status, 0, 12);
    status[0] = on_battery ? 0 : 1;
    logf_("GetSystemPowerStatus %s", on_battery ? "battery" : "mains");
    pthread_mutex_unlock(&lock);
    return 1;
}

/* user32: device notifications. */

void *RegisterDeviceNotificationW(void *recipient, const uint8_t *filter, int flags)
{
    (void)recipient;
    (void)flags;
    pthread_mutex_lock(&lock);
    struct handle *n = NULL;
    uint32_t type;
    memcpy(&type, filter + 4, 4);
    if (type == DBT_DEVTYP_DEVICEINTERFACE) {
        int dev = dev_of_guid(filter + 12);
        if (dev >= 0 && (n = new_handle('n'))) {
            n->by_guid = 1;
            n->dev = dev;
            logf_("RegisterDeviceNotification interface %s", dev_names[dev]);
        }
    } else if (type == DBT_DEVTYP_HANDLE) {
        struct handle *device = get_handle(((const struct dev_broadcast_handle *)filter)->handle, 'f');
        if (device && (n = new_handle('n'))) {
            n->device = device;
            n->dev = device->dev;
            logf_("RegisterDeviceNotification handle %s", dev_names[device->dev]);
        }
    }
    if (!n)
        errno = ERROR_INVALID_HANDLE;
    pthread_mutex_unlock(&lock);
    return n;
}

int UnregisterDeviceNotification(void *h)
{
    pthread_mutex_lock(&lock);
    struct handle *n = get_handle(h, 'n');
    if (n) {
        logf_("UnregisterDeviceNotification %s %s", n->by_guid ? "interface" : "handle", dev_names[n->dev]);
        n->used = 0;
    } else {
        errno = ERROR_INVALID_HANDLE;
    }
    pthread_mutex_unlock(&lock);
    return n != NULL;
}

/* setupapi: enumeration of the present interfaces. */

void *SetupDiGetClassDevsW(const uint8_t *guid, void *enumerator, void *parent, int flags)
{
    (void)enumerator;
    (void)parent;
    (void)flags;
    pthread_mutex_lock(&lock);
    struct handle *s = new_handle('s');
    if (s)
        s->dev = dev_of_guid(guid);
    pthread_mutex_unlock(&lock);
    return s ? (void *)s : (void *)-1;
}

int SetupDiEnumDeviceInterfaces(void *set, void *info, const uint8_t *guid, int index, uint8_t *data)
{
    (void)info;
    pthread_mutex_lock(&lock);
    struct handle *s = get_handle(set, 's');
    char files[MAX_FILES][64];
    int n = device_files(files), ok = 0;
    for (int i = 0; s && s->dev >= 0 && i < n && !ok; i++)
        if (dev_of_name(files[i]) == s->dev && index == 0 && memcmp(guid, dev_guids[s->dev], 16) == 0) {
            snprintf(s->name, sizeof s->name, "%.63s", files[i]);
            ok = 1;
        }
    if (ok)
        memcpy(data + 4, guid, 16);
    else
        errno = ERROR_NO_MORE_ITEMS;
    pthread_mutex_unlock(&lock);
    return ok;
}

int SetupDiGetDeviceInterfaceDetailW(void *set, void *data, uint8_t *detail, int size, int *required, void *info)
{
    (void)data;
    (void)info;
    pthread_mutex_lock(&lock);
    struct handle *s = get_handle(set, 's');
    char16 path[64];
    int ok = 0;
    if (s && s->name[0]) {
        device_path(s->name, path);
        int n = 0;
        while (path[n])
            n++;
        *required = 4 + 2 * (n + 1);
        if (detail && size >= *required) {
            memcpy(detail + 4, path, 2 * (n + 1));
            ok = 1;
        } else {
            errno = ERROR_INSUFFICIENT_BUFFER;
        }
    } else {
        errno = ERROR_INVALID_HANDLE;
    }
    pthread_mutex_unlock(&lock);
    return ok;
}

int SetupDiDestroyDeviceInfoList(void *set)
{
    pthread_mutex_lock(&lock);
    struct handle *s = get_handle(set, 's');
    if (s)
        s->used = 0;
    pthread_mutex_unlock(&lock);
    return s != NULL;
}

/* kernel32: the drivers' files. */

void *CreateFileW(const char16 *name, uint32_t access, uint32_t share, void *security, uint32_t creation, uint32_t flags, void *template_)
{
    (void)access; (void)share; (void)security; (void)creation; (void)flags; (void)template_;
    char path[256];
    to_ascii(name, path, sizeof path);
    pthread_mutex_lock(&lock);
    struct handle *f = NULL;
    const char *hash = strrchr(path, '#');
    if (hash && file_present(hash + 1) && (f = new_handle('f'))) {
        f->dev = dev_of_name(hash + 1);
        snprintf(f->name, sizeof f->name, "%s", hash + 1);
    }
    logf_("CreateFile %s%s", path, f ? "" : " failed");
    if (!f)
        errno = ERROR_FILE_NOT_FOUND;
    pthread_mutex_unlock(&lock);
    return f ? (void *)f : (void *)-1;
}

int CloseHandle(void *h)
{
    pthread_mutex_lock(&lock);
    struct handle *f = get_handle(h, 'f');
    if (f) {
        logf_("CloseHandle %s", dev_names[f->dev]);
        client_handle[f->dev] = NULL;
        f->used = 0;
    } else {
        errno = ERROR_INVALID_HANDLE;
    }
    pthread_mutex_unlock(&lock);
    return f != NULL;
}

int DeviceIoControl(void *h, uint32_t code, uint8_t *in, int in_size, uint8_t *out, int out_size, int *returned, void *overlapped)
{
    (void)out; (void)overlapped;
    pthread_mutex_lock(&lock);
    struct handle *f = get_handle(h, 'f');
    int function = (int)((code >> 2) & 0xfff) - 0x800;
    int error = ERROR_INVALID_HANDLE;
    if (f && file_present(f->name)) {
        logf_("DeviceIoControl %s function=%d size=%d", dev_names[f->dev], function, in_size);
        error = ERROR_INVALID_FUNCTION;
        if (f->dev == DEV_CTRL && function == IFC_SEND_EXEC_RC_COMMAND)
            error = rc_command(in, in_size);
        else if (f->dev == DEV_CTRL && function == IFC_GET_VERSION)
            error = get_versions(in, in_size);
        else if (f->dev == DEV_CTRL && function == IFC_GET_DEVICE_REMOTE_ADDRESS_PARAMS)
            error = remote_link(in, in_size);
        else if ((f->dev == DEV_HWA || f->dev == DEV_NDIS) && function == IFC_START_CLIENT)
            error = start_client(f->dev, in, in_size);
        else if (f->dev == DEV_HWA && (function == IFC_SEND_HANDSHAKE || function == IFC_SEND_PTK_KEY))
            error = handshake(function, in, in_size);
        else if (f->dev == DEV_HWA && function == IFC_DISCONNECT_DEVICE)
            error = disconnect_device(in, in_size);
        else if (f->dev == DEV_NDIS && function == IFC_SET_CLIENT_DATA)
            error = ndis_command(in, in_size);
        else if (f->dev == DEV_CABLE)
            error = cable(f->name, function, in, in_size);
    }
    if (!error) {
        memset(in, 0, 4);
        *returned = out_size;
    }
    errno = error;
    pthread_mutex_unlock(&lock);
    return error == 0;
}
