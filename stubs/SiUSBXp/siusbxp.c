/*
 * Plain stand-in of the Silicon Labs USBXpress DLL (SiUSBXp.dll) that plays ONE LED controller,
 * written for this project's tests and tries. It is not the vendor's library and talks to no
 * hardware: SI_Write feeds a small parser, whose replies wait in an RX queue for SI_Read.
 *
 * Build:  gcc -shared -fPIC -o libSiUSBXp.so stubs/SiUSBXp/siusbxp.c
 * Mono and .NET find libSiUSBXp.so for "SiUSBXp.dll" beside the program or on LD_LIBRARY_PATH.
 *
 * Environment, read when the device is opened:
 *   SIUSBXP_DEVICES  0 = no device present (default 1)
 *   SIUSBXP_MODEL    model id = major firmware version: 5 = STM32 model (default), 4 = AVR model
 *   SIUSBXP_MINOR    minor firmware version (default 1)
 *   SIUSBXP_NUMBER   line number, 0 = master (default 0)
 *
 * What it answers (text commands end with "\r"):
 *   _getversion -> "soft:<model>.<minor>\r"   _getnumber -> "<number>\r"
 *   _getchanels -> "1,1,...\r" (8 binds for model 4, 16 otherwise)   _stopdmx, _startdmx -> nothing
 *   _setdata, then a 5-byte control pack {3, len (3 bytes big-endian), sum} -> "Ok\r" / "Er 3\r",
 *     then packets [n][n bytes][sum] -> "Ok\r" / "Er 3\r" until len payload bytes have come.
 *     Sums add bytes and subtract 255 on overflow.
 *   STM32 (not model 4): _reset -> "RWW_STM\r"; write -> "Ok wr\r"; packets of
 *     [number][count][1024 bytes] (2-byte big-endian, numbered from 1) -> "Ok next\r", the last
 *     (number == count) -> "Ok end\r"; anything out of order -> "Er 2\r".
 *   AVR (model 4): reset -> "RWW\r\n"; header {92,183,3,175,64,pages hi,lo} -> 0x06; each
 *     128-byte page -> 0x03; CRC-16 (poly 0x8005, init 0, big-endian words) -> 0x04, else 0x15.
 * A bootloader run or an upload ends in command mode again, as does a pause of over 2 s in the
 * middle of a binary exchange. Baud rates are accepted and stored. Error codes are this
 * stand-in's own; callers only test for 0 (SI_SUCCESS).
 */
#include <stdint.h>
#include <stdio.h>
#include <stdlib.h>
#include <string.h>
#include <time.h>

typedef uint32_t DWORD;
typedef int SI_STATUS;

#define SI_SUCCESS 0x00
#define ERR_HANDLE 0x01
#define ERR_PARAM 0x02
#define ERR_BUSY 0x03
#define ERR_NOT_FOUND 0xFF

#define STM_PACKET 1028
#define AVR_PAGE 128
#define RX_SIZE 8192
#define TIMEOUT_MS 2000

enum mode { CMD, CONTROL, DATA, STM_WRITE, STM_PACKETS, AVR_HEADER, AVR_PAGES, AVR_CRC };

static struct
{
    int open;
    int model, minor, number;
    DWORD baud;
    int dmx;
    enum mode mode;
    unsigned char in[STM_PACKET + 4];  /* current line or binary packet */
    size_t in_len;
    long data_left;                     /* _setdata payload bytes still expected */
    unsigned stm_next, stm_count;
    unsigned avr_pages_left;
    uint32_t crc;
    long long last_input_ms;
    unsigned char rx[RX_SIZE];
    size_t rx_len;
} dev;

static int handle_token;

static int env_int(const char *name, int fallback)
{
    const char *v = getenv(name);
    return v && *v ? atoi(v) : fallback;
}

static int devices(void)
{
    return env_int("SIUSBXP_DEVICES", 1);
}

static long long now_ms(void)
{
    struct timespec ts;
    clock_gettime(CLOCK_MONOTONIC, &ts);
    return (long long)ts.tv_sec * 1000 + ts.tv_nsec / 1000000;
}

static void reply(const void *data, size_t len)
{
    if (len > RX_SIZE - dev.rx_len)
        len = RX_SIZE - dev.rx_len;     /* overrun: the rest is lost */
    memcpy(dev.rx + dev.rx_len, data, len);
    dev.rx_len += len;
}

static void reply_text(const char *text)
{
    reply(text, strlen(text));
}

static void reply_byte(unsigned char b)
{
    reply(&b, 1);
}

/* The end-around-carry sum of ControlPack and BuildData. */
static int checksum(const unsigned char *p, size_t len)
{
    int sum = 0;
    size_t i;
    for (i = 0; i < len; i++)
    {
        sum += p[i];
        if (sum > 255)
            sum -= 255;
    }
    return sum;
}

/* CRC-16 of USBXpressProtocol.CalcCRC, fed 16-bit big-endian words. */
static void crc_update(const unsigned char *p, size_t len)
{
    size_t i;
    int n;
    for (i = 0; i + 1 < len; i += 2)
    {
        dev.crc |= ((uint32_t)p[i] << 8) | p[i + 1];
        for (n = 0; n < 16; n++)
        {
            uint32_t msb = dev.crc & 0x80000000u;
            dev.crc <<= 1;
            if (msb)
                dev.crc ^= 0x80050000u;
        }
    }
}

