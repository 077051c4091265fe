/*
 * Stand-in for the Windows API calls the library makes through P/Invoke: setupapi.dll, hid.dll,
 * kernel32.dll (CreateFile, CloseHandle, DeviceIoControl) and user32.dll (PostMessage and the
 * window calls FullScreenDetect makes). It is not Windows and no device: one shared library,
 * linked as libsetupapi.so, libhid.so, libkernel32.so and libuser32.so beside the assemblies,
 * that presents the devices and the foreground window read from the file named by the
 * environment variable IXTELIN_WINAPI, and appends each posted window message to the file named
 * by IXTELIN_WINMSG. Layouts are those Mono marshals on Linux x64 (CharSet.Auto strings as UTF-8,
 * Pack=1 structs). Handles are small numbers, as on Windows.
 *
 * Input file, one item a line (hex numbers without 0x, names without spaces, '-' for none):
 *   controller ROOTHUB                      a host controller and the name of its root hub
 *   hub NAME PORTS                          a hub and its port count
 *   usb HUB PORT VID PID BCD MANUFACTURER PRODUCT SERIAL INTERFACES
 *                                           a device on a hub port
 *   exthub HUB PORT CHILD                   hub CHILD plugged into a hub port
 *   hid VID PID MI STATUS FW FWEX DOCK SERIAL LAYOUT EDITION
 *                                           a HID interface answering the feature-report protocol;
 *                                           STATUS done|busy|fail, FW major.minor, FWEX and DOCK
 *                                           a.b.c.d, LAYOUT and EDITION decimal
 *   foreground HWND LEFT TOP RIGHT BOTTOM   the foreground window (none when absent)
 *   screen WIDTH HEIGHT                     the screen size (1920 1080 when absent)
 */
#include <stdint.h>
#include <stdio.h>
#include <stdlib.h>
#include <string.h>

#define MAXN 32
#define INVALID ((intptr_t)-1)

typedef struct { uint32_t d1; uint16_t d2, d3; uint8_t d4[8]; } GUID;
static const GUID hidGuid = { 0x4D1E55B2, 0xF16F, 0x11CF, { 0x88, 0xCB, 0x00, 0x11, 0x11, 0x00, 0x00, 0x30 } };
static const GUID hcdGuid = { 0x3abf6f2d, 0x71c4, 0x462a, { 0x8a, 0x92, 0x1e, 0x68, 0x61, 0xe6, 0xaf, 0x27 } };

typedef struct { char name[64]; int ports; } Hub;
typedef struct { char hub[64]; int port; int isHub; char child[64]; unsigned vid, pid, bcd; char man[64], prod[64], serial[64]; int ifaces; } Usb;
typedef struct { unsigned vid, pid, mi; char status[8], fw[16], fwex[24], dock[24], serial[64]; int layout, edition; uint8_t reply[91]; } Hid;

static char rootHubs[MAXN][64];
static int nCtrl, nHub, nUsb, nHid;
static Hub hubs[MAXN];
static Usb usbs[MAXN];
static Hid hids[MAXN];
static long fgHwnd;
static int fgRect[4], screen[2];

static void load(void)
{
    const char *path = getenv("IXTELIN_WINAPI");
    char line[512], kind[32];
    FILE *f;
    nCtrl = nHub = nUsb = nHid = 0;
    fgHwnd = 0;
    screen[0] = 1920;
    screen[1] = 1080;
    if (path == NULL || (f = fopen(path, "r")) == NULL)
        return;
    while (fgets(line, sizeof line, f) != NULL) {
        if (sscanf(line, "%31s", kind) != 1)
            continue;
        if (!strcmp(kind, "controller") && nCtrl < MAXN) {
            sscanf(line, "%*s %63s", rootHubs[nCtrl++]);
        } else if (!strcmp(kind, "hub") && nHub < MAXN) {
            Hub *h = &hubs[nHub++];
            sscanf(line, "%*s %63s %d", h->name, &h->ports);
        } else if (!strcmp(kind, "usb") && nUsb < MAXN) {
            Usb *u = &usbs[nUsb++];
            memset(u, 0, sizeof *u);
            sscanf(line, "%*s %63s %d %x %x %x %63s %63s %63s %d", u->hub, &u->port, &u->vid, &u->pid, &u->bcd, u->man, u->prod, u->serial, &u->ifaces);
        } else if (!strcmp(kind, "exthub") && nUsb < MAXN) {
            Usb *u = &usbs[nUsb++];
            memset(u, 0, sizeof *u);
            u->isHub = 1;
            u->vid = 0x05E3;
            u->pid = 0x0608;
            strcpy(u->man, "Hub");
            strcpy(u->prod, "USB2.0_Hub");
            sscanf(line, "%*s %63s %d %63s", u->hub, &u->port, u->child);
        } else if (!strcmp(kind, "hid") && nHid < MAXN) {
            Hid *h = &hids[nHid++];
            memset(h, 0, sizeof *h);
            sscanf(line, "%*s %x %x %x %7s %15s %23s %23s %63s %d %d", &h->vid, &h->pid, &h->mi, h->status, h->fw, h->fwex, h->dock, h->serial, &h->layout, &h->edition);
        } else if (!strcmp(kind, "foreground")) {
            sscanf(line, "%*s %ld %d %d %d %d", &fgHwnd, &fgRect[0], &fgRect[1], &fgRect[2], &fgRect[3]);
        } else if (!strcmp(kind, "screen")) {
            sscanf(line, "%*s %d %d", &screen[0], &screen[1]);
        }
    }
    fclose(f);
}

