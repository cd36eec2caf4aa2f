/* Stand-in for Windows Media Foundation (mfplat.dll, mfreadwrite.dll), so that AudioBands runs off
   Windows: the tests build it as libmfplat.so and libmfreadwrite.so. It holds only the calls and
   vtable slots AudioBands uses, and its source reader reads RIFF/WAVE files of 16-bit PCM alone. */
#include <stdint.h>
#include <stdio.h>
#include <stdlib.h>
#include <string.h>

typedef int32_t HRESULT;
typedef struct { uint32_t a; uint16_t b, c; uint8_t d[8]; } GUID;
typedef HRESULT (*Slot)();
#define E_NOTIMPL ((HRESULT)0x80004001)
#define E_INVALIDARG ((HRESULT)0x80070057)
#define FILE_NOT_FOUND ((HRESULT)0x80070002)
#define INVALID_TYPE ((HRESULT)0xC00D36B4)
#define UNSUPPORTED_FILE ((HRESULT)0xC00D36C4)
#define NOT_FOUND ((HRESULT)0xC00D36E6)

static const GUID MAJOR = {0x48eba18e, 0xf8c9, 0x4687, {0xbf, 0x11, 0x0a, 0x74, 0xc9, 0xf9, 0x6a, 0x8f}};
static const GUID SUBTYPE = {0xf7e34c9a, 0x42e8, 0x4714, {0xb7, 0x4b, 0xcb, 0x29, 0xd7, 0x2c, 0x35, 0xe5}};
static const GUID AUDIO = {0x73647561, 0x0000, 0x0010, {0x80, 0x00, 0x00, 0xaa, 0x00, 0x38, 0x9b, 0x71}};
static const GUID PCM = {0x00000001, 0x0000, 0x0010, {0x80, 0x00, 0x00, 0xaa, 0x00, 0x38, 0x9b, 0x71}};
static const GUID BITS = {0xf2deb57f, 0x40fa, 0x4764, {0xaa, 0x33, 0xed, 0x4f, 0x2d, 0x1f, 0xf6, 0x69}};
static const GUID RATE = {0x5faeeae7, 0x0290, 0x4c31, {0x9e, 0x8a, 0xc5, 0x34, 0xf6, 0x8d, 0x9d, 0xba}};
static const GUID CHANNELS = {0x37e48bf5, 0x645e, 0x4c5b, {0x89, 0xde, 0xad, 0xa9, 0xe2, 0x9b, 0x69, 0x6a}};

/* Every object starts with its vtable and a reference count; Release (slot 2) frees it at zero. */
typedef struct Object { Slot *vtable; int refs; void (*free)(struct Object *); } Object;
static HRESULT NotImplemented(void) { return E_NOTIMPL; }
static uint32_t Release(Object *o) {
    int left = --o->refs;
    if (left == 0) { o->free(o); free(o); }
    return left;
}
static void *Create(size_t size, Slot *vtable, void (*release)(Object *)) {
    Object *o = calloc(1, size);
    o->vtable = vtable; o->refs = 1; o->free = release;
    return o;
}
/* Slots that AudioBands doesn't call answer E_NOTIMPL. */
#define SLOTS(n) [0 ... n - 1] = (Slot)NotImplemented, [2] = (Slot)Release
static void Nothing(Object *o) { (void)o; }

