/* Plain stand-in for lib/D3DSourceReader.dll. The real one is a native video reader and
 * Direct3D renderer for Windows; it is not rebuilt. This one reads a "video" that is a
 * concatenation of binary PPM images (P6, maxval 255, all the same size) at 25 fps, gives
 * no Direct3D surface (NULL) and averages the fields' rectangles for real.
 * Build: gcc -shared -fPIC -o libD3DSourceReader.so stubs/D3DSourceReader/d3dsourcereader.c */
#include <stdint.h>
#include <stdio.h>
#include <stdlib.h>
#include <string.h>

#ifdef _WIN32
#define API __declspec(dllexport)
#define CB __stdcall
#else
#define API __attribute__((visibility("default")))
#define CB
#endif

#define S_OK 0
#define S_FALSE 1
#define E_FAIL ((int)0x80004005)
#define E_INVALIDARG ((int)0x80070057)
#define FPS 25
#define FRAME_100NS (10000000ULL / FPS)

/* Same layout as the C# structs (default sequential layout). */
typedef struct { uint32_t Width, Height, ActWidth, ActHeight; uint64_t Duration;
                 uint32_t PARn, PARd, FPSn, FPSd; } VIDINFO;
typedef struct { uint8_t R, G, B; /* 1 padding byte */ uint32_t X, Y, Width, Height; } fieldINFO;
/* WorkProgressInteropNegotiator: two function pointers; C# bool is a 4-byte BOOL,
 * the string is passed as ANSI char*. */
typedef struct { void (CB *reportProgress)(int percentage, const char *message);
                 int (CB *cancellationPending)(void); } Negotiator;

static uint32_t W, H;
static int nframes, cur;
static uint8_t *pix; /* all frames, W*H*3 bytes each */

static int skipws(FILE *f) /* skips whitespace and comments, returns next char */
{
    int c;
    for (;;) {
        c = fgetc(f);
        if (c == '#') { while (c != '\n' && c != EOF) c = fgetc(f); continue; }
        if (c != ' ' && c != '\t' && c != '\r' && c != '\n') return c;
    }
}

static int readnum(FILE *f, uint32_t *v)
{
    int c = skipws(f);
    if (c < '0' || c > '9') return 0;
    for (*v = 0; c >= '0' && c <= '9'; c = fgetc(f)) *v = *v * 10 + (uint32_t)(c - '0');
    return 1; /* the single whitespace after the number is consumed */
}

static void utf16to8(const uint16_t *s, char *d, size_t cap)
{
    size_t n = 0;
    for (; *s && n + 4 < cap; s++) {
        uint32_t c = *s;
        if (c >= 0xD800 && c < 0xDC00 && s[1] >= 0xDC00 && s[1] < 0xE000)
            c = 0x10000 + ((c - 0xD800) << 10) + (*++s - 0xDC00);
        if (c < 0x80) d[n++] = (char)c;
        else if (c < 0x800) { d[n++] = (char)(0xC0 | c >> 6); d[n++] = (char)(0x80 | (c & 63)); }
        else if (c < 0x10000) { d[n++] = (char)(0xE0 | c >> 12); d[n++] = (char)(0x80 | (c >> 6 & 63));
                                d[n++] = (char)(0x80 | (c & 63)); }
        else { d[n++] = (char)(0xF0 | c >> 18); d[n++] = (char)(0x80 | (c >> 12 & 63));
               d[n++] = (char)(0x80 | (c >> 6 & 63)); d[n++] = (char)(0x80 | (c & 63)); }
    }
    d[n] = 0;
}

API int MF3DOpenFile(const uint16_t *wszFileName, VIDINFO *out)
{
    char name[4096];
    FILE *f;
    uint32_t w, h, m, w0 = 0, h0 = 0;
    int c, n = 0;
    uint8_t *buf = NULL;
    size_t fsz = 0;
    if (!wszFileName || !out) return E_INVALIDARG;
    utf16to8(wszFileName, name, sizeof name);
    if (!(f = fopen(name, "rb"))) return E_FAIL;
    while ((c = skipws(f)) != EOF) {
        if (c != 'P' || fgetc(f) != '6' || !readnum(f, &w) || !readnum(f, &h) || !readnum(f, &m)
            || m != 255 || !w || !h || (n && (w != w0 || h != h0))) goto fail;
        w0 = w; h0 = h; fsz = (size_t)w * h * 3;
        uint8_t *nb = realloc(buf, fsz * (n + 1));
        if (!nb) goto fail;
        buf = nb;
        if (fread(buf + fsz * n, 1, fsz, f) != fsz) goto fail;
        n++;
    }
    fclose(f);
    if (!n) return E_FAIL;
    free(pix); pix = buf; nframes = n; cur = 0; W = w0; H = h0;
    memset(out, 0, sizeof *out);
    out->Width = out->ActWidth = W; out->Height = out->ActHeight = H;
    out->Duration = (uint64_t)n * FRAME_100NS;
    out->PARn = out->PARd = 1; out->FPSn = FPS; out->FPSd = 1;
    return S_OK;
fail: /* the video open before stays open */
    fclose(f); free(buf);
    return E_FAIL;
}

