/*
 * CantabileCore.dll - a plain STAND-IN for the native engine library, not the engine.
 *
 * It exports the entry points that 001 declares with DllImport("CantabileCore") (CoreInterop.cs,
 * CantabileApp.dll.cs, AudioDriverSettings.cs, ShellRegistration.cs), with the same signatures
 * (x64 Windows: one calling convention; strings are UTF-16; a C# bool is a 4-byte BOOL unless the
 * C# says MarshalAs(I1), which is a one-byte return here). It processes no audio, runs no plug-in,
 * opens no device and touches no registry. Unknown or null handles are tolerated everywhere: reads
 * give 0 / "" / nothing, writes are dropped.
 *
 * Handles: Interop_Construct, AudioDriver_construct and Vst2Plugin_construct return a new object.
 * A handle is an id that is never reused (not a pointer), so a handle freed by Dispose and freed
 * again by the finalizer, or
 * any stale value, is simply ignored. Interop_dispose and Interop_destroy both free the object.
 *
 * The set/get rule (one table of values per handle, keyed by method number):
 *  - Interop_InvokeBool/Int/Int64/Float/Double/String/Object/Ptr(h, m, v) and
 *    Interop_SetByteArray(h, m, ...) store v under m, replacing what m held; they return 0
 *    (0 = success where the C# reads a status, "not done" where it tests for non-zero).
 *    Both Interop_InvokePtr forms land here: the IntPtr form stores the value; the
 *    "out NativeResult" form stores the address and writes nothing, so the caller's struct keeps
 *    its default value (except a metronome's transport, below).
 *  - Interop_invoke(h, m) returns the integer value (bool 0/1, int, int64, pointer, handle,
 *    callback) stored under m, else 0. Only m: in the C# a no-argument call next to a setter is
 *    an action or another query (ChannelLink sets 12 = buffer size, reads 13 = pending sync).
 *  - Typed reads - Interop_GetString, Interop_GetFloat/GetDouble, Interop_GetInt64,
 *    Interop_GetByteArray (h, m, ...) - return the value of their own type (string; float/double;
 *    integer; bytes) stored under m, else the one stored under m - 1, since the C# pairs a
 *    property's setter N with its getter N + 1 (ButtonBankFilterItem 60/61 and 64/65,
 *    DeviceControl 2000/2001). Nothing found: "" / 0 / the value passed in (GetInt64) / no bytes.
 *    The index argument is ignored.
 *  - Interop_ConvertDouble returns its value unchanged; ticks <-> musical time assume 4/4 at
 *    960 ticks per beat.
 *  - Plug-in files: GetModulePlatform answers 2 (64-bit) for any existing file. The scan helper
 *    session (HandleKind.DriverSession) answers a query for an existing file with a plain entry
 *    named after it ({"effectName", "id": the file name, "architecture": "x64"}). Vst2Plugin_construct
 *    gives an existing file a plain plug-in handle: 8 programs (9) of 8 parameters (13), its path
 *    (23) and id (24); nothing is loaded or run. Its parameter values are kept per program:
 *    Plugin_SetParameterValue / GetAllParameters / GetFloat 14 (index) use the current program,
 *    InvokeInt 11 selects it (read back by 10), InvokeInt 15 (i) is 1 for each parameter,
 *    GetByteArray 19 / 18 give the current / all programs' values as floats and SetByteArray 22
 *    loads either size back.
 *  - Interop_InsertItem/UpdateItem/RemoveItem/MoveItem keep a list of items per handle; the
 *    AudioDriver_Enum*Channels callbacks of any other driver than the stand-in's own get that
 *    handle's items (none unless inserted), unnamed, indexed from 0.
 *  - Devices held as plain values: EnumerateAudioDrivers reports one driver (WASAPI, id "standin",
 *    "Stand-in Output"); every driver handle offers the sample rates 44100, 48000 and the buffer
 *    sizes 128, 256, 512. The stand-in's own driver has two input channels (0 "In 1", 1 "In 2") and
 *    two output channels (0 "Out 1", 1 "Out 2"); AudioDriver_EnableChannel keeps nothing. An engine
 *    (HandleKind.AudioHost) whose driver (5) is the stand-in's opens (0, 2) as a session with no
 *    device, which answers its sample rate (5) and buffer size (7) with the ones set
 *    (3, 6), else 44100 / 256; any other driver fails to open. No MIDI devices, shell sub-plug-ins or plug-in
 *    classes are enumerated.
 *  - A transport (HandleKind.HostTransport) that belongs to an owner (14) is attached to a bridge (12).
 *    Play (0), Stop (1: left paused) and Rewind (3) set its state (4) to playing, paused or stopped and call its
 *    transport callback (11). Its position is not kept. One owned by a grid size (the song's metronome)
 *    answers its time info (10, the "out NativeResult" form) with the owner's tempo (1) and time
 *    signature (0: numerator << 16 | denominator), at position 0.
 *  - InjectMidi hands the event to the MIDI callback (under 0) of every Endpoint handle that was
 *    given a target (under 1) and was not taken out of its chain (HandleKind.PluginChain 3; put back
 *    by 2): there is no graph, so every monitor that listens to something hears every injected
 *    event. Attachment handles read back as 0, so a cleared target is not told from a set one.
 *    The callback is called on the thread that set it: at once when that thread injects, else
 *    from that thread's message loop (a message-only window of the stand-in's, made when the
 *    callback is set), if the endpoint still hears by then.
 *  - A MIDI chain (HandleKind.ChannelGroup) answers its inputs (2) and outputs (3) with an Endpoint
 *    handle of its own, made on the first read.
 *  - A shell registration (HandleKind.ShellRegistration): Show (2) / Hide (3) set what IsVisible
 *    (4) reads, Register (7) / Unregister (8) a file type set what IsRegistered (9) reads; both
 *    are the handle's own (this process's), nothing reaches the shell or the registry.
 *  - GetCpuTimes gives the machine's idle, kernel and user times and this process's kernel and
 *    user times (GetSystemTimes, GetProcessTimes); GetMemoryUsage gives zeros.
 * Callbacks are called outside the lock: string callbacks get the stored string or "",
 * Interop_Stop and InjectCallback call theirs at once, the UI-block completion callback runs when
 * the block count returns to zero. Callbacks stored with a method number are kept, never called,
 * except a transport's and an endpoint's (above).
 * The log (SetLogFileName) is written to that file as UTF-8.
 */
