/*
 * One instance is an xUnit class fixture, so it is shared by all tests of TelegramTests and
 * disposed after the last of them. The constructor must finish before any test runs, because the
 * program reads the API address from the environment. Tests use the /user endpoints to act as a
 * person and to read back what a bot sent.
 */
using System;
using System.Collections.Generic;
using System.Collections.Specialized;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Text.Json;

namespace TelegramBootNotifier.Tests
{
    /// <summary>
    /// Runs stubs/telegram_api.py on a free port with the bots the tests use, and points the
    /// program at it through TELEGRAM_API_URL.
    /// </summary>
    public sealed class TelegramStub : IDisposable
    {
        private readonly Process server;
        /// <summary>
        /// One WebClient serves all calls to the /user endpoints; UTF-8 is set so that Cyrillic
        /// message texts decode correctly.
        /// </summary>
        private readonly WebClient client = new WebClient { Encoding = Encoding.UTF8 };

        public string Url { get; }

        public TelegramStub()
        {
            int port = FreePort();
            // Four folders up from the test output folder, where the stubs folder is expected to
            // sit.
            string script = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "..", "..", "..", "..", "stubs", "telegram_api.py");
            // Each --bot registers one token, and each test uses its own token so that their chats
            // and messages do not mix.
            server = Process.Start(new ProcessStartInfo("python3",
                script + " --port " + port + " --bot 1:boot --bot 2:chat --bot 3:none --bot 4:test")
            {
                UseShellExecute = false,
                RedirectStandardOutput = true
            });
            server.StandardOutput.ReadLine();  // the stand-in says it listens
            Url = "http://127.0.0.1:" + port;
            Environment.SetEnvironmentVariable("TELEGRAM_API_URL", Url);
        }

        /// <summary>
        /// Binding port 0 lets the OS pick a free loopback port, which is read back and released
        /// for python3 to use.
        /// </summary>
        public static int FreePort()
        {
            var listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            int port = ((IPEndPoint)listener.LocalEndpoint).Port;
            listener.Stop();
            return port;
        }

        /// <summary>A person writes to the bot from the private chat chatId.</summary>
        public void Write(string bot, long chatId)
        {
            // Posts a form with the token, the chat id and /start, so the bot gets an update from
            // that chat.
            client.UploadValues(Url + "/user/write", new NameValueCollection { { "bot", bot }, { "chat_id", chatId.ToString() }, { "text", "/start" } });
        }

        public void AddToGroup(string bot, long chatId)
        {
            client.UploadValues(Url + "/user/add-to-group", new NameValueCollection { { "bot", bot }, { "chat_id", chatId.ToString() } });
        }

        /// <summary>The texts that the bot sent to the chat, oldest first.</summary>
        public List<string> Messages(string bot, long chatId)
        {
            // Expects a JSON object whose result field is an array of strings.
            string json = client.DownloadString(Url + "/user/messages?bot=" + bot + "&chat_id=" + chatId);
            return JsonDocument.Parse(json).RootElement.GetProperty("result").EnumerateArray().Select(e => e.GetString()).ToList();
        }

        public void Dispose()
        {
            // Cleared first so that no later code reaches the killed server through a stale
            // address.
            Environment.SetEnvironmentVariable("TELEGRAM_API_URL", null);
            server.Kill();
            server.Dispose();
        }
    }
}
