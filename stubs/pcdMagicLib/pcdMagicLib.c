/*
 * Replacement for the native Photo CD decoder pcdMagicLib.dll, which is not available here.
 * It exports the functions that pcdProcessor calls through pcdDecodeWrap, with the signatures
 * of its DllImports, and hands the decoding to ImageMagick's MagickWand, whose PCD reader
 * decodes Base/16 up to 16Base. 64Base needs the IPE data, which this replacement can't
 * decode: it gives 16Base instead and says so in the error text. The metadata items are read
 * from the file's Image Pack Information header.
 * setInterpolation_dll and setColorSpace_dll keep their values but change nothing here, since
 * ImageMagick's PCD reader has no such choices.
 */
#include <stdbool.h>
#include <stdint.h>
#include <stdio.h>
#include <stdlib.h>
#include <string.h>
#include <time.h>
#include <wand/MagickWand.h>

#define IPI 0x800          /* Image Pack Information header */
#define ATTRIBUTES 0xE02   /* image attributes byte: bits 0-1 rotation, 2-3 highest resolution */
#define TEXT_SIZE 256      /* the caller's buffers hold 256 characters */

typedef struct
{
    MagickWand *wand;
    unsigned char header[0x1800];
    int interpolation;
    int colorSpace;
    char error[TEXT_SIZE];
} pcdDecoder;

static const char *sizeNames[] = { "Base/16", "Base/4", "Base", "4Base", "16Base", "64Base" };

static const char *media[] = {
    "color negative", "color reversal", "color hard copy", "thermal hard copy",
    "black and white negative", "black and white reversal", "black and white hard copy",
    "internegative", "synthetic image"
};

static const struct { unsigned int term; const char *name; } films[] = {
    { 312, "KODAK UNIVERSAL E6" },
    { 333, "KODAK UNIVERSAL K14" },
    { 447, "KODAK UNIVERSAL K14 auto-balance" },
    { 523, "KODAK 4050 E6 auto-balance" },
    { 525, "KODAK 4050 K14" },
    { 526, "KODAK 4050 K14 auto-balance" }
};

static const char *descriptions[] = {
    "Specification version", "Authoring software release", "Scanning time",
    "Modification time", "Image medium", "Product type", "Scanner vendor", "Scanner product",
    "Scanner firmware revision", "Scanner firmware date", "Scanner serial number",
    "Scanner pixel size", "Imaging workstation manufacturer", "Photofinisher",
    "Scene balance revision", "Scene balance command", "Film", "Copyright status",
    "Copyright file", "Highest resolution in the file"
};

/* Index into sizeNames of the largest image that the file holds. */
static unsigned int heldSize(const pcdDecoder *d)
{
    unsigned int bits = (d->header[ATTRIBUTES] >> 2) & 3;
    return bits == 0 ? 2 : bits == 1 ? 3 : 4;
}

static unsigned int number(const pcdDecoder *d, int offset, int length)
{
    unsigned int value = 0;
    for (int i = 0; i < length; ++i)
        value = (value << 8) | d->header[IPI + offset + i];
    return value;
}

static void text(const pcdDecoder *d, int offset, int length, char *out)
{
    const unsigned char *p = d->header + IPI + offset;
    int start = 0, end = 0;
    while (end < length && p[end] != 0)
        ++end;
    while (end > 0 && p[end - 1] == ' ')
        --end;
    while (start < end && p[start] == ' ')
        ++start;
    memcpy(out, p + start, end - start);
    out[end - start] = 0;
}

static void timeText(unsigned int seconds, char *out)
{
    time_t t = (time_t)seconds;
    struct tm tm;
    gmtime_r(&t, &tm);
    strftime(out, TEXT_SIZE, "%Y-%m-%d %H:%M:%S UTC", &tm);
}

