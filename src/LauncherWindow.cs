/*
 * Runs the launcher's borderless, skinned main window. At construction it sizes itself to the
 * screen, loads two embedded images and pre-renders a static backdrop; each paint then draws the
 * changing text, a status light, a progress bar and procedural embers over that backdrop. Skin
 * buttons start folder selection, client update runs, shortcut creation and window control. A 40
 * ms timer invalidates the animated areas and a 45 s timer polls realm status, and work on the
 * thread pool reports back through Ui, which runs callbacks on the UI thread only while busy is
 * set. The busy, choosing and polling flags keep the folder dialog, client runs, launcher
 * self-update and status polls from overlapping.
 */
using System;
using System.Diagnostics;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.IO;
using System.Net;
using System.Net.Http;
using System.Runtime.Serialization;
using System.Runtime.Serialization.Json;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Forms;

/// <summary>
/// All layout numbers are in a 1246×716 design space whose top-left corner is at (17, 51); Box and
/// the paint transform both map that space onto client pixels using scale.
/// </summary>
internal sealed class LauncherWindow : Form
{
    private const int W = 1246, H = 716;
    private Image scene, tiles;
    private Bitmap backdrop;
    /// <summary>
    /// Never above 1.0: the window only shrinks, to fit the working area of the screen under the
    /// cursor, less a 24-pixel margin.
    /// </summary>
    private double scale;
    private readonly Stopwatch clock = Stopwatch.StartNew();
    private readonly System.Windows.Forms.Timer animation = new System.Windows.Forms.Timer { Interval = 40 };
    private readonly System.Windows.Forms.Timer refresh = new System.Windows.Forms.Timer { Interval = 45000 };
    private readonly ToolTip tips = new ToolTip();
    private readonly SkinButton browse, play, check, shortcut;
    private string gameFolder;
    private string folderText = "Выберите папку для игры";
    private string statusText = "Выбери папку с игрой или пустую для установки.";
    private string metrics = "";
    private string realmText = "Запрашиваю статус…";
    /// <summary>
    /// Null means unknown. It selects the colour of the status light drawn in OnPaint.
    /// </summary>
    private bool? online;
    /// <summary>
    /// busy is set for the whole of a client run or launcher self-update and blocks a second one;
    /// polling stops timer and startup polls from overlapping; choosing stops a second folder
    /// dialog from opening.
    /// </summary>
    private bool busy, polling, choosing;
    /// <summary>
    /// Progress from 0 to 1; a negative value means indeterminate, which DrawProgress shows as a
    /// sweeping segment, but only while busy.
    /// </summary>
    private double fraction;
    /// <summary>
    /// Non-null only while a base install is running; the check button and FormClosing cancel it to
    /// pause the install.
    /// </summary>
    private CancellationTokenSource transfer;
    /// <summary>
    /// Cancelled in Dispose, so pending status polls and launcher update work stop when the window
    /// goes away.
    /// </summary>
    private readonly CancellationTokenSource lifetime = new CancellationTokenSource();
    /// <summary>
    /// Maps a design rectangle to client pixels: with scale 0.8, Box(117, 151, 100, 50) gives (80,
    /// 80, 80, 40).
    /// </summary>
    private Rectangle Box(int x, int y, int w, int h)
    { return Rectangle.Round(new RectangleF((float)((x - 17) * scale), (float)((y - 51) * scale), (float)(w * scale), (float)(h * scale))); }
    private static Image LoadImage(string id)
    {
        // Copies the decoded image into a new Bitmap so both the resource stream and the decoded
        // image can be released at once.
        using (var s = Launcher.Resource(id)) using (var i = Image.FromStream(s)) return new Bitmap(i);
    }
    /// <summary>
    /// src is the normal sprite in the tiles sheet; the hover sprite is the same rectangle shifted
    /// by (dx, dy), so passing 0, 0 gives no hover change.
    /// </summary>
    private SkinButton Btn(string text, int x, int y, int w, int h, Rectangle src, int dx, int dy)
    {
        var over = src;
        over.Offset(dx, dy);
        var b = new SkinButton
        {
            Sheet = tiles, Normal = src, Over = over, Bounds = Box(x, y, w, h),
            Text = text, AccessibleName = text,
            Font = new Font("Segoe UI", (float)(19 * scale), FontStyle.Regular, GraphicsUnit.Pixel)
        };
        Controls.Add(b);
        return b;
    }
    /// <summary>
    /// Draws one line of text, centred vertically and cut with an ellipsis, over a dark shadow. The
    /// size is in pixels and is still scaled by the Graphics transform.
    /// </summary>
    private static void PaintText(Graphics g, string text, Rectangle rect, int size, Color c,
                                  bool bold = false, bool right = false, string family = "Segoe UI")
    {
        using (var f = new Font(family, size, bold ? FontStyle.Bold : FontStyle.Regular, GraphicsUnit.Pixel))
        using (var brush = new SolidBrush(c))
        using (var shadow = new SolidBrush(Color.FromArgb(190, 0, 0, 0)))
        using (var format = new StringFormat
        {
            FormatFlags = StringFormatFlags.NoWrap,
            LineAlignment = StringAlignment.Center,
            Alignment = right ? StringAlignment.Far : StringAlignment.Near,
            Trimming = StringTrimming.EllipsisCharacter
        })
        {
            // Rectangle is a value type, so the shadow shift is undone before the main text is
            // drawn in the original place.
            rect.Offset(1, 2);
            g.DrawString(text, f, shadow, rect, format);
            rect.Offset(-1, -2);
            g.DrawString(text, f, brush, rect, format);
        }
    }
    private static void Fill(Graphics g, Color c, int x, int y, int w, int h)
    { using (var b = new SolidBrush(c)) g.FillRectangle(b, x, y, w, h); }
    private void BuildArt()
    {
        // Built once, at full design size, with premultiplied alpha; OnPaint scales it to the
        // window on every frame.
        backdrop = new Bitmap(W, H, System.Drawing.Imaging.PixelFormat.Format32bppPArgb);
        using (var g = Graphics.FromImage(backdrop))
        {
            // Moves the design origin (17, 51) to bitmap pixel (0, 0), so the draw calls below can
            // use design coordinates directly.
            g.TranslateTransform(-17, -51);
            g.Clear(Color.FromArgb(21, 17, 14));
            g.InterpolationMode = InterpolationMode.HighQualityBicubic;
            // Copies a source rectangle of the scene image into a destination rectangle; where the
            // sizes differ the piece is stretched, as on the next lines where 590 source pixels
            // fill 841.
            Action<int, int, int, int, int, int, int, int> draw = delegate(
                int x, int y, int w, int h, int sx, int sy, int sw, int sh)
            { g.DrawImage(scene, new Rectangle(x, y, w, h), new Rectangle(sx, sy, sw, sh), GraphicsUnit.Pixel); };

            // The header band is copied one-to-one.
            draw(17, 51, 1246, 87, 17, 51, 1246, 87);
            draw(385, 60, 841, 67, 360, 60, 590, 67);
            using (var fade = new LinearGradientBrush(new Rectangle(380, 60, 850, 67),
                Color.FromArgb(12, 4, 4, 5), Color.FromArgb(95, 4, 3, 2), 0f))
                g.FillRectangle(fade, 380, 60, 850, 67);
            // The address text is baked into the backdrop, so it is never repainted.
            PaintText(g, "portal.example:3724", new Rectangle(450, 71, 318, 43), 19, Color.FromArgb(225, 188, 143), false, true);
            Fill(g, Color.FromArgb(100, 199, 144, 89), 790, 80, 1, 30);

            // The right-hand scene area is copied one-to-one; Fire animates inside it.
            draw(594, 138, 669, 629, 594, 138, 669, 629);
            // Fills the left panel with a 100×98 patch of the tiles sheet, mirrored as it repeats;
            // the gradient below darkens it more toward the bottom (alpha 90 to 220).
            using (var runes = new TextureBrush(tiles, WrapMode.TileFlipXY, new Rectangle(302, 499, 100, 98)))
                g.FillRectangle(runes, 17, 138, 577, 629);
            using (var overlay = new LinearGradientBrush(new Rectangle(17, 138, 577, 629),
                Color.FromArgb(90, 12, 11, 10), Color.FromArgb(220, 10, 8, 7), 90))
                g.FillRectangle(overlay, 17, 138, 577, 629);
            // Frame pieces around the left panel are cut from the scene image and stretched to the
            // new panel sizes.
            draw(17, 138, 577, 208, 17, 138, 505, 196);
            draw(17, 346, 34, 421, 17, 334, 34, 433);
            draw(51, 740, 510, 27, 51, 740, 430, 27);
            Fill(g, Color.FromArgb(137, 10, 8, 7), 51, 740, 510, 16);
            // Three pieces stacked at y 346, 548 and 750 reuse the same 23-pixel-wide strip of the
            // scene to build the panel's right edge.
            draw(567, 346, 27, 202, 499, 143, 23, 196);
            draw(567, 548, 27, 202, 499, 143, 23, 196);
            draw(567, 750, 27, 17, 499, 152, 23, 17);
            draw(559, 740, 35, 27, 446, 740, 35, 27);
            draw(560, 346, 7, 394, 485, 337, 5, 94);

            // A 90° gradient runs top to bottom; the blend keeps it opaque only between 43% and
            // 53% and fades it to transparent at both edges of the 30-pixel band.
            using (var panel = new LinearGradientBrush(new Rectangle(51, 331, 510, 30),
                Color.Transparent, Color.FromArgb(18, 15, 13), 90))
            {
                panel.InterpolationColors = new ColorBlend {
                    Positions = new[] { 0f, .43f, .53f, 1f },
                    Colors = new[] { Color.FromArgb(0, 18, 15, 13), Color.FromArgb(18, 15, 13),
                        Color.FromArgb(18, 15, 13), Color.FromArgb(0, 18, 15, 13) }
                };
                g.FillRectangle(panel, 51, 331, 510, 30);
            }
            PaintText(g, "WOTLK 3.3.5a   /   12340", new Rectangle(64, 342, 430, 28), 18, Color.BurlyWood, true);
            PaintText(g, "ИГРОВОЙ ЛАУНЧЕР", new Rectangle(62, 368, 483, 34), 26, Color.FromArgb(246, 189, 122), true, family: "Georgia");
            PaintText(g, "Папка WoW 3.3.5a", new Rectangle(64, 411, 440, 28), 19, Color.Wheat);
            // Frame of the folder field; the dark fill on the next line sits under where OnPaint
            // writes folderText.
            g.DrawImage(tiles, new Rectangle(60, 445, 313, 52),
                new Rectangle(457, 427, 374, 49), GraphicsUnit.Pixel);
            Fill(g, Color.FromArgb(164, 5, 5, 4), 79, 453, 276, 36);
            // A light 1-pixel line over a dark one draws an engraved rule above the bottom button
            // row.
            Fill(g, Color.FromArgb(96, 200, 154, 99), 62, 671, 482, 1);
            Fill(g, Color.FromArgb(125, 0, 0, 0), 62, 672, 482, 1);
        }
    }
    /// <summary>
    /// Radial glow: full colour at the centre, fading to the same colour at alpha 0 at the radius.
    /// </summary>
    private static void Glow(Graphics g, float x, float y, float radius, Color color)
    {
        using (var path = new GraphicsPath())
        {
            path.AddEllipse(x - radius, y - radius, 2 * radius, 2 * radius);
            using (var brush = new PathGradientBrush(path))
            {
                brush.CenterColor = color;
                brush.SurroundColors = new[] { Color.FromArgb(0, color) };
                g.FillPath(brush, path);
            }
        }
    }
    /// <summary>
    /// Procedural animation driven only by the elapsed seconds t, with no stored state, so any
    /// frame can be redrawn at any time. It narrows the clip and changes smoothing on the shared
    /// Graphics without restoring them, so it must stay the last drawing step in OnPaint.
    /// </summary>
    private static void Fire(Graphics g, double t)
    {
        g.SmoothingMode = SmoothingMode.AntiAlias;
        g.SetClip(new Rectangle(597, 142, 652, 612), CombineMode.Intersect);

        // Three rows of nine sparks run along an ellipse centred at (1053, 360); each row covers
        // its own arc, starting at phase and spanning width radians.
        for (int row = 0; row < 3; ++row)
        {
            double phase = row == 1 ? -0.42 : (row == 0 ? 3.55 : 1.50);
            double width = row == 1 ? 1.34 : (row == 0 ? 1.55 : 0.80);
            for (int i = 0; i < 9; ++i)
            {
                // u cycles through [0, 1): spark speeds run from 0.17 to 0.275 cycles per second
                // by i % 4, and the i and row terms stagger the sparks.
                double u = (t * (0.17 + 0.035 * (i % 4)) + i * 0.381 + row * 0.7) % 1.0;
                double d = phase + u * width;
                // The radius wobbles between 202 and 220 around 211.
                double half = 211 + 9 * Math.Sin(6 * d + 2 * t + i);
                float x = (float)(1053 + half * Math.Cos(d));
                float y = (float)(360 + half * 0.965 * Math.Sin(d));
                // sin(uπ) fades each spark in and out over its cycle; the peak alpha stays between
                // 42 and 78, so the value is always a valid 0–255 alpha.
                int alpha = (int)(Math.Sin(u * Math.PI) * (60 + 18 * Math.Sin(3 * t + i)));
                Glow(g, x, y, 22 + i % 4 * 4, Color.FromArgb(alpha, 255, 124, 9));
                // Adds a short bright arc, 5 to 10 degrees long, on the same ellipse, starting at
                // the spark's angle converted to degrees.
                using (var pen = new Pen(Color.FromArgb(alpha, 255, 223, 100), 1 + i % 3))
                    g.DrawArc(pen, 1053 - (float)half, 360 - (float)half * .965f,
                        2 * (float)half, 1.93f * (float)half, (float)(d * 180 / Math.PI), 5 + i % 6);
            }
        }
        // Sixty-seven embers rise through the scene. The modulo terms spread their base positions
        // over 620 pixels horizontally and 380 vertically, and each one climbs 125 to 297 pixels
        // per cycle.
        for (int i = 0; i < 67; ++i)
        {
            double u = (t * (0.11 + 0.019 * (i % 7)) + i * 0.61803) % 1.0;
            float x = (float)(612 + i * 157 % 620 + 27 * Math.Sin(u * 4 + i) + u * 26);
            float y = (float)(747 - i * 83 % 380 - u * (125 + i % 5 * 43));
            // Embers are skipped above y 152 and inside two rectangular areas of the scene.
            if (y < 152 || (x > 715 && x < 809 && y < 401) || (x > 1020 && x < 1143 && y < 425)) continue;
            // Alpha peaks between 108 and 242, inside the 0–255 range; the glow uses half of it.
            int alpha = (int)(Math.Sin(u * Math.PI) * (175 + 67 * Math.Sin(t * 4 + i)));
            Glow(g, x, y, 4 + i % 5, Color.FromArgb(alpha / 2, 255, 94, 4));
            using (var pen = new Pen(Color.FromArgb(alpha, 255, 199, 96), 1 + i % 2))
                g.DrawLine(pen, x, y, x + 1.2f, y - 2 - i % 4);
        }
    }
    /// <summary>
    /// Background erasing is skipped because OnPaint covers the whole client area with the
    /// backdrop, which avoids flicker together with DoubleBuffered.
    /// </summary>
    protected override void OnPaintBackground(PaintEventArgs e) { }
    protected override void OnPaint(PaintEventArgs e)
    {
        var g = e.Graphics;
        // The translation is applied to points first and the scale second, so design point (17,
        // 51) lands on client (0, 0), the same mapping as Box.
        g.ScaleTransform((float)scale, (float)scale);
        g.TranslateTransform(-17, -51);
        g.TextRenderingHint = System.Drawing.Text.TextRenderingHint.AntiAliasGridFit;
        g.InterpolationMode = InterpolationMode.HighQualityBilinear;
        g.DrawImage(backdrop, new Rectangle(17, 51, W, H));
        double t = clock.Elapsed.TotalSeconds;

        // Each area is redrawn only when the invalidated clip touches it, matching the rectangles
        // passed to Invalidate by the timers and status setters.
        if (e.ClipRectangle.IntersectsWith(Box(17, 51, W, 88)))
        {
            // Green when online, salmon when offline, burlywood while unknown.
            Color led = online == true ? Color.FromArgb(141, 223, 95) : (online == false ? Color.Salmon : Color.BurlyWood);
            Glow(g, 817, 95, 13, Color.FromArgb(140, led));
            using (var b = new SolidBrush(led)) g.FillEllipse(b, 812, 90, 10, 10);
            PaintText(g, realmText, new Rectangle(832, 71, 282, 45), 18, Color.Wheat, true, false);
        }
        if (e.ClipRectangle.IntersectsWith(Box(17, 360, 563, 381)))
        {
            PaintText(g, folderText, new Rectangle(82, 446, 269, 49), 16, Color.Wheat);
            // The play button gets a warm glow only while it is enabled and hovered.
            if (play.Enabled && play.Hot)
            {
                Glow(g, 100, 550, 62, Color.FromArgb(125, 255, 157, 12));
                Glow(g, 247, 550, 65, Color.FromArgb(110, 255, 150, 16));
            }
            DrawProgress(g, t);
        }
        if (e.ClipRectangle.IntersectsWith(Box(595, 138, 661, 617))) Fire(g, t);
    }
    /// <summary>
    /// The track is always drawn. A determinate fill is fraction × 470 pixels wide, so 0.25 gives
    /// 117. An indeterminate fill is a 92-pixel segment whose left edge swings from 70 to 448,
    /// ending flush at 540, about every 2.1 s.
    /// </summary>
    private void DrawProgress(Graphics g, double t)
    {
        var track = new Rectangle(59, 600, 490, 23);
        g.DrawImage(tiles, track, new Rectangle(456, 491, 375, 25), GraphicsUnit.Pixel);
        // Saves the Graphics state so the fill clip is removed again before the status text is
        // drawn.
        var restore = g.Save();
        if (fraction > 0 || (busy && fraction < 0))
        {
            int width = (int)(fraction * 470);
            int left = 70;
            if (fraction < 0)
            {
                width = 92;
                left += (int)(378 * (.5 - .5 * Math.Cos(3 * t)));
            }
            if (width < 1) width = 1;
            // Clipping shows part of the full-width fill image instead of squeezing it, so the
            // texture stays fixed as progress grows.
            g.SetClip(new Rectangle(left, 605, width, 13), CombineMode.Intersect);
            g.DrawImage(tiles, new Rectangle(70, 605, 470, 13),
                new Rectangle(468, 533, 257, 11), GraphicsUnit.Pixel);
            Glow(g, left + width - 4, 611, 15, Color.FromArgb(158, 255, 232, 139));
        }
        g.Restore(restore);
        // The status text is given 294 pixels when metrics are shown and 487 when they are not.
        PaintText(g, statusText, new Rectangle(63, 625, metrics.Length > 0 ? 294 : 487, 32), 16, Color.Wheat);
        PaintText(g, metrics, new Rectangle(351, 625, 194, 32), 16, Color.FromArgb(255, 198, 110), true, true);
    }
    /// <summary>
    /// Plain text file in the launcher home folder that holds the chosen game folder path.
    /// </summary>
    private string FolderSetting { get { return Path.Combine(Launcher.Home, "game-directory.txt"); } }

