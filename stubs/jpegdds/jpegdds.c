/*
 * Stand-in for the maker's native image libraries "jpegdds" and "imagescaler" (not to be had).
 * Exports exactly the entry points Imagoo's [DllImport]s declare (src/Imagoo:
 * PNG.cs, JpegDecoder.cs, JpegEncoder.cs, GifDecoder.cs, BmpDecoder.cs, TiffDecoder.cs, NativeUtils.cs),
 * with their signatures, and hands the codec work to Debian's libpng, libjpeg-turbo, giflib, libtiff and
 * libsquish (DXT1). BMP decoding and scaling are plain C here.
 * Built by RalveVan.csproj (target BuildJpegDds) as libjpegdds.so and copied as libimagescaler.so too.
 */
#include <stdio.h>
#include <stdlib.h>
#include <string.h>
#include <setjmp.h>
#include <png.h>
#include <jpeglib.h>
#include <gif_lib.h>
#include <tiffio.h>

#define EXPORT __attribute__((visibility("default")))
typedef unsigned char u8;

/* ---------- PNG (libpng simplified API) ---------- */

EXPORT void *sls_png_decode_header(u8 *data, int length, int *w, int *h, int *channels)
{
	png_image *img = calloc(1, sizeof(png_image));
	img->version = PNG_IMAGE_VERSION;
	if (!png_image_begin_read_from_memory(img, data, length)) {
		free(img);
		return NULL;
	}
	if (img->format & PNG_FORMAT_FLAG_ALPHA)
		img->format = PNG_FORMAT_RGBA;
	else if (img->format & PNG_FORMAT_FLAG_COLOR)
		img->format = PNG_FORMAT_RGB;
	else
		img->format = PNG_FORMAT_GRAY;
	*w = img->width;
	*h = img->height;
	*channels = PNG_IMAGE_PIXEL_CHANNELS(img->format);
	return img;
}

EXPORT void sls_png_decode_data(void *handle, void *dest)
{
	png_image_finish_read(handle, NULL, dest, 0, NULL);
}

EXPORT void sls_png_free_buffer(void *handle)
{
	png_image_free(handle);
	free(handle);
}

/* returns 0 on success */
EXPORT int sls_png_encode_data(u8 *raw, int stride, int w, int h, int channels, u8 **outbuf, int *outlen)
{
	png_image img;
	png_alloc_size_t size = 0;
	memset(&img, 0, sizeof img);
	img.version = PNG_IMAGE_VERSION;
	img.width = w;
	img.height = h;
	img.format = channels == 4 ? PNG_FORMAT_RGBA : channels == 3 ? PNG_FORMAT_RGB : PNG_FORMAT_GRAY;
	*outbuf = NULL;
	*outlen = 0;
	if (!png_image_write_to_memory(&img, NULL, &size, 0, raw, stride, NULL))
		return 1;
	*outbuf = malloc(size);
	if (!png_image_write_to_memory(&img, *outbuf, &size, 0, raw, stride, NULL)) {
		free(*outbuf);
		*outbuf = NULL;
		return 1;
	}
	*outlen = (int)size;
	return 0;
}

EXPORT int sls_png_free_encode_data(u8 *data)
{
	free(data);
	return 0;
}

/* ---------- JPEG (libjpeg-turbo) ---------- */

struct jerr {
	struct jpeg_error_mgr mgr;
	jmp_buf jmp;
};

static void jerr_exit(j_common_ptr cinfo)
{
	longjmp(((struct jerr *)cinfo->err)->jmp, 1);
}

static void jerr_quiet(j_common_ptr cinfo, int level)
{
}

struct jdec {
	struct jpeg_decompress_struct cinfo;
	struct jerr err;
};