static void on_line(const char *line)
{
    char buf[160];
    int i, channels;

    if (dev.mode == STM_WRITE)
    {
        if (strcmp(line, "write") == 0)
        {
            reply_text("Ok wr\r");
            dev.mode = STM_PACKETS;
            dev.stm_next = 1;
        }
        else
            dev.mode = CMD;
        return;
    }

    if (strcmp(line, "_getversion") == 0)
    {
        snprintf(buf, sizeof buf, "soft:%d.%d\r", dev.model, dev.minor);
        reply_text(buf);
    }
    else if (strcmp(line, "_getnumber") == 0)
    {
        snprintf(buf, sizeof buf, "%d\r", dev.number);
        reply_text(buf);
    }
    else if (strcmp(line, "_getchanels") == 0)
    {
        channels = dev.model == 4 ? 8 : 16;
        buf[0] = 0;
        for (i = 0; i < channels; i++)
            strcat(buf, i == 0 ? "1" : ",1");
        strcat(buf, "\r");
        reply_text(buf);
    }
    else if (strcmp(line, "_stopdmx") == 0)
        dev.dmx = 0;
    else if (strcmp(line, "_startdmx") == 0)
        dev.dmx = 1;
    else if (strcmp(line, "_setdata") == 0)
        dev.mode = CONTROL;
    else if (strcmp(line, "_reset") == 0 && dev.model != 4)
    {
        reply_text("RWW_STM\r");
        dev.mode = STM_WRITE;
    }
    else if (strcmp(line, "reset") == 0 && dev.model == 4)
    {
        reply_text("RWW\r\n");
        dev.mode = AVR_HEADER;
    }
    /* Anything else gets no reply. */
}

/* Size of the binary packet expected in the current mode. */
static size_t packet_size(void)
{
    switch (dev.mode)
    {
    case CONTROL: return 5;
    case DATA: return dev.in_len == 0 ? 1 : (size_t)dev.in[0] + 2;
    case STM_PACKETS: return STM_PACKET;
    case AVR_HEADER: return 7;
    case AVR_PAGES: return AVR_PAGE;
    case AVR_CRC: return 2;
    default: return 0;
    }
}

static void on_packet(void)
{
    static const unsigned char avr_header[5] = { 92, 183, 3, 175, 64 };
    const unsigned char *p = dev.in;
    size_t len = dev.in_len;
    unsigned number, count;

    switch (dev.mode)
    {
    case CONTROL:
        if (checksum(p, 4) != p[4])
        {
            reply_text("Er 3\r");     /* the host sends the control pack again */
            return;
        }
        dev.data_left = ((long)p[1] << 16) | ((long)p[2] << 8) | p[3];
        reply_text("Ok\r");
        dev.mode = dev.data_left > 0 ? DATA : CMD;
        break;
    case DATA:
        if (checksum(p, len - 1) != p[len - 1])
        {
            reply_text("Er 3\r");     /* the host sends the packet again */
            return;
        }
        if ((long)p[0] > dev.data_left)
        {
            reply_text("Er 8\r");
            return;
        }
        dev.data_left -= p[0];
        reply_text("Ok\r");
        if (dev.data_left == 0)
            dev.mode = CMD;
        break;
    case STM_PACKETS:
        number = (p[0] << 8) | p[1];
        count = (p[2] << 8) | p[3];
        if (dev.stm_next == 1)
            dev.stm_count = count;
        if (count == 0 || count != dev.stm_count || number != dev.stm_next)
        {
            reply_text("Er 2\r");
            dev.mode = CMD;
        }
        else if (number == count)
        {
            reply_text("Ok end\r");
            dev.mode = CMD;
        }
        else
        {
            reply_text("Ok next\r");
            dev.stm_next++;
        }
        break;
    case AVR_HEADER:
        if (memcmp(p, avr_header, 5) != 0)
        {
            reply_byte(0x15);
            dev.mode = CMD;
            return;
        }
        dev.avr_pages_left = (p[5] << 8) | p[6];
        dev.crc = 0;
        reply_byte(0x06);
        dev.mode = dev.avr_pages_left > 0 ? AVR_PAGES : AVR_CRC;
        break;
    case AVR_PAGES:
        crc_update(p, len);
        reply_byte(0x03);
        if (--dev.avr_pages_left == 0)
            dev.mode = AVR_CRC;
        break;
    case AVR_CRC:
        reply_byte((dev.crc >> 16) == (((unsigned)p[0] << 8) | p[1]) ? 0x04 : 0x15);
        dev.mode = CMD;
        break;
    default:
        break;
    }
}