    internal LauncherWindow()
    {
        Text = "BelleNia — лаунчер";
        AutoScaleMode = AutoScaleMode.None;
        FormBorderStyle = FormBorderStyle.None;
        StartPosition = FormStartPosition.CenterScreen;
        MaximizeBox = false;
        BackColor = Color.FromArgb(21, 16, 13);
        DoubleBuffered = true;
        // Uses the working area of the screen under the cursor. For example, 1024×768 gives
        // min(1000/1246, 744/716) ≈ 0.803, and the window opens at about 80% size.
        var area = Screen.FromPoint(Cursor.Position).WorkingArea;
        scale = Math.Min(1.0, Math.Min((area.Width - 24.0) / W, (area.Height - 24.0) / H));
        ClientSize = Box(17, 51, W, H).Size;
        using (var icon = Launcher.Resource("Icon")) Icon = new Icon(icon, 32, 32);
        scene = LoadImage("Art");
        tiles = LoadImage("Tiles");
        // Images and scale must be set before BuildArt and before Btn, which reads tiles and
        // scale.
        BuildArt();
        // The last two numbers move the hover sprite in the tiles sheet; the site, minimise and
        // close buttons pass 0, 0 and keep a single look.
        browse = Btn("Выбрать…", 381, 445, 165, 52, new Rectangle(457, 233, 178, 48), 195, 0);
        play = Btn("Играть", 58, 516, 218, 68, new Rectangle(456, 77, 181, 55), 194, 0);
        check = Btn("Проверить файлы", 287, 518, 261, 64, new Rectangle(457, 160, 179, 49), 195, 0);
        shortcut = Btn("Создать ярлык", 60, 690, 209, 48, new Rectangle(458, 299, 176, 45), 194, 0);
        var site = Btn("Сайт BelleNia", 285, 690, 191, 48, new Rectangle(458, 363, 176, 46), 0, 0);
        var minimise = Btn("Свернуть", 1134, 76, 38, 38, new Rectangle(459, 570, 32, 32), 0, 0);
        var close = Btn("Закрыть", 1183, 76, 38, 38, new Rectangle(534, 569, 31, 33), 0, 0);
        tips.SetToolTip(close, close.Text);
        tips.SetToolTip(minimise, minimise.Text);
        tips.SetToolTip(play, "Проверить обновления и запустить игру");

        browse.Click += delegate { Choose(); };
        play.Click += async delegate { await RunUpdateAsync(true); };
        check.Click += async delegate
        {
            // While an install is running, this button works as pause: it cancels the install
            // token, and RunUpdateAsync turns the cancellation into a paused status.
            if (transfer != null) { transfer.Cancel(); return; }
            await RunUpdateAsync(false);
        };
        shortcut.Click += delegate { InstallShortcut(); };
        site.Click += delegate
        { try { Process.Start("https://portal.example/"); } catch (Exception ex) { ShowError("Не удалось открыть сайт.", ex); } };
        minimise.Click += delegate { WindowState = FormWindowState.Minimized; };
        close.Click += delegate { Close(); };
        // The Enter key activates play.
        AcceptButton = play;
        ReadFolderSetting();
        // Adds TLS 1.2 to the process-wide allowed protocols, which the .NET Framework 4.5
        // defaults lack, and keeps any already allowed.
        ServicePointManager.SecurityProtocol |= SecurityProtocolType.Tls12;
        animation.Tick += delegate
        {
            // Nothing is repainted while the window is minimised or hidden.
            if (WindowState == FormWindowState.Minimized || !Visible) return;
            // About 25 frames per second for the ember area; the progress area is included only
            // while busy, so the indeterminate sweep moves.
            Invalidate(Box(595, 139, 665, 616));
            if (busy) Invalidate(Box(55, 596, 501, 68));
        };
        refresh.Tick += async delegate { await PollRealm(); };
        Shown += async delegate
        {
            // The ember animation runs only when the system menu-animation setting is on; without
            // it the scene shows a single static frame.
            if (SystemInformation.IsMenuAnimationEnabled) animation.Start();
            refresh.Start();
            // The first status poll starts without being awaited, so it runs alongside the
            // launcher update check, and both are awaited before the handler ends.
            var poll = PollRealm();
            await CheckLauncher();
            await poll;
        };
        FormClosing += delegate(object sender, FormClosingEventArgs args)
        {
            // A user close during a run is refused. An install in progress is paused instead; any
            // other busy work just shows a message and keeps running.
            if (busy && args.CloseReason == CloseReason.UserClosing)
            {
                args.Cancel = true;
                if (transfer != null) transfer.Cancel();
                SetStatus(transfer != null ? "Приостанавливаю установку…" : "Идёт обновление клиента.");
            }
        };
    }

