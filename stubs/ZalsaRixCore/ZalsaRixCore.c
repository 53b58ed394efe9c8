/*
 * ZalsaRixCore stand-in.
 *
 * ZalsaRix's real PDF engine is a native library outside this project. This file
 * stands in for it: it exports the functions that PdfEditorApp.Class.NativePdf
 * declares and hands their work on to MuPDF.
 *
 * Certificate-encrypted files (/Filter /Adobe.PubSec): MuPDF can't open them, so
 * the stand-in reads their /Recipients strings from the file's bytes and keeps a
 * handle with no pages. It takes the seed that a certificate unlocked, but it does
 * NOT decrypt the pages of such a file.
 */
#include <mupdf/fitz.h>
#include <mupdf/pdf.h>
#include <stdio.h>
#include <stdlib.h>
#include <string.h>

#ifdef _WIN32
#define EXPORT __declspec(dllexport)
#else
#define EXPORT __attribute__((visibility("default")))
#endif

#define PX_PER_PT (96.0 / 72.0)

typedef struct { double X, Y, Width, Height; int Unicode; } PdfTextGlyph;
typedef struct { double X1, Y1, X2, Y2; int DestPage, UriOffset, UriLength; } PdfLinkExport;

typedef struct
{
	fz_context *ctx;
	pdf_document *pdf;          /* NULL for a certificate-encrypted file */
	PdfTextGlyph *glyphs;       /* the last extracted page's characters */
	int glyph_count, glyph_page;
	unsigned char **recipients;
	int *recipient_lengths;
	int recipient_count;
	unsigned char seed[20];     /* taken, not used: pages are not decrypted */
} Doc;

/* ---- /Recipients of a certificate-encrypted file ---- */

static int hex_value(int c)
{
	if (c >= '0' && c <= '9') return c - '0';
	if (c >= 'a' && c <= 'f') return c - 'a' + 10;
	if (c >= 'A' && c <= 'F') return c - 'A' + 10;
	return -1;
}

/* Reads one PDF string (hex or literal) at *p into out; returns its length, -1 when none. */
static int read_pdf_string(const unsigned char **p, const unsigned char *end, unsigned char *out)
{
	const unsigned char *s = *p;
	int n = 0;
	if (*s == '<')
	{
		int hi = -1;
		for (s++; s < end && *s != '>'; s++)
		{
			int v = hex_value(*s);
			if (v < 0) continue;
			if (hi < 0) hi = v;
			else { out[n++] = (unsigned char)(hi << 4 | v); hi = -1; }
		}
		if (hi >= 0) out[n++] = (unsigned char)(hi << 4);
	}
	else if (*s == '(')
	{
		int depth = 1;
		for (s++; s < end; s++)
		{
			unsigned char c = *s;
			if (c == '(') depth++;
			else if (c == ')' && --depth == 0) break;
			else if (c == '\\' && s + 1 < end)
			{
				c = *++s;
				switch (c)
				{
				case 'n': c = '\n'; break;
				case 'r': c = '\r'; break;
				case 't': c = '\t'; break;
				case 'b': c = '\b'; break;
				case 'f': c = '\f'; break;
				case '\r': if (s + 1 < end && s[1] == '\n') s++; continue;
				case '\n': continue;
				default:
					if (c >= '0' && c <= '7')
					{
						int v = 0, k = 0;
						while (k < 3 && s < end && *s >= '0' && *s <= '7') { v = v * 8 + (*s++ - '0'); k++; }
						s--;
						c = (unsigned char)v;
					}
				}
			}
			out[n++] = c;
		}
	}
	else
		return -1;
	*p = s < end ? s + 1 : end;
	return n;
}

/* The first place of key in [p, end); NULL when it isn't there. */
static const unsigned char *find_key(const unsigned char *p, const unsigned char *end, const char *key)
{
	size_t klen = strlen(key);
	for (; p + klen <= end; p++)
		if (memcmp(p, key, klen) == 0) return p + klen;
	return NULL;
}

static void read_recipients(Doc *d, const unsigned char *buf, size_t size)
{
	const unsigned char *end = buf + size, *p = find_key(buf, end, "/Recipients");
	if (!p) return;
	for (; p < end && *p != '['; p++)
		if (*p != ' ' && *p != '\r' && *p != '\n' && *p != '\t') return;
	for (p++; p < end && *p != ']';)
	{
		if (*p != '<' && *p != '(') { p++; continue; }
		unsigned char *data = malloc(end - p);
		int len = read_pdf_string(&p, end, data);
		d->recipients = realloc(d->recipients, (d->recipient_count + 1) * sizeof(*d->recipients));
		d->recipient_lengths = realloc(d->recipient_lengths, (d->recipient_count + 1) * sizeof(int));
		d->recipients[d->recipient_count] = data;
		d->recipient_lengths[d->recipient_count++] = len;
	}
}

