/* Stand-in for the Windows API (kernel32, ntdll, user32, gdi32) that the helper in ProcessBar calls,
   for machines without Windows. It exports exactly the functions that ProcessBar/src declares, under
   their Windows names, and does what those calls do on one plain text file, the desktop, named by
   WIN32_DESKTOP and shared by every process under flock. One line a window:
     HANDLE PID PARENT CLASS LEFT TOP RIGHT BOTTOM STYLE EXSTYLE SHOWN ALPHA REGION
   (screen coordinates, styles in hex, REGION "-" or rects "l,t,r,b,ellipseW,ellipseH" joined by
   "+"), and one line "cursor X Y BUTTONS" that GetCursorPos and GetAsyncKeyState read. There is
   no renderer: captures succeed and copy no pixels. */
#include <errno.h>
#include <fcntl.h>
#include <signal.h>
#include <stdint.h>
#include <stdio.h>
#include <stdlib.h>
#include <string.h>
#include <sys/file.h>
#include <unistd.h>

#define API __attribute__((visibility("default")))
#define WS_CHILD 0x40000000u
#define WS_VISIBLE 0x10000000u
#define WS_CAPTION 0x00c00000u
#define WS_THICKFRAME 0x00040000u
#define EDGE_MASK 0x00020301u
#define SWP_NOSIZE 0x1u
#define SWP_NOMOVE 0x2u
#define SWP_SHOWWINDOW 0x40u
#define SWP_HIDEWINDOW 0x80u

typedef struct { int32_t left, top, right, bottom; } Rect;
typedef struct { int32_t x, y; } Point;
typedef struct { long handle; int pid; long parent; char class_name[64]; Rect rect; unsigned style, ex; int shown, alpha; char region[256]; } Window;
/* Regions, DIB sections and DCs are memory of the calling process. */
typedef struct Object { void *bits; struct Object *selected; char region[256]; } Object;
typedef struct { int count; struct { long handle; int x, y, cx, cy; unsigned flags; } items[8]; } Deferred;

static Window windows[256];
static int window_count, cursor_x, cursor_y, buttons;

/* Locks and reads the desktop into the tables above; they are only used while it is locked. */
static int open_desktop(void) {
    const char *path = getenv("WIN32_DESKTOP");
    int fd = path ? open(path, O_RDWR | O_CREAT, 0644) : -1;
    if (fd >= 0) flock(fd, LOCK_EX);
    window_count = cursor_x = cursor_y = buttons = 0;
    if (fd < 0) return -1;
    FILE *in = fdopen(dup(fd), "r");
    char line[512];
    while (in && fgets(line, sizeof line, in)) {
        Window *w = &windows[window_count];
        if (sscanf(line, "cursor %d %d %d", &cursor_x, &cursor_y, &buttons) == 3) continue;
        if (window_count < 256 && sscanf(line, "%ld %d %ld %63s %d %d %d %d %x %x %d %d %255s", &w->handle, &w->pid, &w->parent,
                w->class_name, &w->rect.left, &w->rect.top, &w->rect.right, &w->rect.bottom, &w->style, &w->ex, &w->shown, &w->alpha, w->region) == 13)
            window_count += 1;
    }
    if (in) fclose(in);
    return fd;
}

/* Writes the tables back when they changed, then unlocks. */
static void close_desktop(int fd, int changed) {
    if (fd < 0) return;
    if (changed && ftruncate(fd, 0) == 0 && lseek(fd, 0, SEEK_SET) == 0) {
        FILE *out = fdopen(dup(fd), "w");
        for (int i = 0; out && i < window_count; i += 1) {
            Window *w = &windows[i];
            fprintf(out, "%ld %d %ld %s %d %d %d %d %08x %08x %d %d %s\n", w->handle, w->pid, w->parent, w->class_name,
                w->rect.left, w->rect.top, w->rect.right, w->rect.bottom, w->style, w->ex, w->shown, w->alpha, w->region);
        }
        if (out) { fprintf(out, "cursor %d %d %d\n", cursor_x, cursor_y, buttons); fclose(out); }
    }
    flock(fd, LOCK_UN);
    close(fd);
}

static Window *find(long handle) {
    for (int i = 0; handle && i < window_count; i += 1) if (windows[i].handle == handle) return &windows[i];
    return NULL;
}

/* Whether w is the window or one of its descendants. */
static int within(Window *w, long handle) {
    for (; w; w = find(w->parent)) if (w->handle == handle) return 1;
    return 0;
}

