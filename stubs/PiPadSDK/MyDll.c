/*
 * Stand-in for the PiPad SDK ("MyDll.dll") that PiPadAPI imports, for a machine without it.
 * Not the vendor's library: only the calls the project makes, doing the work over TCP.
 * NetCtr_Login connects to the panel and returns an id above 0 (or -1); each screen call sends one
 * text line naming the call and its arguments and returns 0 when sent; setCallBack stores the
 * callback, and a reader thread per device hands every block the panel sends to it.
 * Built by gcc into MyDll.dll beside the programs that load it (see PiPadSDK.targets).
 */
#include <arpa/inet.h>
#include <netinet/in.h>
#include <pthread.h>
#include <stdarg.h>
#include <stdio.h>
#include <string.h>
#include <sys/socket.h>
#include <unistd.h>

#define MAX_DEVICES 256

typedef void (*NetCtl_Callback)(int device_id, char *buf, int size);

typedef struct {
    int fd;
    pthread_t reader;
    NetCtl_Callback callback;
} Device;

static Device devices[MAX_DEVICES];
static int next_id = 1;
static pthread_mutex_t lock = PTHREAD_MUTEX_INITIALIZER;

static Device *device_of(int id)
{
    return (id > 0 && id < MAX_DEVICES && devices[id].fd > 0) ? &devices[id] : NULL;
}

static void *read_device(void *arg)
{
    int id = (int)(long)arg;
    char buf[4096];
    int n;
    while ((n = (int)recv(devices[id].fd, buf, sizeof buf, 0)) > 0) {
        pthread_mutex_lock(&lock);
        NetCtl_Callback callback = devices[id].callback;
        pthread_mutex_unlock(&lock);
        if (callback)
            callback(id, buf, n);
    }
    return NULL;
}

static int send_line(int id, const char *format, ...)
{
    char line[2048];
    va_list args;
    va_start(args, format);
    int n = vsnprintf(line, sizeof line - 1, format, args);
    va_end(args);
    if (n < 0 || n >= (int)sizeof line - 1)
        return -1;
    line[n++] = '\n';
    pthread_mutex_lock(&lock);
    Device *device = device_of(id);
    int sent = device ? (int)send(device->fd, line, n, MSG_NOSIGNAL) : -1;
    pthread_mutex_unlock(&lock);
    return sent == n ? 0 : -1;
}

int NetCtr_init(void)
{
    return 0;
}

int NetCtr_Login(const char *device_ip, int device_port, const char *name, const char *password)
{
    struct sockaddr_in addr;
    memset(&addr, 0, sizeof addr);
    addr.sin_family = AF_INET;
    addr.sin_port = htons((unsigned short)device_port);
    if (!device_ip || inet_pton(AF_INET, device_ip, &addr.sin_addr) != 1)
        return -1;
    int fd = socket(AF_INET, SOCK_STREAM, 0);
    if (fd < 0)
        return -1;
    if (connect(fd, (struct sockaddr *)&addr, sizeof addr) != 0) {
        close(fd);
        return -1;
    }
    pthread_mutex_lock(&lock);
    int id = next_id < MAX_DEVICES ? next_id++ : -1;
    if (id > 0) {
        devices[id].fd = fd;
        devices[id].callback = NULL;
    }
    pthread_mutex_unlock(&lock);
    if (id < 0 || pthread_create(&devices[id].reader, NULL, read_device, (void *)(long)id) != 0) {
        close(fd);
        if (id > 0)
            devices[id].fd = 0;
        return -1;
    }
    return id;
}

void NetCtr_logout(int device_id)
{
    pthread_mutex_lock(&lock);
    Device *device = device_of(device_id);
    int fd = device ? device->fd : 0;
    pthread_mutex_unlock(&lock);
    if (!device)
        return;
    shutdown(fd, SHUT_RDWR);
    if (!pthread_equal(pthread_self(), device->reader))
        pthread_join(device->reader, NULL);
    else
        pthread_detach(device->reader);
    pthread_mutex_lock(&lock);
    device->fd = 0;
    device->callback = NULL;
    pthread_mutex_unlock(&lock);
    close(fd);
}

void setCallBack(int device_id, NetCtl_Callback callback)
{
    pthread_mutex_lock(&lock);
    Device *device = device_of(device_id);
    if (device)
        device->callback = callback;
    pthread_mutex_unlock(&lock);
}

int NetCtr_ScreenPrint(int device_id, const char *send_msg, int show_days, int show_hours, int show_minutes)
{
    return send_line(device_id, "NetCtr_ScreenPrint %s %d %d %d", send_msg, show_days, show_hours, show_minutes);
}

int NetCtr_ScreenUpdateBackground(int device_id, const char *pic_path, int is_bg_or_photo)
{
    return send_line(device_id, "NetCtr_ScreenUpdateBackground %s %d", pic_path, is_bg_or_photo);
}

int NetCtr_ScreenUpdateAssessResult(int device_id, int last_score, int this_score, int mode)
{
    return send_line(device_id, "NetCtr_ScreenUpdateAssessResult %d %d %d", last_score, this_score, mode);
}

int NetCtr_ScreenWorker_in(int device_id, const char *work_name, const char *work_date)
{
    return send_line(device_id, "NetCtr_ScreenWorker_in %s %s", work_name, work_date);
}

int NetCtr_ScreenSelectVoice(int device_id, int file_type)
{
    return send_line(device_id, "NetCtr_ScreenSelectVoice %d", file_type);
}

int NetCtr_ScreenWorker(int device_id, int widget_type, const char *work_id, const char *work_position,
                        const char *monitor_tel, int star_level)
{
    return send_line(device_id, "NetCtr_ScreenWorker %d %s %s %s %d", widget_type, work_id, work_position,
                     monitor_tel, star_level);
}

int NetCtr_ScreenTextAndTel(int device_id, int widget_type, const char *monitor_tel, const char *adtxt,
                            int show_seconds_from_now)
{
    return send_line(device_id, "NetCtr_ScreenTextAndTel %d %s %s %d", widget_type, monitor_tel, adtxt,
                     show_seconds_from_now);
}

int NetCtr_ScreenSendVideo(int device_id, const char *video_path)
{
    return send_line(device_id, "NetCtr_ScreenSendVideo %s", video_path);
}

int NetCtr_ScreenReStart(int device_id)
{
    return send_line(device_id, "NetCtr_ScreenReStart");
}

int NetCtr_ScreenFeadBack(int device_id, int is_send, int send_duration)
{
    return send_line(device_id, "NetCtr_ScreenFeadBack %d %d", is_send, send_duration);
}