/* ---- DER: the key-encryption algorithm of a recipient's EnvelopedData ---- */

/* Reads the header of the DER element at *p; returns its content and sets *next past it. */
static const unsigned char *der_enter(const unsigned char *p, const unsigned char *end, int tag, const unsigned char **next)
{
	size_t n;
	if (!p || end - p < 2 || *p != tag) return NULL;
	p++;
	n = *p++;
	if (n & 0x80)
	{
		int k = n & 0x7f;
		if (k < 1 || k > 4 || end - p < k) return NULL;
		for (n = 0; k > 0; k--) n = n << 8 | *p++;
	}
	if ((size_t)(end - p) < n) return NULL;
	*next = p + n;
	return p;
}

/* Skips the DER element at p, whatever its tag. */
static const unsigned char *der_skip(const unsigned char *p, const unsigned char *end)
{
	const unsigned char *next = NULL;
	return p && p < end && der_enter(p, end, *p, &next) ? next : NULL;
}

static int recipient_key_algorithm(const unsigned char *der, int len, char *oid, size_t size)
{
	const unsigned char *end = der + len, *p, *e = end;
	p = der_enter(der, e, 0x30, &e);            /* ContentInfo */
	p = der_skip(p, e);                         /* contentType */
	p = der_enter(p, e, 0xA0, &e);              /* [0] content */
	p = der_enter(p, e, 0x30, &e);              /* EnvelopedData */
	p = der_skip(p, e);                         /* version */
	if (p && p < e && *p == 0xA0) p = der_skip(p, e);   /* originatorInfo */
	p = der_enter(p, e, 0x31, &e);              /* recipientInfos */
	p = der_enter(p, e, 0x30, &e);              /* KeyTransRecipientInfo */
	p = der_skip(p, e);                         /* version */
	p = der_skip(p, e);                         /* rid */
	p = der_enter(p, e, 0x30, &e);              /* keyEncryptionAlgorithm */
	p = der_enter(p, e, 0x06, &e);              /* algorithm */
	if (!p || p >= e) return 0;

	size_t n = 0;
	unsigned long v = 0;
	int first = 1;
	for (; p < e; p++)
	{
		v = v << 7 | (*p & 0x7f);
		if (*p & 0x80) continue;
		if (first)
			n += snprintf(oid + n, size - n, "%lu.%lu", v < 80 ? v / 40 : 2, v < 80 ? v % 40 : v - 80);
		else
			n += snprintf(oid + n, size - n, ".%lu", v);
		first = 0;
		v = 0;
		if (n >= size) return 0;
	}
	return (int)n;
}

/* ---- documents ---- */

EXPORT void Pdf_CloseDocument(Doc *d)
{
	if (!d) return;
	for (int i = 0; i < d->recipient_count; i++)
		free(d->recipients[i]);
	free(d->recipients);
	free(d->recipient_lengths);
	free(d->glyphs);
	pdf_drop_document(d->ctx, d->pdf);
	fz_drop_context(d->ctx);
	free(d);
}

EXPORT Doc *Pdf_OpenDocument(const char *path)
{
	Doc *d = calloc(1, sizeof(Doc));
	d->glyph_page = -1;
	d->ctx = fz_new_context(NULL, NULL, FZ_STORE_DEFAULT);
	if (!d->ctx) { free(d); return NULL; }
	fz_try(d->ctx)
		d->pdf = pdf_open_document(d->ctx, path);
	fz_catch(d->ctx)
		d->pdf = NULL;
	if (d->pdf)
		return d;

	/* Not for MuPDF: a certificate-encrypted file keeps a handle for its recipients. */
	FILE *f = fopen(path, "rb");
	if (f)
	{
		fseek(f, 0, SEEK_END);
		long size = ftell(f);
		fseek(f, 0, SEEK_SET);
		unsigned char *buf = size > 0 ? malloc(size) : NULL;
		if (buf && fread(buf, 1, size, f) == (size_t)size && find_key(buf, buf + size, "/Adobe.PubSec"))
			read_recipients(d, buf, size);
		free(buf);
		fclose(f);
	}
	if (d->recipient_count > 0)
		return d;
	Pdf_CloseDocument(d);
	return NULL;
}