EXPORT void *read_jpeg(void *data, unsigned int data_length, int desired_width, int desired_height, int *original_width,
	int *original_height, int *actual_width, int *actual_height, int *buffersize, int fast_mode)
{
	struct jdec *d = calloc(1, sizeof(struct jdec));
	d->cinfo.err = jpeg_std_error(&d->err.mgr);
	d->err.mgr.error_exit = jerr_exit;
	d->err.mgr.emit_message = jerr_quiet;
	if (setjmp(d->err.jmp)) {
		jpeg_destroy_decompress(&d->cinfo);
		free(d);
		return NULL;
	}
	jpeg_create_decompress(&d->cinfo);
	jpeg_mem_src(&d->cinfo, data, data_length);
	jpeg_read_header(&d->cinfo, TRUE);
	*original_width = d->cinfo.image_width;
	*original_height = d->cinfo.image_height;
	if (d->cinfo.jpeg_color_space != JCS_GRAYSCALE)
		d->cinfo.out_color_space = JCS_RGB;
	/* DCT down-scaling: the largest 1/n that still gives at least the advisory size */
	d->cinfo.scale_num = 1;
	for (int denom = 8; denom > 1; denom /= 2) {
		if ((d->cinfo.image_width + denom - 1) / denom >= (unsigned)desired_width &&
			(d->cinfo.image_height + denom - 1) / denom >= (unsigned)desired_height) {
			d->cinfo.scale_denom = denom;
			break;
		}
	}
	if (fast_mode) {
		d->cinfo.dct_method = JDCT_IFAST;
		d->cinfo.do_fancy_upsampling = FALSE;
	}
	jpeg_calc_output_dimensions(&d->cinfo);
	*actual_width = d->cinfo.output_width;
	*actual_height = d->cinfo.output_height;
	*buffersize = d->cinfo.output_width * d->cinfo.output_height * d->cinfo.output_components;
	return d;
}

/* decodes into buffer and frees the handle; returns nonzero on success */
EXPORT int decode_jpeg(void *handle, int *stride, u8 *buffer, void (*cb)(double))
{
	struct jdec *d = handle;
	int ok = 0;
	if (setjmp(d->err.jmp))
		goto done;
	jpeg_start_decompress(&d->cinfo);
	*stride = d->cinfo.output_width * d->cinfo.output_components;
	while (d->cinfo.output_scanline < d->cinfo.output_height) {
		JSAMPROW row = buffer + (size_t)d->cinfo.output_scanline * *stride;
		jpeg_read_scanlines(&d->cinfo, &row, 1);
		if (cb)
			cb(100.0 * d->cinfo.output_scanline / d->cinfo.output_height);
	}
	jpeg_finish_decompress(&d->cinfo);
	ok = 1;
done:
	jpeg_destroy_decompress(&d->cinfo);
	free(d);
	return ok;
}

EXPORT u8 *helper_decompress_read_next_buffer_to_read(j_decompress_ptr cinfo, size_t *bufsize)
{
	*bufsize = cinfo->src->bytes_in_buffer;
	return (u8 *)cinfo->src->next_input_byte;
}

EXPORT void helper_decompress_write_next_buffer_to_read(j_decompress_ptr cinfo, u8 *buf, size_t sz)
{
	cinfo->src->next_input_byte = buf;
	cinfo->src->bytes_in_buffer = sz;
}

EXPORT void *helper_get_userdata_from_j_decompress_ptr(j_decompress_ptr cinfo)
{
	return cinfo->client_data;
}

/* the managed destination manager: init/empty/term callbacks write into a Stream */
EXPORT int write_jpeg(void *destination, void (*init_destination)(j_compress_ptr), int (*empty_output_buffer)(j_compress_ptr),
	void (*term_destination)(j_compress_ptr), int w, int h, int stride, u8 *buffer)
{
	struct jpeg_compress_struct cinfo;
	struct jpeg_destination_mgr dest;
	struct jerr err;
	cinfo.err = jpeg_std_error(&err.mgr);
	err.mgr.error_exit = jerr_exit;
	err.mgr.emit_message = jerr_quiet;
	if (setjmp(err.jmp)) {
		jpeg_destroy_compress(&cinfo);
		return 0;
	}
	jpeg_create_compress(&cinfo);
	cinfo.client_data = destination;
	memset(&dest, 0, sizeof dest);
	dest.init_destination = init_destination;
	dest.empty_output_buffer = (boolean (*)(j_compress_ptr))empty_output_buffer;
	dest.term_destination = term_destination;
	cinfo.dest = &dest;
	cinfo.image_width = w;
	cinfo.image_height = h;
	cinfo.input_components = 3;
	cinfo.in_color_space = JCS_RGB;
	jpeg_set_defaults(&cinfo);
	jpeg_set_quality(&cinfo, 90, TRUE);
	jpeg_start_compress(&cinfo, TRUE);
	while (cinfo.next_scanline < cinfo.image_height) {
		JSAMPROW row = buffer + (size_t)cinfo.next_scanline * stride;
		jpeg_write_scanlines(&cinfo, &row, 1);
	}
	jpeg_finish_compress(&cinfo);
	jpeg_destroy_compress(&cinfo);
	return 1;
}

