/* Stand-in for the miniblink engine DLL (wke C API), built to stubs/bin/miniblink.dll so that the control
 * runs here. It renders no HTML: a page is its <title> and inline <script>s, run on Debian's duktape, and it
 * paints as the colour in its global `background`. What each function does: ../shared/engine-api.md. */
#define _GNU_SOURCE
#include <duktape.h>
#include <stdbool.h>
#include <stdint.h>
#include <stdio.h>
#include <stdlib.h>
#include <string.h>

typedef int64_t jsValue;
typedef struct view view;
typedef view *jsExecState;
typedef struct { bool hooked; } job;
typedef void (*consoleCb)(view *, void *, int, uint16_t *, uint16_t *, unsigned, uint16_t *);
typedef bool (*beginCb)(view *, void *, const char *, job *);
typedef void (*endCb)(view *, void *, const char *, job *, void *, int);
typedef void (*stringCb)(view *, void *, uint16_t *);
typedef void (*readyCb)(view *, void *);
typedef view *(*createCb)(view *, void *, int, uint16_t *, void *);
typedef jsValue (*jsNativeFunction)(jsExecState, void *);

struct view {
    view *next;
    int w, h, depth, nargs;
    bool dirty;
    duk_context *ctx;           /* the script context of the page now shown */
    uint32_t page, nvals;       /* the page's serial, and the count of jsValues handed out for it */
    char *url, *pending;        /* pending: a load asked for while a script of this view ran */
    consoleCb console; void *consoleP;
    beginCb begin; void *beginP;
    endCb end; void *endP;
    stringCb title; void *titleP;
    readyCb ready; void *readyP;
    createCb create; void *createP;
    stringCb urlChanged; void *urlChangedP;
};

static bool initialized;
static view *views;
static uint32_t pages;
static struct { char *name; jsNativeFunction fn; void *param; } binds[64];
static int nbinds;
static uint16_t *tempString;
void wkeLoadURL(view *v, const char *url);

/* The engine's strings (wkeString) are UTF-16 text, handed out as is. */
static uint16_t *to16(const char *s) {
    const unsigned char *p = (const unsigned char *)s;
    uint16_t *w = malloc((strlen(s) + 1) * 2), *o = w;
    while (*p) {
        uint32_t c = *p++;
        int k = c >= 0xF0 ? 3 : c >= 0xE0 ? 2 : c >= 0xC0 ? 1 : 0;
        if (k) c &= 0x3F >> k;
        while (k-- && (*p & 0xC0) == 0x80) c = c << 6 | (*p++ & 0x3F);
        if (c >= 0x10000) {
            c -= 0x10000;
            *o++ = 0xD800 | c >> 10;
            c = 0xDC00 | (c & 0x3FF);
        }
        *o++ = c;
    }
    *o = 0;
    return w;
}

static char *to8(const uint16_t *w) {
    size_t n = 0;
    while (w && w[n]) n++;
    char *s = malloc(n * 3 + 1), *o = s;
    for (size_t i = 0; i < n; i++) {
        uint32_t c = w[i];
        if (c >= 0xD800 && c < 0xDC00 && w[i + 1] >= 0xDC00 && w[i + 1] < 0xE000)
            c = 0x10000 + ((c - 0xD800) << 10) + (w[++i] - 0xDC00);
        if (c < 0x80) {
            *o++ = c;
        } else if (c < 0x800) {
            *o++ = 0xC0 | c >> 6;
        } else if (c < 0x10000) {
            *o++ = 0xE0 | c >> 12;
            *o++ = 0x80 | (c >> 6 & 0x3F);
        } else {
            *o++ = 0xF0 | c >> 18;
            *o++ = 0x80 | (c >> 12 & 0x3F);
            *o++ = 0x80 | (c >> 6 & 0x3F);
        }
        if (c >= 0x80) *o++ = 0x80 | (c & 0x3F);
    }
    *o = 0;
    return s;
}

static void callString(view *v, stringCb cb, void *param, const char *text) {
    if (!cb) return;
    uint16_t *w = to16(text);
    cb(v, param, w);
    free(w);
}

static void consoleMessage(view *v, int level, const char *message) {
    if (!v->console) return;
    uint16_t *m = to16(message), *src = to16(v->url ? v->url : ""), *stack = to16("");
    v->console(v, v->consoleP, level, m, src, 0, stack);
    free(m);
    free(src);
    free(stack);
}

static view *viewOfContext(duk_context *ctx) {
    view *v = views;
    while (v && v->ctx != ctx) v = v->next;
    return v;
}

