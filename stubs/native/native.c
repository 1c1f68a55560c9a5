/*
 * Stand-in for the two native libraries of the same-vendor cameras that src/NativeBridge.cs
 * unpacks and loads: the device SDK (archive entry ou()) and the stream player (entry PG()).
 * This one library serves as both; stubs/native/build.sh builds it with gcc and packs it under
 * both names. Its export names are the program's Messages values.
 *
 * The SDK part talks to the stand-in camera (stubs/camera) on the camera's SDK port, one JSON
 * object per line each way. A login (PA) opens a connection and sends
 * {"op":"login","user","password"}; the request export (PC) sends
 * {"op":"request","request":"<method> <path>","body"} over it and hands back the camera's "reply"
 * text; the snapshot export (Pf) sends {"op":"snapshot","channel"} and hands back the decoded
 * base64 "jpeg"; a live stream (UA) logs in on a connection of its own, sends
 * {"op":"stream","channel","type"} and passes the reply's "header" (data type 1) and then each
 * "frame" line (data type 2) to the caller's callback from its own thread. A failed reply
 * carries "ok":false and an "error" text. The player part opens ports that check the stream
 * header, are fed the frames and give back the last whole JPEG frame.
 *
 * Error codes returned by PB: 1 wrong user name or password, 3 not initialised, 7 cannot
 * connect, 10 connection lost or timed out, 12 the device refused the request, 17 bad
 * parameter, 43 buffer too small.
 */
#include <errno.h>
#include <netdb.h>
#include <poll.h>
#include <pthread.h>
#include <signal.h>
#include <stdint.h>
#include <stdio.h>
#include <stdlib.h>
#include <string.h>
#include <sys/socket.h>
#include <sys/time.h>
#include <unistd.h>

#ifdef _WIN32
#define CALL __stdcall
#define EXPORT __declspec(dllexport)
#else
#define CALL
#define EXPORT __attribute__((visibility("default")))
#endif

typedef int BOOL;

typedef struct {
    uint32_t size;
    const char *url;
    uint32_t urlSize;
    const char *body;
    uint32_t bodySize;
    uint32_t receiveTimeout;
    uint8_t forceEncrypt, multipart, mime, reserved;
    uint32_t sendTimeout;
    const char *password;
    uint8_t tail[16];
} RequestOptions;

typedef struct {
    uint32_t size;
    char *buffer;
    uint32_t bufferSize;
    uint32_t returned;
    char *status;
    uint32_t statusSize;
    void *data;
    uint8_t multipart;
    uint8_t tail[23];
} ResponseBuffer;

typedef struct {
    uint16_t size;
    uint16_t quality;
} FrameOptions;

typedef void (CALL *FrameCallback)(int handle, uint32_t type, const uint8_t *buffer, uint32_t size, void *user);

/* The stream header the stand-in camera sends before its frames. */
static const char StreamMagic[4] = { 'M', 'J', 'P', 'G' };

enum { MaxLogins = 64, MaxStreams = 16, MaxPorts = 16 };

typedef struct {
    int fd;
    char *pending;
    size_t length, capacity;
} Connection;

typedef struct {
    int used;
    Connection conn;
    char *host, *user, *password;
    uint16_t port;
} Login;

typedef struct {
    int used;
    volatile int stop;
    Connection conn;
    pthread_t thread;
    FrameCallback callback;
    void *user;
    char *header;
    size_t headerLength;
} Stream;

typedef struct {
    int used, opened, playing;
    uint32_t limit;
    uint8_t *frame;
    uint32_t frameLength;
} Port;

static pthread_mutex_t lock = PTHREAD_MUTEX_INITIALIZER;
static int initialized;
static char *paths[5];
static Login logins[MaxLogins];
static Stream streams[MaxStreams];
static Port ports[MaxPorts];
static __thread uint32_t lastError;

static BOOL fail(uint32_t code) { lastError = code; return 0; }

/* ---- text helpers: a growing buffer, JSON strings, base64 ---- */

