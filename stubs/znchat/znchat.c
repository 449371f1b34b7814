/*
 * Stand-in for the native chat client library (libznchat.so) that ZNChatApi calls through
 * P/Invoke; the real library can't be had. It talks to the chat server stand-in
 * (stubs/ChatServer) over TCP with tab-separated text lines, at the address in the environment
 * variable ZNCHAT_SERVER (default 127.0.0.1:9100), and raises the registered callbacks from its
 * own reader thread with the JSON strings the server builds.
 */
#define _GNU_SOURCE
#include <arpa/inet.h>
#include <stdarg.h>
#include <pthread.h>
#include <stdio.h>
#include <stdlib.h>
#include <string.h>
#include <sys/socket.h>
#include <unistd.h>

typedef void (*net_cb)(int);
typedef void (*str_cb)(const char *);
typedef void (*login_cb)(int, const char *);
typedef void (*sendmsg_cb)(const char *, const char *, int, int, const char *);
typedef void (*sendpct_cb)(double, int);
typedef void (*recvpct_cb)(double, const char *);
typedef void (*recvend_cb)(const char *, int);

enum { TransmitOk, FileNotExist, ReadFileError, ConnectServerError, NetError, ServerRefush, UserCancle, FileSizeError, SaveFileError };
enum { NetConnecting, NetConnected, NetDisConnected };

static net_cb on_net;
static str_cb on_recv, on_states;
static login_cb on_login;
static sendmsg_cb on_sent;
static sendpct_cb on_send_pct;
static recvpct_cb on_recv_pct;
static recvend_cb on_recv_end;

static int sock = -1;
static pthread_mutex_t send_lock = PTHREAD_MUTEX_INITIALIZER;

/* A download in progress, keyed by file id. */
struct download { char id[256]; FILE *f; long size, got; struct download *next; };
static struct download *downloads;
static pthread_mutex_t downloads_lock = PTHREAD_MUTEX_INITIALIZER;

void RegisterOnNetEvent(net_cb cb) { on_net = cb; }
void RegisterOnRecvMsg(str_cb cb) { on_recv = cb; }
void RegisterOnSendMsgCb(sendmsg_cb cb) { on_sent = cb; }
void RegisterOnSendFilePercent(sendpct_cb cb) { on_send_pct = cb; }
void RegisterOnRecvFilePercent(recvpct_cb cb) { on_recv_pct = cb; }
void RegisterOnRecvFileEnd(recvend_cb cb) { on_recv_end = cb; }
void RegisterOnUpdateOnlineState(str_cb cb) { on_states = cb; }

static const char *str(const char *s) { return s ? s : ""; }

static void send_line(const char *fmt, ...)
{
    char *line;
    va_list ap;
    va_start(ap, fmt);
    int n = vasprintf(&line, fmt, ap);
    va_end(ap);
    if (n < 0) return;
    pthread_mutex_lock(&send_lock);
    for (int off = 0; sock >= 0 && off < n;) {
        ssize_t w = send(sock, line + off, n - off, MSG_NOSIGNAL);
        if (w <= 0) break;
        off += w;
    }
    pthread_mutex_unlock(&send_lock);
    free(line);
}

static void to_hex(const unsigned char *in, size_t n, char *out)
{
    for (size_t i = 0; i < n; i++) sprintf(out + 2 * i, "%02x", in[i]);
    out[2 * n] = 0;
}

static size_t from_hex(const char *in, unsigned char *out)
{
    size_t n = 0;
    for (; in[0] && in[1]; in += 2) { unsigned v; sscanf(in, "%2x", &v); out[n++] = (unsigned char)v; }
    return n;
}

/* Copies the string value of "key" in a flat JSON object into out. */
static int json_str(const char *json, const char *key, char *out, size_t len)
{
    char pat[128];
    snprintf(pat, sizeof pat, "\"%s\":\"", key);
    const char *p = strstr(json, pat), *e;
    if (!p) return 0;
    p += strlen(pat);
    if (!(e = strchr(p, '"')) || (size_t)(e - p) >= len) return 0;
    memcpy(out, p, e - p);
    out[e - p] = 0;
    return 1;
}

static struct download *find_download(const char *id, int unlink)
{
    struct download *found = NULL;
    pthread_mutex_lock(&downloads_lock);
    for (struct download **d = &downloads; *d; d = &(*d)->next)
        if (!strcmp((*d)->id, id)) {
            found = *d;
            if (unlink) *d = found->next;
            break;
        }
    pthread_mutex_unlock(&downloads_lock);
    return found;
}

static void end_download(const char *id, int code)
{
    struct download *d = find_download(id, 1);
    if (d) { if (d->f) fclose(d->f); free(d); }
    if (on_recv_end) on_recv_end(id, code);
}

/* Handles one line from the server: fields are separated by tabs. */
static void handle(char *line)
{
    char *f[8] = {0};
    int n = 0;
    for (char *p = line; p && n < 8; n++) { f[n] = p; p = strchr(p, '\t'); if (p) *p++ = 0; }
    if (!strcmp(f[0], "LOGIN") && n >= 3 && on_login) on_login(atoi(f[1]), f[2]);
    else if (!strcmp(f[0], "RECV") && n >= 2 && on_recv) on_recv(f[1]);
    else if (!strcmp(f[0], "STATES") && n >= 2 && on_states) on_states(f[1]);
    else if (!strcmp(f[0], "SENT") && n >= 6 && on_sent) on_sent(f[1], f[2], atoi(f[3]), atoi(f[4]), f[5]);
    else if (!strcmp(f[0], "FDATA") && n >= 4) {           /* FDATA id size hex */
        struct download *d = find_download(f[1], 0);
        if (!d) return;
        d->size = atol(f[2]);
        unsigned char *buf = malloc(strlen(f[3]) / 2 + 1);
        size_t len = from_hex(f[3], buf);
        int ok = fwrite(buf, 1, len, d->f) == len;
        free(buf);
        if (!ok) { end_download(f[1], SaveFileError); return; }
        d->got += len;
        if (on_recv_pct) on_recv_pct(d->size ? 100.0 * d->got / d->size : 100.0, f[1]);
        if (d->got >= d->size) end_download(f[1], TransmitOk);
    }
    else if (!strcmp(f[0], "FERR") && n >= 2) end_download(f[1], ServerRefush);
}

