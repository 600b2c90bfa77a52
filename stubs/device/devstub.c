/*
 * STAND-IN for Windows' device stack and the TUSB926x devices: not a driver, not a device.
 * It exports only the kernel32, hid.dll and setupapi.dll functions that FlashBurner's DllImports
 * name (Mono maps those DLLs here, see mono.config) and simulates the devices listed in the
 * folder $DEVSTUB_DIR, one file SERIAL.dev each holding "VID PID FLASH DRIVER MAJOR.MINOR"
 * (hex IDs; FLASH and DRIVER 0 or 1), so each run sees the state the last run left.
 *
 * Device tree per device: USB device node (USB\VID_v&PID_p\SERIAL) > interface node > HID node
 * (HID interface class), and with the driver in boot loader mode a FlashBurner driver interface
 * node under the USB device node. The HID node answers the report protocol of Hid_9260device;
 * every output report is appended to SERIAL.log. The driver node takes the download IOCTL and
 * writes the image to SERIAL.img; a reset after it brings the device back in normal mode with the
 * VID/PID of the downloaded device descriptor.
 */
#include <dirent.h>
#include <errno.h>
#include <stdint.h>
#include <stdio.h>
#include <stdlib.h>
#include <string.h>
#include <strings.h>
#include <unistd.h>

#define MAX_DEVS 64
#define REPORT_LEN 10
#define HANDLE_BASE 0x7E570000u   /* never a value a file descriptor could have */
#define NODE_BASE 0x100u          /* device node = NODE_BASE + slot * 4 + level */
#define BOOTLOADER_PID 0x926B
#define IOCTL_DOWNLOAD_ROM_DATA 0x222000
#define STATUS_PENDING 0x103
#define STATUS_CANCELLED 0xC0000120u
#define ERROR_IO_PENDING 997
#define CR_SUCCESS 0
#define CR_NO_SUCH_DEVNODE 0x0D
#define WAIT_TIMEOUT 258

typedef struct { uint32_t Data1; uint16_t Data2, Data3; uint8_t Data4[8]; } GUID;
typedef struct { uintptr_t Internal, InternalHigh; uint32_t Offset, OffsetHigh; void *hEvent; } OVERLAPPED;
typedef struct { uint32_t cbSize; GUID InterfaceClassGuid; uint32_t Flags; uintptr_t Reserved; } SP_DEVICE_INTERFACE_DATA;
typedef struct { uint32_t cbSize; GUID ClassGuid; uint32_t DevInst; uintptr_t Reserved; } SP_DEVINFO_DATA;
typedef struct { uint32_t Size; uint16_t VendorID, ProductID, VersionNumber; } HIDD_ATTRIBUTES;
typedef struct { uint16_t Usage, UsagePage, InputReportByteLength, OutputReportByteLength, Rest[28]; } HIDP_CAPS;

static const GUID HID_GUID = {0x4d1e55b2, 0xf16f, 0x11cf, {0x88, 0xcb, 0x00, 0x11, 0x11, 0x00, 0x00, 0x30}};
static const GUID DRIVER_GUID = {0x8aac99c3, 0x2701, 0x4547, {0x99, 0x85, 0x54, 0x31, 0x01, 0xcb, 0x51, 0x47}};

/* Levels of a device's nodes */
enum { USB_NODE, INTERFACE_NODE, HID_NODE, DRIVER_NODE };
static const char *node_format[] = {
    "USB\\VID_%04X&PID_%04X\\%s",
    "USB\\VID_%04X&PID_%04X&MI_00\\7&%s&0&0000",
    "HID\\VID_%04X&PID_%04X&MI_00\\8&%s&0&0000",
    "USB\\VID_%04X&PID_%04X&MI_01\\7&%s&0&0001",
};

struct dev {
    char serial[80];
    unsigned vid, pid, major, minor, new_vid, new_pid;
    int flash, driver, present, downloaded, has_reply, nregs;
    unsigned char reply[REPORT_LEN];
    uint32_t reg_addr[32], reg_val[32];
};
static struct dev devs[MAX_DEVS];
static int ndevs;

enum { H_FREE, H_HID, H_DRIVER, H_EVENT };
struct handle { int kind, dev, signaled; OVERLAPPED *pending; };
static struct handle *handles;
static unsigned nhandles;

