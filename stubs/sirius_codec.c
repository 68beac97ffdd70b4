/* Stand-in for the original Sirius NT 5.02 Motion Pixels codec (a 32-bit Video for Windows driver that
   cannot be had here): a shared library exporting the same DriverProc. Its "bitstream" is the decoded
   frame itself, bottom-up RGB555, so ICM_DECOMPRESS copies the chunk into the output. */
#include <stdint.h>
#include <string.h>

typedef struct { uint32_t size; int32_t width, height; uint16_t planes, bits; uint32_t compression, image_size;
                 int32_t xppm, yppm; uint32_t used, important; } BITMAPINFOHEADER;
typedef struct { uint32_t flags; BITMAPINFOHEADER *input_format; void *input; BITMAPINFOHEADER *output_format;
                 void *output; uint32_t ckid; } ICDECOMPRESS;

enum { DRV_LOAD = 1, DRV_ENABLE, DRV_OPEN, DRV_CLOSE, DRV_DISABLE, DRV_FREE,
       ICM_DECOMPRESS_BEGIN = 0x400C, ICM_DECOMPRESS, ICM_DECOMPRESS_END };

long DriverProc(uintptr_t id, void *driver, unsigned message, intptr_t p1, intptr_t p2) {
    (void)id; (void)driver; (void)p2;
    switch (message) {
    case DRV_LOAD: case DRV_ENABLE: case DRV_DISABLE: case DRV_FREE: case DRV_CLOSE: return 1;
    case DRV_OPEN: return 0x5353;
    case ICM_DECOMPRESS_BEGIN: {
        BITMAPINFOHEADER *in = (BITMAPINFOHEADER *)p1, *out = (BITMAPINFOHEADER *)p2;
        return out->bits == 16 && out->compression == 0 && out->width == in->width && out->height == in->height ? 0 : -2;
    }
    case ICM_DECOMPRESS: {
        ICDECOMPRESS *d = (ICDECOMPRESS *)p1;
        uint32_t size = (uint32_t)((d->output_format->width * 2 + 3) & ~3) * (uint32_t)d->output_format->height;
        memcpy(d->output, d->input, d->input_format->image_size < size ? d->input_format->image_size : size);
        return 0;
    }
    case ICM_DECOMPRESS_END: return 0;
    default: return -1;
    }
}
