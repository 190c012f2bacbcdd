using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Runtime.ExceptionServices;
using System.Windows.Forms;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace TelegramBootNotifier.Tests
{
    /// <summary>
    /// Each test gets its own config folder: XDG_CONFIG_HOME points at a temporary folder, so no
    /// user's config.json is touched.
    /// </summary>
    public abstract class UiTest : IDisposable
    {
        private readonly string home = Path.Combine(Path.GetTempPath(), Path.GetRandomFileName());

        protected string ConfigFile => Path.Combine(home, "TelegramBootNotifier", "config.json");

        protected UiTest()
        {
            Environment.SetEnvironmentVariable("XDG_CONFIG_HOME", home);
        }

        protected void WriteConfig(string json)
        {
            Directory.CreateDirectory(Path.GetDirectoryName(ConfigFile));
            File.WriteAllText(ConfigFile, json);
        }

        public virtual void Dispose()
        {
            if (Directory.Exists(home)) Directory.Delete(home, true);
        }
    }

    /// <summary>Drives the program as a user does, through its tray menu, dialogs and boxes.</summary>
    public static class Ui
    {
        /// <summary>
        /// Runs the form under Application.Run, as Program.Main does. A WinForms timer starts the
        /// steps one by one, also inside the modal loop of a dialog or box that an earlier step
        /// opened; a step that returns false is tried again on the next tick. After the last step
        /// the tray menu's Выход ends the program.
        /// </summary>
        public static void Run(MainForm form, params Func<bool>[] steps)
        {
            var queue = new Queue<Func<bool>>(steps);
            queue.Enqueue(() => Menu(form, "Выход"));
            Func<bool> pending = null;
            bool posted = false;
            ExceptionDispatchInfo error = null;
            var deadline = DateTime.Now.AddSeconds(20);
            var timer = new Timer { Interval = 100 };
            Action<Exception> fail = ex =>
            {
                error = error ?? ExceptionDispatchInfo.Capture(ex);
                queue.Clear();
                Field<NotifyIcon>(form, "trayIcon").Visible = false;
                foreach (var open in Application.OpenForms.Cast<Form>().Where(f => f.Modal).ToList())
                    open.DialogResult = DialogResult.Cancel;
            };
            timer.Tick += (s, e) =>
            {
                // Under Mono, Application.Exit ends only the innermost loop: it waits for the
                // answered dialogs and boxes to close.
                if (error != null) Application.Exit();
                if (posted || error != null) return;
                if (DateTime.Now > deadline)
                    fail(new TimeoutException("the program is still running, steps left: " + queue.Count));
                var step = pending ?? (queue.Count > 0 ? queue.Dequeue() : null);
                pending = null;
                if (step == null) return;
                // The step runs outside the Tick handler: Mono does not tick a timer again while
                // its handler runs, so a box that the step opened would never be answered.
                posted = true;
                form.BeginInvoke((Action)(() =>
                {
                    posted = false;
                    try { if (!step()) pending = step; }
                    catch (Exception ex) { fail(ex); }
                }));
            };
            timer.Start();
            Application.Run(form);
            timer.Dispose();
            error?.Throw();
        }

        public static T Field<T>(object owner, string name)
        {
            return (T)owner.GetType().GetField(name, BindingFlags.NonPublic | BindingFlags.Instance).GetValue(owner);
        }

        /// <summary>Whether the form's window is mapped on the X display, as Mono's own window record says.</summary>
        public static bool OnScreen(Form form)
        {
            var hwnd = typeof(Form).Assembly.GetType("System.Windows.Forms.Hwnd")
                .GetMethod("ObjectFromHandle", BindingFlags.Public | BindingFlags.Static).Invoke(null, new object[] { form.Handle });
            return Field<bool>(hwnd, "mapped");
        }

        public static bool Menu(MainForm form, string text)
        {
            Field<ContextMenuStrip>(form, "trayMenu").Items.Cast<ToolStripItem>().First(i => i.Text == text).PerformClick();
            return true;
        }

        /// <summary>The settings dialog that Настройки opened, or null while none is open.</summary>
        public static MainForm.SettingsForm Dialog()
        {
            return Application.OpenForms.OfType<MainForm.SettingsForm>().FirstOrDefault();
        }

        public static void Click(Form dialog, string button)
        {
            Field<Button>(dialog, button).PerformClick();
        }

        /// <summary>The text of the label that starts with prefix, found as UpdateStatusLabels finds it.</summary>
        public static string Label(Control parent, string prefix)
        {
            return parent.Controls.OfType<Label>().First(l => l.Text.StartsWith(prefix)).Text;
        }

        /// <summary>
        /// False while no message box is open; else checks that its text holds expected and
        /// closes it with answer.
        /// </summary>
        public static bool Box(string expected, DialogResult answer = DialogResult.OK)
        {
            var box = Application.OpenForms.Cast<Form>().FirstOrDefault(f => f.GetType().Name == "MessageBoxForm");
            if (box == null) return false;
            Assert.Contains(expected, Field<string>(box, "msgbox_text"));
            box.DialogResult = answer;
            return true;
        }
    }
}
