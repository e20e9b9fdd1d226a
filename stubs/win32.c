/* Stand-in for user32.dll and dwmapi.dll under Mono, built twice from this file under those two
   names: every function the launcher imports, with plain answers. Sets and registrations
   succeed, look-ups find no window, and desktop composition is off, so the game window runs
   with the Flash Player in its own window and full screen in its centred mode. */
#include <stdint.h>
#include <string.h>

typedef intptr_t HANDLE;
typedef int BOOL;
typedef struct { int x, y; } POINT;
typedef struct { int left, top, right, bottom; } RECT;

BOOL ReleaseCapture(void) { return 1; }
HANDLE SendMessage(HANDLE w, int m, HANDLE wp, HANDLE lp) { return 0; }
BOOL PostMessage(HANDLE w, int m, HANDLE wp, HANDLE lp) { return 1; }
HANDLE GetForegroundWindow(void) { return 0; }
HANDLE SetFocus(HANDLE w) { return 0; }
HANDLE WindowFromPoint(POINT p) { return 0; }
HANDLE GetParent(HANDLE w) { return 0; }
HANDLE SetParent(HANDLE c, HANDLE p) { return 0; }
BOOL GetWindowRect(HANDLE w, RECT *r) { memset(r, 0, sizeof *r); return 0; }
BOOL MoveWindow(HANDLE w, int x, int y, int cx, int cy, BOOL repaint) { return 1; }
BOOL ShowWindow(HANDLE w, int cmd) { return 1; }
BOOL SetWindowPos(HANDLE w, HANDLE after, int x, int y, int cx, int cy, unsigned flags) { return 1; }
int GetWindowLong(HANDLE w, int i) { return 0; }
int SetWindowLong(HANDLE w, int i, int v) { return 0; }
HANDLE GetMenu(HANDLE w) { return 0; }
BOOL SetMenu(HANDLE w, HANDLE m) { return 1; }
int GetMenuItemCount(HANDLE m) { return 0; }
int GetMenuString(HANDLE m, unsigned i, uint16_t *s, int max, unsigned f) { if (max > 0) s[0] = 0; return 0; }
HANDLE GetSubMenu(HANDLE m, int i) { return 0; }
unsigned GetMenuItemID(HANDLE m, int i) { return 0xFFFFFFFFu; }
BOOL RegisterHotKey(HANDLE w, int id, unsigned mods, unsigned vk) { return 1; }
BOOL UnregisterHotKey(HANDLE w, int id) { return 1; }
HANDLE SetWindowsHookEx(int id, void *proc, HANDLE mod, unsigned thread) { return 0; }
BOOL UnhookWindowsHookEx(HANDLE h) { return 1; }
HANDLE CallNextHookEx(HANDLE h, int code, HANDLE wp, HANDLE lp) { return 0; }
BOOL PhysicalToLogicalPoint(HANDLE w, POINT *p) { return 1; }
BOOL EnumWindows(void *proc, HANDLE lp) { return 1; }
unsigned GetWindowThreadProcessId(HANDLE w, int *pid) { if (pid) *pid = 0; return 0; }
BOOL IsWindowVisible(HANDLE w) { return 0; }
HANDLE GetWindow(HANDLE w, unsigned cmd) { return 0; }

int DwmIsCompositionEnabled(BOOL *on) { *on = 0; return 0; }
int DwmRegisterThumbnail(HANDLE dest, HANDLE src, HANDLE *thumb) { *thumb = 0; return (int)0x80263001; }
int DwmUpdateThumbnailProperties(HANDLE thumb, void *props) { return (int)0x80263001; }
int DwmUnregisterThumbnail(HANDLE thumb) { return 0; }
