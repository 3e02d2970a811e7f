/*
 * Checks for updates in the background and then lets the player start the game. The window shows a
 * launcher page and runs RunUpdate on a BackgroundWorker as soon as it is first shown. RunUpdate
 * first compares a freshly downloaded updater with the running one by MD5. If they differ,
 * Completed renames the running file to the backup name, copies the new updater in and starts it,
 * and the next start's OnStart deletes the backup. Otherwise each file in the server's list that
 * is missing or stale is fetched, and Completed enables Play, or Retry on any error.
 */
using System;
using System.ComponentModel;
using System.Diagnostics;
using System.Drawing;
using System.IO;
using System.Net;
using System.Security.Cryptography;
using System.Windows.Forms;
using System.Xml;

namespace Autoupdate
{
    // The updater window: the launcher page, the update and the game's start.
    internal sealed class FormAutoupdate : Form
    {
        /// <summary>
        /// The running updater is renamed to this in Completed and deleted by OnStart on the next
        /// launch.
        /// </summary>
        private const string BakFileName = "AutoUpdate_bak.exe";
        /// <summary>
        /// Static so that RunUpdate, also static, can be called without a form; tests do this.
        /// </summary>
        private static readonly Settings s = Settings.Default;
        private readonly BackgroundWorker worker = new BackgroundWorker();
        private readonly Label lblStatus = new Label();
        private readonly ProgressBar progress = new ProgressBar();
        private readonly Button btnPlay;
        private readonly Button btnRetry;

        public FormAutoupdate()
        {
            Text = s.Title;
            ClientSize = new Size(640, 430);
            WebBrowser web = new WebBrowser { Bounds = new Rectangle(0, 0, 640, 330) };
            lblStatus.Bounds = new Rectangle(10, 338, 620, 20);
            progress.Bounds = new Rectangle(10, 360, 620, 20);
            Controls.AddRange(new Control[] { web, lblStatus, progress });
            btnPlay = AddButton("Vào game", 10, Play);
            btnRetry = AddButton("Thử lại", 120, delegate { RunWorker(); });
            AddButton("Trang chủ", 230, delegate { try { Process.Start(s.WebHome); } catch { } }).Visible = s.WebHome != "";
            AddButton("Thoát", 530, delegate { Close(); });
            web.Navigate(s.LauncherUrl);

            worker.WorkerReportsProgress = true;
            // DoWork runs on a pool thread: ReportProgress raises ProgressChanged on the UI
            // thread, and an exception thrown by RunUpdate reaches Completed as e.Error.
            worker.DoWork += delegate(object sender, DoWorkEventArgs e) { e.Result = RunUpdate(worker.ReportProgress); };
            worker.ProgressChanged += delegate(object sender, ProgressChangedEventArgs e)
            {
                progress.Value = e.ProgressPercentage;
                lblStatus.Text = (string)e.UserState;
            };
            worker.RunWorkerCompleted += Completed;
            // Load fires before Shown, so the old backup is removed before the worker may need
            // that name again.
            Load += delegate { OnStart(); };
            Shown += delegate { RunWorker(); };
        }

        private Button AddButton(string text, int x, EventHandler click)
        {
            Button b = new Button { Text = text, Bounds = new Rectangle(x, 390, 100, 30) };
            b.Click += click;
            Controls.Add(b);
            return b;
        }