    /// <summary>
    /// Returns true only when a folder was chosen and saved; it returns false at once if a dialog
    /// is already open or a run is active.
    /// </summary>
    private bool Choose()
    {
        if (choosing || busy) return false;
        choosing = true;
        try { return SelectFolder(); }
        finally { choosing = false; }
    }

    protected override void WndProc(ref Message m)
    {
        base.WndProc(ref m);
        // 0x84 is WM_NCHITTEST. A client-area hit (1) in the top 87 design pixels that is not over
        // a child control is reported as caption (2), so the borderless window can be dragged by
        // its header.
        if (m.Msg == 0x84 && m.Result == (IntPtr)1)
        {
            var p = PointToClient(new Point((int)m.LParam.ToInt64()));
            if (p.Y < 87 * scale && GetChildAtPoint(p) == null)
                m.Result = (IntPtr)2;
        }
    }
    protected override void OnMouseUp(MouseEventArgs e)
    {
        base.OnMouseUp(e);
        // A click on the painted folder field opens the chooser just like the browse button.
        if (e.Button == MouseButtons.Left && browse.Enabled &&
            Box(60, 445, 313, 52).Contains(e.Location)) Choose();
    }

    private async Task PollRealm()
    {
        if (polling || IsDisposed) return;
        polling = true;
        try
        {
            // Every request is tied to the lifetime token, so disposing the window aborts it.
            using (var http = SelfUpdate.Client(7, 8192))
            using (var response = await http.GetAsync("https://portal.example/account/server-status"
                                                    , lifetime.Token))
            {
                response.EnsureSuccessStatusCode();
                RealmInfo info;
                using (var stream = await response.Content.ReadAsStreamAsync())
                    info = (RealmInfo)new DataContractJsonSerializer(typeof(RealmInfo)).ReadObject(stream);
                // Online must be present; when online, players must be present and non-negative.
                // For example, {"online":true} with no players is rejected and shown as
                // unavailable, while {"online":false} needs no player count.
                if (info == null || !info.Online.HasValue || info.Online.Value && (!info.Players.HasValue || info.Players < 0))
                    throw new InvalidDataException();
                online = info.Online;
                realmText = online.Value
                    ? "Сервер в сети   ·   Онлайн  " + info.Players
                    : "Сервер не в сети";
            }
        }
        catch (Exception)
        {
            // Any failure, including cancellation on shutdown, resets the status to unknown.
            online = null;
            realmText = "Статус недоступен";
        }
        finally
        {
            polling = false;
            // Only the status light and realm text area is repainted.
            if (!IsDisposed) Invalidate(Box(790, 64, 336, 63));
        }
    }

