/* A stand-in for the two Windows user32.dll calls that src/WeldeLio/ScrollCapture.cs uses
   (GetAsyncKeyState for Esc, mouse_event for the wheel), built as libuser32.so on X11.
   Mono finds it through the dllmap in App.config (BeltaRel.exe.config).
   The display named by $DISPLAY is opened on first use and kept open. From the first
   GetAsyncKeyState call on, a thread with its own connections watches every key press through
   the RECORD extension, so that an Esc tap between two calls is not lost. */
#include <pthread.h>
#include <stdint.h>
#include <unistd.h>
#include <X11/Xlib.h>
#include <X11/keysym.h>
#include <X11/extensions/XTest.h>
#include <X11/extensions/record.h>

static Display *display;
static KeyCode escape;
static int watching, started, escape_pressed;

static Display *get_display(void) {
  if (!display) display = XOpenDisplay(NULL);
  return display;
}

static void on_record(XPointer unused, XRecordInterceptData *data) {
  (void)unused;
  if (data->category == XRecordStartOfData) __atomic_store_n(&started, 1, __ATOMIC_SEQ_CST);
  else if (data->category == XRecordFromServer && data->data[0] == KeyPress && data->data[1] == escape)
    __atomic_store_n(&escape_pressed, 1, __ATOMIC_SEQ_CST);
  XRecordFreeData(data);
}

/* RECORD needs two connections: one that asks for the key presses and one that receives them. */
static void *watch(void *unused) {
  Display *control = XOpenDisplay(NULL), *data = XOpenDisplay(NULL);
  XRecordClientSpec clients = XRecordAllClients;
  XRecordRange *range = XRecordAllocRange();
  XRecordContext context;
  (void)unused;
  if (control && data && range) {
    range->device_events.first = range->device_events.last = KeyPress;
    context = XRecordCreateContext(control, 0, &clients, 1, &range, 1);
    XSync(control, False);
    if (context) XRecordEnableContext(data, context, on_record, NULL);
  }
  __atomic_store_n(&started, 1, __ATOMIC_SEQ_CST);
  return NULL;
}

/* Bit 0x8000 is set while the key is down, bit 0x0001 when it went down since the previous call
   (never on the first call, which starts the watch). Only Esc (VK_ESCAPE, 27) is known; other
   keys give 0. */
short GetAsyncKeyState(int vKey) {
  char keys[32];
  short state = 0;
  int wait;
  pthread_t thread;
  Display *d = get_display();
  if (!d || vKey != 27) return 0;
  if (!escape) escape = XKeysymToKeycode(d, XK_Escape);
  if (!escape || !XQueryKeymap(d, keys)) return 0;
  if (!watching) {
    watching = 1;
    if (pthread_create(&thread, NULL, watch, NULL) == 0) {
      pthread_detach(thread);
      for (wait = 0; wait < 100 && !__atomic_load_n(&started, __ATOMIC_SEQ_CST); wait++) usleep(10000);
    }
  }
  if (__atomic_exchange_n(&escape_pressed, 0, __ATOMIC_SEQ_CST)) state |= 1;
  return (keys[escape >> 3] & (1 << (escape & 7))) ? (short)(state | 0x8000) : state;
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
