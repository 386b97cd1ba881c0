/*
 * Plays a borderless, topmost 460-pixel square animation centered on the working area of the
 * screen holding the given window, or the cursor's screen when there is no handle. It closes
 * itself after 3.6 seconds or on any mouse press. A 15 ms timer calls Quadro, which reads the
 * stopwatch, redraws the whole scene into a new transparent bitmap through Desenhar and hands it
 * to AnimacaoLicenca.Aplicar. Desenhar builds each frame from elapsed time alone, layering shadow,
 * glow, rings, arrows, the version digits (Versao), sparks, stars, the bolt (Relampago) and the
 * text. The sparks are randomized once in the constructor and only read after that.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Drawing.Imaging;
using System.Drawing.Text;
using System.Windows.Forms;

namespace BelviVio
{
    /// <summary>
    /// Atualizado. As duas setas de recarregar giram e fecham o círculo,
    /// os dígitos da versão antiga rolam para os da nova, e aí vêm os
    /// anéis, os confetes, o raio e o letreiro "Atualizado" com o nome do
    /// plugin e a versão nova já em uso.
    /// </summary>
    internal sealed class AnimacaoAtualizacao : Form
    {
        /// <summary>
        /// Palette shared by every layer; Fundo tints the backdrop shadow and Cinza the version
        /// line of the text.
        /// </summary>
        private static readonly Color Ambar = Color.FromArgb(250, 179, 39);
        private static readonly Color AmbarEsc = Color.FromArgb(224, 138, 16);
        private static readonly Color Teal = Color.FromArgb(63, 191, 162);
        private static readonly Color Fundo = Color.FromArgb(18, 22, 26);
        private static readonly Color Cinza = Color.FromArgb(205, 212, 218);

        /// <summary>
        /// Side of the form and of each frame bitmap, in pixels; also the width of the text
        /// rectangles and, divided by 5, the 92 px width budget for the version digits.
        /// </summary>
        private const int Lado = 460;
        /// <summary>
        /// Total length in seconds; Quadro closes the form once elapsed time reaches it, and the
        /// last 0.35 s fade every layer out.
        /// </summary>
        private const double Duracao = 3.6;
        /// <summary>
        /// Second at which the arrows close the circle; most later layers (glow, rings, sparks,
        /// stars, text) are timed from it.
        /// </summary>
        private const double Fecha = 1.0;
        /// <summary>
        /// Second at which the bolt appears and the version digits start fading away.
        /// </summary>
        private const double Raio = 1.85;

        private readonly string app, nova, antiga;

        /// <summary>
        /// If the process handle lookup throws, it stays zero, so the other overload shows an
        /// unowned dialog on the cursor's screen.
        /// </summary>
        public static bool Mostrar(string app, string nova, string antiga)
        {
            IntPtr revit = IntPtr.Zero;
            try { revit = Process.GetCurrentProcess().MainWindowHandle; }
            catch (Exception) { }
            return Mostrar(app, nova, antiga, revit);
        }

        /// <summary>
        /// Blocks until the form closes; returns true after the dialog ends and false if building
        /// or showing it throws. The using block disposes the form either way.
        /// </summary>
        public static bool Mostrar(string app, string nova, string antiga, IntPtr janela)
        {
            try
            {
                using (var f = new AnimacaoAtualizacao(app, nova, antiga, janela))
                {
                    // The raw handle is wrapped in Dono so ShowDialog can take a native window as
                    // owner.
                    if (janela != IntPtr.Zero)
                        f.ShowDialog(new Dono(janela));
                    else
                        f.ShowDialog();
                }
                return true;
            }
            catch (Exception)
            {
                return false;
            }
        }

        /// <summary>Dono por cima do Revit.</summary>
        private sealed class Dono : IWin32Window
        {
            private readonly IntPtr h;
            public Dono(IntPtr h) { this.h = h; }
            public IntPtr Handle { get { return h; } }
        }

        /// <summary>
        /// The tick only triggers a redraw; positions come from the stopwatch, so late or skipped
        /// ticks never slow the animation down.
        /// </summary>
        private readonly Timer relogio = new Timer { Interval = 15 };
        private readonly Stopwatch tempo = new Stopwatch();
        private readonly List<Faisca> faiscas = new List<Faisca>();

        private AnimacaoAtualizacao(string app, string nova, string antiga, IntPtr revit)
        {
            this.app = app;
            // Null versions become empty strings: an empty nova makes Versao draw nothing, and an
            // empty antiga falls back to nova in Versao.
            this.nova = nova ?? "";
            this.antiga = antiga ?? "";
            FormBorderStyle = FormBorderStyle.None;
            ShowInTaskbar = false;
            StartPosition = FormStartPosition.Manual;
            TopMost = true;
            Size = new Size(Lado, Lado);
            // Centers on the working area; for a 1920x1040 area at the origin the form lands at
            // (730, 290).
            Rectangle area = revit != IntPtr.Zero
                ? Screen.FromHandle(revit).WorkingArea
                : Screen.FromPoint(Cursor.Position).WorkingArea;
            Location = new Point(area.Left + (area.Width - Lado) / 2, area.Top + (area.Height - Lado) / 2);

            var rand = new Random();
            Color[] cores = { Ambar, AmbarEsc, Teal, Color.White, Color.FromArgb(255, 214, 120) };
            // Each spark gets a random direction, a speed of 100 to 250 px, a spin of up to 450
            // degrees per second either way and a size of 2 to 4.6; every third one (16 of the 46)
            // is drawn as a ribbon.
            for (int i = 0; i < 46; i++)
            {
                faiscas.Add(new Faisca
                {
                    Angulo = rand.NextDouble() * Math.PI * 2,
                    Velocidade = 100 + rand.NextDouble() * 150,
                    Giro = (rand.NextDouble() - 0.5) * 900,
                    Tamanho = 2 + rand.NextDouble() * 2.6,
                    Cor = cores[rand.Next(cores.Length)],
                    Fita = i % 3 == 0
                });
            }
            relogio.Tick += (s, e) => Quadro();
        }

        protected override CreateParams CreateParams
        {
            // Adds extended style bits to the creation parameters, so they take effect when the
            // handle is created.
            get { var cp = base.CreateParams; cp.ExStyle |= 0x80 | 0x80000; return cp; }
        }

        protected override void OnShown(EventArgs e)
        {
            base.OnShown(e);
            // Timing starts only once the form is visible, so t = 0 is the first frame the user
            // sees; the direct Quadro call draws it without waiting for a tick.
            tempo.Start();
            relogio.Start();
            Quadro();
        }

        protected override void OnMouseDown(MouseEventArgs e) { Close(); }

        protected override void OnFormClosed(FormClosedEventArgs e)
        {
            // Stopping and disposing the timer here keeps a late tick from drawing into a closed
            // form.
            relogio.Stop();
            relogio.Dispose();
            base.OnFormClosed(e);
        }

        private void Quadro()
        {
            double t = tempo.Elapsed.TotalSeconds;
            // The end check runs before any drawing, and the timer stops before Close so no
            // further tick re-enters.
            if (t >= Duracao) { relogio.Stop(); Close(); return; }

            // A fresh bitmap each frame, cleared to transparent, so nothing from the previous
            // frame remains; it is disposed after Aplicar returns.
            using (var bmp = new Bitmap(Lado, Lado, PixelFormat.Format32bppArgb))
            {
                using (var g = Graphics.FromImage(bmp))
                {
                    g.SmoothingMode = SmoothingMode.AntiAlias;
                    g.TextRenderingHint = TextRenderingHint.AntiAlias;
                    g.Clear(Color.Transparent);
                    Desenhar(g, t);
                }
                AnimacaoLicenca.Aplicar(this, bmp);
            }
        }

        /// <summary>
        /// These forward to the AnimacaoLicenca helpers.
        /// </summary>
        private static double C01(double x) { return AnimacaoLicenca.C01(x); }
        private static double Sai(double x) { return AnimacaoLicenca.Sai(x); }

        private static Color A(Color c, double alfa) { return AnimacaoLicenca.A(c, alfa); }

        private void Desenhar(Graphics g, double t)
        {
            // The scene center sits 40 px above the form center, leaving room for the three text
            // lines below.
            float cx = Lado / 2f, cy = Lado / 2f - 40f;
            // fim stays 1 until the last 0.35 s, then takes C01 of the remaining fraction; at t =
            // 3.425 that is C01(0.5). Every layer multiplies its alpha by fim.
            double fim = t > Duracao - 0.35 ? C01((Duracao - t) / 0.35) : 1;

            double des = Sai(t / 0.25);
            // The shadow radius grows toward 205 px over the first 0.25 s, centered 20 px below
            // the scene center, and is skipped while under 1 px.
            float sombra = (float)(205 * des);
            if (sombra > 1f)
            {
                using (var cam = new GraphicsPath())
                {
                    cam.AddEllipse(cx - sombra, cy + 20 - sombra, 2 * sombra, 2 * sombra);
                    using (var pb = new PathGradientBrush(cam))
                    {
                        pb.CenterPoint = new PointF(cx, cy + 20);
                        pb.CenterColor = A(Fundo, 230 * fim);
                        pb.SurroundColors = new[] { A(Fundo, 0) };
                        pb.FocusScales = new PointF(0.62f, 0.62f);
                        g.FillEllipse(pb, cx - sombra, cy + 20 - sombra, 2 * sombra, 2 * sombra);
                    }
                }
            }

            // The glow starts 0.05 s before Fecha and grows over 0.5 s from radius 62 to 92. In a
            // PathGradientBrush blend position 0 is the path edge and 1 the center, so the stop at
            // 0.38 gives a band just inside the rim, clear at edge and center.
            double fl = Sai((t - (Fecha - 0.05)) / 0.5);
            if (fl > 0)
            {
                float raio = (float)(62 + 30 * fl);
                using (var cam = new GraphicsPath())
                {
                    cam.AddEllipse(cx - raio, cy - raio, 2 * raio, 2 * raio);
                    using (var pb = new PathGradientBrush(cam))
                    {
                        pb.CenterColor = A(Ambar, 0);
                        pb.SurroundColors = new[] { A(Ambar, 0) };
                        var cb = new ColorBlend();
                        cb.Colors = new[] { A(Ambar, 0), A(Ambar, 95 * fl * fim), A(Ambar, 0) };
                        cb.Positions = new[] { 0f, 0.38f, 1f };
                        pb.InterpolationColors = cb;
                        g.FillEllipse(pb, cx - raio, cy - raio, 2 * raio, 2 * raio);
                    }
                }
            }

            // Three rings start at Fecha, 0.12 s later and 0.89 s later, each lasting 0.75 s;
            // radius goes from 62 to 202, pen width from 8 to 1, and alpha falls with 1 - p, the
            // white one starting at 150 instead of 210.
            double[] atraso = { Fecha, Fecha + 0.12, Fecha + 0.89 };
            Color[] cor = { Ambar, Teal, Color.White };
            for (int i = 0; i < 3; i++)
            {
                double p = (t - atraso[i]) / 0.75;
                if (p <= 0 || p >= 1) continue;
                float raio = (float)(62 + 140 * Sai(p));
                using (var caneta = new Pen(A(cor[i], (i == 2 ? 150 : 210) * (1 - p) * fim), (float)(7 * (1 - p) + 1)))
                    g.DrawEllipse(caneta, cx - raio, cy - raio, 2 * raio, 2 * raio);
            }

            double entrada = Sai((t - 0.05) / 0.35);
            double topo = Sai((t - 0.78) / 0.22);
            if (entrada > 0)
            {
                // As duas setas giram e se alongam até fechar o círculo.
                double ang = -90 + 560 * Sai(t / Fecha);
                // Each branch sweeps 128 degrees after entry and 52 more as topo completes, so at
                // 180 each the two branches cover the whole circle; from then on a full ellipse is
                // drawn instead of two arcs.
                float varredura = (float)(128 * entrada + 52 * topo);
                double br = C01((t - Fecha) / 0.32);
                // The pen is 7 px wide, swelling to 11.5 px halfway through the 0.32 s after Fecha
                // and back to 7.
                float esp = (float)(7 + 4.5 * Math.Sin(Math.PI * br));
                using (var caneta = new Pen(A(Ambar, 255 * fim), esp))
                {
                    caneta.StartCap = caneta.EndCap = LineCap.Round;
                    if (topo >= 1)
                        g.DrawEllipse(caneta, cx - 62, cy - 62, 124, 124);
                    else
                        for (int ramo = 0; ramo < 2; ramo++)
                            g.DrawArc(caneta, cx - 62, cy - 62, 124, 124, (float)(ang + 180 * ramo), varredura);
                }
                // The arrowheads grow to 15 px with entrada and shrink away as topo completes;
                // below 0.5 px they are skipped.
                float seta = (float)(15 * entrada * (1 - topo));
                if (seta > 0.5f)
                    for (int ramo = 0; ramo < 2; ramo++)
                    {
                        // Each head sits at its arc's end angle (start plus sweep); t is the
                        // tangent and n the radial direction, giving a tip 1 x seta ahead and two
                        // base corners 0.72 x seta to either side and 0.25 x seta behind.
                        double a = (ang + 180 * ramo + varredura) * Math.PI / 180.0;
                        float px = cx + (float)(Math.Cos(a) * 62), py = cy + (float)(Math.Sin(a) * 62);
                        float tx = (float)(-Math.Sin(a)), ty = (float)Math.Cos(a);
                        float nx = (float)Math.Cos(a), ny = (float)Math.Sin(a);
                        var ponta = new[]
                        {
                            new PointF(px + tx * seta, py + ty * seta),
                            new PointF(px + nx * seta * 0.72f - tx * seta * 0.25f, py + ny * seta * 0.72f - ty * seta * 0.25f),
                            new PointF(px - nx * seta * 0.72f - tx * seta * 0.25f, py - ny * seta * 0.72f - ty * seta * 0.25f)
                        };
                        using (var pincel = new SolidBrush(A(Ambar, 255 * fim)))
                            g.FillPolygon(pincel, ponta);
                    }
            }

            // Drawn after the arrows, so the digits lie over the ring.
            Versao(g, cx, cy, t, fim);

            // Sparks start 0.02 s after Fecha and vanish once fa reaches 1 at 1.25 s; on top of
            // the outward radius 72 + speed x Sai(voo / 1.1) they fall 70 x voo squared, so 70 px
            // after one second.
            double voo = t - Fecha - 0.02;
            if (voo > 0)
                foreach (Faisca f in faiscas)
                {
                    double fa = C01(voo / 1.25);
                    if (fa >= 1) continue;
                    double raio = 72 + f.Velocidade * Sai(voo / 1.1);
                    float fx = (float)(cx + Math.Cos(f.Angulo) * raio);
                    float fy = (float)(cy + Math.Sin(f.Angulo) * raio + 70 * voo * voo);
                    double opacidade = 255 * (1 - fa * fa) * fim;
                    if (f.Fita)
                    {
                        // Saving and restoring the state keeps the translate and rotate to this
                        // ribbon only; the rectangle is twice the size wide and 0.9 of it tall,
                        // centered on the spark.
                        GraphicsState ant = g.Save();
                        g.TranslateTransform(fx, fy);
                        g.RotateTransform((float)(f.Giro * voo));
                        using (var pincel = new SolidBrush(A(f.Cor, opacidade)))
                            g.FillRectangle(pincel, (float)(-f.Tamanho), (float)(-f.Tamanho * 0.45),
                                (float)(f.Tamanho * 2), (float)(f.Tamanho * 0.9));
                        g.Restore(ant);
                    }
                    else
                    {
                        // Round sparks shrink to half their size as fa nears 1.
                        float r = (float)(f.Tamanho * (1 - fa * 0.5));
                        using (var pincel = new SolidBrush(A(f.Cor, opacidade)))
                            g.FillEllipse(pincel, fx - r, fy - r, 2 * r, 2 * r);
                    }
                }

            // Four stars, each 0.12 s after the previous, beginning 0.15 s after Fecha and lasting
            // 0.5 s; they sit 92 px out at angles -0.9 + 1.55 i radians, with size 9 x sin(pi s)
            // peaking halfway.
            double clarao = t - Fecha - 0.15;
            if (clarao > 0)
                for (int i = 0; i < 4; i++)
                {
                    double s = C01((clarao - i * 0.12) / 0.5);
                    if (s <= 0 || s >= 1) continue;
                    double ang = -0.9 + i * 1.55;
                    float sx = (float)(cx + Math.Cos(ang) * 92), sy = (float)(cy + Math.Sin(ang) * 92);
                    AnimacaoLicenca.Estrela(g, sx, sy, (float)(9 * Math.Sin(s * Math.PI)), A(Color.White, 230 * fim));
                }

            Relampago(g, cx, cy, t, fim);

            // The text block slides up 14 px into place as it fades in; its three full-width
            // centered lines start 96, 138 and 162 px below the scene center.
            double letreiro = Sai((t - Fecha - 0.1) / 0.4);
            if (letreiro > 0)
            {
                float desce = (float)(14 * (1 - letreiro));
                using (var fonte = new Font("Segoe UI Semibold", 21, FontStyle.Regular, GraphicsUnit.Point))
                using (var pequena = new Font("Segoe UI", 11, FontStyle.Regular, GraphicsUnit.Point))
                using (var meio = new StringFormat { Alignment = StringAlignment.Center })
                {
                    using (var pincel = new SolidBrush(A(Color.White, 255 * letreiro * fim)))
                        g.DrawString("Atualizado", fonte, pincel, new RectangleF(0, cy + 62 + 34 + desce, Lado, 40), meio);
                    using (var marca = new SolidBrush(A(Ambar, 255 * letreiro * fim)))
                        g.DrawString(app, pequena, marca, new RectangleF(0, cy + 62 + 76 + desce, Lado, 24), meio);
                    using (var cinza = new SolidBrush(A(Cinza, 255 * letreiro * fim)))
                        g.DrawString("Versão " + nova + " já está em uso", pequena, cinza, new RectangleF(0, cy + 62 + 100 + desce, Lado, 24), meio);
                }
            }
        }

        // Contorno do raio, em unidades 0-100.
        private static GraphicsPath ContornoRaio()
        {
            // The caller owns the returned path and must dispose it.
            var cam = new GraphicsPath();
            cam.AddPolygon(new[]
            {
                new PointF(40, 0), new PointF(74, 0), new PointF(56, 36), new PointF(80, 36),
                new PointF(30, 100), new PointF(42, 54), new PointF(20, 54)
            });
            return cam;
        }

        private void Relampago(Graphics g, float cx, float cy, double t, double fim)
        {
            // The bolt starts at Raio and its growth runs over 0.32 s through Pulo; nothing is
            // drawn until that value passes 0.01.
            double pop = (t - Raio) / 0.32;
            if (pop <= 0) return;
            double cresce = AnimacaoLicenca.Pulo(pop);
            if (cresce <= 0.01) return;
            double lampejo = 0;
            // Three flashes at fixed offsets after Raio, each a bell curve of width 0.045 s; the
            // strongest wins. At a flash peak lampejo is 1, and 0.045 s away it is about 0.37.
            foreach (double q in new[] { Raio + 0.06, Raio + 0.36, Raio + 0.56 })
                lampejo = Math.Max(lampejo, Math.Exp(-Math.Pow((t - q) / 0.045, 2)));
            // The glow radius is 46 px, up to 72 px during a flash, and uses growth capped at 1,
            // while the bolt scale below uses it uncapped.
            float brilho = (float)((46 + 26 * lampejo) * Math.Min(cresce, 1.0));
            using (var cam = new GraphicsPath())
            {
                cam.AddEllipse(cx - brilho, cy - brilho, 2 * brilho, 2 * brilho);
                using (var pb = new PathGradientBrush(cam))
                {
                    // The glow center turns white once a flash passes 0.3.
                    pb.CenterColor = A(lampejo > 0.3 ? Color.White : Ambar, (90 + 140 * lampejo) * fim);
                    pb.SurroundColors = new[] { A(Ambar, 0) };
                    g.FillEllipse(pb, cx - brilho, cy - brilho, 2 * brilho, 2 * brilho);
                }
            }

            float tam = (float)(0.9 * cresce);
            using (var contorno = ContornoRaio())
            using (var mat = new Matrix())
            {
                // Matrix calls prepend by default, so points are moved by (-49, -50) first, then
                // scaled, then moved to the scene center: the point (49, 50) of the outline lands
                // on the center and a full-size bolt is 90 px tall.
                mat.Translate(cx, cy);
                mat.Scale(tam, tam);
                mat.Translate(-49, -50);
                contorno.Transform(mat);
                // Moves each channel toward white by 90 % of lampejo; at lampejo 1 the red goes
                // from 250 to 254.
                Color clara = Color.FromArgb(
                    (int)(Ambar.R + (255 - Ambar.R) * lampejo * 0.9),
                    (int)(Ambar.G + (255 - Ambar.G) * lampejo * 0.9),
                    (int)(Ambar.B + (255 - Ambar.B) * lampejo * 0.9));
                using (var pincel = new SolidBrush(A(clara, 255 * fim)))
                    g.FillPath(pincel, contorno);
                if (lampejo > 0.05)
                    using (var caneta = new Pen(A(Color.White, 200 * lampejo * fim), 2.5f)
                    {
                        LineJoin = LineJoin.Round
                    })
                        g.DrawPath(caneta, contorno);
            }
        }

        private void Versao(Graphics g, float cx, float cy, double t, double fim)
        {
            // atividade rises from 0.12 s over 0.3 s and drops to zero within 0.14 s after Raio;
            // nothing is drawn when it is zero or nova is empty.
            double atividade = Sai((t - 0.12) / 0.3) * (1 - Sai((t - Raio) / 0.14));
            if (atividade <= 0 || nova.Length == 0) return;

            var antigos = new List<String>();
            var novos = new List<String>();
            // Equal lengths pair the versions character by character; otherwise one pair holds the
            // whole strings, using nova for both when antiga is empty so that pair draws as
            // unchanged.
            if (antiga.Length == nova.Length)
            {
                for (int i = 0; i < nova.Length; i++)
                {
                    antigos.Add(antiga.Substring(i, 1));
                    novos.Add(nova.Substring(i, 1));
                }
            }
            else
            {
                antigos.Add(antiga.Length > 0 ? antiga : nova);
                novos.Add(nova);
            }

            float tamanho = 22;
            using (var meio = (StringFormat)StringFormat.GenericTypographic.Clone())
            {
                Font fonte = null;
                var larg = new float[novos.Count];
                float tot = 0, alt = 0;
                try
                {
                    // From 22 pt the font shrinks 1 pt at a time until the summed column widths
                    // fit in 92 px or the size reaches 12 pt; each column is as wide as the wider
                    // of its old and new text.
                    while (true)
                    {
                        if (fonte != null) fonte.Dispose();
                        fonte = new Font("Segoe UI Semibold", tamanho, FontStyle.Regular, GraphicsUnit.Point);
                        tot = 0;
                        for (int i = 0; i < novos.Count; i++)
                        {
                            larg[i] = Math.Max(g.MeasureString(antigos[i], fonte, PointF.Empty, meio).Width,
                                               g.MeasureString(novos[i], fonte, PointF.Empty, meio).Width);
                            tot += larg[i];
                        }
                        if (tot <= Lado / 5f || tamanho <= 12) break;
                        tamanho -= 1;
                    }
                    alt = fonte.GetHeight(g);

                    float x = cx - tot / 2;
                    // The row sits 6 px lower while atividade is below 1, settling as it rises.
                    float y = cy - alt / 2 + (float)(6 * (1 - atividade));
                    int v = 0;
                    Region antes = g.Clip;
                    // Columns run right to left and v counts only changed ones, so the rightmost
                    // change rolls first, starting at 0.5 s, with each next change 0.12 s later;
                    // "1.2.3" to "1.3.0" rolls column 4 at 0.5 s and column 2 at 0.62 s.
                    for (int i = novos.Count - 1; i >= 0; i--)
                    {
                        float x0 = x;
                        // x0 is the left edge of column i, the sum of the widths before it.
                        for (int k = 0; k < i; k++) x0 += larg[k];
                        if (antigos[i] == novos[i])
                        {
                            using (var pincel = new SolidBrush(A(Color.White, 255 * atividade * fim)))
                                g.DrawString(novos[i], fonte, pincel, x0, y, meio);
                            continue;
                        }
                        double empurra = Sai((t - (Fecha - 0.5) - v * 0.12) / 0.38);
                        v++;
                        // The clip, padded 3 px across and 2 px down, hides digits as they roll:
                        // the old one moves up by alt x empurra and the new comes up from below,
                        // each centered in the column; the original clip is put back afterwards.
                        g.SetClip(new RectangleF(x0 - 3, y - 2, larg[i] + 6, alt + 4));
                        using (var velha = new SolidBrush(A(Color.White, 255 * atividade * (1 - empurra) * fim)))
                            g.DrawString(antigos[i], fonte, velha, x0 + (larg[i] - g.MeasureString(antigos[i], fonte, PointF.Empty, meio).Width) / 2, y - alt * (float)empurra, meio);
                        using (var nova2 = new SolidBrush(A(Ambar, 255 * atividade * empurra * fim)))
                            g.DrawString(novos[i], fonte, nova2, x0 + (larg[i] - g.MeasureString(novos[i], fonte, PointF.Empty, meio).Width) / 2, y + alt * (float)(1 - empurra), meio);
                        g.Clip = antes;
                    }
                }
                finally
                {
                    // Only the last font built in the loop remains; earlier ones were disposed as
                    // the loop replaced them.
                    if (fonte != null) fonte.Dispose();
                }
            }
        }

        /// <summary>
        /// Fixed parameters of one spark; Giro is in degrees per second, since it is multiplied by
        /// seconds of flight before RotateTransform.
        /// </summary>
        private sealed class Faisca
        {
            public double Angulo, Velocidade, Giro, Tamanho;
            public Color Cor;
            public bool Fita;
        }
    }
}
