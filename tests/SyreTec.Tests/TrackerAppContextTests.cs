/*
 * Drives TrackerAppContext through its tray menu and key prompt while catching every tracker
 * request on a loopback listener that the default web proxy points to. The static constructor
 * starts that listener once and queues the key of each request, and Sent takes those keys in
 * arrival order. The tests compare those keys, and the values under HKCU, with what each action
 * should produce. During and Answer act from inside a message loop by way of a WinForms timer,
 * since the key prompt and Application.Run block until their loop ends. Field reaches the private
 * menu and tray icon by reflection.
 */
using System;
using System.Collections.Concurrent;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Reflection;
using System.Text;
using System.Windows.Forms;
using Microsoft.Win32;
using Xunit;

namespace SyreTec
{
    public class TrackerAppContextTests
    {
        private const string mRun = @"SOFTWARE\Microsoft\Windows\CurrentVersion\Run";

        // the keys of the tracker requests, in the order they arrive
        private static readonly BlockingCollection<string> mSent = new BlockingCollection<string>();

        static TrackerAppContextTests()
        {
            // The Run key must exist before Stored or OpenSubKey(mRun, true) open it.
            Registry.CurrentUser.CreateSubKey(mRun);
            // Port 0 lets the system pick a free port, which the proxy then reads back.
            TcpListener listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            WebRequest.DefaultWebProxy = new WebProxy("127.0.0.1", ((IPEndPoint)listener.LocalEndpoint).Port);
            new System.Threading.Thread(() =>
            {
                while (true)
                {
                    using (TcpClient client = listener.AcceptTcpClient())
                    {
                        StreamReader reader = new StreamReader(client.GetStream());
                        string request = reader.ReadLine(); // GET http://ip.tracker.example/?key=KEY&pw=... HTTP/1.1
                        // Skips the headers up to the blank line that ends them.
                        while (reader.ReadLine() != "")
                        {
                        }
                        mSent.Add(request.Split('=', '&')[1]);
                        // An empty body with Connection: close lets the client finish without
                        // waiting for more data.
                        byte[] answer = Encoding.ASCII.GetBytes("HTTP/1.1 200 OK\r\nContent-Length: 0\r\nConnection: close\r\n\r\n");
                        client.GetStream().Write(answer, 0, answer.Length);
                    }
                }
            }) { IsBackground = true }.Start();
        }

        private static string Sent()
        {
            string key;
            // On a 5 second timeout key stays null, so the caller's Assert.Equal fails.
            mSent.TryTake(out key, 5000);
            return key;
        }

        private static object Stored(string aKey, string aName)
        {
            // GetValue returns null for a missing value, which the startup test relies on.
            return Registry.CurrentUser.OpenSubKey(aKey).GetValue(aName);
        }

        private static object Field(TrackerAppContext aContext, string aName)
        {
            return typeof(TrackerAppContext).GetField(aName, BindingFlags.NonPublic | BindingFlags.Instance).GetValue(aContext);
        }

        private static ToolStripItemCollection Menu(TrackerAppContext aContext)
        {
            return ((ContextMenuStrip)Field(aContext, "mMenu")).Items;
        }

        // stores the key, builds the context as Program does and takes the update its timer sends at start
        private static TrackerAppContext Start(string aKey)
        {
            Registry.CurrentUser.CreateSubKey("SyreTec").SetValue("Key", aKey);
            TrackerAppContext context = new TrackerAppContext();
            Assert.Equal(aKey, Sent());
            return context;
        }

        // runs aThen from within the message loop that aRun starts
        private static void During(Action aRun, Action aThen)
        {
            // A WinForms timer ticks only while a message loop pumps, so it fires once aRun has
            // entered its loop.
            Timer timer = new Timer { Interval = 100 };
            timer.Tick += (sender, e) =>
            {
                // Disposing first makes aThen run once.
                timer.Dispose();
                aThen();
            };
            timer.Start();
            aRun();
        }

        // answers the key prompt that aRun opens with aText; returns the text the prompt showed
        private static string Answer(string aText, Action aRun)
        {
            string shown = null;
            During(aRun, () =>
            {
                // The prompt is taken to be the only open form, holding one TextBox and one
                // Button.
                Form prompt = Application.OpenForms[0];
                TextBox textBox = prompt.Controls.OfType<TextBox>().Single();
                shown = textBox.Text;
                textBox.Text = aText;
                // The click closes the prompt, so aRun returns.
                prompt.Controls.OfType<Button>().Single().PerformClick();
            });
            return shown;
        }