struct devset { int driver, n, slots[MAX_DEVS]; };

static const char *dir(void)
{
    const char *d = getenv("DEVSTUB_DIR");
    return d ? d : ".";
}

static FILE *dev_file(struct dev *d, const char *ext, const char *mode)
{
    char path[4096];
    snprintf(path, sizeof path, "%s/%s.%s", dir(), d->serial, ext);
    return fopen(path, mode);
}

static int is_dev_file(const struct dirent *e)
{
    size_t n = strlen(e->d_name);
    return n > 4 && !strcmp(e->d_name + n - 4, ".dev");
}

/* Reads the device files; a device keeps its slot, and so its node numbers, for the process. */
static void load_devices(void)
{
    struct dirent **list;
    int n = scandir(dir(), &list, is_dev_file, alphasort);
    for (int i = 0; i < ndevs; i++)
        devs[i].present = 0;
    for (int i = 0; i < n; i++) {
        char serial[80];
        snprintf(serial, sizeof serial, "%.*s", (int)strlen(list[i]->d_name) - 4, list[i]->d_name);
        free(list[i]);
        int s = 0;
        while (s < ndevs && strcmp(devs[s].serial, serial))
            s++;
        if (s == MAX_DEVS)
            continue;
        struct dev *d = &devs[s];
        if (s == ndevs) {
            strcpy(d->serial, serial);
            ndevs++;
        }
        FILE *f = dev_file(d, "dev", "r");
        if (!f)
            continue;
        d->major = d->minor = 0;
        d->present = fscanf(f, "%x %x %d %d %u.%u", &d->vid, &d->pid, &d->flash, &d->driver, &d->major, &d->minor) >= 4;
        fclose(f);
    }
    if (n > 0)
        free(list);
}

static void save_device(struct dev *d)
{
    FILE *f = dev_file(d, "dev", "w");
    if (!f)
        return;
    fprintf(f, "%04X %04X %d %d %u.%u\n", d->vid, d->pid, d->flash, d->driver, d->major, d->minor);
    fclose(f);
}

static void node_id(int slot, int level, char *buf, size_t len)
{
    snprintf(buf, len, node_format[level], devs[slot].vid, devs[slot].pid, devs[slot].serial);
}

static void interface_path(int slot, int driver, char *buf, size_t len)
{
    snprintf(buf, len, driver ? "\\\\?\\usb#vid_%04x&pid_%04x#%s#{8aac99c3-2701-4547-9985-543101cb5147}"
                              : "\\\\?\\hid#vid_%04x&pid_%04x&mi_00#8&%s&0&0000#{4d1e55b2-f16f-11cf-88cb-001111000030}",
             devs[slot].vid, devs[slot].pid, devs[slot].serial);
}

static void *new_handle(int kind, int dev)
{
    unsigned n = 0;
    while (n < nhandles && handles[n].kind != H_FREE)
        n++;
    if (n == nhandles) {
        nhandles = nhandles ? nhandles * 2 : 64;
        handles = realloc(handles, nhandles * sizeof *handles);
        memset(handles + n, 0, (nhandles - n) * sizeof *handles);
    }
    handles[n] = (struct handle){kind, dev, 0, NULL};
    return (void *)(uintptr_t)(HANDLE_BASE + n);
}

static struct handle *get_handle(void *h, int kind)
{
    uintptr_t n = (uintptr_t)h - HANDLE_BASE;
    if ((uintptr_t)h < HANDLE_BASE || n >= nhandles || handles[n].kind != kind)
        return NULL;
    return &handles[n];
}

static uint32_t *reg(struct dev *d, uint32_t addr)
{
    int i = 0;
    while (i < d->nregs && d->reg_addr[i] != addr)
        i++;
    if (i == d->nregs) {
        if (d->nregs == 32)
            i = 31;
        else
            d->nregs++;
        d->reg_addr[i] = addr;
        d->reg_val[i] = 0;
    }
    return &d->reg_val[i];
}

