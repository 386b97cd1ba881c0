/*
 * These UI tests cover the update animation. The first shows a host window, then calls Mostrar
 * with that window as owner. While the call runs, a second thread captures a 140-pixel square of
 * the screen around where the circle should be. After the call, the test checks that the circle's
 * rim is amber. A second test runs the example program through NlOcrTests.Rodar. A third checks
 * that the easing and alpha helpers stay within their limits.
 */
using System;
using System.Drawing;
using System.Threading;
using System.Windows.Forms;
using BelviVio;
using Xunit;

namespace Program.Tests
{
    public class BelviVioTests
    {
        /// <summary>
        /// A pixel counts as amber only when red is above 200, green is strictly between 130 and
        /// 220, and blue is below 100.
        /// </summary>
        private static bool Ambar(Color c) { return c.R > 200 && c.G > 130 && c.G < 220 && c.B < 100; }

        [Fact]
        public void MostrarComDonoTocaAAnimacaoNaTela()
        {
            using (var dono = new Form { Text = "host", Size = new Size(300, 200) })
            {
                dono.Show();
                Application.DoEvents();
                // Centro do círculo na tela: a janela de 460 px fica no meio da área de
                // trabalho e o círculo, de raio 62, 40 px acima do meio dela.
                Rectangle area = Screen.FromHandle(dono.Handle).WorkingArea;
                // Example: a work area with Top 0 and height 1080 gives a window top of 310 and a
                // circle centre 500 pixels down.
                var centro = new Point(area.Left + area.Width / 2, area.Top + (area.Height - 460) / 2 + 190);
                var tela = new Bitmap(140, 140);
                // The capture runs on its own thread and waits 2.5 seconds, so it can read the
                // screen while the test thread is still inside Mostrar.
                var captura = new Thread(() =>
                {
                    Thread.Sleep(2500);
                    using (var g = Graphics.FromImage(tela))
                        g.CopyFromScreen(centro.X - 70, centro.Y - 70, 0, 0, tela.Size);
                });
                captura.Start();

                Assert.True(AnimacaoAtualizacao.Mostrar("BelviVio", "2.4.1", "2.3.9", dono.Handle));

                // Join makes sure the bitmap has been filled before any pixel is read.
                captura.Join();
                // The bitmap's origin is the centre minus 70, so the circle's centre sits at (70,
                // 70) and each point lies 62 pixels out on the rim: right, left, below and above.
                using (tela)
                    foreach (var p in new[] { new Point(70 + 62, 70), new Point(70 - 62, 70), new Point(70, 70 + 62), new Point(70, 70 - 62) })
                        Assert.True(Ambar(tela.GetPixel(p.X, p.Y)), p + ": " + tela.GetPixel(p.X, p.Y));
            }
        }

        // O exemplo faz a parte do hospedeiro: Mostrar de três argumentos, aqui sem versão antiga.
        [Fact]
        public void ExemploSemVersaoAntigaTocaAteOFim()
        {
            int codigo;
            // The example's only output is expected to be the text of Mostrar's result, with exit
            // code 0.
            Assert.Equal("True", NlOcrTests.Rodar("BelviVio.Exemplo.exe BelviVio 2.4.1", out codigo));
            Assert.Equal(0, codigo);
        }

        [Fact]
        public void CurvasDaAnimacaoFicamNosLimites()
        {
            // C01 clamps its input to the range 0 to 1.
            Assert.Equal(0.0, AnimacaoLicenca.C01(-2));
            Assert.Equal(1.0, AnimacaoLicenca.C01(3));
            Assert.Equal(0.0, AnimacaoLicenca.Sai(-1));
            Assert.Equal(1.0, AnimacaoLicenca.Sai(2));
            // Sai stays within 0 to 1 but rises faster than a straight line, since its value at
            // one half is above one half.
            Assert.True(AnimacaoLicenca.Sai(0.5) > 0.5);
            Assert.Equal(0.0, AnimacaoLicenca.Pulo(0), 6);
            // Pulo starts at 0 and ends at 1, but at 0.7 it overshoots past 1.
            Assert.True(AnimacaoLicenca.Pulo(0.7) > 1);
            Assert.Equal(1.0, AnimacaoLicenca.Pulo(4), 6);
            // A clamps the alpha: 400 becomes 255 and -5 becomes 0.
            Assert.Equal(255, AnimacaoLicenca.A(Color.Red, 400).A);
            Assert.Equal(0, AnimacaoLicenca.A(Color.Red, -5).A);
        }
    }
}
