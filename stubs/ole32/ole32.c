/* Stand-in for the native audio-player ActiveX control and for ole32's CoCreateInstance, so the
 * interop library runs under Mono on Linux (loaded as libole32.so through LD_LIBRARY_PATH). It is
 * not the real control: it plays no audio, keeps its settings, opens a real TCP connection to the
 * engine, raises the two events through a connection point, and logs every call to stderr.
 * Build: gcc -shared -fPIC -o stubs/ole32/libole32.so stubs/ole32/ole32.c */
#include <errno.h>
#include <netdb.h>
#include <stddef.h>
#include <stdarg.h>
#include <stdint.h>
#include <stdio.h>
#include <stdlib.h>
#include <string.h>
#include <sys/socket.h>
#include <unistd.h>

typedef int32_t HRESULT;
typedef int16_t VB; /* VARIANT_BOOL: -1 true, 0 false */
typedef uint16_t *BSTR;
typedef struct { uint32_t a; uint16_t b, c; uint8_t d[8]; } GUID;
typedef HRESULT (*FN)();

#define E_NOTIMPL ((HRESULT)0x80004001)
#define E_NOINTERFACE ((HRESULT)0x80004002)
#define REGDB_E_CLASSNOTREG ((HRESULT)0x80040154)
#define CONNECT_E_NOCONNECTION ((HRESULT)0x80040200)
#define SINKS 32

static const GUID IID_IUnknown = {0, 0, 0, {0xC0, 0, 0, 0, 0, 0, 0, 0x46}};
static const GUID IID_IDispatch = {0x00020400, 0, 0, {0xC0, 0, 0, 0, 0, 0, 0, 0x46}};
static const GUID IID_IConnectionPointContainer = {0xB196B284, 0xBAB4, 0x101A, {0xB6, 0x9C, 0, 0xAA, 0, 0x34, 0x1D, 0x07}};
static const GUID IID_IConnectionPoint = {0xB196B286, 0xBAB4, 0x101A, {0xB6, 0x9C, 0, 0xAA, 0, 0x34, 0x1D, 0x07}};
static const GUID IID_IAudioPlayerActiveXImpl = {0xC1037173, 0x964F, 0x49C9, {0x9F, 0x35, 0xCC, 0x8A, 0x4E, 0xA4, 0x57, 0x6F}};
static const GUID IID_IAudioPlayerActiveXEvents = {0xE7DDC1E3, 0xB65E, 0x4534, {0x87, 0x99, 0xBE, 0xA6, 0x3D, 0x8C, 0x8F, 0x5F}};
static const GUID CLSID_AudioPlayerActiveXImplClass = {0x31B3AFB3, 0x462A, 0x4135, {0x80, 0xC4, 0x15, 0x16, 0x49, 0xCC, 0xD0, 0xD5}};

/* Settings that Init and Reset put back; the control's three interfaces come first. */
typedef struct {
	int renderSet, muted, autoReconnect, attemptEvent, lostEvent;
	short renderType;
	long long renderParam, waitMs;
	double volume;
	char *encoding, *xml;
} Settings;

typedef struct {
	FN *impl, *container, *point;
	uint32_t refs;
	int ready, fd, live, playback;
	Settings s;
	void *sinks[SINKS]; /* cookie = index + 1 */
} Control;

#define FROM(p, field) ((Control *)((char *)(p) - offsetof(Control, field)))
#define SAME(a, b) (!memcmp((a), &(b), sizeof(GUID)))
#define CALL(obj, slot, ...) ((*(FN **)(obj))[slot](obj, ##__VA_ARGS__))

/* BSTR (UTF-16, byte length just before it) to a new UTF-8 string. */
static char *utf8(BSTR b)
{
	uint32_t n = b ? ((uint32_t *)b)[-1] / 2 : 0, i;
	char *s = malloc(3 * n + 1), *o = s;
	for (i = 0; i < n; i++) {
		uint16_t c = b[i];
		if (c < 0x80) *o++ = c;
		else if (c < 0x800) { *o++ = 0xC0 | c >> 6; *o++ = 0x80 | (c & 0x3F); }
		else { *o++ = 0xE0 | c >> 12; *o++ = 0x80 | (c >> 6 & 0x3F); *o++ = 0x80 | (c & 0x3F); }
	}
	*o = 0;
	return s;
}

/* Logs one call with its result (none when r is NULL) and hands the result back. */
static HRESULT answer(VB *r, int v, const char *fmt, ...)
{
	va_list ap;
	va_start(ap, fmt);
	fputs("control: ", stderr);
	vfprintf(stderr, fmt, ap);
	va_end(ap);
	if (r) { *r = v ? -1 : 0; fprintf(stderr, " = %s", v ? "true" : "false"); }
	fputc('\n', stderr);
	return 0;
}

