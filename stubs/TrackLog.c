/*
 * Stand-in for the vendor library TrackLog.dll and the GPS track logger it talks to; neither is here.
 * Built with gcc into libTrackLog.so, which Mono loads for DllImport("TrackLog.dll").
 * Only the functions that TrackLogExampleForm calls are here, with the signatures of TrackLogAPI.cs.
 *
 * The device is a text file named by the environment variable TRACKLOG_DEVICE: its settings as
 * key=value lines, then one logged point a line ("YYYY-MM-DD hh:mm:ss,latitude,longitude,...", UTC).
 * Every port number finds that device. No variable or no file: the call fails with an error number.
 * The licence is never accepted.
 */
#include <stdint.h>
#include <stdio.h>
#include <stdlib.h>
#include <string.h>
#include <time.h>

#define DLLEXPORT __attribute__((visibility("default")))

enum { ERR_NONE, ERR_NO_VARIABLE, ERR_NO_DEVICE, ERR_WRITE_DEVICE, ERR_BAD_HANDLE, ERR_NOT_READ, ERR_WRITE_FILE };

static const char *error_texts[] = {
    "No error.",
    "No device: the environment variable TRACKLOG_DEVICE is not set.",
    "No device found: the device file cannot be opened.",
    "Writing to the device failed.",
    "Invalid handle.",
    "No finished log read on this handle.",
    "The output file cannot be written.",
};

typedef struct {
    char **settings;    /* "key=value" */
    int nsettings;
    char **points;
    int npoints;
} Device;

enum { READ_IDLE, READ_RUNNING, READ_DONE, READ_STOPPED };

typedef struct {
    Device dev;
    int state;
    int moved;
    int error;
    uint16_t *name;  /* getDeviceIDName's answer: the library's own buffer, not the caller's to free */
} Handle;

static Handle **handles;
static int nhandles;

static void free_lines(char **lines, int n)
{
    for (int i = 0; i < n; i++)
        free(lines[i]);
    free(lines);
}

static void free_device(Device *dev)
{
    free_lines(dev->settings, dev->nsettings);
    free_lines(dev->points, dev->npoints);
    memset(dev, 0, sizeof *dev);
}

static void add_line(char ***lines, int *n, const char *text)
{
    *lines = realloc(*lines, (*n + 1) * sizeof **lines);
    (*lines)[(*n)++] = strdup(text);
}

static int load_device(Device *dev)
{
    const char *path = getenv("TRACKLOG_DEVICE");
    if (path == NULL || *path == 0)
        return ERR_NO_VARIABLE;
    FILE *f = fopen(path, "r");
    if (f == NULL)
        return ERR_NO_DEVICE;
    free_device(dev);
    char line[1024];
    while (fgets(line, sizeof line, f)) {
        line[strcspn(line, "\r\n")] = 0;
        if (*line == 0)
            continue;
        if (strchr(line, '='))
            add_line(&dev->settings, &dev->nsettings, line);
        else
            add_line(&dev->points, &dev->npoints, line);
    }
    fclose(f);
    return ERR_NONE;
}

static int save_device(const Device *dev)
{
    FILE *f = fopen(getenv("TRACKLOG_DEVICE"), "w");
    if (f == NULL)
        return ERR_WRITE_DEVICE;
    for (int i = 0; i < dev->nsettings; i++)
        fprintf(f, "%s\n", dev->settings[i]);
    for (int i = 0; i < dev->npoints; i++)
        fprintf(f, "%s\n", dev->points[i]);
    return fclose(f) == 0 ? ERR_NONE : ERR_WRITE_DEVICE;
}

/* Sets *errorno and returns what the form takes as success: positive with errorno 0. */
static int result(int error, int *errorno)
{
    *errorno = error;
    return error == ERR_NONE ? 1 : 0;
}

static Handle *get_handle(int handle)
{
    return handle >= 1 && handle <= nhandles ? handles[handle - 1] : NULL;
}

static int new_handle(void)
{
    handles = realloc(handles, (nhandles + 1) * sizeof *handles);
    handles[nhandles++] = calloc(1, sizeof(Handle));
    return nhandles;
}

static char **find_setting(Device *dev, const char *key)
{
    size_t len = strlen(key);
    for (int i = 0; i < dev->nsettings; i++)
        if (strncmp(dev->settings[i], key, len) == 0 && dev->settings[i][len] == '=')
            return &dev->settings[i];
    return NULL;
}

static const char *get_setting(int handle, const char *key)
{
    Handle *h = get_handle(handle);
    char **setting = h ? find_setting(&h->dev, key) : NULL;
    return setting ? strchr(*setting, '=') + 1 : "";
}

