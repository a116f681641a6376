/*
 * Stand-in for the few Windows API calls (user32, kernel32) that DbEditor makes, for running it
 * under Mono on Linux, where there is no Windows host. Not part of the program.
 *
 * - SendMessageW: accepts the text box cue banner (EM_SETCUEBANNER) and returns 0.
 * - Global*: real heap blocks behind handles; GlobalLock gives the block's memory.
 * - Clipboard: one block per format, held in this process; SetClipboardData takes the block
 *   over, GetClipboardData hands it back, EmptyClipboard frees them all. Other programs'
 *   clipboards are not reached.
 *
 * Built as libuser32.so: Mono finds user32.dll as libuser32.so on LD_LIBRARY_PATH, and maps
 * kernel32.dll to the process's own symbols, which LD_PRELOAD of the same library provides.
 */
#include <stdint.h>
#include <stdlib.h>
#include <string.h>

typedef struct {
    size_t size;
    int locks;
    unsigned char data[];
} global_block;

#define MAX_FORMATS 32

static struct { unsigned int format; global_block *block; } clip[MAX_FORMATS];
static int clip_count;
static int clip_open;

/* ---- kernel32 ---- */

void *GlobalAlloc(unsigned int flags, size_t bytes)
{
    (void)flags;
    global_block *b = calloc(1, sizeof(global_block) + bytes);
    if (b) b->size = bytes;
    return b;
}

void *GlobalLock(void *h)
{
    global_block *b = h;
    if (!b) return NULL;
    b->locks++;
    return b->data;
}

int GlobalUnlock(void *h)
{
    global_block *b = h;
    if (!b || b->locks == 0) return 0;
    return --b->locks > 0;
}

void *GlobalFree(void *h)
{
    free(h);
    return NULL;
}

size_t GlobalSize(void *h)
{
    global_block *b = h;
    return b ? b->size : 0;
}

/* ---- user32 ---- */

intptr_t SendMessageW(void *hwnd, unsigned int msg, intptr_t wparam, const void *lparam)
{
    (void)hwnd; (void)msg; (void)wparam; (void)lparam;
    return 0;
}

int OpenClipboard(void *owner)
{
    (void)owner;
    if (clip_open) return 0;
    clip_open = 1;
    return 1;
}

int CloseClipboard(void)
{
    if (!clip_open) return 0;
    clip_open = 0;
    return 1;
}

int EmptyClipboard(void)
{
    if (!clip_open) return 0;
    for (int i = 0; i < clip_count; i++) free(clip[i].block);
    clip_count = 0;
    return 1;
}

void *SetClipboardData(unsigned int format, void *h)
{
    if (!clip_open || !h) return NULL;
    for (int i = 0; i < clip_count; i++) {
        if (clip[i].format == format) {
            if (clip[i].block != h) free(clip[i].block);
            clip[i].block = h;
            return h;
        }
    }
    if (clip_count == MAX_FORMATS) return NULL;
    clip[clip_count].format = format;
    clip[clip_count].block = h;
    clip_count++;
    return h;
}

void *GetClipboardData(unsigned int format)
{
    if (!clip_open) return NULL;
    for (int i = 0; i < clip_count; i++)
        if (clip[i].format == format) return clip[i].block;
    return NULL;
}

int IsClipboardFormatAvailable(unsigned int format)
{
    for (int i = 0; i < clip_count; i++)
        if (clip[i].format == format) return 1;
    return 0;
}
