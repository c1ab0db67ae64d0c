/*
 * Stand-in for the phone's imaging library, reached through COM: CoCreateInstance makes the
 * imaging factory that the program asks for by CLSID. Its images are decoded, measured and
 * drawn for real by libgdiplus. Device paths (\folder\file.jpg\) are mapped to this machine's.
 * The vtables follow the Microsoft.Drawing stand-in's IImagingFactory and IImage.
 */
#include <stdint.h>
#include <stdlib.h>
#include <string.h>

typedef int32_t HRESULT;
typedef struct { uint32_t d1; uint16_t d2, d3; uint8_t d4[8]; } GUID;
typedef struct { int32_t x, y, width, height; } RECTANGLE;
typedef struct { uint32_t Width, Height, TileWidth; } IMAGEINFO;

/* libgdiplus */
typedef struct { uint32_t version; void *callback; int suppressThread, suppressCodecs; } GdiplusStartupInput;
int GdiplusStartup(uintptr_t *token, const GdiplusStartupInput *input, void *output);
int GdipLoadImageFromFile(const uint16_t *file, void **image);
int GdipGetImageWidth(void *image, uint32_t *width);
int GdipGetImageHeight(void *image, uint32_t *height);
int GdipGetImageThumbnail(void *image, uint32_t w, uint32_t h, void **thumb, void *callback, void *data);
int GdipDisposeImage(void *image);
int GdipReleaseDC(void *graphics, void *hdc);
int GdipDrawImageRectI(void *graphics, void *image, int x, int y, int w, int h);

#define S_OK 0
#define E_NOINTERFACE ((HRESULT)0x80004002)
#define E_FAIL ((HRESULT)0x80004005)
#define REGDB_E_CLASSNOTREG ((HRESULT)0x80040154)

static const GUID CLSID_ImagingFactory = { 0x327ABDA8, 0x072B, 0x11D3, { 0x9D, 0x7B, 0x00, 0x00, 0xF8, 0x1E, 0xF3, 0x2E } };
static const GUID IID_IUnknown = { 0, 0, 0, { 0xC0, 0, 0, 0, 0, 0, 0, 0x46 } };
static const GUID IID_IImagingFactory = { 0xe052f29a, 0x85e9, 0x417b, { 0x85, 0x53, 0x2e, 0x4d, 0x2d, 0xb3, 0x49, 0x30 } };
static const GUID IID_IImage = { 0xb8a4f940, 0x65cd, 0x4998, { 0x8e, 0x3e, 0x19, 0x42, 0xf7, 0x09, 0xac, 0x05 } };

typedef struct Object Object;
typedef struct {
	HRESULT (*QueryInterface)(Object *self, const GUID *iid, void **out);
	uint32_t (*AddRef)(Object *self);
	uint32_t (*Release)(Object *self);
	void *methods[3];
} Vtbl;
struct Object {
	const Vtbl *vtbl;
	const GUID *iid;
	int refs;
	void *image; /* GpImage, for an IImage */
};

static HRESULT QueryInterface(Object *self, const GUID *iid, void **out)
{
	if (memcmp(iid, &IID_IUnknown, sizeof(GUID)) != 0 && memcmp(iid, self->iid, sizeof(GUID)) != 0) {
		*out = NULL;
		return E_NOINTERFACE;
	}
	self->refs++;
	*out = self;
	return S_OK;
}

static uint32_t AddRef(Object *self)
{
	return ++self->refs;
}

static uint32_t Release(Object *self)
{
	int refs = --self->refs;
	if (refs == 0) {
		if (self->image != NULL) GdipDisposeImage(self->image);
		free(self);
	}
	return refs;
}

static Object *newObject(const Vtbl *vtbl, const GUID *iid, void *image)
{
	Object *o = calloc(1, sizeof(Object));
	o->vtbl = vtbl;
	o->iid = iid;
	o->refs = 1;
	o->image = image;
	return o;
}

/* IImage */
static HRESULT GetImageInfo(Object *self, IMAGEINFO *info)
{
	GdipGetImageWidth(self->image, &info->Width);
	GdipGetImageHeight(self->image, &info->Height);
	info->TileWidth = info->Width;
	return S_OK;
}

static const Vtbl imageVtbl;

/* A thumbnail of at most 120 pixels a side (or the size asked for), keeping the image's ratio */
static HRESULT GetThumbnail(Object *self, uint32_t w, uint32_t h, Object **thumb)
{
	uint32_t iw, ih;
	void *image;
	GdipGetImageWidth(self->image, &iw);
	GdipGetImageHeight(self->image, &ih);
	if (w == 0 || h == 0) {
		w = h = 120;
		if (iw > ih) h = ih * 120 / iw; else w = iw * 120 / ih;
		if (w == 0) w = 1;
		if (h == 0) h = 1;
	}
	if (GdipGetImageThumbnail(self->image, w, h, &image, NULL, NULL) != 0) return E_FAIL;
	*thumb = newObject(&imageVtbl, &IID_IImage, image);
	return S_OK;
}

/* hdc is a System.Drawing Graphics that GetHdc marked busy: release it, then draw into it */
static HRESULT Draw(Object *self, void *hdc, const RECTANGLE *dst, const RECTANGLE *src)
{
	GdipReleaseDC(hdc, hdc);
	return GdipDrawImageRectI(hdc, self->image, dst->x, dst->y, dst->width, dst->height) == 0 ? S_OK : E_FAIL;
}

static const Vtbl imageVtbl = { QueryInterface, AddRef, Release, { GetImageInfo, GetThumbnail, Draw } };

/* IImagingFactory */
static HRESULT CreateImageFromFile(Object *self, const uint16_t *file, Object **image)
{
	static uintptr_t token;
	GdiplusStartupInput input = { 1, NULL, 0, 0 };
	uint16_t path[4096];
	size_t n;
	void *gpImage;
	for (n = 0; file[n] != 0 && n < 4095; n++) path[n] = file[n] == '\\' ? '/' : file[n];
	while (n > 1 && path[n - 1] == '/') n--;
	path[n] = 0;
	if (token == 0) GdiplusStartup(&token, &input, NULL);
	if (GdipLoadImageFromFile(path, &gpImage) != 0) return E_FAIL;
	*image = newObject(&imageVtbl, &IID_IImage, gpImage);
	return S_OK;
}

static const Vtbl factoryVtbl = { QueryInterface, AddRef, Release, { CreateImageFromFile } };

HRESULT CoCreateInstance(const GUID *clsid, void *outer, uint32_t context, const GUID *iid, void **out)
{
	HRESULT hr;
	Object *factory;
	*out = NULL;
	if (memcmp(clsid, &CLSID_ImagingFactory, sizeof(GUID)) != 0) return REGDB_E_CLASSNOTREG;
	factory = newObject(&factoryVtbl, &IID_IImagingFactory, NULL);
	hr = QueryInterface(factory, iid, out);
	Release(factory);
	return hr;
}
