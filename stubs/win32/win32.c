/*
 * Stand-in for the Windows API functions that LantaVex P/Invokes and Mono on Linux lacks
 * (user32, winmm, kernel32). SendInput writes one text line per event to the file named by
 * SENDINPUT_LOG, else to stderr; the others only report success.
 * Built as libuser32.so, with libwinmm.so and libkernel32.so as links to it (see the Makefile).
 */
#include <stdint.h>
#include <stdio.h>
#include <stdlib.h>

#define INPUT_MOUSE 0
#define INPUT_KEYBOARD 1
#define KEYEVENTF_EXTENDEDKEY 0x0001
#define KEYEVENTF_KEYUP 0x0002

/* Windows' INPUT layout: the type, then a union as large as MOUSEINPUT. */
typedef struct { int32_t dx, dy; uint32_t mouse_data, flags, time; uintptr_t extra_info; } mouse_input;
typedef struct { uint16_t vk, scan; uint32_t flags, time; uintptr_t extra_info; } keybd_input;
typedef struct { uint32_t type; union { mouse_input mouse; keybd_input keyboard; } u; } input;

uint32_t SendInput(uint32_t count, const unsigned char *inputs, int size)
{
    const char *path = getenv("SENDINPUT_LOG");
    FILE *out = path ? fopen(path, "a") : stderr;
    if (!out) return 0;
    /* The caller says how large one INPUT is, so the array is stepped by that size. */
    for (uint32_t i = 0; i < count; i++) {
        const input *in = (const input *)(inputs + (size_t)i * size);
        if (in->type == INPUT_KEYBOARD)
            fprintf(out, "key scan=0x%02X extended=%d %s\n", in->u.keyboard.scan,
                    (in->u.keyboard.flags & KEYEVENTF_EXTENDEDKEY) != 0,
                    (in->u.keyboard.flags & KEYEVENTF_KEYUP) ? "up" : "down");
        else if (in->type == INPUT_MOUSE)
            fprintf(out, "mouse flags=0x%04X dx=%d dy=%d wheel=%d\n", in->u.mouse.flags,
                    in->u.mouse.dx, in->u.mouse.dy, (int32_t)in->u.mouse.mouse_data);
    }
    if (out != stderr) fclose(out);
    else fflush(out);
    return count;
}

int DestroyIcon(void *icon) { (void)icon; return 1; }

uint32_t timeBeginPeriod(uint32_t ms) { (void)ms; return 0; }

uint32_t timeEndPeriod(uint32_t ms) { (void)ms; return 0; }

/* On Linux the terminal already is the console. */
int AttachConsole(int process_id) { (void)process_id; return 1; }

int AllocConsole(void) { return 1; }