typedef struct { char *data; size_t length, capacity; } Text;

static void append(Text *t, const char *data, size_t length)
{
    if (t->length + length + 1 > t->capacity) {
        t->capacity = (t->length + length + 1) * 2;
        t->data = realloc(t->data, t->capacity);
    }
    memcpy(t->data + t->length, data, length);
    t->length += length;
    t->data[t->length] = 0;
}

static void append_text(Text *t, const char *s) { append(t, s, strlen(s)); }

static void append_json(Text *t, const char *s, size_t length)
{
    append(t, "\"", 1);
    for (size_t i = 0; i < length; i++) {
        unsigned char c = (unsigned char)s[i];
        char escaped[8];
        if (c == '"' || c == '\\') { escaped[0] = '\\'; escaped[1] = (char)c; append(t, escaped, 2); }
        else if (c < 0x20) { snprintf(escaped, sizeof escaped, "\\u%04x", c); append(t, escaped, 6); }
        else append(t, (const char *)&c, 1);
    }
    append(t, "\"", 1);
}

static void append_utf8(Text *t, uint32_t c)
{
    char b[4];
    if (c < 0x80) { b[0] = (char)c; append(t, b, 1); }
    else if (c < 0x800) { b[0] = (char)(0xC0 | c >> 6); b[1] = (char)(0x80 | (c & 0x3F)); append(t, b, 2); }
    else if (c < 0x10000) { b[0] = (char)(0xE0 | c >> 12); b[1] = (char)(0x80 | (c >> 6 & 0x3F)); b[2] = (char)(0x80 | (c & 0x3F)); append(t, b, 3); }
    else { b[0] = (char)(0xF0 | c >> 18); b[1] = (char)(0x80 | (c >> 12 & 0x3F)); b[2] = (char)(0x80 | (c >> 6 & 0x3F)); b[3] = (char)(0x80 | (c & 0x3F)); append(t, b, 4); }
}

static const char *skip_space(const char *p) { while (*p == ' ' || *p == '\t' || *p == '\r' || *p == '\n') p++; return p; }

static uint32_t hex4(const char *p)
{
    uint32_t v = 0;
    for (int i = 0; i < 4; i++) {
        char c = p[i];
        if (!c) return 0xFFFFFFFF;
        v = v * 16 + (uint32_t)(c >= '0' && c <= '9' ? c - '0' : c >= 'a' && c <= 'f' ? c - 'a' + 10 : c >= 'A' && c <= 'F' ? c - 'A' + 10 : 0);
    }
    return v;
}

/* Reads the JSON string at p (just after its opening quote) into out; returns the position after
 * the closing quote, or NULL. */
static const char *read_string(const char *p, Text *out)
{
    while (*p && *p != '"') {
        if (*p != '\\') { append(out, p++, 1); continue; }
        p++;
        switch (*p) {
        case 'b': append(out, "\b", 1); break;
        case 'f': append(out, "\f", 1); break;
        case 'n': append(out, "\n", 1); break;
        case 'r': append(out, "\r", 1); break;
        case 't': append(out, "\t", 1); break;
        case 'u': {
            uint32_t c = hex4(p + 1);
            if (c == 0xFFFFFFFF) return NULL;
            p += 4;
            if (c >= 0xD800 && c < 0xDC00 && p[1] == '\\' && p[2] == 'u') {
                uint32_t low = hex4(p + 3);
                if (low >= 0xDC00 && low < 0xE000) { c = 0x10000 + ((c - 0xD800) << 10) + (low - 0xDC00); p += 6; }
            }
            append_utf8(out, c);
            break;
        }
        case 0: return NULL;
        default: append(out, p, 1);
        }
        p++;
    }
    return *p == '"' ? p + 1 : NULL;
}

/* Finds a member of the flat JSON object in line. Strings come back unescaped; other values as
 * written (true, false, numbers). Returns 0 when the member is missing. */