/* The frame around the client area: a side (also the bottom) and the top. */
static void frame(Window *w, int *side, int *top) {
    *side = *top = 0;
    if (w->style & WS_CHILD) return;
    if (w->style & WS_THICKFRAME) { *side += 8; *top += 8; }
    if ((w->style & WS_CAPTION) == WS_CAPTION) *top += 23;
    if (w->ex & EDGE_MASK) { *side += 2; *top += 2; }
}

/* Moves (children with it) and sizes a window, as SetWindowPos does. */
static int place(long handle, int x, int y, int cx, int cy, unsigned flags) {
    Window *w = find(handle);
    if (!w) return 0;
    int dx = flags & SWP_NOMOVE ? 0 : x - w->rect.left, dy = flags & SWP_NOMOVE ? 0 : y - w->rect.top;
    if (!(flags & SWP_NOSIZE)) { w->rect.right = w->rect.left + cx; w->rect.bottom = w->rect.top + cy; }
    for (int i = 0; i < window_count; i += 1) {
        if (!within(&windows[i], handle)) continue;
        windows[i].rect.left += dx; windows[i].rect.right += dx;
        windows[i].rect.top += dy; windows[i].rect.bottom += dy;
    }
    if (flags & SWP_SHOWWINDOW) w->shown = 1;
    if (flags & SWP_HIDEWINDOW) w->shown = 0;
    return 1;
}

/* kernel32 and ntdll */

API void *OpenProcess(uint32_t access, int inherit, int pid) {
    if (pid <= 0 || kill(pid, 0) != 0) { errno = 87; return NULL; }
    int *handle = malloc(sizeof *handle);
    *handle = pid;
    errno = 0;
    return handle;
}

API int CloseHandle(void *handle) {
    free(handle);
    return 1;
}

typedef struct { uint16_t length, maximum; uint16_t *buffer; } UnicodeString;

/* Class 60 (ProcessCommandLineInformation): /proc/PID/cmdline, arguments joined by spaces, as a
   UNICODE_STRING followed by its UTF-16 text. */
API int32_t NtQueryInformationProcess(int *handle, int info, void *data, uint32_t size, uint32_t *needed) {
    char path[64], text[16384];
    if (info != 60) return (int32_t)0xC0000003;
    snprintf(path, sizeof path, "/proc/%d/cmdline", *handle);
    FILE *in = fopen(path, "r");
    if (!in) return (int32_t)0xC0000008;
    size_t length = fread(text, 1, sizeof text, in);
    fclose(in);
    while (length > 0 && text[length - 1] == 0) length -= 1;
    *needed = sizeof(UnicodeString) + length * 2;
    if (size < *needed) return (int32_t)0xC0000004;
    UnicodeString *value = data;
    value->length = value->maximum = length * 2;
    value->buffer = (uint16_t *)(value + 1);
    for (size_t i = 0; i < length; i += 1) value->buffer[i] = text[i] ? (unsigned char)text[i] : ' ';
    return 0;
}

/* user32: windows */

API void *CreateWindowExW(unsigned ex, const uint16_t *class_name, const uint16_t *title, unsigned style, int x, int y, int cx, int cy,
        void *parent, void *menu, void *instance, void *param) {
    int fd = open_desktop();
    long handle = 0x1000;
    for (int i = 0; i < window_count; i += 1) if (windows[i].handle >= handle) handle = windows[i].handle + 1;
    Window *owner = style & WS_CHILD ? find((long)parent) : NULL;
    if (fd < 0 || window_count == 256 || (style & WS_CHILD && !owner)) { close_desktop(fd, 0); return NULL; }
    Window *w = &windows[window_count];
    memset(w, 0, sizeof *w);
    int i = 0;
    for (; class_name[i] && i < 63; i += 1) w->class_name[i] = (char)class_name[i];
    if (owner) {
        int side, top;
        frame(owner, &side, &top);
        x += owner->rect.left + side;
        y += owner->rect.top + top;
        w->parent = owner->handle;
    }
    w->handle = handle;
    w->pid = getpid();
    w->rect = (Rect){ x, y, x + cx, y + cy };
    w->style = style;
    w->ex = ex;
    w->shown = (style & WS_VISIBLE) != 0;
    w->alpha = 255;
    strcpy(w->region, "-");
    window_count += 1;
    close_desktop(fd, 1);
    return (void *)handle;
}