EXPORT int Pdf_GetPageCount(Doc *d)
{
	int n = 0;
	if (!d || !d->pdf) return 0;
	fz_try(d->ctx)
		n = pdf_count_pages(d->ctx, d->pdf);
	fz_catch(d->ctx)
		n = 0;
	return n;
}

static fz_page *load_page(Doc *d, int page)
{
	fz_page *p = NULL;
	if (!d || !d->pdf || page < 0 || page >= Pdf_GetPageCount(d)) return NULL;
	fz_try(d->ctx)
		p = fz_load_page(d->ctx, &d->pdf->super, page);
	fz_catch(d->ctx)
		p = NULL;
	return p;
}

EXPORT int Pdf_GetPageSize(Doc *d, int page, double *width, double *height)
{
	fz_page *p = load_page(d, page);
	fz_rect box;
	fz_matrix ctm;
	int ok = 0;
	*width = *height = 0;
	if (!p) return 0;
	fz_try(d->ctx)
	{
		pdf_page_transform(d->ctx, pdf_page_from_fz_page(d->ctx, p), &box, &ctm);
		*width = box.x1 - box.x0;
		*height = box.y1 - box.y0;
		ok = 1;
	}
	fz_always(d->ctx)
		fz_drop_page(d->ctx, p);
	fz_catch(d->ctx)
		ok = 0;
	return ok;
}

EXPORT int Pdf_GetPageRotate(Doc *d, int page)
{
	fz_page *p = load_page(d, page);
	int rotate;
	if (!p) return 0;
	rotate = pdf_to_int(d->ctx, pdf_dict_get_inheritable(d->ctx, pdf_page_from_fz_page(d->ctx, p)->obj, PDF_NAME(Rotate)));
	fz_drop_page(d->ctx, p);
	rotate = (rotate % 360 + 360) % 360;
	return rotate / 90 * 90;
}

EXPORT int Pdf_RenderPage(Doc *d, int page, double zoom, unsigned char *buffer, int size, int *width, int *height)
{
	fz_page *p = load_page(d, page);
	fz_pixmap *pix = NULL;
	fz_device *dev = NULL;
	int needed = 0;
	*width = *height = 0;
	if (!p) return 0;
	fz_var(pix);
	fz_var(dev);
	fz_try(d->ctx)
	{
		fz_matrix ctm = fz_scale(zoom * PX_PER_PT, zoom * PX_PER_PT);
		fz_irect box = fz_round_rect(fz_transform_rect(fz_bound_page(d->ctx, p), ctm));
		*width = box.x1 - box.x0;
		*height = box.y1 - box.y0;
		needed = *width * *height * 4;
		if (buffer && size >= needed)
		{
			pix = fz_new_pixmap_with_bbox(d->ctx, fz_device_bgr(d->ctx), box, NULL, 1);
			fz_clear_pixmap_with_value(d->ctx, pix, 255);
			dev = fz_new_draw_device(d->ctx, fz_identity, pix);
			fz_run_page(d->ctx, p, dev, ctm, NULL);
			fz_close_device(d->ctx, dev);
			for (int y = 0; y < *height; y++)
				memcpy(buffer + (size_t)y * *width * 4, pix->samples + (size_t)y * pix->stride, (size_t)*width * 4);
		}
	}
	fz_always(d->ctx)
	{
		fz_drop_device(d->ctx, dev);
		fz_drop_pixmap(d->ctx, pix);
		fz_drop_page(d->ctx, p);
	}
	fz_catch(d->ctx)
		needed = 0;
	return needed;
}

/* ---- text ---- */

EXPORT int Pdf_ExtractPageText(Doc *d, int page)
{
	fz_page *p = load_page(d, page);
	fz_stext_page *text = NULL;
	if (!p) return 0;
	free(d->glyphs);
	d->glyphs = NULL;
	d->glyph_count = 0;
	d->glyph_page = page;
	fz_var(text);
	fz_try(d->ctx)
	{
		text = fz_new_stext_page_from_page(d->ctx, p, NULL);
		for (fz_stext_block *b = text->first_block; b; b = b->next)
			if (b->type == FZ_STEXT_BLOCK_TEXT)
				for (fz_stext_line *l = b->u.t.first_line; l; l = l->next)
					for (fz_stext_char *c = l->first_char; c; c = c->next)
					{
						fz_rect r = fz_rect_from_quad(c->quad);
						d->glyphs = realloc(d->glyphs, (d->glyph_count + 1) * sizeof(PdfTextGlyph));
						d->glyphs[d->glyph_count++] = (PdfTextGlyph) {
							r.x0 * PX_PER_PT, r.y0 * PX_PER_PT,
							(r.x1 - r.x0) * PX_PER_PT, (r.y1 - r.y0) * PX_PER_PT, c->c };
					}
	}
	fz_always(d->ctx)
	{
		fz_drop_stext_page(d->ctx, text);
		fz_drop_page(d->ctx, p);
	}
	fz_catch(d->ctx)
		d->glyph_count = 0;
	return d->glyph_count;
}