static int json_member(const char *line, const char *name, Text *value)
{
    const char *p = skip_space(line);
    if (*p++ != '{') return 0;
    for (;;) {
        p = skip_space(p);
        if (*p != '"') return 0;
        Text key = { 0 };
        p = read_string(p + 1, &key);
        int match = p != NULL && key.data != NULL && strcmp(key.data, name) == 0;
        free(key.data);
        if (p == NULL) return 0;
        p = skip_space(p);
        if (*p++ != ':') return 0;
        p = skip_space(p);
        value->length = 0;
        if (*p == '"') {
            p = read_string(p + 1, value);
            if (p == NULL) return 0;
            if (value->data == NULL) append(value, "", 0);
        } else if (*p == '{' || *p == '[') {
            int depth = 0, quoted = 0;
            const char *start = p;
            for (; *p; p++) {
                if (quoted) { if (*p == '\\' && p[1]) p++; else if (*p == '"') quoted = 0; }
                else if (*p == '"') quoted = 1;
                else if (*p == '{' || *p == '[') depth++;
                else if ((*p == '}' || *p == ']') && --depth == 0) { p++; break; }
            }
            append(value, start, (size_t)(p - start));
        } else {
            const char *start = p;
            while (*p && *p != ',' && *p != '}') p++;
            size_t n = (size_t)(p - start);
            while (n > 0 && (start[n - 1] == ' ' || start[n - 1] == '\r')) n--;
            append(value, start, n);
        }
        if (match) return 1;
        p = skip_space(p);
        if (*p++ != ',') return 0;
    }
}

static int reply_ok(const char *line)
{
    Text v = { 0 };
    int ok = json_member(line, "ok", &v) && strcmp(v.data, "true") == 0;
    free(v.data);
    return ok;
}

static int base64_value(char c)
{
    return c >= 'A' && c <= 'Z' ? c - 'A' : c >= 'a' && c <= 'z' ? c - 'a' + 26 : c >= '0' && c <= '9' ? c - '0' + 52 : c == '+' ? 62 : c == '/' ? 63 : -1;
}

/* Decodes base64 in place; returns the byte count. */
static size_t base64_decode(char *text, size_t length)
{
    uint32_t bits = 0;
    int count = 0;
    size_t out = 0;
    for (size_t i = 0; i < length; i++) {
        int v = base64_value(text[i]);
        if (v < 0) continue;
        bits = bits << 6 | (uint32_t)v;
        if (++count == 4) {
            text[out++] = (char)(bits >> 16); text[out++] = (char)(bits >> 8); text[out++] = (char)bits;
            bits = 0; count = 0;
        }
    }
    if (count == 2) text[out++] = (char)(bits >> 4);
    else if (count == 3) { text[out++] = (char)(bits >> 10); text[out++] = (char)(bits >> 2); }
    return out;
}

/* ---- connections ---- */

static void set_timeouts(int fd, uint32_t receiveMs, uint32_t sendMs)
{
    struct timeval r = { receiveMs / 1000, (receiveMs % 1000) * 1000 }, s = { sendMs / 1000, (sendMs % 1000) * 1000 };
    setsockopt(fd, SOL_SOCKET, SO_RCVTIMEO, &r, sizeof r);
    setsockopt(fd, SOL_SOCKET, SO_SNDTIMEO, &s, sizeof s);
}

static int open_connection(Connection *conn, const char *host, uint16_t port)
{
    struct addrinfo hints = { 0 }, *found = NULL;
    char service[8];
    memset(conn, 0, sizeof *conn);
    conn->fd = -1;
    hints.ai_family = AF_UNSPEC;
    hints.ai_socktype = SOCK_STREAM;
    snprintf(service, sizeof service, "%u", port);
    if (getaddrinfo(host, service, &hints, &found) != 0) return fail(7);
    for (struct addrinfo *a = found; a != NULL && conn->fd < 0; a = a->ai_next) {
        int fd = socket(a->ai_family, a->ai_socktype, a->ai_protocol);
        if (fd < 0) continue;
        set_timeouts(fd, 10000, 5000);
        int connected = connect(fd, a->ai_addr, a->ai_addrlen) == 0;
        if (!connected && errno == EINTR) {
            /* Interrupted by a signal of the host runtime: the connection goes on; wait for it. */
            struct pollfd wait = { fd, POLLOUT, 0 };
            int error = 0;
            socklen_t size = sizeof error;
            connected = poll(&wait, 1, 5000) == 1 && getsockopt(fd, SOL_SOCKET, SO_ERROR, &error, &size) == 0 && error == 0;
        }
        if (connected) conn->fd = fd;
        else close(fd);
    }
    freeaddrinfo(found);
    return conn->fd >= 0 ? 1 : fail(7);
}

