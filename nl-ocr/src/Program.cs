using System;
using System.Drawing;
using System.Drawing.Imaging;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Runtime.InteropServices.WindowsRuntime;
using System.Text;
using Windows.Graphics.Imaging;
using Windows.Media.Ocr;
using Windows.Storage.Streams;

// nl-ocr — lê o TEXTO de uma área da tela, de um jeito que um leitor de
// tela entende.
//
// Usa o serviço de OCR que já vem no Windows (Windows.Media.Ocr). Não é
// uma biblioteca a mais no instalador: é uma propriedade do sistema.
//
// Por que isto e não o UIA/SAPI puro: telas desenhadas na GPU (Unity, jogos)
// não devolvem nem raiz de janela nem texto — o que aparece na tela não é
// texto de verdade. Sem OCR o deficiente visual simplesmente não acessa o
// jogo.
//
// Protocolo: stdin/stdout em linha, JSON. A gente dá uma ÁREA da tela (em
// pixels) e pede o texto dela.
//
//   --idiomas                              lista os idiomas disponíveis
//   --area x y largura altura              lê essa área da tela
//   --arquivo caminho.png                  lê uma imagem em vez da tela
//   --idioma pt-BR|en-US                   escolhe o reconhecedor
//   --guardar caminho.png                  grava o que capturou (só p/ conferir)
//
// Resposta: {"ok":true,"idioma":"pt-BR","linhas":[{"texto":"..."}],"texto":"todas as linhas"}

static class NlOcr
{
    [DllImport("user32.dll")] static extern IntPtr GetDesktopWindow();
    [DllImport("user32.dll")] static extern IntPtr GetDC(IntPtr hWnd);
    [DllImport("user32.dll")] static extern int ReleaseDC(IntPtr hWnd, IntPtr hDC);
    [DllImport("gdi32.dll")] static extern bool BitBlt(IntPtr hDest, int xDest, int yDest, int w, int h, IntPtr hSrc, int xSrc, int ySrc, int rop);
    [DllImport("shcore.dll")] static extern int SetProcessDpiAwareness(int valor);

    const int CAPTUREBLT_SRCCOPY = 0x00CC0020 | 0x40000000;

    static string Escapar(string s)
    {
        var sb = new StringBuilder();
        foreach (char c in s ?? "")
        {
            if (c == '\\' || c == '"') sb.Append('\\').Append(c);
            else if (c == '\n') sb.Append("\\n");
            else if (c == '\r') { }
            else if (c == '\t') sb.Append("\\t");
            else if (c < 32) sb.Append("\\u").Append(((int)c).ToString("x4", CultureInfo.InvariantCulture));
            else sb.Append(c);
        }
        return sb.ToString();
    }

    static void Responder(string json)
    {
        Console.OutputEncoding = Encoding.UTF8;
        Console.Out.WriteLine(json);
        // The flush lets a process reading the pipe get the answer at once.
        Console.Out.Flush();
    }

    static void Erro(string msg) { Responder("{\"ok\":false,\"erro\":\"" + Escapar(msg) + "\"}"); }

    // Captura uma área da tela em bitmap. Inclui janelas em camada (overlays,
    // exclusivas de tela cheia) — sem isso Chrome/jogos saem todos pretos.
    static Bitmap DaTela(int x, int y, int largura, int altura)
    {
        var bmp = new Bitmap(largura, altura, PixelFormat.Format32bppArgb);
        using (Graphics g = Graphics.FromImage(bmp))
        {
            // Passing a zero window gives the DC of the whole screen, so x and y are screen
            // coordinates.
            IntPtr dcTela = GetDC(IntPtr.Zero);
            IntPtr dc = g.GetHdc();
            try { BitBlt(dc, 0, 0, largura, altura, dcTela, x, y, CAPTUREBLT_SRCCOPY); }
            finally { g.ReleaseHdc(dc); ReleaseDC(IntPtr.Zero, dcTela); }
        }
        return bmp;
    }

    // Texto pequeno (rótulo de item de MMO, código de alerta) some quando o
    // reconhecedor lê em pixel bruto. Ampliar em interpolação bicúbica de alta
    // qualidade ajuda sem distorcer as letras.
    static Bitmap Ampliar(Bitmap origem, int vezes)
    {
        // When no scaling is done the same object comes back; otherwise origem is disposed here,
        // so callers must only use the returned bitmap.
        if (vezes <= 1) return origem;
        var bmp = new Bitmap(origem.Width * vezes, origem.Height * vezes, PixelFormat.Format32bppArgb);
        using (Graphics g = Graphics.FromImage(bmp))
        {
            g.InterpolationMode = System.Drawing.Drawing2D.InterpolationMode.HighQualityBicubic;
            g.PixelOffsetMode = System.Drawing.Drawing2D.PixelOffsetMode.HighQuality;
            g.DrawImage(origem, 0, 0, bmp.Width, bmp.Height);
        }
        origem.Dispose();
        return bmp;
    }

    // Bitmap (System.Drawing) -> SoftwareBitmap (WinRT), pelo caminho em PNG em
    // memória.
    static SoftwareBitmap ParaSoftwareBitmap(Bitmap bmp)
    {
        using (MemoryStream ms = new MemoryStream())
        {
            bmp.Save(ms, ImageFormat.Png);
            // CopyTo starts at the current position, which Save left at the end.
            ms.Position = 0;
            var fluxo = new InMemoryRandomAccessStream();
            Stream origem = fluxo.AsStreamForWrite();
            ms.CopyTo(origem);
            // The bytes must reach the WinRT stream before it is rewound and decoded.
            origem.Flush();
            // The decoder reads from the current position, which the copy left at the end.
            fluxo.Seek(0);
            BitmapDecoder dec = BitmapDecoder.CreateAsync(fluxo).AsTask().GetAwaiter().GetResult();
            return dec.GetSoftwareBitmapAsync().AsTask().GetAwaiter().GetResult();
        }
    }

