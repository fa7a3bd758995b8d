/*
 * Runs as a tray-only application that sends a user-entered key to a tracker web address
 * immediately and then every 15 minutes. The key lives under the current user's SyreTec registry
 * key. If no key is stored at start, it prompts for one and adds the executable to the logon Run
 * list. The tray menu can force a report, change the key, toggle the Run entry and exit. Timer
 * ticks, menu clicks and key changes all end in SendUpdate, which reads the shared mKey.
 */
using System;
using System.Text;
using System.Windows.Forms;

namespace SyreTec
{
    class TrackerAppContext : ApplicationContext
    {
        /// <summary>
        /// Milliseconds between reports: 900000 / 1000 / 60 = 15 minutes.
        /// </summary>
        private const int mInterval = 900000;

        private NotifyIcon mTrayIcon;
        ContextMenuStrip mMenu;
        System.Threading.Timer mTimer;

        /// <summary>
        /// Read by SendUpdate on timer thread-pool threads as well as on the UI thread.
        /// </summary>
        string mKey = "";

        public TrackerAppContext()
        {
            mKey = GetKey();
            // GetKey returns null when no value is stored, so both null and empty mean no key.
            if (mKey == "" || mKey == null)
            {
                // key_Click ignores its arguments, so it can be called directly here before the
                // menu exists.
                key_Click(null, null);
                SetStartup();
            }

            mMenu = new ContextMenuStrip();

            ToolStripMenuItem item = new ToolStripMenuItem();
            item.Text = "Force update";
            item.Click += new EventHandler(update_Click);
            mMenu.Items.Add(item);

            item = new ToolStripMenuItem();
            item.Text = "Change key";
            item.Click += new EventHandler(key_Click);
            mMenu.Items.Add(item);

            item = new ToolStripMenuItem();
            // The check mark starts out matching whether the Run value currently exists.
            item.Checked = CheckStartup();
            item.Text = "Run on startup";
            item.Click += new EventHandler(startup_Click);
            mMenu.Items.Add(item);

            mMenu.Items.Add(new ToolStripSeparator());

            item = new ToolStripMenuItem();
            item.Text = "Exit";
            item.Click += new EventHandler(exit_Click);
            mMenu.Items.Add(item);

            mTrayIcon = new NotifyIcon();
            mTrayIcon.Icon = new System.Drawing.Icon(System.Reflection.Assembly.GetExecutingAssembly().GetManifestResourceStream("SyreTec.icon.ico"));
            mTrayIcon.Text = "Brimetro IP Tracker";
            mTrayIcon.Visible = true;
            mTrayIcon.ContextMenuStrip = mMenu;

            // A due time of 0 sends the first report at once; later callbacks arrive on
            // thread-pool threads.
            mTimer = new System.Threading.Timer(OnTimer, null, 0, mInterval);
        }

        private void startup_Click(object sender, EventArgs e)
        {
            // The toggle follows the registry state, not the check mark, and then sets the mark to
            // match.
            if (CheckStartup())
            {
                RemoveStartup();
                ((ToolStripMenuItem)sender).Checked = false;
                return;
            }

            SetStartup();
            ((ToolStripMenuItem)sender).Checked = true;
        }


        private void update_Click(object sender, EventArgs e)
        {
            SendUpdate();
        }

        private void exit_Click(object sender, EventArgs e)
        {
            // The icon is hidden before exiting so it leaves the notification area at once.
            mTrayIcon.Visible = false;
            Application.Exit();
        }

        private void key_Click(object sender, EventArgs e)
        {
            string newKey = Prompt.ShowDialog("Please enter a new key", "Brimetro IP Tracker - New Key", mKey);
            // The dialog is prefilled with the current key; an empty answer keeps the old key and
            // sends nothing.
            if (newKey != "")
            {
                mKey = newKey;
                SetKey(mKey);
                SendUpdate();
            }
        }

        private void OnTimer(object aState)
        {
            SendUpdate();
        }

        private void SendUpdate()
        {
            // The response body is discarded, and only WebException is caught.
            try
            {
                GetSiteContents("http://ip.tracker.example?key=" + mKey + "&pw=PASSWORD_PLACEHOLDER");
            }
            catch (System.Net.WebException)
            {
                // the network is down or the tracker refused: the next update tries again
            }
        }

        /// <summary>
        /// Reads the response body in 8192-byte chunks until Read returns 0, decoding each chunk as
        /// ASCII. GetResponse throws WebException on network failure or an error status.
        /// </summary>
        private string GetSiteContents(string url)
        {
            StringBuilder sb = new StringBuilder();
            byte[] buf = new byte[8192];

            System.Net.HttpWebRequest request = (System.Net.HttpWebRequest)System.Net.WebRequest.Create(url);

            System.Net.HttpWebResponse response = (System.Net.HttpWebResponse)request.GetResponse();

            System.IO.Stream resStream = response.GetResponseStream();
            int count = 0;

            do
            {
                count = resStream.Read(buf, 0, buf.Length);
                if (count != 0)
                {
                    sb.Append(System.Text.Encoding.ASCII.GetString(buf, 0, count));
                }
            }

            while (count > 0);

            response.Close();

            return sb.ToString();
        }

        private string GetKey()
        {
            // The subkey is created if missing so GetValue can run; the result is null when no Key
            // value exists.
            Microsoft.Win32.RegistryKey rkey = Microsoft.Win32.Registry.CurrentUser.OpenSubKey("SyreTec");
            if (rkey == null)
                rkey = Microsoft.Win32.Registry.CurrentUser.CreateSubKey("SyreTec");
            string retVal = (string)rkey.GetValue("Key");
            rkey.Close();
            return retVal;
        }

        private void SetKey(string aValue)
        {
            // CreateSubKey opens the existing key for writing, or creates it.
            Microsoft.Win32.RegistryKey rkey = Microsoft.Win32.Registry.CurrentUser.CreateSubKey("SyreTec");
            rkey.SetValue("Key", aValue);
            rkey.Close();
        }

        private void SetStartup()
        {
            Microsoft.Win32.RegistryKey rkey = Microsoft.Win32.Registry.CurrentUser.OpenSubKey(@"SOFTWARE\Microsoft\Windows\CurrentVersion\Run", true);
            // A value in the current user's Run key makes Windows start this executable at logon.
            rkey.SetValue("SyreTec", Application.ExecutablePath);
        }

        private void RemoveStartup()
        {
            Microsoft.Win32.RegistryKey rkey = Microsoft.Win32.Registry.CurrentUser.OpenSubKey(@"SOFTWARE\Microsoft\Windows\CurrentVersion\Run", true);
            // Passing false means no exception is thrown if the value is already absent.
            rkey.DeleteValue("SyreTec", false);
        }

        private bool CheckStartup()
        {
            Microsoft.Win32.RegistryKey rkey = Microsoft.Win32.Registry.CurrentUser.OpenSubKey(@"SOFTWARE\Microsoft\Windows\CurrentVersion\Run", true);
            // Startup counts as enabled exactly when the SyreTec value exists.
            return !(rkey.GetValue("SyreTec") == null);
        }
    }
}