#define _WIN32_WINNT 0x0601
#include <windows.h>
#include <stdint.h>
#include <stdlib.h>
#include <string.h>
#include <stdio.h>

#define API __declspec(dllexport)
#define HBASE 0x10000
enum { T_INT = 1, T_REAL, T_STR, T_BYTES };
enum { K_HOST = 4, K_GROUP = 8, K_SESSION = 13, K_ENDPOINT = 14, K_GRIDSIZE = 16, K_TRANSPORT = 18, K_CHAIN = 30, K_SHELL = 37, K_PLUGIN = -1, K_DRIVER = 0x100, K_STANDIN = 0x200, PLUG_PARAMS = 8, PLUG_PROGRAMS = 8 }; /* HandleKind.AudioHost, .ChannelGroup, .DriverSession, .Endpoint, .GridSize, .HostTransport, .PluginChain, .ShellRegistration; a plug-in; a driver (+ host); the stand-in's own driver */

typedef void (*StrCb)(const wchar_t *);
typedef void (*IntCb)(int);
typedef void (*ChanCb)(int, const wchar_t *);
typedef void (*BytesCb)(int, const void *);
typedef void (*DataCb)(int, const void *, const wchar_t *);
typedef void (*MacroCb)(const wchar_t *, const wchar_t *);
typedef void (*VoidCb)(void);
typedef void (*DriverCb)(int, const wchar_t *, const wchar_t *);

typedef struct { int space, key, type, len; int64_t i; double d; void *p; } Slot; /* p: string or bytes */
typedef struct { int kind; wchar_t *name; int flag; Slot *slots; int nslots, cslots;
	intptr_t *items; int nitems, citems; } Obj;
typedef struct { int32_t Measure; double Beat; } MusicalPosition;
typedef struct { int32_t MinimumSize, MaximumSize, GranularitySize, PreferredSize; } BufferSizeRange;
typedef struct { uint32_t Timestamp; uint8_t Status, Data1, Data2, Data3; uint32_t SysExLength; void *SysExData; } MidiEvent;
typedef void (*MidiCb)(MidiEvent);

static SRWLOCK lk = SRWLOCK_INIT;
static Obj **objs;
static size_t nobjs, cobjs;
static int uiBlock, debugFlags, pagingMode, dpiMode, profileLevel, logIndent;
static VoidCb uiComplete;
static void *uiFilter;
static HANDLE logFile = INVALID_HANDLE_VALUE;
static wchar_t **macros; /* name, value pairs */
static int nmacros;

#define LOCK() AcquireSRWLockExclusive(&lk)
#define UNLOCK() ReleaseSRWLockExclusive(&lk)

static void *grow(void *p, int *cap, int need, size_t size)
{
	if (need <= *cap) return p;
	int c = *cap ? *cap * 2 : 8;
	while (c < need) c *= 2;
	void *q = realloc(p, c * size);
	if (q) *cap = c;
	return q ? q : p;
}

static wchar_t *wdup(const wchar_t *s)
{
	if (!s) s = L"";
	size_t n = (wcslen(s) + 1) * sizeof(wchar_t);
	wchar_t *r = malloc(n);
	if (r) memcpy(r, s, n);
	return r;
}

static Obj *get(intptr_t h)
{
	if (h < HBASE || (h - HBASE) % 16) return NULL;
	size_t i = (size_t)(h - HBASE) / 16;
	return i < nobjs ? objs[i] : NULL;
}

static intptr_t make(int kind, const wchar_t *name)
{
	intptr_t h = 0;
	LOCK();
	Obj *o = calloc(1, sizeof(Obj));
	if (o && nobjs == cobjs) {
		size_t c = cobjs ? cobjs * 2 : 256;
		Obj **q = realloc(objs, c * sizeof(Obj *));
		if (q) { objs = q; cobjs = c; }
	}
	if (o && nobjs < cobjs) {
		o->kind = kind;
		o->name = name ? wdup(name) : NULL;
		objs[nobjs] = o;
		h = HBASE + (intptr_t)nobjs++ * 16;
	} else free(o);
	UNLOCK();
	return h;
}

static void release(intptr_t h)
{
	LOCK();
	Obj *o = get(h);
	if (o) {
		objs[(h - HBASE) / 16] = NULL;
		for (int i = 0; i < o->nslots; i++) free(o->slots[i].p);
		free(o->slots); free(o->items); free(o->name); free(o);
	}
	UNLOCK();
}

static Slot *find(Obj *o, int space, int key, int type)
{
	for (int i = 0; o && i < o->nslots; i++)
		if (o->slots[i].space == space && o->slots[i].key == key && (!type || o->slots[i].type == type))
			return &o->slots[i];
	return NULL;
}

/* typed read: own type under m, else under m - 1 (setter N / getter N+1) */
static Slot *lookup(Obj *o, int m, int type)
{
	Slot *s = find(o, 0, m, type);
	return s ? s : find(o, 0, m - 1, type);
}

/* store a value; p (string or bytes, already copied) is owned by the slot afterwards */
static intptr_t put(intptr_t h, int space, int m, int type, int64_t i, double d, void *p, int len)
{
	LOCK();
	Obj *o = get(h);
	Slot *s = find(o, space, m, 0);
	if (o && !s) {
		o->slots = grow(o->slots, &o->cslots, o->nslots + 1, sizeof(Slot));
		if (o->nslots < o->cslots) { s = &o->slots[o->nslots++]; s->p = NULL; } /* new slot: nothing to free */
	}
	if (s) {
		if (s->p != p) free(s->p);
		*s = (Slot){ space, m, type, len, i, d, p };
		p = NULL;
	}
	UNLOCK();
	free(p);
	return 0;
}