EXPORT u8 *helper_compress_read_next_buffer_to_read(j_compress_ptr cinfo, size_t *bufsize)
{
	*bufsize = cinfo->dest->free_in_buffer;
	return cinfo->dest->next_output_byte;
}

EXPORT void helper_compress_write_next_buffer_to_read(j_compress_ptr cinfo, u8 *buf, size_t sz)
{
	cinfo->dest->next_output_byte = buf;
	cinfo->dest->free_in_buffer = sz;
}

EXPORT void *helper_get_userdata_from_j_compress_ptr(j_compress_ptr cinfo)
{
	return cinfo->client_data;
}

/* ---------- memory reader shared by GIF and TIFF ---------- */

struct mem {
	const u8 *buf;
	size_t len, pos;
};

static size_t mem_read(struct mem *m, void *dst, size_t n)
{
	if (n > m->len - m->pos)
		n = m->len - m->pos;
	memcpy(dst, m->buf + m->pos, n);
	m->pos += n;
	return n;
}

/* ---------- GIF (giflib): first frame as RGB ---------- */

static int gif_read(GifFileType *gif, GifByteType *dst, int n)
{
	return (int)mem_read(gif->UserData, dst, n);
}

EXPORT u8 *gif_decode(u8 *buf, int buflen, int *w, int *h)
{
	struct mem m = { buf, buflen, 0 };
	int error, trans = -1;
	GifFileType *gif = DGifOpen(&m, gif_read, &error);
	u8 *out = NULL;
	if (!gif)
		return NULL;
	if (DGifSlurp(gif) != GIF_OK || gif->ImageCount < 1)
		goto done;
	SavedImage *im = &gif->SavedImages[0];
	ColorMapObject *cmap = im->ImageDesc.ColorMap ? im->ImageDesc.ColorMap : gif->SColorMap;
	GraphicsControlBlock gcb;
	if (!cmap)
		goto done;
	if (DGifSavedExtensionToGCB(gif, 0, &gcb) == GIF_OK)
		trans = gcb.TransparentColor;
	*w = gif->SWidth;
	*h = gif->SHeight;
	out = calloc((size_t)*w * *h, 3);
	if (gif->SColorMap && gif->SBackGroundColor < gif->SColorMap->ColorCount) {
		GifColorType bg = gif->SColorMap->Colors[gif->SBackGroundColor];
		for (size_t i = 0; i < (size_t)*w * *h; i++) {
			out[i * 3] = bg.Red;
			out[i * 3 + 1] = bg.Green;
			out[i * 3 + 2] = bg.Blue;
		}
	}
	for (int y = 0; y < im->ImageDesc.Height; y++) {
		int dy = im->ImageDesc.Top + y;
		for (int x = 0; x < im->ImageDesc.Width; x++) {
			int dx = im->ImageDesc.Left + x, c = im->RasterBits[y * im->ImageDesc.Width + x];
			if (dx >= *w || dy >= *h || c == trans || c >= cmap->ColorCount)
				continue;
			u8 *p = out + ((size_t)dy * *w + dx) * 3;
			p[0] = cmap->Colors[c].Red;
			p[1] = cmap->Colors[c].Green;
			p[2] = cmap->Colors[c].Blue;
		}
	}
done:
	DGifCloseFile(gif, &error);
	return out;
}

EXPORT int gif_free_buf(u8 *buf)
{
	free(buf);
	return 0;
}

/* ---------- BMP (decoded here): RGBA ---------- */

static unsigned le(const u8 *p, int n)
{
	unsigned v = 0;
	while (n--)
		v = (v << 8) | p[n];
	return v;
}