static void close_connection(Connection *conn)
{
    if (conn->fd >= 0) close(conn->fd);
    free(conn->pending);
    memset(conn, 0, sizeof *conn);
    conn->fd = -1;
}

static int send_line(Connection *conn, Text *line)
{
    append(line, "\n", 1);
    for (size_t sent = 0; sent < line->length;) {
        ssize_t n = send(conn->fd, line->data + sent, line->length - sent, MSG_NOSIGNAL);
        if (n < 0 && errno == EINTR) continue;
        if (n <= 0) return fail(10);
        sent += (size_t)n;
    }
    return 1;
}

/* One reply line, without its newline, or NULL when the connection ends or times out. */
static char *read_line(Connection *conn)
{
    for (;;) {
        char *end = conn->pending == NULL ? NULL : memchr(conn->pending, '\n', conn->length);
        if (end != NULL) {
            size_t n = (size_t)(end - conn->pending);
            char *line = malloc(n + 1);
            memcpy(line, conn->pending, n);
            line[n] = 0;
            memmove(conn->pending, end + 1, conn->length - n - 1);
            conn->length -= n + 1;
            return line;
        }
        if (conn->length + 65536 > conn->capacity) {
            conn->capacity = conn->length + 65536 * 2;
            conn->pending = realloc(conn->pending, conn->capacity);
        }
        ssize_t got = recv(conn->fd, conn->pending + conn->length, conn->capacity - conn->length, 0);
        if (got < 0 && errno == EINTR) continue;
        if (got <= 0) { lastError = 10; return NULL; }
        conn->length += (size_t)got;
    }
}

/* Sends one request line and reads the reply line. */
static char *exchange(Connection *conn, Text *request)
{
    if (!send_line(conn, request)) return NULL;
    return read_line(conn);
}

static int log_in(Connection *conn, const char *host, uint16_t port, const char *user, const char *password)
{
    if (!open_connection(conn, host, port)) return 0;
    Text request = { 0 };
    append_text(&request, "{\"op\":\"login\",\"user\":");
    append_json(&request, user, strlen(user));
    append_text(&request, ",\"password\":");
    append_json(&request, password, strlen(password));
    append_text(&request, "}");
    char *reply = exchange(conn, &request);
    free(request.data);
    int ok = reply != NULL && reply_ok(reply);
    if (reply != NULL && !ok) lastError = 1;
    free(reply);
    if (!ok) close_connection(conn);
    return ok;
}

static Login *find_login(int id)
{
    return id >= 0 && id < MaxLogins && logins[id].used ? &logins[id] : NULL;
}

/* ---- SDK exports ---- */

/* Registers a folder the SDK takes its parts from (keys 2 to 4). */
EXPORT BOOL CALL oW(uint32_t key, const char *path)
{
    if (key < 2 || key > 4 || path == NULL || path[0] == 0 || strlen(path) >= 256) return fail(17);
    pthread_mutex_lock(&lock);
    free(paths[key]);
    paths[key] = strdup(path);
    pthread_mutex_unlock(&lock);
    return 1;
}

EXPORT BOOL CALL oZ(void)
{
    signal(SIGPIPE, SIG_IGN);
    pthread_mutex_lock(&lock);
    initialized = 1;
    pthread_mutex_unlock(&lock);
    return 1;
}

EXPORT uint32_t CALL PB(void) { return lastError; }

