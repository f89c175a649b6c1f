using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Reflection;
using System.Threading;
using System.Windows.Forms;

using Microsoft.Win32;
using Newtonsoft.Json;
using Xunit;

namespace brinevo.Tests
{
    // The hosts that the program finds on a Windows desktop, made here once for all tests: a temporary
    // HOME, the two registry keys it opens, and the feed stub (stubs/feed.py) reached through http_proxy.
    public class Desktop : IDisposable
    {
        /// <summary>
        /// Assumes the test assembly sits four folders below the folder that holds stubs.
        /// </summary>
        public static readonly string Stubs = Path.Combine(Path.GetDirectoryName(typeof(Desktop).Assembly.Location), "..", "..", "..", "..", "stubs");
        /// <summary>
        /// A fresh folder per fixture, so no two test runs share a HOME.
        /// </summary>
        public readonly string Home = Path.Combine(Path.GetTempPath(), "brinevo-" + Guid.NewGuid().ToString("N"));
        public readonly string Edition;
        // the one thread of the windows, as the program has it: Mono's X11 driver takes no second one
        public readonly Control UI = new Control();
        // exceptions that ended a thread of the program: the test host lets it run on, Windows would end it
        public readonly List<object> Unhandled = new List<object>();
        private Process feed;
        private List<string> views = new List<string>();

        public Desktop()
        {
            Edition = Path.Combine(Home, "edition");
            Directory.CreateDirectory(Edition);
            Environment.SetEnvironmentVariable("HOME", Home);
            // Subscribed before any thread of the program starts, so none of their exceptions is
            // missed.
            AppDomain.CurrentDomain.UnhandledException += (sender, e) => Unhandled.Add(e.ExceptionObject);
            Thread ui = new Thread(() =>
            {
                // The handle is made on this thread, so Invoke on UI runs work here;
                // Application.Run pumps the messages Invoke waits on.
                UI.CreateControl();
                Application.Run();
            });
            ui.SetApartmentState(ApartmentState.STA);
            // A background thread, so the message loop does not keep the test process alive at the
            // end.
            ui.IsBackground = true;
            ui.Start();
            // Invoke needs the handle; calling it earlier would fail.
            WaitFor(() => UI.IsHandleCreated);
            // CreateSubKey opens a key that is already there, so a second fixture or run does not
            // fail.
            Registry.CurrentUser.CreateSubKey(@"Control Panel\Desktop");
            Registry.CurrentUser.CreateSubKey(@"SOFTWARE\Microsoft\Windows\CurrentVersion\Run");

            int port = FreePort();
            feed = Process.Start(new ProcessStartInfo("python3", string.Format("\"{0}\" {1} \"{2}\"", Path.Combine(Stubs, "feed.py"), port, Edition))
            {
                UseShellExecute = false,
                RedirectStandardOutput = true
            });
            // Attached before BeginOutputReadLine, so no line of the feed is lost.
            feed.OutputDataReceived += (sender, e) =>
            {
                // Lines arrive on a pool thread while tests count them.
                lock (views)
                {
                    // The last event of the stream carries null, which Views skips.
                    views.Add(e.Data);
                }
            };
            feed.BeginOutputReadLine();
            Environment.SetEnvironmentVariable("http_proxy", "http://127.0.0.1:" + port);
            // Until the feed listens, the program would find no connection and take the offline
            // path.
            WaitFor(() =>
            {
                try
                {
                    new TcpClient("127.0.0.1", port).Close();
                    return true;
                }
                catch (SocketException)
                {
                    return false;
                }
            });
        }

        // the feed's edition back to the three photos of stubs/photos; no wallpaper, view or exception
        public void Reset()
        {
            // the runs of earlier tests still sync at the top of the hour, and set the static initialized
            // as they do: no test runs near it
            while (DateTime.Now.Minute >= 58 || DateTime.Now.Minute == 0 || (DateTime.Now.Minute == 1 && DateTime.Now.Second < 30))
            {
                Thread.Sleep(1000);
            }
            // Recursive, because a test may leave a folder in the edition.
            Directory.Delete(Edition, true);
            Directory.CreateDirectory(Edition);
            foreach (string photo in Directory.GetFiles(Path.Combine(Stubs, "photos"), "*.jpg"))
            {
                File.Copy(photo, Path.Combine(Edition, Path.GetFileName(photo)));
            }
            // File.Delete does nothing when there is no wallpaper yet.
            File.Delete(Path.Combine(Home, ".wallpaper"));
            Unhandled.Clear();
            lock (views)
            {
                views.Clear();
            }
        }