API int MF3DGetFrameAtPosition(uint64_t *toPosition, uint64_t *actPosition, void **pSurface)
{
    uint64_t fr;
    if (pSurface) *pSurface = NULL;
    if (!toPosition || !nframes) return E_FAIL;
    fr = *toPosition / FRAME_100NS;
    cur = fr >= (uint64_t)nframes ? nframes - 1 : (int)fr;
    if (actPosition) *actPosition = (uint64_t)cur * FRAME_100NS;
    return S_OK;
}

API int MF3DGetBackBufferNoRef(void **pSurface)
{
    if (pSurface) *pSurface = NULL;
    return S_OK;
}

/* Averages one field's rectangle (clipped) in frame fr into rgb[3]; grey != 0 gives luminance. */
static void average(int fr, const fieldINFO *fi, int grey, uint8_t *rgb)
{
    uint64_t x0 = fi->X, y0 = fi->Y, x1 = x0 + fi->Width, y1 = y0 + fi->Height, x, y, cnt;
    double s[3] = {0, 0, 0};
    const uint8_t *p;
    if (x1 > W) x1 = W;
    if (y1 > H) y1 = H;
    if (x0 >= x1 || y0 >= y1) { rgb[0] = rgb[1] = rgb[2] = 0; return; }
    for (y = y0; y < y1; y++)
        for (x = x0, p = pix + (((size_t)fr * H + y) * W + x) * 3; x < x1; x++, p += 3)
            s[0] += p[0], s[1] += p[1], s[2] += p[2];
    cnt = (x1 - x0) * (y1 - y0);
    for (x = 0; x < 3; x++) s[x] /= (double)cnt;
    if (grey) rgb[0] = rgb[1] = rgb[2] = (uint8_t)(0.299 * s[0] + 0.587 * s[1] + 0.114 * s[2] + 0.5);
    else for (x = 0; x < 3; x++) rgb[x] = (uint8_t)(s[x] + 0.5);
}

/* rgb != 0: colour averages; rgb == 0: grey (luminance in R, G and B). */
API int MF3DGetDataCurSample(fieldINFO *fields, int size, int rgb)
{
    int i;
    if (!nframes) return E_FAIL;
    if (size > 0 && !fields) return E_INVALIDARG;
    for (i = 0; i < size; i++) average(cur, &fields[i], !rgb, &fields[i].R);
    return S_OK;
}

/* Samples FrameCount times at FPS per second (FPS <= 0: the video's own 25), sample k at
 * k/FPS s (nearest earlier frame). VidData[((k * FieldCount) + f) * 3 + 0..2] = R,G,B.
 * NOTE: rgb0 != 0 means GREY (C# Mode_0_RGB_1_Gray), the opposite of
 * MF3DGetDataCurSample's rgb. Returns S_FALSE (1) when cancelled. */
API int MF3DGetDataFromVideo(Negotiator *n, fieldINFO *fields, uint8_t *VidData, int FieldCount,
                             int FrameCount, int fps, int rgb0)
{
    int k, f, fr, pc, last = -1;
    if (!nframes) return E_FAIL;
    if (FieldCount < 0 || FrameCount < 0 || ((FieldCount && FrameCount) && (!fields || !VidData)))
        return E_INVALIDARG;
    if (fps <= 0) fps = FPS;
    for (k = 0; k < FrameCount; k++) {
        if (n && n->cancellationPending && n->cancellationPending()) return S_FALSE;
        fr = (int)((int64_t)k * FPS / fps);
        if (fr >= nframes) fr = nframes - 1;
        for (f = 0; f < FieldCount; f++)
            average(fr, &fields[f], rgb0, VidData + ((size_t)k * FieldCount + f) * 3);
        pc = (int)((int64_t)(k + 1) * 100 / FrameCount);
        if (pc != last && pc < 100 && n && n->reportProgress) n->reportProgress(last = pc, "");
    }
    if (n && n->reportProgress) n->reportProgress(100, "");
    return S_OK;
}
