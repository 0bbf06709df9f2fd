/*
 * 替代：厂商本地模块 NativeModule.dll 里的 ADB/ODB 桥（NativeMethods.AdbStart/AdbStop/OdbStart/OdbStop）。
 * 在 127.0.0.1:port 上监听，把每个连接原样转发到手机替身（stubs/Phone）的 ADB 一侧，其地址取自环境变量
 * MISAVAN_PHONE_ADB（如 127.0.0.1:5037）；每 300 毫秒用 host:devices 问一次手机替身有哪些设备，
 * 新出现的序列号以 Device(2) 报告，消失的以 Offline(0) 报告。ODB 桥只报告 ODB 接口的序列号（PID_277C..PID_2781），
 * ADB 桥报告其余的。回调的字符串是 UTF-16（NativeMethods.Win32AdbCallback 声明了 CharSet.Unicode）。
 * 构建：gcc -shared -fPIC -O2 -o libNativeModule.so NativeModule.c -lpthread
 */
#include <arpa/inet.h>
#include <ctype.h>
#include <netinet/in.h>
#include <poll.h>
#include <pthread.h>
#include <stdint.h>
#include <stdio.h>
#include <stdlib.h>
#include <string.h>
#include <sys/socket.h>
#include <unistd.h>

#define MAX_DEVICES 16
#define MAX_SERIAL 512
#define DEVICE_ONLINE 2
#define DEVICE_OFFLINE 0

typedef void (*Win32AdbCallback)(const uint16_t *serial, int deviceModel);

struct bridge {
    int odb;
    volatile int running;
    int listen_fd;
    Win32AdbCallback callback;
    pthread_t accept_thread;
    pthread_t watch_thread;
    int count;
    char serials[MAX_DEVICES][MAX_SERIAL];
};

static struct bridge s_adb = { 0 };
static struct bridge s_odb = { 1 };

/* 手机替身的 ADB 地址：MISAVAN_PHONE_ADB=主机:端口；没有时为 0 */
static int phone_address(struct sockaddr_in *address)
{
    const char *value = getenv("MISAVAN_PHONE_ADB");
    char host[64];
    const char *colon;
    if (value == NULL || (colon = strrchr(value, ':')) == NULL || colon - value >= (int)sizeof(host))
        return 0;
    memcpy(host, value, colon - value);
    host[colon - value] = 0;
    memset(address, 0, sizeof(*address));
    address->sin_family = AF_INET;
    address->sin_port = htons((uint16_t)atoi(colon + 1));
    return inet_pton(AF_INET, host, &address->sin_addr) == 1;
}

static int connect_phone(void)
{
    struct sockaddr_in address;
    int fd;
    if (!phone_address(&address))
        return -1;
    fd = socket(AF_INET, SOCK_STREAM, 0);
    if (fd >= 0 && connect(fd, (struct sockaddr *)&address, sizeof(address)) != 0) {
        close(fd);
        fd = -1;
    }
    return fd;
}

static int write_all(int fd, const char *data, size_t count)
{
    while (count > 0) {
        ssize_t n = send(fd, data, count, MSG_NOSIGNAL);
        if (n <= 0)
            return -1;
        data += n;
        count -= (size_t)n;
    }
    return 0;
}

static int read_all(int fd, char *data, size_t count)
{
    while (count > 0) {
        ssize_t n = recv(fd, data, count, 0);
        if (n <= 0)
            return -1;
        data += n;
        count -= (size_t)n;
    }
    return 0;
}

/* 两个方向原样转发；一方关闭写端后把关闭传给另一方，两个方向都结束才关闭 */
static void *relay(void *arg)
{
    int client = (int)(intptr_t)arg;
    int phone = connect_phone();
    int fds[2] = { client, phone };
    int open[2] = { 1, 1 };
    char buffer[65536];
    if (phone < 0) {
        static const char message[] = "FAIL0010no devices found";
        write_all(client, message, sizeof(message) - 1);
        close(client);
        return NULL;
    }
    while (open[0] || open[1]) {
        struct pollfd polls[2];
        int i;
        for (i = 0; i < 2; i++) {
            polls[i].fd = open[i] ? fds[i] : -1;
            polls[i].events = POLLIN;
            polls[i].revents = 0;
        }
        if (poll(polls, 2, -1) < 0)
            break;
        for (i = 0; i < 2; i++) {
            ssize_t n;
            if (!open[i] || !(polls[i].revents & (POLLIN | POLLHUP | POLLERR)))
                continue;
            n = recv(fds[i], buffer, sizeof(buffer), 0);
            if (n > 0 && write_all(fds[1 - i], buffer, (size_t)n) == 0)
                continue;
            open[i] = 0;
            shutdown(fds[1 - i], SHUT_WR);
            if (n < 0)
                open[1 - i] = 0;
        }
    }
    close(phone);
    close(client);
    return NULL;
}

