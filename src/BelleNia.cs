/*
 * Checks a signed release note, downloads a newer launcher build, swaps it in for the running
 * executable, and draws a sprite-sheet button. Probe fetches the note through Client, and Parse
 * checks its format and RSA signature. Probe returns the note only when its version is above the
 * running assembly's. Install downloads the file named by the note's hash and hands the bytes to
 * Replace. Replace checks size, SHA-256 and file version, swaps the executable under a lock file,
 * restarts it, and moves the old file back if the swap or restart throws.
 */
using System;
using System.Diagnostics;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.IO;
using System.Media;
using System.Net.Http;
using System.Net.Security;
using System.Net.Http.Headers;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Text;
using System.Text.RegularExpressions;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Forms;
using System.Runtime.Serialization.Json;

sealed class SkinButton : Button
{
    internal Image Sheet;
    internal Rectangle Normal, Over;
    internal bool Hot;
    bool down;
    /// <summary>
    /// UserPaint with double buffering means OnPaint draws the whole face, and the flat style with
    /// zero border keeps the stock frame out of the way.
    /// </summary>
    internal SkinButton() { SetStyle(ControlStyles.UserPaint | ControlStyles.AllPaintingInWmPaint | ControlStyles.OptimizedDoubleBuffer, true); FlatStyle = FlatStyle.Flat; FlatAppearance.BorderSize = 0; TabStop = true; Cursor = Cursors.Hand; }
    protected override void OnMouseEnter(EventArgs e) { base.OnMouseEnter(e); Hot = true; Invalidate(); }
    protected override void OnMouseLeave(EventArgs e) { base.OnMouseLeave(e); Hot = down = false; Invalidate(); }
    protected override void OnMouseDown(MouseEventArgs e) { base.OnMouseDown(e); down = true; Invalidate(); }
    protected override void OnMouseUp(MouseEventArgs e) { base.OnMouseUp(e); down = false; Invalidate(); }
    protected override void OnPaint(PaintEventArgs e)
    {
        var g = e.Graphics; g.InterpolationMode = InterpolationMode.HighQualityBicubic;
        // Focus alone counts as active only while focus cues are shown, so a mouse click does not
        // leave the button lit.
        bool active = Enabled && (Hot || (Focused && ShowFocusCues));
        var r = ClientRectangle; var src = active ? Over : Normal;
        // Only this exact caption gets a fixed sheet region and drawn text; for any other Text,
        // only the sheet image is painted.
        bool pause = Text == "Приостановить";
        if (pause) src = new Rectangle(458, 428, 371, 46);
        // Pressing shrinks the target by 2 pixels per side, so a 100x40 face is drawn at 96x36,
        // offset by (2,2).
        if (down && Enabled) r.Inflate(-2, -2);
        g.DrawImage(Sheet, r, src, GraphicsUnit.Pixel);
        if (pause) TextRenderer.DrawText(g, Text, Font, r, Color.Wheat, TextFormatFlags.HorizontalCenter | TextFormatFlags.VerticalCenter);
        // When Normal equals Over, the sheet cannot show hover, so a warm translucent tint marks
        // it instead.
        if (!Enabled) using (var brush = new SolidBrush(Color.FromArgb(115, 13, 9, 7))) g.FillRectangle(brush, ClientRectangle);
        else if (active && (Normal == Over || pause)) using (var brush = new SolidBrush(Color.FromArgb(56, 255, 154, 44))) g.FillRectangle(brush, ClientRectangle);
        if (Focused && ShowFocusCues) ControlPaint.DrawFocusRectangle(g, Rectangle.Inflate(ClientRectangle, -5, -5), Color.Wheat, Color.Black);
    }
}