static HWND threadWindow(void);
static int plugOp(intptr_t h, int m, int64_t v);
static int plugBytes(intptr_t h, int m, BytesCb cb);
static int plugLoad(intptr_t h, int m, int len, const void *data);
static intptr_t sessionOp(intptr_t h, int m, const wchar_t *v);
static int objKind(intptr_t h);
API intptr_t Interop_invoke(intptr_t h, int m);
static float plugParam(intptr_t h, int prog, int i);
static int plugInt(intptr_t h, int m);

static void callStr(StrCb cb, wchar_t *copy)
{
	if (cb) cb(copy ? copy : L"");
	free(copy);
}

/* ---- handles and the per-handle table ---- */

API intptr_t Interop_Construct(int kind, intptr_t owner) { (void)owner; return make(kind, NULL); }
API void Interop_destroy(intptr_t h) { release(h); }
API void Interop_dispose(intptr_t h) { release(h); }

API intptr_t Interop_InvokeBool(intptr_t h, int m, BOOL v) { return put(h, 0, m, T_INT, v != 0, 0, NULL, 0); }
API intptr_t Interop_InvokeInt(intptr_t h, int m, int v) { int r = plugOp(h, m, v); return r >= 0 ? r : put(h, 0, m, T_INT, v, 0, NULL, 0); }
API intptr_t Interop_InvokeInt64(intptr_t h, int m, int64_t v) { return put(h, 0, m, T_INT, v, 0, NULL, 0); }
API intptr_t Interop_InvokeFloat(intptr_t h, int m, float v) { return put(h, 0, m, T_REAL, 0, v, NULL, 0); }
API intptr_t Interop_InvokeDouble(intptr_t h, int m, double v) { return put(h, 0, m, T_REAL, 0, v, NULL, 0); }
API intptr_t Interop_InvokeObject(intptr_t h, int m, intptr_t v) { return put(h, 0, m, T_INT, v, 0, NULL, 0); }
API intptr_t Interop_InvokePtr(intptr_t h, int m, intptr_t v)
{
	int k = objKind(h);
	if (k == K_CHAIN && (m == 2 || m == 3)) put(v, 1, 1, T_INT, m == 3, 0, NULL, 0); /* a child put in / taken out */
	if (k == K_ENDPOINT && m == 0 && v) put(h, 1, 0, T_INT, (intptr_t)threadWindow(), 0, NULL, 0); /* where the MIDI callback is called */
	intptr_t owner = k == K_TRANSPORT && m == 10 && v ? Interop_invoke(h, 14) : 0;
	if (objKind(owner) == K_GRIDSIZE) { /* the "out NativeResult" form: time info from the owning grid size */
		struct { double ppq, barStart, tempo; int64_t sample; int num, den, bar; } t = { 0, 0, (double)Interop_invoke(owner, 1), 0, (int)(Interop_invoke(owner, 0) >> 16), (int)(Interop_invoke(owner, 0) & 0xFFFF), 0 };
		memcpy((void *)v, &t, sizeof t);
		return 0;
	}
	return put(h, 0, m, T_INT, v, 0, NULL, 0);
}
API intptr_t Interop_InvokeString(intptr_t h, int m, const wchar_t *v)
{
	if (objKind(h) == K_SESSION && (m == 0 || m == 2)) return sessionOp(h, m, v);
	if (objKind(h) == K_SHELL && (m == 7 || m == 8)) put(h, 0, 9, T_INT, m == 7, 0, NULL, 0); /* (un)register: read by 9 */
	wchar_t *c = wdup(v);
	return put(h, 0, m, T_STR, 0, 0, c, c ? (int)wcslen(c) : 0);
}

API unsigned char Interop_SetByteArray(intptr_t h, int m, int len, const void *data)
{
	if (len < 0 || (len && !data)) len = 0;
	if (plugLoad(h, m, len, data)) return 1;
	void *c = malloc(len ? len : 1);
	if (!c) return 0;
	if (len) memcpy(c, data, len);
	put(h, 0, m, T_BYTES, 0, 0, c, len);
	return 1;
}

API intptr_t Interop_invoke(intptr_t h, int m)
{
	int k = objKind(h);
	if (k == K_HOST && (m == 0 || m == 2)) return objKind(Interop_invoke(h, 5)) == K_STANDIN;
	if (k == K_STANDIN && (m == 5 || m == 7)) { intptr_t v = Interop_invoke(h, m == 5 ? 3 : 6); return v ? v : m == 5 ? 44100 : 256; }
	if (k == K_TRANSPORT && m == 12) return Interop_invoke(h, 14) != 0;
	if (k == K_SHELL && (m == 2 || m == 3)) return put(h, 0, 4, T_INT, m == 2, 0, NULL, 0); /* show / hide: read by 4 */
	if (k == K_TRANSPORT && (m == 0 || m == 1 || m == 3)) {
		put(h, 0, 4, T_INT, m == 0 ? 1 : m == 1 ? 2 : 0, 0, NULL, 0);
		VoidCb cb = (VoidCb)Interop_invoke(h, 11);
		if (cb) cb();
		return 0;
	}
	LOCK();
	Slot *s = find(get(h), 0, m, T_INT);
	intptr_t r = s ? (intptr_t)s->i : 0;
	UNLOCK();
	if (!r && k == K_GROUP && (m == 2 || m == 3)) put(h, 0, m, T_INT, r = make(K_ENDPOINT, NULL), 0, NULL, 0); /* a chain's inputs / outputs */
	return r;
}

API void Interop_GetString(intptr_t h, int m, int index, StrCb cb)
{
	(void)index;
	LOCK();
	Slot *s = lookup(get(h), m, T_STR);
	wchar_t *c = s ? wdup(s->p) : NULL;
	UNLOCK();
	callStr(cb, c);
}

static double getReal(intptr_t h, int m)
{
	LOCK();
	Slot *s = lookup(get(h), m, T_REAL);
	double r = s ? s->d : 0;
	UNLOCK();
	return r;
}
API float Interop_GetFloat(intptr_t h, int m, int index)
{
	return m == 14 && objKind(h) == K_PLUGIN ? plugParam(h, plugInt(h, 10), index) : (float)getReal(h, m);
}
API double Interop_GetDouble(intptr_t h, int m, int index) { (void)index; return getReal(h, m); }
API double Interop_ConvertDouble(intptr_t h, int m, double v) { (void)h; (void)m; return v; }

