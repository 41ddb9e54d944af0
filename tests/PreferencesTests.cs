using System;
using System.IO;
using System.Text;
using ZaldeVia;
using Xunit;

namespace ZaldeVia.Tests
{
    // The window's settings file as DesktopApp saves and loads it through Preferences (atomic XML
    // write, bounded read), and the address filter the window applies to its log and notices.
    // No WPF involved.
    public class PreferencesTests : IDisposable
    {
        readonly string folder = Path.Combine(Path.GetTempPath(), "ZaldeVia-prefs-test-" + Guid.NewGuid().ToString("N"));

        string File(string name) { Directory.CreateDirectory(folder); return Path.Combine(folder, name); }

        public void Dispose() { if (Directory.Exists(folder)) Directory.Delete(folder, true); }

        [Fact]
        public void WindowSettingsSurviveTheSettingsFile()
        {
            var saved = new Preferences { Width = 455d, Height = 645d, Left = -1250d, Top = 90d, Theme = "light", Pinned = true, Selected = "test", ConnectionMode = "programs", Korea = false };
            saved.Line("test").Label = "韩国专线";
            saved.Line("test").Note = "用户备注";
            saved.Applications.Add("C:\\Games\\game.exe");
            string path = File("preferences.xml");
            saved.Save(path);
            // A second save replaces the first in place.
            saved.Top = 91d;
            saved.Save(path);

            Preferences loaded = Preferences.Load(path);
            Assert.Equal(455d, loaded.Width);
            Assert.Equal(645d, loaded.Height);
            Assert.Equal(-1250d, loaded.Left);
            Assert.Equal(91d, loaded.Top);
            Assert.Equal("light", loaded.Theme);
            Assert.True(loaded.Pinned);
            Assert.Equal("test", loaded.Selected);
            Assert.Equal("programs", loaded.ConnectionMode);
            Assert.False(loaded.Korea);
            Assert.True(loaded.SeoulCloud);
            Assert.Equal(new[] { "C:\\Games\\game.exe" }, loaded.Applications);
            Assert.Equal("韩国专线", loaded.Line("test").Label);
            Assert.Equal("用户备注", loaded.Line("test").Note);
            // Line() finds the loaded entry instead of adding a second one.
            Assert.Single(loaded.Lines);
            Assert.Single(Directory.GetFiles(folder));
        }

        [Fact]
        public void MissingDamagedOrOversizedSettingsFallBackToDefaults()
        {
            Preferences missing = Preferences.Load(File("absent.xml"));
            Assert.Equal("dark", missing.Theme);
            Assert.Equal("global", missing.ConnectionMode);
            Assert.Equal(0d, missing.Width);

            string damaged = File("damaged.xml");
            System.IO.File.WriteAllText(damaged, "<Preferences><Width>wide</Width>", Encoding.UTF8);
            Preferences fromDamaged = Preferences.Load(damaged);
            Assert.Equal(0d, fromDamaged.Width);
            Assert.NotNull(fromDamaged.Applications);
            Assert.NotNull(fromDamaged.Lines);

            string oversized = File("oversized.xml");
            System.IO.File.WriteAllText(oversized, "<Preferences><Theme>light</Theme><!--" + new string('x', 1024 * 1024) + "--></Preferences>", Encoding.UTF8);
            Assert.Equal("dark", Preferences.Load(oversized).Theme);
        }

        [Fact]
        public void OlderSettingsWithoutRuleOptionsKeepBothRuleSets()
        {
            string path = File("older.xml");
            System.IO.File.WriteAllText(path, "<?xml version=\"1.0\"?><Preferences><Theme>light</Theme><ConnectionMode>programs</ConnectionMode></Preferences>", Encoding.UTF8);
            Preferences loaded = Preferences.Load(path);
            Assert.Equal("light", loaded.Theme);
            Assert.True(loaded.Korea);
            Assert.True(loaded.SeoulCloud);
        }

        [Fact]
        public void ShownTextHidesAddressesButKeepsNamesAndVersions()
        {
            Assert.Equal("Endpoint [网络地址] / [网络地址]", UiPrivacy.Text("Endpoint 198.51.100.5:51820 / 203.0.113.7"));
            Assert.Equal("KR-PC01 1.5.0 123 MB", UiPrivacy.Text("KR-PC01 1.5.0 123 MB"));
            Assert.Equal("对端 [网络地址] 无响应", UiPrivacy.Text("对端 [2001:db8::1]:51820 无响应"));
            Assert.Equal("12:30:45  线路已启动", UiPrivacy.Text("12:30:45  线路已启动"));
            Assert.Equal("", UiPrivacy.Text(null));
        }
    }
}
