/* Stand-in for Windows' user32.dll so RemoteHubAgent.exe runs under Mono on Linux: only the
 * functions Desktop imports. The input desktop is always "Default"; SendInput writes one line per
 * input to standard error and returns the count; GetLastInputInfo reports the time of the last
 * SendInput on the monotonic millisecond clock that Mono's Environment.TickCount reads. */
#include <stdint.h>
#include <stdio.h>
#include <time.h>

typedef struct { int32_t dx, dy, mouseData; uint32_t flags, time; void *extra; } MOUSEINPUT;
typedef struct { uint16_t vk, scan; uint32_t flags, time; void *extra; } KEYBDINPUT;
typedef struct { int32_t type; union { MOUSEINPUT mi; KEYBDINPUT ki; } u; } INPUT;
typedef struct { uint32_t cbSize, dwTime; } LASTINPUTINFO;

static uint32_t ticks(void) { struct timespec t; clock_gettime(CLOCK_MONOTONIC, &t); return (uint32_t)(t.tv_sec * 1000ULL + t.tv_nsec / 1000000); }
static uint32_t last_input;
static int desktop_handle = 1;
__attribute__((constructor)) static void loaded(void) { last_input = ticks(); }

int SetProcessDPIAware(void) { return 1; }
void *OpenInputDesktop(uint32_t flags, int inherit, uint32_t access) { return &desktop_handle; }
int CloseDesktop(void *desktop) { return desktop == &desktop_handle; }
int SetThreadDesktop(void *desktop) { return desktop == &desktop_handle; }
/* UOI_NAME (2) gives the name as UTF-16 with its terminator; length is in bytes. */
int GetUserObjectInformationW(void *handle, int index, uint16_t *info, uint32_t length, uint32_t *needed) {
    static const char name[] = "Default";
    *needed = sizeof name * 2;
    if (handle != &desktop_handle || index != 2 || length < *needed) return 0;
    for (unsigned i = 0; i < sizeof name; i++) info[i] = (uint16_t)name[i];
    return 1;
}
int GetLastInputInfo(LASTINPUTINFO *info) { info->dwTime = last_input; return 1; }
uint32_t SendInput(uint32_t count, INPUT *inputs, int size) {
    if (size != (int)sizeof(INPUT)) return 0;
    for (uint32_t i = 0; i < count; i++) {
        INPUT *in = &inputs[i];
        if (in->type == 0) fprintf(stderr, "SendInput mouse dx=%d dy=%d data=%d flags=0x%x\n", in->u.mi.dx, in->u.mi.dy, in->u.mi.mouseData, in->u.mi.flags);
        else if (in->type == 1 && (in->u.ki.flags & 4)) fprintf(stderr, "SendInput unicode char=U+%04X %s\n", in->u.ki.scan, in->u.ki.flags & 2 ? "up" : "down");
        else if (in->type == 1) fprintf(stderr, "SendInput key vk=0x%02X %s flags=0x%x\n", in->u.ki.vk, in->u.ki.flags & 2 ? "up" : "down", in->u.ki.flags);
    }
    fflush(stderr);
    last_input = ticks();
    return count;
}