API int64_t Interop_GetInt64(intptr_t h, int m, int64_t v)
{
	LOCK();
	Slot *s = lookup(get(h), m, T_INT);
	if (s) v = s->i;
	UNLOCK();
	return v;
}

API unsigned char Interop_GetByteArray(intptr_t h, int m, BytesCb cb)
{
	static const char empty[1];
	if (plugBytes(h, m, cb)) return 1;
	LOCK();
	Slot *s = lookup(get(h), m, T_BYTES);
	int len = s ? s->len : 0;
	void *c = len ? malloc(len) : NULL;
	if (c) memcpy(c, s->p, len); else len = 0;
	UNLOCK();
	if (cb) cb(len, c ? c : empty);
	free(c);
	return 1;
}

API intptr_t Interop_SetDebugName(intptr_t h, const wchar_t *name)
{
	wchar_t *c = wdup(name);
	LOCK();
	Obj *o = get(h);
	if (o) { free(o->name); o->name = c; c = NULL; }
	UNLOCK();
	free(c);
	return 0;
}

API intptr_t Interop_SetDebugFlag(intptr_t h, BOOL flag)
{
	LOCK();
	Obj *o = get(h);
	if (o) o->flag = flag != 0;
	UNLOCK();
	return 0;
}

/* ---- item lists ---- */

API void Interop_InsertItem(intptr_t h, int index, intptr_t item)
{
	LOCK();
	Obj *o = get(h);
	if (o) {
		o->items = grow(o->items, &o->citems, o->nitems + 1, sizeof(intptr_t));
		if (o->nitems < o->citems) {
			if (index < 0 || index > o->nitems) index = o->nitems;
			memmove(o->items + index + 1, o->items + index, (o->nitems - index) * sizeof(intptr_t));
			o->items[index] = item;
			o->nitems++;
		}
	}
	UNLOCK();
}

API void Interop_UpdateItem(intptr_t h, int index, intptr_t item)
{
	LOCK();
	Obj *o = get(h);
	if (o && index >= 0 && index < o->nitems) o->items[index] = item;
	UNLOCK();
}

static intptr_t takeItem(Obj *o, int index)
{
	intptr_t item = o->items[index];
	memmove(o->items + index, o->items + index + 1, (o->nitems - index - 1) * sizeof(intptr_t));
	o->nitems--;
	return item;
}

API void Interop_RemoveItem(intptr_t h, int index)
{
	LOCK();
	Obj *o = get(h);
	if (o && index >= 0 && index < o->nitems) takeItem(o, index);
	UNLOCK();
}

API void Interop_MoveItem(intptr_t h, int from, int to)
{
	LOCK();
	Obj *o = get(h);
	if (o && from >= 0 && from < o->nitems && to >= 0 && to < o->nitems) {
		intptr_t item = takeItem(o, from);
		memmove(o->items + to + 1, o->items + to, (o->nitems - to) * sizeof(intptr_t));
		o->items[to] = item;
		o->nitems++;
	}
	UNLOCK();
}

/* copy of a handle's items, so callbacks run outside the lock */
static int items(intptr_t h, intptr_t **out)
{
	LOCK();
	Obj *o = get(h);
	int n = o ? o->nitems : 0;
	*out = n ? malloc(n * sizeof(intptr_t)) : NULL;
	if (*out) memcpy(*out, o->items, n * sizeof(intptr_t)); else n = 0;
	UNLOCK();
	return n;
}

API void Interop_Start(intptr_t h, intptr_t param) { (void)h; (void)param; }
API void Interop_Stop(intptr_t h, VoidCb cb) { (void)h; if (cb) cb(); }

/* ---- audio driver (no device is opened) ---- */

API intptr_t AudioDriver_construct(intptr_t owner, int host, const wchar_t *type, const wchar_t *name)
{
	(void)owner;
	return make(host == 3 && type && !wcscmp(type, L"standin") ? K_STANDIN : K_DRIVER + host, name);
}

static void enumInts(intptr_t h, IntCb cb, const int *v, int n)
{
	for (int i = 0; cb && objKind(h) >= K_DRIVER && i < n; i++) cb(v[i]);
}
static const int rates[] = { 44100, 48000 }, sizes[] = { 128, 256, 512 };

static const wchar_t *const standinChannels[2][2] = { { L"In 1", L"In 2" }, { L"Out 1", L"Out 2" } };

static void enumChannels(intptr_t h, ChanCb cb, int output)
{
	intptr_t *it = NULL;
	int n = objKind(h) == K_STANDIN ? 0 : items(h, &it);
	for (int i = 0; cb && i < n; i++) cb(i, L"");
	free(it);
	for (int i = 0; cb && objKind(h) == K_STANDIN && i < 2; i++) cb(i, standinChannels[output][i]);
}

API void AudioDriver_EnumInputChannels(intptr_t h, ChanCb cb) { enumChannels(h, cb, 0); }
API void AudioDriver_EnumOutputChannels(intptr_t h, ChanCb cb) { enumChannels(h, cb, 1); }
API void AudioDriver_EnumSampleRates(intptr_t h, IntCb cb) { enumInts(h, cb, rates, 2); }
API void AudioDriver_EnumBufferSizes(intptr_t h, IntCb cb) { enumInts(h, cb, sizes, 3); }
API void AudioDriver_EnableChannel(intptr_t h, BOOL input, int channel, BOOL enable) { (void)h; (void)input; (void)channel; (void)enable; }
API void AudioDriver_GetBufferSizeRange(intptr_t h, int rate, BufferSizeRange *r) { (void)h; (void)rate; if (r) memset(r, 0, sizeof *r); }
API void BufferSyncTestDriver_Drive(intptr_t h, BOOL synced, int64_t samples) { (void)h; (void)synced; (void)samples; }
API void EnumerateAudioDrivers(DriverCb cb) { if (cb) cb(3 /* AudioDriverHost.WASAPIOut */, L"standin", L"Stand-in Output"); }
API void EnumerateMidiInDevices(StrCb cb) { (void)cb; }
API void EnumerateMidiOutDevices(StrCb cb) { (void)cb; }

