/*
 * Runs as a tray program that sends one Telegram Bot API message when it starts. The constructor
 * loads the JSON config from the per-user application data folder and takes the autostart flag
 * from the current user's Run registry key. If both a token and a chat id are present, it posts
 * the boot message and reports the outcome in a tray balloon. The main window is an information
 * page that starts hidden. The tray menu reopens it, opens the modal settings dialog, shows the
 * about box, or exits. After the settings dialog closes with OK, the edited values are copied into
 * the shared config, written to JSON, applied to the registry and reflected in the status labels.
 */
using System;
using System.Drawing;
using System.IO;
using System.Net.Http;
using System.Reflection;
using System.Text;
using System.Text.Json;
using System.Windows.Forms;
using Microsoft.Win32;

namespace TelegramBootNotifier
{
    /// <summary>
    /// Holds the shared config and tray icon that every handler reads. Closing the window only
    /// hides it, so the process keeps running until the tray Exit item calls Application.Exit.
    /// </summary>
    public class MainForm : Form
    {
        private NotifyIcon trayIcon;
        private ContextMenuStrip trayMenu;
        /// <summary>
        /// Full path of config.json under the roaming application data folder, in a
        /// TelegramBootNotifier subfolder; both LoadConfig and SaveConfig use it.
        /// </summary>
        private string configFile;
        /// <summary>
        /// LoadConfig can replace this whole object, so every use reads the current instance
        /// through this field instead of keeping its own copy.
        /// </summary>
        private Config config;
        /// <summary>
        /// One client for the form's lifetime; only SendBootMessage uses it, since the settings
        /// dialog has its own.
        /// </summary>
        private HttpClient httpClient;
        /// <summary>
        /// True while the window sits in the tray. ShowForm does nothing when it is false, and
        /// OnShown hides the form again while it is true.
        /// </summary>
        private bool isHidden = false;

        // Адрес Bot API: TELEGRAM_API_URL, если задана (например, локальная замена сервера)
        private static string ApiUrl =>
            Environment.GetEnvironmentVariable("TELEGRAM_API_URL") ?? "https://api.telegram.org";
        
        /// <summary>
        /// Serialized with System.Text.Json using the property names as written. Any property
        /// missing from the file keeps the default below.
        /// </summary>
        private class Config
        {
            /// <summary>
            /// Saved to JSON, but at startup CheckAutoStart overwrites it with whether the registry
            /// Run value exists.
            /// </summary>
            public bool AutoStart { get; set; } = false;
            public string Token { get; set; } = "";
            public string ChatId { get; set; } = "";
        }

        /// <summary>
        /// The order of steps matters. The config must be loaded before the interface is built,
        /// because the labels capture its values once. The tray icon must exist before the boot
        /// message is sent, because the results are shown as balloons on it.
        /// </summary>
        public MainForm()
        {
            // Устанавливаем иконку формы
            SetFormIcon();
            
            // Настройка формы
            this.Size = new Size(500, 380);
            this.Text = "Telegram Boot Notifier";
            this.FormBorderStyle = FormBorderStyle.FixedSingle;
            this.MaximizeBox = false;
            this.MinimizeBox = true;
            this.ShowIcon = true;
            this.ShowInTaskbar = true;
            this.StartPosition = FormStartPosition.CenterScreen;
            this.BackColor = Color.White;
            
            // Инициализация
            configFile = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), 
                                     "TelegramBootNotifier", "config.json");
            // Must be created before SendBootMessage runs, since that method posts through this
            // client.
            httpClient = new HttpClient();
            
            // Загрузка конфига
            config = new Config();
            // A missing or unreadable file leaves the default Config created above, so the later
            // Token and ChatId checks see empty strings.
            LoadConfig();
            
            // Создаем интерфейс
            CreateInfoInterface();
            
            // Инициализация иконки в трее
            InitializeTrayIcon();
            
            // Проверка автозапуска
            CheckAutoStart();

            // Отправка сообщения если настроено
            if (!string.IsNullOrEmpty(config.Token) && !string.IsNullOrEmpty(config.ChatId))
            {
                // Not awaited. The async method runs up to its first await, the constructor
                // carries on, and the outcome arrives later as a success or error balloon.
                SendBootMessage();
            }

