/*
 * Drives the settings dialog from the tray menu and checks what Save, Cancel and Clear leave
 * behind. That covers config.json, the status labels on MainForm, and the TelegramBootNotifier
 * value under the current user's Run key, which holds the quoted executable path while autostart
 * is on. The constructor and Dispose both remove that value, so each test starts and ends without
 * it.
 */
using System.IO;
using System.Text.Json;
using System.Windows.Forms;
using Microsoft.Win32;
using Xunit;

namespace TelegramBootNotifier.Tests
{
    /// <summary>
    /// No config here holds both a token and a chat id when a MainForm starts, so no boot message
    /// is sent.
    /// </summary>
    public class SettingsTests : UiTest
    {
        private const string RunKey = @"SOFTWARE\Microsoft\Windows\CurrentVersion\Run";

        // Windows always has the Run key; Mono's registry starts empty. The key is opened anew for
        // each use: under Mono a key that stays open does not see what the program writes.
        public SettingsTests()
        {
            RemoveRunValue();
        }

        private static void RemoveRunValue()
        {
            // CreateSubKey also creates the Run key when it is missing, and DeleteValue with false
            // does not throw when the value is absent, so this works both before and after a test.
            using (var run = Registry.CurrentUser.CreateSubKey(RunKey))
                run.DeleteValue("TelegramBootNotifier", false);
        }

        private static object RunValue()
        {
            // GetValue returns null when the value is absent, which the tests read as autostart
            // off.
            using (var run = Registry.CurrentUser.OpenSubKey(RunKey))
                return run.GetValue("TelegramBootNotifier");
        }

        public override void Dispose()
        {
            // The Run key lies outside the temporary config folder that base.Dispose deletes, so
            // it needs its own cleanup.
            RemoveRunValue();
            base.Dispose();
        }

        /// <summary>
        /// Sets the three inputs of the open settings dialog through their private fields; a dialog
        /// must already be open, since Field on a null owner throws.
        /// </summary>
        private static void Fill(string token, string chatId, bool autoStart)
        {
            var dialog = Ui.Dialog();
            Ui.Field<TextBox>(dialog, "txtToken").Text = token;
            Ui.Field<TextBox>(dialog, "txtChatId").Text = chatId;
            Ui.Field<CheckBox>(dialog, "chkAutoStart").Checked = autoStart;
        }

        [Fact]
        public void SaveWritesConfigStatusAndRunValue()
        {
            var form = new MainForm();
            // Each step starts once the one before it returned true: open the dialog, save with
            // autostart on, answer the box and check, then save again with autostart off and wait
            // until the program has deleted the Run value.
            Ui.Run(form,
                () => Ui.Menu(form, "Настройки"),
                () => Ui.Dialog() != null,
                () => { Fill("5:save", "42", true); Ui.Click(Ui.Dialog(), "btnSave"); return true; },
                () => Ui.Box("Настройки сохранены!"),
                () =>
                {
                    var saved = JsonDocument.Parse(File.ReadAllText(ConfigFile)).RootElement;
                    Assert.Equal("5:save", saved.GetProperty("Token").GetString());
                    Assert.Equal("42", saved.GetProperty("ChatId").GetString());
                    Assert.True(saved.GetProperty("AutoStart").GetBoolean());
                    Assert.Equal("Токен бота: указан", Ui.Label(form, "Токен бота:"));
                    Assert.Equal("ID чата: указан", Ui.Label(form, "ID чата:"));
                    // Autostart on is stored as the executable path wrapped in double quotes.
                    Assert.Equal("\"" + Application.ExecutablePath + "\"", RunValue());
                    // Menu returns true, so this ends the step and opens the dialog again for the
                    // second save.
                    return Ui.Menu(form, "Настройки");
                },
                () => Ui.Dialog() != null,
                () => { Fill("5:save", "42", false); Ui.Click(Ui.Dialog(), "btnSave"); return true; },
                () => Ui.Box("Настройки сохранены!"),
                () => RunValue() == null);
        }

        [Fact]
        public void StartTakesAutoStartFromTheRunValue()
        {
            // OpenSubKey with true opens the key for writing; the constructor has already made
            // sure the key exists.
            using (var run = Registry.CurrentUser.OpenSubKey(RunKey, true))
                run.SetValue("TelegramBootNotifier", "\"" + Application.ExecutablePath + "\"");
            // The config says autostart is off while the Run value says on, and the checkbox must
            // follow the Run value.
            WriteConfig("{\"AutoStart\":false}");
            var form = new MainForm();
            Ui.Run(form,
                () => Ui.Menu(form, "Настройки"),
                () =>
                {
                    Assert.True(Ui.Field<CheckBox>(Ui.Dialog(), "chkAutoStart").Checked);
                    Ui.Click(Ui.Dialog(), "btnCancel");
                    return true;
                });
        }

        [Fact]
        public void SaveChecksBothFieldsWhileClearAndCancelWriteNothing()
        {
            // A token with an empty chat id, so no boot message goes out at start; the exact text
            // is kept to compare once the dialog is closed.
            WriteConfig("{\"AutoStart\":false,\"Token\":\"5:keep\",\"ChatId\":\"\"}");
            string before = File.ReadAllText(ConfigFile);
            var form = new MainForm();
            // Save with an empty token, then with an empty chat id, must each be refused with a
            // box. Clear, confirmed with Yes, empties the dialog, and Cancel then closes it.
            Ui.Run(form,
                () => Ui.Menu(form, "Настройки"),
                () => { Fill("", "42", true); Ui.Click(Ui.Dialog(), "btnSave"); return true; },
                () => Ui.Box("Введите токен бота"),
                () => { Fill("5:keep", "", true); Ui.Click(Ui.Dialog(), "btnSave"); return true; },
                () => Ui.Box("Введите ID чата"),
                () => { Ui.Click(Ui.Dialog(), "btnClear"); return true; },
                () => Ui.Box("Очистить все настройки?", DialogResult.Yes),
                () =>
                {
                    var dialog = Ui.Dialog();
                    Assert.Equal("", Ui.Field<TextBox>(dialog, "txtToken").Text);
                    Assert.Equal("", Ui.Field<TextBox>(dialog, "txtChatId").Text);
                    Assert.False(Ui.Field<CheckBox>(dialog, "chkAutoStart").Checked);
                    Assert.Equal("Настройки очищены", Ui.Field<Label>(dialog, "lblStatus").Text);
                    Ui.Click(dialog, "btnCancel");
                    return true;
                },
                () => Ui.Dialog() == null);
            // The file is unchanged and no Run value was written, although chkAutoStart was
            // checked during both refused saves.
            Assert.Equal(before, File.ReadAllText(ConfigFile));
            Assert.Null(RunValue());
        }
    }
}