/* ---- plug-ins (files are answered as plain plug-ins; none is loaded or run) ---- */

static int fileExists(const wchar_t *path)
{
	DWORD a = path && *path ? GetFileAttributesW(path) : INVALID_FILE_ATTRIBUTES;
	return a != INVALID_FILE_ATTRIBUTES && !(a & FILE_ATTRIBUTE_DIRECTORY);
}

/* path part (before '>') copied; the file name without folder and extension into *name */
static wchar_t *pathPart(const wchar_t *path, wchar_t **name)
{
	wchar_t *p = wdup(path), *q;
	if (!p) return NULL;
	if ((q = wcschr(p, '>'))) *q = 0;
	const wchar_t *b = p;
	for (q = p; *q; q++) if (*q == '\\' || *q == '/') b = q + 1;
	*name = wdup(b);
	if (*name && (q = wcsrchr(*name, '.'))) *q = 0;
	return p;
}

static int objKind(intptr_t h) { LOCK(); Obj *o = get(h); int k = o ? o->kind : 0; UNLOCK(); return k; }
static int plugInt(intptr_t h, int m) { LOCK(); Slot *s = find(get(h), 0, m, T_INT); int r = s ? (int)s->i : 0; UNLOCK(); return r; }
static float plugParam(intptr_t h, int prog, int i) { LOCK(); Slot *s = find(get(h), 2 + prog, i, T_REAL); float r = s ? (float)s->d : 0; UNLOCK(); return r; }

API intptr_t Vst2Plugin_construct(const wchar_t *path, int *error)
{
	wchar_t *name = NULL, *file = pathPart(path, &name);
	intptr_t h = file && name && fileExists(file) ? make(K_PLUGIN, name) : 0;
	if (h) {
		put(h, 0, 9, T_INT, PLUG_PROGRAMS, 0, NULL, 0);
		put(h, 0, 13, T_INT, PLUG_PARAMS, 0, NULL, 0);
		put(h, 0, 23, T_STR, 0, 0, wdup(path), 0);
		put(h, 0, 24, T_STR, 0, 0, name, 0);
		name = NULL;
	}
	if (error) *error = h ? 0 : (int)HRESULT_FROM_WIN32(ERROR_MOD_NOT_FOUND);
	free(name); free(file);
	return h;
}
API intptr_t Vst3Plugin_construct(const wchar_t *path, GUID classId, int *error) { (void)path; (void)classId; if (error) *error = (int)E_NOTIMPL; return 0; }
API int Vst3Plugin_enumerateClasses(const wchar_t *path, void *collector) { (void)path; (void)collector; return 0; }
API unsigned char Vst2Plugin_GetPluginInfo(intptr_t h, void *cb) { (void)h; (void)cb; return 0; }
API unsigned char Vst2Plugin_EnumShellPlugins(intptr_t h, void *cb) { (void)h; (void)cb; return 0; }
API unsigned char Plugin_GetAudioPortInfo(intptr_t h, BOOL input, int index, void *cb) { (void)h; (void)input; (void)index; (void)cb; return 0; }
API unsigned char Plugin_GetMidiPortInfo(intptr_t h, BOOL input, int index, void *cb) { (void)h; (void)input; (void)index; (void)cb; return 0; }
API void Plugin_SetParameterValue(intptr_t h, int index, float v, BOOL notify)
{
	(void)notify;
	if (objKind(h) == K_PLUGIN && index >= 0 && index < PLUG_PARAMS) put(h, 2 + plugInt(h, 10), index, T_REAL, 0, v, NULL, 0);
}

API void Plugin_GetAllParameters(intptr_t h, int count, float *values)
{
	int prog = plugInt(h, 10);
	for (int i = 0; values && i < count; i++) values[i] = plugParam(h, prog, i);
}

/* plug-in ops: 11 selects a program (read back by 10), 15 tells whether parameter v exists
   (can be automated), 14 reads parameter <index>,
   19 / 18 give the current program's / all programs' values as floats, 22 loads either back */
static int plugOp(intptr_t h, int m, int64_t v)
{
	if (objKind(h) != K_PLUGIN || (m != 11 && m != 15)) return -1;
	if (m == 15) return v >= 0 && v < PLUG_PARAMS;
	if (v >= 0 && v < PLUG_PROGRAMS) put(h, 0, 10, T_INT, v, 0, NULL, 0);
	return 0;
}

static int plugBytes(intptr_t h, int m, BytesCb cb)
{
	if (objKind(h) != K_PLUGIN || (m != 18 && m != 19)) return 0;
	int first = m == 19 ? plugInt(h, 10) : 0, n = (m == 19 ? 1 : PLUG_PROGRAMS) * PLUG_PARAMS;
	float v[PLUG_PROGRAMS * PLUG_PARAMS];
	for (int i = 0; i < n; i++) v[i] = plugParam(h, first + i / PLUG_PARAMS, i % PLUG_PARAMS);
	if (cb) cb(n * (int)sizeof(float), v);
	return 1;
}

static int plugLoad(intptr_t h, int m, int len, const void *data)
{
	if (objKind(h) != K_PLUGIN || m != 22) return 0;
	int n = len / (int)sizeof(float), first = n == PLUG_PARAMS ? plugInt(h, 10) : 0;
	if (data && (n == PLUG_PARAMS || n == PLUG_PROGRAMS * PLUG_PARAMS) && len % sizeof(float) == 0)
		for (int i = 0; i < n; i++) {
			float f;
			memcpy(&f, (const char *)data + i * sizeof(float), sizeof f);
			put(h, 2 + first + i / PLUG_PARAMS, i % PLUG_PARAMS, T_REAL, 0, f, NULL, 0);
		}
	return 1;
}

/* the scan helper session: 0 opens (script path), 2 queries a file ("<path>_TEST"), 3 says a
   reply is ready, 4 holds the reply: a plain entry named after the file, or "" */
