/*
 * The launcher window: it builds from the embedded placeholders, holds its seven buttons, shows a
 * saved folder again, and polls the realm status from the portal stand-in.
 */
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using System.Windows.Forms;
using Xunit;

public class WindowTests
{
    [Fact]
    public void WindowHoldsItsSevenButtonsAndEnterPlays()
    {   using (var window = Stand.Window())
        {   var buttons = window.Controls.OfType<Button>().ToArray();
            Assert.Equal(new[] { "Выбрать…", "Играть", "Проверить файлы", "Создать ярлык", "Сайт BelleNia", "Свернуть", "Закрыть" },
                buttons.Select(b => b.Text).ToArray());
            // Play, second in control order, is the AcceptButton, so Enter starts the game.
            Assert.Same(buttons[1], window.AcceptButton);
        }
    }

    [Fact]
    public void SavedFolderIsShownAgainOnlyWhileSelectable()
    {   string ready = Stand.Folder(), refused = Stand.Folder();
        File.WriteAllText(Path.Combine(ready, "Wow.exe"), "");
        Directory.CreateDirectory(Path.Combine(ready, "Data"));
        File.WriteAllText(Path.Combine(refused, "notes.txt"), "");
        Directory.CreateDirectory(Launcher.Home);
        string setting = Path.Combine(Launcher.Home, "game-directory.txt");
        // The saved folder ends with CRLF, which must not reach the shown text.
        File.WriteAllText(setting, ready + "\r\n");
        using (var window = Stand.Window()) Assert.Equal(ready, Stand.Get(window, "folderText"));
        File.WriteAllText(setting, refused);
        // A folder holding other files but no game is not selectable, so the prompt is shown
        // instead.
        using (var window = Stand.Window()) Assert.Equal("Выберите папку для игры", Stand.Get(window, "folderText"));
        // Removes the saved setting so later windows start without it.
        File.Delete(setting);
    }

    [Theory]
    [InlineData("realm=online:42", true, "Сервер в сети   ·   Онлайн  42")]
    [InlineData("realm=offline", false, "Сервер не в сети")]
    [InlineData("realm=malformed", null, "Статус недоступен")]
    public void RealmStatusFollowsThePortal(string setting, bool? online, string text)
    {   Stand.Settings(setting);
        using (var window = Stand.Window())
        {   Stand.Pump((Task)Stand.Call(window, "PollRealm"));
            Assert.Equal(online, Stand.Get(window, "online"));
            Assert.Equal(text, Stand.Get(window, "realmText"));
        }
    }
}