EXPORT int CALL PA(const char *host, uint16_t port, const char *user, const char *password, void *info)
{
    (void)info;
    if (!initialized) { lastError = 3; return -1; }
    if (host == NULL || user == NULL || password == NULL) { lastError = 17; return -1; }
    Connection conn;
    if (!log_in(&conn, host, port, user, password)) return -1;
    pthread_mutex_lock(&lock);
    int id = 0;
    while (id < MaxLogins && logins[id].used) id++;
    if (id == MaxLogins) {
        pthread_mutex_unlock(&lock);
        close_connection(&conn);
        lastError = 17;
        return -1;
    }
    Login *login = &logins[id];
    login->used = 1;
    login->conn = conn;
    login->host = strdup(host);
    login->user = strdup(user);
    login->password = strdup(password);
    login->port = port;
    pthread_mutex_unlock(&lock);
    return id;
}

static void release_login(Login *login)
{
    close_connection(&login->conn);
    free(login->host); free(login->user); free(login->password);
    memset(login, 0, sizeof *login);
}

EXPORT BOOL CALL PE(int id)
{
    pthread_mutex_lock(&lock);
    Login *login = find_login(id);
    if (login != NULL) release_login(login);
    pthread_mutex_unlock(&lock);
    return login != NULL ? 1 : fail(17);
}

static void copy_status(ResponseBuffer *out, const char *text)
{
    if (out->status == NULL || out->statusSize == 0) return;
    size_t n = strlen(text);
    if (n >= out->statusSize) n = out->statusSize - 1;
    memcpy(out->status, text, n);
    out->status[n] = 0;
}

/* Sends the request text and body; the reply goes to the caller's buffer, and `returned` holds
 * its full length even when the buffer is smaller. */
EXPORT BOOL CALL PC(int id, const RequestOptions *in, ResponseBuffer *out)
{
    Login *login = find_login(id);
    if (login == NULL || in == NULL || out == NULL || in->size != sizeof(RequestOptions) || out->size != sizeof(ResponseBuffer) || in->url == NULL) return fail(17);
    set_timeouts(login->conn.fd, in->receiveTimeout ? in->receiveTimeout : 30000, in->sendTimeout ? in->sendTimeout : 10000);
    Text request = { 0 };
    append_text(&request, "{\"op\":\"request\",\"request\":");
    append_json(&request, in->url, in->urlSize);
    append_text(&request, ",\"body\":");
    append_json(&request, in->body == NULL ? "" : in->body, in->body == NULL ? 0 : in->bodySize);
    append_text(&request, "}");
    char *reply = exchange(&login->conn, &request);
    free(request.data);
    if (reply == NULL) return 0;
    Text value = { 0 };
    BOOL result;
    if (!reply_ok(reply)) {
        copy_status(out, json_member(reply, "error", &value) ? value.data : "refused");
        out->returned = 0;
        result = fail(12);
    } else {
        if (!json_member(reply, "reply", &value)) append(&value, "", 0);
        out->returned = (uint32_t)value.length;
        if (out->buffer != NULL) memcpy(out->buffer, value.data, value.length < out->bufferSize ? value.length : out->bufferSize);
        copy_status(out, "OK");
        result = 1;
    }
    free(value.data);
    free(reply);
    return result;
}

/* One JPEG picture of the channel into the caller's buffer. */
EXPORT BOOL CALL Pf(int id, int channel, const FrameOptions *options, char *buffer, uint32_t size, uint32_t *returned)
{
    Login *login = find_login(id);
    if (login == NULL || options == NULL || buffer == NULL || returned == NULL) return fail(17);
    Text request = { 0 };
    char number[32];
    snprintf(number, sizeof number, "%d", channel);
    append_text(&request, "{\"op\":\"snapshot\",\"channel\":");
    append_text(&request, number);
    append_text(&request, "}");
    char *reply = exchange(&login->conn, &request);
    free(request.data);
    if (reply == NULL) return 0;
    Text value = { 0 };
    BOOL result;
    if (!reply_ok(reply) || !json_member(reply, "jpeg", &value)) result = fail(12);
    else {
        size_t length = base64_decode(value.data, value.length);
        *returned = (uint32_t)length;
        if (length > size) result = fail(43);
        else { memcpy(buffer, value.data, length); result = 1; }
    }
    free(value.data);
    free(reply);
    return result;
}