static intptr_t sessionOp(intptr_t h, int m, const wchar_t *v)
{
	if (m == 0) { put(h, 0, 3, T_INT, 1, 0, NULL, 0); put(h, 0, 4, T_STR, 0, 0, wdup(L""), 0); return 1; }
	wchar_t *name = NULL, *file = pathPart(v, &name), *q;
	size_t n = file ? wcslen(file) : 0;
	if (n >= 5 && !wcscmp(file + n - 5, L"_TEST")) file[n - 5] = 0;
	int ok = file && name && fileExists(file);
	wchar_t *reply = ok ? malloc((wcslen(name) * 4 + 96) * sizeof(wchar_t)) : NULL;
	if (reply) {
		if ((q = wcsstr(name, L"_TEST")) && !q[5]) *q = 0;
		wchar_t *e = malloc((wcslen(name) * 2 + 1) * sizeof(wchar_t)), *w = e;
		for (const wchar_t *c = name; e && *c; c++) { if (*c == '"' || *c == '\\') *w++ = '\\'; *w++ = *c; }
		if (w) *w = 0;
		swprintf(reply, wcslen(name) * 4 + 96, L"{\"effectName\":\"%ls\",\"id\":\"%ls\",\"architecture\":\"x64\"}", e ? e : L"", e ? e : L"");
		free(e);
		put(h, 0, 4, T_STR, 0, 0, reply, 0);
	}
	free(name); free(file);
	return reply != NULL;
}

API void GetDefaultVstPluginPath(StrCb cb) { callStr(cb, NULL); }
/* any existing file counts as a 64-bit module (2), so a scan queries it */
API int GetModulePlatform(const wchar_t *path) { return fileExists(path) ? 2 : 0; }

/* ---- MIDI, blobs, transport ---- */

typedef struct { uint32_t magic; volatile LONG refs; int size, pad; } Blob;
#define BLOB_MAGIC 0xB10B5EEDu

API void *BlobAlloc(const void *data, int size)
{
	if (size < 0) return NULL;
	Blob *b = malloc(sizeof(Blob) + (size ? size : 1));
	if (!b) return NULL;
	*b = (Blob){ BLOB_MAGIC, 1, size, 0 };
	if (data && size) memcpy(b + 1, data, size);
	else memset(b + 1, 0, size);
	return b + 1;
}

API void BlobRetain(void *p) { if (p && ((Blob *)p - 1)->magic == BLOB_MAGIC) InterlockedIncrement(&((Blob *)p - 1)->refs); }
API void BlobRelease(void *p)
{
	Blob *b = p ? (Blob *)p - 1 : NULL;
	if (b && b->magic == BLOB_MAGIC && InterlockedDecrement(&b->refs) == 0) { b->magic = 0; free(b); }
}

/* the endpoint's MIDI callback, when it hears: a callback (0), a target (1), not taken out of its chain */
static MidiCb hearing(Obj *o)
{
	Slot *s = o && o->kind == K_ENDPOINT ? find(o, 0, 0, T_INT) : NULL, *out = find(o, 1, 1, T_INT);
	return s && s->i && find(o, 0, 1, T_INT) && !(out && out->i) ? (MidiCb)(intptr_t)s->i : NULL;
}

/* MIDI for a callback set on another thread waits here until that thread's window takes it */
typedef struct Pending { struct Pending *next; intptr_t h; HWND wnd; MidiEvent ev; } Pending;
static Pending *pending;
#define WM_MIDI_PENDING (WM_APP + 0x4D)

static LRESULT CALLBACK midiWindowProc(HWND wnd, UINT msg, WPARAM wp, LPARAM lp)
{
	if (msg != WM_MIDI_PENDING) return DefWindowProcW(wnd, msg, wp, lp);
	for (;;) {
		LOCK();
		Pending **pp = &pending, *p;
		while ((p = *pp) && p->wnd != wnd) pp = &p->next;
		if (p) *pp = p->next;
		MidiCb cb = p ? hearing(get(p->h)) : NULL;
		UNLOCK();
		if (!p) return 0;
		if (cb) cb(p->ev);
		free(p);
	}
}

/* the calling thread's message-only window, made on first use */
static HWND threadWindow(void)
{
	static DWORD slot = TLS_OUT_OF_INDEXES;
	LOCK();
	if (slot == TLS_OUT_OF_INDEXES) {
		WNDCLASSW wc = { 0 };
		wc.lpfnWndProc = midiWindowProc;
		wc.hInstance = GetModuleHandleW(NULL);
		wc.lpszClassName = L"StandInMidi";
		RegisterClassW(&wc);
		slot = TlsAlloc();
	}
	HWND wnd = TlsGetValue(slot);
	UNLOCK();
	if (!wnd && (wnd = CreateWindowExW(0, L"StandInMidi", NULL, 0, 0, 0, 0, 0, HWND_MESSAGE, NULL, GetModuleHandleW(NULL), NULL)))
		TlsSetValue(slot, wnd);
	return wnd;
}

API void InjectMidi(intptr_t h, intptr_t target, BOOL flag, const MidiEvent *ev)
{
	(void)h; (void)target; (void)flag;
	struct { MidiCb cb; intptr_t h; HWND wnd; } *hs = NULL;
	int n = 0, cap = 0;
	LOCK();
	for (size_t i = 0; ev && i < nobjs; i++) {
		MidiCb cb = hearing(objs[i]);
		Slot *w = cb ? find(objs[i], 1, 0, T_INT) : NULL;
		if (cb && (hs = grow(hs, &cap, n + 1, sizeof *hs)) && n < cap)
			hs[n].cb = cb, hs[n].h = HBASE + (intptr_t)i * 16, hs[n++].wnd = w ? (HWND)(intptr_t)w->i : NULL;
	}
	UNLOCK();
	for (int i = 0; i < n; i++) {
		if (!hs[i].wnd || GetWindowThreadProcessId(hs[i].wnd, NULL) == GetCurrentThreadId()) { hs[i].cb(*ev); continue; }
		Pending *p = IsWindow(hs[i].wnd) ? malloc(sizeof(Pending) + ev->SysExLength) : NULL; /* no window: its thread has ended */
		if (!p) continue;
		*p = (Pending){ NULL, hs[i].h, hs[i].wnd, *ev };
		if (ev->SysExLength && ev->SysExData) p->ev.SysExData = memcpy(p + 1, ev->SysExData, ev->SysExLength);
		LOCK();
		Pending **pp = &pending;
		while (*pp) pp = &(*pp)->next;
		*pp = p;
		UNLOCK();
		PostMessageW(hs[i].wnd, WM_MIDI_PENDING, 0, 0);
	}
	free(hs);
}
API void InjectCallback(intptr_t h, uint32_t time, BOOL flag, VoidCb cb) { (void)h; (void)time; (void)flag; if (cb) cb(); }

