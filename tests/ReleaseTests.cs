/*
 * The client release through the updater script and the update stand-in: --check, a reused
 * release, a broken one, and Play on an empty folder up to the client stand-in.
 */
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using Xunit;

public class ReleaseTests
{
    [Fact]
    public void CheckWritesTheReleaseWhichIsThenReused()
    {   Stand.Settings("rate=0");
        string cache = Stand.Folder(), result = Path.Combine(cache, "result.txt");
        // --check takes a cache folder and a result file, exits 0 on success and writes the
        // release folder's path into the result file.
        Assert.Equal(0, Stand.Launcher("--check " + cache + " " + result));
        string release = File.ReadAllText(result);
        Assert.True(File.Exists(Path.Combine(release, "benilla.exe")) && File.Exists(Path.Combine(release, "patch-W.MPQ")));
        var stages = new List<string>();
        // Prepare on the same cache returns that folder and reports only the check stage.
        Assert.Equal(release, Launcher.Prepare(cache, stages.Add));
        Assert.Equal(new[] { "check" }, stages);
    }

    [Fact]
    public void BrokenReleaseFailsTheCheck()
    {   Stand.Settings("rate=0 broken=yes");
        string cache = Stand.Folder(), result = Path.Combine(cache, "result.txt");
        // With every served file's last byte flipped, --check exits 1 and writes the checksum
        // error for benilla.exe into the result file.
        Assert.Equal(1, Stand.Launcher("--check " + cache + " " + result));
        Assert.Contains("Ошибка обновления клиента. Контрольная сумма файла benilla.exe не совпала.", File.ReadAllText(result));
    }

    [Fact]
    public void PlayInstallsPreparesAndStartsTheClient()
    {   Stand.Settings("rate=0");
        string folder = Stand.Folder(), record = Path.Combine(folder, "benilla-run.txt");
        // The steps of RunUpdateAsync(true) for a folder that the install makes managed.
        new BaseInstaller(Stand.Base).Install(folder, m => { }, CancellationToken.None);
        // The release cache lives in .bellenia-client inside the game folder; no stage callback is
        // given.
        string release = Launcher.Prepare(Path.Combine(folder, ".bellenia-client"), null);
        BaseInstaller.PlaceClient(release, folder);
        Launcher.Play(folder, folder);
        Stand.Pump(() => File.Exists(record));
        Assert.True(BaseInstaller.IsManaged(folder) && File.Exists(Path.Combine(folder, "patch-W.MPQ")));
        // No arguments, the game folder as working folder, the realm host on port 3724, a
        // benilla-config home and the placed patch-W.MPQ.
        Assert.Equal(new[] { "args=", "cwd=" + folder, "WOW_INSTALL=" + folder, "WOW_HOST=realm.example:3724",
            "BENILLA_HOME=" + Path.Combine(folder, "benilla-config"), "BENILLA_EXTRA_MPQ=" + Path.Combine(folder, "patch-W.MPQ") },
            File.ReadAllLines(record));
        // With no Config.wtf beforehand, Play creates one holding only the locale line.
        Assert.Equal("SET locale \"ruRU\"\r\n", File.ReadAllText(Path.Combine(folder, "benilla-config/WTF/Config.wtf")));
    }
}
