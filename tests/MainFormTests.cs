/*
 * Runs MainForm under Ui.Run in a fresh config folder and checks what the tray and status window
 * show. The checks cover the tray icon and its four menu items, and the token and chat id labels
 * read from config.json. They also cover the window, which starts hidden and goes back to the tray
 * on Скрыть в трей or Close, the About box text, and that Выход, which Ui.Run always adds as the
 * last step, hides the icon.
 */
using System.Linq;
using System.Windows.Forms;
using Xunit;

namespace TelegramBootNotifier.Tests
{
    public class MainFormTests : UiTest
    {
        [Fact]
        public void StartSitsInTrayAndReadsConfig()
        {
            // A token without a chat id, so the two labels differ: the token reads указан and the
            // chat id reads не указан.
            WriteConfig("{\"Token\":\"123:abc\"}");
            var form = new MainForm();
            Ui.Run(form, () =>
            {
                Assert.True(Ui.Field<NotifyIcon>(form, "trayIcon").Visible);
                Assert.Equal(new[] { "Показать окно", "Настройки", "О программе", "Выход" },
                    Ui.Field<ContextMenuStrip>(form, "trayMenu").Items.OfType<ToolStripMenuItem>().Select(i => i.Text));
                Assert.Equal("Токен бота: указан", Ui.Label(form, "Токен бота:"));
                Assert.Equal("ID чата: не указан", Ui.Label(form, "ID чата:"));
                // Returning true lets Ui.Run go on to its closing Выход step; a step that returns
                // false is tried again on the next tick.
                return true;
            });

            // A config that is not JSON reads as if it were empty: the form still starts and both
            // labels show не указан.
            WriteConfig("not json");
            form = new MainForm();
            Ui.Run(form, () =>
            {
                Assert.Equal("Токен бота: не указан", Ui.Label(form, "Токен бота:"));
                Assert.Equal("ID чата: не указан", Ui.Label(form, "ID чата:"));
                return true;
            });
        }

        [Fact]
        public void StatusWindowStartsHiddenShowsAndHidesToTray()
        {
            var form = new MainForm();
            bool shown = false;
            form.Shown += (s, e) => shown = true;
            // The first step returns false until Shown has fired, so the checks run only after the
            // form's first show, which still leaves it off screen.
            Ui.Run(form, () => shown, () =>
            {
                Assert.False(Ui.OnScreen(form));
                Assert.True(Ui.Field<NotifyIcon>(form, "trayIcon").Visible);
                Ui.Menu(form, "Показать окно");
                Assert.True(Ui.OnScreen(form));
                form.Controls.OfType<Button>().First(b => b.Text == "Скрыть в трей").PerformClick();
                Assert.False(Ui.OnScreen(form));
                Ui.Menu(form, "Показать окно");
                // Close only hides the window again, and the form is not disposed, so the tray
                // icon keeps working until Выход.
                form.Close();
                Assert.False(Ui.OnScreen(form));
                Assert.False(form.IsDisposed);
                return true;
            });
        }

        [Fact]
        public void AboutShowsTheVersion()
        {
            var form = new MainForm();
            // Ui.Box returns false until the About box is open, then checks its text and answers
            // OK, after which Выход runs.
            Ui.Run(form, () => Ui.Menu(form, "О программе"), () => Ui.Box("Telegram Boot Notifier v1.0"));
        }

        [Fact]
        public void ExitRemovesTheTrayIconAndEndsTheProgram()
        {
            var form = new MainForm();
            // With no steps, Ui.Run only clicks Выход; its return shows that Application.Run
            // ended.
            Ui.Run(form);
            Assert.False(Ui.Field<NotifyIcon>(form, "trayIcon").Visible);
        }
    }
}