static void *run_stream(void *arg)
{
    Stream *s = arg;
    int handle = (int)(s - streams);
    s->callback(handle, 1, (const uint8_t *)s->header, (uint32_t)s->headerLength, s->user);
    while (!s->stop) {
        char *line = read_line(&s->conn);
        if (line == NULL) break;
        Text frame = { 0 };
        if (reply_ok(line) && json_member(line, "frame", &frame) && !s->stop) {
            size_t length = base64_decode(frame.data, frame.length);
            s->callback(handle, 2, (const uint8_t *)frame.data, (uint32_t)length, s->user);
        }
        free(frame.data);
        free(line);
    }
    return NULL;
}

/* Opens a live stream: settings hold the channel at offset 0 and the stream type at 4. */
EXPORT int CALL UA(int id, const void *settings, FrameCallback callback, void *user)
{
    Login *login = find_login(id);
    if (login == NULL || settings == NULL || callback == NULL) { lastError = 17; return -1; }
    int channel = ((const int32_t *)settings)[0], type = ((const int32_t *)settings)[1];
    Connection conn;
    if (!log_in(&conn, login->host, login->port, login->user, login->password)) return -1;
    Text request = { 0 };
    char numbers[64];
    snprintf(numbers, sizeof numbers, "%d,\"type\":%d}", channel, type);
    append_text(&request, "{\"op\":\"stream\",\"channel\":");
    append_text(&request, numbers);
    char *reply = exchange(&conn, &request);
    free(request.data);
    Text header = { 0 };
    if (reply == NULL || !reply_ok(reply) || !json_member(reply, "header", &header)) {
        free(reply); free(header.data);
        close_connection(&conn);
        lastError = 12;
        return -1;
    }
    free(reply);
    pthread_mutex_lock(&lock);
    int handle = 0;
    while (handle < MaxStreams && streams[handle].used) handle++;
    if (handle == MaxStreams) {
        pthread_mutex_unlock(&lock);
        free(header.data);
        close_connection(&conn);
        lastError = 17;
        return -1;
    }
    Stream *s = &streams[handle];
    memset(s, 0, sizeof *s);
    s->used = 1;
    s->conn = conn;
    s->callback = callback;
    s->user = user;
    s->headerLength = base64_decode(header.data, header.length);
    s->header = header.data;
    set_timeouts(conn.fd, 0, 5000);
    if (pthread_create(&s->thread, NULL, run_stream, s) != 0) {
        close_connection(&s->conn);
        free(s->header);
        memset(s, 0, sizeof *s);
        pthread_mutex_unlock(&lock);
        lastError = 17;
        return -1;
    }
    pthread_mutex_unlock(&lock);
    return handle;
}

static void stop_stream(Stream *s)
{
    s->stop = 1;
    shutdown(s->conn.fd, SHUT_RDWR);
    pthread_join(s->thread, NULL);
    close_connection(&s->conn);
    free(s->header);
    memset(s, 0, sizeof *s);
}

EXPORT BOOL CALL UC(int handle)
{
    if (handle < 0 || handle >= MaxStreams || !streams[handle].used) return fail(17);
    stop_stream(&streams[handle]);
    return 1;
}

/* Cleanup: ends every stream and login. */
EXPORT BOOL CALL PH(void)
{
    for (int i = 0; i < MaxStreams; i++)
        if (streams[i].used) stop_stream(&streams[i]);
    pthread_mutex_lock(&lock);
    for (int i = 0; i < MaxLogins; i++)
        if (logins[i].used) release_login(&logins[i]);
    initialized = 0;
    pthread_mutex_unlock(&lock);
    return 1;
}

