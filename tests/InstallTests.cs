/*
 * Choosing a folder and installing the base game files from the portal stand-in: a full install,
 * a complete install found again, a repair of a ready folder, a paused install that resumes by range, and a
 * file whose hash does not match.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Threading;
using Xunit;

public class InstallTests
{
    static string Hash(string file)
    {   using (var sha = SHA256.Create()) return BitConverter.ToString(sha.ComputeHash(File.ReadAllBytes(file))).Replace("-", "").ToLowerInvariant(); }
    static string Served(string name)
    { return Hash(Path.Combine(Stand.Repo, "stubs/out/portal/base", name)); }
    static readonly string[] Files = { "Wow.exe", "Data/patch.MPQ", "Data/ruRU/speech-ruRU.MPQ", "Data/ruRU/locale-ruRU.MPQ" };

    [Fact]
    public void FolderChoiceRules()
    {   string empty = Stand.Folder(), ready = Stand.Folder(), refused = Stand.Folder(), locked = Stand.Folder();
        // Wow.exe together with Data makes a game folder; Wow.exe alone, as in refused, does not.
        File.WriteAllText(Path.Combine(ready, "Wow.exe"), "");
        Directory.CreateDirectory(Path.Combine(ready, "Data"));
        File.WriteAllText(Path.Combine(refused, "Wow.exe"), "");
        File.WriteAllText(Path.Combine(locked, ".bellenia-base.lock"), "");
        // An empty folder, a game folder and a folder holding only the base lock file are all
        // selectable.
        Assert.True(BaseInstaller.CanSelect(empty) && BaseInstaller.CanSelect(ready) && BaseInstaller.CanSelect(locked));
        // A loose Wow.exe without Data, a blank path and a folder that does not exist are refused.
        Assert.False(BaseInstaller.CanSelect(refused) || BaseInstaller.CanSelect(" ") || BaseInstaller.CanSelect(empty + "-missing"));
        Assert.True(Launcher.IsGameFolder(ready));
        Assert.False(Launcher.IsGameFolder(empty) || Launcher.IsGameFolder(refused) || Launcher.IsGameFolder(""));
        // No folder counts as managed before the installer has completed in it.
        Assert.False(BaseInstaller.IsManaged(empty) || BaseInstaller.IsManaged(ready) || BaseInstaller.IsManaged(""));
    }

    [Fact]
    public void FullInstallThenFindsItComplete()
    {   Stand.Settings("rate=0");
        string folder = Stand.Folder();
        var messages = new List<string>();
        new BaseInstaller(Stand.Base).Install(folder, messages.Add, CancellationToken.None);
        foreach (string name in Files) Assert.Equal(Served(name), Hash(Path.Combine(folder, name)));
        // A full install leaves the folder managed and still selectable.
        Assert.True(BaseInstaller.IsManaged(folder) && BaseInstaller.CanSelect(folder));
        Assert.Contains("Базовые файлы игры установлены.", messages);
        messages.Clear();
        new BaseInstaller(Stand.Base).Install(folder, messages.Add, CancellationToken.None);
        // A second run over the complete folder reports only the file-list fetch, with no download
        // or completion message.
        Assert.Equal(new[] { "Получаю список файлов полной игры…" }, messages);
    }

    [Fact]
    public void RepairOfReadyFolderFetchesOnlyRussianData()
    {   Stand.Settings("rate=0");
        string folder = Stand.Folder();
        File.WriteAllText(Path.Combine(folder, "Wow.exe"), "own");
        Directory.CreateDirectory(Path.Combine(folder, "Data"));
        var messages = new List<string>();
        new BaseInstaller(Stand.Base).Install(folder, messages.Add, CancellationToken.None);
        // Into a game folder of the user's own, only the two Russian data files are downloaded.
        Assert.Equal(new[] { "Загрузка · speech-ruRU.MPQ", "Загрузка · locale-ruRU.MPQ" }, messages.Where(m => m.StartsWith("Загрузка")));
        Assert.Equal("own", File.ReadAllText(Path.Combine(folder, "Wow.exe")));
        // The user's Wow.exe stays and patch.MPQ is not added; a .bellenia-ruRU.json file is
        // written, and the folder stays unmanaged.
        Assert.False(File.Exists(Path.Combine(folder, "Data/patch.MPQ")));
        Assert.True(File.Exists(Path.Combine(folder, ".bellenia-ruRU.json")));
        Assert.False(BaseInstaller.IsManaged(folder));
    }

    [Fact]
    public void PausedInstallResumesByRange()
    {   Stand.Settings("rate=524288");
        // At 524288 bytes per second the server sends 65536-byte chunks 125 ms apart, so Wow.exe's
        // 1536000 bytes take about three seconds, time enough to pause on the first progress.
        string folder = Stand.Folder(), part = Path.Combine(folder, "Wow.exe.bellenia-part");
        // The pause button cancels the install's token, as RunUpdateAsync hands it on.
        using (var pause = new CancellationTokenSource())
            Assert.ThrowsAny<OperationCanceledException>(() => new BaseInstaller(Stand.Base).Install(folder, m => { }, pause.Token,
                (count, total, speed) => { if (count > 0) pause.Cancel(); }));
        long kept = new FileInfo(part).Length, first = -1;
        Assert.True(kept > 0 && kept < 1536000);
        Stand.Settings("rate=0");
        new BaseInstaller(Stand.Base).Install(folder, m => { }, CancellationToken.None, (count, total, speed) => { if (first < 0) first = count; });
        // The resumed run's first progress count equals the kept length, so it asked for the rest
        // by range and got 206 from that offset.
        Assert.Equal(kept, first);
        Assert.Equal(Served("Wow.exe"), Hash(Path.Combine(folder, "Wow.exe")));
    }

    [Fact]
    public void FileWithWrongHashIsRefused()
    {   Stand.Settings("rate=0 broken=yes");
        string folder = Stand.Folder();
        // Stand.Settings puts rate and broken on separate lines; broken=yes makes the server flip
        // every file's last byte, so Wow.exe fails its check.
        var error = Assert.Throws<InvalidDataException>(() => new BaseInstaller(Stand.Base).Install(folder, m => { }, CancellationToken.None));
        Assert.Equal("Проверка SHA-256 не прошла: Wow.exe", error.Message);
        // A refused file leaves neither the final file nor its part file behind.
        Assert.False(File.Exists(Path.Combine(folder, "Wow.exe")) || File.Exists(Path.Combine(folder, "Wow.exe.bellenia-part")));
    }
}
