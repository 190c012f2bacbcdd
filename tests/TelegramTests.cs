/*
 * Runs MainForm and its settings dialog against the shared Telegram stub to test three things: the
 * boot message at start, the Get Chat ID button and the Test button. Each test uses its own bot
 * token, because the stub and its stored chats live across all tests of the class. Steps that
 * start a request wait on a predicate, such as a button being enabled again or the status leaving
 * its sending text, before checking the result.
 */
using System;
using System.Net;
using System.Net.Sockets;
using System.Windows.Forms;
using Xunit;

namespace TelegramBootNotifier.Tests
{
    public class TelegramTests : UiTest, IClassFixture<TelegramStub>
    {
        private readonly TelegramStub telegram;

        public TelegramTests(TelegramStub telegram)
        {
            this.telegram = telegram;
        }

        [Fact]
        public void BootMessageGoesToTheSavedChatOnlyWhenBothAreSet()
        {
            telegram.Write("1:boot", 5551234);
            WriteConfig("{\"Token\":\"1:boot\",\"ChatId\":\"5551234\"}");
            var form = new MainForm();
            // Ends once the stub holds a message; Assert.Single then proves that exactly one was
            // sent.
            Ui.Run(form, () => telegram.Messages("1:boot", 5551234).Count > 0);
            string text = Assert.Single(telegram.Messages("1:boot", 5551234));
            Assert.Contains("Компьютер был включен!", text);
            Assert.Contains(Environment.MachineName, text);
            Assert.Contains(Environment.UserName, text);

            // Any request at all would reach this listener.
            var listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            Environment.SetEnvironmentVariable("TELEGRAM_API_URL", "http://" + listener.LocalEndpoint);
            try
            {
                WriteConfig("{\"Token\":\"1:boot\",\"ChatId\":\"\"}");
                form = new MainForm();
                Ui.Run(form);
                Assert.False(listener.Pending());
            }
            finally
            {
                listener.Stop();
                // Restored because the remaining tests share the fixture's address.
                Environment.SetEnvironmentVariable("TELEGRAM_API_URL", telegram.Url);
            }
        }

        [Fact]
        public void GetChatIdTakesTheNewestUpdate()
        {
            var form = new MainForm();
            MainForm.SettingsForm dialog = null;
            // The test treats the button being enabled again as the sign that the request has
            // finished.
            Func<bool> done = () => Ui.Field<Button>(dialog, "btnGetChatId").Enabled;
            Func<string> chatId = () => Ui.Field<TextBox>(dialog, "txtChatId").Text;
            Func<string> status = () => Ui.Field<Label>(dialog, "lblStatus").Text;
            // Builds a step that fills the token and clicks; calling the built lambda inside
            // another step chains it after that step's own work.
            Func<string, Func<bool>> getChatId = token => () =>
            {
                Ui.Field<TextBox>(dialog, "txtToken").Text = token;
                Ui.Click(dialog, "btnGetChatId");
                return true;
            };
            // A private chat writes and 5551234 comes back. Once the bot is added to group
            // -100200, that newer update wins. A bot with no updates gives the no-messages text,
            // and an unknown token gives the API's Unauthorized description.
            Ui.Run(form,
                () => Ui.Menu(form, "Настройки"),
                () => (dialog = Ui.Dialog()) != null,
                () => { telegram.Write("2:chat", 5551234); return getChatId("2:chat")(); },
                done,
                () =>
                {
                    Assert.Equal("5551234", chatId());
                    Assert.Equal("Chat ID получен успешно!", status());
                    telegram.AddToGroup("2:chat", -100200);
                    return getChatId("2:chat")();
                },
                done,
                () => { Assert.Equal("-100200", chatId()); return getChatId("3:none")(); },
                done,
                () => { Assert.StartsWith("Нет сообщений от бота", status()); return getChatId("9:unknown")(); },
                done,
                () => { Assert.Equal("Ошибка: Unauthorized", status()); Ui.Click(dialog, "btnCancel"); return true; });
        }

        [Fact]
        public void TestMessageReachesTheChat()
        {
            telegram.Write("4:test", 5551234);
            var form = new MainForm();
            MainForm.SettingsForm dialog = null;
            Func<string> status = () => Ui.Field<Label>(dialog, "lblStatus").Text;
            Func<string, Func<bool>> test = chat => () =>
            {
                Ui.Field<TextBox>(dialog, "txtChatId").Text = chat;
                Ui.Click(dialog, "btnTest");
                return true;
            };
            // The status keeps its sending text until the reply has arrived.
            Func<bool> done = () => status() != "Отправляю тестовое сообщение...";
            Ui.Run(form,
                () => Ui.Menu(form, "Настройки"),
                () => (dialog = Ui.Dialog()) != null,
                () => { Ui.Field<TextBox>(dialog, "txtToken").Text = "4:test"; return test("5551234")(); },
                done,
                () =>
                {
                    Assert.Equal("Тестовое сообщение отправлено успешно!", status());
                    Assert.Contains("Тестовое сообщение от Boot Notifier", Assert.Single(telegram.Messages("4:test", 5551234)));
                    // Chat 777 never wrote to this bot, so the API error is shown after Ошибка:.
                    return test("777")();
                },
                done,
                () => { Assert.Equal("Ошибка: Bad Request: chat not found", status()); return true; },
                test(""),
                () => Ui.Box("Заполните все поля"),
                () =>
                {
                    // Still one message: neither the failed send to 777 nor the refused empty chat
                    // id added any.
                    Assert.Single(telegram.Messages("4:test", 5551234));
                    Ui.Click(dialog, "btnCancel");
                    return true;
                });
        }
    }
}