/* A running script: a load asked for meanwhile is carried out when the outermost one returns. */
static void enter(view *v) { v->depth++; }

static void leave(view *v) {
    if (--v->depth == 0 && v->pending) {
        char *url = v->pending;
        v->pending = NULL;
        wkeLoadURL(v, url);
        free(url);
    }
}

/* A jsValue is the page's serial and an index into its heap stash's array "v". */
static jsValue keep(view *v) {
    duk_context *c = v->ctx;
    duk_push_heap_stash(c);
    duk_get_prop_string(c, -1, "v");
    duk_dup(c, -3);
    duk_put_prop_index(c, -2, v->nvals);
    duk_pop_3(c);
    return (jsValue)v->page << 32 | v->nvals++;
}

static void pushValue(view *v, jsValue value) {
    duk_context *c = v->ctx;
    if ((uint64_t)value >> 32 != v->page) {
        duk_push_undefined(c);
        return;
    }
    duk_push_heap_stash(c);
    duk_get_prop_string(c, -1, "v");
    duk_get_prop_index(c, -1, (uint32_t)value);
    duk_remove(c, -2);
    duk_remove(c, -2);
}

static view *viewOfValue(jsValue value) {
    view *v = views;
    while (v && v->page != (uint64_t)value >> 32) v = v->next;
    return v;
}

/* Calls the function below its `argc` arguments and `this`; a throw goes to the console at level 3. */
static bool callMethod(view *v, int argc) {
    if (duk_pcall_method(v->ctx, argc) == DUK_EXEC_SUCCESS) return true;
    consoleMessage(v, 3, duk_safe_to_string(v->ctx, -1));
    return false;
}

static duk_ret_t boundCall(duk_context *ctx) {
    view *v = viewOfContext(ctx);
    int i = duk_get_current_magic(ctx), saved = v->nargs;
    v->nargs = duk_get_top(ctx);
    jsValue ret = binds[i].fn(v, binds[i].param);
    v->nargs = saved;
    pushValue(v, ret);
    return 1;
}

static void install(view *v, int i) {
    duk_push_c_function(v->ctx, boundCall, DUK_VARARGS);
    duk_set_magic(v->ctx, -1, i);
    duk_put_global_string(v->ctx, binds[i].name);
}

static duk_ret_t consoleLog(duk_context *ctx) {
    duk_push_string(ctx, " ");
    duk_insert(ctx, 0);
    duk_join(ctx, duk_get_top(ctx) - 1);
    consoleMessage(viewOfContext(ctx), 1, duk_get_string(ctx, -1));
    return 0;
}

static duk_ret_t windowOpen(duk_context *ctx) {
    view *v = viewOfContext(ctx);
    if (v->create) {
        uint16_t *url = to16(duk_safe_to_string(ctx, 0));
        v->create(v, v->createP, 5, url, NULL);
        free(url);
    }
    duk_push_null(ctx);
    return 1;
}

static duk_ret_t pushState(duk_context *ctx) {
    view *v = viewOfContext(ctx);
    free(v->url);
    v->url = strdup(duk_safe_to_string(ctx, 2));
    callString(v, v->urlChanged, v->urlChangedP, v->url);
    return 0;
}

static const duk_function_list_entry consoleFunctions[] = {{"log", consoleLog, DUK_VARARGS}, {NULL, NULL, 0}};
static const duk_function_list_entry historyFunctions[] = {{"pushState", pushState, 3}, {NULL, NULL, 0}};

/* A fresh script context: the page API of the stand-in and the bound functions. */
static void newPage(view *v) {
    if (v->ctx) duk_destroy_heap(v->ctx);
    duk_context *c = v->ctx = duk_create_heap_default();
    v->page = ++pages;
    v->nvals = 0;
    duk_push_heap_stash(c);
    duk_push_array(c);
    duk_put_prop_string(c, -2, "v");
    duk_pop(c);
    duk_push_global_object(c);
    duk_put_global_string(c, "window");
    duk_push_c_function(c, windowOpen, 1);
    duk_put_global_string(c, "open");
    duk_push_object(c);
    duk_put_function_list(c, -1, consoleFunctions);
    duk_put_global_string(c, "console");
    duk_push_object(c);
    duk_put_function_list(c, -1, historyFunctions);
    duk_put_global_string(c, "history");
    for (int i = 0; i < nbinds; i++) install(v, i);
}