static void feed(unsigned char b)
{
    size_t need;

    if (dev.mode == CMD || dev.mode == STM_WRITE)
    {
        if (b == '\n')
            return;
        if (b != '\r')
        {
            if (dev.in_len < sizeof dev.in - 1)  /* an overlong line ends up unknown */
                dev.in[dev.in_len++] = b;
            return;
        }
        dev.in[dev.in_len] = 0;
        dev.in_len = 0;
        on_line((const char *)dev.in);
        return;
    }

    dev.in[dev.in_len++] = b;
    need = packet_size();
    if (dev.in_len >= need)
    {
        on_packet();
        dev.in_len = 0;
    }
}

static int valid(void *handle)
{
    return dev.open && handle == &handle_token;
}

SI_STATUS SI_GetNumDevices(DWORD *numDevices)
{
    if (!numDevices)
        return ERR_PARAM;
    *numDevices = devices() > 0 ? 1 : 0;
    /* Like a driver that reports "no device" as an error. */
    return *numDevices ? SI_SUCCESS : ERR_NOT_FOUND;
}

SI_STATUS SI_GetProductString(DWORD deviceNum, void *buffer, DWORD options)
{
    static const char *strings[] = { "STUB0001", "LED controller stand-in", "siusbxp-stub", "10c4", "ea61" };
    if (!buffer || options > 4)
        return ERR_PARAM;
    if (deviceNum >= (DWORD)(devices() > 0 ? 1 : 0))
        return ERR_NOT_FOUND;
    strcpy((char *)buffer, strings[options]);
    return SI_SUCCESS;
}

SI_STATUS SI_Open(DWORD deviceNum, void **handle)
{
    if (!handle)
        return ERR_PARAM;
    if (deviceNum >= (DWORD)(devices() > 0 ? 1 : 0))
        return ERR_NOT_FOUND;
    if (dev.open)
        return ERR_BUSY;
    memset(&dev, 0, sizeof dev);
    dev.open = 1;
    dev.dmx = 1;
    dev.mode = CMD;
    dev.baud = 9600;
    dev.model = env_int("SIUSBXP_MODEL", 5);
    dev.minor = env_int("SIUSBXP_MINOR", 1);
    dev.number = env_int("SIUSBXP_NUMBER", 0);
    *handle = &handle_token;
    return SI_SUCCESS;
}

SI_STATUS SI_Close(void *handle)
{
    if (!valid(handle))
        return ERR_HANDLE;
    dev.open = 0;
    return SI_SUCCESS;
}

SI_STATUS SI_Read(void *handle, void *buffer, DWORD bytesToRead, DWORD *bytesReturned, void *overlapped)
{
    size_t n;
    (void)overlapped;
    if (!valid(handle))
        return ERR_HANDLE;
    if (!bytesReturned || (!buffer && bytesToRead > 0))
        return ERR_PARAM;
    n = bytesToRead < dev.rx_len ? bytesToRead : dev.rx_len;
    memcpy(buffer, dev.rx, n);
    memmove(dev.rx, dev.rx + n, dev.rx_len - n);
    dev.rx_len -= n;
    *bytesReturned = (DWORD)n;
    return SI_SUCCESS;
}

SI_STATUS SI_Write(void *handle, void *buffer, DWORD bytesToWrite, DWORD *bytesWritten, void *overlapped)
{
    const unsigned char *p = buffer;
    long long now;
    DWORD i;
    (void)overlapped;
    if (!valid(handle))
        return ERR_HANDLE;
    if (!bytesWritten || (!buffer && bytesToWrite > 0))
        return ERR_PARAM;
    /* A stalled binary exchange is dropped, as a controller's receive timeout would. */
    now = now_ms();
    if (dev.mode != CMD && now - dev.last_input_ms > TIMEOUT_MS)
    {
        dev.mode = CMD;
        dev.in_len = 0;
    }
    dev.last_input_ms = now;
    for (i = 0; i < bytesToWrite; i++)
        feed(p[i]);
    *bytesWritten = bytesToWrite;
    return SI_SUCCESS;
}

SI_STATUS SI_CheckRXQueue(void *handle, DWORD *numBytesInQueue, DWORD *queueStatus)
{
    if (!valid(handle))
        return ERR_HANDLE;
    if (!numBytesInQueue || !queueStatus)
        return ERR_PARAM;
    *numBytesInQueue = (DWORD)dev.rx_len;
    *queueStatus = dev.rx_len > 0 ? 2 : 0;   /* 2 = data waiting, 0 = empty */
    return SI_SUCCESS;
}

SI_STATUS SI_SetBaudRate(void *handle, DWORD baudRate)
{
    if (!valid(handle))
        return ERR_HANDLE;
    if (baudRate == 0)
        return ERR_PARAM;
    dev.baud = baudRate;
    return SI_SUCCESS;
}

SI_STATUS SI_FlushBuffers(void *handle, unsigned char flushTransmit, unsigned char flushReceive)
{
    if (!valid(handle))
        return ERR_HANDLE;
    /* Writes are consumed at once, so only the receive side holds anything. */
    (void)flushTransmit;
    if (flushReceive)
        dev.rx_len = 0;
    return SI_SUCCESS;
}

SI_STATUS SI_GetDriverVersion(DWORD *high, DWORD *low)
{
    if (!high || !low)
        return ERR_PARAM;
    *high = 0x00010000;   /* 1.0 */
    *low = 0;
    return SI_SUCCESS;
}