static void *accept_loop(void *arg)
{
    struct bridge *b = (struct bridge *)arg;
    while (b->running) {
        pthread_t thread;
        int client = accept(b->listen_fd, NULL, NULL);
        if (client < 0)
            break;
        if (pthread_create(&thread, NULL, relay, (void *)(intptr_t)client) == 0)
            pthread_detach(thread);
        else
            close(client);
    }
    return NULL;
}

/* ODB 接口的序列号：PID_277C .. PID_2781（OdbDeviceHelper 的 ODB 列表） */
static int is_odb_serial(const char *serial)
{
    const char *p;
    for (p = serial; *p; p++) {
        if (strncasecmp(p, "pid_", 4) == 0) {
            unsigned pid = (unsigned)strtoul(p + 4, NULL, 16);
            return pid >= 0x277C && pid <= 0x2781;
        }
    }
    return 0;
}

static void report(struct bridge *b, const char *serial, int model)
{
    uint16_t wide[MAX_SERIAL];
    size_t i;
    for (i = 0; serial[i] && i < MAX_SERIAL - 1; i++)
        wide[i] = (unsigned char)serial[i];
    wide[i] = 0;
    if (b->running)
        b->callback(wide, model);
}

/* host:devices：OKAY + 4 位十六进制长度 + "序列号\t状态\n" ...；读不到时为 -1（没有手机） */
static int list_devices(char serials[MAX_DEVICES][MAX_SERIAL])
{
    static const char request[] = "000chost:devices";
    char status[9], *text, *line;
    int fd = connect_phone(), count = 0;
    long length;
    if (fd < 0)
        return -1;
    if (write_all(fd, request, sizeof(request) - 1) != 0 || read_all(fd, status, 8) != 0 || memcmp(status, "OKAY", 4) != 0) {
        close(fd);
        return -1;
    }
    status[8] = 0;
    length = strtol(status + 4, NULL, 16);
    text = calloc(1, (size_t)length + 1);
    if (text == NULL || read_all(fd, text, (size_t)length) != 0) {
        free(text);
        close(fd);
        return -1;
    }
    close(fd);
    for (line = strtok(text, "\n"); line != NULL && count < MAX_DEVICES; line = strtok(NULL, "\n")) {
        char *tab = strchr(line, '\t');
        if (tab == NULL || strcmp(tab + 1, "device") != 0 || tab - line >= MAX_SERIAL)
            continue;
        *tab = 0;
        strcpy(serials[count++], line);
    }
    free(text);
    return count;
}

static int contains(char serials[][MAX_SERIAL], int count, const char *serial)
{
    int i;
    for (i = 0; i < count; i++)
        if (strcmp(serials[i], serial) == 0)
            return 1;
    return 0;
}

static void *watch_loop(void *arg)
{
    struct bridge *b = (struct bridge *)arg;
    while (b->running) {
        char found[MAX_DEVICES][MAX_SERIAL], now[MAX_DEVICES][MAX_SERIAL];
        int i, n = list_devices(found), count = 0;
        for (i = 0; i < n; i++)
            if (is_odb_serial(found[i]) == b->odb)
                strcpy(now[count++], found[i]);
        for (i = 0; i < b->count; i++)
            if (!contains(now, count, b->serials[i]))
                report(b, b->serials[i], DEVICE_OFFLINE);
        for (i = 0; i < count; i++)
            if (!contains(b->serials, b->count, now[i]))
                report(b, now[i], DEVICE_ONLINE);
        memcpy(b->serials, now, sizeof(now));
        b->count = count;
        usleep(300 * 1000);
    }
    return NULL;
}

static void bridge_start(struct bridge *b, Win32AdbCallback callback, int port)
{
    struct sockaddr_in address;
    int yes = 1;
    if (b->running)
        return;
    b->listen_fd = socket(AF_INET, SOCK_STREAM, 0);
    setsockopt(b->listen_fd, SOL_SOCKET, SO_REUSEADDR, &yes, sizeof(yes));
    memset(&address, 0, sizeof(address));
    address.sin_family = AF_INET;
    address.sin_port = htons((uint16_t)port);
    address.sin_addr.s_addr = htonl(INADDR_LOOPBACK);
    if (bind(b->listen_fd, (struct sockaddr *)&address, sizeof(address)) != 0 || listen(b->listen_fd, 16) != 0) {
        perror("NativeModule: listen");
        close(b->listen_fd);
        return;
    }
    b->callback = callback;
    b->count = 0;
    b->running = 1;
    pthread_create(&b->accept_thread, NULL, accept_loop, b);
    pthread_create(&b->watch_thread, NULL, watch_loop, b);
}

static void bridge_stop(struct bridge *b)
{
    if (!b->running)
        return;
    b->running = 0;
    shutdown(b->listen_fd, SHUT_RDWR);
    close(b->listen_fd);
    pthread_join(b->accept_thread, NULL);
    pthread_join(b->watch_thread, NULL);
}

void AdbStart(Win32AdbCallback callback, int port) { bridge_start(&s_adb, callback, port); }
void AdbStop(void) { bridge_stop(&s_adb); }
void OdbStart(Win32AdbCallback callback, int port) { bridge_start(&s_odb, callback, port); }
void OdbStop(void) { bridge_stop(&s_odb); }