/* Removes the window and its descendants. */
API int DestroyWindow(void *handle) {
    int fd = open_desktop(), kept = 0, found = find((long)handle) != NULL;
    char doomed[256];
    for (int i = 0; i < window_count; i += 1) doomed[i] = within(&windows[i], (long)handle);
    for (int i = 0; i < window_count; i += 1) if (!doomed[i]) windows[kept++] = windows[i];
    window_count = kept;
    close_desktop(fd, found);
    return found;
}

API int IsWindow(void *handle) {
    int fd = open_desktop(), found = find((long)handle) != NULL;
    close_desktop(fd, 0);
    return found;
}

API int IsWindowVisible(void *handle) {
    int fd = open_desktop();
    Window *w = find((long)handle);
    int shown = w && w->shown;
    close_desktop(fd, 0);
    return shown;
}

API void *GetAncestor(void *handle, unsigned flags) {
    int fd = open_desktop();
    Window *w = find((long)handle);
    while (w && flags == 2 && find(w->parent)) w = find(w->parent);
    close_desktop(fd, 0);
    return w && flags == 2 ? (void *)w->handle : NULL;
}

API uint32_t GetWindowThreadProcessId(void *handle, uint32_t *pid) {
    int fd = open_desktop();
    Window *w = find((long)handle);
    uint32_t owner = w ? (uint32_t)w->pid : 0;
    close_desktop(fd, 0);
    if (pid) *pid = owner;
    return owner;
}

API int GetClassNameW(void *handle, uint16_t *text, int size) {
    int fd = open_desktop(), length = 0;
    Window *w = find((long)handle);
    for (; w && w->class_name[length] && length < size - 1; length += 1) text[length] = (uint16_t)w->class_name[length];
    if (size > 0) text[length] = 0;
    close_desktop(fd, 0);
    return length;
}

API int GetWindowRect(void *handle, Rect *rect) {
    int fd = open_desktop();
    Window *w = find((long)handle);
    if (w) *rect = w->rect;
    close_desktop(fd, 0);
    return w != NULL;
}

API int GetClientRect(void *handle, Rect *rect) {
    int fd = open_desktop(), side, top;
    Window *w = find((long)handle);
    if (w) {
        frame(w, &side, &top);
        *rect = (Rect){ 0, 0, w->rect.right - w->rect.left - 2 * side, w->rect.bottom - w->rect.top - top - side };
    }
    close_desktop(fd, 0);
    return w != NULL;
}

API int32_t GetWindowLongW(void *handle, int index) {
    int fd = open_desktop();
    Window *w = find((long)handle);
    int32_t value = !w ? 0 : index == -16 ? (int32_t)w->style : index == -20 ? (int32_t)w->ex : 0;
    close_desktop(fd, 0);
    return value;
}

/* Returns the previous value; errno (the last error) is 0 on success. */
API int32_t SetWindowLongW(void *handle, int index, int32_t value) {
    int fd = open_desktop();
    Window *w = find((long)handle);
    unsigned *field = !w ? NULL : index == -16 ? &w->style : index == -20 ? &w->ex : NULL;
    int32_t previous = field ? (int32_t)*field : 0;
    if (field) *field = (unsigned)value;
    close_desktop(fd, field != NULL);
    errno = field ? 0 : 1400;
    return previous;
}

API int SetWindowPos(void *handle, void *after, int x, int y, int cx, int cy, unsigned flags) {
    int fd = open_desktop(), done = place((long)handle, x, y, cx, cy, flags);
    close_desktop(fd, done);
    errno = done ? 0 : 1400;
    return done;
}

API Deferred *BeginDeferWindowPos(int count) {
    return calloc(1, sizeof(Deferred));
}

API Deferred *DeferWindowPos(Deferred *positions, void *handle, void *after, int x, int y, int cx, int cy, unsigned flags) {
    if (positions->count == 8) { free(positions); return NULL; }
    positions->items[positions->count].handle = (long)handle;
    positions->items[positions->count].x = x;
    positions->items[positions->count].y = y;
    positions->items[positions->count].cx = cx;
    positions->items[positions->count].cy = cy;
    positions->items[positions->count].flags = flags;
    positions->count += 1;
    return positions;
}

/* Applies every deferred move in one write of the desktop. */
API int EndDeferWindowPos(Deferred *positions) {
    int fd = open_desktop(), done = 1;
    for (int i = 0; i < positions->count; i += 1)
        done &= place(positions->items[i].handle, positions->items[i].x, positions->items[i].y, positions->items[i].cx, positions->items[i].cy, positions->items[i].flags);
    close_desktop(fd, 1);
    free(positions);
    return done;
}

