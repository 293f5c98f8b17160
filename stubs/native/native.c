/*
 * Stand-in for native.dll, the screen encoder/decoder of remote desktop that
 * PriviTro/src/CallModuleNative/callmodule.cs calls (rc_*). No package serves it, so this
 * plain library has the same 13 exports and does the same work without a screen or a window:
 *
 * - Encoder "rle": screen 0 is a 640x480 picture drawn here (it changes with each frame);
 *   rc_BeginEncode picks a region of it, rc_EncodeFrame returns the region as one frame in an
 *   internal buffer: a header ("RCF1", width, height, frame number, checksum of the pixels,
 *   payload size) and the pixels run-length encoded (count, blue, green, red).
 * - Decoder "rle": rc_DecodeFrame unpacks a frame into the decoder's picture and checks its size
 *   and checksum; 0 is success. The viewer has no window: rc_Pump always gives RCMSG_NONE.
 * - Encoder values: rc_Encoder_SetValue keeps any key; rc_Encoder_GetValue gives it back in
 *   malloc'd memory, which the caller frees; 1 for a key never set.
 *
 * Built by PriviTro/PriviTro.csproj with gcc as libnative.so; PriviTro.exe.config maps
 * native.dll to it.
 */
#include <stdlib.h>
#include <string.h>
#include <stdio.h>
#include <stdint.h>

#define RC_EXPORT __attribute__((visibility("default")))

#define SCREEN_W 640
#define SCREEN_H 480
#define HEADER_SIZE 24
#define MAX_VALUES 32

enum { OBJ_CONTEXT = 1, OBJ_ENCODER, OBJ_DECODER };

typedef struct {
	int type;
	int refs;
} object;

typedef struct {
	object obj;
} context;

typedef struct {
	object obj;
	int begun, x, y, w, h;
	uint32_t frame;
	unsigned char *pixels;	/* w*h*3, the region of the current frame */
	unsigned char *out;	/* the last encoded frame */
	int outSize;
	char *keys[MAX_VALUES];
	char *values[MAX_VALUES];
} encoder;

typedef struct {
	object obj;
	int begun, x, y, w, h, videoW, videoH;
	char title[256];
	unsigned char *pixels;	/* videoW*videoH*3 */
	uint32_t lastFrame;
} decoder;

static context theContext = { { OBJ_CONTEXT, 1 } };

static void put32(unsigned char *p, uint32_t v)
{
	p[0] = v & 255; p[1] = (v >> 8) & 255; p[2] = (v >> 16) & 255; p[3] = v >> 24;
}

static uint32_t get32(const unsigned char *p)
{
	return p[0] | (p[1] << 8) | (p[2] << 16) | ((uint32_t)p[3] << 24);
}

static uint32_t checksum(const unsigned char *p, int n)
{
	uint32_t a = 1, b = 0;
	int i;
	for (i = 0; i < n; i++) {
		a = (a + p[i]) % 65521;
		b = (b + a) % 65521;
	}
	return (b << 16) | a;
}

RC_EXPORT void *rc_CreateContext(void)
{
	return &theContext;
}

RC_EXPORT void rc_AddRef(void *p)
{
	if (p)
		((object *)p)->refs++;
}

RC_EXPORT void rc_Release(void *p)
{
	object *o = p;
	int i;
	if (!o || --o->refs > 0 || o->type == OBJ_CONTEXT)
		return;
	if (o->type == OBJ_ENCODER) {
		encoder *e = p;
		free(e->pixels);
		free(e->out);
		for (i = 0; i < MAX_VALUES; i++) {
			free(e->keys[i]);
			free(e->values[i]);
		}
	} else if (o->type == OBJ_DECODER)
		free(((decoder *)p)->pixels);
	o->type = 0;
	free(p);
}

RC_EXPORT void *rc_CreateEncoder(void *ctx, const char *id)
{
	encoder *e;
	if (ctx != &theContext || !id || strcmp(id, "rle") != 0)
		return NULL;
	e = calloc(1, sizeof(encoder));
	e->obj.type = OBJ_ENCODER;
	e->obj.refs = 1;
	return e;
}

RC_EXPORT int rc_BeginEncode(void *p, int *screen, int *x, int *y, int *w, int *h)
{
	encoder *e = p;
	if (!e || e->obj.type != OBJ_ENCODER || *screen != 0)
		return -1;
	if (*x < 0 || *x >= SCREEN_W) *x = 0;
	if (*y < 0 || *y >= SCREEN_H) *y = 0;
	if (*w <= 0 || *x + *w > SCREEN_W) *w = SCREEN_W - *x;
	if (*h <= 0 || *y + *h > SCREEN_H) *h = SCREEN_H - *y;
	e->x = *x; e->y = *y; e->w = *w; e->h = *h;
	free(e->pixels);
	free(e->out);
	e->pixels = malloc((size_t)e->w * e->h * 3);
	/* worst case: one run per pixel */
	e->out = malloc(HEADER_SIZE + (size_t)e->w * e->h * 4);
	e->begun = 1;
	return 0;
}

/* The picture of screen 0: bands that move with the frame number. */
static void draw(encoder *e)
{
	int i, j;
	for (j = 0; j < e->h; j++) {
		for (i = 0; i < e->w; i++) {
			int sx = e->x + i, sy = e->y + j;
			unsigned char *px = e->pixels + ((size_t)j * e->w + i) * 3;
			px[0] = (unsigned char)(((sx + e->frame * 8) / 32) * 40);
			px[1] = (unsigned char)((sy / 48) * 25);
			px[2] = (unsigned char)((sx / 64 + sy / 64 + e->frame) % 2 ? 200 : 30);
		}
	}
}