static int mask_shift(unsigned m)
{
	int s = 0;
	if (!m)
		return 0;
	while (!(m & 1)) {
		m >>= 1;
		s++;
	}
	return s;
}

static u8 mask_get(unsigned px, unsigned m)
{
	if (!m)
		return 0;
	unsigned max = m >> mask_shift(m);
	return (u8)(((px & m) >> mask_shift(m)) * 255 / max);
}

EXPORT u8 *bmp_decode(u8 *buf, int buflen, int *w, int *h)
{
	if (buflen < 26 || buf[0] != 'B' || buf[1] != 'M')
		return NULL;
	unsigned off = le(buf + 10, 4), hs = le(buf + 14, 4);
	int width, height, bpp, comp = 0, ncolors = 0, palsize = 4;
	unsigned masks[4] = { 0, 0, 0, 0 };
	if (hs == 12) {
		width = (short)le(buf + 18, 2);
		height = (short)le(buf + 20, 2);
		bpp = le(buf + 24, 2);
		palsize = 3;
	} else {
		if (hs < 40 || buflen < 54)
			return NULL;
		width = (int)le(buf + 18, 4);
		height = (int)le(buf + 22, 4);
		bpp = le(buf + 28, 2);
		comp = le(buf + 30, 4);
		ncolors = le(buf + 46, 4);
		if (comp == 3 && buflen >= 66) {
			for (int i = 0; i < 3; i++)
				masks[i] = le(buf + 54 + i * 4, 4);
			if (hs >= 56)
				masks[3] = le(buf + 66, 4);
		}
	}
	int topdown = height < 0;
	if (topdown)
		height = -height;
	if (width <= 0 || height <= 0 || (comp != 0 && comp != 3))
		return NULL;
	if (comp == 0 && bpp == 16) {
		masks[0] = 0x7C00; masks[1] = 0x3E0; masks[2] = 0x1F;
	} else if (comp == 0 && bpp == 32) {
		masks[0] = 0xFF0000; masks[1] = 0xFF00; masks[2] = 0xFF; masks[3] = 0xFF000000;
	}
	if (bpp <= 8 && ncolors == 0)
		ncolors = 1 << bpp;
	const u8 *pal = buf + 14 + hs + (comp == 3 && hs == 40 ? 12 : 0);
	size_t rowlen = (((size_t)width * bpp + 31) / 32) * 4;
	if (bpp != 1 && bpp != 4 && bpp != 8 && bpp != 16 && bpp != 24 && bpp != 32)
		return NULL;
	if ((size_t)off + rowlen * height > (size_t)buflen || (bpp <= 8 && pal + ncolors * palsize > buf + buflen))
		return NULL;
	u8 *out = malloc((size_t)width * height * 4);
	int anyalpha = 0;
	for (int y = 0; y < height; y++) {
		const u8 *row = buf + off + rowlen * (topdown ? y : height - 1 - y);
		u8 *o = out + (size_t)y * width * 4;
		for (int x = 0; x < width; x++, o += 4) {
			if (bpp <= 8) {
				int c = (row[x * bpp / 8] >> (8 - bpp - (x * bpp % 8))) & ((1 << bpp) - 1);
				const u8 *pc = pal + (c < ncolors ? c : 0) * palsize;
				o[0] = pc[2]; o[1] = pc[1]; o[2] = pc[0]; o[3] = 255;
			} else if (bpp == 24) {
				o[0] = row[x * 3 + 2]; o[1] = row[x * 3 + 1]; o[2] = row[x * 3]; o[3] = 255;
			} else {
				unsigned px = le(row + x * bpp / 8, bpp / 8);
				o[0] = mask_get(px, masks[0]);
				o[1] = mask_get(px, masks[1]);
				o[2] = mask_get(px, masks[2]);
				o[3] = masks[3] ? mask_get(px, masks[3]) : 255;
				anyalpha |= o[3];
			}
		}
	}
	/* 32-bit files whose alpha bytes are all unused (zero) are opaque */
	if (bpp == 32 && !anyalpha)
		for (size_t i = 3; i < (size_t)width * height * 4; i += 4)
			out[i] = 255;
	*w = width;
	*h = height;
	return out;
}

EXPORT int bmp_free_buf(u8 *buf)
{
	free(buf);
	return 0;
}