/* ---- player exports: ports that pass JPEG frames through ---- */

static Port *find_port(int id) { return id >= 0 && id < MaxPorts && ports[id].used ? &ports[id] : NULL; }

EXPORT BOOL CALL tY(int *id)
{
    if (id == NULL) return fail(17);
    pthread_mutex_lock(&lock);
    int i = 0;
    while (i < MaxPorts && ports[i].used) i++;
    if (i < MaxPorts) { memset(&ports[i], 0, sizeof ports[i]); ports[i].used = 1; *id = i; }
    pthread_mutex_unlock(&lock);
    return i < MaxPorts ? 1 : fail(17);
}

/* Stream mode: 0 plays as the data arrives, the only mode a live stream uses. */
EXPORT BOOL CALL ty(int id, uint32_t mode)
{
    return find_port(id) != NULL && mode == 0 ? 1 : fail(17);
}

/* Opens the port on the stream header; frames above `limit` bytes are refused. */
EXPORT BOOL CALL tZ(int id, const uint8_t *header, uint32_t size, uint32_t limit)
{
    Port *port = find_port(id);
    if (port == NULL || header == NULL || size < sizeof StreamMagic || memcmp(header, StreamMagic, sizeof StreamMagic) != 0) return fail(17);
    port->opened = 1;
    port->limit = limit;
    return 1;
}

/* Starts playing; no window is drawn into. */
EXPORT BOOL CALL tz(int id, void *window)
{
    (void)window;
    Port *port = find_port(id);
    if (port == NULL || !port->opened) return fail(17);
    port->playing = 1;
    return 1;
}

/* Takes one whole JPEG frame (0xFF 0xD8 ... 0xFF 0xD9) and keeps it as the current picture. */
EXPORT BOOL CALL UE(int id, const uint8_t *data, uint32_t size)
{
    pthread_mutex_lock(&lock);
    Port *port = find_port(id);
    BOOL ok = port != NULL && port->playing && data != NULL && size >= 4 && size <= port->limit
        && data[0] == 0xFF && data[1] == 0xD8 && data[size - 2] == 0xFF && data[size - 1] == 0xD9;
    if (ok) {
        uint8_t *copy = malloc(size);
        memcpy(copy, data, size);
        free(port->frame);
        port->frame = copy;
        port->frameLength = size;
    }
    pthread_mutex_unlock(&lock);
    return ok ? 1 : fail(17);
}

/* Copies the current picture as JPEG; false while none has arrived or it does not fit. */
EXPORT BOOL CALL UB(int id, uint8_t *buffer, uint32_t capacity, uint32_t *length)
{
    pthread_mutex_lock(&lock);
    Port *port = find_port(id);
    uint32_t error = port == NULL || port->frame == NULL || buffer == NULL || length == NULL ? 17 : 0;
    if (error == 0) {
        *length = port->frameLength;
        if (port->frameLength > capacity) error = 43;
        else memcpy(buffer, port->frame, port->frameLength);
    }
    pthread_mutex_unlock(&lock);
    return error == 0 ? 1 : fail(error);
}

/* Stops playing. */
EXPORT BOOL CALL Uc(int id)
{
    Port *port = find_port(id);
    if (port == NULL) return fail(17);
    port->playing = 0;
    return 1;
}

/* Closes the stream: the header and the picture are dropped. */
EXPORT BOOL CALL UD(int id)
{
    pthread_mutex_lock(&lock);
    Port *port = find_port(id);
    if (port != NULL) { port->opened = port->playing = 0; free(port->frame); port->frame = NULL; port->frameLength = 0; }
    pthread_mutex_unlock(&lock);
    return port != NULL ? 1 : fail(17);
}

/* Frees the port number. */
EXPORT BOOL CALL Ud(int id)
{
    pthread_mutex_lock(&lock);
    Port *port = find_port(id);
    if (port != NULL) { free(port->frame); memset(port, 0, sizeof *port); }
    pthread_mutex_unlock(&lock);
    return port != NULL ? 1 : fail(17);
}