    /// <summary>
    /// Nullable members let a missing JSON field be told apart from false or 0.
    /// </summary>
    [DataContract] private class RealmInfo
    {
        [DataMember(Name = "online")] public bool? Online { get; set; }
        [DataMember(Name = "players")] public int? Players { get; set; }
    }

    /// <summary>
    /// A null probe result means no update. Otherwise it waits for any run or dialog to end, blocks
    /// the UI, installs, and closes the window on success. Probe failures stay silent unless they
    /// are InvalidDataException or happen after the install began.
    /// </summary>
    private async Task CheckLauncher()
    {
        string message = null;
        try
        {
            SelfUpdate update = await SelfUpdate.Probe(lifetime.Token);
            if (update != null && !IsDisposed)
            {
                // Do not replace the launcher under an in-flight client transfer.
                while (busy || choosing)
                {
                    // Checks every 500 ms; disposal cancels the delay, which ends in the catch
                    // below.
                    await Task.Delay(500, lifetime.Token);
                }
                if (IsDisposed) return;
                busy = true;
                play.Enabled = check.Enabled = browse.Enabled = shortcut.Enabled = false;
                SetStatus("Обновляю лаунчер до " + update.Version + "…");
                fraction = -1;
                try
                {
                    await SelfUpdate.Install(update, lifetime.Token);
                    // busy is cleared before Close, since FormClosing vetoes a user close while
                    // busy is set.
                    busy = false;
                    Close();
                    return;
                }
                finally
                {
                    // Runs on both the success and the failure path; on failure it gives the
                    // buttons back and clears the sweep.
                    busy = false;
                    if (!IsDisposed)
                    {
                        play.Enabled = check.Enabled = browse.Enabled = shortcut.Enabled = true;
                        fraction = 0;
                    }
                }
            }
        }
        catch (Exception ex)
        {
            if (IsDisposed) return;
            // The status text starting with the update message marks that the install had begun.
            if (ex is InvalidDataException || statusText.StartsWith("Обновляю лаунчер"))
                message = "Лаунчер не обновлён. Повтори запуск позже.";
        }
        // The message is not shown while another run owns the status line.
        if (!IsDisposed && !busy && message != null) SetStatus(message);
    }
    private string Status { set { SetStatus(value); } }
    private void SetStatus(string text)
    {
        statusText = text;
        // Covers the progress bar too, so the fill and metrics are redrawn with the new text.
        Invalidate(Box(52, 594, 504, 72)); // promptly clears the old progress metrics
    }
    /// <summary>
    /// The full path is also set as the browse tooltip and accessible description, because
    /// PaintText cuts the field text with an ellipsis.
    /// </summary>
    private void DisplayFolder()
    {
        folderText = gameFolder;
        tips.SetToolTip(browse, gameFolder);
        browse.AccessibleDescription = gameFolder;
        SetStatus("Папка выбрана. Нажми «Играть».");
        Invalidate(Box(58, 442, 317, 60));
    }
    /// <summary>
    /// Posts the callback to the UI thread. It is dropped if the window is disposed or busy has
    /// been cleared, so late reports from a finished run cannot overwrite its final state;
    /// InvalidOperationException covers a handle destroyed between the check and the post.
    /// </summary>
    private void Ui(Action callback)
    {
        if (IsDisposed || !IsHandleCreated) return;
        try
        {
            BeginInvoke((Action)delegate { if (!IsDisposed && busy) callback(); });
        }
        catch (InvalidOperationException) { /* window closed */ }
    }
    private void ReportBytes(long count, long total, double rate)
    {
        Ui(delegate
        {
            // Clamped to 0–1; an unknown total switches to indeterminate. For example, 3 MiB of 12
            // MiB at 1,572,864 B/s gives 0.25 and "1.5 МБ/с · 25%".
            fraction = total > 0 ? Math.Max(0, Math.Min(1, (double)count / total)) : -1;
            metrics = (rate > 0 ? string.Format("{0:0.0} МБ/с   ·   ", rate / 1048576.0) : "")
                    + Math.Floor(fraction * 100.0) + "%";
            Invalidate(Box(52, 594, 504, 72));
        });
    }
    /// <summary>
    /// Handles stage strings from Launcher.Prepare. "bytes:count:total:rate" updates the bar, and a
    /// malformed one or a zero total is ignored; for example "bytes:1048576:4194304:0" gives 25%
    /// with no rate. Every other stage sets an indeterminate bar and clears the metrics, and known
    /// stage names also set a status line.
    /// </summary>
    private void ReportStage(string stage)
    {
        if (stage.StartsWith("bytes:", StringComparison.Ordinal))
        {
            var parts = stage.Split(':');
            long count, total, bytesPerSecond;
            if (parts.Length == 4 && long.TryParse(parts[1], out count)
                && long.TryParse(parts[2], out total) && long.TryParse(parts[3], out bytesPerSecond) && total > 0)
                ReportBytes(count, total, bytesPerSecond);
            return;
        }
        Ui(delegate
        {
            fraction = -1;
            metrics = "";
            if (stage == "check") SetStatus("Сверяю файлы с текущим выпуском…");
            else if (stage == "download:benilla.exe") SetStatus("Скачиваю клиент Benilla…");
            else if (stage == "download:patch-W.MPQ") SetStatus("Скачиваю игровой патч…");
            else if (stage.StartsWith("verify:")) SetStatus("Проверяю скачанный файл…");
        });
    }
    /// <summary>
    /// Installer messages go to the status line unchanged, on the UI thread.
    /// </summary>
    private void ReportInstall(string text)
    { Ui(delegate { SetStatus(text); }); }
    protected override void Dispose(bool disposing)
    {
        // Cancelling lifetime before disposing it stops pending polls and update work; the
        // IsDisposed check keeps a second Dispose from repeating this.
        if (disposing && !IsDisposed)
        {
            animation.Dispose();
            refresh.Dispose();
            tips.Dispose();
            lifetime.Cancel();
            lifetime.Dispose();
            if (backdrop != null) backdrop.Dispose();
            if (scene != null) scene.Dispose();
            if (tiles != null) tiles.Dispose();
        }
        base.Dispose(disposing);
    }