/* Paths arrive as UTF-16. */
static void utf16ToUtf8(const uint16_t *in, char *out, size_t size)
{
    size_t n = 0;
    for (; *in != 0; ++in)
    {
        uint32_t c = *in;
        if (c >= 0xD800 && c < 0xDC00 && in[1] >= 0xDC00 && in[1] < 0xE000)
        {
            c = 0x10000 + ((c - 0xD800) << 10) + (in[1] - 0xDC00);
            ++in;
        }
        if (n + 5 > size)
            break;
        if (c < 0x80)
            out[n++] = (char)c;
        else if (c < 0x800)
        {
            out[n++] = (char)(0xC0 | (c >> 6));
            out[n++] = (char)(0x80 | (c & 0x3F));
        }
        else if (c < 0x10000)
        {
            out[n++] = (char)(0xE0 | (c >> 12));
            out[n++] = (char)(0x80 | ((c >> 6) & 0x3F));
            out[n++] = (char)(0x80 | (c & 0x3F));
        }
        else
        {
            out[n++] = (char)(0xF0 | (c >> 18));
            out[n++] = (char)(0x80 | ((c >> 12) & 0x3F));
            out[n++] = (char)(0x80 | ((c >> 6) & 0x3F));
            out[n++] = (char)(0x80 | (c & 0x3F));
        }
    }
    out[n] = 0;
}

void *pcdDecode_Create(void)
{
    if (IsMagickWandInstantiated() == MagickFalse)
        MagickWandGenesis();
    return calloc(1, sizeof(pcdDecoder));
}

void pcdDecode_Delete(void *theDecoder)
{
    pcdDecoder *d = theDecoder;
    if (d->wand != NULL)
        DestroyMagickWand(d->wand);
    free(d);
}

bool parseFile_dll(void *theDecoder, const uint16_t *in_file, const uint16_t *ipe_file, unsigned int sNum)
{
    pcdDecoder *d = theDecoder;
    char path[4100] = "PCD:";
    unsigned int size = sNum, held;

    (void)ipe_file;
    d->error[0] = 0;
    memset(d->header, 0, sizeof(d->header));
    if (d->wand != NULL)
        d->wand = DestroyMagickWand(d->wand);

    utf16ToUtf8(in_file, path + 4, sizeof(path) - 4);
    FILE *f = fopen(path + 4, "rb");
    if (f == NULL)
    {
        snprintf(d->error, TEXT_SIZE, "Cannot open file %s", path + 4);
        return false;
    }
    size_t n = fread(d->header, 1, sizeof(d->header), f);
    fclose(f);
    if (n < sizeof(d->header) || memcmp(d->header + IPI, "PCD_IPI", 7) != 0)
    {
        memset(d->header, 0, sizeof(d->header));
        snprintf(d->error, TEXT_SIZE, "Not a Photo CD image file: %s", path + 4);
        return false;
    }

    held = heldSize(d);
    if (size > held)
    {
        size = held;
        if (sNum == 5 && held == 4)
            snprintf(d->error, TEXT_SIZE, "64Base needs the IPE data, which this decoder can't read: 16Base is given instead");
        else
            snprintf(d->error, TEXT_SIZE, "The file holds no image larger than %s: %s is given instead", sizeNames[held], sizeNames[held]);
    }

    d->wand = NewMagickWand();
    MagickSetSize(d->wand, 192 << size, 128 << size);
    if (MagickReadImage(d->wand, path) == MagickFalse)
    {
        ExceptionType severity;
        char *message = MagickGetException(d->wand, &severity);
        snprintf(d->error, TEXT_SIZE, "Cannot decode %s: %s", path + 4, message);
        MagickRelinquishMemory(message);
        d->wand = DestroyMagickWand(d->wand);
        return false;
    }
    return true;
}

/* The reader leaves the image in Photo CD's YCC; it is turned into sRGB here. */
void postParse_dll(void *theDecoder)
{
    pcdDecoder *d = theDecoder;
    if (d->wand != NULL)
        MagickTransformImageColorspace(d->wand, sRGBColorspace);
}