static void set_setting(int handle, const char *key, const char *value)
{
    Handle *h = get_handle(handle);
    if (h == NULL)
        return;
    char line[1024];
    snprintf(line, sizeof line, "%s=%s", key, value);
    char **setting = find_setting(&h->dev, key);
    if (setting) {
        free(*setting);
        *setting = strdup(line);
    } else {
        add_line(&h->dev.settings, &h->dev.nsettings, line);
    }
}

static void set_int(int handle, const char *key, int value)
{
    char text[16];
    snprintf(text, sizeof text, "%d", value);
    set_setting(handle, key, text);
}

static int get_int(int handle, const char *key)
{
    return atoi(get_setting(handle, key));
}

/* UTF-16 (the runtime's CharSet.Unicode) to a malloc'd UTF-8 string; BMP characters only. */
static char *from_utf16(const uint16_t *text)
{
    size_t n = 0;
    while (text[n])
        n++;
    char *out = malloc(3 * n + 1), *p = out;
    for (size_t i = 0; i < n; i++) {
        unsigned c = text[i];
        if (c < 0x80) {
            *p++ = c;
        } else if (c < 0x800) {
            *p++ = 0xC0 | c >> 6;
            *p++ = 0x80 | (c & 0x3F);
        } else {
            *p++ = 0xE0 | c >> 12;
            *p++ = 0x80 | (c >> 6 & 0x3F);
            *p++ = 0x80 | (c & 0x3F);
        }
    }
    *p = 0;
    return out;
}

/* UTF-8 to UTF-16 in a malloc'd buffer. */
static uint16_t *to_utf16(const char *text)
{
    const unsigned char *s = (const unsigned char *)text;
    uint16_t *out = malloc((strlen(text) + 1) * sizeof *out), *p = out;
    while (*s) {
        if (*s < 0x80) {
            *p++ = *s++;
        } else if (*s < 0xE0 && s[1]) {
            *p++ = (s[0] & 0x1F) << 6 | (s[1] & 0x3F);
            s += 2;
        } else if (s[1] && s[2]) {
            *p++ = (s[0] & 0x0F) << 12 | (s[1] & 0x3F) << 6 | (s[2] & 0x3F);
            s += 3;
        } else {
            s++;
        }
    }
    *p = 0;
    return out;
}

DLLEXPORT int setLicenseTxt(const uint16_t *license)
{
    (void)license;
    return 0;
}

DLLEXPORT const uint16_t *getErrorMsg(int errorno, int language)
{
    (void)language;
    static uint16_t *texts[sizeof error_texts / sizeof *error_texts];
    static uint16_t *unknown;
    if (errorno < 0 || errorno >= (int)(sizeof error_texts / sizeof *error_texts))
        return unknown ? unknown : (unknown = to_utf16("Unknown error."));
    return texts[errorno] ? texts[errorno] : (texts[errorno] = to_utf16(error_texts[errorno]));
}

/* Log read */

DLLEXPORT int getReadLogHandle(int comport)
{
    (void)comport;
    return new_handle();
}

DLLEXPORT void startReadLog(int handle)
{
    Handle *h = get_handle(handle);
    if (h == NULL)
        return;
    h->moved = 0;
    h->error = load_device(&h->dev);
    h->state = READ_RUNNING;
}

/* Each poll moves about a tenth of the points; the poll after the one that reached 100% ends the read. */
DLLEXPORT int getReadLogProgress(int handle, int *progress, int *errorno)
{
    Handle *h = get_handle(handle);
    if (h == NULL || h->state != READ_RUNNING) {
        *errorno = h ? (h->state == READ_DONE ? ERR_NONE : ERR_NOT_READ) : ERR_BAD_HANDLE;
        return 1;
    }
    if (h->error != ERR_NONE) {
        h->state = READ_STOPPED;
        *errorno = h->error;
        return 1;
    }
    *errorno = ERR_NONE;
    int total = h->dev.npoints;
    if (h->moved == total) {
        h->state = READ_DONE;
        return 1;
    }
    h->moved += (total + 9) / 10;
    if (h->moved > total)
        h->moved = total;
    *progress = h->moved * 100 / total;
    return 0;
}

DLLEXPORT void stopReadLog(int handle)
{
    Handle *h = get_handle(handle);
    if (h != NULL)
        h->state = READ_STOPPED;
}

/* A Windows path is taken as this machine's: drive letter dropped, backslashes made slashes. */
static char *local_path(const uint16_t *filename)
{
    char *path = from_utf16(filename);
    if (path[0] && path[1] == ':')
        memmove(path, path + 2, strlen(path + 2) + 1);
    for (char *p = path; *p; p++)
        if (*p == '\\')
            *p = '/';
    return path;
}

