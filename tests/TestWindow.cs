using System;
using System.Reflection;
using System.Threading;
using System.Windows.Forms;
using MobileConnect.Core;
using MainWindow = RemoteAccess2.MainWindow;
using Util;
using Xunit;

namespace MobileConnect.Tests
{
    /// <summary>
    /// A MainWindow behind the manufacturer check, as Program.Main makes it, run on a thread of its
    /// own; its handlers are driven on that thread, and Answer replies to the dialogs it opens.
    /// </summary>
    class TestWindow : IDisposable
    {
        const BindingFlags Any = BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance | BindingFlags.Static;
        public MainWindow Window;
        public Dialogs Dialogs;
        public Action<Form> Answer = form => Dialogs.Press(form, "OK");
        readonly Thread thread;

        /// <summary>Saves the settings the window will load, then starts it.</summary>
        public TestWindow(bool autoStart = false, bool startMinimized = false, bool eulaAccepted = true, bool preventSleep = false, bool http = true)
        {
            Settings.autoStart = autoStart;
            Settings.isEulaAccepted = eulaAccepted;
            Settings.preventSleep = preventSleep;
            Settings.enableHttpServer = http;
            Settings.autoAcceptAll = Settings.autoAcceptWifi = Settings.autoRejectOthers = false;
            Settings.saveSettings();
            typeof(MainWindow).GetField("exitCalled", Any).SetValue(null, false);
            var loaded = new ManualResetEvent(false);
            thread = new Thread(() =>
            {
                Dialogs = new Dialogs(form => Answer(form));
                Window = new MainWindow();
                Window.StartMinimized = startMinimized;
                Window.Shown += (s, e) => loaded.Set();
                Application.Run(Window);
                Dialogs.Dispose();
                loaded.Set();
            });
            thread.Start();
            Assert.True(loaded.WaitOne(20000));
        }

        public static void StoreDemoLicence()
        {
            AppInstance.LicenseProvider.ActivateDemoLicense();
        }

        /// <summary>Runs one of the window's own handlers on its thread.</summary>
        public object Call(string method, params object[] args)
        {
            object result = null;
            Window.Invoke((Action)(() => result = typeof(MainWindow).GetMethod(method, Any).Invoke(Window, args)));
            return result;
        }

        public void Click(string handler)
        {
            Call(handler, Window, EventArgs.Empty);
        }

        public T Get<T>(string field)
        {
            return (T)typeof(MainWindow).GetField(field, Any).GetValue(Window);
        }

        public bool Ended(int milliseconds = 10000)
        {
            return thread.Join(milliseconds);
        }

        public static bool Until(Func<bool> condition, int milliseconds = 15000)
        {
            return SpinWait.SpinUntil(condition, milliseconds);
        }

        public void Dispose()
        {
            if (!Ended(0))
            {
                // An enable or disable that a monitor's thread runs holds the window's lock while it
                // waits for the window's thread; Exit takes that lock too, so let it finish first.
                Assert.True(Until(() => { if (!Monitor.TryEnter(Window)) return false; Monitor.Exit(Window); return true; }));
                Click("mnuExit_Click");
                Assert.True(Ended());
            }
            Detach(AppInstance.syncMonitor, "SyncStart");
            Detach(AppInstance.syncMonitor, "SyncEnd");
            Detach(AppInstance.sleepMonitor, "WokeUp");
            Settings.settingsChanged -= (Settings.noParamHandler)Delegate.CreateDelegate(typeof(Settings.noParamHandler), Window, "settingsChanged");
        }

        /// <summary>Takes this window's handlers off a static monitor, as if its process had ended.</summary>
        public void Detach(object monitor, string name)
        {
            FieldInfo field = monitor.GetType().GetField(name, Any);
            var handlers = (Delegate)field.GetValue(monitor);
            foreach (Delegate handler in handlers == null ? new Delegate[0] : handlers.GetInvocationList())
                if (handler.Target == Window)
                    handlers = Delegate.Remove(handlers, handler);
            field.SetValue(monitor, handlers);
        }

        /// <summary>Raises a monitor's event, as the monitor does.</summary>
        public static void Raise(object monitor, string name)
        {
            var handlers = (EventHandler)monitor.GetType().GetField(name, Any).GetValue(monitor);
            handlers(monitor, EventArgs.Empty);
        }
    }
}