int getWidth_dll(void *theDecoder)
{
    pcdDecoder *d = theDecoder;
    return d->wand != NULL ? (int)MagickGetImageWidth(d->wand) : 0;
}

int getHeight_dll(void *theDecoder)
{
    pcdDecoder *d = theDecoder;
    return d->wand != NULL ? (int)MagickGetImageHeight(d->wand) : 0;
}

void setInterpolation_dll(void *theDecoder, int value)
{
    ((pcdDecoder *)theDecoder)->interpolation = value;
}

void setColorSpace_dll(void *theDecoder, int value)
{
    ((pcdDecoder *)theDecoder)->colorSpace = value;
}

void copyErrorString_dll(void *theDecoder, char *description)
{
    snprintf(description, TEXT_SIZE, "%s", ((pcdDecoder *)theDecoder)->error);
}

/* Width x height x 3 bytes, row by row. */
void populateUInt8RGBBuffers_dll(void *theDecoder, unsigned char *theData)
{
    pcdDecoder *d = theDecoder;
    if (d->wand != NULL)
        MagickExportImagePixels(d->wand, 0, 0, MagickGetImageWidth(d->wand), MagickGetImageHeight(d->wand), "RGB", CharPixel, theData);
}

void getMetadata_dll(void *theDecoder, int select, char *description, char *value)
{
    pcdDecoder *d = theDecoder;
    bool sba = memcmp(d->header + IPI + 225, "SBA", 3) == 0;
    unsigned int n;

    description[0] = 0;
    value[0] = 0;
    if (select < 0 || select > 19)
        return;
    strcpy(description, descriptions[select]);
    if (select >= 14 && select <= 16 && !sba)
    {
        strcpy(value, "-");
        return;
    }
    switch (select)
    {
    case 0: snprintf(value, TEXT_SIZE, "%u.%u", d->header[IPI + 7], d->header[IPI + 8]); break;
    case 1: snprintf(value, TEXT_SIZE, "%u.%u", d->header[IPI + 9], d->header[IPI + 10]); break;
    case 2: timeText(number(d, 13, 4), value); break;
    case 3: timeText(number(d, 17, 4), value); break;
    case 4:
        n = number(d, 21, 1);
        if (n < sizeof(media) / sizeof(media[0]))
            strcpy(value, media[n]);
        else
            snprintf(value, TEXT_SIZE, "medium %u", n);
        break;
    case 5: text(d, 22, 20, value); break;
    case 6: text(d, 42, 20, value); break;
    case 7: text(d, 62, 16, value); break;
    case 8: text(d, 78, 4, value); break;
    case 9: text(d, 82, 8, value); break;
    case 10: text(d, 90, 20, value); break;
    case 11: snprintf(value, TEXT_SIZE, "%x.%02x micrometres", d->header[IPI + 110], d->header[IPI + 111]); break;
    case 12: text(d, 112, 20, value); break;
    case 13: text(d, 165, 60, value); break;
    case 14: snprintf(value, TEXT_SIZE, "%u.%u", d->header[IPI + 228], d->header[IPI + 229]); break;
    case 15: snprintf(value, TEXT_SIZE, "%u", number(d, 230, 1)); break;
    case 16:
        n = number(d, 325, 2);
        snprintf(value, TEXT_SIZE, "film term %u", n);
        for (size_t i = 0; i < sizeof(films) / sizeof(films[0]); ++i)
            if (films[i].term == n)
                strcpy(value, films[i].name);
        break;
    case 17: strcpy(value, number(d, 331, 1) == 1 ? "restrictions apply" : "not specified"); break;
    case 18: text(d, 332, 12, value); break;
    case 19: strcpy(value, sizeNames[heldSize(d)]); break;
    }
}

unsigned int digitisationTime_dll(void *theDecoder)
{
    return number(theDecoder, 13, 4);
}