#define TICKS_PER_BEAT 960
API MusicalPosition ConvertPositionToMusicalPosition(intptr_t h, int64_t pos)
{
	(void)h;
	int64_t beats = pos / TICKS_PER_BEAT - (pos % TICKS_PER_BEAT < 0);
	int64_t measure = beats / 4 - (beats % 4 < 0);
	return (MusicalPosition){ (int32_t)measure, (double)(pos - measure * 4 * TICKS_PER_BEAT) / TICKS_PER_BEAT };
}
API int64_t ConvertMusicalPositionToPosition(intptr_t h, const MusicalPosition *p)
{
	(void)h;
	return p ? (int64_t)p->Measure * 4 * TICKS_PER_BEAT + (int64_t)(p->Beat * TICKS_PER_BEAT + (p->Beat < 0 ? -0.5 : 0.5)) : 0;
}
API unsigned char GetTransportTimeSignatureEntry(intptr_t h, int index, void *entry) { (void)h; (void)index; (void)entry; return 0; }

/* ---- byte strings and macros ---- */

static int hexval(wchar_t c) { return c >= '0' && c <= '9' ? c - '0' : (c | 32) >= 'a' && (c | 32) <= 'f' ? (c | 32) - 'a' + 10 : -1; }

/* hex bytes separated by spaces or commas, each optionally with 0x: "F0 7E 7F 06 01 F7" */
API unsigned char ParseBytes(const wchar_t *s, DataCb cb)
{
	if (!s) s = L"";
	unsigned char *buf = malloc(wcslen(s) / 2 + 1);
	int n = 0, ok = buf != NULL;
	while (ok && *s) {
		if (*s == ' ' || *s == ',' || *s == '\t' || *s == '\r' || *s == '\n') { s++; continue; }
		if (s[0] == '0' && (s[1] | 32) == 'x' && hexval(s[2]) >= 0) s += 2;
		int v = 0, d = 0;
		while (d < 2 && hexval(*s) >= 0) v = v * 16 + hexval(*s++), d++;
		if (!d || (*s && !wcschr(L" ,\t\r\n", *s))) ok = 0;
		else buf[n++] = (unsigned char)v;
	}
	if (!ok) n = 0;
	if (cb) cb(n, buf ? (void *)buf : (void *)L"", L"");
	free(buf);
	return (unsigned char)ok;
}

API void AddMacro(const wchar_t *name, const wchar_t *value)
{
	if (!name || !*name) return;
	LOCK();
	int i = 0;
	while (i < nmacros && wcscmp(macros[2 * i], name)) i++;
	if (i == nmacros) {
		wchar_t **q = realloc(macros, (nmacros + 1) * 2 * sizeof(wchar_t *));
		if (q) { macros = q; macros[2 * i] = wdup(name); macros[2 * i + 1] = NULL; nmacros++; }
	}
	if (i < nmacros) { free(macros[2 * i + 1]); macros[2 * i + 1] = wdup(value); }
	UNLOCK();
}

/* replaces each occurrence of a macro name added with AddMacro by its value */
API unsigned char ExpandMacros(const wchar_t *s, MacroCb cb)
{
	LOCK();
	wchar_t *r = wdup(s);
	for (int i = 0; r && i < nmacros; i++) {
		const wchar_t *name = macros[2 * i], *val = macros[2 * i + 1] ? macros[2 * i + 1] : L"";
		size_t nl = wcslen(name), vl = wcslen(val), cnt = 0;
		for (wchar_t *p = wcsstr(r, name); p; p = wcsstr(p + nl, name)) cnt++;
		if (!cnt) continue;
		wchar_t *o = malloc((wcslen(r) + cnt * vl + 1) * sizeof(wchar_t)), *w = o;
		if (!o) break;
		for (wchar_t *p = r, *q; ; p = q + nl) {
			q = wcsstr(p, name);
			size_t k = q ? (size_t)(q - p) : wcslen(p);
			memcpy(w, p, k * sizeof(wchar_t)); w += k;
			if (!q) break;
			memcpy(w, val, vl * sizeof(wchar_t)); w += vl;
		}
		*w = 0;
		free(r);
		r = o;
	}
	UNLOCK();
	unsigned char ok = r != NULL;
	if (cb) cb(r ? r : L"", L"");
	free(r);
	return ok;
}

/* ---- UI block ---- */

API void EnterUIBlock(void) { LOCK(); uiBlock++; UNLOCK(); }
API void LeaveUIBlock(void)
{
	LOCK();
	VoidCb cb = uiBlock > 0 && --uiBlock == 0 ? uiComplete : NULL;
	UNLOCK();
	if (cb) cb();
}
API int IsUIBlocked(void) { LOCK(); int r = uiBlock; UNLOCK(); return r; }
API void SetUIBlockCompleteCallback(VoidCb cb) { LOCK(); uiComplete = cb; UNLOCK(); }
API void SetUIBlockFilterCallback(void *cb) { LOCK(); uiFilter = cb; UNLOCK(); }

/* ---- log ---- */