/* Report offsets as Windows counts them: [0] report ID, [1] command, [2..9] data. */
static void command(struct dev *d, const unsigned char *r)
{
    uint32_t addr, val;
    memset(d->reply, 0, REPORT_LEN);
    d->reply[1] = r[1];
    switch (r[1]) {
    case 0x02: /* reset: after a download the device comes back with the downloaded IDs */
        if (d->downloaded) {
            d->vid = d->new_vid;
            d->pid = d->new_pid;
            d->downloaded = 0;
            save_device(d);
        }
        return;
    case 0x04: /* read register */
        memcpy(&addr, r + 2, 4);
        memcpy(d->reply + 2, r + 2, 4);
        memcpy(d->reply + 6, reg(d, addr), 4);
        break;
    case 0x05: /* write register */
        memcpy(&addr, r + 2, 4);
        memcpy(&val, r + 6, 4);
        *reg(d, addr) = val;
        return;
    case 0x08: /* flash state: 1 means no flash */
        d->reply[2] = !d->flash;
        break;
    case 0x09: /* firmware version "[9].[8]" */
        d->reply[8] = d->minor;
        d->reply[9] = d->major;
        break;
    default: /* 0x01 prepare, 0x03 poison, 0x07 re-program: no reply */
        return;
    }
    d->has_reply = 1;
}

/* ---- setupapi.dll ---- */

void *SetupDiGetClassDevs(const GUID *guid, const char *enumerator, void *hwnd, uint32_t flags)
{
    struct devset *s = calloc(1, sizeof *s);
    load_devices();
    s->driver = !memcmp(guid, &DRIVER_GUID, sizeof *guid);
    if (!s->driver && memcmp(guid, &HID_GUID, sizeof *guid))
        return s;
    for (int i = 0; i < ndevs; i++)
        if (devs[i].present && (!s->driver || (devs[i].driver && devs[i].pid == BOOTLOADER_PID)))
            s->slots[s->n++] = i;
    return s;
}

int SetupDiEnumDeviceInterfaces(struct devset *s, void *devinfo, const GUID *guid, uint32_t index,
                                SP_DEVICE_INTERFACE_DATA *data)
{
    if (index >= (uint32_t)s->n)
        return 0;
    data->InterfaceClassGuid = *guid;
    data->Flags = 1;
    data->Reserved = index;
    return 1;
}

int SetupDiGetDeviceInterfaceDetail(struct devset *s, SP_DEVICE_INTERFACE_DATA *data, char *detail,
                                    uint32_t size, uint32_t *required, SP_DEVINFO_DATA *devinfo)
{
    int slot = s->slots[data->Reserved];
    interface_path(slot, s->driver, detail + 4, size - 4);
    devinfo->DevInst = NODE_BASE + slot * 4 + (s->driver ? DRIVER_NODE : HID_NODE);
    return 1;
}

int SetupDiDestroyDeviceInfoList(struct devset *s)
{
    free(s);
    return 1;
}

int CM_Get_Parent(uint32_t *parent, uint32_t node, uint32_t flags)
{
    static const int up[] = {-1, USB_NODE, INTERFACE_NODE, USB_NODE};
    int level = (node - NODE_BASE) % 4;
    if (node < NODE_BASE || up[level] < 0)
        return CR_NO_SUCH_DEVNODE;
    *parent = node - level + up[level];
    return CR_SUCCESS;
}

int CM_Get_Device_ID(uint32_t node, char *buf, uint32_t len, uint32_t flags)
{
    int slot = (node - NODE_BASE) / 4;
    if (node < NODE_BASE || slot >= ndevs)
        return CR_NO_SUCH_DEVNODE;
    node_id(slot, (node - NODE_BASE) % 4, buf, len);
    return CR_SUCCESS;
}

/* ---- hid.dll ---- */

void HidD_GetHidGuid(GUID *guid)
{
    *guid = HID_GUID;
}

unsigned char HidD_GetAttributes(void *h, HIDD_ATTRIBUTES *a)
{
    struct handle *hd = get_handle(h, H_HID);
    if (!hd)
        return 0;
    a->VendorID = devs[hd->dev].vid;
    a->ProductID = devs[hd->dev].pid;
    a->VersionNumber = 0x0100;
    return 1;
}

unsigned char HidD_GetPreparsedData(void *h, void **data)
{
    *data = h;
    return get_handle(h, H_HID) != NULL;
}

unsigned char HidD_FreePreparsedData(void *data)
{
    return 1;
}

int HidP_GetCaps(void *data, HIDP_CAPS *caps)
{
    memset(caps, 0, sizeof *caps);
    caps->UsagePage = 0xFF00;
    caps->Usage = 1;
    caps->InputReportByteLength = REPORT_LEN;
    caps->OutputReportByteLength = REPORT_LEN;
    return 0x00110000; /* HIDP_STATUS_SUCCESS */
}