/* ---------- TIFF (libtiff): RGBA ---------- */

static tmsize_t tif_read(thandle_t h, void *dst, tmsize_t n)
{
	return (tmsize_t)mem_read(h, dst, n);
}

static tmsize_t tif_write(thandle_t h, void *src, tmsize_t n)
{
	return -1;
}

static toff_t tif_seek(thandle_t h, toff_t off, int whence)
{
	struct mem *m = h;
	toff_t base = whence == SEEK_CUR ? m->pos : whence == SEEK_END ? m->len : 0;
	if (base + off > m->len)
		return (toff_t)-1;
	m->pos = base + off;
	return m->pos;
}

static int tif_close(thandle_t h)
{
	return 0;
}

static toff_t tif_size(thandle_t h)
{
	return ((struct mem *)h)->len;
}

static TIFF *tif_open(struct mem *m)
{
	TIFFSetErrorHandler(NULL);
	TIFFSetWarningHandler(NULL);
	return TIFFClientOpen("memory", "rm", m, tif_read, tif_write, tif_seek, tif_close, tif_size, NULL, NULL);
}

/* returns 0 on success, 1 on failure */
EXPORT int tiff_decode_header(u8 *buf, int buflen, int *w, int *h)
{
	struct mem m = { buf, buflen, 0 };
	uint32_t tw = 0, th = 0;
	TIFF *tif = tif_open(&m);
	if (!tif)
		return 1;
	int ok = TIFFGetField(tif, TIFFTAG_IMAGEWIDTH, &tw) && TIFFGetField(tif, TIFFTAG_IMAGELENGTH, &th);
	TIFFClose(tif);
	*w = tw;
	*h = th;
	return ok ? 0 : 1;
}

EXPORT u8 *tiff_decode(u8 *buf, int buflen, int *w, int *h)
{
	struct mem m = { buf, buflen, 0 };
	uint32_t tw = 0, th = 0;
	u8 *out = NULL;
	TIFF *tif = tif_open(&m);
	if (!tif)
		return NULL;
	if (TIFFGetField(tif, TIFFTAG_IMAGEWIDTH, &tw) && TIFFGetField(tif, TIFFTAG_IMAGELENGTH, &th)) {
		out = malloc((size_t)tw * th * 4);
		/* the raster holds ABGR words: on little-endian machines that is R,G,B,A in memory */
		if (!TIFFReadRGBAImageOriented(tif, tw, th, (uint32_t *)out, ORIENTATION_TOPLEFT, 0)) {
			free(out);
			out = NULL;
		}
	}
	TIFFClose(tif);
	*w = tw;
	*h = th;
	return out;
}

EXPORT int tiff_free_buf(u8 *buf)
{
	free(buf);
	return 0;
}

/* ---------- DXT1 (libsquish, a C++ library: bound by its symbol names) ---------- */

int squish_storage(int width, int height, int flags) __asm__("_ZN6squish22GetStorageRequirementsEiii");
void squish_compress(const u8 *rgba, int width, int height, void *blocks, int flags, float *metric)
	__asm__("_ZN6squish13CompressImageEPKhiiPviPf");

#define SQUISH_DXT1 1

static void put32(u8 *p, unsigned v)
{
	p[0] = v; p[1] = v >> 8; p[2] = v >> 16; p[3] = v >> 24;
}

/* Writes a DDS file (128-byte header + DXT1 blocks) of the BGR data into buf (NULL: only the size in retlen).
   Returns 1 when every pixel is white. */
