/*
 * Tests RunUpdate directly, with a reporter that does nothing and no form. Each test gets a fresh
 * server and game folder under the temp path, with identical updater files so the self-update
 * check passes. The shared Settings instance is pointed at them, and WebClient reads file URIs, so
 * no network server is needed.
 */
using System;
using System.IO;
using System.Net;
using System.Security.Cryptography;
using System.Text;
using Xunit;

namespace Autoupdate.Tests
{
    // Settings.Default points at a temporary server folder and game folder through file:// URLs.
    public class UpdateTests
    {
        /// <summary>
        /// The constructor overwrites the directory and URL values here, and RunUpdate reads the
        /// same instance.
        /// </summary>
        private readonly Settings s = Settings.Default;
        private readonly string server;
        private readonly string game;

        public UpdateTests()
        {
            // xUnit builds a new instance for each test, so each test gets its own random folders.
            string root = Path.Combine(Path.GetTempPath(), Path.GetRandomFileName());
            server = Directory.CreateDirectory(Path.Combine(root, "server")).FullName;
            game = Directory.CreateDirectory(Path.Combine(root, "game")).FullName;
            File.WriteAllText(Path.Combine(server, "AutoUpdate.exe"), "v1");
            File.WriteAllText(Path.Combine(game, "AutoUpdate.exe"), "v1");
            s.CurrentDirectory = game;
            // The trailing slash matters: RunUpdate appends item paths directly, e.g.
            // ".../server/" + "data/map.txt".
            s.UpdateUrl = new Uri(server).AbsoluteUri + "/";
            s.VersionFileUrl = s.UpdateUrl + "version.xml";
            s.AutoupdateFileUrl = s.UpdateUrl + "AutoUpdate.exe";
        }

        private static string Item(string path, string text)
        {
            byte[] hash = MD5.Create().ComputeHash(Encoding.UTF8.GetBytes(text));
            // Lowercase hex, while Md5 yields uppercase, so the tests also check that the
            // comparison ignores case.
            return "<Item Path=\"" + path + "\" Hash=\"" + BitConverter.ToString(hash).Replace("-", "").ToLower() + "\" />";
        }

        private string Read(string path)
        {
            return File.ReadAllText(Path.Combine(game, path));
        }

        [Fact]
        public void SettingsComeFromEmbeddedIni()
        {
            // The constructor does not set these two, so they show the values Settings loads
            // itself.
            Assert.Equal("http://localhost:8080/", s.WebHome);
            Assert.Equal("http://localhost:8080/launcher.xml", s.LauncherUrl);
        }

        [Fact]
        public void UpdateFetchesStaleAndMissingFilesAndKeepsLocalConfig()
        {
            Directory.CreateDirectory(Path.Combine(server, "data"));
            foreach (string f in new[] { "old.txt", "data/map.txt", "config.ini" })
                File.WriteAllText(Path.Combine(server, f), "new");
            File.WriteAllText(Path.Combine(game, "old.txt"), "old");
            File.WriteAllText(Path.Combine(game, "same.txt"), "same");
            File.WriteAllText(Path.Combine(game, "config.ini"), "mine");
            // same.txt is not on the server: its matching MD5 must keep it from being fetched.
            File.WriteAllText(Path.Combine(server, "version.xml"), "<Files>" + Item("old.txt", "new") + Item("data/map.txt", "new")
                + Item("same.txt", "same") + Item("config.ini", "new") + "</Files>");

            Assert.Null(FormAutoupdate.RunUpdate(delegate { }));
            Assert.Equal("new", Read("old.txt"));
            Assert.Equal("new", Read("data/map.txt"));
            Assert.Equal("mine", Read("config.ini"));
            Assert.False(Directory.Exists(Path.Combine(game, s.TmpFolder)));
        }

        [Fact]
        public void ChangedUpdaterStopsBeforeGameFiles()
        {
            // The server's updater now differs, so RunUpdate returns the downloaded copy's path
            // before reading any version list.
            File.WriteAllText(Path.Combine(server, "AutoUpdate.exe"), "v2");
            // No version.xml: reading it would fail.
            Assert.Equal("v2", File.ReadAllText(FormAutoupdate.RunUpdate(delegate { })));
        }

        [Fact]
        public void MissingVersionFileFails()
        {
            // No version.xml exists on the server, so its download throws, and RunUpdate lets the
            // exception escape.
            Assert.Throws<WebException>(() => FormAutoupdate.RunUpdate(delegate { }));
        }
    }
}
