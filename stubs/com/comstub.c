/*
 * Stand-in for COM and the Windows message queue, for machines without them. It serves, in one
 * process, the calls that the gateway's local server (ExeCOMServer) P/Invokes from ole32.dll,
 * user32.dll and kernel32.dll, and CoCreateInstance for a client. Mono loads it through the dllmap
 * lines of src/App.config; Windows ignores them and uses its own COM.
 *
 * Class objects stand in a table, visible to CoCreateInstance once resumed, until revoked. Each
 * thread gets an id and a message queue the first time it asks for either.
 */
#include <pthread.h>
#include <stdint.h>
#include <stdlib.h>
#include <string.h>
#include <time.h>

typedef int32_t HRESULT;
typedef struct { uint32_t a; uint16_t b, c; uint8_t d[8]; } GUID;

/* The first slots of IUnknown and IClassFactory. */
typedef struct {
    HRESULT (*QueryInterface)(void *self, const GUID *iid, void **object);
    uint32_t (*AddRef)(void *self);
    uint32_t (*Release)(void *self);
    HRESULT (*CreateInstance)(void *self, void *outer, const GUID *iid, void **object);
} ClassFactoryVtbl;
#define VTBL(o) (*(ClassFactoryVtbl **)(o))

#define S_OK 0
#define E_INVALIDARG ((HRESULT)0x80070057)
#define E_OUTOFMEMORY ((HRESULT)0x8007000E)
#define REGDB_E_CLASSNOTREG ((HRESULT)0x80040154)
#define REGCLS_SUSPENDED 4
#define WM_QUIT 0x0012
#define CLASS_WAIT_SECONDS 30

static const GUID IID_IClassFactory = { 0x00000001, 0, 0, { 0xC0, 0, 0, 0, 0, 0, 0, 0x46 } };

static pthread_mutex_t s_lock = PTHREAD_MUTEX_INITIALIZER;
static pthread_cond_t s_changed = PTHREAD_COND_INITIALIZER;

typedef struct ClassEntry {
    struct ClassEntry *next;
    GUID clsid;
    void *factory;
    uint32_t cookie;
    int visible;
} ClassEntry;
static ClassEntry *s_classes;
static uint32_t s_lastCookie;

typedef struct {
    void *hwnd;
    uint32_t message;
    uintptr_t wParam;
    intptr_t lParam;
    uint32_t time;
    int32_t x, y;
} MSG;

typedef struct Message { struct Message *next; MSG msg; } Message;
typedef struct Queue {
    struct Queue *next;
    uint32_t threadId;
    Message *first, *last;
} Queue;
static Queue *s_queues;
static uint32_t s_lastThreadId;
static __thread Queue *t_queue;

/* The calling thread's queue, made on first use; s_lock is held. */
static Queue *own_queue(void)
{
    if (!t_queue) {
        t_queue = calloc(1, sizeof(Queue));
        t_queue->threadId = ++s_lastThreadId;
        t_queue->next = s_queues;
        s_queues = t_queue;
    }
    return t_queue;
}

uint32_t GetCurrentThreadId(void)
{
    pthread_mutex_lock(&s_lock);
    uint32_t id = own_queue()->threadId;
    pthread_mutex_unlock(&s_lock);
    return id;
}

int PostThreadMessage(uint32_t threadId, uint32_t message, uintptr_t wParam, intptr_t lParam)
{
    pthread_mutex_lock(&s_lock);
    Queue *q = s_queues;
    while (q && q->threadId != threadId)
        q = q->next;
    Message *m = q ? calloc(1, sizeof(Message)) : NULL;
    if (m) {
        m->msg.message = message;
        m->msg.wParam = wParam;
        m->msg.lParam = lParam;
        m->msg.time = (uint32_t)time(NULL);
        if (q->last)
            q->last->next = m;
        else
            q->first = m;
        q->last = m;
        pthread_cond_broadcast(&s_changed);
    }
    pthread_mutex_unlock(&s_lock);
    return m != NULL;
}