API int ShowWindow(void *handle, int command) {
    int fd = open_desktop();
    Window *w = find((long)handle);
    int previous = w && w->shown;
    if (w) w->shown = command != 0;
    close_desktop(fd, w != NULL);
    return previous;
}

typedef struct { uint8_t operation, flags, alpha, format; } Blend;

/* Records position, size and constant alpha; the window must be layered (WS_EX_LAYERED). */
API int UpdateLayeredWindow(void *handle, void *screen, Point *position, Point *size, Object *source, Point *origin, uint32_t key,
        Blend *blend, uint32_t flags) {
    int fd = open_desktop();
    Window *w = find((long)handle);
    int done = w && (w->ex & 0x80000);
    if (done) {
        if (position) place(w->handle, position->x, position->y, 0, 0, SWP_NOSIZE);
        if (size) place(w->handle, 0, 0, size->x, size->y, SWP_NOMOVE);
        if (blend) w->alpha = blend->alpha;
    }
    close_desktop(fd, done);
    return done;
}

API int GetCursorPos(Point *point) {
    int fd = open_desktop();
    *point = (Point){ cursor_x, cursor_y };
    close_desktop(fd, 0);
    return 1;
}

/* VK_LBUTTON (1) is down while BUTTONS has bit 1. */
API int16_t GetAsyncKeyState(int key) {
    int fd = open_desktop(), down = key == 1 && (buttons & 1);
    close_desktop(fd, 0);
    return down ? (int16_t)0x8000 : 0;
}

/* There is no renderer: a capture of a live window succeeds and copies nothing. */
API int PrintWindow(void *handle, Object *dc, unsigned flags) {
    return IsWindow(handle);
}

/* gdi32 */

static Object *region(const char *text) {
    Object *object = calloc(1, sizeof *object);
    snprintf(object->region, sizeof object->region, "%s", text);
    return object;
}

API Object *CreateRectRgn(int left, int top, int right, int bottom) {
    char text[64];
    snprintf(text, sizeof text, "%d,%d,%d,%d,0,0", left, top, right, bottom);
    return region(text);
}

API Object *CreateRoundRectRgn(int left, int top, int right, int bottom, int width, int height) {
    char text[80];
    snprintf(text, sizeof text, "%d,%d,%d,%d,%d,%d", left, top, right, bottom, width, height);
    return region(text);
}

/* Mode 2 is RGN_OR; the answer 3 is COMPLEXREGION and 0 is ERROR. */
API int CombineRgn(Object *target, Object *a, Object *b, int mode) {
    char text[sizeof target->region];
    if (mode != 2 || snprintf(text, sizeof text, "%s+%s", a->region, b->region) >= (int)sizeof text) return 0;
    strcpy(target->region, text);
    return 3;
}

/* On success the window takes the region and its handle is freed; a null region clears it. */
API int SetWindowRgn(void *handle, Object *shape, int redraw) {
    int fd = open_desktop();
    Window *w = find((long)handle);
    if (w) strcpy(w->region, shape ? shape->region : "-");
    close_desktop(fd, w != NULL);
    if (w) free(shape);
    return w != NULL;
}

/* Copies the window's region: 2 is SIMPLEREGION, 3 COMPLEXREGION, 0 no region. */
API int GetWindowRgn(void *handle, Object *shape) {
    int fd = open_desktop(), kind = 0;
    Window *w = find((long)handle);
    if (w && strcmp(w->region, "-") != 0) {
        strcpy(shape->region, w->region);
        kind = strchr(w->region, '+') ? 3 : 2;
    }
    close_desktop(fd, 0);
    return kind;
}

API int DeleteObject(Object *object) {
    if (!object) return 0;
    free(object->bits);
    free(object);
    return 1;
}

API Object *CreateCompatibleDC(void *dc) {
    return calloc(1, sizeof(Object));
}

API int DeleteDC(Object *dc) {
    free(dc);
    return dc != NULL;
}

API Object *SelectObject(Object *dc, Object *object) {
    Object *previous = dc->selected;
    dc->selected = object;
    return previous;
}

typedef struct { int32_t size, width, height; int16_t planes, bit_count; } BitmapInfoHeader;

API Object *CreateDIBSection(Object *dc, BitmapInfoHeader *info, unsigned usage, void **bits, void *section, uint32_t offset) {
    Object *bitmap = calloc(1, sizeof *bitmap);
    bitmap->bits = calloc((size_t)abs(info->width * info->height), info->bit_count / 8);
    *bits = bitmap->bits;
    return bitmap;
}
