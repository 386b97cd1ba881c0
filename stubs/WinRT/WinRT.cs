// STAND-IN: não é o WinRT do Windows. Substitui, só com os membros que o
// nl-ocr (nl-ocr/src/Program.cs) chama, o serviço de OCR do Windows
// (Windows.Media.Ocr) e o que ele usa: Windows.Globalization.Language,
// Windows.Graphics.Imaging e Windows.Storage.Streams. O reconhecimento é do
// tesseract-ocr do Debian; o PNG é decodificado de verdade pelo System.Drawing.
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Drawing;
using System.Drawing.Imaging;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;
using System.Threading.Tasks;
using Windows.Foundation;
using Windows.Globalization;
using Windows.Graphics.Imaging;
using Windows.Storage.Streams;

namespace Windows.Foundation
{
    public interface IAsyncOperation<TResult> { }

    sealed class Operacao<TResult> : IAsyncOperation<TResult>
    {
        internal readonly Task<TResult> Tarefa;
        internal Operacao(Func<TResult> trabalho) { Tarefa = Task.Run(trabalho); }
    }
}

namespace System.Runtime.InteropServices.WindowsRuntime
{
    public static class WindowsRuntimeExtensions
    {
        public static Task<TResult> AsTask<TResult>(this IAsyncOperation<TResult> operacao)
        {
            return ((Operacao<TResult>)operacao).Tarefa;
        }

        public static Stream AsStreamForWrite(this InMemoryRandomAccessStream fluxo) { return fluxo.Memoria; }
    }
}

namespace Windows.Storage.Streams
{
    public sealed class InMemoryRandomAccessStream
    {
        internal readonly MemoryStream Memoria = new MemoryStream();
        public void Seek(ulong posicao) { Memoria.Position = (long)posicao; }
    }
}

namespace Windows.Globalization
{
    public sealed class Language
    {
        internal readonly CultureInfo Cultura;

        // Uma tag que não é cultura conhecida lança CultureNotFoundException.
        public Language(string tag) { Cultura = new CultureInfo(tag); }

        public string LanguageTag { get { return Cultura.Name; } }
    }
}

namespace Windows.Graphics.Imaging
{
    public sealed class SoftwareBitmap
    {
        internal readonly Bitmap Imagem;
        internal SoftwareBitmap(Bitmap imagem) { Imagem = imagem; }
    }

    public sealed class BitmapDecoder
    {
        private readonly Bitmap imagem;
        private BitmapDecoder(Bitmap imagem) { this.imagem = imagem; }

        // Lê a imagem a partir da posição atual do fluxo.
        public static IAsyncOperation<BitmapDecoder> CreateAsync(InMemoryRandomAccessStream fluxo)
        {
            return new Operacao<BitmapDecoder>(() =>
            {
                using (var lida = new Bitmap(fluxo.Memoria)) return new BitmapDecoder(new Bitmap(lida));
            });
        }

        public IAsyncOperation<SoftwareBitmap> GetSoftwareBitmapAsync()
        {
            return new Operacao<SoftwareBitmap>(() => new SoftwareBitmap(imagem));
        }
    }
}

namespace Windows.Media.Ocr
{
    public sealed class OcrLine
    {
        internal OcrLine(string texto) { Text = texto; }
        public string Text { get; private set; }
    }

    public sealed class OcrResult
    {
        internal OcrResult(IReadOnlyList<OcrLine> linhas) { Lines = linhas; }
        public IReadOnlyList<OcrLine> Lines { get; private set; }
    }

    public sealed class OcrEngine
    {
        private OcrEngine(Language idioma) { RecognizerLanguage = idioma; }

        public Language RecognizerLanguage { get; private set; }

        // O maior lado, em pixels, que o reconhecedor aceita; uma imagem maior
        // faz o RecognizeAsync falhar.
        public static uint MaxImageDimension { get { return 2600; } }

        // Os idiomas que o tesseract tem instalados (nomes de três letras do
        // tessdata), como a cultura neutra de cada um.
        public static IReadOnlyList<Language> AvailableRecognizerLanguages
        {
            get
            {
                List<string> nomes = Instalados();
                return CultureInfo.GetCultures(CultureTypes.NeutralCultures)
                    .Where(c => c.Name.Length > 0 && nomes.Contains(c.ThreeLetterISOLanguageName))
                    .Select(c => new Language(c.Name)).ToList();
            }
        }

        public static OcrEngine TryCreateFromLanguage(Language idioma)
        {
            return Instalados().Contains(idioma.Cultura.ThreeLetterISOLanguageName) ? new OcrEngine(idioma) : null;
        }

        private static List<string> Instalados()
        {
            return Tesseract(null, "--list-langs").Split('\n').Skip(1).Select(n => n.Trim()).ToList();
        }

        // O perfil do Windows sempre tem um idioma: sem LANG (cultura
        // invariante) vale o en-US.
        public static OcrEngine TryCreateFromUserProfileLanguages()
        {
            string nome = CultureInfo.CurrentUICulture.Name;
            return TryCreateFromLanguage(new Language(nome.Length > 0 ? nome : "en-US"));
        }

        public IAsyncOperation<OcrResult> RecognizeAsync(SoftwareBitmap imagem)
        {
            return new Operacao<OcrResult>(() =>
            {
                if (imagem.Imagem.Width > MaxImageDimension || imagem.Imagem.Height > MaxImageDimension)
                    throw new ArgumentException("a imagem passa do tamanho máximo do reconhecedor");
                string texto;
                using (var png = new MemoryStream())
                {
                    imagem.Imagem.Save(png, ImageFormat.Png);
                    texto = Tesseract(png.ToArray(), "stdin stdout -l " + RecognizerLanguage.Cultura.ThreeLetterISOLanguageName);
                }
                return new OcrResult(texto.Split('\n').Where(l => l.Trim().Length > 0).Select(l => new OcrLine(l.TrimEnd())).ToList());
            });
        }

        // Roda o tesseract com a imagem na entrada padrão e devolve a saída.
        private static string Tesseract(byte[] entrada, string argumentos)
        {
            var info = new ProcessStartInfo("tesseract", argumentos)
            {
                UseShellExecute = false,
                RedirectStandardInput = true,
                RedirectStandardOutput = true,
                RedirectStandardError = true,
                StandardOutputEncoding = Encoding.UTF8
            };
            using (Process p = Process.Start(info))
            {
                Task<string> erro = p.StandardError.ReadToEndAsync();
                Task<string> saida = p.StandardOutput.ReadToEndAsync();
                if (entrada != null) p.StandardInput.BaseStream.Write(entrada, 0, entrada.Length);
                p.StandardInput.Close();
                p.WaitForExit();
                if (p.ExitCode != 0) throw new InvalidOperationException("tesseract: " + erro.Result.Trim());
                return saida.Result;
            }
        }
    }
}