static char *readDocument(const char *url, size_t *len) {
    char *path = strdup(url), *o = path;
    *len = 0;
    if (!strncmp(url, "file://", 7)) {
        for (const char *p = url + 7; *p; p++) {
            unsigned hex;
            if (*p == '%' && sscanf(p + 1, "%2x", &hex) == 1) {
                *o++ = hex;
                p += 2;
            } else {
                *o++ = *p;
            }
        }
        *o = 0;
    } else if (strstr(url, "://")) {
        *path = 0;
    }
    FILE *f = *path ? fopen(path, "rb") : NULL;
    free(path);
    if (!f) return calloc(1, 1);
    fseek(f, 0, SEEK_END);
    long size = ftell(f);
    char *doc = calloc(size + 1, 1);
    fseek(f, 0, SEEK_SET);
    *len = fread(doc, 1, size, f);
    fclose(f);
    return doc;
}

/* The text between <tag ...> and </tag, from `from` on; NULL when there is none. */
static char *element(char *from, const char *tag, char **end) {
    char open[16], close[16];
    snprintf(open, sizeof open, "<%s", tag);
    snprintf(close, sizeof close, "</%s", tag);
    char *p = strcasestr(from, open);
    if (!p || !(p = strchr(p, '>')) || !(*end = strcasestr(++p, close))) return NULL;
    return p;
}

void wkeInitialize(void) { initialized = true; }

view *wkeCreateWebView(void) {
    if (!initialized) return NULL;
    view *v = calloc(1, sizeof *v);
    v->next = views;
    views = v;
    newPage(v);
    return v;
}

void wkeDestroyWebView(view *v) {
    view **p = &views;
    while (*p != v) p = &(*p)->next;
    *p = v->next;
    duk_destroy_heap(v->ctx);
    free(v->url);
    free(v->pending);
    free(v);
}

void wkeResize(view *v, int w, int h) {
    v->w = w;
    v->h = h;
    v->dirty = true;
}

void wkeLoadURL(view *v, const char *url) {
    if (v->depth) {
        free(v->pending);
        v->pending = strdup(url);
        return;
    }
    enter(v);
    job request = {false};
    if (!v->begin || !v->begin(v, v->beginP, url, &request)) {
        size_t len;
        char *doc = readDocument(url, &len), *end, *text;
        if (request.hooked && v->end) v->end(v, v->endP, url, &request, doc, (int)len);
        newPage(v);
        free(v->url);
        v->url = strdup(url);
        callString(v, v->urlChanged, v->urlChangedP, url);
        if ((text = element(doc, "title", &end))) {
            *end = 0;
            callString(v, v->title, v->titleP, text);
            *end = '<';
        }
        for (char *p = doc; (text = element(p, "script", &end)); p = end) {
            if (duk_peval_lstring(v->ctx, text, end - text)) consoleMessage(v, 3, duk_safe_to_string(v->ctx, -1));
            duk_pop(v->ctx);
        }
        if (v->ready) v->ready(v, v->readyP);
        v->dirty = true;
        free(doc);
    }
    leave(v);
}

bool wkeIsDirty(view *v) { return v->dirty; }

static uint32_t globalNumber(view *v, const char *name, uint32_t otherwise) {
    duk_get_global_string(v->ctx, name);
    uint32_t n = duk_is_number(v->ctx, -1) ? (uint32_t)duk_get_number(v->ctx, -1) : otherwise;
    duk_pop(v->ctx);
    return n;
}

void wkePaint(view *v, void *bits, int pitch) {
    uint32_t colour = 0xFF000000 | globalNumber(v, "background", 0xFFFFFF);
    if (!pitch) pitch = v->w * 4;
    for (int y = 0; y < v->h; y++)
        for (int x = 0; x < v->w; x++) ((uint32_t *)((char *)bits + y * pitch))[x] = colour;
    v->dirty = false;
}

int wkeGetCursorInfoType(view *v) { return globalNumber(v, "cursor", 0); }

/* Calls the page's handler `name` with numbers, and a boolean last when systemKey is 0 or 1. */
static bool fire(view *v, const char *name, int argc, const double *args, int systemKey) {
    duk_context *c = v->ctx;
    v->dirty = true;
    if (!duk_get_global_string(c, name) || !duk_is_function(c, -1)) {
        duk_pop(c);
        return false;
    }
    duk_push_undefined(c);
    for (int i = 0; i < argc; i++) duk_push_number(c, args[i]);
    if (systemKey >= 0) duk_push_boolean(c, systemKey);
    enter(v);
    callMethod(v, argc + (systemKey >= 0));
    duk_pop(c);
    leave(v);
    return true;
}

