/* STAND-IN: não é o user32/gdi32 do Windows. Faz, sobre o X (o Xvfb aqui) e a
 * libgdiplus do Mono, só as funções que o projeto chama:
 *  - nl-ocr (DaTela): GetDC, ReleaseDC e BitBlt, que copia uma área da tela
 *    para o Graphics de um Bitmap (o HDC que Graphics.GetHdc dá no Mono é o
 *    próprio Graphics da libgdiplus);
 *  - BelviVio (AnimacaoLicenca.Aplicar): CreateCompatibleDC, SelectObject,
 *    DeleteObject, DeleteDC e UpdateLayeredWindow, que desenha o bitmap
 *    escolhido na janela X do formulário, onde ela estiver. Sem compositor
 *    no Xvfb, o alfa por pixel não mistura com o que está atrás.
 * Um DC daqui é uma janela X (a raiz quando hWnd é 0) e o objeto escolhido. */
#include <stdint.h>
#include <stdlib.h>
#include <X11/Xlib.h>
#include <X11/Xutil.h>

#define SRCCOPY 0x00CC0020
#define PixelFormat32bppARGB 0x26200A
#define CompositingModeSourceCopy 1
#define UnitPixel 2

int GdipGetDC(void *graphics, void **hdc);
int GdipReleaseDC(void *graphics, void *hdc);
int GdipCreateBitmapFromScan0(int largura, int altura, int passo, int formato, void *pixels, void **bitmap);
int GdipDrawImageRectI(void *graphics, void *imagem, int x, int y, int largura, int altura);
int GdipDrawImageRectRectI(void *graphics, void *imagem, int xd, int yd, int ld, int ad,
                           int xo, int yo, int lo, int ao, int unidade, void *atributos, void *aborta, void *dados);
int GdipDisposeImage(void *imagem);
int GdipCreateFromXDrawable_linux(Drawable desenho, Display *tela, void **graphics);
int GdipSetCompositingMode(void *graphics, int modo);
int GdipDeleteGraphics(void *graphics);

typedef struct { Window janela; void *objeto; } Dc;
typedef struct { int x, y; } Ponto; /* POINT e SIZE */

static Display *Tela(void)
{
    static Display *tela;
    if (!tela) tela = XOpenDisplay(NULL);
    return tela;
}

void *GetDC(Window janela)
{
    Display *tela = Tela();
    if (!tela) return NULL;
    Dc *dc = calloc(1, sizeof(Dc));
    dc->janela = janela ? janela : DefaultRootWindow(tela);
    return dc;
}

int ReleaseDC(Window janela, Dc *dc) { free(dc); return 1; }

void *CreateCompatibleDC(Dc *dc) { return calloc(1, sizeof(Dc)); }

int DeleteDC(Dc *dc) { free(dc); return 1; }

void *SelectObject(Dc *dc, void *objeto)
{
    void *antes = dc->objeto;
    dc->objeto = objeto;
    return antes;
}

/* O HBITMAP de Bitmap.GetHbitmap no Mono é um bitmap da libgdiplus. */
int DeleteObject(void *objeto) { return GdipDisposeImage(objeto) == 0; }

/* Copia a área (xo, yo, largura, altura) da janela de origem, recortada à
 * janela, para o Graphics destino, opaca. */
int BitBlt(void *destino, int xd, int yd, int largura, int altura, Dc *origem, int xo, int yo, uint32_t rop)
{
    Display *tela = Tela();
    XWindowAttributes at;
    if (!tela || !origem || (rop & 0xFFFFFF) != SRCCOPY || !XGetWindowAttributes(tela, origem->janela, &at)) return 0;
    int x0 = xo > 0 ? xo : 0, y0 = yo > 0 ? yo : 0;
    int x1 = xo + largura < at.width ? xo + largura : at.width;
    int y1 = yo + altura < at.height ? yo + altura : at.height;
    if (x1 <= x0 || y1 <= y0) return 1;
    XImage *img = XGetImage(tela, origem->janela, x0, y0, x1 - x0, y1 - y0, AllPlanes, ZPixmap);
    if (!img) return 0;
    int ok = img->bits_per_pixel == 32;
    void *bmp = NULL, *hdc;
    if (ok)
    {
        /* O byte de cima vem 0 (transparente) de uma tela de 24 bits. */
        for (int y = 0; y < img->height; y++)
            for (int x = 0; x < img->width; x++)
                ((uint32_t *)(img->data + y * img->bytes_per_line))[x] |= 0xFF000000u;
        ok = GdipCreateBitmapFromScan0(img->width, img->height, img->bytes_per_line, PixelFormat32bppARGB, img->data, &bmp) == 0;
    }
    if (ok)
    {
        /* Enquanto o HDC está tomado o Graphics não desenha: solta, desenha e toma de novo. */
        GdipReleaseDC(destino, destino);
        ok = GdipDrawImageRectI(destino, bmp, xd + x0 - xo, yd + y0 - yo, img->width, img->height) == 0;
        GdipGetDC(destino, &hdc);
        GdipDisposeImage(bmp);
    }
    XDestroyImage(img);
    return ok;
}

int UpdateLayeredWindow(Window janela, Dc *dcTela, Ponto *pos, Ponto *tamanho, Dc *dc, Ponto *origem,
                        uint32_t chave, void *mistura, uint32_t modo)
{
    Display *tela = Tela();
    void *g;
    if (!tela || !dc || !dc->objeto || GdipCreateFromXDrawable_linux(janela, tela, &g) != 0) return 0;
    GdipSetCompositingMode(g, CompositingModeSourceCopy);
    int ok = GdipDrawImageRectRectI(g, dc->objeto, 0, 0, tamanho->x, tamanho->y,
                                    origem->x, origem->y, tamanho->x, tamanho->y, UnitPixel, NULL, NULL, NULL) == 0;
    GdipDeleteGraphics(g);
    XFlush(tela);
    return ok;
}