        // Removes what a self-update left and writes the desktop shortcut; failures are ignored.
        private void OnStart()
        {
            try { File.Delete(Path.Combine(s.CurrentDirectory, BakFileName)); }
            catch { }
            if (!s.CreateShortcut) return;
            try
            {
                string url = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.DesktopDirectory), s.ShortcutName + ".url");
                // An existing shortcut is left as is; the link points at the updater's file URI,
                // so the shortcut always goes through the update.
                if (!File.Exists(url))
                    File.WriteAllText(url, "[InternetShortcut]\r\nURL=" + new Uri(Path.Combine(s.CurrentDirectory, s.AutoupdateFileName)).AbsoluteUri + "\r\n");
            }
            catch { }
        }

        private void RunWorker()
        {
            // RunWorkerAsync throws while the worker is busy; disabling Retry keeps a second run
            // from starting.
            btnPlay.Enabled = btnRetry.Enabled = false;
            worker.RunWorkerAsync();
        }

        // Updates the game files; returns the downloaded updater when it differs from this one, else null.
        internal static string RunUpdate(Action<int, string> report)
        {
            string tmp = Path.Combine(s.CurrentDirectory, s.TmpFolder);
            Directory.CreateDirectory(tmp);
            using (WebClient client = new WebClient())
            {
                string exe = Path.Combine(tmp, s.AutoupdateFileName);
                client.DownloadFile(s.AutoupdateFileUrl, exe);
                // Returns before any game file is touched, leaving the temp folder in place so
                // Completed can copy from it.
                if (Md5(exe) != Md5(Path.Combine(s.CurrentDirectory, s.AutoupdateFileName))) return exe;

                string xml = Path.Combine(tmp, s.VersionFileName);
                client.DownloadFile(s.VersionFileUrl, xml);
                XmlDocument doc = new XmlDocument();
                doc.Load(xml);
                XmlNodeList items = doc.SelectNodes("/Files/Item");
                for (int i = 0; i < items.Count; i++)
                {
                    string path = items[i].Attributes["Path"].Value;
                    string local = Path.Combine(s.CurrentDirectory, path);
                    // && binds tighter than ||: a missing file is always fetched, even when kept
                    // local; an existing one only when it is not kept local and its hash differs.
                    // The comparison ignores case because Md5 returns uppercase hex.
                    if (!File.Exists(local) || !s.IsKeepLocal(path) && !string.Equals(Md5(local), items[i].Attributes["Hash"].Value, StringComparison.OrdinalIgnoreCase))
                    {
                        string file = Path.Combine(tmp, path);
                        Directory.CreateDirectory(Path.GetDirectoryName(file));
                        // Each download goes into a mirror of the path under the temp folder
                        // before being copied over the local file.
                        client.DownloadFile(s.UpdateUrl + path, file);
                        Directory.CreateDirectory(Path.GetDirectoryName(local));
                        File.Copy(file, local, true);
                    }
                    // Integer percent: with 3 items the reports are 33, 66 and 100; an empty list
                    // reports nothing.
                    report((i + 1) * 100 / items.Count, path);
                }
            }
            // Reached only when nothing threw, so a failed run leaves the temp folder behind.
            Directory.Delete(tmp, true);
            return null;
        }

        private static string Md5(string file)
        {
            using (MD5 md5 = MD5.Create())
            using (FileStream stream = File.OpenRead(file))
                return BitConverter.ToString(md5.ComputeHash(stream)).Replace("-", "");
        }

        private void Completed(object sender, RunWorkerCompletedEventArgs e)
        {
            // Play stays disabled after a failure; only Retry can start another run.
            if (e.Error != null)
            {
                lblStatus.Text = "Kết nối tới máy chủ thất bại! Xin hãy kiểm tra lại kết nối.";
                btnRetry.Enabled = true;
            }
            else if (e.Result != null)
            {
                string self = Path.Combine(s.CurrentDirectory, s.AutoupdateFileName);
                // The running executable cannot be overwritten, but it can be renamed, so it is
                // moved aside before the copy.
                File.Move(self, Path.Combine(s.CurrentDirectory, BakFileName));
                File.Copy((string)e.Result, self);
                Process.Start(self);
                Close();
            }
            else
            {
                // Set directly, because an empty file list never reports progress.
                progress.Value = 100;
                lblStatus.Text = "Cập nhật hoàn tất!";
                btnPlay.Enabled = true;
            }
        }

        private void Play(object sender, EventArgs e)
        {
            string game = Path.Combine(s.CurrentDirectory, s.GameFile);
            if (!File.Exists(game))
            {
                MessageBox.Show("Không tìm thấy tập tin " + s.GameFile + "!");
                return;
            }
            // Relative paths used by the game resolve against the install folder, not the
            // launcher's start directory.
            Process.Start(new ProcessStartInfo(game) { WorkingDirectory = s.CurrentDirectory });
            Close();
        }
    }
}