    private void ReadFolderSetting()
    {
        try
        {
            // The saved path is loaded even if it is no longer valid, but it is shown only when
            // CanSelect accepts it, and later runs check it again.
            if (File.Exists(FolderSetting)) gameFolder = File.ReadAllText(FolderSetting).Trim();
            if (BaseInstaller.CanSelect(gameFolder)) DisplayFolder();
        }
        catch (IOException) { Status = "Выбери папку игры заново."; }
        catch (UnauthorizedAccessException) { Status = "Папка настроек недоступна."; }
    }
    /// <summary>
    /// Preselects the current folder if it is still valid and rejects folders that CanSelect
    /// refuses. The path is saved to disk before the fields change, so a failed write leaves the
    /// previous folder in place.
    /// </summary>
    private bool SelectFolder()
    {
        using (var dialog = new FolderBrowserDialog())
        {
            dialog.Description = "Выбери пустую папку для установки или готовую папку WoW 3.3.5a.";
            dialog.ShowNewFolderButton = true;
            if (BaseInstaller.CanSelect(gameFolder)) dialog.SelectedPath = gameFolder;
            if (dialog.ShowDialog(this) != DialogResult.OK) return false;
            if (!BaseInstaller.CanSelect(dialog.SelectedPath))
            {
                Status = "Нужна пустая папка или готовая папка WoW 3.3.5a.";
                return false;
            }
            try
            {
                Directory.CreateDirectory(Launcher.Home);
                File.WriteAllText(FolderSetting, dialog.SelectedPath);
                gameFolder = dialog.SelectedPath;
                DisplayFolder();
                // Replaces DisplayFolder's message: a ready game folder that is not managed needs
                // no preparation, and any other folder is prepared by Play.
                Status = Launcher.IsGameFolder(gameFolder) && !BaseInstaller.IsManaged(gameFolder) ?
                    "Папка игры выбрана." : "Нажми «Играть», чтобы подготовить клиент.";
                return true;
            }
            catch (Exception ex)
            {
                ShowError("Не удалось сохранить папку игры.", ex);
                return false;
            }
        }
    }