            // Minimized and left out of the taskbar before the handle exists, so the window does
            // not flash at startup. OnShown hides it again, because Application.Run shows the main
            // form anyway.
            WindowState = FormWindowState.Minimized;
            // Taken out of the taskbar so that only the tray icon represents the program while it
            // is hidden.
            ShowInTaskbar = false;
            Hide();
            // Marks the tray state that OnShown and ShowForm depend on.
            isHidden = true;
        }
        
        /// <summary>
        /// Prefers icon.ico in the directory of the executing assembly. If the file is absent, or
        /// any step throws (including a malformed icon file), it falls back to the icon drawn by
        /// CreateFormIcon.
        /// </summary>
        private void SetFormIcon()
        {
            try
            {
                // Ищем файл icon.ico рядом с exe
                string exePath = Assembly.GetExecutingAssembly().Location;
                string exeDir = Path.GetDirectoryName(exePath);
                string iconPath = Path.Combine(exeDir, "icon.ico");
                
                if (File.Exists(iconPath))
                {
                    this.Icon = new Icon(iconPath);
                }
                else
                {
                    // Создаем иконку программно
                    CreateFormIcon();
                }
            }
            catch (Exception ex)
            {
                Console.WriteLine("Ошибка загрузки иконки: " + ex.Message);
                CreateFormIcon();
            }
        }
        
        /// <summary>
        /// Draws a 32x32 blue square with a white bold T and turns the bitmap into an Icon through
        /// a native icon handle.
        /// </summary>
        private void CreateFormIcon()
        {
            Bitmap bmp = new Bitmap(32, 32);
            using (Graphics g = Graphics.FromImage(bmp))
            {
                g.Clear(Color.Blue);
                g.FillRectangle(Brushes.Blue, 0, 0, 32, 32);
                g.DrawString("T", new Font("Arial", 16, FontStyle.Bold), Brushes.White, new PointF(8, 4));
            }
            this.Icon = Icon.FromHandle(bmp.GetHicon());
        }

        /// <summary>
        /// Builds a fixed layout of absolutely positioned controls inside the 500x380 window. The
        /// token and chat id lines only say whether a value is set and never show the value itself.
        /// </summary>
        private void CreateInfoInterface()
        {
            // Заголовок
            var lblTitle = new Label()
            {
                Text = "Telegram Boot Notifier",
                Font = new Font("Arial", 16, FontStyle.Bold),
                ForeColor = Color.Blue,
                Location = new Point(50, 20),
                Size = new Size(400, 30),
                TextAlign = ContentAlignment.MiddleCenter
            };

            // Автор
            var lblAuthor = new Label()
            {
                Text = "Автор: Иван Образцов",
                Font = new Font("Arial", 11, FontStyle.Bold),
                Location = new Point(50, 60),
                Size = new Size(400, 20),
                TextAlign = ContentAlignment.MiddleCenter
            };

            // Описание
            var lblDescription = new Label()
            {
                Text = "Программа для отправки уведомлений в Telegram\nпри включении компьютера",
                Font = new Font("Arial", 10),
                Location = new Point(50, 90),
                Size = new Size(400, 40),
                TextAlign = ContentAlignment.MiddleCenter
            };

            // Информация о настройке
            var lblInfoSetup = new Label()
            {
                Text = "Текущие настройки:",
                Font = new Font("Arial", 10, FontStyle.Bold),
                Location = new Point(50, 140),
                Size = new Size(400, 20),
                TextAlign = ContentAlignment.MiddleCenter
            };

            // The "Токен бота:" prefix is what UpdateStatusLabels searches for when refreshing
            // this label, so the two texts must stay in step.
            var lblTokenStatus = new Label()
            {
                Text = "Токен бота: " + (string.IsNullOrEmpty(config.Token) ? "не указан" : "указан"),
                Font = new Font("Arial", 9),
                Location = new Point(50, 170),
                Size = new Size(400, 20),
                TextAlign = ContentAlignment.MiddleCenter
            };

            // Same arrangement as the token label: UpdateStatusLabels finds this label by its "ID
            // чата:" prefix.
            var lblChatIdStatus = new Label()
            {
                Text = "ID чата: " + (string.IsNullOrEmpty(config.ChatId) ? "не указан" : "указан"),
                Font = new Font("Arial", 9),
                Location = new Point(50, 190),
                Size = new Size(400, 20),
                TextAlign = ContentAlignment.MiddleCenter
            };

            var lblWebsite = new Label()
            {
                Text = "Сайт:",
                Font = new Font("Arial", 9),
                Location = new Point(50, 220),
                Size = new Size(50, 20)
            };

            var lblWebsiteLink = new LinkLabel()
            {
                Text = "https://tools.example",
                Font = new Font("Arial", 9),
                Location = new Point(100, 220),
                Size = new Size(350, 20)
            };
            lblWebsiteLink.LinkClicked += (s, e) => {
                System.Diagnostics.Process.Start("https://tools.example");
            };

            var lblGithub = new LinkLabel()
            {
                Text = "GitHub: https://github.com/sample-dev",
                Font = new Font("Arial", 9),
                Location = new Point(50, 250),
                Size = new Size(400, 20),
                TextAlign = ContentAlignment.MiddleCenter
            };
            lblGithub.LinkClicked += (s, e) => {
                System.Diagnostics.Process.Start("https://github.com/sample-dev");
            };

            // Подсказка
            var lblHint = new Label()
            {
                Text = "Для настройки нажмите правой кнопкой\nна иконке в системном трее (рядом с часами)",
                Font = new Font("Arial", 9),
                Location = new Point(50, 280),
                Size = new Size(400, 40),
                TextAlign = ContentAlignment.MiddleCenter,
                ForeColor = Color.Gray
            };

            // Кнопка скрытия в трей
            var btnHideToTray = new Button()
            {
                Text = "Скрыть в трей",
                Location = new Point(200, 320),
                Size = new Size(100, 30),
                BackColor = Color.LightBlue
            };
            // Hides to the tray instead of closing, so the tray icon and process stay alive.
            btnHideToTray.Click += (s, e) => HideToTray();

            // Each control is added once, at the top level of the form; UpdateStatusLabels scans
            // this collection and nothing nested.
            this.Controls.AddRange(new Control[] {
                lblTitle, lblAuthor, lblDescription, 
                lblInfoSetup, lblTokenStatus, lblChatIdStatus,
                lblWebsite, lblWebsiteLink, lblGithub, lblHint, 
                btnHideToTray
            });
        }

        /// <summary>
        /// Builds the tray context menu and the NotifyIcon, then shows a start balloon for two
        /// seconds. Any exception is reported in a message box instead of stopping the constructor.
        /// </summary>
        private void InitializeTrayIcon()
        {
            try
            {
                // Создаем контекстное меню
                trayMenu = new ContextMenuStrip();
                
                var menuShow = new ToolStripMenuItem("Показать окно", null, OnShowClick);
                var menuSettings = new ToolStripMenuItem("Настройки", null, OnSettingsClick);
                var menuAbout = new ToolStripMenuItem("О программе", null, OnAboutClick);
                var menuExit = new ToolStripMenuItem("Выход", null, OnExitClick);
                
                // The separators split the menu into three groups: opening the window, settings
                // and about, and exit.
                trayMenu.Items.AddRange(new ToolStripItem[] {
                    menuShow,
                    new ToolStripSeparator(),
                    menuSettings,
                    menuAbout,
                    new ToolStripSeparator(),
                    menuExit
                });

                // Создаем иконку в трее
                trayIcon = new NotifyIcon()
                {
                    Icon = CreateTrayIcon(),
                    Text = "Telegram Boot Notifier\nАвтор: Иван Образцов\ntools.example",
                    ContextMenuStrip = trayMenu,
                    Visible = true
                };

                // Обработчики событий
                trayIcon.DoubleClick += TrayIcon_DoubleClick;
                trayIcon.MouseClick += TrayIcon_MouseClick;

                // Показываем уведомление
                trayIcon.ShowBalloonTip(2000, "Telegram Boot Notifier", 
                    "Программа запущена в фоновом режиме", ToolTipIcon.Info);
            }
            catch (Exception ex)
            {
                MessageBox.Show("Ошибка создания иконки в трее: " + ex.Message, "Ошибка", 
                              MessageBoxButtons.OK, MessageBoxIcon.Error);
            }
        }

        /// <summary>
        /// Returns the form icon when one is set, which SetFormIcon has normally done already. The
        /// drawn 16x16 fallback runs only when the form has no icon, and the system application
        /// icon is used if drawing fails.
        /// </summary>
        private Icon CreateTrayIcon()
        {
            try
            {
                // Пытаемся использовать иконку формы
                if (this.Icon != null)
                {
                    return this.Icon;
                }
                
                // Создаем собственную иконку
                Bitmap bmp = new Bitmap(16, 16);
                using (Graphics g = Graphics.FromImage(bmp))
                {
                    g.Clear(Color.Transparent);
                    
                    // Фон
                    g.FillRectangle(Brushes.Blue, 0, 0, 16, 16);
                    
                    // Буква T
                    g.DrawString("T", new Font("Arial", 10, FontStyle.Bold), 
                               Brushes.White, new PointF(4, 2));
                }

                // Конвертируем Bitmap в Icon через Handle
                return Icon.FromHandle(bmp.GetHicon());
            }
            catch
            {
                // Запасная иконка
                return SystemIcons.Application;
            }
        }

        /// <summary>
        /// A file that holds the JSON literal null deserializes to null and is replaced by
        /// defaults. Malformed JSON or a read error is logged to the console and also gives
        /// defaults. Property matching is case-sensitive, so a file containing {"token":"x"} leaves
        /// Token empty.
        /// </summary>
        private void LoadConfig()
        {
            try
            {
                if (File.Exists(configFile))
                {
                    string json = File.ReadAllText(configFile, Encoding.UTF8);
                    config = JsonSerializer.Deserialize<Config>(json);
                    if (config == null) config = new Config();
                }
            }
            catch (Exception ex)
            {
                Console.WriteLine("Ошибка загрузки конфига: " + ex.Message);
                config = new Config();
            }
        }

        /// <summary>
        /// Creates the folder on the first save and writes indented JSON with the keys Token,
        /// ChatId and AutoStart. Failures are shown in a message box and not rethrown.
        /// </summary>
        private void SaveConfig()
        {
            try
            {
                string dir = Path.GetDirectoryName(configFile);
                if (!Directory.Exists(dir))
                    Directory.CreateDirectory(dir);

                var options = new JsonSerializerOptions { WriteIndented = true };
                string json = JsonSerializer.Serialize(config, options);
                File.WriteAllText(configFile, json, Encoding.UTF8);
            }
            catch (Exception ex)
            {
                MessageBox.Show("Ошибка сохранения: " + ex.Message, "Ошибка", 
                              MessageBoxButtons.OK, MessageBoxIcon.Error);
            }
        }

        /// <summary>
        /// Only checks whether a value named TelegramBootNotifier exists under the Run key; its
        /// contents are not compared with the current executable path. If the key is missing or
        /// reading fails, the value loaded from the file stays.
        /// </summary>
        private void CheckAutoStart()
        {
            try
            {
                using (RegistryKey key = Registry.CurrentUser.OpenSubKey(
                    @"SOFTWARE\Microsoft\Windows\CurrentVersion\Run", false))
                {
                    if (key != null)
                    {
                        object value = key.GetValue("TelegramBootNotifier");
                        config.AutoStart = (value != null);
                    }
                }
            }
            catch { }
        }

        /// <summary>
        /// Opens the Run key for writing. When AutoStart is on it writes the quoted executable
        /// path, and when it is off it removes the value.
        /// </summary>
        private void UpdateAutoStart()
        {
            try
            {
                using (RegistryKey key = Registry.CurrentUser.OpenSubKey(
                    @"SOFTWARE\Microsoft\Windows\CurrentVersion\Run", true))
                {
                    if (key != null)
                    {
                        if (config.AutoStart)
                        {
                            // The quotes keep a path that contains spaces together as one command
                            // when Windows launches it at logon.
                            key.SetValue("TelegramBootNotifier", "\"" + Application.ExecutablePath + "\"");
                        }
                        else
                        {
                            // Passing false means a value that is already absent is not treated as
                            // an error.
                            key.DeleteValue("TelegramBootNotifier", false);
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                MessageBox.Show("Ошибка автозапуска: " + ex.Message, "Ошибка", 
                              MessageBoxButtons.OK, MessageBoxIcon.Error);
            }
        }

        /// <summary>
        /// Builds a text message with the local time, machine name and user name, and posts it as a
        /// form-urlencoded sendMessage request. The success balloon appears only when the reply
        /// parses and its "ok" field is true; every failure ends in the error balloon.
        /// </summary>
        private async void SendBootMessage()
        {
            // Repeats the constructor's check so the method can be called on its own without
            // sending with empty credentials.
            if (string.IsNullOrEmpty(config.Token) || string.IsNullOrEmpty(config.ChatId))
                return;

            try
            {
                // The format is day.month.year followed by 24-hour time, each field zero-padded.
                string dateTime = DateTime.Now.ToString("dd.MM.yyyy HH:mm:ss");
                string message = "🖥\uFE0F Компьютер был включен!\n" +
                               "📅 Дата и время: " + dateTime + "\n" +
                               "💻 Имя ПК: " + Environment.MachineName + "\n" +
                               "👤 Пользователь: " + Environment.UserName;

                // The address is built from the API base, then /bot, the token, and the method
                // name /sendMessage.
                string url = ApiUrl + "/bot" + config.Token + "/sendMessage";
                
                // The text is escaped with Uri.EscapeDataString, so line breaks, spaces and emoji
                // become UTF-8 percent escapes inside the form body.
                var parameters = new StringContent(
                    "chat_id=" + config.ChatId + "&text=" + 
                    Uri.EscapeDataString(message),
                    Encoding.UTF8,
                    "application/x-www-form-urlencoded");

                // A wrong token or chat id gets "ok": false from Telegram. Its description goes to
                // the catch below, which shows it in the tray as it does a network failure.
                var response = await httpClient.PostAsync(url, parameters);
                var content = await response.Content.ReadAsStringAsync();
                // A reply that is not JSON throws JsonException, and a reply without "ok" throws
                // KeyNotFoundException. The catch shows both in the error balloon.
                using (JsonDocument doc = JsonDocument.Parse(content))
                {
                    if (!doc.RootElement.GetProperty("ok").GetBoolean())
                        throw new Exception(doc.RootElement.GetProperty("description").GetString());
                }
                
                trayIcon.ShowBalloonTip(3000, "Сообщение отправлено",
                    "Telegram уведомление о включении ПК отправлено",
                    ToolTipIcon.Info);
            }
            catch (Exception ex)
            {
                trayIcon.ShowBalloonTip(3000, "Ошибка отправки", ex.Message, ToolTipIcon.Error);
            }
        }

        // Обработчики событий
        private void TrayIcon_DoubleClick(object sender, EventArgs e)
        {
            ShowForm();
        }

        /// <summary>
        /// Only the right button opens the menu, at the cursor position. A left single click does
        /// nothing, and a double click opens the window.
        /// </summary>
        private void TrayIcon_MouseClick(object sender, MouseEventArgs e)
        {
            if (e.Button == MouseButtons.Right)
            {
                trayMenu.Show(Cursor.Position);
            }
        }

        private void OnShowClick(object sender, EventArgs e)
        {
            ShowForm();
        }

        private void OnSettingsClick(object sender, EventArgs e)
        {
            ShowSettings();
        }

        private void OnAboutClick(object sender, EventArgs e)
        {
            ShowAbout();
        }

        private void OnExitClick(object sender, EventArgs e)
        {
            ExitApplication();
        }

        /// <summary>
        /// Acts only while the form is in the tray. If the window is already visible, calling this
        /// neither restores nor focuses it.
        /// </summary>
        private void ShowForm()
        {
            if (isHidden)
            {
                Show();
                WindowState = FormWindowState.Normal;
                ShowInTaskbar = true;
                BringToFront();
                isHidden = false;
            }
        }

        private void HideToTray()
        {
            // ShowInTaskbar first: changing it makes the window anew, and Mono maps a window that
            // is made anew even while the form is hidden.
            ShowInTaskbar = false;
            Hide();
            isHidden = true;
            // A short one-second balloon confirms that the window went to the tray rather than the
            // program exiting.
            trayIcon.ShowBalloonTip(1000, "Telegram Boot Notifier", 
                "Программа скрыта в трей", ToolTipIcon.Info);
        }

        /// <summary>
        /// The dialog receives the current values before ShowDialog and copies them into its fields
        /// in OnLoad. On Cancel the config is left untouched and nothing is written.
        /// </summary>
        private void ShowSettings()
        {
            using (var settingsForm = new SettingsForm())
            {
                settingsForm.Token = config.Token;
                settingsForm.ChatId = config.ChatId;
                settingsForm.AutoStart = config.AutoStart;

                if (settingsForm.ShowDialog() == DialogResult.OK)
                {
                    config.Token = settingsForm.Token;
                    config.ChatId = settingsForm.ChatId;
                    config.AutoStart = settingsForm.AutoStart;

                    // Saves the file first and then applies the registry change; each step reports
                    // its own error and the sequence continues.
                    SaveConfig();
                    UpdateAutoStart();

                    // Обновляем статус
                    UpdateStatusLabels();
                    
                    MessageBox.Show("Настройки сохранены!", "Успех", 
                                  MessageBoxButtons.OK, MessageBoxIcon.Information);
                }
            }
        }

        /// <summary>
        /// Finds the two status labels by the text they currently show and rewrites them from the
        /// config. For example, after a token is saved, "Токен бота: не указан" becomes "Токен
        /// бота: указан".
        /// </summary>
        private void UpdateStatusLabels()
        {
            foreach (Control control in this.Controls)
            {
                if (control is Label label)
                {
                    if (label.Text.Contains("Токен бота:"))
                    {
                        label.Text = "Токен бота: " + (string.IsNullOrEmpty(config.Token) ? "не указан" : "указан");
                    }
                    else if (label.Text.Contains("ID чата:"))
                    {
                        label.Text = "ID чата: " + (string.IsNullOrEmpty(config.ChatId) ? "не указан" : "указан");
                    }
                }
            }
        }

        /// <summary>
        /// Static text only; nothing here reads the config.
        /// </summary>
        private void ShowAbout()
        {
            MessageBox.Show(
                "Telegram Boot Notifier v1.0\n\n" +
                "Автор: Иван Образцов\n" +
                "Бесплатная программа с открытым исходным кодом\n\n" +
                "Сайт: https://tools.example\n" +
                "GitHub: https://github.com/sample-dev\n\n" +
                "При каждом включении компьютера отправляет\n" +
                "сообщение в Telegram указанному боту.\n\n" +
                "Сообщение содержит:\n" +
                "• Дата и время включения\n" +
                "• Имя компьютера\n" +
                "• Имя пользователя",
                "О программе",
                MessageBoxButtons.OK,
                MessageBoxIcon.Information);
        }

        /// <summary>
        /// The tray icon is hidden before exiting so it does not stay in the notification area
        /// after the process ends. Application.Exit closes the form with a reason other than
        /// UserClosing, so OnFormClosing lets it close.
        /// </summary>
        private void ExitApplication()
        {
            trayIcon.Visible = false;
            Application.Exit();
        }

        // Переопределяем метод закрытия
        protected override void OnFormClosing(FormClosingEventArgs e)
        {
            // UserClosing covers the title-bar close button and Alt+F4. Those are cancelled and
            // turned into hiding, while closes with other reasons, such as a Windows shutdown, go
            // through.
            if (e.CloseReason == CloseReason.UserClosing)
            {
                e.Cancel = true;
                HideToTray();
            }
            base.OnFormClosing(e);
        }

        protected override void OnShown(EventArgs e)
        {
            base.OnShown(e);
            // Application.Run makes the form visible after the constructor called Hide, and after
            // Load. This undoes that once it is shown, while it is still meant to sit in the tray.
            if (isHidden)
            {
                Hide();
            }
        }

        // Форма настроек
        public class SettingsForm : Form
        {
            /// <summary>
            /// The controls are kept in fields because the handlers read and change them after
            /// InitializeComponent has run.
            /// </summary>
            private TextBox txtToken;
            private TextBox txtChatId;
            private CheckBox chkAutoStart;
            private Button btnSave;
            private Button btnCancel;
            private Button btnTest;
            private Button btnClear;
            private Button btnGetChatId;
            /// <summary>
            /// A separate client belonging to the dialog, released through the Disposed handler in
            /// the constructor.
            /// </summary>
            private HttpClient httpClient;
            private Label lblStatus;
            
            /// <summary>
            /// These carry values both ways. The caller sets them before ShowDialog, and
            /// BtnSave_Click overwrites them just before closing with OK.
            /// </summary>
            public string Token { get; set; }
            public string ChatId { get; set; }
            public bool AutoStart { get; set; }

            public SettingsForm()
            {
                // Runs before the caller has set Token and ChatId, so the values it copies into
                // the boxes are still null. OnLoad copies them again once they are set.
                InitializeComponent();
                httpClient = new HttpClient();
                this.Disposed += (s, ev) => httpClient.Dispose();
            }

            /// <summary>
            /// Builds the dialog with absolute positions. The Get Chat ID button starts disabled
            /// and follows whether the token box has text.
            /// </summary>
            private void InitializeComponent()
            {
                this.Text = "Настройки Telegram Boot Notifier";
                this.Size = new Size(450, 350);
                this.StartPosition = FormStartPosition.CenterScreen;
                this.FormBorderStyle = FormBorderStyle.FixedDialog;
                this.MaximizeBox = false;
                this.MinimizeBox = false;

                var lblToken = new Label()
                {
                    Text = "Токен бота:",
                    Location = new Point(20, 20),
                    Size = new Size(100, 20)
                };

                txtToken = new TextBox()
                {
                    Location = new Point(130, 17),
                    Size = new Size(240, 20),
                    PasswordChar = '*'
                };
                txtToken.TextChanged += TxtToken_TextChanged;

                var lblChatId = new Label()
                {
                    Text = "ID чата:",
                    Location = new Point(20, 50),
                    Size = new Size(100, 20)
                };

                txtChatId = new TextBox()
                {
                    Location = new Point(130, 47),
                    Size = new Size(240, 20)
                };

                chkAutoStart = new CheckBox()
                {
                    Text = "Запускать с Windows",
                    Location = new Point(20, 80),
                    Size = new Size(200, 25)
                };

                btnGetChatId = new Button()
                {
                    Text = "Получить Chat ID",
                    Location = new Point(20, 110),
                    Size = new Size(120, 30),
                    BackColor = Color.DodgerBlue,
                    ForeColor = Color.White,
                    Enabled = false
                };
                btnGetChatId.Click += BtnGetChatId_Click;

                btnClear = new Button()
                {
                    Text = "Очистить",
                    Location = new Point(150, 110),
                    Size = new Size(80, 30),
                    BackColor = Color.Orange,
                    ForeColor = Color.White
                };
                btnClear.Click += BtnClear_Click;

                btnTest = new Button()
                {
                    Text = "Тест",
                    Location = new Point(240, 110),
                    Size = new Size(80, 30),
                    BackColor = Color.Blue,
                    ForeColor = Color.White
                };
                btnTest.Click += BtnTest_Click;

                btnCancel = new Button()
                {
                    Text = "Отмена",
                    Location = new Point(330, 110),
                    Size = new Size(80, 30)
                };
                btnCancel.Click += (s, ev) => { this.DialogResult = DialogResult.Cancel; this.Close(); };

                btnSave = new Button()
                {
                    Text = "Сохранить",
                    Location = new Point(330, 150),
                    Size = new Size(80, 30),
                    BackColor = Color.Green,
                    ForeColor = Color.White
                };
                btnSave.Click += BtnSave_Click;

                lblStatus = new Label()
                {
                    Text = "",
                    Location = new Point(20, 150),
                    Size = new Size(300, 30),
                    Font = new Font("Arial", 9),
                    ForeColor = Color.Gray
                };

                var lblInstructions = new Label()
                {
                    Text = "Инструкция:\n" +
                           "1. Создайте бота через @BotFather и получите токен\n" +
                           "2. Напишите вашему боту любое сообщение\n" +
                           "3. Нажмите 'Получить Chat ID' (нужен токен)\n" +
                           "4. Или получите Chat ID вручную:\n" +
                           "   Отправьте боту /start, затем перейдите по ссылке:\n" +
                           "   https://api.telegram.org/botВАШ_ТОКЕН/getUpdates\n" +
                           "   Найдите 'chat':{'id':ЧИСЛО}",
                    Location = new Point(20, 190),
                    Size = new Size(400, 120),
                    Font = new Font("Arial", 8),
                    ForeColor = Color.DarkBlue
                };

                // Устанавливаем значения из свойств
                txtToken.Text = Token;
                txtChatId.Text = ChatId;
                chkAutoStart.Checked = AutoStart;
                
                CheckGetChatIdButton();

                this.Controls.AddRange(new Control[] {
                    lblToken, txtToken,
                    lblChatId, txtChatId,
                    chkAutoStart,
                    btnGetChatId, btnClear, btnTest, btnCancel, btnSave,
                    lblStatus, lblInstructions
                });
            }

            /// <summary>
            /// Runs during ShowDialog, after the caller has set the properties, and moves them into
            /// the controls. The explicit button check covers the case where the token text does
            /// not change, because no TextChanged event is raised then.
            /// </summary>
            protected override void OnLoad(EventArgs e)
            {
                base.OnLoad(e);
                txtToken.Text = Token;
                txtChatId.Text = ChatId;
                chkAutoStart.Checked = AutoStart;
                CheckGetChatIdButton();
            }

            private void TxtToken_TextChanged(object sender, EventArgs e)
            {
                CheckGetChatIdButton();
            }

            private void CheckGetChatIdButton()
            {
                // The button is enabled only when the token box is not empty. This runs on every
                // token edit and when the dialog loads; after a request, the finally in
                // BtnGetChatId_Click enables it on its own.
                btnGetChatId.Enabled = !string.IsNullOrEmpty(txtToken.Text);
            }

            /// <summary>
            /// Calls getUpdates with the typed token and reads only the last update in the result.
            /// For example, with three updates, index 2 is read. The chat id is taken from
            /// message.chat.id, or else from my_chat_member.chat.id. If the last update has
            /// neither, the "no messages" status appears even when earlier updates contained a
            /// chat.
            /// </summary>
            private async void BtnGetChatId_Click(object sender, EventArgs e)
            {
                if (string.IsNullOrEmpty(txtToken.Text))
                {
                    MessageBox.Show("Введите токен бота", "Ошибка", 
                                  MessageBoxButtons.OK, MessageBoxIcon.Warning);
                    return;
                }

                try
                {
                    lblStatus.Text = "Получаю Chat ID...";
                    lblStatus.ForeColor = Color.Blue;
                    // Disabled while the request is pending so the same click cannot start a
                    // second overlapping request.
                    btnGetChatId.Enabled = false;

                    string url = ApiUrl + "/bot" + txtToken.Text + "/getUpdates";
                    var response = await httpClient.GetAsync(url);
                    
                    var content = await response.Content.ReadAsStringAsync();
                    using (JsonDocument doc = JsonDocument.Parse(content))
                    {
                        var root = doc.RootElement;
                        
                        if (root.GetProperty("ok").GetBoolean())
                        {
                            var result = root.GetProperty("result");
                            if (result.GetArrayLength() > 0)
                            {
                                var lastUpdate = result[result.GetArrayLength() - 1];
                                if (lastUpdate.TryGetProperty("message", out var message) &&
                                    message.TryGetProperty("chat", out var chat) &&
                                    chat.TryGetProperty("id", out var id))
                                {
                                    // Read as Int64, so negative group ids and ids beyond the
                                    // Int32 range keep their exact value.
                                    long chatId = id.GetInt64();
                                    txtChatId.Text = chatId.ToString();
                                    lblStatus.Text = "Chat ID получен успешно!";
                                    lblStatus.ForeColor = Color.Green;
                                    return;
                                }
                                if (lastUpdate.TryGetProperty("my_chat_member", out var myChatMember) &&
                                    myChatMember.TryGetProperty("chat", out var memberChat) &&
                                    memberChat.TryGetProperty("id", out var memberId))
                                {
                                    long chatId = memberId.GetInt64();
                                    txtChatId.Text = chatId.ToString();
                                    lblStatus.Text = "Chat ID получен успешно!";
                                    lblStatus.ForeColor = Color.Green;
                                    return;
                                }
                            }

                            lblStatus.Text = "Нет сообщений от бота. Напишите боту любое сообщение.";
                            lblStatus.ForeColor = Color.Orange;
                        }
                        else
                        {
                            // An "ok": false reply is reported in the status label with Telegram's
                            // own description, without a message box.
                            string description = root.GetProperty("description").GetString();
                            lblStatus.Text = "Ошибка: " + description;
                            lblStatus.ForeColor = Color.Red;
                        }
                    }
                }
                catch (Exception ex)
                {
                    lblStatus.Text = "Ошибка получения: " + ex.Message;
                    lblStatus.ForeColor = Color.Red;
                }
                finally
                {
                    // Runs on every exit path, including the early returns after success, and
                    // re-enables the button whatever the token box holds.
                    btnGetChatId.Enabled = true;
                }
            }

            /// <summary>
            /// Clears only the controls. Nothing is saved until Save is pressed, so Cancel
            /// afterwards keeps the earlier config.
            /// </summary>
            private void BtnClear_Click(object sender, EventArgs e)
            {
                if (MessageBox.Show("Очистить все настройки?", "Подтверждение", 
                                  MessageBoxButtons.YesNo, MessageBoxIcon.Question) == DialogResult.Yes)
                {
                    txtToken.Text = "";
                    txtChatId.Text = "";
                    chkAutoStart.Checked = false;
                    lblStatus.Text = "Настройки очищены";
                    lblStatus.ForeColor = Color.Gray;
                }
            }

            /// <summary>
            /// Sends a test message with the values typed in the boxes, not the saved config. It
            /// reports only in the status label and leaves DialogResult unchanged.
            /// </summary>
            private async void BtnTest_Click(object sender, EventArgs e)
            {
                if (string.IsNullOrEmpty(txtToken.Text) || string.IsNullOrEmpty(txtChatId.Text))
                {
                    MessageBox.Show("Заполните все поля", "Ошибка", 
                                  MessageBoxButtons.OK, MessageBoxIcon.Warning);
                    return;
                }

                try
                {
                    lblStatus.Text = "Отправляю тестовое сообщение...";
                    lblStatus.ForeColor = Color.Blue;

                    string dateTime = DateTime.Now.ToString("dd.MM.yyyy HH:mm:ss");
                    string message = "✅ Тестовое сообщение от Boot Notifier\n" +
                                   "📅 Дата и время: " + dateTime + "\n" +
                                   "💻 Имя ПК: " + Environment.MachineName;

                    string url = ApiUrl + "/bot" + txtToken.Text + "/sendMessage";
                    
                    var parameters = new StringContent(
                        "chat_id=" + txtChatId.Text + "&text=" + 
                        Uri.EscapeDataString(message),
                        Encoding.UTF8,
                        "application/x-www-form-urlencoded");

                    // The reply is read, so a wrong token or chat ID shows Telegram's description
                    // here.
                    var response = await httpClient.PostAsync(url, parameters);
                    // The body is read whatever the HTTP status, because Telegram's error replies
                    // also carry "ok" and "description".
                    var content = await response.Content.ReadAsStringAsync();
                    
                    using (JsonDocument doc = JsonDocument.Parse(content))
                    {
                        var root = doc.RootElement;
                        if (root.GetProperty("ok").GetBoolean())
                        {
                            lblStatus.Text = "Тестовое сообщение отправлено успешно!";
                            lblStatus.ForeColor = Color.Green;
                        }
                        else
                        {
                            string description = root.GetProperty("description").GetString();
                            lblStatus.Text = "Ошибка: " + description;
                            lblStatus.ForeColor = Color.Red;
                        }
                    }
                }
                catch (Exception ex)
                {
                    lblStatus.Text = "Ошибка отправки: " + ex.Message;
                    lblStatus.ForeColor = Color.Red;
                }
            }

            /// <summary>
            /// Both fields must be non-empty. Only then are the values copied to the public
            /// properties and DialogResult set to OK, which is what ShowSettings checks.
            /// </summary>
            private void BtnSave_Click(object sender, EventArgs e)
            {
                if (string.IsNullOrEmpty(txtToken.Text))
                {
                    MessageBox.Show("Введите токен бота", "Ошибка", 
                                  MessageBoxButtons.OK, MessageBoxIcon.Warning);
                    return;
                }

                if (string.IsNullOrEmpty(txtChatId.Text))
                {
                    MessageBox.Show("Введите ID чата или нажмите 'Получить Chat ID'", "Ошибка", 
                                  MessageBoxButtons.OK, MessageBoxIcon.Warning);
                    return;
                }

                this.Token = txtToken.Text;
                this.ChatId = txtChatId.Text;
                this.AutoStart = chkAutoStart.Checked;
                this.DialogResult = DialogResult.OK;
                this.Close();
            }
        }
    }

    internal static class Program
    {
        /// <summary>
        /// Windows Forms needs a single-threaded apartment for COM-based features such as dialogs
        /// and the clipboard.
        /// </summary>
        [STAThread]
        static void Main()
        {
            Application.EnableVisualStyles();
            Application.SetCompatibleTextRenderingDefault(false);
            // Run makes the main form visible, which is why OnShown hides it again. The message
            // loop then lasts until ExitApplication calls Application.Exit.
            Application.Run(new MainForm());
        }
    }
}
