/*
 * Loads the updater's configuration once per process from an embedded resource whose bytes are
 * XOR-masked with XorKey and decoded into INI-style lines. The private constructor, reached only
 * through Default, calls Read key by key. Several defaults are built from earlier results: the
 * version and updater URLs from UpdateUrl, LauncherUrl from SiteUrl, and KeepLocal from
 * ConfigFile. A missing or unreadable resource, a missing key, or an empty value all yield the
 * given default.
 */
using System;
using System.IO;
using System.Reflection;
using System.Text;

namespace Autoupdate
{
    /// <summary>
    /// Settings read from the XOR-masked embedded resource <see cref="AutoupdateINI"/>,
    /// falling back to built-in defaults.
    /// </summary>
    internal sealed class Settings
    {
        /// <summary>
        /// Byte i of the resource is XORed with the key character at i modulo the key length, cast
        /// to a byte, so only the low byte of each character takes part.
        /// </summary>
        internal const string XorKey = "XOR_KEY_PLACEHOLDER";
        private static Settings defaultInstance;
        public string CurrentDirectory;
        public string LauncherUrl;
        public string SiteUrl;

        public string UpdateUrl;

        public string VersionFileUrl;
        public string VersionFileName;

        public string TmpFolder;
        public string ConfigFile;

        public string AutoupdateFileUrl;
        public string AutoupdateFileName;

        public string AutoupdateINI;
        public string GameFile;
        public string WebHome;
        public string ShortcutName;
        public string Title;
        public bool CreateShortcut;

        public string[] KeepLocal;

        private string[] iniLines;

        public static Settings Default
        {
            get
            {
                // Built on first access; every later access returns the same instance and never
                // re-reads the resource.
                if (defaultInstance == null)
                {
                    defaultInstance = new Settings();
                }
                return defaultInstance;
            }
        }

        private Settings()
        {
            CurrentDirectory = Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location);

            // The same string is both the manifest resource name passed to Read and the public
            // field.
            AutoupdateINI = "Autoupdate.dat";
            string res = AutoupdateINI;

            UpdateUrl = Read(res, "UpdateUrl", "http://127.0.0.1:8080/hostfile/");
            if (!UpdateUrl.EndsWith("/"))
            {
                UpdateUrl += "/";
            }

            VersionFileName = Read(res, "VersionFileName", "version.xml");
            VersionFileUrl = Read(res, "VersionFileUrl", UpdateUrl + VersionFileName);
            AutoupdateFileName = Read(res, "AutoupdateFileName", "AutoUpdate.exe");
            AutoupdateFileUrl = Read(res, "AutoupdateFileUrl", UpdateUrl + AutoupdateFileName);

            SiteUrl = UpdateUrl.TrimEnd('/');
            int lastSlash = SiteUrl.LastIndexOf('/');
            SiteUrl = (lastSlash > 8 ? SiteUrl.Substring(0, lastSlash) : SiteUrl) + "/";
            LauncherUrl = Read(res, "LauncherUrl", SiteUrl + "launcher.xml");

            TmpFolder = Read(res, "TmpFolder", "tmp");
            ConfigFile = Read(res, "ConfigFile", "config.ini");
            GameFile = Read(res, "GameFile", "Game.exe");
            WebHome = Read(res, "WebHome", "");
            ShortcutName = Read(res, "ShortcutName", "Phong Than 2008");
            Title = Read(res, "Title", "Autoupdate Phong Than 2008");
            // Any value other than exactly "0" enables it, including "no" or "false".
            CreateShortcut = Read(res, "CreateShortcut", "1") != "0";

            // Entries are split on commas or semicolons with empty pieces dropped, then trimmed; a
            // piece made only of spaces survives as an empty string.
            KeepLocal = Read(res, "KeepLocal", ConfigFile).Split(new char[] { ',', ';' }, StringSplitOptions.RemoveEmptyEntries);
            for (int i = 0; i < KeepLocal.Length; i++)
                KeepLocal[i] = KeepLocal[i].Trim();
        }

        // Reads one key from the [Autoupdate] section; the resource is decoded once.
        private string Read(string res, string key, string def)
        {
            // A null iniLines means the resource has not been decoded yet. Any failure leaves an
            // empty array, so later calls return their defaults without retrying.
            if (iniLines == null)
            {
                try
                {
                    using (Stream stream = Assembly.GetExecutingAssembly().GetManifestResourceStream(res))
                    {
                        byte[] all = new byte[stream.Length];
                        int read = 0;
                        // Stream.Read may return fewer bytes than asked for, so reading loops
                        // until the buffer is full or the stream ends.
                        while (read < all.Length)
                        {
                            int n = stream.Read(all, read, all.Length - read);
                            if (n <= 0) break;
                            read += n;
                        }
                        for (int i = 0; i < all.Length; i++)
                            all[i] ^= (byte)XorKey[i % XorKey.Length];
                        iniLines = Encoding.UTF8.GetString(all).Split(new string[] { "\r\n", "\n" }, StringSplitOptions.None);
                    }
                }
                catch { iniLines = new string[0]; }
            }
            bool inSec = false;
            foreach (string raw in iniLines)
            {
                string line = raw.Trim();
                if (line.Length == 0 || line[0] == ';' || line[0] == '#') continue;
                // A header switches matching on only when it equals [Autoupdate], ignoring case;
                // keys before any header, or under other headers, are skipped.
                if (line[0] == '[') { inSec = string.Equals(line, "[Autoupdate]", StringComparison.OrdinalIgnoreCase); continue; }
                if (!inSec) continue;
                int eq = line.IndexOf('=');
                // A line without '=', or starting with it, is skipped. The first matching key wins
                // even when its value is empty, in which case the default is returned.
                if (eq <= 0) continue;
                if (!string.Equals(line.Substring(0, eq).Trim(), key, StringComparison.OrdinalIgnoreCase)) continue;
                string v = line.Substring(eq + 1).Trim();
                return v.Length > 0 ? v : def;
            }
            return def;
        }

        /// <summary>
        /// Case-insensitive check whether the path is in the KeepLocal list.
        /// </summary>
        public bool IsKeepLocal(string path)
        {
            // Whole-string comparison with no path normalisation, so separators and any leading
            // "./" must match as written.
            foreach (string k in KeepLocal)
                if (string.Equals(k, path, StringComparison.OrdinalIgnoreCase)) return true;
            return false;
        }
    }
}
