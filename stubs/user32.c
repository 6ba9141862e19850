/* Stand-in for Windows' hot-key calls (kernel32 GlobalAddAtom/GlobalDeleteAtom, user32
 * RegisterHotKey/UnregisterHotKey) so that Hotkey.cs runs under Mono. It only answers the
 * calls; WM_HOTKEY from key presses in other programs is Windows' part and is not rebuilt. */
#include <stdint.h>

int16_t GlobalAddAtom(const char *name) {
    static int16_t last;
    return ++last;
}

int16_t GlobalDeleteAtom(int16_t atom) {
    return 0;
}

int RegisterHotKey(void *hWnd, int id, int fsModifiers, int vk) {
    return 1;
}

int UnregisterHotKey(void *hWnd, int id) {
    return 1;
}