/* ---- kernel32.dll ---- */

void *CreateFile(const char *name, uint32_t access, int share, void *security, int disposition, int flags, void *template)
{
    char path[512];
    load_devices();
    for (int i = 0; i < ndevs; i++)
        for (int driver = 0; driver < 2 && devs[i].present; driver++) {
            interface_path(i, driver, path, sizeof path);
            if (!strcasecmp(path, name) && (!driver || devs[i].driver))
                return new_handle(driver ? H_DRIVER : H_HID, i);
        }
    return (void *)(intptr_t)-1;
}

int CloseHandle(void *h)
{
    uintptr_t n = (uintptr_t)h - HANDLE_BASE;
    if ((uintptr_t)h < HANDLE_BASE || n >= nhandles || handles[n].kind == H_FREE)
        return 0;
    handles[n].kind = H_FREE;
    return 1;
}

void *CreateEvent(void *security, int manual_reset, int initial_state, const char *name)
{
    void *h = new_handle(H_EVENT, -1);
    get_handle(h, H_EVENT)->signaled = initial_state;
    return h;
}

/* Events are auto-reset; nothing signals one while the caller waits, so a wait either finds it
 * signalled or times out. */
int WaitForSingleObject(void *h, int ms)
{
    struct handle *ev = get_handle(h, H_EVENT);
    if (ev && ev->signaled) {
        ev->signaled = 0;
        return 0;
    }
    usleep(ms * 1000);
    return WAIT_TIMEOUT;
}

int WriteFile(void *h, const unsigned char *buf, int n, int *written, OVERLAPPED *ov)
{
    struct handle *hd = get_handle(h, H_HID);
    if (!hd || n != REPORT_LEN)
        return 0;
    struct dev *d = &devs[hd->dev];
    FILE *log = dev_file(d, "log", "a");
    if (log) {
        for (int i = 0; i < n; i++)
            fprintf(log, i ? " %02X" : "%02X", buf[i]);
        fputc('\n', log);
        fclose(log);
    }
    command(d, buf);
    *written = n;
    return 1;
}

int ReadFile(void *h, unsigned char *buf, int n, int *read, OVERLAPPED *ov)
{
    struct handle *hd = get_handle(h, H_HID), *ev;
    if (!hd)
        return 0;
    struct dev *d = &devs[hd->dev];
    if (!d->has_reply) {
        ov->Internal = STATUS_PENDING;
        hd->pending = ov;
        errno = ERROR_IO_PENDING;
        return 0;
    }
    n = n < REPORT_LEN ? n : REPORT_LEN;
    memcpy(buf, d->reply, n);
    d->has_reply = 0;
    ov->Internal = 0;
    ov->InternalHigh = n;
    if ((ev = get_handle(ov->hEvent, H_EVENT)))
        ev->signaled = 1;
    if (read)
        *read = n;
    return 1;
}

int GetOverlappedResult(void *h, OVERLAPPED *ov, int *transferred, int wait)
{
    if (ov->Internal != 0)
        return 0;
    *transferred = ov->InternalHigh;
    return 1;
}

int CancelIo(void *h)
{
    struct handle *hd = get_handle(h, H_HID);
    if (!hd)
        return 0;
    if (hd->pending)
        hd->pending->Internal = STATUS_CANCELLED;
    hd->pending = NULL;
    return 1;
}

int DeviceIoControl(void *h, int code, const unsigned char *in, int in_size, void *out, int out_size, int *returned, void *ov)
{
    struct handle *hd = get_handle(h, H_DRIVER);
    /* The device descriptor follows the 3-byte key and 4-byte size; its IDs are at 8 and 10. */
    if (!hd || code != IOCTL_DOWNLOAD_ROM_DATA || in_size < 19)
        return 0;
    struct dev *d = &devs[hd->dev];
    FILE *img = dev_file(d, "img", "wb");
    if (!img)
        return 0;
    fwrite(in, 1, in_size, img);
    fclose(img);
    d->new_vid = in[15] | in[16] << 8;
    d->new_pid = in[17] | in[18] << 8;
    d->downloaded = 1;
    *returned = 0;
    return 1;
}
