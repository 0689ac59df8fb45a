/*
 * The launcher window: it builds from the embedded placeholders and holds its seven buttons.
 */
using System.Linq;
using System.Windows.Forms;
using Xunit;

public class WindowTests
{
    [Fact]
    public void WindowHoldsItsSevenButtons()
    {   using (var window = new LauncherWindow())
            Assert.Equal(new[] { "Выбрать…", "Играть", "Проверить файлы", "Создать ярлык", "Сайт BelleNia", "Свернуть", "Закрыть" },
                window.Controls.OfType<Button>().Select(b => b.Text).ToArray());
    }
}