/* Media type: a few attributes, each a UINT32 or a GUID under a GUID key. */
typedef struct { Object base; int count; struct { GUID key; uint32_t number; GUID guid; } items[8]; } MediaType;
static int Find(MediaType *t, const GUID *key, int add) {
    for (int i = 0; i < t->count; i++) if (!memcmp(&t->items[i].key, key, sizeof(GUID))) return i;
    if (!add || t->count == 8) return -1;
    t->items[t->count].key = *key;
    return t->count++;
}
static HRESULT GetUINT32(MediaType *t, const GUID *key, uint32_t *value) {
    int i = Find(t, key, 0);
    if (i < 0) return NOT_FOUND;
    *value = t->items[i].number;
    return 0;
}
static HRESULT SetUINT32(MediaType *t, const GUID *key, uint32_t value) {
    int i = Find(t, key, 1);
    if (i < 0) return E_INVALIDARG;
    t->items[i].number = value;
    return 0;
}
static HRESULT SetGUID(MediaType *t, const GUID *key, const GUID *value) {
    int i = Find(t, key, 1);
    if (i < 0) return E_INVALIDARG;
    t->items[i].guid = *value;
    return 0;
}
static Slot typeSlots[] = { SLOTS(25), [7] = (Slot)GetUINT32, [21] = (Slot)SetUINT32, [24] = (Slot)SetGUID };
HRESULT MFCreateMediaType(MediaType **type) {
    *type = Create(sizeof(MediaType), typeSlots, Nothing);
    return 0;
}

/* Buffer and sample: one buffer of decoded PCM bytes, held by one sample. */
typedef struct { Object base; uint32_t length; uint8_t *data; } Buffer;
typedef struct { Object base; Buffer *buffer; } Sample;
static HRESULT Lock(Buffer *b, uint8_t **data, uint32_t *max, uint32_t *length) { *data = b->data; *max = *length = b->length; return 0; }
static HRESULT Unlock(Buffer *b) { (void)b; return 0; }
static HRESULT ConvertToContiguousBuffer(Sample *s, Buffer **buffer) { s->buffer->base.refs++; *buffer = s->buffer; return 0; }
static void FreeBuffer(Object *o) { free(((Buffer *)o)->data); }
static void FreeSample(Object *o) { Release(&((Sample *)o)->buffer->base); }
static Slot bufferSlots[] = { SLOTS(5), [3] = (Slot)Lock, [4] = (Slot)Unlock };
static Slot sampleSlots[] = { SLOTS(42), [41] = (Slot)ConvertToContiguousBuffer };

/* Source reader over the data chunk of a WAVE file; position counts frames. */
typedef struct { Object base; FILE *file; long start; uint32_t rate, channels, frames, position; } Reader;
static HRESULT GetCurrentMediaType(Reader *r, uint32_t stream, MediaType **type) {
    (void)stream;
    MFCreateMediaType(type);
    SetGUID(*type, &MAJOR, &AUDIO); SetGUID(*type, &SUBTYPE, &PCM);
    SetUINT32(*type, &RATE, r->rate); SetUINT32(*type, &CHANNELS, r->channels); SetUINT32(*type, &BITS, 16);
    return 0;
}
/* The file is already 16-bit PCM, so that is the one output type it can give. */
static HRESULT SetCurrentMediaType(Reader *r, uint32_t stream, void *reserved, MediaType *type) {
    (void)r; (void)stream; (void)reserved;
    int i = Find(type, &SUBTYPE, 0);
    uint32_t bits = 16;
    GetUINT32(type, &BITS, &bits);
    return i >= 0 && !memcmp(&type->items[i].guid, &PCM, sizeof(GUID)) && bits == 16 ? 0 : INVALID_TYPE;
}
/* The position is a PROPVARIANT of type 20 (64-bit integer) in 100 ns units. */
static HRESULT SetCurrentPosition(Reader *r, const GUID *format, const uint8_t *position) {
    (void)format;
    if (*(const uint16_t *)position != 20) return E_INVALIDARG;
    int64_t frame = *(const int64_t *)(position + 8) * r->rate / 10000000;
    r->position = frame < 0 ? 0 : frame > r->frames ? r->frames : (uint32_t)frame;
    return 0;
}
/* Hands out about 0.1 s a call with its time in 100 ns units; flag 2 marks the end of the stream. */
static HRESULT ReadSample(Reader *r, uint32_t stream, uint32_t control, uint32_t *actual, uint32_t *flags, int64_t *stamp, Sample **sample) {
    (void)stream; (void)control;
    uint32_t count = r->frames - r->position, size = r->channels * 2;
    if (count > r->rate / 10) count = r->rate / 10;
    *actual = 0; *flags = count == 0 ? 2 : 0; *sample = NULL;
    *stamp = (int64_t)r->position * 10000000 / r->rate;
    if (count == 0) return 0;
    Buffer *b = Create(sizeof(Buffer), bufferSlots, FreeBuffer);
    b->length = count * size; b->data = malloc(b->length);
    fseek(r->file, r->start + (long)r->position * size, SEEK_SET);
    if (fread(b->data, size, count, r->file) != count) { Release(&b->base); return UNSUPPORTED_FILE; }
    r->position += count;
    *sample = Create(sizeof(Sample), sampleSlots, FreeSample);
    (*sample)->buffer = b;
    return 0;
}
static void FreeReader(Object *o) { fclose(((Reader *)o)->file); }
static Slot readerSlots[] = { SLOTS(10), [6] = (Slot)GetCurrentMediaType, [7] = (Slot)SetCurrentMediaType, [8] = (Slot)SetCurrentPosition, [9] = (Slot)ReadSample };
static uint32_t Little(const uint8_t *p, int n) { uint32_t v = 0; while (n--) v = v << 8 | p[n]; return v; }

