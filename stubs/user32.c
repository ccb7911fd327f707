/*
 * Stand-in for user32.dll under Mono on Linux: only the calls the program makes.
 * Windows are shown, activated and queried, and messages posted, through Mono's own Windows
 * Forms driver (the internal System.Windows.Forms.XplatUI and Hwnd). One X thread of its own
 * watches the CLIPBOARD selection (XFixes) for SetClipboardViewer and the keys grabbed on the
 * root window for RegisterHotKey, and posts WM_DRAWCLIPBOARD and WM_HOTKEY to the windows
 * that asked for them.
 */
#include <mono/jit/jit.h>
#include <mono/metadata/debug-helpers.h>
#include <mono/metadata/image.h>
#include <mono/metadata/object.h>
#include <mono/metadata/threads.h>
#include <X11/Xlib.h>
#include <X11/keysym.h>
#include <X11/extensions/Xfixes.h>
#include <pthread.h>
#include <poll.h>
#include <stdint.h>
#include <unistd.h>

typedef void *HWND;

#define WM_DRAWCLIPBOARD 0x0308
#define WM_HOTKEY 0x0312
#define MAX_HOTKEYS 16
#define MODIFIERS (ShiftMask | ControlMask | Mod1Mask | Mod4Mask)

enum { FREE, TO_GRAB, GRABBED, TO_UNGRAB };

struct hotkey {
	HWND hwnd;
	int id;
	unsigned int mods;
	KeySym sym;
	KeyCode code;
	int state;
};

static pthread_mutex_t lock = PTHREAD_MUTEX_INITIALIZER;
static pthread_once_t started = PTHREAD_ONCE_INIT;
static int wake[2] = { -1, -1 };
static HWND viewer;
static struct hotkey hotkeys[MAX_HOTKEYS];
static Display *display;
static XErrorHandler previous_handler;

/* ---- Mono's Windows Forms driver ---- */

static MonoObject *invoke(MonoMethod **cache, const char *name, void **args)
{
	MonoObject *exc = NULL, *result;
	if (!*cache) {
		MonoImage *image = mono_image_loaded("System.Windows.Forms");
		MonoMethodDesc *desc = mono_method_desc_new(name, 1);
		if (image)
			*cache = mono_method_desc_search_in_image(desc, image);
		mono_method_desc_free(desc);
		if (!*cache)
			return NULL;
	}
	result = mono_runtime_invoke(*cache, NULL, args, &exc);
	return exc ? NULL : result;
}

int ShowWindow(HWND hwnd, int command)
{
	static MonoMethod *method;
	/* SW_HIDE hides; SW_SHOWNOACTIVATE, SW_SHOWMINNOACTIVE and SW_SHOWNA show without activating. */
	MonoBoolean visible = command != 0;
	MonoBoolean activate = visible && command != 4 && command != 7 && command != 8;
	void *args[] = { &hwnd, &visible, &activate };
	return invoke(&method, "System.Windows.Forms.XplatUI:SetVisible(intptr,bool,bool)", args) != NULL;
}

HWND GetForegroundWindow(void)
{
	static MonoMethod *method;
	MonoObject *result = invoke(&method, "System.Windows.Forms.XplatUI:GetActive()", NULL);
	return result ? *(HWND *)mono_object_unbox(result) : NULL;
}

int SetForegroundWindow(HWND hwnd)
{
	static MonoMethod *method;
	void *args[] = { &hwnd };
	if (!hwnd)
		return 0;
	invoke(&method, "System.Windows.Forms.XplatUI:Activate(intptr)", args);
	return 1;
}

int IsWindow(HWND hwnd)
{
	static MonoMethod *method;
	void *args[] = { &hwnd };
	if (!hwnd)
		return 0;
	return invoke(&method, "System.Windows.Forms.Hwnd:ObjectFromHandle(intptr)", args) != NULL;
}

int PostMessage(HWND hwnd, int msg, void *wparam, void *lparam)
{
	static MonoMethod *method;
	void *args[] = { &hwnd, &msg, &wparam, &lparam };
	MonoObject *result = invoke(&method,
		"System.Windows.Forms.XplatUI:PostMessage(intptr,System.Windows.Forms.Msg,intptr,intptr)", args);
	return result ? *(MonoBoolean *)mono_object_unbox(result) : 0;
}

/* The X thread joins the runtime only while it posts, so it never keeps the process alive. */
static void post_from_x_thread(HWND hwnd, int msg, intptr_t wparam)
{
	MonoThread *thread = mono_thread_attach(mono_get_root_domain());
	PostMessage(hwnd, msg, (void *)wparam, NULL);
	mono_thread_detach(thread);
}

/* ---- the X thread ---- */

/* Errors of this thread's own connection (a key another client holds) are not fatal. */
static int on_x_error(Display *dpy, XErrorEvent *error)
{
	if (dpy == display || !previous_handler)
		return 0;
	return previous_handler(dpy, error);
}

/* A grab is made with and without Caps Lock and Num Lock, so those do not hide the key. */
static void grab(struct hotkey *key, int on)
{
	static const unsigned int locks[] = { 0, LockMask, Mod2Mask, LockMask | Mod2Mask };
	Window root = DefaultRootWindow(display);
	for (int i = 0; i < 4; i++) {
		if (on)
			XGrabKey(display, key->code, key->mods | locks[i], root, False, GrabModeAsync, GrabModeAsync);
		else
			XUngrabKey(display, key->code, key->mods | locks[i], root);
	}
}