static void *reader(void *arg)
{
    (void)arg;
    size_t cap = 1 << 16, len = 0;
    char *buf = malloc(cap);
    for (;;) {
        if (len == cap) buf = realloc(buf, cap *= 2);
        ssize_t r = recv(sock, buf + len, cap - len, 0);
        if (r <= 0) break;
        len += r;
        char *start = buf, *nl;
        while ((nl = memchr(start, '\n', buf + len - start))) { *nl = 0; handle(start); start = nl + 1; }
        len -= start - buf;
        memmove(buf, start, len);
    }
    free(buf);
    if (on_net) on_net(NetDisConnected);
    return NULL;
}

struct login_args { char id[256]; };

static void *connect_and_login(void *arg)
{
    struct login_args *a = arg;
    char host[64] = "127.0.0.1";
    int port = 9100;
    const char *env = getenv("ZNCHAT_SERVER");
    if (env) sscanf(env, "%63[^:]:%d", host, &port);
    if (on_net) on_net(NetConnecting);
    struct sockaddr_in addr = { .sin_family = AF_INET, .sin_port = htons(port) };
    int s = socket(AF_INET, SOCK_STREAM, 0);
    if (inet_pton(AF_INET, host, &addr.sin_addr) != 1 || connect(s, (struct sockaddr *)&addr, sizeof addr) != 0) {
        close(s);
        if (on_net) on_net(NetDisConnected);
        if (on_login) on_login(0, "connect failed");
        free(a);
        return NULL;
    }
    sock = s;
    if (on_net) on_net(NetConnected);
    send_line("LOGIN\t%s\n", a->id);
    free(a);
    reader(NULL);
    return NULL;
}

void LoginToChatServer(const char *id, login_cb cb)
{
    pthread_t t;
    struct login_args *a = calloc(1, sizeof *a);
    snprintf(a->id, sizeof a->id, "%s", str(id));
    on_login = cb;
    pthread_create(&t, NULL, connect_and_login, a);
    pthread_detach(t);
}

void IniUserInfosForOnlineState(const char *ids) { send_line("STATES\t%s\n", str(ids)); }

static void send_msg(const char *type, const char *content, const char *to, int msg_id)
{
    size_t n = strlen(str(content));
    char *hex = malloc(2 * n + 1);
    to_hex((const unsigned char *)str(content), n, hex);
    send_line("MSG\t%d\t%s\t%s\t%s\n", msg_id, str(to), type, hex);
    free(hex);
}

void SendMsg(const char *content, const char *to, int msg_id) { send_msg("text", content, to, msg_id); }
void SendQuiver(const char *to, int msg_id) { send_msg("quiver", "", to, msg_id); }

void SendFile(const char *path, const char *to, int msg_id)
{
    FILE *f = fopen(str(path), "rb");
    if (!f) { if (on_sent) on_sent(str(to), "file", 0, msg_id, ""); return; }
    fseek(f, 0, SEEK_END);
    long size = ftell(f), sent = 0;
    fseek(f, 0, SEEK_SET);
    unsigned char chunk[8192];
    char hex[2 * sizeof chunk + 1];
    size_t r;
    send_line("FPUT\t%d\tbegin\n", msg_id);
    while ((r = fread(chunk, 1, sizeof chunk, f)) > 0) {
        to_hex(chunk, r, hex);
        send_line("FPUT\t%d\t%s\n", msg_id, hex);
        sent += r;
        if (on_send_pct) on_send_pct(100.0 * sent / size, msg_id);
    }
    fclose(f);
    const char *name = strrchr(str(path), '/');
    send_line("FEND\t%d\t%s\t%s\t%ld\n", msg_id, str(to), name ? name + 1 : str(path), size);
    if (size == 0 && on_send_pct) on_send_pct(100.0, msg_id);
}

void RecvFile(const char *dir, const char *server_json, const char *file_id)
{
    char servername[256], sourcename[256], path[1024];
    if (!json_str(str(server_json), "servername", servername, sizeof servername) ||
        !json_str(str(server_json), "sourcename", sourcename, sizeof sourcename)) {
        if (on_recv_end) on_recv_end(str(file_id), ServerRefush);
        return;
    }
    snprintf(path, sizeof path, "%s/%s", str(dir), sourcename);
    struct download *d = calloc(1, sizeof *d);
    snprintf(d->id, sizeof d->id, "%s", str(file_id));
    if (!(d->f = fopen(path, "wb"))) {
        free(d);
        if (on_recv_end) on_recv_end(str(file_id), SaveFileError);
        return;
    }
    pthread_mutex_lock(&downloads_lock);
    d->next = downloads;
    downloads = d;
    pthread_mutex_unlock(&downloads_lock);
    send_line("FGET\t%s\t%s\n", str(file_id), servername);
}