internal sealed class SelfUpdate
{
    const string Root = "https://updates.example/downloads/";
    internal Version Version; internal int Length; internal string Hash;
    internal static HttpClient Client(int seconds, int limit)
    {
        // With redirects off, only a direct answer from Root is accepted. Buffered reads larger
        // than limit bytes fail.
        var c = new HttpClient(new HttpClientHandler { AllowAutoRedirect = false }) {
            Timeout = TimeSpan.FromSeconds(seconds), MaxResponseContentBufferSize = limit };
        c.DefaultRequestHeaders.CacheControl = new CacheControlHeaderValue { NoCache = true };
        return c; }
    internal static SelfUpdate Parse(string file)
    {
        // The signed group is exactly the text the signature covers, and every field ends in a
        // newline. A 512-character Base64 signature decodes to 384 bytes. The length has at most 8
        // digits, so int.Parse cannot overflow.
        var m = Regex.Match(file, @"\A(?<signed>WR1\n(?<v>\d{1,5}\.\d{1,5}\.\d{1,5}\.\d{1,5})\n(?<n>[1-9][0-9]{0,7})\n(?<h>[0-9a-f]{64})\n)(?<sig>[A-Za-z0-9+/]{512})\n?\z", RegexOptions.CultureInvariant);
        if (!m.Success) throw new InvalidDataException("Неверный формат выпуска.");
        using (var modulus = new StreamReader(Launcher.Resource("Modulus")))
        using (var rsa = new RSACryptoServiceProvider(new CspParameters(24) { Flags = CspProviderFlags.CreateEphemeralKey }))
        {
            rsa.PersistKeyInCsp = false;
            // The key is built from the embedded modulus with exponent 65537. It is ephemeral and
            // not persisted, so nothing is left in a key container.
            rsa.ImportParameters(new RSAParameters { Modulus = Convert.FromBase64String(modulus.ReadToEnd()),
                Exponent = new byte[] { 1, 0, 1 } });
            if (!rsa.VerifyData(Encoding.ASCII.GetBytes(m.Groups["signed"].Value), "SHA256",
                Convert.FromBase64String(m.Groups["sig"].Value))) throw new InvalidDataException(
                "Неверная подпись выпуска.");
        }
        // Fields are read only after the signature has matched.
        var item = new SelfUpdate { Version = new Version(m.Groups["v"].Value),
            Length = int.Parse(m.Groups["n"].Value), Hash = m.Groups["h"].Value };
        // A note announcing more than 33554432 bytes is rejected, even if it is signed.
        if (item.Length > 33554432) throw new InvalidDataException("Неверный размер.");
        return item;
    }
    internal static async Task<SelfUpdate> Probe(CancellationToken stop)
    {
        using (HttpClient c = Client(8, 2048))
        using (var r = await c.GetAsync(Root + "launcher.txt", stop)) { r.EnsureSuccessStatusCode(); SelfUpdate item = Parse(await r.Content.ReadAsStringAsync()); return item.Version > Assembly.GetExecutingAssembly().GetName().Version ? item : null; }
    }
    internal static async Task Install(SelfUpdate item, CancellationToken stop)
    {
        // This repeats Probe's check, so a note that is not newer is refused even when passed in
        // directly.
        if (item.Version <= Assembly.GetExecutingAssembly().GetName().Version)
            throw new InvalidDataException();
        byte[] bytes;
        // The buffer limit is the signed length, so a larger body fails before any hashing.
        using (HttpClient c = Client(75, item.Length)) using (var r = await c.GetAsync(Root + "launcher/" + item.Hash + "/BelleNia.exe", stop)) { r.EnsureSuccessStatusCode(); bytes = await r.Content.ReadAsByteArrayAsync(); }
        // This is the last point where cancellation is honoured, because Replace does not take the
        // token.
        stop.ThrowIfCancellationRequested();
        Replace(item, bytes, Application.ExecutablePath, exe => {
            using (var p = Process.Start(new ProcessStartInfo(exe)
            { WorkingDirectory = Path.GetDirectoryName(exe), UseShellExecute = false }))
            { if (p == null) throw new IOException("Не удалось перезапустить лаунчер."); }
        });
    }
    internal static void Replace(SelfUpdate item, byte[] bytes, string exe, Action<string> restart)
    {
        // BitConverter gives "AB-CD-…", so dashes are removed and the result is lowercased to
        // match the regex's lowercase hex.
        using (SHA256 hash = SHA256.Create())
            if (bytes.Length != item.Length || BitConverter.ToString(hash.ComputeHash(bytes))
                .Replace("-", "").ToLowerInvariant() != item.Hash)
                throw new InvalidDataException("Контрольная сумма лаунчера не совпала.");
        // The GUID name keeps concurrent runs apart, and CreateNew throws rather than overwriting.
        string next = exe + "." + Guid.NewGuid().ToString("N") + ".new",
            backup = exe + ".bellenia-previous";
        try
        {
            using (FileStream n = new FileStream(next, FileMode.CreateNew,
                FileAccess.Write, FileShare.None)) { n.Write(bytes, 0, bytes.Length); n.Flush(true); }
            if (AssemblyName.GetAssemblyName(next).Version != item.Version)
                throw new InvalidDataException("Версия файла не совпала.");
            // Одновременный запуск нескольких лаунчеров не должен делать
            // несколько замен.
            using (FileStream serial = new FileStream(exe + ".update.lock",
                FileMode.OpenOrCreate, FileAccess.ReadWrite, FileShare.None,
                1, FileOptions.DeleteOnClose))
            {
                // Another launcher may have already finished the swap while this one waited for
                // the lock; in that case it only restarts.
                if (AssemblyName.GetAssemblyName(exe).Version >= item.Version)
                {
                    restart(exe);
                    return;
                }
                if (File.Exists(backup))
                {
                    // The backup path is cleared only if it holds an assembly with this launcher's
                    // name. GetAssemblyName throws for any other file.
                    if (AssemblyName.GetAssemblyName(backup).Name !=
                        Assembly.GetExecutingAssembly().GetName().Name)
                        throw new IOException("Путь резервной копии занят.");
                    File.Delete(backup);
                }
                // If moving the new file in fails, the backup is moved back so the executable path
                // is never left empty.
                File.Move(exe, backup);
                try { File.Move(next, exe); } catch { File.Move(backup, exe); throw; }
                // If the restart throws, the new file goes back to next, where finally deletes it,
                // and the backup is restored.
                try { restart(exe); }
                catch { File.Move(exe, next); File.Move(backup, exe); throw; }
            }
        }
        finally { if (File.Exists(next)) File.Delete(next); }
    }
}