EXPORT int save_image_as_DXT1(u8 *buf, int *retlen, int stride, int width, int height, int orig_width, int orig_height,
	int channels, u8 *data)
{
	int blocks = squish_storage(width, height, SQUISH_DXT1), iswhite = 1;
	*retlen = 128 + blocks;
	for (int y = 0; y < height && iswhite; y++)
		for (int x = 0; x < width * channels; x++)
			if (data[(size_t)y * stride + x] != 255) {
				iswhite = 0;
				break;
			}
	if (!buf)
		return iswhite;
	u8 *rgba = malloc((size_t)width * height * 4);
	for (int y = 0; y < height; y++)
		for (int x = 0; x < width; x++) {
			const u8 *s = data + (size_t)y * stride + x * channels;
			u8 *d = rgba + ((size_t)y * width + x) * 4;
			d[0] = channels >= 3 ? s[2] : s[0];
			d[1] = channels >= 3 ? s[1] : s[0];
			d[2] = s[0];
			d[3] = 255;
		}
	memset(buf, 0, 128);
	memcpy(buf, "DDS ", 4);
	put32(buf + 4, 124);
	put32(buf + 8, 0x1 | 0x2 | 0x4 | 0x1000 | 0x80000); /* CAPS|HEIGHT|WIDTH|PIXELFORMAT|LINEARSIZE */
	put32(buf + 12, height);
	put32(buf + 16, width);
	put32(buf + 20, blocks);
	put32(buf + 76, 32);
	put32(buf + 80, 0x4); /* DDPF_FOURCC */
	memcpy(buf + 84, "DXT1", 4);
	put32(buf + 108, 0x1000); /* DDSCAPS_TEXTURE */
	squish_compress(rgba, width, height, buf + 128, SQUISH_DXT1, NULL);
	free(rgba);
	return iswhite;
}

/* ---------- imagescaler: separable resampling (area average down, bilinear up) ---------- */

struct tap {
	int first, count;
	float *w;
};

static struct tap *taps(int src, int dst)
{
	struct tap *t = calloc(dst, sizeof(struct tap));
	double ratio = (double)src / dst;
	for (int i = 0; i < dst; i++) {
		if (ratio > 1.0) {
			double a = i * ratio, b = a + ratio;
			t[i].first = (int)a;
			t[i].count = (int)(b - 1e-9) - t[i].first + 1;
			if (t[i].first + t[i].count > src)
				t[i].count = src - t[i].first;
			t[i].w = malloc(t[i].count * sizeof(float));
			for (int k = 0; k < t[i].count; k++) {
				double lo = t[i].first + k, hi = lo + 1;
				t[i].w[k] = (float)(((hi < b ? hi : b) - (lo > a ? lo : a)) / ratio);
			}
		} else {
			double c = (i + 0.5) * ratio - 0.5;
			if (c < 0)
				c = 0;
			t[i].first = (int)c;
			t[i].count = t[i].first + 1 < src ? 2 : 1;
			t[i].w = malloc(2 * sizeof(float));
			t[i].w[0] = t[i].count == 2 ? (float)(1 - (c - t[i].first)) : 1;
			t[i].w[1] = (float)(c - t[i].first);
		}
	}
	return t;
}

static void free_taps(struct tap *t, int n)
{
	for (int i = 0; i < n; i++)
		free(t[i].w);
	free(t);
}

/* returns 0 on success */
EXPORT int scale(u8 *src_bmp, int stride, int src_w, int src_h, u8 *dest_bmp, int dest_w, int dest_h, int channels)
{
	if (src_w <= 0 || src_h <= 0 || dest_w <= 0 || dest_h <= 0 || channels < 1 || channels > 4)
		return 1;
	struct tap *tx = taps(src_w, dest_w), *ty = taps(src_h, dest_h);
	float *tmp = malloc((size_t)dest_w * src_h * channels * sizeof(float));
	for (int y = 0; y < src_h; y++)
		for (int x = 0; x < dest_w; x++)
			for (int c = 0; c < channels; c++) {
				float v = 0;
				for (int k = 0; k < tx[x].count; k++)
					v += tx[x].w[k] * src_bmp[(size_t)y * stride + (tx[x].first + k) * channels + c];
				tmp[((size_t)y * dest_w + x) * channels + c] = v;
			}
	for (int y = 0; y < dest_h; y++)
		for (int x = 0; x < dest_w; x++)
			for (int c = 0; c < channels; c++) {
				float v = 0;
				for (int k = 0; k < ty[y].count; k++)
					v += ty[y].w[k] * tmp[((size_t)(ty[y].first + k) * dest_w + x) * channels + c];
				dest_bmp[((size_t)y * dest_w + x) * channels + c] = v >= 255 ? 255 : v <= 0 ? 0 : (u8)(v + 0.5f);
			}
	free(tmp);
	free_taps(tx, dest_w);
	free_taps(ty, dest_h);
	return 0;
}