/* Waits for the next message of the calling thread; 0 for WM_QUIT, else 1. */
int GetMessage(MSG *msg, void *hwnd, uint32_t filterMin, uint32_t filterMax)
{
    (void)hwnd; (void)filterMin; (void)filterMax;
    pthread_mutex_lock(&s_lock);
    Queue *q = own_queue();
    while (!q->first)
        pthread_cond_wait(&s_changed, &s_lock);
    Message *m = q->first;
    q->first = m->next;
    if (!q->first)
        q->last = NULL;
    pthread_mutex_unlock(&s_lock);
    *msg = m->msg;
    free(m);
    return msg->message != WM_QUIT;
}

/* No windows here: there is nothing to translate or dispatch to. */
int TranslateMessage(const MSG *msg) { (void)msg; return 0; }
intptr_t DispatchMessage(const MSG *msg) { (void)msg; return 0; }

HRESULT CoRegisterClassObject(const GUID *clsid, void *factory, uint32_t context, uint32_t flags, uint32_t *cookie)
{
    (void)context;
    if (!clsid || !factory || !cookie)
        return E_INVALIDARG;
    ClassEntry *e = calloc(1, sizeof(ClassEntry));
    if (!e)
        return E_OUTOFMEMORY;
    VTBL(factory)->AddRef(factory);
    pthread_mutex_lock(&s_lock);
    e->clsid = *clsid;
    e->factory = factory;
    e->cookie = *cookie = ++s_lastCookie;
    e->visible = !(flags & REGCLS_SUSPENDED);
    e->next = s_classes;
    s_classes = e;
    pthread_cond_broadcast(&s_changed);
    pthread_mutex_unlock(&s_lock);
    return S_OK;
}

HRESULT CoResumeClassObjects(void)
{
    pthread_mutex_lock(&s_lock);
    for (ClassEntry *e = s_classes; e; e = e->next)
        e->visible = 1;
    pthread_cond_broadcast(&s_changed);
    pthread_mutex_unlock(&s_lock);
    return S_OK;
}

HRESULT CoRevokeClassObject(uint32_t cookie)
{
    pthread_mutex_lock(&s_lock);
    ClassEntry **p = &s_classes;
    while (*p && (*p)->cookie != cookie)
        p = &(*p)->next;
    ClassEntry *e = *p;
    if (e)
        *p = e->next;
    pthread_mutex_unlock(&s_lock);
    if (!e)
        return E_INVALIDARG;
    VTBL(e->factory)->Release(e->factory);
    free(e);
    return S_OK;
}

/* Waits a bounded time for the class, then asks its factory for the object. */
HRESULT CoCreateInstance(const GUID *clsid, void *outer, uint32_t context, const GUID *iid, void **object)
{
    (void)context;
    if (!clsid || !iid || !object)
        return E_INVALIDARG;
    *object = NULL;
    struct timespec deadline;
    clock_gettime(CLOCK_REALTIME, &deadline);
    deadline.tv_sec += CLASS_WAIT_SECONDS;
    void *unknown = NULL;
    pthread_mutex_lock(&s_lock);
    for (;;) {
        for (ClassEntry *e = s_classes; e && !unknown; e = e->next)
            if (e->visible && !memcmp(&e->clsid, clsid, sizeof(GUID)))
                unknown = e->factory;
        if (unknown || pthread_cond_timedwait(&s_changed, &s_lock, &deadline))
            break;
    }
    if (unknown)
        VTBL(unknown)->AddRef(unknown);
    pthread_mutex_unlock(&s_lock);
    if (!unknown)
        return REGDB_E_CLASSNOTREG;
    void *factory = NULL;
    HRESULT hr = VTBL(unknown)->QueryInterface(unknown, &IID_IClassFactory, &factory);
    VTBL(unknown)->Release(unknown);
    if (hr < 0)
        return hr;
    hr = VTBL(factory)->CreateInstance(factory, outer, iid, object);
    VTBL(factory)->Release(factory);
    return hr;
}