        public string Wallpaper
        {
            get
            {
                string path = Path.Combine(Home, ".wallpaper");
                // Trim drops the trailing newline; null means no wallpaper was set.
                return File.Exists(path) ? File.ReadAllText(path).Trim() : null;
            }
        }

        // the views of a photo that the feed has counted
        public int Views(int id)
        {
            lock (views)
            {
                // The trailing space keeps id 1 from matching "view 12 ...".
                return views.Count(line => line != null && line.StartsWith("view " + id + " "));
            }
        }

        public static int FreePort()
        {
            // Port 0 lets the system pick a free one; it is released so the feed can bind it.
            TcpListener listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            int port = ((IPEndPoint)listener.LocalEndpoint).Port;
            listener.Stop();
            return port;
        }

        /// <summary>
        /// The condition is checked before the deadline, so one that already holds never times out;
        /// polled every 100 ms.
        /// </summary>
        public static void WaitFor(Func<bool> condition, int seconds = 20)
        {
            DateTime end = DateTime.Now.AddSeconds(seconds);
            while (!condition())
            {
                Assert.True(DateTime.Now < end, "timed out");
                Thread.Sleep(100);
            }
        }

        public void Dispose()
        {
            // The python process would otherwise outlive the test run.
            feed.Kill();
        }
    }

    // One run of the program, started as Main starts it, in a Pictures folder of its own.
    public class Program
    {
        public readonly string Photos;
        private Control ui;
        private SysTrayApp app;

        public Program(Control ui, string pictures)
        {
            this.ui = ui;
            Photos = Path.Combine(pictures, "Youtu");
        }

        public Menu Menu
        {
            // Only after Start: app is null before it.
            get { return (Menu)Field("trayMenu").GetValue(app); }
        }

        public void Start()
        {
            // statics as a new process has them
            Field("initialized").SetValue(null, false);
            Field("defaultIntervalMin").SetValue(null, 10);
            // Mono reads HOME once, as it starts: the Pictures folder follows XDG_PICTURES_DIR
            Environment.SetEnvironmentVariable("XDG_PICTURES_DIR", Path.GetDirectoryName(Photos));
            // Made on the UI thread so its tray menu lives on that message loop; Invoke returns
            // once it is shown.
            ui.Invoke(new MethodInvoker(() =>
            {
                app = new SysTrayApp();
                app.Show();
            }));
            // Seven items, all enabled, is the menu once start-up has finished.
            Desktop.WaitFor(() => Menu.MenuItems.Count == 7 && Menu.MenuItems.Cast<MenuItem>().All(item => item.Enabled));
        }

        public void Click(MenuItem item)
        {
            // Invoke waits for the click handler, so Checked can be asserted right after.
            ui.Invoke(new MethodInvoker(item.PerformClick));
        }

        // ends this run's rotation and hourly sync, as the end of its process would
        public void Stop()
        {
            // a sync under way ends first: it would set initialized for the next run
            Desktop.WaitFor(() => (bool)Field("initialized").GetValue(null));
            Field("flagFirstTime").SetValue(app, false);
            Field("flagIntervalMin").SetValue(app, int.MaxValue);
        }

        // read as any other program may: sharing it with the program's writes (Mono keeps Windows' file sharing)
        public FileControl Saved
        {
            get
            {
                // Shares read, write and delete so the program can still rewrite the file while it
                // is read here.
                using (StreamReader reader = new StreamReader(new FileStream(Path.Combine(Photos, "fileControl.json"), FileMode.Open, FileAccess.Read, FileShare.ReadWrite | FileShare.Delete)))
                {
                    // A file caught empty gives null, which WaitForSaved counts as not yet.
                    return JsonConvert.DeserializeObject<FileControl>(reader.ReadToEnd());
                }
            }
        }

        // waits until fileControl.json, read whole, meets the condition
        public FileControl WaitForSaved(Func<FileControl, bool> condition)
        {
            FileControl saved = null;
            Desktop.WaitFor(() =>
            {
                try
                {
                    saved = Saved;
                }
                catch (Exception)
                {
                    // Missing or half-written file: read again on the next poll.
                    return false;
                }
                return saved != null && condition(saved);
            });
            // The read that met the condition, not a later one.
            return saved;
        }

        private static FieldInfo Field(string name)
        {
            // Both flags, so the same lookup finds static and instance fields; an unknown name
            // gives null.
            return typeof(SysTrayApp).GetField(name, BindingFlags.NonPublic | BindingFlags.Instance | BindingFlags.Static);
        }
    }
}
