/*
 * Checks GuiSettings persistence and its helpers. Loading a tenant that has no file, or has
 * unparseable gui.json, yields defaults (CloseToTray true, Theme "system") instead of throwing.
 * Save followed by Load round-trips every set field and the read-notice list. The read-notice list
 * holds at most 200 distinct ids and drops the oldest first. ReinstallUrl prefers a trimmed
 * http(s) download link, then the website, else null.
 */
using System;
using System.IO;
using System.Linq;
using Xunit;

namespace Calralio.Tests
{
    public class GuiSettingsTests
    {
        [Fact]
        public void Save_and_load_round_trip_and_bad_files_give_defaults()
        {
            var tenant = "test-" + Guid.NewGuid().ToString("N");
            var dir = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "Calralio", tenant);
            try
            {
                // This Load runs before any Save, so it reads from a folder that may not exist
                // yet.
                Assert.True(GuiSettings.Load(tenant).CloseToTray);
                var s = new GuiSettings { CloseToTray = false, Theme = "dark", Language = "ja", Tun = true, RememberEmail = "a@b.c" };
                s.MarkNoticeRead("n1");
                s.Save(tenant);
                var back = GuiSettings.Load(tenant);
                Assert.False(back.CloseToTray);
                Assert.Equal(("dark", "ja", true, "a@b.c"), (back.Theme, back.Language, back.Tun, back.RememberEmail));
                Assert.True(back.IsNoticeRead("n1"));

                // This overwrites the file Save just wrote in the tenant folder.
                File.WriteAllText(Path.Combine(dir, "gui.json"), "{not json");
                var broken = GuiSettings.Load(tenant);
                Assert.True(broken.CloseToTray);
                Assert.Equal("system", broken.Theme);
            }
            finally { if (Directory.Exists(dir)) Directory.Delete(dir, true); }
        }

        [Fact]
        public void Notice_reads_keep_the_newest_200_without_duplicates()
        {
            var s = new GuiSettings();
            Assert.False(s.IsNoticeRead("n0"));
            // Each of the 201 ids is marked twice. Duplicates are ignored, so 201 distinct ids
            // overflow the cap by one and n0, the oldest, is dropped.
            for (int i = 0; i < 201; i++) { s.MarkNoticeRead("n" + i); s.MarkNoticeRead("n" + i); }
            Assert.Equal(200, s.NoticeReads.Count);
            Assert.False(s.IsNoticeRead("n0"));
            Assert.True(s.IsNoticeRead("n1") && s.IsNoticeRead("n200"));
            Assert.Equal(200, s.NoticeReads.Distinct().Count());
        }

        [Fact]
        public void Reinstall_url_prefers_a_web_download_link()
        {
            Assert.Equal("https://d.example/get", new GuiSettings { DownloadUrl = " https://d.example/get ", Website = "https://w.example/" }.ReinstallUrl());
            // The ftp link is rejected, so the website is used, coming back with a trailing slash.
            Assert.Equal("http://w.example/", new GuiSettings { DownloadUrl = "ftp://d.example/x", Website = "http://w.example" }.ReinstallUrl());
            // An unusable link and no website give null.
            Assert.Null(new GuiSettings { DownloadUrl = "not a url" }.ReinstallUrl());
        }
    }
}
