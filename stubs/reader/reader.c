/*
 * Stand-in for the Cytebex reader libraries (LibreReaderInterface.dll, adcmal_aa.dll, adcmal.dll,
 * MAS.FreeStyleLibre.dll, MAS.FreeStyleLibrePro.dll), which are the device's own and can't be had.
 * It is built once and installed under each of those names. Like a reader, it calls the callbacks
 * it is given: connect (or attach), then the reading in the file that the environment variable
 * CYTEBEX_READING_FILE names.
 *   StartMAS: the file's bytes, XORed with the session key, through the read callback; or, when
 *             the file holds "error: N", the code N through the error callback. With no reading
 *             named, StartMAS fails and GetLastErrorCode gives -15 (the reader interface).
 *   Init*CppDriver: the file's text (JSON) as a BSTR through the read callback.
 * SetDebugLogging opens the debug log; each call is then logged there.
 */
#include <errno.h>
#include <stdarg.h>
#include <stdint.h>
#include <stdio.h>
#include <stdlib.h>
#include <string.h>
#include <sys/stat.h>

typedef void (*MasCbConnect)(int32_t type, int32_t deviceId);
typedef void (*MasCbDisconnect)(int32_t deviceId);
typedef void (*MasCbReadComplete)(int32_t deviceId, int32_t type, const unsigned char *data, int32_t length);
typedef void (*MasCbError)(int32_t deviceId, int32_t error);
typedef void (*MeterCallback)(void);
typedef void (*MeterReadCompleteCallback)(uint16_t *json);

static FILE *debug_log;
static int last_error;
static int connected_devices;

static void log_line(const char *format, ...)
{
    va_list args;
    if (!debug_log)
        return;
    va_start(args, format);
    vfprintf(debug_log, format, args);
    va_end(args);
    fputc('\n', debug_log);
    fflush(debug_log);
}

/* Reads the whole reading file; NULL when none is named or it can't be read. */
static unsigned char *read_reading(long *length)
{
    const char *path = getenv("CYTEBEX_READING_FILE");
    FILE *file = path && *path ? fopen(path, "rb") : NULL;
    unsigned char *data;
    if (!file)
        return NULL;
    fseek(file, 0, SEEK_END);
    *length = ftell(file);
    fseek(file, 0, SEEK_SET);
    data = malloc(*length + 1);
    *length = (long)fread(data, 1, *length, file);
    data[*length] = 0;
    fclose(file);
    return data;
}

void SetDebugLogging(const uint16_t *logFile, int logLevel)
{
    char path[4096];
    size_t n = 0;
    /* The path comes as UTF-16; it is written out as UTF-8. */
    for (; *logFile && n + 3 < sizeof path; logFile++) {
        if (*logFile < 0x80) {
            path[n++] = (char)*logFile;
        } else if (*logFile < 0x800) {
            path[n++] = (char)(0xC0 | (*logFile >> 6));
            path[n++] = (char)(0x80 | (*logFile & 0x3F));
        } else {
            path[n++] = (char)(0xE0 | (*logFile >> 12));
            path[n++] = (char)(0x80 | ((*logFile >> 6) & 0x3F));
            path[n++] = (char)(0x80 | (*logFile & 0x3F));
        }
    }
    path[n] = 0;
    for (char *slash = strchr(path + 1, '/'); slash; slash = strchr(slash + 1, '/')) {
        *slash = 0;
        mkdir(path, 0755);
        *slash = '/';
    }
    if (debug_log)
        fclose(debug_log);
    debug_log = fopen(path, "a");
    log_line("debug logging on, level %d", logLevel);
}

int StartMAS(const unsigned char *key, int keyLen, MasCbConnect connect, MasCbDisconnect disconnect,
             MasCbReadComplete readComplete, MasCbError error)
{
    long length;
    int code;
    unsigned char *data = read_reading(&length);
    (void)disconnect;
    if (!data) {
        last_error = -15;
        log_line("StartMAS: no reader interface");
        return 0;
    }

    int deviceId = ++connected_devices;
    connect(0, deviceId);
    log_line("StartMAS: device %d connected", deviceId);
    if (sscanf((const char *)data, "error: %d", &code) == 1) {
        log_line("StartMAS: device %d error %d", deviceId, code);
        error(deviceId, code);
    } else {
        for (long i = 0; i < length && keyLen > 0; i++)
            data[i] ^= key[i % keyLen];
        log_line("StartMAS: device %d read %ld bytes", deviceId, length);
        readComplete(deviceId, 0, data, (int32_t)length);
    }
    free(data);
    return 1;
}

int StopMAS(void)
{
    log_line("StopMAS");
    return 1;
}

int GetLastErrorCode(void)
{
    return last_error;
}

/* Attaches the meter and hands on the reading's text as a BSTR: its byte length, then UTF-16. */
static void read_meter(MeterCallback attach, MeterReadCompleteCallback readComplete)
{
    long length, n = 0;
    unsigned char *text = read_reading(&length);
    if (!text)
        return;
    attach();

    uint32_t *bstr = malloc(sizeof(uint32_t) + (length + 1) * sizeof(uint16_t));
    uint16_t *chars = (uint16_t *)(bstr + 1);
    for (long i = 0; i < length; n++) {
        if (text[i] < 0x80) {
            chars[n] = text[i++];
        } else if (text[i] < 0xE0 && i + 1 < length) {
            chars[n] = (uint16_t)(((text[i] & 0x1F) << 6) | (text[i + 1] & 0x3F));
            i += 2;
        } else if (i + 2 < length) {
            chars[n] = (uint16_t)(((text[i] & 0x0F) << 12) | ((text[i + 1] & 0x3F) << 6) | (text[i + 2] & 0x3F));
            i += 3;
        } else {
            break;
        }
    }
    chars[n] = 0;
    *bstr = (uint32_t)(n * sizeof(uint16_t));
    free(text);
    readComplete(chars);
}

void InitAACppDriver(MeterCallback attach, MeterCallback detach, MeterReadCompleteCallback readComplete)
{
    (void)detach;
    read_meter(attach, readComplete);
}

void InitNeoCppDriver(MeterCallback attach, MeterCallback detach, MeterReadCompleteCallback readComplete)
{
    (void)detach;
    read_meter(attach, readComplete);
}

void InitApolloCppDriver(MeterCallback attach, MeterCallback detach, MeterReadCompleteCallback readComplete,
                         MeterCallback update)
{
    (void)detach;
    (void)update;
    read_meter(attach, readComplete);
}

void InitAthenaCppDriver(MeterCallback attach, MeterCallback detach, MeterReadCompleteCallback readComplete,
                         MeterCallback update)
{
    (void)detach;
    (void)update;
    read_meter(attach, readComplete);
}