HRESULT MFCreateSourceReaderFromURL(const uint16_t *url, void *attributes, Reader **reader) {
    (void)attributes;
    /* The path comes as UTF-16 and is opened as UTF-8. */
    char path[4096]; size_t n = 0;
    for (; *url && n < sizeof path - 4; url++) {
        uint32_t c = *url;
        if (c >= 0xd800 && c < 0xdc00 && url[1] >= 0xdc00 && url[1] < 0xe000) c = 0x10000 + ((c - 0xd800) << 10) + (*++url - 0xdc00);
        if (c < 0x80) path[n++] = c;
        else if (c < 0x800) path[n++] = 0xc0 | c >> 6, path[n++] = 0x80 | (c & 63);
        else if (c < 0x10000) path[n++] = 0xe0 | c >> 12, path[n++] = 0x80 | (c >> 6 & 63), path[n++] = 0x80 | (c & 63);
        else path[n++] = 0xf0 | c >> 18, path[n++] = 0x80 | (c >> 12 & 63), path[n++] = 0x80 | (c >> 6 & 63), path[n++] = 0x80 | (c & 63);
    }
    path[n] = 0;
    FILE *file = fopen(path, "rb");
    if (!file) return FILE_NOT_FOUND;
    uint8_t head[16];
    uint32_t rate = 0, channels = 0, bits = 0, format = 0;
    if (fread(head, 1, 12, file) != 12 || memcmp(head, "RIFF", 4) || memcmp(head + 8, "WAVE", 4)) { fclose(file); return UNSUPPORTED_FILE; }
    /* Chunks follow one another, each padded to an even size, until the data chunk. */
    while (fread(head, 1, 8, file) == 8) {
        uint32_t length = Little(head + 4, 4);
        if (!memcmp(head, "fmt ", 4) && length >= 16) {
            if (fread(head, 1, 16, file) != 16) break;
            format = Little(head, 2); channels = Little(head + 2, 2); rate = Little(head + 4, 4); bits = Little(head + 14, 2);
            length -= 16;
        } else if (!memcmp(head, "data", 4)) {
            if (format != 1 || bits != 16 || channels == 0 || rate == 0) break;
            Reader *r = Create(sizeof(Reader), readerSlots, FreeReader);
            r->file = file; r->start = ftell(file); r->rate = rate; r->channels = channels;
            fseek(file, 0, SEEK_END);
            long available = ftell(file) - r->start;
            r->frames = (length < available ? length : available) / (channels * 2);
            *reader = r;
            return 0;
        }
        fseek(file, length + (length & 1), SEEK_CUR);
    }
    fclose(file);
    return UNSUPPORTED_FILE;
}
HRESULT MFStartup(uint32_t version, uint32_t flags) { (void)version; (void)flags; return 0; }
HRESULT MFShutdown(void) { return 0; }