RC_EXPORT int rc_EncodeFrame(void *p, void **data, int *offset, int *len)
{
	encoder *e = p;
	int n, i, size;
	unsigned char *o;
	if (!e || e->obj.type != OBJ_ENCODER || !e->begun)
		return -1;
	draw(e);
	n = e->w * e->h;
	o = e->out + HEADER_SIZE;
	for (i = 0; i < n;) {
		const unsigned char *px = e->pixels + (size_t)i * 3;
		int run = 1;
		while (run < 255 && i + run < n && memcmp(px, px + run * 3, 3) == 0)
			run++;
		*o++ = (unsigned char)run;
		*o++ = px[0]; *o++ = px[1]; *o++ = px[2];
		i += run;
	}
	size = (int)(o - e->out);
	memcpy(e->out, "RCF1", 4);
	put32(e->out + 4, e->w);
	put32(e->out + 8, e->h);
	put32(e->out + 12, e->frame);
	put32(e->out + 16, checksum(e->pixels, n * 3));
	put32(e->out + 20, size - HEADER_SIZE);
	e->frame++;
	e->outSize = size;
	*data = e->out;
	*offset = 0;
	*len = size;
	return 0;
}

RC_EXPORT void *rc_CreateDecoder(void *ctx, const char *id)
{
	decoder *d;
	if (ctx != &theContext || !id || strcmp(id, "rle") != 0)
		return NULL;
	d = calloc(1, sizeof(decoder));
	d->obj.type = OBJ_DECODER;
	d->obj.refs = 1;
	return d;
}

RC_EXPORT int rc_BeginDecode(void *p, int *x, int *y, int *w, int *h, const char *title, int videoW, int videoH)
{
	decoder *d = p;
	if (!d || d->obj.type != OBJ_DECODER || videoW <= 0 || videoH <= 0)
		return -1;
	if (*w <= 0) *w = videoW;
	if (*h <= 0) *h = videoH;
	d->x = *x; d->y = *y; d->w = *w; d->h = *h;
	d->videoW = videoW;
	d->videoH = videoH;
	snprintf(d->title, sizeof(d->title), "%s", title ? title : "");
	free(d->pixels);
	d->pixels = calloc((size_t)videoW * videoH, 3);
	d->begun = 1;
	return 0;
}

RC_EXPORT int rc_SetWindowTitle(void *p, const char *title)
{
	decoder *d = p;
	if (!d || d->obj.type != OBJ_DECODER)
		return -1;
	snprintf(d->title, sizeof(d->title), "%s", title ? title : "");
	return 0;
}

RC_EXPORT int rc_DecodeFrame(void *p, const unsigned char *data, int offset, int len)
{
	decoder *d = p;
	uint32_t w, h, payload;
	size_t n, i = 0;
	const unsigned char *in, *end;
	if (!d || d->obj.type != OBJ_DECODER || !d->begun || !data || len < HEADER_SIZE)
		return -1;
	data += offset;
	if (memcmp(data, "RCF1", 4) != 0)
		return -2;
	w = get32(data + 4);
	h = get32(data + 8);
	payload = get32(data + 20);
	if (w != (uint32_t)d->videoW || h != (uint32_t)d->videoH || payload != (uint32_t)(len - HEADER_SIZE))
		return -3;
	n = (size_t)w * h;
	in = data + HEADER_SIZE;
	end = in + payload;
	while (in + 4 <= end && i < n) {
		int run = in[0];
		while (run-- > 0 && i < n) {
			memcpy(d->pixels + i * 3, in + 1, 3);
			i++;
		}
		in += 4;
	}
	if (i != n || in != end)
		return -4;
	if (checksum(d->pixels, (int)(n * 3)) != get32(data + 16))
		return -5;
	d->lastFrame = get32(data + 12);
	return 0;
}

RC_EXPORT int rc_Pump(void *p, unsigned *msg, unsigned *p1, unsigned *p2, unsigned *p3, unsigned *p4)
{
	decoder *d = p;
	if (!d || d->obj.type != OBJ_DECODER)
		return -1;
	*msg = 0;	/* RCMSG_NONE: no window, so no input */
	*p1 = *p2 = *p3 = *p4 = 0;
	return 0;
}

static char *copy(const char *s)
{
	char *r = malloc(strlen(s) + 1);
	strcpy(r, s);
	return r;
}

RC_EXPORT int rc_Encoder_GetValue(void *p, const char *key, char **value)
{
	encoder *e = p;
	int i;
	if (!e || e->obj.type != OBJ_ENCODER || !key)
		return -1;
	for (i = 0; i < MAX_VALUES; i++) {
		if (e->keys[i] && strcmp(e->keys[i], key) == 0) {
			*value = copy(e->values[i]);
			return 0;
		}
	}
	return 1;
}

RC_EXPORT int rc_Encoder_SetValue(void *p, const char *key, const char *value)
{
	encoder *e = p;
	int i, free_slot = -1;
	if (!e || e->obj.type != OBJ_ENCODER || !key || !value)
		return -1;
	for (i = 0; i < MAX_VALUES; i++) {
		if (e->keys[i] && strcmp(e->keys[i], key) == 0) {
			free(e->values[i]);
			e->values[i] = copy(value);
			return 0;
		}
		if (!e->keys[i] && free_slot == -1)
			free_slot = i;
	}
	if (free_slot == -1)
		return 1;
	e->keys[free_slot] = copy(key);
	e->values[free_slot] = copy(value);
	return 0;
}
