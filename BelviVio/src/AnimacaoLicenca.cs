using System;
using System.Drawing;
using System.Runtime.InteropServices;
using System.Windows.Forms;

namespace BelviVio
{
    /// <summary>
    /// O que as animações do plugin usam em comum: as curvas de tempo, a cor
    /// com alfa, a estrelinha de brilho e a entrega do quadro à janela em
    /// camada (WS_EX_LAYERED).
    /// </summary>
    internal static class AnimacaoLicenca
    {
        private const int ULW_ALPHA = 2;
        private const byte AC_SRC_OVER = 0, AC_SRC_ALPHA = 1;

        [StructLayout(LayoutKind.Sequential, Pack = 1)]
        private struct Mistura
        {
            public byte BlendOp, BlendFlags, SourceConstantAlpha, AlphaFormat;
        }

        [DllImport("user32.dll")] private static extern IntPtr GetDC(IntPtr hWnd);
        [DllImport("user32.dll")] private static extern int ReleaseDC(IntPtr hWnd, IntPtr hDC);
        [DllImport("user32.dll")]
        private static extern bool UpdateLayeredWindow(IntPtr hWnd, IntPtr hdcDst, ref Point pptDst, ref Size psize,
            IntPtr hdcSrc, ref Point pptSrc, int crKey, ref Mistura pblend, int dwFlags);
        [DllImport("gdi32.dll")] private static extern IntPtr CreateCompatibleDC(IntPtr hdc);
        [DllImport("gdi32.dll")] private static extern IntPtr SelectObject(IntPtr hdc, IntPtr objeto);
        [DllImport("gdi32.dll")] private static extern bool DeleteObject(IntPtr objeto);
        [DllImport("gdi32.dll")] private static extern bool DeleteDC(IntPtr hdc);

        /// <summary>
        /// Mostra o quadro na janela com o alfa de cada pixel. Nada guarda o
        /// bitmap: quem chama o descarta logo depois.
        /// </summary>
        public static void Aplicar(Form janela, Bitmap quadro)
        {
            IntPtr tela = GetDC(IntPtr.Zero);
            IntPtr memoria = CreateCompatibleDC(tela);
            IntPtr imagem = quadro.GetHbitmap(Color.FromArgb(0));
            IntPtr antes = SelectObject(memoria, imagem);
            try
            {
                var lugar = janela.Location;
                var tamanho = quadro.Size;
                var origem = Point.Empty;
                var mistura = new Mistura { BlendOp = AC_SRC_OVER, SourceConstantAlpha = 255, AlphaFormat = AC_SRC_ALPHA };
                UpdateLayeredWindow(janela.Handle, tela, ref lugar, ref tamanho, memoria, ref origem, 0, ref mistura, ULW_ALPHA);
            }
            finally
            {
                SelectObject(memoria, antes);
                DeleteObject(imagem);
                DeleteDC(memoria);
                ReleaseDC(IntPtr.Zero, tela);
            }
        }

        public static double C01(double x) { return x < 0 ? 0 : x > 1 ? 1 : x; }

        /// <summary>Sai rápido e chega devagar (cúbica), de 0 a 1.</summary>
        public static double Sai(double x) { x = C01(x); return 1 - Math.Pow(1 - x, 3); }

        /// <summary>
        /// O pulo do raio: sai de 0, passa de 1 e assenta em 1.
        /// </summary>
        public static double Pulo(double x)
        {
            x = C01(x) - 1;
            const double passa = 1.70158;
            return 1 + (passa + 1) * x * x * x + passa * x * x;
        }

        public static Color A(Color c, double alfa)
        {
            return Color.FromArgb((int)Math.Max(0, Math.Min(255, alfa)), c);
        }

        /// <summary>Brilho de quatro pontas de raio <paramref name="tamanho"/> em (x, y).</summary>
        public static void Estrela(Graphics g, float x, float y, float tamanho, Color cor)
        {
            float m = tamanho * 0.25f;
            var pontas = new[]
            {
                new PointF(x, y - tamanho), new PointF(x + m, y - m), new PointF(x + tamanho, y), new PointF(x + m, y + m),
                new PointF(x, y + tamanho), new PointF(x - m, y + m), new PointF(x - tamanho, y), new PointF(x - m, y - m)
            };
            using (var pincel = new SolidBrush(cor))
                g.FillPolygon(pincel, pontas);
        }
    }
}