EXPORT int Pdf_GetExtractedGlyphs(Doc *d, int page, PdfTextGlyph *glyphs, int max)
{
	if (!d || !glyphs) return 0;
	if (d->glyph_page != page)
		Pdf_ExtractPageText(d, page);
	int n = d->glyph_count < max ? d->glyph_count : max;
	memcpy(glyphs, d->glyphs, n * sizeof(PdfTextGlyph));
	return n;
}

/* ---- links ---- */

EXPORT int Pdf_GetPageLinks(Doc *d, int page, PdfLinkExport *links, int max, unsigned char *uris, int uri_size)
{
	fz_page *p = load_page(d, page);
	fz_link *list = NULL;
	int n = 0, used = 0;
	if (!p) return 0;
	fz_var(list);
	fz_try(d->ctx)
	{
		fz_rect box;
		fz_matrix ctm;
		pdf_page_transform(d->ctx, pdf_page_from_fz_page(d->ctx, p), &box, &ctm);
		fz_matrix to_pdf = fz_invert_matrix(ctm);
		list = fz_load_links(d->ctx, p);
		for (fz_link *l = list; l; l = l->next, n++)
		{
			if (!links || n >= max) continue;
			fz_rect r = fz_transform_rect(l->rect, to_pdf);
			PdfLinkExport *e = &links[n];
			e->X1 = r.x0 - box.x0; e->Y1 = r.y0 - box.y0;
			e->X2 = r.x1 - box.x0; e->Y2 = r.y1 - box.y0;
			e->DestPage = -1;
			e->UriOffset = -1;
			e->UriLength = 0;
			if (!l->uri) continue;
			if (!fz_is_external_link(d->ctx, l->uri))
			{
				float x, y;
				fz_location loc = fz_resolve_link(d->ctx, &d->pdf->super, l->uri, &x, &y);
				e->DestPage = fz_page_number_from_location(d->ctx, &d->pdf->super, loc);
				continue;
			}
			int len = (int)strlen(l->uri);
			if (uris && used + len <= uri_size)
			{
				memcpy(uris + used, l->uri, len);
				e->UriOffset = used;
				e->UriLength = len;
				used += len;
			}
		}
	}
	fz_always(d->ctx)
	{
		fz_drop_link(d->ctx, list);
		fz_drop_page(d->ctx, p);
	}
	fz_catch(d->ctx)
		n = 0;
	return links && n > max ? max : n;
}

EXPORT int Pdf_GetPageLinkCount(Doc *d, int page)
{
	return Pdf_GetPageLinks(d, page, NULL, 0, NULL, 0);
}

/* ---- certificate recipients ---- */

EXPORT int Pdf_GetCertRecipientCount(Doc *d)
{
	return d ? d->recipient_count : 0;
}

EXPORT int Pdf_GetCertRecipient(Doc *d, int i, unsigned char *buffer, int size)
{
	if (!d || i < 0 || i >= d->recipient_count) return 0;
	int len = d->recipient_lengths[i];
	if (buffer && size >= len)
		memcpy(buffer, d->recipients[i], len);
	return len;
}

EXPORT int Pdf_GetCertRecipientKeyAlgorithm(Doc *d, int i, char *buffer, int size)
{
	char oid[128];
	if (!d || i < 0 || i >= d->recipient_count) return 0;
	int len = recipient_key_algorithm(d->recipients[i], d->recipient_lengths[i], oid, sizeof oid);
	if (buffer && size >= len)
		memcpy(buffer, oid, len);
	return len;
}

EXPORT int Pdf_SupplyCertSeed(Doc *d, const unsigned char *seed, int len)
{
	if (!d || d->recipient_count == 0 || !seed || len < 20) return 0;
	memcpy(d->seed, seed, 20);
	return 1;
}
