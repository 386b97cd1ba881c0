/*
 * These tests run the built programs as separate mono processes, the way a user would, and check
 * their JSON output and exit codes. Rodar is the shared launcher, and the BelviVio tests use it
 * too. Foto draws test images for the file mode, and Linhas counts the recognised lines in the
 * JSON. The area test shows a real window on screen before reading it. Parallel runs are turned
 * off for the whole assembly, because these tests share the screen and temporary files.
 */
using System;
using System.Diagnostics;
using System.Drawing;
using System.IO;
using System.Text;
using System.Text.RegularExpressions;
using System.Windows.Forms;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Program.Tests
{
    // Roda o nl-ocr.exe construído como processo, como quem o usa.
    public class NlOcrTests
    {
        /// <summary>Roda "mono programa.exe argumentos" na pasta dos testes e devolve a saída.</summary>
        internal static string Rodar(string linha, out int codigo, string lang = null)
        {
            // The relative program name resolves against the test output folder. Standard output
            // is read as UTF-8 so the accented text arrives intact.
            var info = new ProcessStartInfo("mono", linha)
            {
                WorkingDirectory = AppDomain.CurrentDomain.BaseDirectory,
                UseShellExecute = false,
                RedirectStandardOutput = true,
                StandardOutputEncoding = Encoding.UTF8
            };
            // The locale is set only for the child process; this is how the language fallback is
            // tested.
            if (lang != null) info.EnvironmentVariables["LC_ALL"] = lang;
            using (Process p = Process.Start(info))
            {
                // All output is read before WaitForExit, so a full pipe cannot stall the child.
                // Trimming removes a leading byte-order mark and the trailing line break.
                string saida = p.StandardOutput.ReadToEnd().Trim('\uFEFF', '\r', '\n');
                p.WaitForExit();
                codigo = p.ExitCode;
                return saida;
            }
        }

        /// <summary>
        /// Each recognised line appears as an object with a "texto" key, so counting that key gives
        /// the number of lines.
        /// </summary>
        private static int Linhas(string json) { return Regex.Matches(json, "\\{\"texto\":").Count; }

        /// <summary>Grava em caminho uma imagem branca com cada linha em preto, 80 px uma abaixo da outra.</summary>
        private static void Foto(string caminho, int largura, int altura, params string[] linhas)
        {
            using (var bmp = new Bitmap(largura, altura))
            using (var g = Graphics.FromImage(bmp))
            using (var fonte = new Font("DejaVu Sans", 26))
            {
                g.Clear(Color.White);
                for (int i = 0; i < linhas.Length; i++)
                    g.DrawString(linhas[i], fonte, Brushes.Black, 20, 30 + 80 * i);
                bmp.Save(caminho);
            }
        }

        [Fact]
        public void ArquivoLeAsDuasLinhasComAcentos()
        {
            string foto = Path.Combine(Path.GetTempPath(), "nl-ocr-foto.png");
            Foto(foto, 700, 200, "Atenção: ação rápida", "Olá, você está lá");
            int codigo;
            string json = Rodar("nl-ocr.exe --arquivo " + foto + " --idioma pt-BR", out codigo);
            Assert.Equal(0, codigo);
            Assert.StartsWith("{\"ok\":true,\"idioma\":\"pt-BR\"", json);
            Assert.Equal(2, Linhas(json));
            foreach (string palavra in new[] { "Atenção", "ação", "rápida", "Olá", "você", "está" })
                Assert.Contains(palavra, json);
            // The output escapes the line break as \n, so this checks that the first line comes
            // before the second in the joined text.
            Assert.Contains("rápida\\nOlá", json);

            // Um --idioma que não é idioma cai no do usuário.
            json = Rodar("nl-ocr.exe --arquivo " + foto + " --idioma xx-invalido", out codigo, "pt_BR.UTF-8");
            Assert.Equal(0, codigo);
            Assert.StartsWith("{\"ok\":true,\"idioma\":\"pt-BR\"", json);

            // Uma faixa larga e baixa não é dobrada além do maior lado que o reconhecedor aceita.
            Foto(foto, 1920, 500, "Faixa larga da tela");
            json = Rodar("nl-ocr.exe --arquivo " + foto + " --idioma pt-BR", out codigo);
            Assert.Equal(0, codigo);
            Assert.Contains("\"texto\":\"Faixa larga da tela\"", json);
        }

        [Fact]
        public void IdiomasListaOsInstalados()
        {
            int codigo;
            string json = Rodar("nl-ocr.exe --idiomas", out codigo);
            Assert.Equal(0, codigo);
            Assert.StartsWith("{\"ok\":true,\"idiomas\":[", json);
            Assert.Contains("\"pt\"", json);
            Assert.Contains("\"en\"", json);
        }

        [Fact]
        public void ErrosRespondemOkFalso()
        {
            int codigo;
            // With no arguments, the error asks for --area and the exit code is 1, as in the other
            // error cases.
            Assert.StartsWith("{\"ok\":false,\"erro\":\"diga --area", Rodar("nl-ocr.exe", out codigo));
            Assert.Equal(1, codigo);
            Assert.Equal("{\"ok\":false,\"erro\":\"não achei o arquivo /nao/existe.png\"}", Rodar("nl-ocr.exe --arquivo /nao/existe.png", out codigo));
            Assert.Equal(1, codigo);
            // A width of 3 pixels is rejected as too small.
            Assert.Equal("{\"ok\":false,\"erro\":\"a área escolhida é pequena demais\"}", Rodar("nl-ocr.exe --area 10 10 3 100", out codigo));
            Assert.Equal(1, codigo);
        }

        [Fact]
        public void AreaLeATelaEGuardaACaptura()
        {
            string cap = Path.Combine(Path.GetTempPath(), "nl-ocr-cap.png");
            // The old file is deleted first, so the size check below can only pass on a file this
            // run saved.
            File.Delete(cap);
            using (var janela = new Form
            {
                FormBorderStyle = FormBorderStyle.None,
                StartPosition = FormStartPosition.Manual,
                Location = new Point(60, 80),
                Size = new Size(520, 120),
                BackColor = Color.White
            })
            {
                janela.Controls.Add(new Label
                {
                    Text = "Tela lida pelo OCR",
                    Font = new Font("DejaVu Sans", 26),
                    ForeColor = Color.Black,
                    AutoSize = true,
                    Location = new Point(10, 30)
                });
                janela.Show();
                // Pumping messages for about half a second, 20 rounds of 25 ms, lets the
                // borderless window paint before the other process reads the screen.
                for (int i = 0; i < 20; i++) { Application.DoEvents(); System.Threading.Thread.Sleep(25); }

                int codigo;
                // The area given matches the window's location and size exactly, so the capture
                // holds only the white background and the label.
                string json = Rodar("nl-ocr.exe --area 60 80 520 120 --guardar " + cap, out codigo);
                Assert.Equal(0, codigo);
                Assert.Contains("\"texto\":\"Tela lida pelo OCR\"", json);
                // The saved capture keeps the area's size of 520 by 120.
                using (var salva = new Bitmap(cap))
                    Assert.Equal(new Size(520, 120), salva.Size);
            }
        }
    }
}