    static OcrEngine Motor(string idioma)
    {
        if (!string.IsNullOrEmpty(idioma))
        {
            try
            {
                // An invalid tag throws here and lands in the catch, so any bad --idioma falls
                // back to the user's languages.
                var lang = new Windows.Globalization.Language(idioma);
                OcrEngine ocr = OcrEngine.TryCreateFromLanguage(lang);
                if (ocr != null) return ocr;
            }
            catch { /* idioma inválido, cai no padrão */ }
        }
        // Sem pedido: o idioma padrão do usuário do Windows.
        return OcrEngine.TryCreateFromUserProfileLanguages();
    }

    /// <summary>
    /// Every path writes exactly one JSON line and returns 0 on success or 1 on error, since
    /// argument parsing cannot throw and everything after it is inside the catch.
    /// </summary>
    static int Main(string[] args)
    {
        // DPI do processo: tela alta (valor de escala no Windows) faz BitBlt
        // cortar a imagem pela metade e bota o OCR no centro do nada. Modo
        // consciente de escala: pede coordenadas físicas.
        try { SetProcessDpiAwareness(2); } catch { }

        string pede = null, arquivo = null, idiomaPedido = null, guardar = null;
        int ax = 0, ay = 0, alarg = 0, aalt = 0;
        for (int i = 0; i < args.Length; i++)
        {
            // The last of --idiomas, --arquivo or --area wins; flags missing their values are
            // skipped.
            if (args[i] == "--idiomas") pede = "idiomas";
            else if (args[i] == "--arquivo" && i + 1 < args.Length) { pede = "arquivo"; arquivo = args[++i]; }
            else if (args[i] == "--idioma" && i + 1 < args.Length) idiomaPedido = args[++i];
            else if (args[i] == "--guardar" && i + 1 < args.Length) guardar = args[++i];
            else if (args[i] == "--area" && i + 4 < args.Length)
            {
                pede = "area";
                int.TryParse(args[++i], out ax); int.TryParse(args[++i], out ay);
                int.TryParse(args[++i], out alarg); int.TryParse(args[++i], out aalt);
            }
        }
        try
        {
            if (pede == "idiomas")
            {
                var nomes = OcrEngine.AvailableRecognizerLanguages.Select(l => "\"" + Escapar(l.LanguageTag) + "\"");
                Responder("{\"ok\":true,\"idiomas\":[" + string.Join(",", nomes) + "]}");
                return 0;
            }
            if (pede == null) { Erro("diga --area x y largura altura, --arquivo caminho ou --idiomas"); return 1; }

            Bitmap bmp;
            if (pede == "arquivo")
            {
                if (!File.Exists(arquivo)) { Erro("não achei o arquivo " + arquivo); return 1; }
                using (Bitmap tmp = new Bitmap(arquivo))
                {
                    // Redrawing into a fresh 32bpp bitmap frees the file as soon as tmp is
                    // disposed. The explicit width and height keep the size in pixels whatever
                    // resolution the file stores.
                    bmp = new Bitmap(tmp.Width, tmp.Height, PixelFormat.Format32bppArgb);
                    using (Graphics g = Graphics.FromImage(bmp)) g.DrawImage(tmp, 0, 0, tmp.Width, tmp.Height);
                }
            }
            else
            {
                // TryParse leaves 0 for an unparsable number, so bad, zero or negative sizes all
                // end here; each side must be at least 4 pixels.
                if (aalt < 4 || alarg < 4) { Erro("a área escolhida é pequena demais"); return 1; }
                bmp = DaTela(ax, ay, alarg, aalt);
                if (!string.IsNullOrEmpty(guardar))
                {
                    // A failed save is ignored so the capture is still read.
                    try { bmp.Save(guardar, ImageFormat.Png); } catch { }
                }
            }

            // Texto pequeno (rótulo de item de MMO, código de alerta) some em
            // pixel bruto: 2× quando a área é pequena.
            int escala = bmp.Width * bmp.Height < 1260000 && Math.Max(bmp.Width, bmp.Height) * 2 <= OcrEngine.MaxImageDimension ? 2 : 1;
            // Areas under 1,260,000 pixels are doubled, e.g. 800×600 = 480,000 becomes 1600×1200;
            // a 1920×1080 area (2,073,600) stays as is, and so does a 1920×500 strip, whose
            // doubled side would pass the recognizer's maximum dimension.
            bmp = Ampliar(bmp, escala);
            OcrEngine ocr = Motor(idiomaPedido);
            if (ocr == null) { Erro("o Windows não tem nenhum idioma de leitura instalado"); return 1; }
            OcrResult r = ocr.RecognizeAsync(ParaSoftwareBitmap(bmp)).AsTask().GetAwaiter().GetResult();
            bmp.Dispose();

            var linhas = new System.Collections.Generic.List<string>();
            var texto = new StringBuilder();
            foreach (OcrLine ln in r.Lines)
            {
                linhas.Add("{\"texto\":\"" + Escapar(ln.Text) + "\"}");
                // Lines are joined with a newline, which Escapar writes as \n in the JSON.
                if (texto.Length > 0) texto.Append("\n");
                texto.Append(ln.Text);
            }
            Responder("{\"ok\":true,\"idioma\":\"" + Escapar(ocr.RecognizerLanguage.LanguageTag) +
                "\",\"linhas\":[" + string.Join(",", linhas) + "],\"texto\":\"" + Escapar(texto.ToString()) + "\"}");
            return 0;
        }
        catch (Exception e) { Erro(e.Message); return 1; }
    }
}