static int findHub(const char *name)
{
    for (int i = 0; i < nHub; i++)
        if (!strcmp(hubs[i].name, name))
            return i;
    return -1;
}

static Usb *findUsb(int hub, int port)
{
    for (int i = 0; i < nUsb; i++)
        if (usbs[i].port == port && !strcmp(usbs[i].hub, hubs[hub].name))
            return &usbs[i];
    return NULL;
}

static void hidPath(int i, char *out)
{
    sprintf(out, "\\\\?\\hid#vid_%04x&pid_%04x&mi_%02x#7&%d", hids[i].vid, hids[i].pid, hids[i].mi, i);
}

/* ---- setupapi.dll and hid.dll ---- */

void HidD_GetHidGuid(GUID *guid) { *guid = hidGuid; }

intptr_t SetupDiGetClassDevs(const GUID *guid, int enumerator, void *parent, int flags)
{
    load();
    if (!memcmp(guid, &hidGuid, sizeof(GUID)))
        return 0x10;
    if (!memcmp(guid, &hcdGuid, sizeof(GUID)))
        return 0x11;
    return INVALID;
}

int SetupDiEnumDeviceInterfaces(intptr_t set, void *devInfo, const GUID *guid, int index, uint8_t *data)
{
    if (index < 0 || index >= (set == 0x10 ? nHid : nCtrl))
        return 0;
    memcpy(data + 4, guid, sizeof(GUID));
    *(int64_t *)(data + 24) = index;
    return 1;
}

int SetupDiGetDeviceInterfaceDetail(intptr_t set, uint8_t *data, uint8_t *detail, int size, int *required, void *devInfo)
{
    int index = (int)*(int64_t *)(data + 24);
    if (set == 0x10)
        hidPath(index, (char *)detail + 4);
    else
        sprintf((char *)detail + 4, "\\\\?\\pci#usbctrl_%d", index);
    return 1;
}

int SetupDiDestroyDeviceInfoList(intptr_t set) { return 1; }

static Hid *hidOf(intptr_t handle)
{
    return (handle >= 0x80 && handle < 0x80 + nHid) ? &hids[handle - 0x80] : NULL;
}

static void version(const char *text, uint8_t *out, int parts)
{
    unsigned v[4] = { 0, 0, 0, 0 };
    sscanf(text, "%u.%u.%u.%u", &v[0], &v[1], &v[2], &v[3]);
    for (int i = 0; i < parts; i++)
        out[i] = (uint8_t)v[i];
}

/* The command is in byte 8; the reply carries the status in byte 1 and the data from byte 9. */
int HidD_SetFeature(intptr_t handle, uint8_t *report, int length)
{
    Hid *h = hidOf(handle);
    if (h == NULL || length < 91)
        return 0;
    memcpy(h->reply, report, 91);
    uint8_t *data = h->reply + 9, status = 0x02;
    switch (report[8]) {
    case 0x81: if (strcmp(h->fw, "-")) version(h->fw, data, 2); else status = 0x03; break;
    case 0x87: if (strcmp(h->fwex, "-")) version(h->fwex, data, 4); else status = 0x03; break;
    case 0x93: if (strcmp(h->dock, "-")) version(h->dock, data, 4); else status = 0x03; break;
    case 0x82: if (strcmp(h->serial, "-")) strncpy((char *)data, h->serial, 22); else status = 0x03; break;
    case 0x86: data[0] = (uint8_t)h->layout; data[1] = (uint8_t)h->edition; break;
    default: status = 0x03; break;
    }
    if (!strcmp(h->status, "busy"))
        status = 0x01;
    else if (!strcmp(h->status, "fail"))
        status = 0x03;
    h->reply[1] = status;
    return 1;
}

int HidD_GetFeature(intptr_t handle, uint8_t *report, int length)
{
    Hid *h = hidOf(handle);
    if (h == NULL || length < 91)
        return 0;
    memcpy(report, h->reply, 91);
    return 1;
}

/* ---- kernel32.dll ---- */

intptr_t CreateFile(const char *path, uint32_t access, int share, void *security, int disposition, int flags, void *templ)
{
    char buf[128];
    int n;
    for (int i = 0; i < nHid; i++) {
        hidPath(i, buf);
        if (!strcmp(path, buf))
            return 0x80 + i;
    }
    if (sscanf(path, "\\\\?\\pci#usbctrl_%d", &n) == 1 && n >= 0 && n < nCtrl)
        return 0x20 + n;
    if (!strncmp(path, "\\\\.\\", 4) && (n = findHub(path + 4)) >= 0)
        return 0x40 + n;
    return INVALID;
}