/* Calls slot 7 (DispId 1) or 8 (DispId 2) of every advised sink. */
static void fire(Control *c, int slot, int on, int v)
{
	int i;
	if (on)
		for (i = 0; i < SINKS; i++)
			if (c->sinks[i]) CALL(c->sinks[i], slot, (VB)(v ? -1 : 0));
}

static int hangup(Control *c)
{
	int was = c->fd >= 0;
	if (was) close(c->fd);
	c->fd = -1;
	c->live = c->playback = 0;
	return was;
}

static void settings(Control *c)
{
	free(c->s.encoding);
	free(c->s.xml);
	memset(&c->s, 0, sizeof c->s);
}

static int dial(Control *c, const char *host, int port)
{
	struct addrinfo hints = {0}, *ai, *p;
	char service[8];
	hangup(c);
	hints.ai_socktype = SOCK_STREAM;
	snprintf(service, sizeof service, "%d", port);
	if (!c->ready || !*host || getaddrinfo(host, service, &hints, &ai)) return 0;
	for (p = ai; p && c->fd < 0; p = p->ai_next) {
		c->fd = socket(p->ai_family, p->ai_socktype, p->ai_protocol);
		if (c->fd >= 0 && connect(c->fd, p->ai_addr, p->ai_addrlen)) { close(c->fd); c->fd = -1; }
	}
	freeaddrinfo(ai);
	return c->fd >= 0;
}

/* IUnknown of the control, shared by its dual interface and its connection point container. */
static HRESULT QueryInterface(void *self, const GUID *iid, void **out)
{
	Control *c = FROM(self, impl);
	*out = SAME(iid, IID_IUnknown) || SAME(iid, IID_IDispatch) || SAME(iid, IID_IAudioPlayerActiveXImpl) ? (void *)&c->impl
		: SAME(iid, IID_IConnectionPointContainer) ? (void *)&c->container : NULL;
	if (!*out) return E_NOINTERFACE;
	c->refs++;
	return 0;
}

static uint32_t AddRef(void *self) { return ++FROM(self, impl)->refs; }

static uint32_t Release(void *self)
{
	Control *c = FROM(self, impl);
	int i;
	if (--c->refs) return c->refs;
	hangup(c);
	settings(c);
	for (i = 0; i < SINKS; i++)
		if (c->sinks[i]) CALL(c->sinks[i], 2);
	free(c);
	return 0;
}

static HRESULT NotImpl() { return E_NOTIMPL; }

static HRESULT Init(void *self)
{
	Control *c = FROM(self, impl);
	settings(c);
	c->ready = 1;
	return answer(NULL, 0, "Init()");
}

static HRESULT Reset(void *self)
{
	Control *c = FROM(self, impl);
	hangup(c);
	settings(c);
	return answer(NULL, 0, "Reset()");
}

static HRESULT Close(void *self)
{
	Control *c = FROM(self, impl);
	hangup(c);
	c->ready = 0;
	return answer(NULL, 0, "Close()");
}

static HRESULT SetPreferredAudioRender(void *self, short type, long long param, VB *r)
{
	Control *c = FROM(self, impl);
	c->s.renderType = type;
	c->s.renderParam = param;
	c->s.renderSet = 1;
	return answer(r, 1, "SetPreferredAudioRender(%d, %lld)", type, param);
}

static HRESULT IsCurrentAudioRenderValid(void *self, VB *r)
{
	return answer(r, FROM(self, impl)->s.renderSet, "IsCurrentAudioRenderValid()");
}

static HRESULT Connect(void *self, BSTR user, BSTR password, BSTR host, short port, BSTR source, VB *r)
{
	Control *c = FROM(self, impl);
	char *u = utf8(user), *h = utf8(host), *g = utf8(source);
	int v = dial(c, h, (uint16_t)port);
	answer(r, v, "Connect(%s, ****, %s, %d, %s)", u, h, (uint16_t)port, g);
	free(u); free(h); free(g);
	fire(c, 7, c->s.attemptEvent, v);
	return 0;
}

/* Finds name="value" in the XML; the value is copied to a new string, empty when absent. */
static char *attribute(const char *xml, const char *name)
{
	const char *p = xml ? strstr(xml, name) : NULL, *e;
	p = p ? p + strlen(name) : "";
	e = strchr(p, '"');
	return strndup(p, e ? (size_t)(e - p) : 0);
}

