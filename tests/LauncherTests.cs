/*
 * Play's Config.wtf rule and the shortcut's copy of the launcher.
 */
using System.IO;
using Xunit;

public class LauncherTests
{
    [Fact]
    public void PlaySetsTheLocaleLine()
    {   string release = Stand.Folder(), wtf = Path.Combine(release, "benilla-config/WTF/Config.wtf");
        File.Copy(Path.Combine(Stand.Repo, "stubs/out/benilla/benilla.exe"), Path.Combine(release, "benilla.exe"));
        Directory.CreateDirectory(Path.GetDirectoryName(wtf));
        File.WriteAllText(wtf, "SET gxWindow \"1\"\r\n  set LOCALE \"enUS\"\r\nSET realmName \"x\"");
        Launcher.Play(release, release);
        // The indented, differently cased locale line is rewritten in place as SET locale "ruRU";
        // other lines and CRLF endings stay.
        Assert.Equal("SET gxWindow \"1\"\r\nSET locale \"ruRU\"\r\nSET realmName \"x\"", File.ReadAllText(wtf));
        File.WriteAllText(wtf, "SET gxWindow \"1\"");
        Launcher.Play(release, release);
        // Without such a line, one is appended after a CRLF and ends with CRLF.
        Assert.Equal("SET gxWindow \"1\"\r\nSET locale \"ruRU\"\r\n", File.ReadAllText(wtf));
    }

    [Fact]
    public void ShortcutCopiesTheLauncherBeforeTheLink()
    {   string home = Stand.Folder();
        // The .lnk step needs COM (WScript.Shell), which Mono lacks, so the command ends with 1.
        Assert.Equal(1, Stand.Launcher("--shortcut", home));
        // Stand.Launcher set XDG_DATA_HOME to home, so the byte-equal copy is expected under
        // home/BelleNia/Launcher.
        Assert.Equal(File.ReadAllBytes(Path.Combine(System.AppDomain.CurrentDomain.BaseDirectory, "BelleNia.exe")),
            File.ReadAllBytes(Path.Combine(home, "BelleNia/Launcher/BelleNia.exe")));
    }
}