DLLEXPORT int exportCSV(int handle, const uint16_t *filename, int nLocalTimeShiftMinutes, int *errorno)
{
    Handle *h = get_handle(handle);
    if (h == NULL || h->state != READ_DONE)
        return result(h ? ERR_NOT_READ : ERR_BAD_HANDLE, errorno);
    char *path = local_path(filename);
    FILE *f = fopen(path, "w");
    free(path);
    if (f == NULL)
        return result(ERR_WRITE_FILE, errorno);
    fprintf(f, "Local Time,Latitude,Longitude,Height,Speed\n");
    for (int i = 0; i < h->dev.npoints; i++) {
        const char *point = h->dev.points[i];
        struct tm tm = {0};
        int used = 0;
        sscanf(point, "%d-%d-%d %d:%d:%d%n", &tm.tm_year, &tm.tm_mon, &tm.tm_mday,
               &tm.tm_hour, &tm.tm_min, &tm.tm_sec, &used);
        tm.tm_year -= 1900;
        tm.tm_mon -= 1;
        time_t local = timegm(&tm) + (time_t)nLocalTimeShiftMinutes * 60;
        char stamp[32];
        strftime(stamp, sizeof stamp, "%Y-%m-%d %H:%M:%S", gmtime_r(&local, &tm));
        fprintf(f, "%s%s\n", stamp, point + used);
    }
    return result(fclose(f) == 0 ? ERR_NONE : ERR_WRITE_FILE, errorno);
}

DLLEXPORT int clearDeviceLog(int comport, int *errorno)
{
    (void)comport;
    Device dev = {0};
    int error = load_device(&dev);
    if (error == ERR_NONE) {
        free_lines(dev.points, dev.npoints);
        dev.points = NULL;
        dev.npoints = 0;
        error = save_device(&dev);
    }
    free_device(&dev);
    return result(error, errorno);
}

/* Config: the handle holds the settings read from the device; setters change only the handle. */

DLLEXPORT int getConfigHandle(int comport)
{
    (void)comport;
    return new_handle();
}

DLLEXPORT int readConfigFromDevice(int handle, int *errorno)
{
    Handle *h = get_handle(handle);
    return result(h ? load_device(&h->dev) : ERR_BAD_HANDLE, errorno);
}

DLLEXPORT int writeConfigToDevice(int handle, int *errorno)
{
    Handle *h = get_handle(handle);
    if (h == NULL)
        return result(ERR_BAD_HANDLE, errorno);
    Device now = {0};
    int error = load_device(&now);
    if (error == ERR_NONE) {
        Device out = { h->dev.settings, h->dev.nsettings, now.points, now.npoints };
        error = save_device(&out);
    }
    free_device(&now);
    return result(error, errorno);
}

DLLEXPORT int getDeviceLogModeMinTime(int handle) { return get_int(handle, "log_min_time"); }
DLLEXPORT int getDeviceLogModeMinDist(int handle) { return get_int(handle, "log_min_distance"); }
DLLEXPORT int getDevideLogModeMinSpeed(int handle) { return get_int(handle, "log_min_speed"); }
DLLEXPORT int getDeviceFullMode(int handle) { return get_int(handle, "full_mode"); }
DLLEXPORT int getUTC(int handle) { return get_int(handle, "utc") != 0; }
DLLEXPORT int getBuzzer(int handle) { return get_int(handle, "buzzer") != 0; }

/* The points' share of the device's capacity, in percent. */
DLLEXPORT int getDeviceMemUsage(int handle)
{
    Handle *h = get_handle(handle);
    int capacity = get_int(handle, "capacity");
    return h && capacity > 0 ? h->dev.npoints * 100 / capacity : 0;
}

DLLEXPORT const uint16_t *getDeviceIDName(int handle)
{
    static uint16_t none[1];
    Handle *h = get_handle(handle);
    if (h == NULL)
        return none;
    free(h->name);
    h->name = to_utf16(get_setting(handle, "name"));
    return h->name;
}

DLLEXPORT void setDeviceLogModeMinTime(int handle, int minTime) { set_int(handle, "log_min_time", minTime); }
DLLEXPORT void setDeviceLogModeMinDist(int handle, int minDist) { set_int(handle, "log_min_distance", minDist); }
DLLEXPORT void setDevideLogModeMinSpeed(int handle, int minSpeed) { set_int(handle, "log_min_speed", minSpeed); }
DLLEXPORT void setDeviceFullMode(int handle, int fullMode) { set_int(handle, "full_mode", fullMode); }
DLLEXPORT void setHDOP(int handle, int bSet) { set_int(handle, "hdop", bSet != 0); }
DLLEXPORT void setNSAT(int handle, int bSet) { set_int(handle, "nsat", bSet != 0); }
DLLEXPORT void setBuzzer(int handle, int bSet) { set_int(handle, "buzzer", bSet != 0); }

DLLEXPORT void setDeviceIDName(int handle, const uint16_t *IDName)
{
    char *name = from_utf16(IDName);
    set_setting(handle, "name", name);
    free(name);
}