static HRESULT ConnectUsingConfigurationXml(void *self, BSTR user, BSTR password, BSTR xml, VB *r)
{
	Control *c = FROM(self, impl);
	char *u = utf8(user), *h, *port;
	int v;
	free(c->s.xml);
	c->s.xml = utf8(xml);
	h = attribute(c->s.xml, "hostname=\"");
	port = attribute(c->s.xml, "port=\"");
	v = dial(c, h, atoi(port));
	answer(r, v, "ConnectUsingConfigurationXml(%s, ****, %s)", u, c->s.xml);
	free(u); free(h); free(port);
	fire(c, 7, c->s.attemptEvent, v);
	return 0;
}

static HRESULT SetConfigurationXml(void *self, BSTR xml, VB *r)
{
	Control *c = FROM(self, impl);
	free(c->s.xml);
	c->s.xml = utf8(xml);
	return answer(r, *c->s.xml, "SetConfigurationXml(%s)", c->s.xml);
}

static HRESULT Disconnect(void *self, VB *r) { return answer(r, hangup(FROM(self, impl)), "Disconnect()"); }

static HRESULT PlaybackStart(void *self, double time, short direction, double speed, VB *r)
{
	Control *c = FROM(self, impl);
	int v = c->fd >= 0;
	if (v) { c->playback = 1; c->live = 0; }
	return answer(r, v, "PlaybackStart(%g, %d, %g)", time, direction, speed);
}

static HRESULT PlaybackStop(void *self, VB *r)
{
	Control *c = FROM(self, impl);
	int v = c->playback;
	c->playback = 0;
	return answer(r, v, "PlaybackStop()");
}

static HRESULT PlaybackReSync(void *self, double time, VB *r)
{
	return answer(r, FROM(self, impl)->playback, "PlaybackReSync(%g)", time);
}

static HRESULT LiveStart(void *self, VB *r)
{
	Control *c = FROM(self, impl);
	int v = c->fd >= 0;
	if (v) { c->live = 1; c->playback = 0; }
	return answer(r, v, "LiveStart()");
}

static HRESULT LiveStop(void *self, VB *r)
{
	Control *c = FROM(self, impl);
	int v = c->live;
	c->live = 0;
	return answer(r, v, "LiveStop()");
}

static HRESULT SetMuting(void *self, VB on)
{
	FROM(self, impl)->s.muted = on != 0;
	return answer(NULL, 0, "SetMuting(%s)", on ? "true" : "false");
}

static HRESULT SetVolume(void *self, double volume, VB *r)
{
	FROM(self, impl)->s.volume = volume;
	return answer(r, 1, "SetVolume(%g)", volume);
}

static HRESULT SetAutoReconnectStatus(void *self, VB on)
{
	FROM(self, impl)->s.autoReconnect = on != 0;
	return answer(NULL, 0, "SetAutoReconnectStatus(%s)", on ? "true" : "false");
}

static HRESULT SetOnConnectionAttemptCompletedEventStatus(void *self, VB on)
{
	FROM(self, impl)->s.attemptEvent = on != 0;
	return answer(NULL, 0, "SetOnConnectionAttemptCompletedEventStatus(%s)", on ? "true" : "false");
}

static HRESULT SetOnConnectionLostEventStatus(void *self, VB on)
{
	FROM(self, impl)->s.lostEvent = on != 0;
	return answer(NULL, 0, "SetOnConnectionLostEventStatus(%s)", on ? "true" : "false");
}

/* Peeks at the socket without blocking: a read of 0 bytes, or an error, means the engine closed it. */
static HRESULT IsConnected(void *self, VB *r)
{
	Control *c = FROM(self, impl);
	char b;
	ssize_t n = c->fd < 0 ? 0 : recv(c->fd, &b, 1, MSG_PEEK | MSG_DONTWAIT);
	int v = c->fd >= 0 && (n > 0 || (n < 0 && (errno == EAGAIN || errno == EWOULDBLOCK)));
	int lost = c->fd >= 0 && !v;
	if (lost) hangup(c);
	answer(r, v, "IsConnected()");
	fire(c, 8, lost && c->s.lostEvent, 0);
	return 0;
}

static HRESULT SetXmlEncoding(void *self, BSTR encoding)
{
	Control *c = FROM(self, impl);
	free(c->s.encoding);
	c->s.encoding = utf8(encoding);
	return answer(NULL, 0, "SetXmlEncoding(%s)", c->s.encoding);
}

static HRESULT SetAutoReconnectWaitTime(void *self, long long ms)
{
	FROM(self, impl)->s.waitMs = ms;
	return answer(NULL, 0, "SetAutoReconnectWaitTime(%lld)", ms);
}

