/*
 * The launcher's self-update against the update stand-in, which serves a note signed for a build
 * of version 1.0.1.0: the note's rules, Replace's refusals, and a shown window that replaces its own
 * executable and starts again.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Security.Cryptography;
using System.Threading;
using Xunit;

public class SelfUpdateTests
{
    static string Note()
    {   using (var http = SelfUpdate.Client(8, 2048)) return http.GetStringAsync("https://updates.example/downloads/launcher.txt").GetAwaiter().GetResult(); }

    [Fact]
    public async System.Threading.Tasks.Task NoteIsTakenOnlyWithItsSignatureAndForm()
    {   Stand.Settings("rate=0");
        string note = Note();
        Assert.Equal(new Version(1, 0, 1, 0), SelfUpdate.Parse(note).Version);
        Assert.Equal(new Version(1, 0, 1, 0), (await SelfUpdate.Probe(CancellationToken.None)).Version);
        // Changing any signed line, here the version, breaks the signature.
        Assert.Equal("Неверная подпись выпуска.", Assert.Throws<InvalidDataException>(() => SelfUpdate.Parse(note.Replace("1.0.1.0", "1.0.2.0"))).Message);
        // A changed first line is reported as a format error instead.
        Assert.Equal("Неверный формат выпуска.", Assert.Throws<InvalidDataException>(() => SelfUpdate.Parse(note.Replace("WR1", "WR2"))).Message);
    }

    [Fact]
    public void ReplaceRefusesWrongHashOrVersion()
    {   Stand.Settings("rate=0");
        string folder = Stand.Folder(), exe = Path.Combine(folder, "BelleNia.exe");
        byte[] current = File.ReadAllBytes(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "BelleNia.exe"));
        File.WriteAllBytes(exe, current);
        var note = SelfUpdate.Parse(Note());
        // Any restart fails the test, since both attempts must be refused first.
        Action<string> restart = path => { throw new Exception("No restart expected."); };
        // The note describes the newer build, so the current bytes fail the hash check.
        Assert.Equal("Контрольная сумма лаунчера не совпала.", Assert.Throws<InvalidDataException>(() => SelfUpdate.Replace(note, current, exe, restart)).Message);
        using (var sha = SHA256.Create())
        {   note.Length = current.Length;
            note.Hash = BitConverter.ToString(sha.ComputeHash(current)).Replace("-", "").ToLowerInvariant();
        }
        Assert.Equal("Версия файла не совпала.", Assert.Throws<InvalidDataException>(() => SelfUpdate.Replace(note, current, exe, restart)).Message);
        // Both refusals leave only the original executable, with no backup or temporary file.
        Assert.Equal(new[] { exe }, Directory.GetFiles(folder));
    }

    [Fact]
    public void ShownWindowInstallsTheNewerBuildAndRestarts()
    {   Stand.Settings("rate=0");
        string folder = Stand.Folder(), exe = Path.Combine(folder, "BelleNia.exe");
        File.Copy(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "BelleNia.exe"), exe);
        // A display of its own keeps the launcher's X connection apart from this runner's.
        var start = new ProcessStartInfo("xvfb-run", "-a mono BelleNia.exe") { UseShellExecute = false, WorkingDirectory = folder };
        start.EnvironmentVariables["XDG_DATA_HOME"] = folder;
        using (Process.Start(start))
        try { Stand.Pump(() => File.Exists(exe + ".bellenia-previous") && !File.Exists(exe + ".update.lock")); }
        finally { Process.Start("pkill", "-f " + exe).WaitForExit(); }
        Assert.Equal(new Version(1, 0, 1, 0), AssemblyName.GetAssemblyName(exe).Version);
        Assert.Equal(new Version(1, 0, 0, 0), AssemblyName.GetAssemblyName(exe + ".bellenia-previous").Version);
    }
}