int CloseHandle(intptr_t handle) { return 1; }

static void putString(uint8_t *desc, const char *text)
{
    size_t len = strlen(text);
    desc[0] = (uint8_t)(2 + 2 * len);
    desc[1] = 0x03;
    memcpy(desc + 2, text, len + 1);
}

static int descriptor(Usb *u, uint8_t *req, int size)
{
    uint16_t value = *(uint16_t *)(req + 6);
    uint8_t *out = req + 12;
    if ((value >> 8) == 3) {
        const char *texts[] = { "", u->man, u->prod, u->serial, "Config", "HID_Interface" };
        putString(out, (value & 0xff) < 6 ? texts[value & 0xff] : "");
        return 1;
    }
    if ((value >> 8) != 2 || size < 12 + 9 + u->ifaces * 25)
        return 0;
    uint8_t config[9] = { 9, 2, 0, 0, (uint8_t)u->ifaces, 1, 4, 0xA0, 50 };
    *(uint16_t *)(config + 2) = (uint16_t)(9 + u->ifaces * 25);
    memcpy(out, config, 9);
    out += 9;
    for (int i = 0; i < u->ifaces; i++) {
        uint8_t iface[9] = { 9, 4, (uint8_t)i, 0, 1, 3, 0, 0, 5 };
        uint8_t hid[9] = { 9, 0x21, 0x11, 0x01, 0, 1, 0x22, 64, 0 };
        uint8_t ep[7] = { 7, 5, (uint8_t)(0x81 + i), 3, 8, 0, 1 };
        memcpy(out, iface, 9);
        memcpy(out + 9, hid, 9);
        memcpy(out + 18, ep, 7);
        out += 25;
    }
    return 1;
}

int DeviceIoControl(intptr_t handle, int code, uint8_t *in, int inSize, uint8_t *out, int outSize, int *returned, void *overlapped)
{
    int hub = (handle >= 0x40 && handle < 0x40 + nHub) ? (int)(handle - 0x40) : -1;
    Usb *u;
    *returned = 0;
    if (code == 0x220408 && handle >= 0x20 && handle < 0x20 + nCtrl) { /* root hub name */
        *(int *)out = (int)strlen(rootHubs[handle - 0x20]);
        strcpy((char *)out + 4, rootHubs[handle - 0x20]);
    } else if (hub < 0) {
        return 0;
    } else if (code == 0x220408) { /* node information */
        memset(out, 0, outSize);
        out[4] = 9;
        out[5] = 0x29;
        out[6] = (uint8_t)hubs[hub].ports;
    } else if (code == 0x220448) { /* node connection information ex */
        int port = *(int *)in;
        if (port < 1 || port > hubs[hub].ports)
            return 0;
        memset(out + 4, 0, outSize - 4);
        if ((u = findUsb(hub, port)) != NULL) {
            uint8_t *d = out + 4;
            d[0] = 18; d[1] = 1; *(uint16_t *)(d + 2) = 0x0200; d[4] = u->isHub ? 9 : 0; d[7] = 64;
            *(uint16_t *)(d + 8) = (uint16_t)u->vid;
            *(uint16_t *)(d + 10) = (uint16_t)u->pid;
            *(uint16_t *)(d + 12) = (uint16_t)u->bcd;
            d[14] = 1; d[15] = 2; d[16] = 3; d[17] = 1;
            out[22] = 1; out[23] = 2; out[24] = (uint8_t)u->isHub; out[25] = (uint8_t)port;
            *(int *)(out + 31) = 1;
        }
    } else if (code == 0x220410) { /* descriptor from node connection */
        if ((u = findUsb(hub, *(int *)in)) == NULL || !descriptor(u, in, inSize))
            return 0;
    } else if (code == 0x220414) { /* node connection name */
        if ((u = findUsb(hub, *(int *)in)) == NULL || !u->isHub)
            return 0;
        *(int *)(out + 4) = (int)strlen(u->child);
        strcpy((char *)out + 8, u->child);
    } else {
        return 0;
    }
    *returned = outSize;
    return 1;
}

/* ---- user32.dll ---- */

int PostMessage(intptr_t hwnd, uint32_t msg, intptr_t wParam, intptr_t lParam)
{
    const char *path = getenv("IXTELIN_WINMSG");
    FILE *f;
    if (path == NULL || (f = fopen(path, "a")) == NULL)
        return 0;
    fprintf(f, "%ld 0x%x %ld %ld\n", (long)hwnd, msg, (long)wParam, (long)lParam);
    fclose(f);
    return 1;
}

intptr_t GetForegroundWindow(void) { load(); return fgHwnd; }
intptr_t GetDesktopWindow(void) { return 0x10010; }
intptr_t GetShellWindow(void) { return 0x10020; }

int GetWindowRect(intptr_t hwnd, int *rect)
{
    load();
    if (hwnd == 0 || hwnd != fgHwnd)
        return 0;
    memcpy(rect, fgRect, sizeof fgRect);
    return 1;
}

int GetSystemMetrics(int index)
{
    load();
    return index == 0 ? screen[0] : index == 1 ? screen[1] : 0;
}