        [Fact]
        public void StartShowsTrayMenuAndSendsStoredKey()
        {
            ToolStripItemCollection menu = Menu(Start("start-key"));

            Assert.Equal(new[] { "Force update", "Change key", "Run on startup", "Exit" }, menu.OfType<ToolStripMenuItem>().Select(item => item.Text));
            // The separator sits at index 3, which puts Exit at index 4.
            Assert.IsType<ToolStripSeparator>(menu[3]);
        }

        [Fact]
        public void FirstStartStoresAndSendsEnteredKeyAndRunsOnStartup()
        {
            // Passing false stops either delete from throwing when nothing is stored, so the
            // context starts as on a first run.
            Registry.CurrentUser.DeleteSubKey("SyreTec", false);
            Registry.CurrentUser.OpenSubKey(mRun, true).DeleteValue("SyreTec", false);

            // With no stored key the constructor itself opens the prompt.
            Answer("first-key", () => new TrackerAppContext());

            Assert.Equal("first-key", Stored("SyreTec", "Key"));
            Assert.Equal("first-key", Sent()); // the entry's update
            Assert.Equal("first-key", Sent()); // the timer's first
            Assert.Equal(Application.ExecutablePath, Stored(mRun, "SyreTec"));
        }

        [Fact]
        public void ForceUpdateSendsStoredKey()
        {
            ToolStripItem force = Menu(Start("force-key"))[0];
            IWebProxy tracker = WebRequest.DefaultWebProxy;

            WebRequest.DefaultWebProxy = new WebProxy("127.0.0.1", 1); // nothing listens there: the network is down
            // The click must not throw while the tracker is unreachable, and it queues nothing, so
            // the one key taken below comes from the second click.
            force.PerformClick();
            WebRequest.DefaultWebProxy = tracker;
            force.PerformClick();

            Assert.Equal("force-key", Sent());
        }

        [Fact]
        public void ChangeKeyStoresAndSendsNewKeyButIgnoresEmptyEntry()
        {
            ToolStripItem change = Menu(Start("old-key"))[1];

            // The prompt opens filled with the current key.
            Assert.Equal("old-key", Answer("new-key", change.PerformClick));
            Assert.Equal("new-key", Stored("SyreTec", "Key"));
            Assert.Equal("new-key", Sent());

            Answer("", change.PerformClick);
            Assert.Equal("new-key", Stored("SyreTec", "Key"));
            // An empty entry must send nothing within a second.
            Assert.False(mSent.TryTake(out _, 1000));
        }

        [Fact]
        public void RunOnStartupTogglesRunValueAndCheckMark()
        {
            // This path differs from the executable path, yet the item starts checked.
            Registry.CurrentUser.OpenSubKey(mRun, true).SetValue("SyreTec", "SyreTec.exe");
            ToolStripMenuItem startup = (ToolStripMenuItem)Menu(Start("startup-key"))[2];
            Assert.True(startup.Checked);

            startup.PerformClick();
            Assert.Null(Stored(mRun, "SyreTec"));
            Assert.False(startup.Checked);

            startup.PerformClick();
            Assert.Equal(Application.ExecutablePath, Stored(mRun, "SyreTec"));
            Assert.True(startup.Checked);
        }

        [Fact]
        public void ExitHidesTrayIconAndEndsRun()
        {
            TrackerAppContext context = Start("exit-key");

            // If Exit fails to end the loop, the watchdog ends it after 5 seconds so the test
            // cannot hang. Only a run that ended before the watchdog fired leaves it enabled.
            Timer watchdog = new Timer { Interval = 5000 };
            watchdog.Tick += (sender, e) =>
            {
                watchdog.Stop();
                context.ExitThread();
            };
            watchdog.Start();

            During(() => Application.Run(context), Menu(context)[4].PerformClick);

            Assert.True(watchdog.Enabled, "the run did not end");
            watchdog.Dispose();
            Assert.False(((NotifyIcon)Field(context, "mTrayIcon")).Visible);
        }
    }
}