static void handle_event(XEvent *event, int fixes_event)
{
	HWND targets[MAX_HOTKEYS + 1];
	int ids[MAX_HOTKEYS + 1], msgs[MAX_HOTKEYS + 1], count = 0;

	pthread_mutex_lock(&lock);
	if (event->type == fixes_event + XFixesSelectionNotify && viewer) {
		targets[count] = viewer;
		msgs[count] = WM_DRAWCLIPBOARD;
		ids[count++] = 0;
	}
	else if (event->type == KeyPress) {
		for (int i = 0; i < MAX_HOTKEYS; i++) {
			struct hotkey *key = &hotkeys[i];
			if (key->state == GRABBED && key->code == event->xkey.keycode &&
			    key->mods == (event->xkey.state & MODIFIERS)) {
				targets[count] = key->hwnd;
				msgs[count] = WM_HOTKEY;
				ids[count++] = key->id;
			}
		}
	}
	pthread_mutex_unlock(&lock);
	for (int i = 0; i < count; i++)
		post_from_x_thread(targets[i], msgs[i], ids[i]);
}

static void *x_thread(void *unused)
{
	int fixes_event = -1, fixes_error;
	struct pollfd fds[2];
	XEvent event;
	char buffer[64];

	display = XOpenDisplay(NULL);
	if (!display)
		return NULL;
	previous_handler = XSetErrorHandler(on_x_error);
	if (XFixesQueryExtension(display, &fixes_event, &fixes_error))
		XFixesSelectSelectionInput(display, DefaultRootWindow(display),
			XInternAtom(display, "CLIPBOARD", False), XFixesSetSelectionOwnerNotifyMask);
	fds[0].fd = ConnectionNumber(display);
	fds[0].events = POLLIN;
	fds[1].fd = wake[0];
	fds[1].events = POLLIN;
	for (;;) {
		pthread_mutex_lock(&lock);
		for (int i = 0; i < MAX_HOTKEYS; i++) {
			struct hotkey *key = &hotkeys[i];
			if (key->state == TO_GRAB) {
				key->code = XKeysymToKeycode(display, key->sym);
				grab(key, 1);
				key->state = GRABBED;
			}
			else if (key->state == TO_UNGRAB) {
				grab(key, 0);
				key->state = FREE;
			}
		}
		pthread_mutex_unlock(&lock);
		XFlush(display);
		while (XPending(display)) {
			XNextEvent(display, &event);
			handle_event(&event, fixes_event);
		}
		if (poll(fds, 2, -1) > 0 && (fds[1].revents & POLLIN))
			read(wake[0], buffer, sizeof buffer);
	}
	return NULL;
}

static void start_x_thread(void)
{
	pthread_t thread;
	if (pipe(wake) == 0 && pthread_create(&thread, NULL, x_thread, NULL) == 0)
		pthread_detach(thread);
}

static void wake_x_thread(void)
{
	pthread_once(&started, start_x_thread);
	if (write(wake[1], "", 1) < 0)
		return;
}

/* ---- clipboard viewer ---- */

HWND SetClipboardViewer(HWND hwnd)
{
	pthread_mutex_lock(&lock);
	viewer = hwnd;
	pthread_mutex_unlock(&lock);
	wake_x_thread();
	/* No other viewer is in the chain. */
	return NULL;
}

int ChangeClipboardChain(HWND remove, HWND next)
{
	pthread_mutex_lock(&lock);
	if (viewer == remove)
		viewer = next;
	pthread_mutex_unlock(&lock);
	return 1;
}

/* ---- hotkeys ---- */

/* Virtual-key codes of digits, letters and F1 to F12. */
static KeySym keysym_of(unsigned int vk)
{
	if (vk >= '0' && vk <= '9')
		return XK_0 + (vk - '0');
	if (vk >= 'A' && vk <= 'Z')
		return XK_a + (vk - 'A');
	if (vk >= 0x70 && vk <= 0x7B)
		return XK_F1 + (vk - 0x70);
	return NoSymbol;
}

int RegisterHotKey(HWND hwnd, int id, unsigned int modifiers, unsigned int vk)
{
	KeySym sym = keysym_of(vk);
	int done = 0;
	if (sym == NoSymbol)
		return 0;
	pthread_mutex_lock(&lock);
	for (int i = 0; i < MAX_HOTKEYS; i++)
		if ((hotkeys[i].state == GRABBED || hotkeys[i].state == TO_GRAB) && hotkeys[i].hwnd == hwnd &&
		    hotkeys[i].id == id)
			done = -1;
	for (int i = 0; i < MAX_HOTKEYS && !done; i++) {
		if (hotkeys[i].state == FREE) {
			hotkeys[i].hwnd = hwnd;
			hotkeys[i].id = id;
			hotkeys[i].sym = sym;
			hotkeys[i].mods = ((modifiers & 1) ? Mod1Mask : 0) | ((modifiers & 2) ? ControlMask : 0) |
			                  ((modifiers & 4) ? ShiftMask : 0) | ((modifiers & 8) ? Mod4Mask : 0);
			hotkeys[i].state = TO_GRAB;
			done = 1;
		}
	}
	pthread_mutex_unlock(&lock);
	wake_x_thread();
	return done == 1;
}

int UnregisterHotKey(HWND hwnd, int id)
{
	int found = 0;
	pthread_mutex_lock(&lock);
	for (int i = 0; i < MAX_HOTKEYS; i++) {
		if ((hotkeys[i].state == GRABBED || hotkeys[i].state == TO_GRAB) &&
		    hotkeys[i].hwnd == hwnd && hotkeys[i].id == id) {
			hotkeys[i].state = hotkeys[i].state == GRABBED ? TO_UNGRAB : FREE;
			found = 1;
		}
	}
	pthread_mutex_unlock(&lock);
	wake_x_thread();
	return found;
}