static void logLine(const wchar_t *line)
{
	if (logFile == INVALID_HANDLE_VALUE) return;
	int n = WideCharToMultiByte(CP_UTF8, 0, line ? line : L"", -1, NULL, 0, NULL, NULL);
	char *b = malloc(logIndent * 2 + n + 2);
	if (!b) return;
	memset(b, ' ', logIndent * 2);
	WideCharToMultiByte(CP_UTF8, 0, line ? line : L"", -1, b + logIndent * 2, n, NULL, NULL);
	memcpy(b + logIndent * 2 + n - 1, "\r\n", 2);
	DWORD w;
	WriteFile(logFile, b, logIndent * 2 + n + 1, &w, NULL);
	free(b);
}

API int GetLogLevel(void) { return 0; }
API void Interop_WriteLogLineRaw(int level, const wchar_t *line) { (void)level; LOCK(); logLine(line); UNLOCK(); }
API void IndentLog(void) { LOCK(); logIndent++; UNLOCK(); }
API void UnindentLog(void) { LOCK(); if (logIndent > 0) logIndent--; UNLOCK(); }
API void CloseLog(void)
{
	LOCK();
	if (logFile != INVALID_HANDLE_VALUE) CloseHandle(logFile);
	logFile = INVALID_HANDLE_VALUE;
	UNLOCK();
}
API void SetLogFileName(const wchar_t *name)
{
	CloseLog();
	if (!name || !*name) return;
	LOCK();
	logFile = CreateFileW(name, FILE_APPEND_DATA, FILE_SHARE_READ | FILE_SHARE_WRITE, NULL, OPEN_ALWAYS, FILE_ATTRIBUTE_NORMAL, NULL);
	UNLOCK();
}

static RTL_OSVERSIONINFOW osVersion(void)
{
	RTL_OSVERSIONINFOW v = { sizeof v };
	LONG (WINAPI *f)(RTL_OSVERSIONINFOW *) = (void *)GetProcAddress(GetModuleHandleW(L"ntdll.dll"), "RtlGetVersion");
	if (f) f(&v);
	return v;
}
API void LogOSVersion(void)
{
	RTL_OSVERSIONINFOW v = osVersion();
	wchar_t line[64] = { 0 };
	_snwprintf(line, 63, L"Windows %lu.%lu build %lu", v.dwMajorVersion, v.dwMinorVersion, v.dwBuildNumber);
	LOCK(); logLine(line); UNLOCK();
}
API void SetDebugFlags(int flags) { debugFlags = flags; }

/* ---- errors and crash reporting (nothing is sent, nothing is thrown) ---- */

API void Interop_GetErrorString(int code, StrCb cb) { (void)code; callStr(cb, NULL); }
API void GetErrorMessage(StrCb cb) { callStr(cb, NULL); }
API void CrashReporting_init(const wchar_t *a, const wchar_t *b) { (void)a; (void)b; }
API void CrashReporting_close(void) { }
API void CrashReporting_throwNativeException(void) { }
API void CrashReporting_sendCrashReport(const wchar_t *report, BOOL flag) { (void)report; (void)flag; }
API int UpdateShellRegistry(BOOL a, BOOL b, const wchar_t *p2, const wchar_t *p3, const wchar_t *p4,
	const wchar_t *p5, const wchar_t *p6, const wchar_t *p7, const wchar_t *p8)
{
	(void)a; (void)b; (void)p2; (void)p3; (void)p4; (void)p5; (void)p6; (void)p7; (void)p8;
	return 0;
}

/* ---- system and settings ---- */

API void SetPagingThreadMode(int mode) { pagingMode = mode; }
API void SetPluginDpiMode(int mode) { dpiMode = mode; }
API uint64_t GetOsBuildNumber(void) { return osVersion().dwBuildNumber; }
API int GetProcessorVirtualCount(void) { SYSTEM_INFO si; GetSystemInfo(&si); return (int)si.dwNumberOfProcessors; }
API int GetProcessorCoreCount(void)
{
	DWORD len = 0;
	int cores = 0;
	GetLogicalProcessorInformation(NULL, &len);
	SYSTEM_LOGICAL_PROCESSOR_INFORMATION *p = len ? malloc(len) : NULL;
	if (p && GetLogicalProcessorInformation(p, &len))
		for (DWORD i = 0; i < len / sizeof *p; i++) cores += p[i].Relationship == RelationProcessorCore;
	free(p);
	return cores ? cores : GetProcessorVirtualCount();
}
API uint32_t SystemTimeMS(void) { return GetTickCount(); }
API int64_t SystemTimeUS(void)
{
	LARGE_INTEGER c, f;
	QueryPerformanceCounter(&c);
	QueryPerformanceFrequency(&f);
	return c.QuadPart / f.QuadPart * 1000000 + c.QuadPart % f.QuadPart * 1000000 / f.QuadPart;
}
/* out ProductKeyData (24 bytes): zeros, "not measured"; out CacheStats (40 bytes): the machine's idle,
   kernel and user times, then this process's kernel and user times (100 ns units) */
API unsigned char GetMemoryUsage(void *usage) { if (usage) memset(usage, 0, 24); return 0; }
API unsigned char GetCpuTimes(void *times)
{
	FILETIME t[7];
	uint64_t v[5] = { 0 };
	int ok = GetSystemTimes(&t[0], &t[1], &t[2]) && GetProcessTimes(GetCurrentProcess(), &t[5], &t[6], &t[3], &t[4]);
	for (int i = 0; ok && i < 5; i++) v[i] = (uint64_t)t[i].dwHighDateTime << 32 | t[i].dwLowDateTime;
	if (times) memcpy(times, v, sizeof v);
	return (unsigned char)ok;
}

/* ---- profiler (no audio thread to sample) ---- */

API void SetProfileLevel(int level) { profileLevel = level; }
API unsigned char IsProfilerRunning(void) { return 0; }
API void *GetProfileData(int *count) { if (count) *count = 0; return NULL; }
API void GetProfileTimeFactor(int64_t *start, int64_t *perSecond)
{
	LARGE_INTEGER c, f;
	QueryPerformanceCounter(&c);
	QueryPerformanceFrequency(&f);
	if (start) *start = c.QuadPart;
	if (perSecond) *perSecond = f.QuadPart;
}
API int GetProfilerQueueSize(void) { return 0; }
