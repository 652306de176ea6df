/*
 * Holds the GUI's own preferences for one tenant, stored as JSON in a per-tenant folder under the
 * user's local application data. Load and Save never throw: reads fall back to defaults and failed
 * writes are dropped. It also picks a reinstall link and keeps a capped list of notices already
 * read.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Runtime.Serialization;
using System.Runtime.Serialization.Json;

namespace Calralio
{
    /// User interface preferences the GUI owns itself.
    [DataContract]
    public class GuiSettings
    {
        /// <summary>
        /// These initializers apply only to instances made with new; DataContractJsonSerializer
        /// creates objects without running constructors, so a key missing from an existing file
        /// reads as false or null.
        /// </summary>
        [DataMember(Name = "close_to_tray")] public bool CloseToTray = true;
        [DataMember(Name = "close_asked")] public bool CloseAsked;
        [DataMember(Name = "theme")] public string Theme = "system";
        [DataMember(Name = "language")] public string Language = "system";
        [DataMember(Name = "auto_connect")] public bool AutoConnect;
        [DataMember(Name = "tun")] public bool Tun;
        /// The account the user last logged in with, pre-filled on the next start.
        [DataMember(Name = "remember_email")] public string? RememberEmail;
        /// `#RRGGBB` override of the theme's accent; null/empty means the built-in colour.
        [DataMember(Name = "brand_color")] public string? BrandColor;
        /// Download page, preferred by ReinstallUrl.
        [DataMember(Name = "download_url")] public string? DownloadUrl;
        /// Web site, the fallback.
        [DataMember(Name = "website")] public string? Website;
        [DataMember(Name = "proxy_env_ignored")] public string? ProxyEnvIgnored;
        /// Notice ids the user has already seen (expired ids are harmless leftovers).
        [DataMember(Name = "notice_reads")] public List<string>? NoticeReads;

        /// Where to send a user the core could not help: the download link if there
        /// is one, otherwise the web site.
        public string? ReinstallUrl()
        {
            foreach (var candidate in new[] { DownloadUrl, Website })
            {
                var s = candidate?.Trim();
                if (Uri.TryCreate(s, UriKind.Absolute, out var u)
                    && (u.Scheme == Uri.UriSchemeHttps || u.Scheme == Uri.UriSchemeHttp))
                {
                    return u.AbsoluteUri;
                }
            }
            return null;
        }

        public bool IsNoticeRead(string key) => NoticeReads != null && NoticeReads.Contains(key);

        public void MarkNoticeRead(string key)
        {
            // Duplicates are not re-added; once the list passes 200 the oldest entry at index 0
            // goes, so adding a 201st id leaves 200.
            NoticeReads ??= new List<string>();
            if (!NoticeReads.Contains(key)) { NoticeReads.Add(key); }
            if (NoticeReads.Count > 200) { NoticeReads.RemoveAt(0); }
        }

        private static string PathFor(string tenantId) => Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
            "Calralio", tenantId, "gui.json");

        public static GuiSettings Load(string tenantId)
        {
            try
            {
                // A missing file or unreadable JSON throws into the catch; a null result also
                // becomes defaults.
                using var stream = File.OpenRead(PathFor(tenantId));
                return (GuiSettings?)new DataContractJsonSerializer(typeof(GuiSettings)).ReadObject(stream)
                    ?? new GuiSettings();
            }
            catch (Exception)
            {
                // First run, or a corrupted file: defaults are the safe behaviour.
                return new GuiSettings();
            }
        }

        public void Save(string tenantId)
        {
            try
            {
                var path = PathFor(tenantId);
                // The tenant folder may not exist on first save; File.Create then replaces any
                // previous file with the whole object.
                Directory.CreateDirectory(Path.GetDirectoryName(path)!);
                using var stream = File.Create(path);
                new DataContractJsonSerializer(typeof(GuiSettings)).WriteObject(stream, this);
            }
            catch (Exception)
            {
                // Losing a UI preference must never break the app.
            }
        }
    }
}
