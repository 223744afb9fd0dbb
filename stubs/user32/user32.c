/* A stand-in for the two Windows user32.dll calls that src/WeldeLio/ScrollCapture.cs uses
   (GetAsyncKeyState for Esc, mouse_event for the wheel), built as libuser32.so on X11.
   Mono finds it through the dllmap in App.config (BeltaRel.exe.config).
   The display named by $DISPLAY is opened on first use and kept open. */
#include <stdint.h>
#include <X11/Xlib.h>
#include <X11/keysym.h>
#include <X11/extensions/XTest.h>

static Display *display;

static Display *get_display(void) {
  if (!display) display = XOpenDisplay(NULL);
  return display;
}

/* Bit 0x8000 is set while the key is down. Only Esc (VK_ESCAPE, 27) is known; other keys give 0. */
short GetAsyncKeyState(int vKey) {
  char keys[32];
  KeyCode code;
  Display *d = get_display();
  if (!d || vKey != 27) return 0;
  code = XKeysymToKeycode(d, XK_Escape);
  if (!code || !XQueryKeymap(d, keys)) return 0;
  return (keys[code >> 3] & (1 << (code & 7))) ? (short)0x8000 : 0;
}

/* Only MOUSEEVENTF_WHEEL (0x0800) is handled: dwData is a signed amount, 120 per notch; positive
   scrolls up (X button 4), negative scrolls down (X button 5). One click is sent per 120 units. */
void mouse_event(unsigned int dwFlags, int dx, int dy, unsigned int dwData, uintptr_t dwExtraInfo) {
  Display *d;
  long long amount;
  int button;
  (void)dx; (void)dy; (void)dwExtraInfo;
  if (!(dwFlags & 0x0800)) return;
  d = get_display();
  if (!d) return;
  amount = (int)dwData;
  button = amount > 0 ? 4 : 5;
  if (amount < 0) amount = -amount;
  for (; amount >= 120; amount -= 120) {
    XTestFakeButtonEvent(d, button, True, CurrentTime);
    XTestFakeButtonEvent(d, button, False, CurrentTime);
  }
  XFlush(d);
}