bool wkeFireMouseEvent(view *v, unsigned msg, int x, int y, unsigned flags) {
    return fire(v, "onmouse", 4, (double[]){msg, x, y, flags}, -1);
}

bool wkeFireMouseWheelEvent(view *v, int x, int y, int delta, unsigned flags) {
    return fire(v, "onwheel", 4, (double[]){x, y, delta, flags}, -1);
}

bool wkeFireKeyDownEvent(view *v, unsigned keyCode, unsigned flags, bool systemKey) {
    return fire(v, "onkeydown", 2, (double[]){keyCode, flags}, systemKey);
}

bool wkeFireKeyUpEvent(view *v, unsigned keyCode, unsigned flags, bool systemKey) {
    return fire(v, "onkeyup", 2, (double[]){keyCode, flags}, systemKey);
}

bool wkeFireKeyPressEvent(view *v, unsigned charCode, unsigned flags, bool systemKey) {
    return fire(v, "onkeypress", 2, (double[]){charCode, flags}, systemKey);
}

void wkeSetFocus(view *v) { fire(v, "onfocus", 0, NULL, -1); }

void wkeKillFocus(view *v) { fire(v, "onblur", 0, NULL, -1); }

const uint16_t *wkeGetStringW(const uint16_t *s) { return s; }

void wkeNetHookRequest(job *request) { request->hooked = true; }

#define ON(function, field) \
    void function(view *v, void *callback, void *param) { v->field = callback; v->field##P = param; }
ON(wkeOnConsole, console)
ON(wkeOnLoadUrlBegin, begin)
ON(wkeOnLoadUrlEnd, end)
ON(wkeOnTitleChanged, title)
ON(wkeOnDocumentReady, ready)
ON(wkeOnCreateView, create)
ON(wkeOnURLChanged, urlChanged)

jsExecState wkeGlobalExec(view *v) { return v; }

void wkeJsBindFunction(const char *name, jsNativeFunction fn, void *param, unsigned argCount) {
    int i = 0;
    while (i < nbinds && strcmp(binds[i].name, name)) i++;
    if (i == nbinds) {
        if (nbinds == 64) return;
        binds[nbinds++].name = strdup(name);
    }
    binds[i].fn = fn;
    binds[i].param = param;
    for (view *v = views; v; v = v->next) install(v, i);
}

int jsArgCount(jsExecState es) { return es->nargs; }

jsValue jsArg(jsExecState es, int i) {
    if (i < 0 || i >= es->nargs) return 0;
    duk_dup(es->ctx, i);
    return keep(es);
}

jsValue jsUndefined(void) { return 0; }

jsValue jsGetGlobal(jsExecState es, const char *name) {
    duk_get_global_string(es->ctx, name);
    return keep(es);
}

jsValue jsCallGlobal(jsExecState es, jsValue fn, jsValue *args, int argc) {
    duk_context *c = es->ctx;
    pushValue(es, fn);
    if (!duk_is_function(c, -1)) {
        duk_pop(c);
        return 0;
    }
    duk_push_global_object(c);
    for (int i = 0; i < argc; i++) pushValue(es, args[i]);
    es->dirty = true;
    enter(es);
    jsValue ret = 0;
    if (callMethod(es, argc)) ret = keep(es);
    else duk_pop(c);
    leave(es);
    return ret;
}

int jsTypeOf(jsValue value) {
    view *v = viewOfValue(value);
    if (!v) return 5;
    duk_context *c = v->ctx;
    pushValue(v, value);
    int type = duk_is_number(c, -1) ? 0 : duk_is_string(c, -1) ? 1 : duk_is_boolean(c, -1) ? 2
             : duk_is_function(c, -1) ? 4 : duk_is_undefined(c, -1) ? 5 : duk_is_array(c, -1) ? 6
             : duk_is_null(c, -1) ? 7 : 3;
    duk_pop(c);
    return type;
}

bool jsIsFunction(jsValue value) { return jsTypeOf(value) == 4; }

jsValue jsStringW(jsExecState es, const uint16_t *s) {
    char *text = to8(s);
    duk_push_string(es->ctx, text);
    free(text);
    return keep(es);
}

const uint16_t *jsToTempStringW(jsExecState es, jsValue value) {
    pushValue(es, value);
    free(tempString);
    tempString = to16(duk_safe_to_string(es->ctx, -1));
    duk_pop(es->ctx);
    return tempString;
}