    private async Task RunUpdateAsync(bool startGame)
    {
        // Play with no valid folder opens the chooser first; if that dialog is cancelled or
        // already open, the run does not start.
        if (busy || (startGame && !BaseInstaller.CanSelect(gameFolder) && !Choose())) return;
        busy = true;
        play.Enabled = check.Enabled = browse.Enabled = false;
        shortcut.Enabled = false;
        fraction = -1;
        metrics = "";
        Status = "Проверяю выпуск клиента…";
        try
        {
            if (BaseInstaller.CanSelect(gameFolder))
            {
                // A fresh token per run; transfer exposes it to the pause button and FormClosing,
                // and is cleared before the source is disposed.
                using (var interruption = new CancellationTokenSource())
                {
                    transfer = interruption;
                    check.AccessibleName = check.Text = "Приостановить";
                    check.Enabled = true;
                    try
                    {
                        var installer = new BaseInstaller(new Uri("https://portal.example/base/12340/"));
                        await Task.Run(delegate
                        {
                            // Runs on the thread pool; both callbacks reach the UI through Ui.
                            installer.Install(gameFolder, ReportInstall, interruption.Token, ReportBytes);
                        });
                    }
                    finally
                    {
                        transfer = null;
                        check.Enabled = false;
                        check.AccessibleName = check.Text = "Проверить файлы";
                    }
                }
            }
            // Checked after the install, so a folder the installer has just set up counts as
            // managed.
            bool managed = BaseInstaller.IsManaged(gameFolder);
            // A managed folder keeps its release cache inside the game folder; otherwise the
            // launcher home folder is used.
            string cache = managed ? Path.Combine(gameFolder, ".bellenia-client") : Launcher.Home;
            string release = await Task.Run(delegate
            {
                return Launcher.Prepare(cache, ReportStage);
            });
            if (managed)
            {
                // For a managed folder the prepared client is copied into the game folder, which
                // then becomes the path passed to Play.
                await Task.Run(delegate { BaseInstaller.PlaceClient(release, gameFolder); });
                release = gameFolder;
            }
            if (startGame) Launcher.Play(release, gameFolder);
            fraction = 1;
            Status = startGame ? "Клиент запущен." : "Файлы проверены. Можно играть.";
        }
        catch (OperationCanceledException)
        {
            // Cancellation means paused; pressing Play starts the install again.
            fraction = 0;
            Status = "Установка на паузе. Для продолжения нажми «Играть».";
        }
        catch (Exception ex) { fraction = 0; ShowError("Не удалось подготовить клиент.", ex); }
        finally
        {
            busy = false;
            play.Enabled = check.Enabled = browse.Enabled = true;
            shortcut.Enabled = true;
            metrics = "";
            // A full bar is kept only after success; every other outcome clears it.
            if (fraction != 1) fraction = 0;
            // Repaints everything so the re-enabled buttons, bar and status all update.
            Invalidate();
        }
    }
    private void InstallShortcut()
    {
        try { Launcher.CreateShortcut(); Status = "Ярлык BelleNia добавлен на рабочий стол."; }
        catch (Exception ex) { ShowError("Не удалось создать ярлык.", ex); }
    }
    /// <summary>
    /// Puts the short message on the status line and shows it with the exception text in a modal
    /// error box.
    /// </summary>
    private void ShowError(string message, Exception error)
    {
        Status = message;
        MessageBox.Show(this, message + "\n\n" + error.Message, "BelleNia",
            MessageBoxButtons.OK, MessageBoxIcon.Hand);
    }
}