static FN implVtbl[] = {(FN)QueryInterface, (FN)AddRef, (FN)Release, NotImpl, NotImpl, NotImpl, NotImpl,
	(FN)Init, (FN)Reset, (FN)Close, (FN)SetPreferredAudioRender, (FN)IsCurrentAudioRenderValid, (FN)Connect,
	(FN)ConnectUsingConfigurationXml, (FN)SetConfigurationXml, (FN)Disconnect, (FN)PlaybackStart, (FN)PlaybackStop,
	(FN)PlaybackReSync, (FN)LiveStart, (FN)LiveStop, (FN)SetMuting, (FN)SetVolume, (FN)SetAutoReconnectStatus,
	(FN)SetOnConnectionAttemptCompletedEventStatus, (FN)SetOnConnectionLostEventStatus, (FN)IsConnected,
	(FN)SetXmlEncoding, (FN)SetAutoReconnectWaitTime};

/* IConnectionPointContainer: the control's identity, with its one connection point. */
static HRESULT ContainerQueryInterface(void *self, const GUID *iid, void **out) { return QueryInterface(&FROM(self, container)->impl, iid, out); }
static uint32_t ContainerAddRef(void *self) { return AddRef(&FROM(self, container)->impl); }
static uint32_t ContainerRelease(void *self) { return Release(&FROM(self, container)->impl); }

static HRESULT FindConnectionPoint(void *self, const GUID *iid, void **out)
{
	Control *c = FROM(self, container);
	*out = SAME(iid, IID_IAudioPlayerActiveXEvents) ? &c->point : NULL;
	if (!*out) return CONNECT_E_NOCONNECTION;
	c->refs++;
	return 0;
}

static FN containerVtbl[] = {(FN)ContainerQueryInterface, (FN)ContainerAddRef, (FN)ContainerRelease, NotImpl, (FN)FindConnectionPoint};

/* IConnectionPoint: an identity of its own whose references keep the control alive. */
static HRESULT PointQueryInterface(void *self, const GUID *iid, void **out)
{
	*out = SAME(iid, IID_IUnknown) || SAME(iid, IID_IConnectionPoint) ? self : NULL;
	if (!*out) return E_NOINTERFACE;
	FROM(self, point)->refs++;
	return 0;
}

static uint32_t PointAddRef(void *self) { return AddRef(&FROM(self, point)->impl); }
static uint32_t PointRelease(void *self) { return Release(&FROM(self, point)->impl); }

static HRESULT Advise(void *self, void *unknown, uint32_t *cookie)
{
	Control *c = FROM(self, point);
	void *sink;
	int i = 0;
	HRESULT hr = CALL(unknown, 0, &IID_IAudioPlayerActiveXEvents, &sink);
	while (hr == 0 && i < SINKS && c->sinks[i]) i++;
	if (hr == 0 && i == SINKS) { CALL(sink, 2); hr = CONNECT_E_NOCONNECTION; }
	if (hr == 0) c->sinks[i] = sink;
	*cookie = hr ? 0 : i + 1;
	fprintf(stderr, "control: Advise() = cookie %u, 0x%08X\n", *cookie, (uint32_t)hr);
	return hr;
}

static HRESULT Unadvise(void *self, uint32_t cookie)
{
	Control *c = FROM(self, point);
	void *sink = cookie >= 1 && cookie <= SINKS ? c->sinks[cookie - 1] : NULL;
	fprintf(stderr, "control: Unadvise(%u) = %s\n", cookie, sink ? "released" : "no such cookie");
	if (!sink) return CONNECT_E_NOCONNECTION;
	c->sinks[cookie - 1] = NULL;
	CALL(sink, 2);
	return 0;
}

static FN pointVtbl[] = {(FN)PointQueryInterface, (FN)PointAddRef, (FN)PointRelease, NotImpl, NotImpl, (FN)Advise, (FN)Unadvise, NotImpl};

HRESULT CoCreateInstance(const GUID *clsid, void *outer, uint32_t context, const GUID *iid, void **out)
{
	Control *c;
	HRESULT hr;
	*out = NULL;
	if (!SAME(clsid, CLSID_AudioPlayerActiveXImplClass)) return REGDB_E_CLASSNOTREG;
	c = calloc(1, sizeof *c);
	c->impl = implVtbl;
	c->container = containerVtbl;
	c->point = pointVtbl;
	c->fd = -1;
	c->refs = 1;
	hr = QueryInterface(&c->impl, iid, out);
	Release(&c->impl);
	return hr;
}
